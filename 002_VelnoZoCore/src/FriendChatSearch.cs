namespace VelnoZo.Core;

// 在一段对话里找字：先检查要找的字，再在消息里不分大小写地找，新的在前。
public static class FriendChatSearch
{
    public const int MaxQuery = 100;

    public static string? CheckQuery(string? text, out string query)
    {
        query = (text ?? "").Trim();
        // The query is trimmed first, so surrounding spaces never count toward the 100-character
        // limit.
        if (query.Length == 0) return "请输入要找的字";
        if (query.Length > MaxQuery) return "要找的字太长";
        return null;
    }

    public static IEnumerable<FriendMessageView> Match(IEnumerable<FriendMessageView> messages, string query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return Array.Empty<FriendMessageView>();
        // Matching runs against DisplayBody, so an image matches "图片" and a sticker matches its
        // display text. Recalled messages and messages without an id are never returned.
        return messages
            .Where(message => message is not null && !message.Recalled && !string.IsNullOrWhiteSpace(message.Id)
                              && FriendChatSend.DisplayBody(message).Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(FriendChatSend.EffectiveUtc);
    }
}
