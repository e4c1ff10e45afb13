using System.IO;

namespace AldaDor.Desktop;

/// <summary>Kullanıcı F9 ile sunucu seçince tercih %LocalAppData%\AldaDor\server-url.txt olarak kaydedilir.</summary>
internal static class ServerConfig
{
    private static readonly string ConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AldaDor",
        "server-url.txt");

    /// <summary>
    /// Returns null when the file is missing, blank, unreadable or not a URL, so the caller falls
    /// back to the default address.
    /// </summary>
    public static string? LoadSavedBaseUrl()
    {
        try
        {
            if (!File.Exists(ConfigFile)) return null;
            var s = File.ReadAllText(ConfigFile).Trim();
            var normalized = NormalizeBaseUrl(s);
            return string.IsNullOrWhiteSpace(s) || !Uri.TryCreate(normalized, UriKind.Absolute, out _) ? null : normalized;
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are ignored, and the chosen address still applies for the running session.
    /// </summary>
    public static void SaveBaseUrl(string url)
    {
        try
        {
            var dir = Path.GetDirectoryName(ConfigFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFile, NormalizeBaseUrl(url));
        }
        catch { /* yoksay */ }
    }

    /// <summary>Sondaki '/' kaldırılır; şema yoksa başına https:// eklenir.</summary>
    public static string NormalizeBaseUrl(string raw)
    {
        var s = (raw ?? string.Empty).Trim().TrimEnd('/');
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            s = "https://" + s;
        }
        return s;
    }
}
