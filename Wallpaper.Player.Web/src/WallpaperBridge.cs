using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace Wallpaper.Player.Web;

/// <summary>What the page starts with in <c>window.wallpaper</c>.</summary>
internal sealed record BridgeState(bool EditMode, int Width, int Height, int TargetFps);

/// <summary>
/// How the host and the page talk: the page reads <c>window.wallpaper</c> and hears each change as a
/// <c>wallpaperchange</c> event; with stats on, it posts its frame rate about once a second.
/// </summary>
internal sealed class WallpaperBridge(CoreWebView2 webView, BridgeState state, ILogger logger)
{
    // Runs in every document before the page's own scripts; __STATE__ and __STATS__ are filled in on install.
    private const string Script = """
        (() => {
          const wallpaper = window.wallpaper = __STATE__;
          window.chrome.webview.addEventListener('message', e => {
            Object.assign(wallpaper, e.data);
            window.dispatchEvent(new CustomEvent('wallpaperchange', { detail: e.data }));
          });
          if (__STATS__) {
            let frames = 0;
            const count = () => { frames++; requestAnimationFrame(count); };
            requestAnimationFrame(count);
            setInterval(() => { window.chrome.webview.postMessage({ fps: frames }); frames = 0; }, 1000);
          }
        })();
        """;

    public event EventHandler<WebRendererStats>? StatsReceived;

    public async Task InstallAsync(bool reportStats)
    {
        var initial = JsonSerializer.Serialize(new
        {
            editMode = state.EditMode,
            width = state.Width,
            height = state.Height,
            targetFps = state.TargetFps,
            paused = false,
        });
        if (reportStats)
        {
            webView.WebMessageReceived += OnWebMessageReceived;
        }

        await webView.AddScriptToExecuteOnDocumentCreatedAsync(
            Script.Replace("__STATE__", initial).Replace("__STATS__", reportStats ? "true" : "false"));
        logger.LogDebug("Wallpaper bridge installed with {State}", state);
    }

    public void SetPaused(bool paused) => Post(new { paused });

    public void SetViewport(int width, int height) => Post(new { width, height });

    public void SetTargetFps(int targetFps) => Post(new { targetFps });

    private void Post(object fields) => webView.PostWebMessageAsJson(JsonSerializer.Serialize(fields));

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The page may post messages of its own; only {"fps":N} is the bridge's.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        if (message.RootElement.ValueKind == JsonValueKind.Object &&
            message.RootElement.TryGetProperty("fps", out var fps) && fps.TryGetInt32(out var value))
        {
            StatsReceived?.Invoke(this, new WebRendererStats(value));
        }
    }
}
