namespace Wallpaper.Core;

/// <summary>A wallpaper's folder and the file in it that a renderer opens first.</summary>
public sealed record WallpaperSource(string FolderPath, string EntryFile);

public sealed record PlaybackOptions(int TargetFps);

public readonly record struct PixelSize(int Width, int Height);

public readonly record struct PixelRect(int X, int Y, int Width, int Height);

public enum PauseMode
{
    /// <summary>The wallpaper is told to pause and stays visible.</summary>
    Pause,

    /// <summary>The wallpaper is hidden and frozen as well.</summary>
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
