/*
 * Runs the built Wallpaper.DesktopHost program as a child process, using a per-test temporary
 * folder as both its wallpaper folder and XDG_DATA_HOME, and checks its output, its exit codes and
 * the browser processes left on its profile. Start is the only way these tests launch the host,
 * and every wait has a timeout so a hung host fails the test. A Win32Window subclass separately
 * checks how destruction is reported.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Wallpaper.DesktopHost.Interop;
using Xunit;

namespace Wallpaper.Tests;

/// <summary>The host as its users start it, on the user32 stand-in's desktop.</summary>
public sealed class DesktopHostTests : IDisposable
{
    /// <summary>
    /// Because this folder is also the data home, the host's browser profile ends up in its
    /// Wallpaper subfolder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("wallpaper-host-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The host is expected to log SeparateWorkerW when STANDIN_DESKTOP_LAYOUT is null and
    /// ProgmanChildren when it is "progman".
    /// </summary>
    [Theory]
    [InlineData(null, "SeparateWorkerW")]
    [InlineData("progman", "ProgmanChildren")]
    public async Task PlaysTheWallpaperUntilCtrlC(string? standInLayout, string layout)
    {
        File.WriteAllText(Path.Combine(_folder, "index.html"), "<body style='background: teal'>");
        using var host = Start(standInLayout, _folder);
        var output = "";
        // Collects output line by line until the renderer reports running, and fails after 30 s
        // without a line.
        while (!output.Contains("renderer running"))
        {
            output += await host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) + "\n";
        }

        var profile = Path.Combine(_folder, "Wallpaper");
        Assert.NotEmpty(BrowserProcesses.Using(profile));
        // Sends SIGINT, as Ctrl+C does; a clean shutdown must exit with 0 and leave no browser
        // process on the profile.
        Process.Start("kill", $"-INT {host.Id}").WaitForExit();
        await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(0, host.ExitCode);
        Assert.Contains($"Desktop layout {layout}", output);
        Assert.Empty(BrowserProcesses.Using(profile));
    }

    [Fact]
    public async Task EndsWith1WithoutTheEntryAnd2WithoutArguments()
    {
        // xUnit builds a new instance for each test, so this folder has no index.html and the host
        // must exit with 1; the host given no argument must exit with 2.
        using var missingEntry = Start(null, _folder);
        using var noArguments = Start(null);
        await Task.WhenAll(missingEntry.WaitForExitAsync(), noArguments.WaitForExitAsync()).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(1, missingEntry.ExitCode);
        Assert.Equal(2, noArguments.ExitCode);
    }

    private Process Start(string? standInLayout, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Wallpaper.DesktopHost.dll"), .. arguments])
        {
            RedirectStandardOutput = true,
            Environment = { ["STANDIN_DESKTOP_LAYOUT"] = standInLayout, ["XDG_DATA_HOME"] = _folder },
        };
        return Process.Start(start)!;
    }
}

public sealed class Win32WindowTests
{
    [Fact]
    public void DestructionIsReportedAndWndProcExceptionsGetDefaultProcessing()
    {
        // The second window finds its class registered; the child's throwing WndProc gets WM_NCCREATE's default.
        var parent = new TestWindow(0);
        var child = new TestWindow(parent.Handle, throwInWndProc: true);
        // Disposing the parent also destroys the child: the parent reports false for its own
        // Dispose and the child reports true, since it was destroyed from outside.
        parent.Dispose();
        Assert.Equal([false], parent.Destroyed);
        Assert.Equal([true], child.Destroyed);
        Assert.False(child.IsAlive);
        Assert.Equal(0, child.Handle);
    }

    private sealed class TestWindow : Win32Window
    {
        private readonly bool _throwInWndProc;

        public TestWindow(nint parent, bool throwInWndProc = false)
            : base(NullLogger.Instance)
        {
            _throwInWndProc = throwInWndProc;
            // Only a window with a parent gets WS_CHILD; both windows are 10 by 10 at the origin.
            CreateHandle("WallpaperTestWindow", 0, parent == 0 ? 0 : Win32.WS_CHILD, 0, 0, 10, 10, parent);
        }

        public List<bool> Destroyed { get; } = [];

        protected override nint WndProc(uint message, nint wParam, nint lParam) =>
            _throwInWndProc ? throw new InvalidOperationException() : base.WndProc(message, wParam, lParam);

        protected override void OnDestroyed(bool destroyedExternally) => Destroyed.Add(destroyedExternally);
    }
}
