// Stand-in for the WebView2 package's CoreWebView2: one headless Chromium page, driven through PuppeteerSharp.
using System.Text.RegularExpressions;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    // The page side of web messages, as WebView2 gives it, and window.open asking first.
    private const string WebViewScript = """
        (() => {
          const webview = new EventTarget();
          webview.postMessage = data => __webviewPostMessage(JSON.stringify(data));
          (window.chrome ??= {}).webview = webview;
          const open = window.open;
          window.open = (url, ...rest) => __webviewNewWindow(new URL(url ?? '', location.href).href).then(
            allowed => allowed && open(url, ...rest)) && null;
        })();
        """;

    private readonly IBrowser _browser;
    private readonly IPage _page;
    private readonly List<Regex> _filters = [];
    private readonly Dictionary<string, string> _virtualHosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _lock = new();
    private Task _commands = Task.CompletedTask;

    private CoreWebView2(IBrowser browser, IPage page)
    {
        _browser = browser;
        _page = page;
    }

    /// <summary>
    /// In this stub, every event here is raised on PuppeteerSharp or thread-pool threads. WebView2
    /// raises its events on the thread that created the control.
    /// </summary>
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public CoreWebView2Settings Settings { get; } = new();

    public uint BrowserProcessId => (uint)_browser.Process.Id;

    internal static async Task<CoreWebView2> CreateAsync(IBrowser browser, IPage page)
    {
        var webView = new CoreWebView2(browser, page);
        await page.ExposeFunctionAsync<string, bool>("__webviewPostMessage", json =>
        {
            webView.WebMessageReceived?.Invoke(webView, new(json));
            return true;
        });
        await page.ExposeFunctionAsync<string, bool>("__webviewNewWindow", uri =>
        {
            var requested = new CoreWebView2NewWindowRequestedEventArgs(uri);
            webView.NewWindowRequested?.Invoke(webView, requested);
            return !requested.Handled;
        });
        await page.EvaluateExpressionOnNewDocumentAsync(WebViewScript);
        await page.SetRequestInterceptionAsync(true);
        page.Request += (_, e) => _ = webView.OnRequestAsync(e.Request);
        // The exit code is always 0 in this stub; WebView2 reports the failed process's exit code.
        page.Error += (_, _) => webView.OnProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited,
            CoreWebView2ProcessFailedReason.Crashed, 0);
        return webView;
    }

    /// <summary>
    /// accessKind is ignored in this stub. In WebView2 it decides which other origins may reach the
    /// mapped folder.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind) => _virtualHosts[hostName] = Path.GetFullPath(folderPath);

    /// <summary>Its request raises NavigationStarting; a cancelled navigation completes unsuccessfully.</summary>
    public void Navigate(string uri) => Send(async page =>
    {
        CoreWebView2NavigationCompletedEventArgs completed;
        try
        {
            var status = (int)(await page.GoToAsync(uri)).Status;
            completed = new(status < 400, status, CoreWebView2WebErrorStatus.Unknown);
        }
        catch (NavigationException)
        {
            // A navigation cancelled in NavigationStarting also ends here, reported as
            // CannotConnect; WebView2 reports OperationCanceled.
            completed = new(false, 0, CoreWebView2WebErrorStatus.CannotConnect);
        }

        NavigationCompleted?.Invoke(this, completed);
    });

    // All resource contexts, the player's only one.
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        _page.EvaluateExpressionOnNewDocumentAsync(javaScript).ContinueWith(t => t.Result.Identifier, TaskScheduler.Default);

    public void PostWebMessageAsJson(string webMessageAsJson) => Send(page => page.EvaluateExpressionAsync(
        $"window.chrome.webview.dispatchEvent(new MessageEvent('message', {{ data: {webMessageAsJson} }}))"));

    public async Task<bool> TrySuspendAsync()
    {
        try
        {
            await Send(page => page.Client.SendAsync("Page.setWebLifecycleState", new { state = "frozen" }));
            return true;
        }
        catch (PuppeteerException)
        {
            return false;
        }
    }

    public void Resume() => Send(page => page.Client.SendAsync("Page.setWebLifecycleState", new { state = "active" }));

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        // PNG, the player's only format.
        byte[] image = [];
        await Send(async page => image = await page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png }));
        await imageStream.WriteAsync(image);
    }

    public void OpenDevToolsWindow()
    {
        // Headless has no window: the DevTools address instead.
        if (Settings.AreDevToolsEnabled)
        {
            var browser = new Uri(_browser.WebSocketEndpoint);
            Console.Error.WriteLine($"DevTools: ws://{browser.Authority}/devtools/page/{_page.MainFrame.Id}");
        }
    }

    /// <summary>Queues a command for the page: the caller never blocks, and the page keeps the caller's order.</summary>
    internal Task Send(Func<IPage, Task> command)
    {
        using (_lock.EnterScope())
        {
            return _commands = _commands.ContinueWith(_ => command(_page), TaskScheduler.Default).Unwrap();
        }
    }

    internal void CloseBrowser() => _ = _browser.CloseAsync();

    internal void OnProcessFailed(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode) =>
        ProcessFailed?.Invoke(this, new(kind, reason, exitCode));

    private async Task OnRequestAsync(IRequest request)
    {
        var uri = request.Url;
        if (request.IsNavigationRequest && request.Frame == _page.MainFrame)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                await request.AbortAsync(RequestAbortErrorCode.Aborted);
                return;
            }
        }

        var requested = new CoreWebView2WebResourceRequestedEventArgs(new(uri));
        if (_filters.Any(filter => filter.IsMatch(uri)))
        {
            WebResourceRequested?.Invoke(this, requested);
        }

        if ((requested.Response ?? FromFolder(new Uri(uri))) is not { } response)
        {
            await request.ContinueAsync();
            return;
        }

        using var body = new MemoryStream();
        await response.Content.CopyToAsync(body);
        await response.Content.DisposeAsync();
        await request.RespondAsync(new ResponseData
        {
            Status = (System.Net.HttpStatusCode)response.StatusCode,
            BodyData = body.ToArray(),
            Headers = response.Headers.Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(':', 2))
                .ToDictionary(pair => pair[0].Trim(), object (pair) => pair[1].Trim()),
        });
    }

    /// <summary>Answers a request on a mapped virtual host from its folder; null for any other address.</summary>
    private CoreWebView2WebResourceResponse? FromFolder(Uri uri)
    {
        if (uri.Scheme != "https" || !_virtualHosts.TryGetValue(uri.Host, out var folder))
        {
            return null;
        }

        var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
        if (!path.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            return new(Stream.Null, 404, "Not Found", "");
        }

        // Chromium sniffs other types; a stylesheet must say what it is.
        var contentType = Path.GetExtension(path) == ".css" ? "text/css" : "";
        return new(File.OpenRead(path), 200, "OK", contentType == "" ? "" : $"Content-Type: {contentType}");
    }
}
