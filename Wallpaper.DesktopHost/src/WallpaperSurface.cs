using Microsoft.Extensions.Logging;
using Wallpaper.Core;
using Wallpaper.DesktopHost.Interop;

namespace Wallpaper.DesktopHost;

/// <summary>The window that the wallpaper plays on: a child of the desktop's wallpaper layer, covering it.</summary>
internal sealed class WallpaperSurface : Win32Window, IRenderSurface
{
    public WallpaperSurface(DesktopLayer layer, ILogger logger)
        : base(logger)
    {
        var progmanChildren = layer.Layout == DesktopLayoutKind.ProgmanChildren;
        NativeMethods.GetClientRect(layer.Parent, out var client);
        CreateHandle("WallpaperSurface", progmanChildren ? Win32.WS_EX_LAYERED : 0,
            Win32.WS_CHILD | Win32.WS_CLIPCHILDREN | Win32.WS_CLIPSIBLINGS,
            0, 0, client.Right - client.Left, client.Bottom - client.Top, layer.Parent);
        if (progmanChildren)
        {
            // Shares Progman with the icons: layered at full alpha and just behind them, so it stays under them.
            NativeMethods.SetLayeredWindowAttributes(Handle, 0, 255, Win32.LWA_ALPHA);
            NativeMethods.SetWindowPos(Handle, layer.DefView, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        }

        NativeMethods.ShowWindow(Handle, Win32.SW_SHOWNA);
    }

    /// <summary>Raised when the shell destroyed the surface.</summary>
    public event EventHandler? DestroyedExternally;

    public PixelSize Size =>
        NativeMethods.GetClientRect(Handle, out var client) ? new(client.Right - client.Left, client.Bottom - client.Top) : default;

    protected override void OnDestroyed(bool destroyedExternally)
    {
        if (destroyedExternally)
        {
            Logger.LogError("The wallpaper surface was destroyed from outside");
            DestroyedExternally?.Invoke(this, EventArgs.Empty);
        }
    }
}
