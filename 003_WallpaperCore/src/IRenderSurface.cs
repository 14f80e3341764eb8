namespace Wallpaper.Core;

/// <summary>The window that a renderer draws on.</summary>
public interface IRenderSurface
{
    /// <summary>The native window that a renderer parents its output to.</summary>
    nint Handle { get; }

    PixelSize Size { get; }
}
