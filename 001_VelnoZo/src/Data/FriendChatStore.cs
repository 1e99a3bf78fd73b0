/*
 * Stores one JSON file of chat messages per account and peer pair, at root/owner/peer.json, with
 * both keys reduced to single path segments. Mutations load the current file, edit the list and
 * rewrite it through TryWrite. When Load reports that the file exists but could not be read, they
 * return false rather than overwrite history with a partial list. Normalize runs on both read and
 * write, so stored lists are sorted by creation time and then id, hold unique non-empty ids, and
 * carry no body, local path or link preview for recalled messages.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Data;

public static class FriendChatStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo",
        "chats");

    /// <summary>
    /// Prefers the account id and falls back to the trimmed account name: (null, " u1 ") gives
    /// "u1".
    /// </summary>
    public static string OwnerKey(string? accountId, string? account) =>
        string.IsNullOrWhiteSpace(accountId) ? (account ?? "").Trim() : accountId.Trim();

    public static string FilePath(string ownerKey, string peerUserId, string? root = null) =>
        Path.Combine(ResolveRoot(root), SafeSegment(ownerKey), SafeSegment(peerUserId) + ".json");

    public static IReadOnlyList<FriendMessageView> Load(string ownerKey, string peerUserId, string? root = null) =>
        Load(ownerKey, peerUserId, root, out _);

    // unreadable：文件在，这次却读不出来（被占用）。写的一方见了就不写，免得只剩新的几条、历史全丢。
    public static IReadOnlyList<FriendMessageView> Load(string ownerKey, string peerUserId, string? root, out bool unreadable)
    {
        unreadable = false;
        var path = FilePath(ownerKey, peerUserId, root);
        // A path that resolves outside the root is never read; it returns an empty list.
        if (!IsUnderRoot(path, root) || !File.Exists(path)) return Array.Empty<FriendMessageView>();
        try
        {
            var file = JsonSerializer.Deserialize<ChatFile>(File.ReadAllText(path), Options);
            // The ids stored in the file must match the requested keys exactly, so keys that
            // sanitize to the same name, such as "a/b" and "ab", do not share history.
            if (file is null ||
                !string.Equals(file.AccountId, ownerKey, StringComparison.Ordinal) ||
                !string.Equals(file.PeerUserId, peerUserId, StringComparison.Ordinal))
                return Array.Empty<FriendMessageView>();
            return Normalize(file.Messages);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Malformed JSON is not flagged, so a corrupt file reads as empty and the next write
            // replaces it; IO or access failures set unreadable so that writers back off.
            unreadable = ex is not JsonException;
            return Array.Empty<FriendMessageView>();
        }
    }

    public static bool TryUpsert(
        string ownerKey, string peerUserId, IEnumerable<FriendMessageView> incoming, string? root = null)
    {
        var incomingRows = Normalize(incoming);
        // With nothing to add, no file is touched; the result only reports whether these keys
        // could be written.
        if (incomingRows.Count == 0) return IsUsable(ownerKey, peerUserId, root);
        // ToDictionary cannot hit a duplicate key here because Normalize already dropped repeated
        // ids.
        var rows = Load(ownerKey, peerUserId, root, out var unreadable).ToDictionary(row => row.Id, StringComparer.Ordinal);
        if (unreadable) return false;
        foreach (var row in incomingRows)
        {
            rows.TryGetValue(row.Id, out var existing);
            // 同一条消息的文本与图片可以分两帧到达；合并而不是盲目覆盖，避免丢正文或丢附件。
            rows[row.Id] = FriendChatSend.Combine(existing, row);
        }
        // Dictionary order does not matter: TryWrite normalizes again, which re-sorts by time.
        return TryWrite(ownerKey, peerUserId, rows.Values, root);
    }

    public static bool TryAppend(string ownerKey, string peerUserId, FriendMessageView message, string? root = null) =>
        TryUpsert(ownerKey, peerUserId, new[] { message }, root);

    public static bool TrySetState(
        string ownerKey, string peerUserId, string messageId, string state, string? root = null)
    {
        var id = (messageId ?? "").Trim();
        // Blank ids and ids not in the file return false without writing.
        if (id.Length == 0) return false;
        var rows = Load(ownerKey, peerUserId, root, out var unreadable).ToList();
        if (unreadable) return false;
        var index = rows.FindIndex(row => string.Equals(row.Id, id, StringComparison.Ordinal));
        if (index < 0) return false;

        rows[index] = FriendChatSend.WithState(rows[index], state);
        return TryWrite(ownerKey, peerUserId, rows, root);
    }

    public static bool TryRemove(string ownerKey, string peerUserId, string messageId, string? root = null)
    {
        var id = (messageId ?? "").Trim();
        if (id.Length == 0) return false;
        // Removing an id that is not present still rewrites the file, and returns true when the
        // write succeeds.
        var rows = Load(ownerKey, peerUserId, root, out var unreadable)
            .Where(row => !string.Equals(row.Id, id, StringComparison.Ordinal))
            .ToList();
        if (unreadable) return false;
        return TryWrite(ownerKey, peerUserId, rows, root);
    }

    public static bool TryReplace(
        string ownerKey, string peerUserId, string localId, FriendMessageView replacement, string? root = null)
    {
        if (replacement is null) return false;
        var from = (localId ?? "").Trim();
        var to = (replacement.Id ?? "").Trim();
        // Drops both the row under localId and any row already stored under the replacement's id,
        // so the message appears once; an empty replacement id skips the second test.
        var rows = Load(ownerKey, peerUserId, root, out var unreadable)
            .Where(row =>
                !string.Equals(row.Id, from, StringComparison.Ordinal) &&
                (to.Length == 0 || !string.Equals(row.Id, to, StringComparison.Ordinal)))
            .ToList();
        if (unreadable) return false;
        rows.Add(FriendChatSend.MarkSent(replacement, replacement.Id));
        return TryWrite(ownerKey, peerUserId, rows, root);
    }

    private static bool TryWrite(string ownerKey, string peerUserId, IEnumerable<FriendMessageView> messages, string? root)
    {
        // IsUsable rejects keys that sanitize to empty and paths outside the root before anything
        // is written.
        if (!IsUsable(ownerKey, peerUserId, root)) return false;
        var file = new ChatFile
        {
            AccountId = ownerKey,
            PeerUserId = peerUserId,
            Messages = Normalize(messages),
        };
        try
        {
            // Only IO, access and unsupported-path errors become false; other exceptions propagate
            // to the caller.
            JsonFileStore.WriteAtomic(FilePath(ownerKey, peerUserId, root), JsonSerializer.Serialize(file, Options));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    private static List<FriendMessageView> Normalize(IEnumerable<FriendMessageView>? messages)
    {
        var rows = new List<FriendMessageView>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (messages is null) return rows;
        // Sorting comes before deduplication, so when an id repeats, the copy that sorts first
        // (the earliest CreatedUtc) is kept and later copies are skipped.
        foreach (var message in messages.OrderBy(When).ThenBy(row => row.Id, StringComparer.Ordinal))
        {
            if (message is null) continue;
            var id = (message.Id ?? "").Trim();
            if (id.Length == 0 || !ids.Add(id)) continue;
            rows.Add(new FriendMessageView
            {
                Id = id,
                FromUserId = (message.FromUserId ?? "").Trim(),
                ToUserId = (message.ToUserId ?? "").Trim(),
                // 已撤回时连存储层一起清空正文（归一只是受信上游的一层；UI 也再做一遍兜底）。
                Body = message.Recalled ? "" : message.Body ?? "",
                CreatedUtc = (message.CreatedUtc ?? "").Trim(),
                SendState = message.Recalled ? "" : (message.SendState ?? "").Trim(),
                Recalled = message.Recalled,
                Read = !message.Recalled && message.Read,
                Edited = !message.Recalled && message.Edited,
                EditedUtc = message.Recalled || !message.Edited ? "" : (message.EditedUtc ?? "").Trim(),
                Kind = FriendChatImage.NormalizeKind(message.Kind),
                LocalPath = message.Recalled ? "" : (message.LocalPath ?? "").Trim(),
                DurationSeconds = message.Recalled ? 0 : message.DurationSeconds,
                LinkPreview = message.Recalled ? null : message.LinkPreview,
                GroupId = (message.GroupId ?? "").Trim(),
                ReadCount = message.Recalled ? 0 : message.ReadCount,
            });
        }
        return rows;
    }

    /// <summary>
    /// Missing or unparseable timestamps map to MinValue, so those messages sort before every dated
    /// one; RoundtripKind keeps a trailing Z or offset as written.
    /// </summary>
    private static DateTimeOffset When(FriendMessageView message) =>
        DateTimeOffset.TryParse(
            message.CreatedUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var value)
            ? value
            : DateTimeOffset.MinValue;

    private static bool IsUsable(string ownerKey, string peerUserId, string? root)
    {
        var safeOwner = SafeSegment(ownerKey);
        var safePeer = SafeSegment(peerUserId);
        if (safeOwner.Length == 0 || safePeer.Length == 0) return false;
        return IsUnderRoot(FilePath(ownerKey, peerUserId, root), root);
    }

    private static string ResolveRoot(string? root) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? DefaultRoot : root.Trim());

    private static bool IsUnderRoot(string path, string? root)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var r = ResolveRoot(root);
            // The appended separator stops a sibling folder such as "chats-old" from passing the
            // prefix test for "chats"; the comparison is ordinal, so it is also case-sensitive.
            if (!r.EndsWith(Path.DirectorySeparatorChar) && !r.EndsWith(Path.AltDirectorySeparatorChar)) r += Path.DirectorySeparatorChar;
            return full.StartsWith(r, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string SafeSegment(string? value)
    {
        var raw = (value ?? "").Trim();
        // Dot segments are rejected both before and after stripping, because removing characters
        // can leave one behind: "./." becomes "..".
        if (raw == "." || raw == "..") return "";
        var sb = new StringBuilder(raw.Length);
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var ch in raw)
            if (ch != '/' && ch != '\\' && Array.IndexOf(invalid, ch) < 0) sb.Append(ch);
        var safe = sb.ToString();
        return safe is "." or ".." ? "" : safe;
    }

    /// <summary>
    /// Account and peer ids are stored alongside the messages so that Load can tell when a file
    /// belongs to other keys.
    /// </summary>
    private sealed class ChatFile
    {
        public string AccountId { get; set; } = "";
        public string PeerUserId { get; set; } = "";
        public List<FriendMessageView> Messages { get; set; } = new();
    }
}
