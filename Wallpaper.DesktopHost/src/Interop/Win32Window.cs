using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Wallpaper.DesktopHost.Interop;

/// <summary>
/// Minimal foundation for a Win32 window whose lifetime is managed from managed code.
/// Handles class registration, the static window-procedure shim and per-window state.
/// </summary>
internal abstract partial class Win32Window : IDisposable
{
    // Handle → window, used by the static window procedure shim.
    private static readonly Dictionary<nint, Win32Window> s_windows = new();

    // Window classes are registered once per process; registering twice is an error.
    private static readonly HashSet<string> s_registeredClasses = new();

    private static readonly System.Threading.Lock s_lock = new();

    // Per-thread "window currently being created" slot. WM_CREATE / WM_GETMINMAXINFO can be dispatched
    // re-entrantly (even inside CreateWindowEx, via synchronous SendMessage) before the Handle is
    // returned, so a HWND-keyed map alone cannot supply the per-window state for those messages —
    // CreateHandle stashes the instance here long enough for its first WindowProcedure invocation.
    [ThreadStatic]
    private static Win32Window? t_windowBeingCreated;

    // Set once DestroyWindow has been requested, so subclasses can tell a teardown we requested apart from
    // one forced on us by another component.
    private bool _destroyRequested;

    protected Win32Window(ILogger logger)
    {
        Logger = logger;
    }

    public nint Handle { get; private set; }

    /// <summary>
    /// IsWindow guards against a stale nonzero handle whose window the system has already
    /// destroyed.
    /// </summary>
    public bool IsAlive => Handle != 0 && NativeMethods.IsWindow(Handle);

    protected ILogger Logger { get; }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Handle is zeroed after WM_NCDESTROY, so disposing an already destroyed or never created
        // window does nothing.
        if (Handle == 0)
        {
            return;
        }

        // Set before DestroyWindow because WM_NCDESTROY is dispatched synchronously inside it, and
        // HandleDestroyed reads this flag to report the teardown as ours.
        _destroyRequested = true;
        if (!NativeMethods.DestroyWindow(Handle))
        {
            Logger.LogWarning("DestroyWindow(0x{Hwnd:X}) failed with Win32 error {Error}", Handle, Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>Registers (once per process) and creates a window for this instance.</summary>
    protected void CreateHandle(
        string className,
        uint exStyle,
        uint style,
        int x,
        int y,
        int width,
        int height,
        nint parent)
    {
        EnsureClassRegistered(className);
        // Must be set before CreateWindowEx, since messages arrive during that call; cleared in
        // finally so a failed creation cannot leave a stale instance for the next window on this
        // thread.
        t_windowBeingCreated = this;
        try
        {
            var hwnd = NativeMethods.CreateWindowEx(
                exStyle,
                className,
                className,
                style,
                x,
                y,
                width,
                height,
                parent,
                menu: 0,
                NativeMethods.GetModuleHandle(null),
                param: 0);

            if (hwnd == 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), $"CreateWindowEx failed for window class {className}");
            }

            // Normally already set by WindowProcedure when the first message was adopted; this
            // covers the case where no message reached the shim during creation.
            Handle = hwnd;
        }
        finally
        {
            t_windowBeingCreated = null;
        }
    }

    /// <summary>
    /// Registers the class with the static window-procedure shim once per process. A class that another
    /// component registered first counts as registered.
    /// </summary>
    private static unsafe void EnsureClassRegistered(string className)
    {
        using (s_lock.EnterScope())
        {
            if (s_registeredClasses.Contains(className))
            {
                return;
            }

            fixed (char* name = className)
            {
                var windowClass = new WNDCLASSEXW
                {
                    cbSize = (uint)sizeof(WNDCLASSEXW),
                    lpfnWndProc = &WindowProcedure,
                    hInstance = NativeMethods.GetModuleHandle(null),
                    lpszClassName = name,
                };
                if (NativeMethods.RegisterClassEx(in windowClass) == 0 &&
                    Marshal.GetLastPInvokeError() is var error and not Win32.ERROR_CLASS_ALREADY_EXISTS)
                {
                    throw new Win32Exception(error, $"RegisterClassEx failed for window class {className}");
                }
            }

            s_registeredClasses.Add(className);
        }
    }

    /// <summary>
    /// Per-instance message handler. Messages without special handling must be forwarded to
    /// <see cref="NativeMethods.DefWindowProc"/>.
    /// </summary>
    protected virtual nint WndProc(uint message, nint wParam, nint lParam)
    {
        return NativeMethods.DefWindowProc(Handle, message, wParam, lParam);
    }

    /// <summary>
    /// Called after the window has been destroyed. <paramref name="destroyedExternally"/> is true when
    /// something other than <see cref="Dispose(bool)"/> tore the window down.
    /// </summary>
    protected virtual void OnDestroyed(bool destroyedExternally)
    {
    }

    /// <summary>
    /// No managed exception may escape this method; the catch below converts failures to default
    /// processing.
    /// </summary>
    [UnmanagedCallersOnly]
    private static nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
    {
        Win32Window? window;
        using (s_lock.EnterScope())
        {
            // A window found in the map always wins; the pending slot is only consulted for a
            // handle not yet mapped, so later windows created re-entrantly on this thread are not
            // mistaken for it.
            if (!s_windows.TryGetValue(hwnd, out window) && t_windowBeingCreated is { } pending)
            {
                // First message for a window whose handle is not returned yet: adopt it now so it can
                // complete its own construction and subsequent messages reach it through the map.
                pending.Handle = hwnd;
                s_windows[hwnd] = pending;
                window = pending;
            }
        }

        if (window is null)
        {
            // Messages for handles with no registered instance and no pending creation still get
            // default processing.
            return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
        }

        try
        {
            return window.WndProc(message, wParam, lParam);
        }
        catch (Exception ex)
        {
            // Never let exceptions unwind into the unmanaged code this callback was dispatched from.
            window.Logger.LogError(ex, "Unhandled exception in window procedure (hwnd 0x{Hwnd:X}, message 0x{Message:X4})", hwnd, message);
            return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
        }
        finally
        {
            // WM_NCDESTROY is the last message any window receives; deregister after it.
            if (message == Win32.WM_NCDESTROY)
            {
                // Runs in finally so the map entry is removed and OnDestroyed fires even when
                // WndProc threw while handling WM_NCDESTROY.
                window.HandleDestroyed(hwnd);
            }
        }
    }

    private void HandleDestroyed(nint hwnd)
    {
        using (s_lock.EnterScope())
        {
            s_windows.Remove(hwnd);
        }

        // Cleared after deregistration so IsAlive and Dispose treat the instance as gone before
        // OnDestroyed runs.
        Handle = 0;

        try
        {
            // Exceptions are caught here because this runs inside the unmanaged callback's finally
            // block.
            OnDestroyed(destroyedExternally: !_destroyRequested);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unhandled exception while handling destruction of window 0x{Hwnd:X}", hwnd);
        }
    }
}
