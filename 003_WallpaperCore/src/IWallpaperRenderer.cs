namespace Wallpaper.Core;

/// <summary>
/// A wallpaper player that draws on a render surface; single-use, driven by its host.
/// </summary>
public interface IWallpaperRenderer
{
    /// <summary>Raised once when the renderer can no longer play, for example when its process died.</summary>
    event EventHandler<RendererFaultedEventArgs>? Faulted;

    /// <summary>Where the renderer is in its lifetime.</summary>
    RendererState State { get; }

    /// <summary>
    /// Starts playing <paramref name="source"/> on <paramref name="surface"/>, in <paramref name="content"/>
    /// (surface pixels) or the whole surface when null. A failed start leaves the renderer Faulted and throws.
    /// </summary>
    Task StartAsync(IRenderSurface surface, WallpaperSource source, PlaybackOptions options,
        PixelRect? content, CancellationToken cancellationToken = default);

    /// <summary>Pauses playback; <see cref="PauseMode.Suspend"/> also hides and freezes the content.</summary>
    Task PauseAsync(PauseMode mode);

    /// <summary>Undoes <see cref="PauseAsync"/>.</summary>
    Task ResumeAsync();

    /// <summary>The current frame as a PNG of the part on the desktop, or null when there is none.</summary>
    Task<byte[]?> CaptureFrameAsync();

    /// <summary>Follows a change of the surface's size or of the content's place on it.</summary>
    void SetLayout(PixelSize surfaceSize, PixelRect? content);

    /// <summary>Applies changed playback options to the running wallpaper.</summary>
    void ApplyOptions(PlaybackOptions options);

    /// <summary>Stops playback and releases what the renderer holds.</summary>
    Task StopAsync();
}
