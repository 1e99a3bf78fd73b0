/*
 * Validates and normalizes what a user types to reach an FTP, FTPS or SFTP server, and turns it
 * into FtpEndpoint and credential values. TryParseUrl splits a full URL, then feeds the protocol,
 * raw host, port and path back through TryEndpoint, so a typed URL and a filled-in form pass the
 * same checks. Remote paths are kept in one canonical form, either "/" or slash-joined segments,
 * which TryChild, TryParent and the URL builders rely on. The same class also builds and parses
 * play URIs keyed by a site id, filters directory listings, handles host-key fingerprints and
 * strips user info from text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelnoZo.Core;

/// <summary>
/// The constructor is internal, so code outside this assembly obtains an endpoint only through the
/// validation in FtpLocation.
/// </summary>
public sealed class FtpEndpoint
{
    internal FtpEndpoint(FtpProtocol protocol, string host, int port, string startPath,
        bool ftps)
    {
        Protocol = protocol;
        Host = host;
        Port = port;
        StartPath = startPath;
        Ftps = ftps;
    }

    public FtpProtocol Protocol { get; }
    public string Host { get; }
    public int Port { get; }
    public string StartPath { get; }
    public bool Ftps { get; }

    public string TlsMode
    {
        get
        {
            if (!Ftps)
            {
                return "none";
            }
            return Port == FtpLocation.FtpsImplicitPort ? "implicit" : "explicit";
        }
    }

    public override string ToString()
    {
        var name = Protocol.ToString().ToLowerInvariant();
        var port = Port.ToString(CultureInfo.InvariantCulture);
        return name + "://" + Host + ":" + port + StartPath;
    }
}

public sealed class FtpPlayRef
{
    internal FtpPlayRef(FtpProtocol protocol, string id, string path)
    {
        Protocol = protocol;
        Id = id;
        Path = path;
    }

    public FtpProtocol Protocol { get; }
    public string Id { get; }
    public string Path { get; }
}

public sealed class FtpEntry
{
    public string Name { get; init; } = "";
    public bool IsDirectory { get; init; }
}

public readonly struct FtpRaw
{
    public FtpRaw(string name, bool directory)
    {
        Name = name ?? "";
        Directory = directory;
    }

    public string Name { get; }
    public bool Directory { get; }
}

public sealed class FtpParsedInput
{
    public required FtpEndpoint Endpoint { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    /// <summary>
    /// Prints only the endpoint, which keeps Username and Password out of any text made from this
    /// object.
    /// </summary>
    public override string ToString()
    {
        return Endpoint.ToString();
    }
}

public sealed class FtpSecret
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    /// <summary>
    /// Returns either an empty string or the fixed word user, so neither the username nor the
    /// password appears in string output.
    /// </summary>
    public override string ToString()
    {
        return Username.Length == 0 ? "" : "user";
    }
}

public static class FtpLocation
{
    public const int FtpPort = 21;
    public const int FtpsImplicitPort = 990;
    public const int SftpPort = 22;
    public const int MaxListedEntries = 2000;

    private static readonly HashSet<string> VideoExtensions = new(System.StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mkv", ".avi", ".mov", ".flv", ".webm", ".ts", ".m4v" };

    /// <summary>
    /// Compares the extension, including its dot, ignoring case. movie.MKV passes, while a name
    /// with no extension fails.
    /// </summary>
    public static bool IsVideoFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }
        var extension = Path.GetExtension(fileName);
        return VideoExtensions.Contains(extension);
    }

    public static bool IsPlayUri(string text)
    {
        var value = (text ?? "").Trim();
        return value.StartsWith("ftpplay://", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("sftpplay://", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRawTransferUrl(string text)
    {
        var value = (text ?? "").Trim();
        return value.StartsWith("ftp://", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("ftps://", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("sftp://", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks only the prefix of the trimmed text, with no parsing. It is true for play URIs and
    /// for raw ftp, ftps or sftp URLs.
    /// </summary>
    public static bool StaysOnThisComputer(string text)
    {
        return IsPlayUri(text) || IsRawTransferUrl(text);
    }

    /// <summary>
    /// Matches a scheme followed by user info that ends in @, where the user info contains no
    /// slash, whitespace or @. The scheme is captured so the replacement can keep it.
    /// </summary>
    private static readonly Regex UserInfoPattern = new(
        "(?i)\\b(ftp|ftps|sftp)://[^/\\s@]+@",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string RedactText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        return UserInfoPattern.Replace(text, "$1://");
    }

    /// <summary>
    /// Checks run in the order protocol, host, port, path, and error holds the message from the
    /// first one that fails. The protocol must be ftp or sftp. FTPS is expressed only through the
    /// ftps flag, which is dropped for SFTP.
    /// </summary>
    public static bool TryEndpoint(string protocol, string host, string portText,
        string startPath, bool ftps, [NotNullWhen(true)] out FtpEndpoint? endpoint, out string error)
    {
        endpoint = null;
        if (!TryProtocol(protocol, out var kind, out error))
        {
            return false;
        }
        if (kind == FtpProtocol.Sftp)
        {
            ftps = false;
        }
        if (!TryHost(host, out var normalHost, out error))
        {
            return false;
        }
        if (!TryPort(portText, kind, out var port, out error))
        {
            return false;
        }
        if (!TryRemotePath(startPath, out var path, out error))
        {
            return false;
        }
        endpoint = new FtpEndpoint(kind, normalHost, port, path, ftps && kind == FtpProtocol.Ftp);
        return true;
    }

    public static bool TryParseUrl(string text, [NotNullWhen(true)] out FtpParsedInput? parsed,
        out string error)
    {
        parsed = null;
        error = "";
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            error = "请填写主机。";
            return false;
        }
        if (value.Length > 4096)
        {
            error = "这个地址太长。";
            return false;
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            error = "这个地址不正确。";
            return false;
        }

        FtpProtocol kind;
        var ftps = false;
        if (uri.Scheme.Equals("ftp", System.StringComparison.OrdinalIgnoreCase))
        {
            kind = FtpProtocol.Ftp;
        }
        else if (uri.Scheme.Equals("ftps", System.StringComparison.OrdinalIgnoreCase))
        {
            kind = FtpProtocol.Ftp;
            ftps = true;
        }
        else if (uri.Scheme.Equals("sftp", System.StringComparison.OrdinalIgnoreCase))
        {
            kind = FtpProtocol.Sftp;
        }
        else
        {
            error = "请填写 FTP 或 SFTP 地址。";
            return false;
        }
        if (uri.HostNameType == UriHostNameType.IPv6 || uri.Host.Contains(':'))
        {
            error = "这一版不连接 IPv6。请填写主机名或 IPv4。";
            return false;
        }
        var port = uri.Port;
        if (uri.IsDefaultPort || port <= 0)
        {
            port = kind == FtpProtocol.Sftp ? SftpPort : (ftps ? FtpsImplicitPort : FtpPort);
        }
        if (!TryUserInfo(uri.UserInfo, kind, out var user, out var pass, out error))
        {
            return false;
        }
        // Decoding lets TryRemotePath check the real segment names. AppendEscapedPath escapes them
        // again whenever a URL is rebuilt.
        var rawPath = Unescape(uri.AbsolutePath);
        if (!TryRemotePath(rawPath, out var path, out error))
        {
            return false;
        }
        // The host comes from the typed text rather than uri.Host, so TryHost judges what the user
        // entered, not the form Uri produced.
        var hostPart = RawHost(value, uri);
        // ProtocolName maps an ftps scheme back to ftp, and the ftps flag carries the TLS choice
        // instead. The port is passed as text because TryEndpoint takes form-style input.
        if (!TryEndpoint(ProtocolName(kind), hostPart,
            port.ToString(CultureInfo.InvariantCulture), path, ftps,
            out var endpoint, out error))
        {
            return false;
        }
        parsed = new FtpParsedInput { Endpoint = endpoint, Username = user, Password = pass };
        return true;
    }

    /// <summary>
    /// The username is trimmed but the password is kept as typed, so leading or trailing spaces in
    /// a password survive. Only SFTP requires a username; FTP accepts an empty one. Both values are
    /// limited to 256 characters and may contain no control characters.
    /// </summary>
    public static bool TrySecret(FtpProtocol protocol, string username, string password,
        out string user, out string pass, out string error)
    {
        user = (username ?? "").Trim();
        pass = password ?? "";
        error = "";
        if (protocol == FtpProtocol.Sftp && user.Length == 0)
        {
            error = "请填写用户名。";
            return false;
        }
        if (user.Length > 256 || pass.Length > 256)
        {
            error = "用户名或密码太长。";
            return false;
        }
        if (HasBreak(user) || HasBreak(pass))
        {
            error = "用户名或密码里不能有换行。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Produces the canonical form: one leading slash, single slashes between segments and no
    /// trailing slash. For example, " movies\2024//clips " becomes /movies/2024/clips. A segment of
    /// . or .. fails the whole path rather than being resolved.
    /// </summary>
    public static bool TryRemotePath(string text, out string path, out string error)
    {
        path = "";
        error = "";
        var value = (text ?? "").Trim().Replace('\\', '/');
        if (value.Length == 0 || value == "/")
        {
            path = "/";
            return true;
        }
        // The 1024-character limit applies to the trimmed input, before empty segments are
        // removed.
        if (value.Length > 1024)
        {
            error = "路径太长。";
            return false;
        }
        var parts = new List<string>();
        foreach (var raw in value.Split('/'))
        {
            if (raw.Length == 0)
            {
                continue;
            }
            if (!TrySegment(raw, out var segment, out error))
            {
                return false;
            }
            parts.Add(segment);
        }
        path = parts.Count == 0 ? "/" : "/" + string.Join('/', parts);
        return true;
    }

    /// <summary>
    /// Joins a validated parent with one validated name, then normalizes again so the
    /// 1024-character limit also covers the result. For example, /movies plus a b gives /movies/a
    /// b.
    /// </summary>
    public static bool TryChild(string current, string name, out string next, out string error)
    {
        next = "";
        if (!TryRemotePath(current, out var parent, out error))
        {
            return false;
        }
        if (!TrySegment(name, out var segment, out error))
        {
            return false;
        }
        var value = parent == "/" ? "/" + segment : parent + "/" + segment;
        return TryRemotePath(value, out next, out error);
    }

    /// <summary>
    /// Returns false at the root. Otherwise it cuts at the last slash: /a/b gives /a, and /a has
    /// its slash at index 0 and so gives /.
    /// </summary>
    public static bool TryParent(string current, out string parent)
    {
        parent = "";
        if (!TryRemotePath(current, out var path, out _))
        {
            return false;
        }
        if (path == "/")
        {
            return false;
        }
        var index = path.LastIndexOf('/');
        parent = index <= 0 ? "/" : path.Substring(0, index);
        return true;
    }

    public static string ToPlayUri(FtpProtocol protocol, string id, string remotePath)
    {
        var builder = new StringBuilder();
        builder.Append(protocol == FtpProtocol.Sftp ? "sftpplay" : "ftpplay");
        builder.Append("://");
        builder.Append(id);
        AppendEscapedPath(builder, remotePath);
        return builder.ToString();
    }

    /// <summary>
    /// On any false return, play is a placeholder with Ftp, an empty id and the root path, never
    /// null. URIs that carry user info or a query are refused.
    /// </summary>
    public static bool TryParsePlayUri(string text, out FtpPlayRef play)
    {
        play = new FtpPlayRef(FtpProtocol.Ftp, "", "/");
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        FtpProtocol protocol;
        if (uri.Scheme.Equals("ftpplay", System.StringComparison.OrdinalIgnoreCase))
        {
            protocol = FtpProtocol.Ftp;
        }
        else if (uri.Scheme.Equals("sftpplay", System.StringComparison.OrdinalIgnoreCase))
        {
            protocol = FtpProtocol.Sftp;
        }
        else
        {
            return false;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
        {
            return false;
        }
        if (!FtpIds.IsValid(uri.Host))
        {
            return false;
        }
        if (!TryRemotePath(Unescape(uri.AbsolutePath), out var path, out _))
        {
            return false;
        }
        play = new FtpPlayRef(protocol, uri.Host, path);
        return true;
    }

    /// <summary>
    /// EscapeDataString encodes each credential, so a colon, @ or slash inside one cannot split the
    /// URL at the wrong place. The password is included only when a username is given. Host and
    /// port are appended as passed, without checks, and RedactText removes the user info part when
    /// such a URL appears in text.
    /// </summary>
    public static string BuildEphemeralFtpUrl(string host, int port, string username,
        string password, string remotePath)
    {
        var builder = new StringBuilder();
        builder.Append("ftp://");
        if (!string.IsNullOrEmpty(username))
        {
            builder.Append(Uri.EscapeDataString(username));
            builder.Append(':');
            builder.Append(Uri.EscapeDataString(password ?? ""));
            builder.Append('@');
        }
        builder.Append(host);
        builder.Append(':');
        builder.Append(port.ToString(CultureInfo.InvariantCulture));
        AppendEscapedPath(builder, remotePath);
        return builder.ToString();
    }

    public static string FileName(string playUriOrPath)
    {
        var path = playUriOrPath ?? "";
        if (TryParsePlayUri(path, out var play))
        {
            path = play.Path;
        }
        var index = path.LastIndexOf('/');
        var name = index >= 0 ? path.Substring(index + 1) : path;
        return name.Length == 0 ? "影片" : name;
    }

    /// <summary>
    /// Keeps only directories and video files, dropping empty, . and .. names and any name with
    /// slashes or control characters. Directories sort first, then names are ordered ignoring case.
    /// Truncation happens after sorting, so with 2500 kept entries the first 2000 in that order
    /// remain and truncated is true.
    /// </summary>
    public static IReadOnlyList<FtpEntry> Visible(IEnumerable<FtpRaw> raw,
        out bool truncated)
    {
        truncated = false;
        var list = new List<FtpEntry>();
        if (raw == null)
        {
            return list;
        }
        foreach (var item in raw)
        {
            var name = (item.Name ?? "").Trim();
            if (name.Length == 0 || name is "." or "..")
            {
                continue;
            }
            if (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || HasBreak(name))
            {
                continue;
            }
            if (!item.Directory && !IsVideoFile(name))
            {
                continue;
            }
            list.Add(new FtpEntry { Name = name, IsDirectory = item.Directory });
        }
        list.Sort((left, right) =>
        {
            // Comparing right to left makes true sort before false, which puts directories ahead
            // of files.
            var dir = right.IsDirectory.CompareTo(left.IsDirectory);
            if (dir != 0)
            {
                return dir;
            }
            return string.Compare(left.Name, right.Name, System.StringComparison.OrdinalIgnoreCase);
        });
        if (list.Count > MaxListedEntries)
        {
            truncated = true;
            list.RemoveRange(MaxListedEntries, list.Count - MaxListedEntries);
        }
        return list;
    }

    /// <summary>
    /// Returns the SHA-256 of the raw host key as 64 lowercase hex characters. A null or empty key
    /// gives an empty string, which IsFingerprint rejects.
    /// </summary>
    public static string FingerprintOf(byte[] hostKey)
    {
        if (hostKey == null || hostKey.Length == 0)
        {
            return "";
        }
        return Convert.ToHexString(SHA256.HashData(hostKey)).ToLowerInvariant();
    }

    public static bool IsFingerprint(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length != 64)
        {
            return false;
        }
        foreach (var c in text)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Both sides must pass IsFingerprint, so two empty strings compare unequal. Case is ignored by
    /// lowercasing, and FixedTimeEquals takes the same time wherever the bytes differ.
    /// </summary>
    public static bool FingerprintEquals(string expected, string actual)
    {
        if (!IsFingerprint(expected) || !IsFingerprint(actual))
        {
            return false;
        }
        var left = Encoding.ASCII.GetBytes(expected.ToLowerInvariant());
        var right = Encoding.ASCII.GetBytes(actual.ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(left, right);
    }

    /// <summary>
    /// The output is SHA256 followed by 16 space-separated groups of four lowercase hex digits.
    /// Anything IsFingerprint rejects gives an empty string.
    /// </summary>
    public static string FormatFingerprint(string hex)
    {
        if (!IsFingerprint(hex))
        {
            return "";
        }
        var lower = hex.ToLowerInvariant();
        var builder = new StringBuilder("SHA256");
        for (var index = 0; index < lower.Length; index += 4)
        {
            builder.Append(' ');
            builder.Append(lower, index, 4);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Tabs and line breaks become spaces before trimming. The fallback is used only when nothing
    /// is left, and the result, fallback included, is cut to 120 characters.
    /// </summary>
    public static string CleanDisplayName(string text, string fallback)
    {
        var value = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        if (value.Length == 0)
        {
            value = fallback;
        }
        if (value.Length > 120)
        {
            value = value.Substring(0, 120);
        }
        return value;
    }

    public static string ProtocolName(FtpProtocol protocol)
    {
        return protocol == FtpProtocol.Sftp ? "sftp" : "ftp";
    }

    /// <summary>
    /// An invalid path is written as the root instead of failing, so ToPlayUri and
    /// BuildEphemeralFtpUrl always return a URL.
    /// </summary>
    private static void AppendEscapedPath(StringBuilder builder, string remotePath)
    {
        if (!TryRemotePath(remotePath, out var path, out _))
        {
            path = "/";
        }
        if (path == "/")
        {
            builder.Append('/');
            return;
        }
        foreach (var part in path.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            builder.Append('/');
            builder.Append(Uri.EscapeDataString(part));
        }
    }

    /// <summary>
    /// Only ftp and sftp are accepted, ignoring case and surrounding spaces; ftps is not a protocol
    /// name here.
    /// </summary>
    private static bool TryProtocol(string protocol, out FtpProtocol kind, out string error)
    {
        kind = FtpProtocol.Ftp;
        error = "";
        var value = (protocol ?? "").Trim();
        if (value.Equals("ftp", System.StringComparison.OrdinalIgnoreCase))
        {
            kind = FtpProtocol.Ftp;
            return true;
        }
        if (value.Equals("sftp", System.StringComparison.OrdinalIgnoreCase))
        {
            kind = FtpProtocol.Sftp;
            return true;
        }
        error = "请选择 FTP 或 SFTP。";
        return false;
    }

    /// <summary>
    /// Empty text gives 22 for SFTP and 21 otherwise, without looking at the ftps flag.
    /// NumberStyles.None refuses signs and separators, so +21 fails, as does any value outside 1 to
    /// 65535. A FtpSiteRecord with Port 0 arrives here as 0 and fails.
    /// </summary>
    private static bool TryPort(string portText, FtpProtocol protocol, out int port,
        out string error)
    {
        port = 0;
        error = "";
        var value = (portText ?? "").Trim();
        if (value.Length == 0)
        {
            port = protocol == FtpProtocol.Sftp ? SftpPort : FtpPort;
            return true;
        }
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
            || port < 1 || port > 65535)
        {
            error = "端口不正确。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Splits at the first colon, so a decoded password may itself contain colons. Both parts then
    /// pass through TrySecret under the same rules as form input.
    /// </summary>
    private static bool TryUserInfo(string userInfo, FtpProtocol protocol, out string username,
        out string password, out string error)
    {
        username = "";
        password = "";
        error = "";
        if (userInfo.Length == 0)
        {
            // 地址里没写用户：用户名由输入框给，和地址合起来以后再查。
            return true;
        }
        var text = Unescape(userInfo);
        var colon = text.IndexOf(':');
        if (colon < 0)
        {
            username = text;
        }
        else
        {
            username = text.Substring(0, colon);
            password = text.Substring(colon + 1);
        }
        return TrySecret(protocol, username, password, out username, out password, out error);
    }

    private static string RawHost(string original, Uri uri)
    {
        var text = original.Trim();
        var scheme = text.IndexOf("://", System.StringComparison.Ordinal);
        var rest = scheme >= 0 ? text.Substring(scheme + 3) : text;
        var slash = rest.IndexOf('/');
        if (slash >= 0)
        {
            rest = rest.Substring(0, slash);
        }
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            rest = rest.Substring(at + 1);
        }
        if (!rest.StartsWith('['))
        {
            var colon = rest.LastIndexOf(':');
            if (colon > 0)
            {
                rest = rest.Substring(0, colon);
            }
        }
        rest = rest.Trim();
        return rest.Length == 0 ? uri.Host : rest;
    }

    /// <summary>
    /// Malformed escapes leave the text undecoded instead of throwing.
    /// </summary>
    private static string Unescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }

    /// <summary>
    /// Trailing dots are removed first, so example.com. and example.com end up the same. Brackets
    /// and colons are refused, which covers IPv6 and a port typed into the host field. Four
    /// all-digit labels are treated as IPv4; anything else, including 1.2.3, must pass the hostname
    /// label rules.
    /// </summary>
    private static bool TryHost(string host, out string normal, out string error)
    {
        normal = "";
        error = "";
        var value = (host ?? "").Trim().TrimEnd('.');
        if (value.Length == 0)
        {
            error = "请填写主机。";
            return false;
        }
        if (value.Contains('[') || value.Contains(']'))
        {
            error = "这一版不连接 IPv6。请填写主机名或 IPv4。";
            return false;
        }
        if (value.IndexOf(':') >= 0)
        {
            error = "端口请单独填写。";
            return false;
        }
        if (value.Length > 253)
        {
            error = "主机名不正确。";
            return false;
        }
        var parts = value.Split('.');
        if (IsIpv4(parts))
        {
            if (!TryIpv4(parts, out normal))
            {
                error = "IP 地址不正确。";
                return false;
            }
            return true;
        }
        foreach (var label in parts)
        {
            if (!IsHostLabel(label))
            {
                error = "主机名不正确。";
                return false;
            }
        }
        normal = value;
        return true;
    }

    private static bool IsIpv4(string[] labels)
    {
        if (labels.Length != 4)
        {
            return false;
        }
        foreach (var label in labels)
        {
            if (label.Length == 0)
            {
                return false;
            }
            foreach (var c in label)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
        }
        return true;
    }

    private static bool TryIpv4(string[] labels, out string normal)
    {
        normal = "";
        var values = new byte[4];
        for (var index = 0; index < 4; index++)
        {
            if (!byte.TryParse(labels[index], out values[index]))
            {
                return false;
            }
        }
        normal = values[0] + "." + values[1] + "." + values[2] + "." + values[3];
        return true;
    }

    /// <summary>
    /// A label may contain letters, digits, hyphens and underscores, must be 1 to 63 characters
    /// long, and must not start or end with a hyphen.
    /// </summary>
    private static bool IsHostLabel(string label)
    {
        if (label.Length == 0 || label.Length > 63)
        {
            return false;
        }
        if (label[0] == '-' || label[^1] == '-')
        {
            return false;
        }
        foreach (var c in label)
        {
            var ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '_';
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The trimmed name is what gets checked and returned, so its length is counted after trimming
    /// and must be 1 to 255.
    /// </summary>
    private static bool TrySegment(string name, out string segment, out string error)
    {
        segment = (name ?? "").Trim();
        error = "";
        if (segment.Length == 0 || segment.Length > 255 || segment is "." or "..")
        {
            error = "文件夹不正确。";
            return false;
        }
        if (segment.IndexOfAny(new[] { '\\', '/' }) >= 0 || HasBreak(segment))
        {
            error = "文件夹不正确。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// char.IsControl already covers NUL, CR and LF, so any control character counts as a break.
    /// </summary>
    private static bool HasBreak(string value)
    {
        foreach (var c in value)
        {
            if (c == '\0' || c == '\r' || c == '\n' || char.IsControl(c))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// A site id must be exactly 32 lowercase hex digits; uppercase is refused.
/// </summary>
public static class FtpIds
{
    public static bool IsValid(string id)
    {
        if (id == null || id.Length != 32)
        {
            return false;
        }
        foreach (var c in id)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The N format of a Guid is 32 lowercase hex digits with no hyphens, so every new id passes
    /// IsValid.
    /// </summary>
    public static string New()
    {
        return System.Guid.NewGuid().ToString("N");
    }
}

public sealed class FtpSiteRecord
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Protocol { get; set; } = "ftp";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string StartPath { get; set; } = "/";
    public bool Ftps { get; set; }
    public string HostFingerprint { get; set; } = "";

    /// <summary>
    /// Sends the stored values through the same validation as form input, so a record is rechecked
    /// each time an endpoint is built from it.
    /// </summary>
    public bool TryEndpoint([NotNullWhen(true)] out FtpEndpoint? endpoint, out string error)
    {
        return FtpLocation.TryEndpoint(
            Protocol,
            Host,
            Port.ToString(CultureInfo.InvariantCulture),
            StartPath,
            Ftps,
            out endpoint,
            out error);
    }
}
