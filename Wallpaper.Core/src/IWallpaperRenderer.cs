namespace Wallpaper.Core;

/// <summary>A single-use wallpaper player that draws on a render surface for its host.</summary>
public interface IWallpaperRenderer
{
    /// <summary>Raised once when the renderer can no longer play.</summary>
    event EventHandler<RendererFaultedEventArgs>? Faulted;

    RendererState State { get; }

    /// <summary>Plays the wallpaper in the content rect, or the whole surface; a failed start faults and throws.</summary>
    Task StartAsync(IRenderSurface surface, WallpaperSource source, PlaybackOptions options,
        PixelRect? content, CancellationToken cancellationToken = default);

    /// <summary>Pauses; <see cref="PauseMode.Suspend"/> also hides and freezes the wallpaper.</summary>
    Task PauseAsync(PauseMode mode);

    Task ResumeAsync();

    /// <summary>The current frame as a PNG of the part on the desktop; null when there is none.</summary>
    Task<byte[]?> CaptureFrameAsync();

    /// <summary>Follows a change of the surface's size or of the content's place on it.</summary>
    void SetLayout(PixelSize surfaceSize, PixelRect? content);

    void ApplyOptions(PlaybackOptions options);

    Task StopAsync();
}
