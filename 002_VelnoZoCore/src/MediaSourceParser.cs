using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VelnoZo.Core;

/// <summary>
/// Either Ok with an Item, or failed with an optional Error; the two factories below are the only
/// places that set these combinations.
/// </summary>
public sealed class ParseResult
{
    public bool Ok { get; init; }

    public string? Error { get; init; }

    public MediaItem? Item { get; init; }

    /// <summary>
    /// Blank input passes null here, so callers can tell an empty paste from a real failure that
    /// carries a message.
    /// </summary>
    public static ParseResult Fail(string? error) => new ParseResult { Ok = false, Error = error };

    public static ParseResult Success(MediaItem item) => new ParseResult { Ok = true, Item = item };
}

public static class MediaSourceParser
{
    /// <summary>
    /// Only used for http(s) URLs: a path ending in one of these, and not in .m3u8, gets
    /// AllowsStreamRecord set.
    /// </summary>
    private static readonly HashSet<string> RecordableExtensions = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".flv", ".webm", ".ts", ".m4v"
    };

    /// <summary>
    /// Group 1 is a 40-char hex or 32-char base32 hash. The lookahead requires the hash to end at
    /// '&amp;' or the end of the text, so a 41-char hex value does not match as 40.
    /// </summary>
    private static readonly Regex BtihRegex = new Regex(
        @"(?:^|[?&])xt=urn:btih:([a-f0-9]{40}|[a-z2-7]{32})(?=&|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>BitTorrent v2 (multihash sha256): urn:btmh:1220&lt;64 hex&gt;.</summary>
    private static readonly Regex BtmhRegex = new Regex(
        @"(?:^|[?&])xt=urn:btmh:(1220[a-f0-9]{64})(?=&|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures everything up to the next '&amp;'; when several dn parameters are present, only the
    /// first is used.
    /// </summary>
    private static readonly Regex DisplayNameRegex = new Regex(
        @"(?:^|[?&])dn=([^&]*)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Limit applies to the trimmed text, and is checked again at every nesting level.
    /// </summary>
    public const int MaxLength = 8192;

    public static ParseResult Parse(string text)
    {
        // Public entry point; the recursion depth always starts at zero here.
        return Parse(text, depth: 0);
    }

    /// <summary>BTIH only (40-char hex or 32-char base32). BTMH v2-only links return false.</summary>
    public static bool TryInfoHash(string source, out string hash)
    {
        hash = "";
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        // Only the btih form is tried, so a magnet carrying only urn:btmh leaves hash empty and
        // returns false.
        Match match = BtihRegex.Match(source.Trim());
        if (!match.Success)
        {
            return false;
        }

        // Lowercased so base32 and hex hashes compare the same way whatever case the input used.
        hash = match.Groups[1].Value.ToLowerInvariant();
        return hash.Length > 0;
    }

    /// <summary>Strip credentials from URLs and query secrets from magnets (history, logs).</summary>
    public static string Redact(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return "";
        }

        string work = source.Trim();
        // Magnets shrink to just their hash, so dn, trackers and every other parameter are
        // dropped; for example magnet:?dn=x&xt=urn:btih:ABC… becomes magnet:?xt=urn:btih:abc….
        if (TryMagnetXt(work, out string xt))
        {
            return "magnet:?xt=" + xt;
        }

        // Text that does not parse as an absolute URI comes back unchanged, including its original
        // surrounding whitespace.
        if (!Uri.TryCreate(work, UriKind.Absolute, out Uri? uri))
        {
            return source;
        }

        if (uri.Scheme.Equals("smb", StringComparison.OrdinalIgnoreCase))
        {
            // The Port <= 0 check covers schemes without a known default port, where Uri can
            // report -1, so no ":-1" is appended.
            string hostPort = uri.IsDefaultPort || uri.Port <= 0
                ? ""
                : ":" + uri.Port.ToString();
            // The result is rebuilt from host and path only, so user info, query and fragment are
            // all left out.
            return "smb://" + uri.Host + hostPort + uri.AbsolutePath;
        }

        if (uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("ftps", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("sftp", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("ftpplay", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("sftpplay", StringComparison.OrdinalIgnoreCase))
        {
            string hostPort = uri.IsDefaultPort || uri.Port <= 0
                ? ""
                : ":" + uri.Port.ToString();
            return uri.Scheme + "://" + uri.Host + hostPort + uri.AbsolutePath;
        }

        // Any other scheme, such as file or a custom one, is returned as given without stripping.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        // For http(s) the query is removed as well, which also drops any tokens carried in it.
        string portPart = uri.IsDefaultPort ? "" : ":" + uri.Port.ToString();
        return uri.Scheme + "://" + uri.Host + portPart + uri.AbsolutePath;
    }

    private static ParseResult Parse(string text, int depth)
    {
        string work = (text ?? "").Trim();
        if (work.Length == 0)
        {
            return ParseResult.Fail(null);
        }

        if (work.Length > MaxLength)
        {
            return ParseResult.Fail("这个链接太长");
        }

        // Each unwrap adds one to depth, so depths 0 through 3 are parsed and a fourth nested
        // wrapper fails here.
        if (depth > 3)
        {
            return ParseResult.Fail("这个链接不能播放");
        }

        if (StartsWithScheme(work, "ed2k:"))
        {
            return ParseResult.Fail("电驴链接不能播放。");
        }

        // A well-formed play link is rebuilt through ToPlayUri instead of being stored as typed.
        if (FtpLocation.TryParsePlayUri(work, out FtpPlayRef playRef))
        {
            string playUri = FtpLocation.ToPlayUri(playRef.Protocol, playRef.Id, playRef.Path);
            return ParseResult.Success(new MediaItem
            {
                Kind = PlaybackSourceKind.RemoteFile,
                Source = playUri,
                DisplayName = FtpLocation.FileName(playRef.Path),
                AllowsStreamRecord = false,
            });
        }

        // Reaching this point means the text looks like a play link but could not be parsed as
        // one.
        if (FtpLocation.IsPlayUri(work))
        {
            return ParseResult.Fail("这个地址不正确。");
        }

        // Raw transfer URLs are refused outright instead of being stored, which keeps addresses
        // that may hold credentials out of history.
        if (FtpLocation.IsRawTransferUrl(work))
        {
            return ParseResult.Fail("FTP 和 SFTP 请从「FTP/SFTP」添加。不要把带密码的地址贴进来。");
        }

        // An unwrap that produces an empty inner link still returns true, so it gets a failure
        // message instead of falling through to the later checks.
        if (TryUnwrapBitComet(work, out string cometInner))
        {
            if (cometInner.Length == 0)
            {
                return ParseResult.Fail("这个链接不能播放");
            }

            if (StartsWithScheme(cometInner, "ftp:"))
            {
                return ParseResult.Fail("FTP 链接不能播放。");
            }

            return Parse(cometInner, depth + 1);
        }

        // Thunder, flashget and qqdl payloads are parsed again, so a wrapped magnet or http link
        // ends up in the same branches as a pasted one.
        if (TryUnwrapShareLink(work, out string inner))
        {
            if (inner.Length == 0)
            {
                return ParseResult.Fail("这个链接不能播放");
            }

            return Parse(inner, depth + 1);
        }

        // Checked before the magnet and URL branches, so an existing file wins even if its name
        // looks like a link.
        if (File.Exists(work))
        {
            return ParseResult.Success(Local(Path.GetFullPath(work)));
        }

        // A second attempt on a normalized rooted path. Path errors are swallowed so the text can
        // still try the magnet and URL branches.
        if (Path.IsPathRooted(work))
        {
            try
            {
                string full = Path.GetFullPath(work);
                if (File.Exists(full))
                {
                    return ParseResult.Success(Local(full));
                }
            }
            catch (Exception exception) when (exception is ArgumentException
                                              || exception is NotSupportedException
                                              || exception is PathTooLongException)
            {
            }
        }

        // A magnet without a recognizable btih or btmh xt does not match here and ends in the
        // generic failure below.
        if (TryMagnetXt(work, out string xt))
        {
            return ParseResult.Success(new MediaItem
            {
                Kind = PlaybackSourceKind.Magnet,
                Source = work,
                DisplayName = MagnetDisplayName(work, xt),
                AllowsStreamRecord = false,
            });
        }

        // Only absolute http or https URIs reach this branch; other parsable schemes fall through
        // to the generic failure.
        if (Uri.TryCreate(work, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            string path = uri.AbsolutePath;
            // Both checks use AbsolutePath, so a query does not affect them; for example
            // /v/a.mp4?t=1 has extension .mp4 and is recordable HttpUrl, while /live/index.m3u8
            // becomes HlsUrl and is not recordable.
            bool isM3u8 = path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
            string extension = Path.GetExtension(path);
            bool recordable = !isM3u8 && RecordableExtensions.Contains(extension);
            return ParseResult.Success(new MediaItem
            {
                Kind = isM3u8 ? PlaybackSourceKind.HlsUrl : PlaybackSourceKind.HttpUrl,
                Source = work,
                DisplayName = UrlDisplayName(uri),
                AllowsStreamRecord = recordable,
            });
        }

        return ParseResult.Fail("这个链接不能播放。可以打开本地视频，或粘贴视频链接、磁力链接。");
    }

    private static bool TryUnwrapBitComet(string value, out string inner)
    {
        inner = "";
        if (StartsWithScheme(value, "bc://bt2/"))
        {
            return FinishBitComet("bt", value.Substring("bc://bt2/".Length), out inner);
        }

        if (StartsWithScheme(value, "bc://http2/"))
        {
            return FinishBitComet("http", value.Substring("bc://http2/".Length), out inner);
        }

        if (StartsWithScheme(value, "bc://ftp2/"))
        {
            return FinishBitComet("ftp", value.Substring("bc://ftp2/".Length), out inner);
        }

        if (StartsWithScheme(value, "bc://bt/"))
        {
            return FinishBitCometEncoded("bt", value.Substring("bc://bt/".Length), out inner);
        }

        if (StartsWithScheme(value, "bc://http/"))
        {
            return FinishBitCometEncoded("http", value.Substring("bc://http/".Length), out inner);
        }

        if (StartsWithScheme(value, "bc://ftp/"))
        {
            return FinishBitCometEncoded("ftp", value.Substring("bc://ftp/".Length), out inner);
        }

        return false;
    }

    private static bool FinishBitCometEncoded(string kind, string payload, out string inner)
    {
        inner = "";
        string decoded = DecodeBitCometPayload(payload);
        if (decoded.Length == 0)
        {
            return true;
        }

        // A leading "AA" and trailing "ZZ" pair is removed when both are present and the text is
        // at least four characters long.
        if (decoded.StartsWith("AA", StringComparison.Ordinal)
            && decoded.EndsWith("ZZ", StringComparison.Ordinal)
            && decoded.Length >= 4)
        {
            decoded = decoded.Substring(2, decoded.Length - 4).Trim();
        }

        if (StartsWithScheme(decoded, "magnet:?")
            || StartsWithScheme(decoded, "http://")
            || StartsWithScheme(decoded, "https://")
            || StartsWithScheme(decoded, "ftp://"))
        {
            inner = decoded;
            return true;
        }

        return FinishBitComet(kind, decoded.TrimStart('/'), out inner);
    }

    private static bool FinishBitComet(string kind, string body, out string inner)
    {
        // The bt kind builds a magnet; http and ftp read the url or mirror query value. Either way
        // an empty inner means failure.
        inner = kind == "bt" ? BitCometMagnet(body) : BitCometRemoteUrl(body);
        return true;
    }

    /// <summary>
    /// The body is expected as name/…/length/hash?query. For example My/Movie.mkv/1048576/&lt;40
    /// hex&gt;?infohash_v2=… gives name "My/Movie.mkv", xl=1048576 and both xt parameters.
    /// </summary>
    private static string BitCometMagnet(string body)
    {
        int question = body.IndexOf('?');
        string metaPart = question >= 0 ? body.Substring(0, question) : body;
        string queryPart = question >= 0 ? body.Substring(question + 1) : "";
        // Empty segments are dropped, so repeated slashes do not shift the positions of the length
        // and hash.
        string[] segments = metaPart.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
        {
            return "";
        }

        string hash = Unescape(segments[segments.Length - 1]);
        string length = Unescape(segments[segments.Length - 2]);
        // All segments before the last two are joined back with '/', so a name containing slashes
        // survives.
        string name = Unescape(string.Join("/", segments, 0, segments.Length - 2));
        string v2 = QueryValue(queryPart, "infohash_v2");
        bool hasHash = IsBtih(hash);
        bool hasV2 = TryNormalizeBtmh(v2, out string multihash);
        // At least one valid v1 or v2 hash is required. Because some xt is always written first,
        // every later parameter can safely begin with '&'.
        if (!hasHash && !hasV2)
        {
            return "";
        }

        StringBuilder builder = new StringBuilder();
        builder.Append("magnet:?");
        if (hasHash)
        {
            builder.Append("xt=urn:btih:");
            builder.Append(hash.ToLowerInvariant());
        }

        if (hasV2)
        {
            if (hasHash)
            {
                builder.Append('&');
            }

            builder.Append("xt=urn:btmh:");
            builder.Append(multihash);
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            builder.Append("&dn=");
            builder.Append(Uri.EscapeDataString(name));
        }

        // NumberStyles.None accepts digits only, so a signed, spaced or zero length leaves xl out.
        if (long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out long exactLength) && exactLength > 0)
        {
            builder.Append("&xl=");
            builder.Append(exactLength.ToString(CultureInfo.InvariantCulture));
        }

        // The torrent URL becomes xs only when it is http or https; other values are ignored.
        string torrent = QueryValue(queryPart, "torrent");
        if (StartsWithScheme(torrent, "http://") || StartsWithScheme(torrent, "https://"))
        {
            builder.Append("&xs=");
            builder.Append(Uri.EscapeDataString(torrent));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A body with no '?' yields an empty string. Otherwise url is used, with mirror as the
    /// fallback when url is missing or empty.
    /// </summary>
    private static string BitCometRemoteUrl(string body)
    {
        int question = body.IndexOf('?');
        if (question < 0)
        {
            return "";
        }

        string queryPart = body.Substring(question + 1);
        string value = QueryValue(queryPart, "url");
        if (value.Length == 0)
        {
            value = QueryValue(queryPart, "mirror");
        }

        return value;
    }

    /// <summary>Decode a bc:// Base64 payload, tolerating a trailing slash.</summary>
    private static string DecodeBitCometPayload(string payload)
    {
        string trimmed = payload.Trim();
        if (TryDecodeBase64(trimmed, out string decoded))
        {
            return decoded;
        }

        // The slash-stripped retry only runs when a trailing slash was actually present, which
        // avoids decoding the same text twice.
        string withoutTrailingSlash = trimmed.TrimEnd('/');
        if (withoutTrailingSlash.Length != trimmed.Length
            && TryDecodeBase64(withoutTrailingSlash, out decoded))
        {
            return decoded;
        }

        return "";
    }

    private static bool TryDecodeBase64(string payload, out string text)
    {
        text = "";
        if (!TryFromBase64(payload, out byte[] bytes))
        {
            // The URL-safe alphabet is tried only if swapping '-' and '_' changed the text;
            // otherwise the retry would decode the same string again.
            string urlSafe = payload.Replace('-', '+').Replace('_', '/');
            if (urlSafe == payload || !TryFromBase64(urlSafe, out bytes))
            {
                return false;
            }
        }

        // Bytes are read as UTF-8, and invalid sequences become replacement characters instead of
        // causing a failure.
        text = Encoding.UTF8.GetString(bytes).Trim();
        return true;
    }

    private static bool TryFromBase64(string payload, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (payload.Length == 0)
        {
            return false;
        }

        try
        {
            // Missing padding is added first. A length with remainder 1 still cannot be valid
            // Base64 and lands in the catch.
            bytes = Convert.FromBase64String(PadBase64(payload));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first parameter whose name matches case-insensitively. A bare key with no '=' or
    /// a missing key both give "".
    /// </summary>
    private static string QueryValue(string query, string key)
    {
        string[] parts = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            int equals = part.IndexOf('=');
            string name = equals >= 0 ? part.Substring(0, equals) : part;
            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return equals < 0 ? "" : Unescape(part.Substring(equals + 1));
        }

        return "";
    }

    /// <summary>
    /// Percent-decodes and trims; if decoding throws, the raw text is trimmed and returned instead.
    /// </summary>
    private static string Unescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value).Trim();
        }
        catch (UriFormatException)
        {
            return value.Trim();
        }
    }

    /// <summary>
    /// A 40-char value must be all hex; a 32-char value must use only letters and the digits 2 to 7
    /// in any case. Any other length is rejected.
    /// </summary>
    private static bool IsBtih(string hash)
    {
        if (hash.Length == 40)
        {
            return IsHex(hash);
        }

        if (hash.Length != 32)
        {
            return false;
        }

        foreach (char raw in hash)
        {
            char value = char.ToLowerInvariant(raw);
            bool base32 = (value >= 'a' && value <= 'z') || (value >= '2' && value <= '7');
            if (!base32)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Accept "1220" + 64 hex, or 64 hex (add 1220). Output always prefixed.</summary>
    private static bool TryNormalizeBtmh(string value, out string multihash)
    {
        // An optional urn:btmh: prefix is removed first. A 68-char value must begin with 1220; a
        // bare 64-char hex value has 1220 added, so both give the same lowercase 68-char result.
        multihash = "";
        string work = value.Trim();
        if (work.StartsWith("urn:btmh:", StringComparison.OrdinalIgnoreCase))
        {
            work = work.Substring("urn:btmh:".Length);
        }

        if (work.Length == 68
            && work.StartsWith("1220", StringComparison.OrdinalIgnoreCase)
            && IsHex(work))
        {
            multihash = "1220" + work.Substring(4).ToLowerInvariant();
            return true;
        }

        if (work.Length == 64 && IsHex(work))
        {
            multihash = "1220" + work.ToLowerInvariant();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empty text is not hex, so callers cannot accept a zero-length hash.
    /// </summary>
    private static bool IsHex(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        foreach (char c in value)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true for any of the three schemes, even when the payload cannot be used, so Parse
    /// reports a failure instead of trying other forms.
    /// </summary>
    private static bool TryUnwrapShareLink(string value, out string inner)
    {
        inner = "";
        string payload;
        if (StartsWithScheme(value, "thunder://"))
        {
            payload = value.Substring("thunder://".Length);
        }
        else if (StartsWithScheme(value, "flashget://"))
        {
            payload = value.Substring("flashget://".Length);
        }
        else if (StartsWithScheme(value, "qqdl://"))
        {
            payload = value.Substring("qqdl://".Length);
        }
        else
        {
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(PadBase64(payload.Trim()));
        }
        catch (FormatException)
        {
            return true; // not valid share payload; treat as junk / unsupported
        }

        string text = Encoding.UTF8.GetString(bytes).Trim();
        // The thunder payload loses an "AA"…"ZZ" pair, and the flashget payload loses [FLASHGET]
        // tags matched case-insensitively; qqdl text is used as decoded.
        if (StartsWithScheme(value, "thunder://")
            && text.StartsWith("AA", StringComparison.Ordinal)
            && text.EndsWith("ZZ", StringComparison.Ordinal)
            && text.Length >= 4)
        {
            text = text.Substring(2, text.Length - 4);
        }
        else if (StartsWithScheme(value, "flashget://")
                 && text.StartsWith("[FLASHGET]", StringComparison.OrdinalIgnoreCase)
                 && text.EndsWith("[/FLASHGET]", StringComparison.OrdinalIgnoreCase)
                 && text.Length >= "[FLASHGET]".Length + "[/FLASHGET]".Length)
        {
            text = text.Substring("[FLASHGET]".Length,
                text.Length - "[FLASHGET]".Length - "[/FLASHGET]".Length);
        }

        inner = text.Trim();
        return true;
    }

    /// <summary>
    /// Adds '=' up to the next multiple of four; for example a length of 6 has remainder 2, so "=="
    /// is appended.
    /// </summary>
    private static string PadBase64(string value)
    {
        int remainder = value.Length % 4;
        if (remainder == 0)
        {
            return value;
        }

        return value + new string('=', 4 - remainder);
    }

    /// <summary>
    /// Requires the text to start with magnet:?. btih is preferred over btmh when both are present,
    /// and the hash is lowercased in the returned xt.
    /// </summary>
    private static bool TryMagnetXt(string value, out string xt)
    {
        xt = "";
        if (!StartsWithScheme(value, "magnet:?"))
        {
            return false;
        }

        Match match = BtihRegex.Match(value);
        if (match.Success)
        {
            xt = "urn:btih:" + match.Groups[1].Value.ToLowerInvariant();
            return true;
        }

        Match v2Match = BtmhRegex.Match(value);
        if (v2Match.Success)
        {
            xt = "urn:btmh:" + v2Match.Groups[1].Value.ToLowerInvariant();
            return true;
        }

        return false;
    }

    private static string MagnetDisplayName(string magnet, string xt)
    {
        Match match = DisplayNameRegex.Match(magnet);
        if (match.Success)
        {
            // '+' becomes a space before percent-decoding, and the name is cut to 120 characters.
            // A dn that is blank after decoding falls back to the hash label.
            string raw = match.Groups[1].Value.Replace('+', ' ');
            string name = Uri.UnescapeDataString(raw).Trim();
            if (name.Length > 120)
            {
                name = name.Substring(0, 120);
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        // Prefer BTIH hash for the fallback label, else the last segment of btmh.
        int colon = xt.LastIndexOf(':');
        // For example xt urn:btih:abcdef0123… gives the label "磁力 abcdef"; for btmh the six
        // characters begin with 1220.
        string hashPrefix = colon >= 0 ? xt.Substring(colon + 1) : xt;
        if (hashPrefix.Length > 6)
        {
            hashPrefix = hashPrefix.Substring(0, 6);
        }

        return "磁力 " + hashPrefix;
    }

    private static bool StartsWithScheme(string value, string scheme)
    {
        return value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The caller must pass an already full path; the display name is just its file-name part.
    /// </summary>
    private static MediaItem Local(string fullPath)
    {
        return new MediaItem
        {
            Kind = PlaybackSourceKind.LocalFile,
            Source = fullPath,
            DisplayName = Path.GetFileName(fullPath),
            AllowsStreamRecord = false,
        };
    }

    /// <summary>
    /// Uses the last non-empty path segment, percent-decoded. A path of /videos/ gives "videos",
    /// and an empty path falls back to the host name.
    /// </summary>
    private static string UrlDisplayName(Uri uri)
    {
        string path = uri.AbsolutePath.TrimEnd('/');
        int slash = path.LastIndexOf('/');
        string segment = slash >= 0 ? path.Substring(slash + 1) : path;
        string name = Uri.UnescapeDataString(segment);
        return string.IsNullOrWhiteSpace(name) ? uri.Host : name;
    }
}
