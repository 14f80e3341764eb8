using Microsoft.Extensions.Logging;
using Wallpaper.DesktopHost.Interop;

namespace Wallpaper.DesktopHost;

/// <summary>The desktop's wallpaper layer: the surface's parent, and the icons' view that it stays behind.</summary>
internal sealed record DesktopLayer(DesktopLayoutKind Layout, nint Parent, nint DefView)
{
    /// <summary>Asks Progman to create the WorkerW window that wallpapers are drawn in.</summary>
    private const uint SpawnWorkerW = 0x052C;

    /// <summary>Finds the layer in either layout; null, logged, without a desktop shell.</summary>
    public static DesktopLayer? Find(ILogger logger)
    {
        var progman = NativeMethods.FindWindow("Progman", null);
        if (progman == 0)
        {
            logger.LogError("No Progman window: the desktop shell is not running");
            return null;
        }

        NativeMethods.SendMessageTimeout(progman, SpawnWorkerW, 0, 0, Win32.SMTO_NORMAL, 1000, out _);
        var defView = NativeMethods.FindWindowEx(progman, 0, "SHELLDLL_DefView", null);
        DesktopLayer layer;
        if (defView != 0)
        {
            layer = new(DesktopLayoutKind.ProgmanChildren, progman, defView);
        }
        else
        {
            // The icons live in a top-level WorkerW; the wallpaper's WorkerW is the one right behind it.
            nint workerW = 0;
            while ((workerW = NativeMethods.FindWindowEx(0, workerW, "WorkerW", null)) != 0 &&
                   (defView = NativeMethods.FindWindowEx(workerW, 0, "SHELLDLL_DefView", null)) == 0)
            {
            }

            layer = new(DesktopLayoutKind.SeparateWorkerW, NativeMethods.GetWindow(workerW, Win32.GW_HWNDNEXT), defView);
        }

        logger.LogInformation("Desktop layout {Layout}, wallpaper parent 0x{Parent:X}", layer.Layout, layer.Parent);
        return layer;
    }
}
