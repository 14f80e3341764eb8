// Stand-in for the WebView2 controller: headless, the page's viewport takes the bounds.
using System.Drawing;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Controller
{
    internal CoreWebView2Controller(CoreWebView2 webView) => CoreWebView2 = webView;

    public CoreWebView2 CoreWebView2 { get; }

    public Rectangle Bounds
    {
        get;
        set
        {
            field = value;
            CoreWebView2.Send(page => page.SetViewportAsync(new ViewPortOptions { Width = value.Width, Height = value.Height }));
        }
    }

    /// <summary>
    /// Setting it hides nothing in this stub; in WebView2, false hides the control.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    public Color DefaultBackgroundColor
    {
        get;
        set
        {
            field = value;
            CoreWebView2.Send(page => page.Client.SendAsync("Emulation.setDefaultBackgroundColorOverride",
                new { color = new { r = value.R, g = value.G, b = value.B, a = value.A / 255.0 } }));
        }
    }

    internal bool IsClosed { get; private set; }

    public void Close()
    {
        IsClosed = true;
        CoreWebView2.CloseBrowser();
    }

    public void NotifyParentWindowPositionChanged()
    {
    }
}
