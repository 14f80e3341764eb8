/*
 * Defines the native structs and numeric constants that the host passes to and receives from
 * user32 and gdi32 through P/Invoke. Each struct uses sequential layout so its fields match the
 * Win32 memory layout field for field. Fixed buffers and raw pointers keep the structs blittable,
 * so no marshalling copies are needed. Win32Window fills WNDCLASSEXW when it registers a class,
 * and uses ERROR_CLASS_ALREADY_EXISTS and WM_NCDESTROY to drive registration and deregistration.
 */
using System.Runtime.InteropServices;

namespace Wallpaper.DesktopHost.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct POINT
{
    public int X;
    public int Y;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct WNDCLASSEXW
{
    /// <summary>
    /// RegisterClassEx checks this size, so it must be set to sizeof(WNDCLASSEXW);
    /// EnsureClassRegistered sets it.
    /// </summary>
    public uint cbSize;
    public uint style;
    /// <summary>
    /// A raw unmanaged function pointer can only point to a static [UnmanagedCallersOnly] method,
    /// such as Win32Window.WindowProcedure.
    /// </summary>
    public delegate* unmanaged<nint, uint, nint, nint, nint> lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public nint hInstance;
    public nint hIcon;
    public nint hCursor;
    public nint hbrBackground;
    public char* lpszMenuName;
    /// <summary>
    /// The string behind this pointer must stay pinned while RegisterClassEx runs;
    /// EnsureClassRegistered pins the class name with fixed.
    /// </summary>
    public char* lpszClassName;
    public nint hIconSm;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MSG
{
    public nint hwnd;
    public uint message;
    public nint wParam;
    public nint lParam;
    public uint time;
    public POINT pt;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct MONITORINFOEXW
{
    /// <summary>
    /// This must be set to sizeof(MONITORINFOEXW) so GetMonitorInfo fills the extended form,
    /// including szDevice.
    /// </summary>
    public uint cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;

    /// <summary>
    /// The inline 32-char buffer holds the device name directly inside the struct instead of behind
    /// a pointer.
    /// </summary>
    public fixed char szDevice[32];
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct PAINTSTRUCT
{
    public nint hdc;
    public int fErase;
    public RECT rcPaint;
    public int fRestore;
    public int fIncUpdate;

    public fixed byte rgbReserved[32];
}

internal static class Win32
{
    // Window styles
    public const uint WS_POPUP = 0x80000000;
    public const uint WS_CHILD = 0x40000000;
    public const uint WS_CLIPSIBLINGS = 0x04000000;
    public const uint WS_CLIPCHILDREN = 0x02000000;

    // Extended window styles
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_LAYERED = 0x00080000;
    public const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
    public const uint WS_EX_NOACTIVATE = 0x08000000;

    // GetWindow relationships and GetWindowLongPtr indices
    public const uint GW_HWNDNEXT = 2;
    public const uint GW_HWNDPREV = 3;
    public const uint GW_CHILD = 5;
    /// <summary>
    /// GetWindowLongPtr indices are negative, which is why these two are int rather than uint.
    /// </summary>
    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;

    // SetWindowPos flags
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;

    // ShowWindow commands
    public const int SW_HIDE = 0;
    public const int SW_SHOWNA = 8;

    // Window messages
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_PAINT = 0x000F;
    public const uint WM_ERASEBKGND = 0x0014;
    public const uint WM_MOUSEACTIVATE = 0x0021;
    public const uint WM_TIMER = 0x0113;
    public const uint WM_DISPLAYCHANGE = 0x007E;
    /// <summary>
    /// Win32Window.WindowProcedure treats this as a window's final message and removes the handle
    /// from its map after handling it.
    /// </summary>
    public const uint WM_NCDESTROY = 0x0082;
    public const uint WM_QUIT = 0x0012;
    public const uint WM_APP = 0x8000;

    /// <summary>
    /// Returning this from WM_MOUSEACTIVATE stops a click from activating the window.
    /// </summary>
    public const int MA_NOACTIVATE = 3;

    // SendMessageTimeout / layered window / RedrawWindow / monitor APIs
    public const uint SMTO_NORMAL = 0x0000;
    public const uint SMTO_ABORTIFHUNG = 0x0002;
    public const uint LWA_ALPHA = 0x00000002;
    public const uint RDW_INVALIDATE = 0x0001;
    public const uint RDW_ERASE = 0x0004;
    public const uint RDW_ALLCHILDREN = 0x0080;
    public const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;
    public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    public const uint MONITORINFOF_PRIMARY = 0x00000001;

    // Errors
    public const int ERROR_CLASS_ALREADY_EXISTS = 1410;

    // Stretching / blitting
    public const int HALFTONE = 4;
    public const uint SRCCOPY = 0x00CC0020;
}
