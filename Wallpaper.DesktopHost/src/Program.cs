/*
 * Entry point of the desktop host. It checks the arguments, makes a MessageLoop the thread's
 * synchronization context, finds the desktop layer, and creates the surface and a web renderer. It
 * then posts the wallpaper's start into the loop and runs the loop until quit. Ctrl+C, a surface
 * destroyed from outside, a renderer fault and a failed start each lead to Stop, which stops the
 * renderer and then posts the quit message that ends Run.
 */
using Microsoft.Extensions.Logging;
using Wallpaper.Core;
using Wallpaper.DesktopHost.Interop;
using Wallpaper.Player.Web;

namespace Wallpaper.DesktopHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length is < 1 or > 2)
        {
            Console.Error.WriteLine("Usage: Wallpaper.DesktopHost <wallpaper folder> [entry file, default index.html]");
            // Exit code 2 marks a usage error; 1 marks a failure.
            return 2;
        }

        using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
        var logger = loggerFactory.CreateLogger(typeof(Program).FullName!);
        var loop = new MessageLoop();
        // Set before any await, so continuations of the async code below come back to the loop's
        // thread.
        SynchronizationContext.SetSynchronizationContext(loop);
        var layer = DesktopLayer.Find(logger);
        if (layer is null)
        {
            return 1;
        }

        using var surface = new WallpaperSurface(layer, logger);
        var renderer = new WebWallpaperRenderer(
            new WebRendererOptions
            {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wallpaper"),
            },
            loggerFactory.CreateLogger<WebWallpaperRenderer>());

        // Main returns this once Run ends, or 0 if the loop ended without Stop.
        int? exitCode = null;
        // Runs on the loop's thread; the first reason to stop sets the exit code.
        async void Stop(int code)
        {
            if (exitCode is null)
            {
                exitCode = code;
                // Awaited before quitting, so the loop keeps dispatching the renderer's
                // continuations while it shuts down.
                await renderer.StopAsync();
                NativeMethods.PostQuitMessage(code);
            }
        }

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling keeps the process alive. The handler runs off the loop's thread, so Stop
            // is posted rather than called.
            e.Cancel = true;
            loop.Post(_ => Stop(0), null);
        };
        surface.DestroyedExternally += (_, _) => Stop(1);
        // Posted, so Stop runs on the loop's thread whatever thread raises Faulted.
        renderer.Faulted += (_, _) => loop.Post(_ => Stop(1), null);
        // Runs once Run starts dispatching, and StartAsync's awaits then resume through the loop.
        loop.Post(async _ =>
        {
            try
            {
                await renderer.StartAsync(surface,
                    new WallpaperSource(Path.GetFullPath(args[0]), args.Length > 1 ? args[1] : "index.html"),
                    new PlaybackOptions(30), content: null);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "The wallpaper failed to start");
                Stop(1);
            }
        }, null);
        loop.Run();
        return exitCode ?? 0;
    }
}
