/*
 * Drives WebWallpaperRenderer against a temporary index.html that paints the page's
 * window.wallpaper state into the body colour, so each test reads the renderer's state back from
 * one captured pixel. The StartAsync helpers start a renderer on a 400 by 300 surface at 30 fps,
 * and CaptureColorAsync decodes a frame and samples pixel (10, 10).
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Wallpaper.Core;
using Wallpaper.Player.Web;
using Xunit;

namespace Wallpaper.Tests;

public sealed class WebWallpaperRendererTests : IDisposable
{
    // Paints window.wallpaper: red the fps; green 0 running, 100 paused, 200 frozen; blue 255 when sized.
    private const string Page = """
        <body><script>
        let frozen = false;
        const paint = () => {
          const w = window.wallpaper, sized = w.width === innerWidth && w.height === innerHeight ? 255 : 0;
          frozen &&= w.paused;
          document.body.style.background = `rgb(${w.targetFps},${w.paused ? (frozen ? 200 : 100) : 0},${sized})`;
        };
        document.addEventListener('freeze', () => frozen = true);
        document.addEventListener('resume', paint);
        for (const name of ['wallpaperchange', 'resize', 'load']) addEventListener(name, paint);
        </script></body>
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("wallpaper-").FullName;

    /// <summary>
    /// Each test gets a fresh folder that holds the Page script as index.html.
    /// </summary>
    public WebWallpaperRendererTests() => File.WriteAllText(Path.Combine(_folder, "index.html"), Page);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task StartLoadsTheEntryAndAFailedStartFaultsAndRethrows()
    {
        var renderer = await StartAsync();
        Assert.Equal(RendererState.Ready, renderer.State);
        // At 30 fps, running and sized to 400 by 300, the page paints rgb(30, 0, 255).
        Assert.Equal(Color.FromArgb(30, 0, 255), await CaptureColorAsync(renderer));
        await Assert.ThrowsAsync<InvalidOperationException>(() => StartAsync(renderer));
        await renderer.StopAsync();

        // Once the entry is deleted, starting a new renderer must throw and leave it Faulted.
        File.Delete(Path.Combine(_folder, "index.html"));
        var failed = new WebWallpaperRenderer(new(), NullLogger<WebWallpaperRenderer>.Instance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => StartAsync(failed));
        Assert.Equal(RendererState.Faulted, failed.State);
    }

    [Fact]
    public async Task PauseTellsThePageAndSuspendFreezesItUntilResume()
    {
        var renderer = await StartAsync();
        // Pause should paint green 100, and Suspend should show green 200 in a capture; each
        // ResumeAsync must bring green back to 0.
        foreach (var (mode, paused) in new[] { (PauseMode.Pause, 100), (PauseMode.Suspend, 200) })
        {
            await renderer.PauseAsync(mode);
            Assert.Equal(paused, (await CaptureColorAsync(renderer)).G);
            await renderer.ResumeAsync();
            Assert.Equal(0, (await CaptureColorAsync(renderer)).G);
        }

        // Resumed while a suspended page is being captured: the capture must not freeze it again.
        await renderer.PauseAsync(PauseMode.Suspend);
        var capture = renderer.CaptureFrameAsync();
        await renderer.ResumeAsync();
        await capture;
        // A plain Pause must paint green 100 afterwards, which happens only if the page runs its
        // paint handler again.
        await renderer.PauseAsync(PauseMode.Pause);
        Assert.Equal(100, (await CaptureColorAsync(renderer)).G);

        await renderer.StopAsync();
    }

    [Fact]
    public async Task CaptureIsCutToTheSurfaceAndFollowsLayoutAndOptions()
    {
        // The content rect spans x from -100 to 300 on a 400-wide surface, so only its on-surface
        // part is captured: 300 by 300.
        var renderer = await StartAsync(content: new PixelRect(-100, 0, 400, 300));
        Assert.Equal(new Size(300, 300), (await CaptureAsync(renderer)).Size);
        // After a 320 by 200 layout and 45 fps, the capture takes the new size and the page still
        // counts as sized, which gives rgb(45, 0, 255).
        renderer.SetLayout(new PixelSize(320, 200), null);
        renderer.ApplyOptions(new PlaybackOptions(45));
        Assert.Equal(new Size(320, 200), (await CaptureAsync(renderer)).Size);
        Assert.Equal(Color.FromArgb(45, 0, 255), await CaptureColorAsync(renderer));
        await renderer.StopAsync();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DevToolsOpenOnlyWhenEnabled(bool enabled)
    {
        var renderer = await StartAsync(new WebRendererOptions { EnableDevTools = enabled });
        // Standard error is redirected so the test can look for the /devtools/page/ address it
        // expects only when dev tools are enabled.
        var error = new StringWriter();
        Console.SetError(error);
        renderer.OpenDevTools();
        await renderer.StopAsync();
        Assert.Equal(enabled, error.ToString().Contains("/devtools/page/"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StopEndsTheBrowserAndAKilledBrowserFaultsOnce(bool kill)
    {
        var profile = Path.Combine(_folder, "profile");
        var renderer = await StartAsync(new WebRendererOptions { UserDataFolder = profile });
        var faults = 0;
        renderer.Faulted += (_, _) => faults++;
        // Either stops the renderer normally or kills every browser process on the profile folder
        // from outside.
        var task = kill
            ? Task.Run(() => Array.ForEach(BrowserProcesses.Using(profile), process => process.Kill()))
            : renderer.StopAsync();
        // Waits 1.5 s after either path ends, whatever its outcome, so that the exit is noticed
        // and any second Faulted event is counted.
        await task.ContinueWith(_ => Task.Delay(1500)).Unwrap();
        Assert.Equal(kill ? RendererState.Faulted : RendererState.Stopped, renderer.State);
        Assert.Equal(kill ? 1 : 0, faults);
        Assert.Empty(BrowserProcesses.Using(profile));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StatsAreReportedOnlyWhenEnabled(bool reportStats)
    {
        var renderer = await StartAsync(new WebRendererOptions { ReportStats = reportStats });
        var fps = new TaskCompletionSource<int>();
        renderer.StatsReceived += (_, stats) => fps.TrySetResult(stats.Fps);
        // Waits up to 3 s for the first stats, and a report counts only if it carries a positive
        // fps.
        var first = await Task.WhenAny(fps.Task, Task.Delay(3000));
        await renderer.StopAsync();
        Assert.Equal(reportStats, first == fps.Task && await fps.Task > 0);
    }

    [Fact]
    public async Task ThePageStaysInsideItsFolder()
    {
        // A server that the page tries three ways to reach.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        using var server = new HttpListener { Prefixes = { address + "/" } };
        server.Start();
        // Stays pending unless the page's fetch, window.open or navigation reaches the server.
        var request = server.GetContextAsync();
        File.AppendAllText(Path.Combine(_folder, "index.html"), $$"""
            <script>setTimeout(() => {
              fetch('{{address}}/fetch').catch(() => {});
              window.open('{{address}}/window');
              location.href = '{{address}}/navigate';
            }, 200);</script>
            """);
        var renderer = await StartAsync();
        await Task.Delay(1500);
        // After the attempts have had time to run, the page must still paint its own colour.
        Assert.Equal(Color.FromArgb(30, 0, 255), await CaptureColorAsync(renderer));
        Assert.False(request.IsCompleted);
        await renderer.StopAsync();
    }

    private async Task<WebWallpaperRenderer> StartAsync(WebRendererOptions? options = null, PixelRect? content = null)
    {
        var renderer = new WebWallpaperRenderer(options ?? new(), NullLogger<WebWallpaperRenderer>.Instance);
        await StartAsync(renderer, content);
        return renderer;
    }

    private Task StartAsync(WebWallpaperRenderer renderer, PixelRect? content = null) => renderer.StartAsync(
        new Surface(0x1234, new PixelSize(400, 300)), new WallpaperSource(_folder, "index.html"), new PlaybackOptions(30), content);

    private static async Task<Bitmap> CaptureAsync(WebWallpaperRenderer renderer) =>
        new(new MemoryStream(Assert.IsType<byte[]>(await renderer.CaptureFrameAsync())));

    /// <summary>
    /// Forces alpha to 255 so that the sampled pixel compares equal to an opaque Color.FromArgb(r,
    /// g, b).
    /// </summary>
    private static async Task<Color> CaptureColorAsync(WebWallpaperRenderer renderer) =>
        Color.FromArgb((await CaptureAsync(renderer)).GetPixel(10, 10).ToArgb() | unchecked((int)0xFF000000));

    private sealed record Surface(nint Handle, PixelSize Size) : IRenderSurface;
}
