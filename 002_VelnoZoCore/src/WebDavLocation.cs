using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VelnoZo.Core;

/// <summary>WebDAV 站点：地址解析与 PROPFIND 读取，两个角色共用。</summary>
public static class WebDavLocation
{
    /// <summary>
    /// Applied after sorting in TryReadPropfind. Entries beyond this count are removed and
    /// truncated is set.
    /// </summary>
    public const int MaxListedEntries = 2000;
    /// <summary>
    /// Checked against the raw string before any parsing, so an oversized response is refused
    /// without building a document.
    /// </summary>
    public const int MaxXmlChars = 2_000_000;
    public const string PlaylistScheme = "webdav";
    public const string RoleNas = "nas";
    public const string RoleAlist = "alist";
    public const string CleartextError = "WebDAV 请使用 https。明文 http 只用于同一局域网。";
    /// <summary>账户写进地址就会被日志、诊断备份和桌面盯住地址的软件读走；账户要填在单独的格子里。</summary>
    public const string UserInfoError = "请把用户名和密码填在单独的格子里，不要写进地址。";
    public const string CertificateError = "这台服务器的证书不受信任。请换用受信任的 https，或在系统里安装这张证书。";
    public const string RedirectError = "服务器要跳到另一台机器，这一版不跟随。";
    /// <summary>只要这两样；不申请奇怪的属性，也就没东西可泄露。</summary>
    public const string PropfindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:displayname/><d:resourcetype/></d:prop></d:propfind>";

    /// <summary>
    /// Anything other than "alist" in any letter case, including null or empty, maps to "nas".
    /// </summary>
    public static string NormalizeRole(string role) =>
        string.Equals(role, RoleAlist, StringComparison.OrdinalIgnoreCase) ? RoleAlist : RoleNas;

    public static bool IsVideoFile(string fileName) => SmbLocation.IsVideoFile(fileName);

    public static bool TrySecret(string username, string password, out string user, out string pass, out string error) =>
        SmbLocation.TrySecret(username, password, out user, out pass, out error);

    public static string CleanDisplayName(string text, string fallback) =>
        SmbLocation.CleanDisplayName(text, fallback);

    /// <summary>
    /// Any status without its own message, including 5xx, falls into the generic text with the
    /// number appended.
    /// </summary>
    public static string HttpFailure(int status) =>
        status switch
        {
            401 => "用户名或密码不正确。",
            403 => "没有权限打开这个目录。",
            404 => "找不到这个地址。",
            _ => "连不上这个 WebDAV（" + status + "）。"
        };

    /// <summary>
    /// 把用户填的地址收成一个可以保存的地址：只留协议、主机、端口和 / 路径，
    /// 带账户、参数、锚点的地址不收，路径做一次百分号解码（% # ? @ 仍写成编码，再读一遍不变）。
    /// 明文 http 只收局域网主机；公网地址收 https，不然密码会裸奔。
    /// </summary>
    public static bool TryCanonical(string baseUrl, string pathPrefix, out string? canonical, out string error)
    {
        canonical = null;
        error = "";
        // Turns null into an empty string so the empty check below handles null and
        // whitespace-only input alike.
        var text = (baseUrl ?? "").Trim();
        if (text.Length == 0)
        {
            error = "请填写地址。";
            return false;
        }
        if (text.Length > 2048)
        {
            error = "这个地址太长。";
            return false;
        }
        // Backslashes and NUL, CR or LF are rejected before Uri parses the text, so the stored
        // address never depends on how Uri would treat them.
        if (text.Contains('\\') || HasBreak(text))
        {
            error = "这个地址不正确。";
            return false;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            error = "这个地址不正确。";
            return false;
        }
        var https = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        var plain = uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
        // Both flags cannot be true at once, so this is true only when the scheme is neither http
        // nor https; ftp, file and similar schemes end here.
        if (https == plain)
        {
            error = "请填写 http 或 https 地址。";
            return false;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = UserInfoError;
            return false;
        }
        if (string.IsNullOrEmpty(uri.Host) || uri.HostNameType == UriHostNameType.Unknown)
        {
            error = "这个地址不正确。";
            return false;
        }
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "地址里不要带参数。";
            return false;
        }
        if (!https && !IsLanHost(uri.Host))
        {
            error = CleartextError;
            return false;
        }
        // The path is taken unescaped, so TryPath validates real segment names; "%20" has already
        // become a space at this point.
        if (!TryPath(uri.GetComponents(UriComponents.Path, UriFormat.Unescaped), out var basePath, out error))
            return false;
        if (!TryPath(pathPrefix, out var prefix, out error))
            return false;
        // With base path "dav" and prefix "movies/2020" the result is "dav/movies/2020"; if either
        // side is empty, the other is used alone.
        var joined = basePath.Length == 0 ? prefix : (prefix.Length == 0 ? basePath : basePath + "/" + prefix);
        if (joined.Length > 1024)
        {
            error = "路径太长。";
            return false;
        }
        // Only % # ? @ are re-escaped, and % goes first so the escapes added for the others are
        // not escaped twice. A segment "a#b" is stored as "/a%23b", and feeding that back through
        // TryCanonical unescapes it to "a#b" again, so the result is stable.
        canonical = Origin(uri, https) + (joined.Length == 0 ? "" : "/" + joined.Replace("%", "%25").Replace("#", "%23").Replace("?", "%3F").Replace("@", "%40"));
        return true;
    }

    /// <summary>某个视频文件的播放地址：基准地址 + 相对路径逐段编码。地址里不会带账户。</summary>
    public static bool TryPlaybackUrl(string canonicalBase, string relativeFile, out string url, out string error)
    {
        url = "";
        // The stored base is run through TryCanonical again with no prefix, so it must still pass
        // every entry check before a file URL is built on it.
        if (!TryCanonical(canonicalBase, "", out var baseUrl, out error))
            return false;
        if (!TryPath(relativeFile, out var relative, out error))
            return false;
        if (relative.Length == 0)
        {
            error = "没有要播放的文件。";
            return false;
        }
        if (!IsVideoFile(relative))
        {
            error = "这个文件不能播放。";
            return false;
        }
        // Each segment goes through Uri.EscapeDataString, so "a b/c#.mkv" becomes
        // "a%20b/c%23.mkv".
        url = baseUrl + "/" + EscapePath(relative);
        // An empty error string doubles as the success flag; any '@' in the final URL makes the
        // call fail.
        error = url.Contains('@') ? "这个地址不正确。" : "";
        return error.Length == 0;
    }

    /// <summary>PROPFIND 用的目录地址；结尾带 / 服务器才返回目录本身的直接孩子。</summary>
    public static bool TryListingUrl(string canonicalBase, string relativeFolder, out string url, out string error)
    {
        url = "";
        if (!TryCanonical(canonicalBase, "", out var baseUrl, out error))
            return false;
        if (!TryPath(relativeFolder, out var relative, out error))
            return false;
        // The trailing slash is always added. The root gives base + "/", and folder "tv/s1" gives
        // base + "/tv/s1/".
        url = baseUrl + "/" + (relative.Length == 0 ? "" : EscapePath(relative) + "/");
        return true;
    }

    /// <summary>把站点身份和相对路径收成一个播放清单地址；真正的地址由来源表给。</summary>
    public static bool TryPlaylistSource(string locationId, string relativeFile, out string source, out string error)
    {
        source = "";
        error = "";
        if (!WebDavIds.IsValid(locationId))
        {
            error = "站点编号不正确。";
            return false;
        }
        // An invalid path, an empty path and a non-video file all produce the same message.
        if (!TryPath(relativeFile, out var relative, out error) || relative.Length == 0 || !IsVideoFile(relative))
        {
            error = "这个文件不能播放。";
            return false;
        }
        source = $"{PlaylistScheme}://{locationId}/{EscapePath(relative)}";
        return true;
    }

    public static bool IsPlaylistSource(string source) =>
        TryParsePlaylist(source, out _, out _);

    public static bool TryParsePlaylist(string source, out string locationId, out string relativePath)
    {
        locationId = "";
        relativePath = "";
        var text = (source ?? "").Trim();
        // The scheme prefix is matched case-insensitively, and text longer than 4096 characters is
        // refused.
        if (!text.StartsWith(PlaylistScheme + "://", StringComparison.OrdinalIgnoreCase) || text.Length > 4096)
            return false;
        var rest = text[(PlaylistScheme.Length + 3)..];
        var slash = rest.IndexOf('/');
        // A result of 0 means the id is empty and -1 means there is no path; both are refused.
        if (slash <= 0)
            return false;
        // The id is lowercased before validation, so ids differing only in case parse to the same
        // value.
        locationId = rest[..slash].ToLowerInvariant();
        if (!WebDavIds.IsValid(locationId))
            return false;
        // A malformed percent sequence makes UnescapePath return an empty string, which then fails
        // the length check.
        return TryPath(UnescapePath(rest[(slash + 1)..]), out relativePath, out _)
               && relativePath.Length > 0
               && IsVideoFile(relativePath);
    }

    public static string FileName(string playlistSource)
    {
        if (!TryParsePlaylist(playlistSource, out _, out var relative))
            return "";
        var slash = relative.LastIndexOf('/');
        return slash < 0 ? relative : relative[(slash + 1)..];
    }

    /// <summary>最近项里存的是地址加文件名，不是服务器地址；账户从不进这里。</summary>
    public static MediaItem ToMediaItem(string playlistSource, string displayName)
    {
        var fileName = FileName(playlistSource);
        // The caller's display name is cleaned, with the file name as fallback, or "WebDAV" when
        // the source does not parse.
        var label = CleanDisplayName(displayName, fileName.Length == 0 ? "WebDAV" : fileName);
        return new MediaItem
        {
            Kind = PlaybackSourceKind.HttpUrl,
            Source = playlistSource,
            DisplayName = label,
            AllowsStreamRecord = IsVideoFile(fileName),
            UpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>只有用户填了账户才带 Basic。</summary>
    public static string BasicAuthorization(string username, string password)
    {
        var user = username ?? "";
        var pass = password ?? "";
        // A header is skipped only when both parts are empty; a user with an empty password still
        // gets "Basic" with "user:" encoded.
        if (user.Length == 0 && pass.Length == 0)
            return "";
        // UTF-8 bytes of "user:pass" are base64-encoded; for example, user "a" and password "b"
        // give "Basic YTpi".
        var raw = Encoding.UTF8.GetBytes(user + ":" + pass);
        return "Basic " + Convert.ToBase64String(raw);
    }

    /// <summary>向上一级；已经在根回 false。</summary>
    public static bool TryParent(string relativeFolder, out string parent)
    {
        parent = "";
        if (!TryPath(relativeFolder, out var relative, out _) || relative.Length == 0)
            return false;
        var slash = relative.LastIndexOf('/');
        // "a/b/c" gives "a/b", and a single segment "a" gives the root "".
        parent = slash < 0 ? "" : relative[..slash];
        return true;
    }

    /// <summary>把 3xx 的 Location 收成下一个地址；只认同一个域名。</summary>
    public static bool TryRedirect(string currentUrl, string location, out string next, out string error)
    {
        next = "";
        error = "";
        if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var current))
        {
            error = "这个地址不正确。";
            return false;
        }
        var text = (location ?? "").Trim();
        if (text.Length == 0 || text.Length > 2048 || text.Contains('\\') || HasBreak(text))
        {
            error = "这个跳转地址不正确。";
            return false;
        }
        if (!Uri.TryCreate(current, text, out var target)
            || (!target.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                && !target.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)))
        {
            error = "这个跳转地址不正确。";
            return false;
        }
        if (!string.IsNullOrEmpty(target.UserInfo))
        {
            error = UserInfoError;
            return false;
        }
        // Scheme, host and port must all match, so a switch from https to http on the same host is
        // also refused with RedirectError.
        if (!SameOrigin(current, target))
        {
            error = RedirectError;
            return false;
        }
        if (!string.IsNullOrEmpty(target.Query) || !string.IsNullOrEmpty(target.Fragment))
        {
            error = "这个跳转地址不正确。";
            return false;
        }
        var https = target.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        if (!https && !IsLanHost(target.Host))
        {
            error = CleartextError;
            return false;
        }
        if (!TryPath(target.GetComponents(UriComponents.Path, UriFormat.Unescaped), out var path, out error))
            return false;
        // TryPath strips slashes, so a trailing slash is restored when either the resolved path or
        // the raw Location had one. Listing URLs need that slash.
        var keepEnd = target.AbsolutePath.EndsWith('/') || text.EndsWith('/') ? "/" : "";
        if (path.Length == 0)
            keepEnd = "/";
        // An empty path always yields the origin plus "/".
        next = Origin(target, https) + (path.Length == 0 ? "/" : "/" + EscapePath(path) + keepEnd);
        return true;
    }

    /// <summary>
    /// 读 PROPFIND 回来的 multistatus：只认列举目录的直接孩子，和它同域名的地址，
    /// 跳过自己、跳过 .. 和试一试的路径；禁 DTD，XML 实体上限卡死。
    /// </summary>
    public static bool TryReadPropfind(
        string xml,
        string canonicalBase,
        string listingRelative,
        out IReadOnlyList<WebDavListed> entries,
        out bool truncated,
        out string error)
    {
        entries = Array.Empty<WebDavListed>();
        truncated = false;
        error = "";
        if (string.IsNullOrWhiteSpace(xml))
        {
            error = "目录是空的。";
            return false;
        }
        if (xml.Length > MaxXmlChars)
        {
            error = "这个目录太大。";
            return false;
        }
        // The base is re-canonicalized so hrefs are compared against the same origin and path form
        // that the listing URL was built from.
        if (!TryCanonical(canonicalBase, "", out var baseUrl, out error))
            return false;
        if (!TryPath(listingRelative, out var listing, out error))
            return false;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            error = "这个地址不正确。";
            return false;
        }
        // basePath is the share prefix that TryHrefRelative strips from every href before
        // comparing it with the listing folder.
        var basePath = baseUri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');
        XDocument document;
        try
        {
            // DTDs are prohibited, external resolution is disabled, and expanded entity text is
            // capped at 1024 characters, so the load throws instead of expanding further.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024
            };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                document = XDocument.Load(reader);
            }
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            error = "目录读不懂。";
            return false;
        }
        var found = new List<WebDavListed>();
        // Elements are matched by local name only, so "d:response", "D:response" and unprefixed
        // forms are all accepted.
        foreach (var response in document.Descendants().Where(element => Local(element) == "response"))
        {
            // Only a direct href child is read. If it is missing, href is null and TryHrefRelative
            // skips the response.
            var href = response.Elements().FirstOrDefault(element => Local(element) == "href")?.Value;
            if (!TryHrefRelative(baseUri, basePath, href, out var relative))
                continue;
            // The listed folder itself and anything deeper than one level below it are skipped
            // here.
            if (!IsDirectChild(listing, relative, out _))
                continue;
            // Either signal marks a directory: a trailing slash on the href, or a collection
            // element anywhere in the response.
            var directory = HrefLooksLikeDirectory(href) || HasCollection(response);
            var segment = SegmentName(relative);
            var name = DisplayName(response);
            // A display name containing a slash, backslash or line break falls back to the last
            // path segment.
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || HasBreak(name))
                name = segment;
            // Entries that are neither directories nor video files are dropped.
            if (directory)
            {
                found.Add(new WebDavListed { Name = name, RelativePath = relative, IsDirectory = true });
            }
            else if (IsVideoFile(segment))
            {
                found.Add(new WebDavListed { Name = name, RelativePath = relative, IsVideo = true });
            }
        }
        found.Sort((left, right) =>
        {
            // Comparing right to left puts true before false, so directories come first. Ties are
            // broken by a case-insensitive name comparison.
            var byDirectory = right.IsDirectory.CompareTo(left.IsDirectory);
            return byDirectory != 0
                ? byDirectory
                : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        });
        // Truncation happens after sorting, so the kept entries are the first 2000 in display
        // order.
        if (found.Count > MaxListedEntries)
        {
            truncated = true;
            found.RemoveRange(MaxListedEntries, found.Count - MaxListedEntries);
        }
        entries = found;
        return true;
    }

    /// <summary>服务器返回的 href 是相对地址或同域名绝对地址；转成共享根下的相对路径。</summary>
    private static bool TryHrefRelative(Uri baseUri, string basePath, string? href, out string relative)
    {
        relative = "";
        var text = (href ?? "").Trim();
        if (text.Length == 0 || text.Contains('\\') || HasBreak(text))
            return false;
        // Relative hrefs resolve against the base. Absolute hrefs must match its scheme, host and
        // port, or the entry is skipped.
        if (!Uri.TryCreate(baseUri, text, out var uri) || !SameOrigin(baseUri, uri))
            return false;
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return false;
        string decoded;
        try
        {
            // Unescaping can throw UriFormatException; that entry is skipped instead of failing
            // the whole listing.
            decoded = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');
        }
        catch (UriFormatException)
        {
            return false;
        }
        // With basePath "dav", href path "dav/tv/a.mkv" yields "tv/a.mkv", and "other/a.mkv" is
        // skipped.
        if (!UnderBase(basePath, decoded, out var under))
            return false;
        return TryPath(under, out relative, out _);
    }

    /// <summary>
    /// An empty base accepts every path. A path equal to the base maps to "" (the root). Checking
    /// for base + "/" keeps "davx/a" from matching base "dav".
    /// </summary>
    private static bool UnderBase(string basePath, string path, out string relative)
    {
        relative = "";
        if (basePath.Length == 0)
        {
            relative = path;
            return true;
        }
        if (string.Equals(path, basePath, StringComparison.Ordinal))
            return true;
        var prefix = basePath + "/";
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        relative = path[prefix.Length..];
        return true;
    }

    /// <summary>
    /// With listing "tv", "tv/s1" is accepted as "s1", while "tv", "tv/s1/e1" and "tvx/a" are
    /// refused. With an empty listing, any single segment counts.
    /// </summary>
    private static bool IsDirectChild(string listing, string candidate, out string segment)
    {
        segment = "";
        if (candidate.Length == 0 || string.Equals(candidate, listing, StringComparison.Ordinal))
            return false;
        var remainder = candidate;
        if (listing.Length > 0)
        {
            var prefix = listing + "/";
            if (!candidate.StartsWith(prefix, StringComparison.Ordinal))
                return false;
            remainder = candidate[prefix.Length..];
        }
        if (remainder.Length == 0 || remainder.Contains('/'))
            return false;
        segment = remainder;
        return true;
    }

    /// <summary>
    /// All descendants are searched, so a collection element inside any propstat block counts.
    /// </summary>
    private static bool HasCollection(XElement response)
    {
        foreach (var element in response.Descendants())
            if (Local(element) == "collection")
                return true;
        return false;
    }

    /// <summary>
    /// The first non-empty displayname among all descendants wins; an empty result makes the caller
    /// use the segment name.
    /// </summary>
    private static string DisplayName(XElement response)
    {
        foreach (var element in response.Descendants())
            if (Local(element) == "displayname")
            {
                var value = (element.Value ?? "").Trim();
                if (value.Length > 0)
                    return value;
            }
        return "";
    }

    /// <summary>href 末尾斜线是目录的自报；也有服务器只给文件侧地址并靠 collection 标记。</summary>
    private static bool HrefLooksLikeDirectory(string? href)
    {
        var text = (href ?? "").Trim();
        // A query or fragment is cut off first, so "a/?x" still counts as ending in a slash.
        var cut = text.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0)
            text = text[..cut];
        return text.EndsWith('/');
    }

    private static string SegmentName(string relative)
    {
        var slash = relative.LastIndexOf('/');
        return slash < 0 ? relative : relative[(slash + 1)..];
    }

    private static string Local(XElement element) => element.Name.LocalName;

    private static bool SameOrigin(Uri left, Uri right) =>
        left.Scheme.Equals(right.Scheme, StringComparison.OrdinalIgnoreCase)
        && left.Host.Equals(right.Host, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;

    private static string Origin(Uri uri, bool https)
    {
        var scheme = https ? "https" : "http";
        var host = uri.HostNameType == UriHostNameType.IPv6
            ? "[" + uri.IdnHost + "]"
            : uri.HostNameType == UriHostNameType.Dns
                ? uri.IdnHost.ToLowerInvariant()
                : uri.Host;
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port;
        return scheme + "://" + host + port;
    }

    /// <summary>路径逐段百分号编码；中文、星号、空格、问号、井号都不会撞出去。</summary>
    private static string EscapePath(string relative)
    {
        var builder = new StringBuilder();
        foreach (var segment in relative.Split('/'))
        {
            if (builder.Length > 0)
                builder.Append('/');
            builder.Append(Uri.EscapeDataString(segment));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Any malformed escape sequence yields an empty string, which callers treat as an invalid
    /// path.
    /// </summary>
    private static string UnescapePath(string text)
    {
        try
        {
            // 本地路径里的 + 不能按表单解码成空格。
            return Uri.UnescapeDataString(text.Replace("+", "%2B"));
        }
        catch (UriFormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// 把路径收成安全的相对形式：斜线统一、去首尾斜线、.. 和 . 整段拒掉、
    /// 单段 255 内、整个 1024 内。基准地址带着的前缀和用户浏览的子目录共用这一道。
    /// </summary>
    private static bool TryPath(string? text, out string relative, out string error)
    {
        relative = "";
        error = "";
        // Backslashes become slashes and outer slashes are trimmed, so "\tv\s1\" becomes "tv/s1".
        // An empty result is a valid root path.
        var normalized = (text ?? "").Trim().Replace('\\', '/').Trim('/');
        if (normalized.Length == 0)
            return true;
        if (normalized.Length > 1024 || HasBreak(normalized))
        {
            error = "路径不正确。";
            return false;
        }
        var segments = new List<string>();
        foreach (var raw in normalized.Split('/'))
        {
            // Empty segments from doubled slashes are skipped, so "a//b" collapses to "a/b".
            if (raw.Length == 0)
                continue;
            // 进来的路径都已经解码过一次（地址由 Uri 解，列表和片单由各自解），这里不再解。
            var decoded = raw.Trim();
            // A segment is refused if it is blank after trimming, longer than 255 characters, "."
            // or "..", or contains a separator or a line break.
            if (decoded.Length == 0 || decoded.Length > 255 || decoded == "." || decoded == ".."
                || decoded.IndexOfAny(new[] { '/', '\\' }) >= 0 || HasBreak(decoded))
            {
                error = "路径不正确。";
                return false;
            }
            segments.Add(decoded);
        }
        relative = string.Join('/', segments);
        return true;
    }

    /// <summary>
    /// 局域网主机才允许 http：回环、.local/.lan/.home/.internal/.localdomain、
    /// 0/8、RFC1918 与链路本地的 IPv4、IPv6 回环/链路本地/ULA，再加一段没有点的主机名。
    /// 公网地址一律不算。
    /// </summary>
    internal static bool IsLanHost(string host)
    {
        // A trailing dot is removed and the name lowercased, so "NAS.local." is checked as
        // "nas.local".
        var name = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (name.Length == 0)
            return false;
        if (name is "localhost" or "localhost.localdomain")
            return true;
        if (name.EndsWith(".local", StringComparison.Ordinal) || name.EndsWith(".lan", StringComparison.Ordinal)
            || name.EndsWith(".home", StringComparison.Ordinal) || name.EndsWith(".internal", StringComparison.Ordinal)
            || name.EndsWith(".localdomain", StringComparison.Ordinal))
            return true;
        // IP literals are classified only by address range, never by suffix or dot rules.
        if (System.Net.IPAddress.TryParse(name, out var ip))
            return IsPrivate(ip);
        // A single-label name such as "nas" counts as local. A dotted name without a listed
        // suffix, such as "nas.example.com", does not.
        return !name.Contains('.', StringComparison.Ordinal);
    }

    private static bool IsPrivate(System.Net.IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var parts = ip.GetAddressBytes();
            // Covers 0/8, 10/8 and 127/8. The checks below add 169.254/16, 172.16/12 (second byte
            // 16 to 31) and 192.168/16.
            if (parts[0] is 0 or 10 or 127)
                return true;
            if (parts[0] == 169 && parts[1] == 254)
                return true;
            if (parts[0] == 172 && parts[1] is >= 16 and <= 31)
                return true;
            return parts[0] == 192 && parts[1] == 168;
        }
        if (System.Net.IPAddress.IPv6Loopback.Equals(ip))
            return true;
        var bytes = ip.GetAddressBytes();
        if (bytes.Length < 2)
            return false;
        // fe80::/10 链路本地，fc00::/7 ULA，站点本地 fec0 已弃用不算。
        if (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80)
            return true;
        // Masking the low bit accepts both fc and fd as the first byte, which is the whole
        // fc00::/7 range.
        return (bytes[0] & 0xfe) == 0xfc;
    }

    /// <summary>
    /// Only NUL, CR and LF count as breaks. Other control characters are not checked here.
    /// </summary>
    private static bool HasBreak(string value)
    {
        foreach (var c in value)
            if (c is '\0' or '\r' or '\n')
                return true;
        return false;
    }
}
