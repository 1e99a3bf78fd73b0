namespace VelnoZo.Core;

/// <summary>
/// Where the watch cache and magnet downloads live. A stored empty folder means
/// the default under LocalAppData; the settings page shows that default as text.
/// </summary>
public static class StorageLocations
{
    private const string DefaultMark = "（默认）";

    public static string DefaultWatchCacheDirectory() => Under("WatchCache");

    public static string DefaultTorrentDirectory() => Under("Torrents");

    /// <summary>The magnet engine's root: the configured folder, or the default.</summary>
    public static string ResolveTorrent(string? configured) => Resolve(configured, DefaultTorrentDirectory());

    /// <summary>
    /// A relative stored path is resolved against the current directory. A malformed one falls back
    /// to the default instead of throwing.
    /// </summary>
    public static string Resolve(string? stored, string defaultPath)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return defaultPath;
        }
        try
        {
            return Path.GetFullPath(stored.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return defaultPath;
        }
    }

    /// <summary>
    /// Comparison ignores case and a trailing separator, so "C:\A\" equals "c:\a". If a path cannot
    /// be resolved, the raw texts are compared.
    /// </summary>
    public static bool PathsEqual(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string DefaultDisplay(string defaultPath) => DefaultMark + defaultPath;

    /// <summary>
    /// Checks a folder typed or picked on the settings page. Empty, the default text
    /// or the default folder itself store "" (default); anything else must be an
    /// absolute folder that can be created.
    /// </summary>
    public static bool TryStoreFolder(string? entered, string defaultPath, out string stored, out string error)
    {
        stored = "";
        error = "";
        var text = (entered ?? "").Trim();
        // Storing "" for the default text or folder means a later change of default is followed.
        // The displayed default path is never pinned.
        if (text.Length == 0 || text == DefaultDisplay(defaultPath) || PathsEqual(text, defaultPath))
        {
            return true;
        }
        // Relative paths, "C:foo" and "\foo" are all refused.
        if (!Path.IsPathFullyQualified(text))
        {
            error = "请填完整的文件夹路径。";
            return false;
        }
        try
        {
            stored = Path.GetFullPath(text);
            // Creating the folder is the check itself, so a passing folder already exists on disk.
            Directory.CreateDirectory(stored);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Reset so that a failed check never hands back a path.
            stored = "";
            error = "这个文件夹用不了：" + text;
            return false;
        }
    }

    private static string Under(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VelnoZo",
        name);
}
