namespace Wallpaper.DesktopHost;

/// <summary>
/// Values are explicit so the numbering stays fixed if members are reordered.
/// </summary>
internal enum DesktopLayoutKind
{
    /// <summary>Desktop icon folder view is a child of Progman.</summary>
    ProgmanChildren = 0,

    /// <summary>Desktop icon folder view is a child of a separate WorkerW window.</summary>
    SeparateWorkerW = 1,
}
