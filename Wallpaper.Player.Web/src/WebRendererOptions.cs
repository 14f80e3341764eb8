namespace Wallpaper.Player.Web;

public sealed class WebRendererOptions
{
    /// <summary>Null leaves WebView2's default.</summary>
    public string? UserDataFolder { get; init; }

    public bool EnableDevTools { get; init; }

    public bool ReportStats { get; init; }
}

/// <summary>What the page reports: the frames it painted over the last second.</summary>
public sealed record WebRendererStats(int Fps);
