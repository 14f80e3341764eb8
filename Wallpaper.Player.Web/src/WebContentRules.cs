namespace Wallpaper.Player.Web;

/// <summary>The addresses of the wallpaper's virtual host, the only origin a wallpaper may use.</summary>
internal static class WebContentRules
{
    public const string HostName = "wallpaper.example";

    /// <summary>The address of <paramref name="entryFile"/>, a path relative to the wallpaper folder.</summary>
    public static string EntryUri(string entryFile) =>
        $"https://{HostName}/" + string.Join('/', entryFile.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    public static bool IsAllowed(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var address) &&
        address.Scheme == Uri.UriSchemeHttps && address.Host == HostName;
}
