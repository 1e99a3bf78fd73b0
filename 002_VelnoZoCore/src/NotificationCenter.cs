/*
 * Builds the bell list from chats, friend invites, received shares and announcements, and tracks
 * which rows have been seen. `Compose` adds chats newest first, then invites, then shares newest
 * first, then announcements. A row with an empty or already used key is dropped, so the first row
 * for a key wins. `FriendNames` and `MutedIds` build the `names` and `muted` inputs for `Compose`
 * from the friend and group lists. `Remember`, `UnreadCount` and `BadgeText` then turn the
 * composed keys and the stored seen keys into the badge.
 */
namespace VelnoZo.Core;

public enum NotificationKind
{
    Chat,
    Invite,
    Movie,
    Announcement,
}

// 公告：服务器 /api/announcements 里的一条。
public sealed class AnnouncementNote
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Url { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
}

// 铃铛列表里的一行。
public sealed class NotificationItem
{
    public string Key { get; init; } = "";
    public NotificationKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string Detail { get; init; } = "";
    public string PrimaryAction { get; init; } = "";
    public string SecondaryAction { get; init; } = "";
    public string FromUserId { get; init; } = "";
    public string InviteId { get; init; } = "";
    public MediaItem? Playback { get; init; }
}

// 铃铛：把聊天、好友邀请、分享和公告排成一张表，免打扰和正开着的对话不进表；看过的记下来。
public static class NotificationCenter
{
    /// <summary>
    /// Upper bound on the seen keys `Remember` keeps; older ones are dropped first.
    /// </summary>
    public const int MaxSeen = 500;
    public static TimeSpan ChatPollInterval { get; } = TimeSpan.FromSeconds(5);
    public static TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(60);

    public static List<NotificationItem> Compose(
        List<AnnouncementNote>? announcements,
        List<FriendInviteView>? invites,
        List<ShareGrantView>? received,
        List<FriendMessageView> chats,
        IReadOnlyDictionary<string, string> names,
        string? openPeerId = null,
        IReadOnlyCollection<string>? muted = null)
    {
        var items = new List<NotificationItem>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var open = (openPeerId ?? "").Trim();
        // An empty id is never quiet; otherwise the id of the open conversation or any muted id is
        // quiet. Only chats and shares use this filter, so invites and announcements always show.
        bool Quiet(string id) => id.Length > 0 && (id == open || muted?.Contains(id) == true);
        void Add(NotificationItem item)
        {
            if (item.Key.Length > 0 && keys.Add(item.Key)) items.Add(item);
        }

        // A null `chats` is treated as empty. Sorting by `EffectiveUtc` descending lets the newest
        // message of a thread claim its key first.
        foreach (var message in (chats ?? new List<FriendMessageView>()).OrderByDescending(FriendChatSend.EffectiveUtc))
        {
            // Recalled messages and null entries get no row.
            if (message is null || message.Recalled) continue;
            var thread = FriendChatSend.ThreadId(message);
            if (thread.Length == 0 || Quiet(thread)) continue;
            var who = NameOf(names, thread, "好友");
            Add(new NotificationItem
            {
                Key = FriendChatSend.NoticeKey(message),
                Kind = NotificationKind.Chat,
                Text = who + "：" + FriendChatSend.DisplayBody(message),
                PrimaryAction = "打开对话",
                FromUserId = thread,
            });
        }

        foreach (var invite in invites ?? new List<FriendInviteView>())
        {
            // Invites without an id are skipped, since the id is both the key and what the accept
            // and reject actions need.
            if (invite is null || string.IsNullOrWhiteSpace(invite.InviteId)) continue;
            Add(new NotificationItem
            {
                Key = "invite|" + invite.InviteId,
                Kind = NotificationKind.Invite,
                Text = (string.IsNullOrWhiteSpace(invite.Account) ? "有人" : invite.Account) + " 想加你为好友",
                PrimaryAction = "接受",
                SecondaryAction = "拒绝",
                InviteId = invite.InviteId,
            });
        }

        // Ordinal string order on `CreatedUtc`, descending. A null grant has a null stamp, which
        // sorts last here and is skipped below.
        foreach (var grant in (received ?? new List<ShareGrantView>()).OrderByDescending(grant => grant?.CreatedUtc, StringComparer.Ordinal))
        {
            // Hidden grants, grants whose state gives non-empty `DisabledCopy` text, and grants
            // from a quiet sender get no row.
            if (grant is null || grant.Hidden || FriendShare.DisabledCopy(grant.State).Length > 0 || Quiet(grant.FromUserId)) continue;
            // Only the first item with a non-empty `Source` is shown; a grant without one gives no
            // row.
            var first = grant.Items.FirstOrDefault(item => item is not null && item.Source.Length > 0);
            if (first is null) continue;
            // The sender's account, when present, wins over the name map.
            var who = string.IsNullOrWhiteSpace(grant.FromAccount) ? NameOf(names, grant.FromUserId, "好友") : grant.FromAccount;
            // When the parser gives no item, the playback kind below falls back to `HttpUrl`.
            var parsed = MediaSourceParser.Parse(first.Source);
            Add(new NotificationItem
            {
                Key = "share|" + grant.Id,
                Kind = NotificationKind.Movie,
                Text = who + " 分享了 " + (string.IsNullOrWhiteSpace(first.DisplayName) ? "一部片子" : first.DisplayName),
                Detail = grant.Message ?? "",
                PrimaryAction = "放进片单",
                SecondaryAction = "播放",
                FromUserId = grant.FromUserId,
                Playback = new MediaItem
                {
                    Kind = parsed.Item?.Kind ?? PlaybackSourceKind.HttpUrl,
                    Source = first.Source,
                    DisplayName = first.DisplayName,
                    DurationSeconds = first.DurationSeconds,
                    FromGrant = true,
                    GrantId = grant.Id,
                    ShareState = grant.State,
                },
            });
        }

        // Announcements come last and carry no action buttons.
        foreach (var note in announcements ?? new List<AnnouncementNote>())
        {
            if (note is null || string.IsNullOrWhiteSpace(note.Id)) continue;
            Add(new NotificationItem
            {
                Key = "note|" + note.Id,
                Kind = NotificationKind.Announcement,
                Text = string.IsNullOrWhiteSpace(note.Title) ? "公告" : note.Title,
                Detail = note.Body ?? "",
            });
        }
        return items;
    }

    /// <summary>
    /// User ids and group ids share one map; a group whose id equals a person's id overwrites that
    /// name, and a nameless group shows as "群聊".
    /// </summary>
    public static IReadOnlyDictionary<string, string> FriendNames(IEnumerable<FriendPerson>? people, IEnumerable<FriendGroupView>? groups)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var person in people ?? Array.Empty<FriendPerson>())
            if (person is not null && person.UserId.Length > 0) names[person.UserId] = FriendHome.PersonTitle(person.Nickname, person.Account);
        foreach (var group in groups ?? Array.Empty<FriendGroupView>())
            if (group is not null && group.GroupId.Length > 0) names[group.GroupId] = string.IsNullOrWhiteSpace(group.Name) ? "群聊" : group.Name;
        return names;
    }

    /// <summary>
    /// Collects the ids of muted people and muted groups into one set; entries with an empty id are
    /// left out.
    /// </summary>
    public static HashSet<string> MutedIds(IEnumerable<FriendPerson>? people, IEnumerable<FriendGroupView>? groups)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var person in people ?? Array.Empty<FriendPerson>())
            if (person is { Muted: true } && person.UserId.Length > 0) ids.Add(person.UserId);
        foreach (var group in groups ?? Array.Empty<FriendGroupView>())
            if (group is { Muted: true } && group.GroupId.Length > 0) ids.Add(group.GroupId);
        return ids;
    }

    /// <summary>
    /// Returns the keys of chat rows from one thread. A blank peer id gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> KeysForPeer(IEnumerable<NotificationItem> items, string? peerId)
    {
        var peer = (peerId ?? "").Trim();
        if (peer.Length == 0) return Array.Empty<string>();
        return items.Where(item => item is not null && item.Kind == NotificationKind.Chat && item.FromUserId == peer)
            .Select(item => item.Key).ToList();
    }

    // 看过的钥匙按先后记下，只留最近的 MaxSeen 条。
    public static IEnumerable<string> Remember(List<string> seenOrder, IEnumerable<string> keys)
    {
        // Works on a copy, so the caller's list is not changed.
        var order = new List<string>(seenOrder ?? new List<string>());
        var known = new HashSet<string>(order, StringComparer.Ordinal);
        foreach (var key in keys ?? Array.Empty<string>())
            if (!string.IsNullOrEmpty(key) && known.Add(key)) order.Add(key);
        // Keeps the newest `MaxSeen` keys. Example: 498 stored plus 5 new gives 503, so the 3
        // oldest are skipped and 500 remain.
        return order.Count <= MaxSeen ? order : order.Skip(order.Count - MaxSeen);
    }

    public static int UnreadCount(List<NotificationItem> items, List<string> seen)
    {
        var known = new HashSet<string>(seen ?? new List<string>(), StringComparer.Ordinal);
        // Counts rows whose key is not among the seen keys; null lists count as empty.
        return (items ?? new List<NotificationItem>()).Count(item => item is not null && !known.Contains(item.Key));
    }

    /// <summary>
    /// Example: 0 or less gives "", 42 gives "42", and 150 gives "99+".
    /// </summary>
    public static string BadgeText(int unread) => unread <= 0 ? "" : unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing map, a missing id or a blank name all give the fallback.
    /// </summary>
    private static string NameOf(IReadOnlyDictionary<string, string> names, string id, string fallback)
        => names is not null && names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? name : fallback;
}
