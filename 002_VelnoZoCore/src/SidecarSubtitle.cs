/*
 * Tells whether a path has no local file to hash: a blank path gives false, and the extension
 * match ignores case.
 */
namespace VelnoZo.Core;

public static class SidecarSubtitle
{
    private static readonly string[] PlaylistExtensions = [".m3u", ".m3u8", ".pls", ".xspf", ".cue"];

    // 带 scheme 的来源（http、磁力、webdav://、ftpplay:// ……）和播放列表没有本机文件可算 hash。
    public static bool IsRemoteOrPlaylist(string? path)
    {
        var value = (path ?? "").Trim();
        if (value.Length == 0)
        {
            return false;
        }
        if (value.Contains("://", StringComparison.Ordinal) || value.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Example: "D:\list.M3U" gives true.
        return PlaylistExtensions.Any(extension => value.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
    }
}
