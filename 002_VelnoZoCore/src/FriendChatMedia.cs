using System.Text.RegularExpressions;


namespace VelnoZo.Core;

public static class FriendChatImage
{
    public const string KindText = "text";
    public const string KindImage = "image";

    /// <summary>消息种类统一成 text、image、voice、sticker 之一。</summary>
    public static string NormalizeKind(string? kind)
    {
        // Null, blank and unknown kinds all fall back to text, so IsText and DisplayBody treat any
        // unrecognised kind as plain text.
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "image" or "picture" or "photo" => KindImage,
            "voice" or "audio" => FriendChatVoice.KindVoice,
            "sticker" => FriendChatSticker.KindSticker,
            _ => KindText,
        };
    }

    public static bool IsImage(string? kind) => NormalizeKind(kind) == KindImage;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. The refusal message says 10 MB, so keep the two in
    /// step.
    /// </summary>
    public const int MaxBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The id is escaped so a slash or other reserved character stays inside one path segment. A
    /// null id gives an empty segment.
    /// </summary>
    public static string PathOf(string messageId) => "/api/friends/messages/" + Uri.EscapeDataString(messageId ?? "") + "/image";

    // 看文件头认图：JPEG、PNG、GIF、WebP；说的类型和文件头对不上也不收。
    public static bool TryInspect(byte[]? bytes, string? declaredMime, out string mime, out string? reason)
    {
        mime = "";
        reason = null;
        if (bytes is null || bytes.Length == 0)
        {
            reason = "没有读到这张图。";
            return false;
        }
        if (bytes.Length > MaxBytes)
        {
            reason = "图片太大，最多 10 MB。";
            return false;
        }
        var sniffed = Sniff(bytes);
        // A blank declared type is accepted. Only a declared type that disagrees with the sniffed
        // one is refused, and "image/jpg" counts as "image/jpeg".
        if (sniffed.Length == 0 || (!string.IsNullOrWhiteSpace(declaredMime)
                                    && !string.Equals(Normalize(declaredMime), sniffed, StringComparison.Ordinal)))
        {
            reason = "只能发 JPG、PNG、GIF 或 WebP 图片。";
            return false;
        }
        // The returned type is always the sniffed one, never the declared one.
        mime = sniffed;
        return true;
    }

    private static string Sniff(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length >= 8 && b.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (b.Length >= 6 && (b.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || b.AsSpan(0, 6).SequenceEqual("GIF89a"u8))) return "image/gif";
        // This check needs at least 12 bytes: "RIFF" at offset 0 and "WEBP" at offset 8, with
        // bytes 4 to 7 not checked.
        if (b.Length >= 12 && b.AsSpan(0, 4).SequenceEqual("RIFF"u8) && b.AsSpan(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
        return "";
    }

    private static string Normalize(string mime)
    {
        var value = mime.Trim().ToLowerInvariant();
        return value == "image/jpg" ? "image/jpeg" : value;
    }
}

public static class FriendChatVoice
{
    public const string KindVoice = "voice";

    public static bool IsVoice(string? kind) => FriendChatImage.NormalizeKind(kind) == KindVoice;

    public const int MaxSeconds = 60;
    public const int MaxBytes = 5 * 1024 * 1024;

    public static string PathOf(string messageId) => "/api/friends/messages/" + Uri.EscapeDataString(messageId ?? "") + "/voice";

    // 语音只收 WAV（录音就是这个格式）；时长以文件头为准，1 到 60 秒。
    public static bool TryInspect(byte[]? bytes, string? declaredMime, double seconds, out string mime, out int duration, out string? reason)
    {
        mime = "";
        duration = 0;
        reason = null;
        if (bytes is null || bytes.Length == 0)
        {
            reason = "没有读到这段语音。";
            return false;
        }
        if (bytes.Length > MaxBytes)
        {
            reason = "语音太大。";
            return false;
        }
        var measured = DurationOf(bytes, "audio/wav");
        // A blank declared type is accepted. Any declared type other than audio/wav is refused,
        // whatever its case.
        if (measured <= 0 || (!string.IsNullOrWhiteSpace(declaredMime) && !declaredMime.Trim().Equals("audio/wav", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "这段语音读不出来。";
            return false;
        }
        // Rounding is half away from zero. For example, 0.5 s becomes 1 and passes, 60.4 s becomes
        // 60 and passes, and 60.5 s becomes 61 and is refused.
        duration = (int)Math.Round(measured, MidpointRounding.AwayFromZero);
        if (duration < 1)
        {
            reason = "说话时间太短。";
            return false;
        }
        if (duration > MaxSeconds)
        {
            reason = "语音最长 60 秒。";
            return false;
        }
        mime = "audio/wav";
        return true;
    }

    // WAV 的时长：data 块大小除以每秒字节数；不是 WAV 就是 0。
    public static double DurationOf(byte[]? bytes, string mime)
    {
        if (bytes is null || bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            return 0;
        long byteRate = 0;
        long data = -1;
        var at = 12;
        // Each chunk is an 8-byte header (id, then size) followed by its data. The walk stops once
        // fewer than 8 bytes remain for a header.
        while (at <= bytes.Length - 8)
        {
            var size = BitConverter.ToUInt32(bytes, at + 4);
            // A fmt chunk too short to hold the byte rate at offset 16 is skipped, which leaves
            // the duration at 0. A data size is clipped to the bytes actually present, and a later
            // data chunk replaces an earlier one.
            if (bytes.AsSpan(at, 4).SequenceEqual("fmt "u8) && at + 20 <= bytes.Length)
                byteRate = BitConverter.ToUInt32(bytes, at + 16);
            else if (bytes.AsSpan(at, 4).SequenceEqual("data"u8))
                data = Math.Min(size, (long)bytes.Length - at - 8);
            // An odd-sized chunk is followed by one pad byte. The clamp keeps the offset at or
            // below int.MaxValue, so a huge size ends the walk instead of wrapping it negative.
            at += 8 + (int)Math.Min(size + (size & 1), int.MaxValue - at - 8);
        }
        // For example, 88,200 data bytes at 44,100 bytes per second gives 2.0 seconds. A missing
        // fmt or data chunk gives 0.
        return byteRate > 0 && data >= 0 ? (double)data / byteRate : 0;
    }
}

public static class FriendChatLinkPreview
{
    /// <summary>
    /// A match stops at whitespace, angle brackets and quotes. Trailing punctuation is trimmed
    /// afterwards.
    /// </summary>
    private static readonly Regex Link = new(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>消息里第一个指向公网主机的 http(s) 链接；局域网地址不做预览。</summary>
    public static bool TryFirstPublicUrl(string? text, out string url)
    {
        url = "";
        foreach (Match match in Link.Matches(text ?? ""))
        {
            // Sentence-ending marks, including full-width ones, and closing brackets right after a
            // link are not part of the address.
            var candidate = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '。', '，', '！', '？');
            // Links carrying user info, or whose host IsLanHost accepts, are skipped, and the
            // search moves on to the next match.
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
