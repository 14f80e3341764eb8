// Stand-in for WebView2's settings, event arguments and enums: what the player uses, real names and values.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;

    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

/// <summary>
/// Holds only the address in this stub; the WebView2 request also carries the method, headers and
/// body.
/// </summary>
public record CoreWebView2WebResourceRequest(string Uri);

public record CoreWebView2WebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers);

public record CoreWebView2NavigationStartingEventArgs(string Uri)
{
    public bool Cancel { get; set; }
}

public record CoreWebView2NavigationCompletedEventArgs(bool IsSuccess, int HttpStatusCode, CoreWebView2WebErrorStatus WebErrorStatus);

public record CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest Request)
{
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public record CoreWebView2NewWindowRequestedEventArgs(string Uri)
{
    public bool Handled { get; set; }
}

public record CoreWebView2WebMessageReceivedEventArgs(string WebMessageAsJson);

public record CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind ProcessFailedKind,
    CoreWebView2ProcessFailedReason Reason, int ExitCode);

public record CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind BrowserProcessExitKind);

public enum CoreWebView2BrowserProcessExitKind
{
    Normal = 0,
    Failed = 1,
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited = 0,
    RenderProcessExited = 1,
}

public enum CoreWebView2ProcessFailedReason
{
    Unexpected = 0,
    Crashed = 3,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    CannotConnect = 12,
}

public enum CoreWebView2HostResourceAccessKind
{
    Deny = 0,
}

public enum CoreWebView2WebResourceContext
{
    All = 0,
}

public enum CoreWebView2CapturePreviewImageFormat
{
    Png = 0,
}
