/*
 * Keeps one remembered-friends file in the roaming application data folder, tagged with the
 * account that wrote it. Load returns the list only when the stored owner matches the caller after
 * both are trimmed and lowercased, so one account never sees another's list. Save rewrites the
 * whole file for the given owner, which replaces any list stored for a different account.
 */
using System.IO;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Data;

// 记住的好友名单——存在这台电脑的数据夹里。
// 每个账户各记各的：换个账户看不见上一个账户记下的。
public static class FriendListStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo", "friends.json"
    );

    private sealed class FriendFile
    {
        public string Owner { get; set; } = "";
        public List<RememberedFriend> Friends { get; set; } = new();
    }

    public static IReadOnlyList<RememberedFriend> Load(string owner)
    {
        var want = NormalizeOwner(owner);
        // A blank owner or a missing file returns an empty list without reading from disk.
        if (want.Length == 0 || !File.Exists(FilePath))
        {
            return Array.Empty<RememberedFriend>();
        }

        try
        {
            var file = JsonSerializer.Deserialize<FriendFile>(File.ReadAllText(FilePath), Options);
            // The comparison is ordinal on normalized keys, so " Main " and "main" match.
            if (file is null || !string.Equals(NormalizeOwner(file.Owner), want, StringComparison.Ordinal))
            {
                return Array.Empty<RememberedFriend>();
            }

            return FriendRoster.Normalize(file.Friends);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // 名单读不出来不影响播放：返回空的、不打断、也不写回去覆盖原有数据。
            return Array.Empty<RememberedFriend>();
        }
    }

    public static void Save(string owner, IEnumerable<RememberedFriend> friends)
    {
        var key = NormalizeOwner(owner);
        if (key.Length == 0)
        {
            return;
        }

        var file = new FriendFile
        {
            Owner = key,
            Friends = FriendRoster.Normalize(friends),
        };
        JsonFileStore.WriteAtomic(FilePath, JsonSerializer.Serialize(file, Options));
    }

    /// <summary>
    /// Null or whitespace-only owners become empty, and both Load and Save treat that as having no
    /// account.
    /// </summary>
    private static string NormalizeOwner(string? owner)
        => string.IsNullOrWhiteSpace(owner) ? "" : owner.Trim().ToLowerInvariant();
}
