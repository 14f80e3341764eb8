using System.Diagnostics;

namespace Wallpaper.Tests;

internal static class BrowserProcesses
{
    /// <summary>The Chromium processes on a profile folder, by their command lines.</summary>
    public static Process[] Using(string userDataFolder) => Process.GetProcesses()
        .Where(process =>
        {
            try
            {
                return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains($"--user-data-dir={userDataFolder}");
            }
            catch (IOException)
            {
                return false;
            }
        })
        .ToArray();
}
