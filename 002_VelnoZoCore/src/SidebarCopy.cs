/*
 * Holds the user-facing text for the sidebar, the profile and file-receive prompts, and checks
 * nicknames before publishing. `PublishNickname` is the one cleaner that both `AccountLabel` and
 * `TryPublishNickname` use.
 */
namespace VelnoZo.Core;

// 侧栏、资料和收文件提示里的文字。
public static class SidebarCopy
{
    public const int MaxNickname = 20;

    // 拿去显示或发布的昵称：去掉控制字符，过长截断；不能用时给 ""。
    public static string PublishNickname(string? nickname)
    {
        var kept = new string((nickname ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Trims again after cutting to `MaxNickname`, because the cut can leave trailing spaces.
        return kept.Length <= MaxNickname ? kept : kept[..MaxNickname].Trim();
    }

    public static string ReceivedFrom(string from) => "已收到 " + from + " 发来的文件";

    // 账号位、好友行上的名字：有昵称用昵称，没有就写“已登录”。
    public static string AccountLabel(string? nickname)
    {
        var name = PublishNickname(nickname);
        return name.Length > 0 ? name : "已登录";
    }

    public static bool TryPublishNickname(string text, out string clean, out string? reason)
    {
        reason = null;
        clean = PublishNickname(text);
        if (clean.Length == 0)
        {
            reason = "请填写昵称";
            return false;
        }
        // The length check uses the raw trimmed text, so a 25-character nickname is refused even
        // though `PublishNickname` would cut it to 20.
        if ((text ?? "").Trim().Length > MaxNickname)
        {
            reason = "昵称最多 " + MaxNickname + " 个字";
            return false;
        }
        if (clean.Contains('@'))
        {
            reason = "昵称里不要带 @，免得被当成账号";
            return false;
        }
        return true;
    }

    // 好友接口失败时给人看的话：服务器的话能看懂就照说，否则说网络。
    public static string FriendFailure(string? message)
    {
        var text = (message ?? "").Trim();
        // Text starting with '{' or '<' is treated as a raw response body and replaced by a
        // generic retry message.
        if (text.Length == 0 || text.StartsWith('{') || text.StartsWith('<')) return "没有完成，再试一次";
        // Readable server text is cut to its first 60 characters.
        return text.Length <= 60 ? text : text[..60];
    }

    public static string ProfileFailure(int status, string? message)
    {
        var text = (message ?? "").Trim();
        // Status 0 and 401 win regardless of the message, then any short non-empty message wins.
        // So 400 or 422 apply only when the message is empty or longer than 60 characters.
        // Example: 500 with no message gives "资料没有保存（500）。".
        return status switch
        {
            0 => "网络不好，资料没有保存。",
            401 => "登录已过期，请重新登录。",
            _ when text.Length > 0 && text.Length <= 60 => text,
            400 or 422 => "昵称或头像不符合要求。",
            _ => "资料没有保存（" + status + "）。",
        };
    }

    // 附近设备一个都没找到时，说清是哪种情况。
    public static string EmptyLanReason(bool blocked, bool hasLanAddress, bool signedOut)
    {
        // Checked in order: no LAN address wins over being blocked, which wins over being signed
        // out.
        if (!hasLanAddress) return "这台设备没有局域网地址。请连上同一个 Wi-Fi。";
        if (blocked) return "系统拦了局域网。请在防火墙里允许看看播放器，再试一次。";
        if (signedOut) return "附近没有找到设备。登录同一个账号后，你自己的设备也会列出来。";
        return "附近没有找到设备。请确认对方打开了看看播放器，并且在同一个 Wi-Fi。";
    }
}
