// Stand-in for the WebView2 package's settings, event arguments and enums: only what the player uses,
// under the real names and values.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;

    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

public class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; set; } = uri;
}

public class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
{
    internal Stream Content { get; } = content;

    internal int StatusCode { get; } = statusCode;

    public string ReasonPhrase { get; set; } = reasonPhrase;

    internal string Headers { get; } = headers;
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;

    public int HttpStatusCode { get; } = httpStatusCode;

    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;

    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
{
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;

    public CoreWebView2ProcessFailedReason Reason { get; } = reason;

    public int ExitCode { get; } = exitCode;
}

public class CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind kind) : EventArgs
{
    public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; } = kind;
}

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
    Jpeg = 1,
}
