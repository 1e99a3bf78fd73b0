namespace VelnoZo.Core;

// 好友页和设备列表共用的小规则。
public static class FriendHome
{
    // 同一账号、同一种设备、同一个名字：这一行就是这台电脑自己被再看见一次。
    public static bool IsSelfEcho(string localTitle, string localKind, string otherTitle, string otherKind, bool sameAccount)
    {
        if (!sameAccount)
        {
            return false;
        }
        // Kinds are compared after NormalizeKind. An empty normalised kind is never a self echo.
        var kind = LanProtocol.NormalizeKind(localKind);
        if (kind.Length == 0 || kind != LanProtocol.NormalizeKind(otherKind))
        {
            return false;
        }
        // Titles are compared trimmed and without regard to case.
        return string.Equals((localTitle ?? "").Trim(), (otherTitle ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // 搜索框：空就全留，否则按显示的字不分大小写地找。
    public static IEnumerable<T> Filter<T>(IEnumerable<T> rows, string? query, Func<T, string> text)
    {
        var q = (query ?? "").Trim();
        return q.Length == 0 ? rows : rows.Where(row => (text(row) ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    // 列表里的时间：今天写钟点，昨天写“昨天”，今年写月日，更早写年月日。
    public static string ListTime(DateTimeOffset when, DateTimeOffset now)
    {
        if (when == DateTimeOffset.MinValue) return "";
        // The time is shifted into now's offset before comparing dates, so "today" is the viewer's
        // day.
        var local = when.ToOffset(now.Offset);
        if (local.Date == now.Date) return local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        if (local.Date == now.Date.AddDays(-1)) return "昨天";
        // This year gives "3月5日" with no leading zeros. Earlier years use yyyy/M/d.
        return local.Year == now.Year
            ? local.Month + "月" + local.Day + "日"
            : local.ToString("yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string MuteActionOf(bool muted) => muted ? "关闭免打扰" : "开启免打扰";

    public static string PersonTitle(string? nickname, string? account)
    {
        var name = SidebarCopy.PublishNickname(nickname);
        if (name.Length > 0) return name;
        var login = (account ?? "").Trim();
        return login.Length > 0 ? login : "好友";
    }

    public static string Presence(bool online) => FriendPresence.Mark(online);
}

public static class FriendGroup
{
    // 群消息的已读回执带人数。
    public static string ReadCountCopy(int count) => count + " 人已读";

    public const int MaxName = 40;

    /// <summary>
    /// Both "creator" and "owner" count as the group creator.
    /// </summary>
    public static bool IsCreator(string? role)
        => string.Equals((role ?? "").Trim(), "creator", StringComparison.OrdinalIgnoreCase)
           || string.Equals((role ?? "").Trim(), "owner", StringComparison.OrdinalIgnoreCase);

    // 群名能用就返回 null，不能用返回原因。
    public static string? CheckName(string? text, out string name)
    {
        name = (text ?? "").Trim();
        if (name.Length == 0) return "请填写群名";
        if (name.Length > MaxName) return "群名最多 " + MaxName + " 个字";
        // Every control character is refused, not only line breaks.
        if (name.Any(char.IsControl)) return "群名里不能有换行";
        return null;
    }

    public static string MemberCaption(string? role, bool isMe)
    {
        var creator = IsCreator(role);
        if (isMe) return creator ? "群主 · 我" : "我";
        return creator ? "群主" : "";
    }
}
