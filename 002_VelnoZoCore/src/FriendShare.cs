/*
 * Holds the offline rules for friend sharing. CheckSource vets a link and rejects reshared grants,
 * blank or over-long text, LAN and local paths, unparseable sources, non-HTTP kinds and LAN hosts.
 * A passing link gets a ShareCheck with its kind and a normalized SourceKey from HttpKey or
 * MagnetKey. Limits, user-facing strings, name cleaning, a media dialog filter and share state
 * live beside it. The remaining types are JSON request bodies with explicit property names and
 * view shapes for messages, invites, directories and grants. FriendTyping applies the
 * presence-style timestamp window to typing indicators.
 */
namespace VelnoZo.Core;

using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;


// 这里只放不联网的规则。这条功能是私下共享视频链接，不是安全通道：
// 拿到链接的人可以保存、复制、下载或再交给外部播放器。
public static class FriendShare
{
    public const int MaxFriends = 50;
    public const int MaxPackItems = 50;
    public const string Reshare = "这是好友分享的，不能再转给别人";
    public const string EmptySource = "没有可分享的地址";
    public const string TooLong = "这个链接太长";
    public const string LocalFile = "本地文件不能分享";
    public const string LanShare = "局域网共享不能分享";
    public const string LanAddress = "局域网地址不能分享";
    public const string NotShareable = "这个来源不能分享";
    public const string NeedItems = "请选择要分享的片子";
    /// <summary>
    /// The text hard-codes 50, so it has to change together with MaxPackItems.
    /// </summary>
    public const string TooManyItems = "一次最多分享 50 条";
    public const string NeedFriend = "请选择好友";
    public const string OnlyFriends = "只能分享给好友";
    public const string FriendsFull = "好友已满，请稍后再扩";
    public const string RevokedCopy = "已撤回";

    public const string NeedLogin = "请先登录";

    public const string MessageEmpty = "请填写要发送的内容";
    public const string MessageTooLong = "内容太长";

    // 连发/连续缓冲空间太大，不应该让一个账号无限累积明文文本。
    public const int MaxMessageLength = 2000;
    public const int MaxPendingMessages = 200;
    public const int MaxHistoryPage = 500;
    public const int MaxMessagePage = 500;
    public const int MaxHistoryMessages = 5000;
    /// <summary>
    /// Sentinel near the top of DateTimeOffset's range, used to mark a grant with no end.
    /// </summary>
    public static readonly DateTimeOffset OpenEnded = new(9999, 12, 31, 0, 0, 0, TimeSpan.Zero);
    public static readonly TimeSpan PendingMessageTtl = TimeSpan.FromDays(14);
    public static readonly TimeSpan HistoryTtl = TimeSpan.FromDays(180);

    // 过期时间不参与判定；撤回就是把状态改成不可领取。
    public static string StateOf(DateTimeOffset expiresUtc, string? revokedUtc, DateTimeOffset now)
    {
        // Any non-blank revokedUtc text means revoked, whatever its format; now is not read
        // either.
        if (!string.IsNullOrWhiteSpace(revokedUtc))
        {
            return "revoked";
        }
        return "active";
    }

    public static string DisabledCopy(string state)
    {
        // The comparison is case-insensitive, so "Revoked" also maps to RevokedCopy. Every other
        // state, including active, gives an empty string.
        return string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase)
            ? RevokedCopy
            : "";
    }

    /// <summary>
    /// Cheap string tests run before MediaSourceParser, so the parser never sees grant, blank,
    /// over-long, LAN or local input. The first failing test decides which reason the caller shows.
    /// </summary>
    public static ShareCheck CheckSource(string source, bool fromGrant)
    {
        if (fromGrant)
        {
            return ShareCheck.Fail(Reshare);
        }
        // source is declared non-null, but null is still accepted here and handled as empty.
        var raw = source?.Trim() ?? "";
        if (raw.Length == 0)
        {
            return ShareCheck.Fail(EmptySource);
        }
        // The length is measured after trimming, in UTF-16 chars: 8192 passes and 8193 fails.
        if (raw.Length > 8192)
        {
            return ShareCheck.Fail(TooLong);
        }
        if (IsLanPath(raw))
        {
            return ShareCheck.Fail(LanShare);
        }
        if (IsLocalPath(raw))
        {
            return ShareCheck.Fail(LocalFile);
        }

        var parsed = MediaSourceParser.Parse(raw);
        if (!parsed.Ok || parsed.Item == null)
        {
            return ShareCheck.Fail(NotShareable);
        }
        if (parsed.Item.Kind == PlaybackSourceKind.Empty)
        {
            return ShareCheck.Fail(LocalFile);
        }
        // Magnet links return here, before the host check below; a magnet URI has no host to test.
        if (parsed.Item.Kind == PlaybackSourceKind.Magnet)
        {
            return new ShareCheck
            {
                Ok = true,
                Kind = PlaybackSourceKind.Magnet.ToString(),
                Source = parsed.Item.Source,
                DisplayName = parsed.Item.DisplayName,
                SourceKey = MagnetKey(parsed.Item.Source)
            };
        }
        // Only HTTP and HLS kinds go on; every other parsed kind is refused.
        if (parsed.Item.Kind != PlaybackSourceKind.HttpUrl
            && parsed.Item.Kind != PlaybackSourceKind.HlsUrl)
        {
            return ShareCheck.Fail(NotShareable);
        }

        // 公网域名通过；局域网/链路本地地址和内网短名拒绝。
        // 这只减少误分享内部服务，不是安全防线。
        if (!Uri.TryCreate(parsed.Item.Source, UriKind.Absolute, out var uri) || IsLanHost(uri.Host))
        {
            return ShareCheck.Fail(LanAddress);
        }
        return new ShareCheck
        {
            Ok = true,
            Kind = parsed.Item.Kind.ToString(),
            Source = parsed.Item.Source,
            DisplayName = parsed.Item.DisplayName,
            SourceKey = HttpKey(parsed.Item.Source)
        };
    }

    public static string MediaDialogFilter()
    {
        // The result is label|pattern pairs for a file dialog, e.g. a media label followed by
        // *.mp4;*.mkv;… and then the all-files pair *.*.
        var patterns = MediaExtensions.Select(extension => "*" + extension).ToArray();
        return "媒体文件|" + string.Join(";", patterns) + "|所有文件|*.*";
    }

    /// <summary>
    /// Tries requested, then fallback, then a fixed placeholder. Control chars are stripped before
    /// the emptiness test, so a name made only of control chars falls through to the next choice.
    /// The result is cut to the first 120 UTF-16 chars.
    /// </summary>
    public static string CleanName(string? requested, string? fallback)
    {
        var name = StripControls(requested?.Trim() ?? "");
        if (name.Length == 0)
        {
            name = StripControls(fallback?.Trim() ?? "");
        }
        if (name.Length == 0)
        {
            name = "未命名";
        }
        if (name.Length > 120)
        {
            name = name[..120];
        }
        return name;
    }

    // 规范化的 HTTP 地址：协议和主机转小写，默认端口省略。
    public static string HttpKey(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return source.Trim();
        }
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        return uri.Scheme.ToLowerInvariant()
            + "://" + uri.Host.ToLowerInvariant()
            + port
            + uri.PathAndQuery
            + uri.Fragment;
    }

    // 磁链先经 Redact 清理；清理结果为空时退回原文。
    public static string MagnetKey(string source)
    {
        var cleaned = MediaSourceParser.Redact(source);
        return string.IsNullOrEmpty(cleaned) ? source.Trim() : cleaned;
    }

    private static bool IsLanPath(string value)
    {
        // smb: URLs, whatever FtpLocation.StaysOnThisComputer accepts, and UNC paths starting with
        // two backslashes all count as LAN.
        if (value.StartsWith("smb:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (FtpLocation.StaysOnThisComputer(value))
        {
            return true;
        }
        if (value.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }
        // A leading // counts as a server path only when no :// appears anywhere, so //nas/movies
        // is LAN.
        return value.StartsWith("//", StringComparison.Ordinal)
            && value.IndexOf("://", StringComparison.Ordinal) < 0;
    }

    private static bool IsLocalPath(string value)
    {
        // Catches file: and content: URIs, drive paths such as C:\ or C:/, and single-slash
        // absolute paths such as /home/a. A leading // is left to IsLanPath.
        if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (value.StartsWith("content:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The length check keeps the index reads in range, so "C:" alone is not treated as a drive
        // path.
        if (value.Length >= 3
            && char.IsLetter(value[0])
            && value[1] == ':'
            && (value[2] == '\\' || value[2] == '/'))
        {
            return true;
        }
        return value.StartsWith("/", StringComparison.Ordinal)
            && !value.StartsWith("//", StringComparison.Ordinal);
    }

    // 主机名在这里不查 DNS。IP 字面量按专用地址判；本地/LAN 后缀和
    // 单标签短名（局域网服务器短名）算局域网；其它带点的域名不算。
    internal static bool IsLanHost(string host)
    {
        // Trimming, dropping trailing dots and lowercasing make "LOCALHOST." match. An empty host
        // counts as LAN.
        var value = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (value.Length == 0)
        {
            return true;
        }
        if (value == "localhost" || value == "localhost.localdomain")
        {
            return true;
        }
        if (value.EndsWith(".local", StringComparison.Ordinal)
            || value.EndsWith(".lan", StringComparison.Ordinal)
            || value.EndsWith(".home", StringComparison.Ordinal)
            || value.EndsWith(".internal", StringComparison.Ordinal)
            || value.EndsWith(".localdomain", StringComparison.Ordinal))
        {
            return true;
        }
        // 像 IP 字面量一律按地址判
        if (IPAddress.TryParse(value, out var ip))
        {
            return IsPrivate(ip);
        }
        // 没有点 = 单标签短名，算局域网；
        // 带点 = 其它域名：不判定为 LAN。
        return !value.Contains('.', StringComparison.Ordinal);
    }

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            if (bytes[0] == 10
                || bytes[0] == 127
                || bytes[0] == 0
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168))
            {
                return true;
            }
            return false;
        }
        if (IPAddress.IPv6Loopback.Equals(ip))
        {
            return true;
        }
        var v6 = ip.GetAddressBytes();
        if (v6.Length < 2)
        {
            return true;
        }
        // Masking the second byte with 0xc0 matches fe80 through febf, the fe80::/10 link-local
        // block.
        if (v6[0] == 0xfe && (v6[1] & 0xc0) == 0x80)
        {
            return true;
        }
        // Masking off the low bit of the first byte matches both fc and fd, the fc00::/7
        // unique-local block.
        return (v6[0] & 0xfe) == 0xfc;
    }

    private static string StripControls(string value)
    {
        // Fast path: a string with no control chars comes back unchanged.
        if (value.IndexOfAny(['\r', '\n', '\0']) < 0 && value.All(c => !char.IsControl(c)))
        {
            return value;
        }
        // Removes every char.IsControl char, then trims again because removal can leave spaces at
        // the edges.
        return new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }

    // 常见视频容器；同时保留客户端已有的音频扩展名。
    private static readonly string[] MediaExtensions =
    [
        ".mp4", ".mkv", ".avi", ".mov", ".flv", ".wmv", ".webm",
        ".ts", ".m4v", ".mpg", ".mpeg", ".rmvb",
        ".mp3", ".flac", ".wav", ".aac", ".m4a", ".ogg", ".opus",
        ".wma", ".ape", ".aiff", ".alac"
    ];
}

/// <summary>
/// Result of CheckSource. Fail sets only Reason and leaves Ok false with the other fields empty; a
/// success leaves Reason empty.
/// </summary>
public sealed class ShareCheck
{
    public bool Ok { get; init; }

    public string Reason { get; init; } = "";

    public string Kind { get; init; } = "";

    public string Source { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string SourceKey { get; init; } = "";

    public static ShareCheck Fail(string reason) => new() { Reason = reason };
}

/// <summary>
/// When friendIds or items is missing from the JSON, the initializer leaves an empty list rather
/// than null.
/// </summary>
public sealed class ShareCreateRequest
{
    [JsonPropertyName("expiry")]
    public string? Expiry { get; set; }

    [JsonPropertyName("days")]
    public int? Days { get; set; }

    [JsonPropertyName("friendIds")]
    public List<string> FriendIds { get; set; } = [];

    [JsonPropertyName("items")]
    public List<ShareItemInput> Items { get; set; } = [];
}

public sealed class ShareRevokeRequest
{
    [JsonPropertyName("friendId")]
    public string? FriendId { get; set; }
}

public sealed class FriendInviteRequest
{
    [JsonPropertyName("account")]
    public string? Account { get; set; }
}

public sealed class FriendInviteActionRequest
{
    [JsonPropertyName("inviteId")]
    public string? InviteId { get; set; }
}
public sealed class FriendMessageRequest
{
    [JsonPropertyName("body")]
    public string? Body { get; set; }
}
public sealed class FriendStickerRequest
{
    [JsonPropertyName("stickerId")]
    public string? StickerId { get; set; }
}
public sealed class FriendMessageAckRequest
{
    [JsonPropertyName("ids")]
    public List<string>? Ids { get; set; }
}
public sealed class FriendTypingRequest
{
    [JsonPropertyName("typing")]
    public bool Typing { get; set; }
}
public sealed class FriendMessageView
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string ToUserId { get; set; } = "";
    public string Body { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
    public string SendState { get; set; } = "";
    public bool Recalled { get; set; }
    public bool Read { get; set; }
    public bool Edited { get; set; }
    public string EditedUtc { get; set; } = "";
    public string Kind { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public int DurationSeconds { get; set; }
    public FriendLinkPreviewView? LinkPreview { get; set; }
    public string GroupId { get; set; } = "";
    public int ReadCount { get; set; }
}
public sealed class FriendMessageList
{
    public List<FriendMessageView> Messages { get; init; } = [];
    public bool HasMore { get; init; }
}

public sealed class FriendPassRequest
{
    [JsonPropertyName("pass")]
    public string? Pass { get; set; }
}

public sealed class FriendOfferRequest
{
    [JsonPropertyName("candidates")]
    public List<string>? Candidates { get; set; }
}

public sealed class FriendProveRequest
{
    [JsonPropertyName("proof")]
    public string? Proof { get; set; }
}

public sealed class FriendInviteView
{
    public string InviteId { get; set; } = "";

    public string Account { get; set; } = "";

    public string CreatedUtc { get; set; } = "";
}

public sealed class FriendDirectory
{
    public List<FriendPerson> Friends { get; set; } = [];

    public List<FriendInviteView> Incoming { get; set; } = [];

    public List<FriendInviteView> Outgoing { get; set; } = [];

    public List<FriendGroupView> Groups { get; set; } = [];

    /// <summary>
    /// Defaults to FriendShare.MaxFriends, the same cap that the friends-full message refers to.
    /// </summary>
    public int Limit { get; set; } = FriendShare.MaxFriends;
}

public sealed class ShareGrantView
{
    public string Id { get; set; } = "";

    public string CreatedUtc { get; set; } = "";

    public string ExpiresUtc { get; set; } = "";

    public string State { get; set; } = "";

    public bool Hidden { get; set; }

    public string Message { get; set; } = "";

    public string FromAccount { get; set; } = "";

    public string FromUserId { get; set; } = "";

    public List<ShareItemView> Items { get; set; } = [];

    public List<ShareRecipientView> Recipients { get; set; } = [];
}

public static class FriendTyping
{
    // 超过这个秒数没有新的输入信号就熄灯；只表示对方在输入，不代表已读。
    public const int TimeoutSeconds = 8;
    public const int PollSeconds = 3;
    // 网页脚本和客户端指示灯共用。
    public const string Copy = "正在输入…";
    public const string GroupCopy = "有人正在输入…";

    /// <summary>
    /// Mirrors FriendPresence.IsOnline but with a TimeoutSeconds past window. Example: typed at
    /// 12:00:00 is active at 12:00:08 and inactive at 12:00:09. Blank or unparseable text is
    /// inactive.
    /// </summary>
    public static bool IsActive(string typedUtc, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(typedUtc))
        {
            return false;
        }
        if (!DateTimeOffset.TryParse(
                typedUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var seen))
        {
            return false;
        }
        seen = seen.ToUniversalTime();
        var current = now.ToUniversalTime();
        if (seen > current)
        {
            // 时间在未来时只在一分钟内算活跃，不能因 seen > now 一直亮灯。
            return seen - current <= TimeSpan.FromMinutes(1);
        }
        return current - seen <= TimeSpan.FromSeconds(TimeoutSeconds);
    }
}
