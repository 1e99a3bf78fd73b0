using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelnoZo.Core;

/// <summary>One torrent file that can be handed to the player.</summary>
public sealed class MagnetVideoRow
{
    public MagnetVideoRow(int index, string name, long length)
    {
        Index = index;
        // A null name is stored as empty, and Label then shows the placeholder.
        Name = name ?? string.Empty;
        Length = length;
    }

    public int Index { get; }

    public string Name { get; }

    public long Length { get; }

    /// <summary>Human label: name and an approximate size.</summary>
    public string Label => MagnetVideos.Label(Name, Length);
}

/// <summary>
/// Pure helpers for magnet (BitTorrent) playback: which torrent files are
/// videos, and whether a saved path is still an existing local file rather
/// than Fenverel's loopback stream URL.
/// </summary>
public static class MagnetVideos
{
    /// <summary>Shown when a magnet has no playable video among its files.</summary>
    public const string NoVideoMessage = "这个磁力里没有能播的影片。";

    /// <summary>Video extensions accepted for playback. MonoTorrent's file list can be the
    /// whole torrent (e.g. .exe + .mp4), so we pick by extension, not only the
    /// engine's default index.</summary>
    static readonly HashSet<string> Extensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".avi", ".mov", ".ts", ".m2ts", ".webm",
            ".flv", ".wmv", ".m4v", ".mpg", ".mpeg", ".rmvb", ".3gp",
        };

    /// <summary>True if <paramref name="path"/> looks like a playable video.</summary>
    public static bool IsVideo(string path)
    {
        string extension = ExtensionOf(path);
        return extension.Length > 0 && Extensions.Contains(extension);
    }

    /// <summary>Display name from a torrent file path (Unix index paths or Windows).</summary>
    public static string FileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "影片";
        }

        // Backslashes are normalized first, so both Windows and Unix separators split the name.
        string work = path.Trim().Replace('\\', '/');
        int slash = work.LastIndexOf('/');
        if (slash >= 0)
        {
            work = work.Substring(slash + 1);
        }

        work = work.Trim();
        return work.Length == 0 ? "影片" : work;
    }

    /// <summary>List row text: filename · size.</summary>
    public static string Label(string name, long length)
    {
        string display = string.IsNullOrWhiteSpace(name) ? "影片" : name.Trim();
        return display + "  ·  " + ApproximateSize(length);
    }

    /// <summary>Coarse size hint for chooser rows (not exact — engine may not have full metadata).</summary>
    public static string ApproximateSize(long bytes)
    {
        // Anything under 1 KiB, including zero and negative values, gets a word instead of a
        // number.
        if (bytes < 1024)
        {
            return "很小";
        }

        double kib = bytes / 1024.0;
        if (kib < 1024.0)
        {
            // This branch needs bytes of at least 1024, so kib is at least 1. 1536 bytes is 1.5
            // KiB and rounds away from zero to "约 2 KB". A kib of 1023.6 still lands here and
            // prints "约 1024 KB".
            long rounded = Math.Max(1L, (long)Math.Round(kib, MidpointRounding.AwayFromZero));
            return "约 " + rounded.ToString(CultureInfo.InvariantCulture) + " KB";
        }

        double mib = kib / 1024.0;
        if (mib < 1024.0)
        {
            return "约 " + RoundOne(mib) + " MB";
        }

        double gib = mib / 1024.0;
        return "约 " + RoundOne(gib) + " GB";
    }

    /// <summary>
    /// Build the choosable list from MonoTorrent's reported files. Only entries with a
    /// supported video extension; ignores zero length. Order preserved.
    /// </summary>
    public static IReadOnlyList<MagnetVideoRow> Collect(IReadOnlyList<(int Index, string Path, long Length)> files)
    {
        List<MagnetVideoRow> list = new List<MagnetVideoRow>();
        if (files == null)
        {
            return list;
        }

        for (int i = 0; i < files.Count; i++)
        {
            var entry = files[i];
            // Null or extensionless paths fail IsVideo through FileName's placeholder. Zero or
            // negative lengths are dropped even for video names.
            if (entry.Length <= 0 || !IsVideo(entry.Path))
            {
                continue;
            }

            list.Add(new MagnetVideoRow(entry.Index, FileName(entry.Path), entry.Length));
        }

        return list;
    }

    /// <summary>
    /// Validate a user-chosen file index against the list we showed. Returns the
    /// index to load, or -1 if the choice is not one of the offered videos.
    /// </summary>
    public static int Resolve(IReadOnlyList<MagnetVideoRow> videos, int requestedIndex)
    {
        if (videos == null || videos.Count == 0 || requestedIndex < 0)
        {
            return -1;
        }

        foreach (MagnetVideoRow row in videos)
        {
            if (row.Index == requestedIndex)
            {
                // This is the engine's file index from the row, not a position in the list.
                // Callers load it directly.
                return requestedIndex;
            }
        }

        return -1;
    }

    /// <summary>True when MonoTorrent refused add/load because a manager already exists (stale handle).</summary>
    public static bool IsStaleManager(string message)
    {
        // This is a substring match on the engine's message text, ignoring case. A null or empty
        // message returns false.
        return !string.IsNullOrEmpty(message)
               && message.IndexOf(
                      "already been registered",
                      StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for loopback HTTP URLs (Fenverel's embedded MonoTorrent stream). History must
    /// not save these: they disappear when the app restarts or recreates the engine.
    /// </summary>
    public static bool IsLoopbackPlayUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Only plain http qualifies; an https loopback URL returns false.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!uri.IsLoopback)
        {
            return false;
        }

        return uri.AbsolutePath.Length > 1;
    }

    /// <summary>
    /// True when <paramref name="path"/> is an absolute local filesystem path that
    /// still exists — not a URI and not a magnet link.
    /// </summary>
    public static bool IsExistingLocalFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string work = path.Trim();
        // Any scheme-style text is rejected before touching the filesystem. "magnet:" has no "//",
        // so it needs its own check below.
        if (work.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        if (work.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return System.IO.File.Exists(work);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException
            || exception is UnauthorizedAccessException
            || exception is ArgumentException
            || exception is NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>True for sources mpv can open: loopback stream or an existing file.</summary>
    public static bool CanHandToPlayer(string path)
    {
        return IsLoopbackPlayUrl(path) || IsExistingLocalFile(path);
    }

    /// <summary>
    /// Use a file on disk for playback only when every file is present
    /// (MonoTorrent's <c>have == size</c>) and the path still exists.
    /// </summary>
    public static bool UseLocalFile(bool allPiecesPresent, string fullPath)
    {
        return allPiecesPresent && IsExistingLocalFile(fullPath);
    }

    /// <summary>
    /// When a magnet has finished downloading, switch history to the real file.
    /// Returns true when the item was adopted as a local file.
    /// </summary>
    public static bool AdoptFinished(MediaItem item, string fullPath, string fileName)
    {
        if (item == null || item.Kind != PlaybackSourceKind.Magnet)
        {
            return false;
        }

        if (!IsExistingLocalFile(fullPath))
        {
            return false;
        }

        string path = fullPath.Trim();
        try
        {
            path = System.IO.Path.GetFullPath(path);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            || exception is NotSupportedException
            || exception is System.IO.PathTooLongException
            || exception is System.IO.IOException)
        {
            return false;
        }

        // The normalized path is checked again because it is the value stored in Source. A
        // relative input resolves against the current directory.
        if (!IsExistingLocalFile(path))
        {
            return false;
        }

        // The item is mutated only after every check has passed, so a false return leaves it
        // untouched.
        item.Kind = PlaybackSourceKind.LocalFile;
        item.Source = path;
        string display = string.IsNullOrWhiteSpace(fileName) ? FileName(path) : fileName.Trim();
        if (display.Length > 0)
        {
            item.DisplayName = display;
        }
        item.AllowsStreamRecord = false;
        item.UpdatedUtc = DateTimeOffset.UtcNow;
        return true;
    }

    static string ExtensionOf(string path)
    {
        string name = FileName(path);
        int dot = name.LastIndexOf('.');
        // A dot at position 0 (".mkv") or at the end ("clip.") yields no extension, so
        // hidden-style names and trailing dots never count as video. "a.b.MP4" gives ".MP4", which
        // matches because the set ignores case.
        return dot <= 0 || dot == name.Length - 1 ? "" : name.Substring(dot);
    }

    static string RoundOne(double value)
    {
        double rounded = Math.Round(value, 1, MidpointRounding.AwayFromZero);
        // Whole values drop the ".0": 1.96 rounds to 2.0 and prints "2", while 1.46 prints "1.5".
        if (Math.Abs(rounded - Math.Round(rounded, MidpointRounding.AwayFromZero)) < 0.001)
        {
            return ((long)Math.Round(rounded, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture);
        }

        return rounded.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
