/*
 * Hooks a CoreWebView2's navigation, resource and new-window events so that only addresses
 * WebContentRules.IsAllowed accepts are loaded. Apply installs every handler, so requests made
 * before it is called pass unchecked.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace Wallpaper.Player.Web;

/// <summary>
/// Keeps the wallpaper folder the control's whole world: no other origin is navigated or
/// fetched, no window is opened, and DevTools exist only when asked for.
/// </summary>
internal sealed class WebContentPolicy(CoreWebView2 webView, CoreWebView2Environment environment, ILogger logger)
{
    public void Apply(bool enableDevTools)
    {
        webView.Settings.AreDevToolsEnabled = enableDevTools;
        webView.Settings.AreDefaultContextMenusEnabled = false;
        webView.NavigationStarting += OnNavigationStarting;
        // WebResourceRequested fires only for addresses a filter matches; "*" matches every
        // address.
        webView.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        webView.WebResourceRequested += OnWebResourceRequested;
        webView.NewWindowRequested += OnNewWindowRequested;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!WebContentRules.IsAllowed(e.Uri))
        {
            // Cancelling leaves the page where it was.
            e.Cancel = true;
            logger.LogWarning("Blocked a navigation to {Uri}", e.Uri);
        }
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!WebContentRules.IsAllowed(e.Request.Uri))
        {
            // An empty 403 answers the request without loading it. Allowed requests get no
            // Response and go on to the virtual-host folder mapping.
            e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", "");
            logger.LogWarning("Blocked a request for {Uri}", e.Request.Uri);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled with no new window given means none is opened.
        e.Handled = true;
        logger.LogWarning("Blocked a new window for {Uri}", e.Uri);
    }
}
