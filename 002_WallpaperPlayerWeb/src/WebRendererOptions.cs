namespace Wallpaper.Player.Web;

public sealed class WebRendererOptions
{
    /// <summary>The browser's profile folder; null leaves WebView2's default.</summary>
    public string? UserDataFolder { get; init; }

    public bool EnableDevTools { get; init; }

    /// <summary>Has the page report its frame rate through <see cref="WebWallpaperRenderer.StatsReceived"/>.</summary>
    public bool ReportStats { get; init; }
}

/// <summary>What the wallpaper page reports: <paramref name="Fps"/> is the frames it painted over the last second.</summary>
public sealed record WebRendererStats(int Fps);
