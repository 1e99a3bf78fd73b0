/*
 * Fetches pending friend messages, groups them by conversation peer, and stores each group under
 * the signed-in account's owner key. Only ids from groups that stored successfully are then
 * acknowledged. Storing always comes before acknowledging, so a group that fails TryUpsert is
 * never acknowledged. Callers get back only the stored messages.
 */
using System.Globalization;
using VelnoZo.Core;
using VelnoZo.Data;

namespace VelnoZo.Services;

public static class FriendInboxSync
{
    public static async Task<IReadOnlyList<FriendMessageView>> CatchUpAsync(string token, string apiBaseUrl)
    {
        var page = await FriendShareClient.PendingMessagesAsync(token, apiBaseUrl).ConfigureAwait(false);
        // A failed fetch returns an empty list and sends no acknowledgement.
        return page.Ok ? await SaveThenAckAsync(token, apiBaseUrl, page.Messages).ConfigureAwait(false) : [];
    }

    public static async Task<IReadOnlyList<FriendMessageView>> SaveThenAckAsync(
        string token,
        string apiBaseUrl,
        IEnumerable<FriendMessageView> incoming)
    {
        var owner = ChatOwner();
        // With no saved session the owner key is empty, so nothing is stored or acknowledged.
        if (owner.Length == 0 || incoming is null)
            return [];
        var me = MeId();
        var saved = new List<FriendMessageView>();
        var ids = new List<string>();
        // Rows with a null or blank Id, or with no resolvable peer, are dropped before grouping by
        // peer with ordinal comparison.
        foreach (var group in incoming
            .Where(row => row is not null && !string.IsNullOrWhiteSpace(row.Id))
            .Select(row => new { Message = row, Peer = ChatPeer(me, row) })
            .Where(row => row.Peer.Length > 0)
            .GroupBy(row => row.Peer, row => row.Message, StringComparer.Ordinal))
        {
            var rows = group.ToList();
            // Failed groups are skipped.
            if (!FriendChatStore.TryUpsert(owner, group.Key, rows))
                continue;
            saved.AddRange(rows);
            ids.AddRange(rows.Select(row => row.Id));
        }
        if (ids.Count == 0)
            return saved;
        // The acknowledgement result is ignored, so the saved list is returned either way.
        await FriendShareClient.AckMessagesAsync(token, apiBaseUrl, ids).ConfigureAwait(false);
        return saved;
    }

    public static string ChatOwner()
    {
        var account = AccountSession.TryLoad();
        return account is null ? "" : FriendChatStore.OwnerKey(account.AccountId, account.Account);
    }

    public static string MeId() => AccountSession.TryLoad()?.AccountId ?? "";
    public static string ChatPeer(string me, FriendMessageView message) => FriendChatSend.ConversationId(me, message);

    /// <summary>
    /// Unparsable text maps to DateTimeOffset.MinValue, which orders before every real timestamp.
    /// </summary>
    public static DateTimeOffset When(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : DateTimeOffset.MinValue;
}
