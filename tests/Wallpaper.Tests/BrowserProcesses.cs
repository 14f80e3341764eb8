using System.Diagnostics;

namespace Wallpaper.Tests;

internal static class BrowserProcesses
{
    /// <summary>The Chromium processes running on the profile folder, found by their command lines.</summary>
    public static Process[] Using(string userDataFolder) => Directory.GetDirectories("/proc")
        .Select(Path.GetFileName)
        .Where(pid => pid!.All(char.IsAsciiDigit))
        .Where(pid => Read($"/proc/{pid}/cmdline").Contains($"--user-data-dir={userDataFolder}"))
        .Select(pid => Process.GetProcessById(int.Parse(pid!)))
        .ToArray();

    private static string Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return "";
        }
    }
}
