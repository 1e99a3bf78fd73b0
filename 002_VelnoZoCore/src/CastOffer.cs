/*
 * Decides whether a media source can be cast and how, returning an immutable offer with a kind,
 * the URL or local path to serve, a display title and a user-facing message. ForItem checks the
 * disk for the file and hands plain strings to Decide. Decide applies ordered rules: empty input,
 * blocked kinds or schemes, http/https, file and content schemes, UNC paths, then the local-kind
 * and file-exists checks. The string constants are the messages and menu labels the offers expose.
 */
namespace VelnoZo.Core;

/// <summary>只投本机文件或普通可投 URL；与壳层无关的决策。</summary>
public sealed class CastOffer
{
    public const string NeedMedia = "先打开要投的片子。";
    public const string DownloadFirst = "这一条还不能直接投。先下到本机，或改用 http 链接。";
    public const string MissingFile = "这个文件已经不在。";
    public const string NoLan = "这台设备没有局域网地址，电视访问不到。请连上同一个 Wi-Fi。";
    public const string NoRenderer = "没有找到电视。请确认电视开着、开了 DLNA，并且和这台设备在同一个网。";
    public const string SearchStopped = "已经停止查找。";
    public const string Unreachable = "连不上这台电视。请确认它开着、支持 DLNA，并且和这台设备在同一个网。";
    public const string PushFailed = "投过去失败了。请确认电视开着、支持 DLNA，并且和这台设备在同一个网。";
    public const string NoPause = "这台电视没有暂停。";
    /// <summary>Chromecast 没找到时的短句；不提 UPnP 三词。</summary>
    public const string NoCast = "没有找到 Chromecast。请确认电视开着，并且在同一个网。";
    public const string CastFailed = "投到 Chromecast 失败了。请确认电视开着，并且在同一个网。";
    public const string CastOk = "已经投到 Chromecast。";
    public const string CastNotConnected = "还没连上 Chromecast。";
    public const string MenuBlocked = "投屏（先下到本机或用 http）";
    public const string MenuOpen = "投屏...";

    public CastOfferKind Kind { get; init; }
    public string Url { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";

    /// <summary>
    /// Only Unsupported disables the menu; None and Missing offers keep it enabled and report their
    /// message instead.
    /// </summary>
    public string MenuText => Kind == CastOfferKind.Unsupported ? MenuBlocked : MenuOpen;
    public bool MenuEnabled => Kind != CastOfferKind.Unsupported;

    /// <summary>从媒体条目判定；网络盘、磁力等显式拦截。</summary>
    public static CastOffer ForItem(MediaItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Source)) return Decide(null, null, null, false);
        var exists = false;
        // If the existence check throws, the file is treated as absent.
        try { exists = File.Exists(item.Source); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // The enum kind is passed by name; the kind checks below compare it trimmed and
        // case-insensitively.
        return Decide(item.Source, item.Kind.ToString(), item.DisplayName, exists);
    }

    public static CastOffer Decide(string? source, string? kind, string? title, bool fileExists)
    {
        var raw = (source ?? "").Trim();
        var name = CleanTitle(title, raw);
        if (raw.Length == 0) return new CastOffer { Kind = CastOfferKind.None, Message = NeedMedia, Title = name };
        // Blocking runs before the scheme switch, so a blocked kind such as "smb" rejects even an
        // http URL, and schemes like magnet or rtsp never reach the switch.
        if (Blocked(raw, kind)) return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
        if (TryScheme(raw, out var scheme))
        {
            switch (scheme)
            {
                case "http" or "https":
                    if (!Uri.TryCreate(raw, UriKind.Absolute, out var http) || string.IsNullOrEmpty(http.Host))
                        return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
                    if (IsLoopback(http.Host)) return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
                    return new CastOffer { Kind = CastOfferKind.DirectUrl, Url = raw, Title = name };
                case "file":
                    if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.IsUnc)
                        return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
                    // A file URI is converted to a local path, since UNC file URIs were already
                    // refused above.
                    var path = uri.LocalPath;
                    if (string.IsNullOrWhiteSpace(path)) return new CastOffer { Kind = CastOfferKind.Missing, Message = MissingFile, Title = name };
                    return new CastOffer { Kind = CastOfferKind.LocalFile, LocalPath = path, Title = string.IsNullOrEmpty(name) ? Path.GetFileName(path) : name };
                case "content":
                    // Content URIs are kept whole as the local path, without any existence check.
                    return new CastOffer { Kind = CastOfferKind.LocalFile, LocalPath = raw, Title = name };
                default:
                    break;
            }
        }
        // Sources starting with two slashes or two backslashes are treated as network shares and
        // refused.
        if (IsUnc(raw)) return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
        var local = IsLocalKind(kind);
        if (local || fileExists)
        {
            // A local-kind source that is not on disk is reported Missing unless it starts with
            // "content:". A source whose file exists is accepted whatever its non-blocked kind.
            if (!fileExists && local && !raw.StartsWith("content:", StringComparison.OrdinalIgnoreCase))
                return new CastOffer { Kind = CastOfferKind.Missing, Message = MissingFile, Title = name };
            return new CastOffer { Kind = CastOfferKind.LocalFile, LocalPath = raw, Title = name };
        }
        // Anything else, such as an unknown scheme or a bare name with no file behind it, is
        // refused.
        return new CastOffer { Kind = CastOfferKind.Unsupported, Message = DownloadFirst, Title = name };
    }

    public static bool Blocked(string? source, string? kind)
    {
        if (IsBlockedKind(kind)) return true;
        if (!TryScheme(source, out var scheme)) return false;
        return scheme is "smbplay" or "ftpplay" or "smb" or "ftp" or "webdav" or "magnet"
            or "sftpplay" or "ftps" or "sftp" or "rtsp" or "rtmp";
    }

    private static bool IsBlockedKind(string? kind)
    {
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "magnet" or "remote" or "webdav" or "remotefile" or "smb" or "ftp" or "pc" or "sftp" => true,
            _ => false,
        };
    }

    private static bool IsLocalKind(string? kind)
    {
        var n = (kind ?? "").Trim().ToLowerInvariant();
        return n is "local" or "localfile";
    }

    private static bool IsUnc(string source)
        => source.StartsWith(@"\\", StringComparison.Ordinal) || source.StartsWith("//", StringComparison.Ordinal);

    private static bool IsLoopback(string host)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (!System.Net.IPAddress.TryParse(host, out var addr)) return false;
        return System.Net.IPAddress.IsLoopback(addr);
    }

    private static bool TryScheme(string? source, out string scheme)
    {
        scheme = "";
        var i = source?.IndexOf("://", StringComparison.Ordinal) ?? -1;
        // A scheme needs 1 to 16 characters before "://": "://x" gives index 0 and is refused, and
        // a Windows path like C:\a.mp4 has no "://" at all.
        if (i <= 0 || i > 16) return false;
        scheme = source![..i].ToLowerInvariant();
        return true;
    }

    private static string CleanTitle(string? title, string source)
    {
        var t = (title ?? "").Trim();
        if (t.Length > 0) return Trim(t);
        if (source.Length == 0) return "";
        var slash = source.LastIndexOfAny(['/', '\\']);
        var tail = slash >= 0 && slash < source.Length - 1 ? source[(slash + 1)..] : source;
        var q = tail.IndexOf('?');
        if (q >= 0) tail = tail[..q];
        return Trim(tail);
    }

    /// <summary>
    /// Titles are cut to their first 120 characters.
    /// </summary>
    private static string Trim(string value) => value.Length <= 120 ? value : value[..120];
}
