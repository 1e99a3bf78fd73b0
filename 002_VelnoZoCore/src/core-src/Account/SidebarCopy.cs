namespace VelnoZo.Core;

// 侧栏、资料和收文件提示里的文字。
public static class SidebarCopy
{
    public const int MaxNickname = 20;

    // 拿去显示或发布的昵称：去掉控制字符，过长截断；不能用时给 ""。
    public static string PublishNickname(string? nickname)
    {
        var kept = new string((nickname ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return kept.Length <= MaxNickname ? kept : kept[..MaxNickname].Trim();
    }

    public static string ReceivedFrom(string from) => "已收到 " + from + " 发来的文件";
}
