using System.Text.RegularExpressions;

namespace VelnoZo.Core;

public static class FriendChatImage
{
    public const string KindText = "text";
    public const string KindImage = "image";

    /// <summary>消息种类统一成 text、image、voice、sticker 之一。</summary>
    public static string NormalizeKind(string? kind)
    {
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "image" or "picture" or "photo" => KindImage,
            "voice" or "audio" => FriendChatVoice.KindVoice,
            "sticker" => "sticker",
            _ => KindText,
        };
    }

    public static bool IsImage(string? kind) => NormalizeKind(kind) == KindImage;
}

public static class FriendChatVoice
{
    public const string KindVoice = "voice";

    public static bool IsVoice(string? kind) => FriendChatImage.NormalizeKind(kind) == KindVoice;
}

public static class FriendChatLinkPreview
{
    private static readonly Regex Link = new(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>消息里第一个指向公网主机的 http(s) 链接；局域网地址不做预览。</summary>
    public static bool TryFirstPublicUrl(string? text, out string url)
    {
        url = "";
        foreach (Match match in Link.Matches(text ?? ""))
        {
            var candidate = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '。', '，', '！', '？');
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo)
                || FriendShare.IsLanHost(uri.Host))
            {
                continue;
            }
            url = candidate;
            return true;
        }
        return false;
    }
}
