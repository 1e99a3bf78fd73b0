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
        var kind = LanProtocol.NormalizeKind(localKind);
        if (kind.Length == 0 || kind != LanProtocol.NormalizeKind(otherKind))
        {
            return false;
        }
        return string.Equals((localTitle ?? "").Trim(), (otherTitle ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

public static class FriendGroup
{
    // 群消息的已读回执带人数。
    public static string ReadCountCopy(int count) => count + " 人已读";
}
