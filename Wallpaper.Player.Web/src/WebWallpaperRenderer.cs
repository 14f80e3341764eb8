using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Wallpaper.Core;

namespace Wallpaper.Player.Web;

/// <summary>
/// Plays a web wallpaper with a WebView2 control parented to the active wallpaper surface.
///
/// One control, one navigation: the wallpaper entry file and anything it references are
/// served from a virtual host name mapped onto the wallpaper folder; no other origin is
/// ever navigated, and the control is a plain child window, never the shell's
/// desktop-background host.
///
/// Pausing tells the page to pause and, on the suspend path, also hides the control and calls
/// WebView2's real suspend API; a refused suspend simply leaves the (hidden) page running.
/// Resuming restores whatever pause asked for.
/// </summary>
public sealed class WebWallpaperRenderer : IWallpaperRenderer
{
    /// <summary>How long to wait for an entry document to load before giving up.</summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long to wait for the browser process to go away once the control is closed.</summary>
    private static readonly TimeSpan BrowserExitTimeout = TimeSpan.FromSeconds(3);

    private readonly WebRendererOptions _options;
    private readonly ILogger<WebWallpaperRenderer> _logger;

    private CoreWebView2Environment? _environment;
    private CoreWebView2Controller? _controller;
    private CoreWebView2? _webView;
    private WallpaperBridge? _bridge;
    private TaskCompletionSource? _browserExited;
    private bool _suspended;
    private bool _stopping;
    private PixelSize _surfaceSize;
    private PixelRect _content;

    public WebWallpaperRenderer(WebRendererOptions options, ILogger<WebWallpaperRenderer> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler<RendererFaultedEventArgs>? Faulted;

    /// <summary>Renderer statistics from the wallpaper page; only when <see cref="WebRendererOptions.ReportStats"/> is on.</summary>
    public event EventHandler<WebRendererStats>? StatsReceived;

    /// <inheritdoc />
    public RendererState State { get; private set; } = RendererState.Created;

    /// <inheritdoc />
    public async Task StartAsync(IRenderSurface surface, WallpaperSource source, PlaybackOptions options,
        PixelRect? content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        // A renderer is single-use: after Stop or a fault, a new instance is needed.
        if (State != RendererState.Created)
        {
            throw new InvalidOperationException($"The renderer can only be started once (state: {State}).");
        }

        State = RendererState.Starting;
        try
        {
            _logger.LogInformation(
                "Starting WebView2 renderer (runtime {Version}) for {Folder} on surface 0x{Hwnd:X} {Size}, content {Content}",
                CoreWebView2Environment.GetAvailableBrowserVersionString(),
                source.FolderPath,
                surface.Handle,
                surface.Size,
                content?.ToString() ?? "fills it");

            _environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: _options.UserDataFolder,
                options: new CoreWebView2EnvironmentOptions());

            // Created before BrowserProcessExited is subscribed so the handler always has a task
            // to complete. Continuations run asynchronously so StopAsync does not resume inline on
            // the WebView2 event thread.
            _browserExited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _environment.BrowserProcessExited += OnBrowserProcessExited;

            _controller = await _environment.CreateCoreWebView2ControllerAsync(surface.Handle);
            cancellationToken.ThrowIfCancellationRequested();

            // The control is attached to the desktop wallpaper level, but it is a child of the
            // wallpaper surface, never the shell's desktop-background host.
            // Default background color keeps the letterbox bars black rather than the WebView2
            // default white.
            _controller.DefaultBackgroundColor = Color.Black;
            _surfaceSize = surface.Size;
            _content = content ?? Fill(surface.Size);
            _controller.Bounds = ToRectangle(_content);
            // Hidden until NavigateAsync succeeds; a failed start never shows the control.
            _controller.IsVisible = false; // shown once content is loaded, so no white flash shows

            _webView = _controller.CoreWebView2;
            _webView.ProcessFailed += OnProcessFailed;

            new WebContentPolicy(_webView, _environment, _logger).Apply(_options.EnableDevTools);

            // The bridge exists before the first navigation so it is installed in that document.
            _bridge = new WallpaperBridge(
                _webView,
                new BridgeState(EditMode: false, _content.Width, _content.Height, options.TargetFps),
                _logger);
            // Re-raised with the renderer as sender, so subscribers never see the bridge.
            _bridge.StatsReceived += (_, stats) => StatsReceived?.Invoke(this, stats);
            await _bridge.InstallAsync(reportStats: _options.ReportStats);

            // The wallpaper folder is the control's entire world: one fixed virtual host name,
            // mapped onto package content as read-only. Nothing else is ever navigated.
            _webView.SetVirtualHostNameToFolderMapping(
                WebContentRules.HostName,
                source.FolderPath,
                CoreWebView2HostResourceAccessKind.Deny);

            await NavigateAsync(WebContentRules.EntryUri(source.EntryFile), cancellationToken);

            _controller.IsVisible = true;
            State = RendererState.Ready;
            _logger.LogInformation("WebView2 renderer running (browser process {Pid})", _webView.BrowserProcessId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WebView2 renderer failed to start");
            // StopAsync leaves State at Stopped, so Faulted is assigned only after teardown; the
            // caller sees Faulted, and the exception is rethrown unchanged.
            await StopAsync();
            State = RendererState.Faulted;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task PauseAsync(PauseMode mode)
    {
        if (State != RendererState.Ready || _controller is null || _webView is null || _bridge is null)
        {
            throw new InvalidOperationException($"Cannot pause while {State}.");
        }

        _bridge.SetPaused(true);
        if (mode == PauseMode.Suspend)
        {
            // Hide first so a suspend refusal still leaves the desktop undisturbed.
            _controller.IsVisible = false;
            // Set before the await and regardless of the result, so ResumeAsync calls Resume and
            // shows the control again even when the suspend was refused.
            _suspended = true;
            var suspended = await _webView.TrySuspendAsync();
            _logger.LogInformation("WebView2 suspend {Result}",
                suspended ? "succeeded" : "was refused; content is hidden but not suspended");
        }

        State = RendererState.Paused;
    }

    /// <inheritdoc />
    public Task ResumeAsync()
    {
        if (State != RendererState.Paused || _controller is null || _webView is null || _bridge is null)
        {
            throw new InvalidOperationException($"Cannot resume while {State}.");
        }

        // Only the suspend path hid the control; a plain pause left it visible and needs only the
        // bridge un-paused.
        if (_suspended)
        {
            _webView.Resume();
            _controller.IsVisible = true;
            _suspended = false;
        }

        _bridge.SetPaused(false);
        State = RendererState.Ready;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<byte[]?> CaptureFrameAsync()
    {
        if (State is not (RendererState.Ready or RendererState.Paused) ||
            _controller is null || _webView is null)
        {
            return null;
        }

        // Snapshot of the flag, so the finally block re-suspends only a page that this call woke
        // up.
        var wasSuspended = _suspended;
        if (wasSuspended)
        {
            // Capture needs a running page; the pause is re-asserted afterwards.
            _webView.Resume();
            _controller.IsVisible = true;
            // Gives the resumed page time to paint before the preview is taken; without it the
            // capture may show a stale or blank frame.
            await Task.Delay(TimeSpan.FromMilliseconds(150));
        }

        try
        {
            using var png = new MemoryStream();
            await _webView.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
            _logger.LogInformation("Captured the current frame ({Bytes} bytes)", png.Length);
            return CropToVisible(png.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capturing the current frame failed");
            return null;
        }
        finally
        {
            // Rechecks the fields because StopAsync may have cleared them, or ResumeAsync resumed
            // the page, while the capture was awaited.
            if (wasSuspended && _suspended && _controller is not null && _webView is not null)
            {
                _controller.IsVisible = false;
                await _webView.TrySuspendAsync();
            }
        }
    }

    /// <inheritdoc />
    public void SetLayout(PixelSize surfaceSize, PixelRect? content)
    {
        // Before start the call is ignored, and StartAsync takes its geometry from its own
        // arguments.
        if (_controller is null || _bridge is null)
        {
            return; // not running; the geometry applies when the renderer starts
        }

        _surfaceSize = surfaceSize;
        _content = content ?? Fill(surfaceSize);
        _controller.Bounds = ToRectangle(_content);
        // Required by WebView2 after a change to the parent window's position or size, so the
        // control's internal positioning stays in line with the new bounds.
        _controller.NotifyParentWindowPositionChanged();
        _bridge.SetViewport(_content.Width, _content.Height);
        _logger.LogInformation("WebView2 renderer laid out on {Surface}, content {Content}", surfaceSize, _content);
    }

    /// <inheritdoc />
    public void ApplyOptions(PlaybackOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Before start, and after stop, there is no bridge and the call does nothing; StartAsync
        // takes the rate from its own options.
        _bridge?.SetTargetFps(options.TargetFps);
    }

    /// <summary>Opens the WebView2 developer tools window for the running page.</summary>
    public void OpenDevTools()
    {
        if (_webView is null || !_options.EnableDevTools)
        {
            _logger.LogWarning("DevTools are not available");
            return;
        }

        _webView.OpenDevToolsWindow();
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        // Stop without a prior start, or a second Stop, only records the Stopped state; this also
        // covers StartAsync failing before the environment exists.
        if (_environment is null && _controller is null)
        {
            State = RendererState.Stopped;
            return;
        }

        _logger.LogInformation("Stopping WebView2 renderer");
        // Set before Close so that OnBrowserProcessExited, which fires when the closed control's
        // browser exits, completes _browserExited without raising Faulted.
        _stopping = true; // closing the control is expected, not a fault
        if (_webView is not null)
        {
            _webView.ProcessFailed -= OnProcessFailed;
        }

        _controller?.Close();
        _controller = null;
        _webView = null;
        _bridge = null;

        // The browser process is children of this one; once the controller is closed they
        // must be gone within seconds, or the stop did not actually tear the page down.
        if (_environment is not null && _browserExited is not null)
        {
            // Either the exit task or the 3 second delay wins; only reference equality with the
            // exit task counts as a real exit.
            var exited = await Task.WhenAny(_browserExited.Task, Task.Delay(BrowserExitTimeout))
                         == _browserExited.Task;
            _environment.BrowserProcessExited -= OnBrowserProcessExited;
            if (exited)
            {
                _logger.LogInformation("WebView2 browser process exited");
            }
            else
            {
                _logger.LogWarning("WebView2 browser process did not exit within {Timeout}",
                    BrowserExitTimeout);
            }
        }

        _environment = null;
        State = RendererState.Stopped;
        _logger.LogInformation("WebView2 renderer stopped");
    }

    private static PixelRect Fill(PixelSize size) => new(0, 0, size.Width, size.Height);
    private static Rectangle ToRectangle(PixelRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Keeps only the device pixels the desktop shows: a captured preview covers the whole
    /// control, but on a multi-monitor span (or a cover-cropped fill) part of the wallpaper
    /// is off every screen, so the frame is cut down to the part of the control that maps
    /// onto visible desktop.
    /// </summary>
    private byte[] CropToVisible(byte[] png)
    {
        // Value equality on PixelRect: content at (0,0) with the surface's size means the preview
        // already equals the visible desktop, so no decode is needed.
        if (_content == Fill(_surfaceSize))
        {
            return png; // the control fills the whole surface; the preview is the desktop
        }

        using var stream = new MemoryStream(png);
        using var captured = new Bitmap(stream);
        // The preview covers the whole control; scale from control pixels to captured pixels.
        var scaleX = (double)captured.Width / _content.Width;
        var scaleY = (double)captured.Height / _content.Height;
        // Intersecting with the bitmap bounds keeps Clone from being asked for pixels outside the
        // captured image when the content does not cover the whole surface.
        var band = Rectangle.Intersect(
            new Rectangle(
                (int)Math.Round(-_content.X * scaleX),
                (int)Math.Round(-_content.Y * scaleY),
                (int)Math.Round(_surfaceSize.Width * scaleX),
                (int)Math.Round(_surfaceSize.Height * scaleY)),
            new Rectangle(0, 0, captured.Width, captured.Height));
        // No overlap with the screen: the full preview is returned rather than an empty image.
        if (band.Width <= 0 || band.Height <= 0)
        {
            return png;
        }

        using var cropped = captured.Clone(band, captured.PixelFormat);
        using var output = new MemoryStream();
        cropped.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    private async Task NavigateAsync(string uri, CancellationToken cancellationToken)
    {
        var completed = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult, because NavigationCompleted can fire again, for example on a
        // page-initiated reload, after the task is already complete.
        void Handler(object? sender, CoreWebView2NavigationCompletedEventArgs args) =>
            completed.TrySetResult(args);

        var webView = _webView!;
        webView.NavigationCompleted += Handler;
        try
        {
            _logger.LogInformation("Navigating to {Uri}", uri);
            webView.Navigate(uri);
            // WaitAsync throws TimeoutException after 15 seconds or OperationCanceledException on
            // cancellation; StartAsync's catch then tears the renderer down.
            var result = await completed.Task.WaitAsync(NavigationTimeout, cancellationToken);
            if (!result.IsSuccess)
            {
                throw new InvalidOperationException(
                    $"Loading the wallpaper failed: {result.WebErrorStatus} (HTTP {result.HttpStatusCode}).");
            }

            _logger.LogInformation("Wallpaper loaded (HTTP {Status})", result.HttpStatusCode);
        }
        finally
        {
            // Always unsubscribed so later navigations cannot reach a handler whose task has
            // already been consumed.
            webView.NavigationCompleted -= Handler;
        }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // An exited browser or render process means the page can no longer paint: "process exited"
        // covers a browser process killed from outside (Task Manager), and treating it as
        // StatusOnly would leave the desktop blank under a renderer that believes it runs.
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                Fault($"WebView2 {e.ProcessFailedKind} ({e.Reason}, exit code {e.ExitCode})");
                break;
            default:
                _logger.LogWarning("WebView2 process problem: {Kind} ({Reason}, exit code {ExitCode})",
                    e.ProcessFailedKind, e.Reason, e.ExitCode);
                break;
        }
    }

    private void OnBrowserProcessExited(object? sender, CoreWebView2BrowserProcessExitedEventArgs e)
    {
        // TrySetResult, because the environment may report more than one exit over its lifetime.
        _browserExited?.TrySetResult();
        // Exits during startup or after Stop are not faults; startup failures surface through the
        // exception from StartAsync instead.
        if (!_stopping && State is RendererState.Ready or RendererState.Paused)
        {
            Fault($"WebView2 browser process exited unexpectedly ({e.BrowserProcessExitKind})");
        }
    }

    private void Fault(string reason)
    {
        // Fault can be reached from both ProcessFailed and BrowserProcessExited for one crash;
        // only the first call logs and raises the event.
        if (State == RendererState.Faulted)
        {
            return;
        }

        _logger.LogError("WebView2 renderer faulted: {Reason}", reason);
        State = RendererState.Faulted;
        Faulted?.Invoke(this, new RendererFaultedEventArgs(reason, null));
    }
}
