/*
 * Declares the user32 and kernel32 functions the desktop host calls: finding the shell's windows,
 * creating, placing, showing and destroying its own window, and pumping one thread's message loop.
 * Each is a partial method bound by LibraryImport. Entries with SetLastError = true keep the Win32
 * error, so Marshal.GetLastPInvokeError can read it after a failed call. Entries that take a
 * string marshal it as UTF-16 to match the W entry point they name.
 */
using System.Runtime.InteropServices;

namespace Wallpaper.DesktopHost.Interop;

internal static partial class NativeMethods
{
    [LibraryImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindow(nint hwnd);

    [LibraryImport("user32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint hwnd);

    /// <summary>
    /// Returns 0 when the window cannot be created.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "CreateWindowExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param);

    [LibraryImport("user32", EntryPoint = "DefWindowProcW")]
    public static partial nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    [LibraryImport("user32", EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static partial ushort RegisterClassEx(in WNDCLASSEXW windowClass);

    /// <summary>
    /// A null argument matches any class or title; 0 means no top-level window matched.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "FindWindowW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindow(string? className, string? windowName);

    /// <summary>
    /// With parent 0 it searches top-level windows after childAfter, which lets DesktopLayer walk
    /// every WorkerW by passing back the previous result.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "FindWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

    /// <summary>
    /// Returns 0 when the call fails or the timeout runs out.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    public static partial nint SendMessageTimeout(nint hwnd, uint message, nint wParam, nint lParam, uint flags,
        uint timeout, out nint result);

    /// <summary>
    /// With GW_HWNDNEXT it gives the window just below in Z order, or 0 when there is none.
    /// </summary>
    [LibraryImport("user32")]
    public static partial nint GetWindow(nint hwnd, uint command);

    [LibraryImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetClientRect(nint hwnd, out RECT rect);

    [LibraryImport("user32")]
    public static partial int SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [LibraryImport("user32")]
    public static partial int ShowWindow(nint hwnd, int command);

    [LibraryImport("user32")]
    public static partial int SetLayeredWindowAttributes(nint hwnd, uint colorKey, byte alpha, uint flags);

    /// <summary>
    /// Returns above 0 for a message, 0 for WM_QUIT and -1 on error; MessageLoop loops only while
    /// the result is above 0, so both WM_QUIT and an error end Run.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "GetMessageW")]
    public static partial int GetMessage(out MSG message, nint hwnd, uint filterMin, uint filterMax);

    [LibraryImport("user32", EntryPoint = "DispatchMessageW")]
    public static partial nint DispatchMessage(in MSG message);

    /// <summary>
    /// The message carries hwnd 0, which is how MessageLoop tells its wake-up messages apart from
    /// window messages.
    /// </summary>
    [LibraryImport("user32", EntryPoint = "PostThreadMessageW")]
    public static partial int PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Queues WM_QUIT for the calling thread only, so it has to run on the loop's thread.
    /// </summary>
    [LibraryImport("user32")]
    public static partial void PostQuitMessage(int exitCode);

    [LibraryImport("kernel32", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandle(string? moduleName);

    [LibraryImport("kernel32")]
    public static partial uint GetCurrentThreadId();
}
