/*
 * Value types and enums that a renderer and its host share: where a wallpaper's files are, its
 * playback options, pixel sizes and rectangles, the pause modes, the renderer's life-cycle states,
 * and the arguments of its fault event.
 */
namespace Wallpaper.Core;

/// <summary>A wallpaper's folder and the file in it that opens first.</summary>
public sealed record WallpaperSource(string FolderPath, string EntryFile);

public sealed record PlaybackOptions(int TargetFps);

public readonly record struct PixelSize(int Width, int Height);

public readonly record struct PixelRect(int X, int Y, int Width, int Height);

public enum PauseMode
{
    Pause,
    Suspend,
}

public enum RendererState
{
    Created,
    Starting,
    Ready,
    Paused,
    Stopped,
    Faulted,
}

public sealed class RendererFaultedEventArgs(string reason, Exception? exception) : EventArgs
{
    public string Reason { get; } = reason;

    public Exception? Exception { get; } = exception;
}
