using System.Collections.Concurrent;
using Wallpaper.DesktopHost.Interop;

namespace Wallpaper.DesktopHost;

/// <summary>
/// The creating thread's Win32 message loop, and a SynchronizationContext that posts into it: WebView2
/// objects must be used on the thread that made them.
/// </summary>
internal sealed class MessageLoop : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();
    private readonly uint _threadId = NativeMethods.GetCurrentThreadId();

    public override void Post(SendOrPostCallback d, object? state)
    {
        _posted.Enqueue((d, state));
        // A thread message wakes the loop, which then runs what was posted.
        NativeMethods.PostThreadMessage(_threadId, Win32.WM_APP, 0, 0);
    }

    /// <summary>Runs until PostQuitMessage.</summary>
    public void Run()
    {
        while (NativeMethods.GetMessage(out var message, 0, 0, 0) > 0)
        {
            if (message is { hwnd: 0, message: Win32.WM_APP })
            {
                while (_posted.TryDequeue(out var posted))
                {
                    posted.Callback(posted.State);
                }
            }
            else
            {
                NativeMethods.DispatchMessage(in message);
            }
        }
    }
}
