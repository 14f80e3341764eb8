namespace Wallpaper.Core;

/// <summary>The window that a renderer draws on.</summary>
public interface IRenderSurface
{
    /// <summary>The native window that the renderer's output goes in.</summary>
    nint Handle { get; }

    PixelSize Size { get; }
}
