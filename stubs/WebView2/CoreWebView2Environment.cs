// Stand-in for the WebView2 package on Linux, where its runtime does not exist: the page runs in Debian's
// headless Chromium through PuppeteerSharp. Only what the player calls, under the real names.
using System.Diagnostics;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private const string ChromiumPath = "/usr/bin/chromium";

    private readonly IBrowser _browser;
    private CoreWebView2Controller? _controller;

    private CoreWebView2Environment(IBrowser browser)
    {
        _browser = browser;
        _ = browser.Process.WaitForExitAsync().ContinueWith(_ => OnProcessExited(), TaskScheduler.Default);
    }

    public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs>? BrowserProcessExited;

    public static string GetAvailableBrowserVersionString()
    {
        using var process = Process.Start(new ProcessStartInfo(ChromiumPath, "--version") { RedirectStandardOutput = true })!;
        var version = process.StandardOutput.ReadToEnd().Split(' ')[1];
        process.WaitForExit();
        return version;
    }

    /// <summary>
    /// options is ignored here; WebView2 takes browser arguments and language from it.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
    {
        // As root on a closed network: no sandbox, no background connections.
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = ChromiumPath,
            Headless = true,
            UserDataDir = userDataFolder,
            Args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync"],
        });
        return new CoreWebView2Environment(browser);
    }

    /// <summary>
    /// ParentWindow is ignored in this stub; WebView2 places the control as a child of that window.
    /// </summary>
    public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
    {
        // Headless Chromium starts with one blank page: the control's.
        var page = (await _browser.PagesAsync())[0];
        return _controller = new CoreWebView2Controller(await CoreWebView2.CreateAsync(_browser, page));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase,
        string Headers) => new(Content, StatusCode, ReasonPhrase, Headers);

    private void OnProcessExited()
    {
        if (_controller is { IsClosed: false })
        {
            _controller.CoreWebView2.OnProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited,
                CoreWebView2ProcessFailedReason.Unexpected, _browser.Process.ExitCode);
        }

        BrowserProcessExited?.Invoke(this, new(_controller is { IsClosed: true }
            ? CoreWebView2BrowserProcessExitKind.Normal : CoreWebView2BrowserProcessExitKind.Failed));
    }
}

public class CoreWebView2EnvironmentOptions;
