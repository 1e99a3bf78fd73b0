/*
 * Turns what a user types or pastes (a full URL, a UNC path, a bare host/share, or separate
 * protocol, host and port boxes) into a HomeShareDraft for SMB, WebDAV, FTP, FTPS or SFTP. It also
 * turns saved records back into box values and address strings. TryParseFields first lets
 * TryReadPasted reinterpret a pasted address, then TryBuildAddress composes one address string
 * that TryParse routes by scheme to TrySmb, TryWebDav or TryFtp. Each of those moves a trailing
 * video file name into PlayFileName, lets typed credentials win over embedded ones, and ends in
 * FinishSecret, which checks the pair with the protocol's rules and copies the draft. The class
 * keeps no state; its constants are the user-facing texts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace VelnoZo.Core;

// One pasted address can describe WebDAV (including NAS 网页盘), FTP(S), or Windows SMB. The
// wording stays user-facing; the protocol is chosen from the text or from the selected tab.
public static class HomeShareLocation
{
    /// <summary>
    /// Several of these texts (NeedHost, NeedShare, UnknownAddress, LocalPath) are also returned as
    /// error strings by the parsing methods below, so editing one changes both a label and an
    /// error.
    /// </summary>
    public const string MenuOpen = "打开远程连接...";
    public const string WindowTitle = "打开远程连接";
    public const string AddTitle = "打开远程连接";
    public const string EditTitle = "修改远程连接";
    public const string Intro = "把家里或网上的片子加进来。在外面看，请用网页盘或 FTP，填上公网地址或动态域名，以及转发后的端口。";
    public const string HostHint = "主机、域名或 IP，也可以带路径";
    public const string NameHint = "可选，例如 客厅的片子";
    public const string EmptyList = "点添加，填上主机和端口就能连。也可以把完整地址贴进去。";
    public const string NeedShare = "请把共享名一起填上，例如 \\\\nas\\影片。如果是网页盘或 FTP，请先选对连接方式。";
    public const string UnknownAddress = "请填写主机或地址，例如你的动态域名，或 \\\\nas\\影片。";
    public const string LocalPath = "这是本机文件夹。请用「打开文件夹」。";
    public const string NeedHost = "请填写主机，例如 nas 或你的动态域名。";
    public const string ProtocolCaption = "连接方式";
    public const string HostCaption = "主机或路径";
    public const string PortCaption = "端口";
    public const string ProtocolSmb = "SMB";
    public const string ProtocolWebDav = "WebDAV";
    public const string ProtocolFtp = "FTP";
    public const string ProtocolSftp = "SFTP";
    public const string SmbHint = "共享文件夹适合家里的网络或 VPN。从互联网打开请改用网页盘或 FTP。";
    public const string WebDavHint = "在外面看请勾选 SSL，并用转发后的端口。明文 http 只适合同一局域网。密码不会上传。";
    public const string FtpHint = "明文 FTP 没有加密，只适合家里的网络。外面访问请勾选 SSL，并填上转发后的端口。密码不会上传。";
    public const string FtpsHint = "FTPS 会加密。请填上转发后的端口。密码不会上传。";
    public const string SftpHint = "SFTP 会加密。第一次连接要确认设备。请填上转发后的端口。密码不会上传。";

    /// <summary>
    /// Maps four protocols onto three draft kinds: FTP, SFTP and any other value all become
    /// HomeShareKind.Ftp, since TryFtp handles the ftp, ftps and sftp schemes together.
    /// </summary>
    public static HomeShareKind KindOf(HomeShareProtocol protocol)
    {
        return protocol switch
        {
            HomeShareProtocol.WebDav => HomeShareKind.WebDav,
            HomeShareProtocol.Smb => HomeShareKind.Smb,
            _ => HomeShareKind.Ftp,
        };
    }

    /// <summary>
    /// Any value not listed, Smb included, gets the SMB label.
    /// </summary>
    public static string ProtocolLabel(HomeShareProtocol protocol)
    {
        return protocol switch
        {
            HomeShareProtocol.WebDav => ProtocolWebDav,
            HomeShareProtocol.Ftp => ProtocolFtp,
            HomeShareProtocol.Sftp => ProtocolSftp,
            _ => ProtocolSmb,
        };
    }

    // Full sentence for one protocol. The dialog usually shows one short hint that
    // swaps as the user switches tabs.
    public static string HintFor(HomeShareProtocol protocol, bool ssl)
    {
        // The ssl flag only matters for FTP. WebDAV shows one hint either way, and SFTP is always
        // described as encrypted.
        return protocol switch
        {
            HomeShareProtocol.WebDav => WebDavHint,
            HomeShareProtocol.Ftp => ssl ? FtpsHint : FtpHint,
            HomeShareProtocol.Sftp => SftpHint,
            _ => SmbHint,
        };
    }

    /// <summary>
    /// TryBuildAddress uses this when neither the port box nor the host text gives a port.
    /// Describe(FtpSiteRecord) uses it when the record's port is not positive.
    /// </summary>
    public static int DefaultPort(HomeShareProtocol protocol, bool ssl)
    {
        return protocol switch
        {
            HomeShareProtocol.WebDav => ssl ? 443 : 80,
            HomeShareProtocol.Ftp => FtpLocation.FtpPort,
            HomeShareProtocol.Sftp => FtpLocation.SftpPort,
            _ => 445,
        };
    }

    // Accepts a full address, a UNC path, or a bare host/share.
    public static bool TryParse(string? address, string username, string password,
        [NotNullWhen(true)] out HomeShareDraft? draft, out string error)
    {
        draft = null;
        error = "";
        // A null address counts as empty and gets NeedHost.
        string text = (address ?? "").Trim();
        if (text.Length == 0)
        {
            error = NeedHost;
            return false;
        }
        // The length cap is applied before any scheme detection or Uri parsing runs.
        if (text.Length > 4096)
        {
            error = "这个地址太长。";
            return false;
        }
        // A drive path such as C:\Movies, or any file: URL, is refused before credentials are
        // looked at.
        if (LooksLikeLocalPath(text))
        {
            error = LocalPath;
            return false;
        }
        // Typed credentials are first run through SmbLocation.TrySecret whatever the protocol.
        // FinishSecret later checks the merged pair again, using FTP's own rules for FTP drafts.
        if (!SmbLocation.TrySecret(username, password, out string user, out string pass, out error))
            return false;

        // Turns "//nas/Movies" into "\\nas\Movies" so the UNC test below catches it. Text with a
        // scheme is left as it is.
        text = NormalizeSlashes(text);
        if (HasWebDavScheme(text))
            text = RewriteWebDavScheme(text);

        if (HasFtpScheme(text))
            return TryFtp(text, user, pass, out draft, out error);
        if (HasHttpScheme(text))
            return TryWebDav(text, user, pass, out draft, out error);
        if (HasSmbScheme(text) || SmbLocation.IsUnc(text))
            return TrySmb(text, user, pass, out draft, out error);
        if (LooksLikeBareShare(text))
            return TrySmb("\\\\" + text.Replace('/', '\\').TrimStart('\\'), user, pass, out draft, out error);

        error = HasScheme(text) ? UnknownAddress : NeedShare;
        return false;
    }

    // Three boxes for the add form: protocol, host with optional path, and port. A full address
    // pasted into the host box overrides the chosen protocol and SSL setting.
    public static bool TryParseFields(
        HomeShareProtocol protocol,
        string? hostPath, string? portText,
        string username, string password, bool ssl,
        [NotNullWhen(true)] out HomeShareDraft? draft,
        out string error)
    {
        draft = null;
        // A null host box counts as empty.
        string hp = (hostPath ?? "").Trim();
        if (hp.Length == 0)
        {
            error = NeedHost;
            return false;
        }
        // When the host box holds a full address (a scheme or UNC), that address's protocol,
        // host/path and SSL replace the chosen values. Its port, user and password only fill boxes
        // left empty. The password uses IsNullOrEmpty, so a whitespace-only password counts as
        // typed.
        if (TryReadPasted(hp, out HomeShareFields? found, out string? readError))
        {
            protocol = found.Protocol;
            hp = found.HostPath;
            if (string.IsNullOrWhiteSpace(portText))
                portText = found.Port;
            if (string.IsNullOrWhiteSpace(username))
                username = found.Username;
            if (string.IsNullOrEmpty(password))
                password = found.Password;
            ssl = found.Ssl;
        }
        else if (LooksLikeAddress(hp))
        {
            // Address-like text that TryReadPasted rejected reports that method's error, or
            // UnknownAddress when it set none. Text that is not address-like falls through and is
            // built with the selected protocol.
            error = readError is { Length: > 0 } ? readError : UnknownAddress;
            return false;
        }

        if (!TryBuildAddress(protocol, hp, portText, ssl, out string address, out error))
            return false;
        return TryParse(address, username, password, out draft, out error);
    }

    // Reading a pasted address back into the protocol chips, host box, and port box.
    // Returns false when the text is empty or not recognisably an address.
    public static bool TryReadPasted(
        string? text,
        [NotNullWhen(true)] out HomeShareFields? fields,
        out string error)
    {
        fields = null;
        error = "";
        string pasted = (text ?? "").Trim();
        pasted = NormalizeSlashes(pasted);
        // A bare "nas" or "nas/share" returns false with an empty error, so TryParseFields treats
        // it as a plain host for the selected protocol.
        if (pasted.Length == 0 || !LooksLikeAddress(pasted))
            return false;

        if (HasWebDavScheme(pasted))
            pasted = RewriteWebDavScheme(pasted);

        if (HasFtpScheme(pasted))
        {
            if (!FtpLocation.TryParseUrl(pasted, out FtpParsedInput ftp, out error))
                return false;
            FtpEndpoint ep = ftp.Endpoint;
            // A root start path leaves only the host. A host "nas" with start path "/media/films/"
            // gives HostPath "nas/media/films".
            string rest = ep.StartPath == "/" ? "" : ep.StartPath.Trim('/');
            fields = new HomeShareFields
            {
                Protocol = ep.Protocol == FtpProtocol.Sftp ? HomeShareProtocol.Sftp : HomeShareProtocol.Ftp,
                HostPath = JoinHostPath(ep.Host, rest, '/'),
                Port = ep.Port.ToString(CultureInfo.InvariantCulture),
                Username = ftp.Username,
                Password = ftp.Password,
                Ssl = ep.Ftps,
            };
            return true;
        }

        if (HasHttpScheme(pasted))
        {
            // Credentials in the userinfo are split out first, so the Uri below is built from the
            // cleaned URL.
            if (!TrySplitHttp(pasted, out string cleaned, out string user, out string pass, out error))
                return false;
            if (!Uri.TryCreate(cleaned, UriKind.Absolute, out Uri? uri))
            {
                error = "这个地址不正确。";
                return false;
            }
            bool https = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
            // Falls back to 443 or 80 only when Uri reports no port.
            int port = uri.Port > 0 ? uri.Port : (https ? 443 : 80);
            // The path is unescaped, so the host box shows readable names. TryBuildAddress
            // rebuilds the URL from them later.
            string rest = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');
            fields = new HomeShareFields
            {
                Protocol = HomeShareProtocol.WebDav,
                HostPath = JoinHostPath(DisplayHost(uri), rest, '/'),
                Port = port.ToString(CultureInfo.InvariantCulture),
                Username = user,
                Password = pass,
                Ssl = https,
            };
            return true;
        }

        if (HasSmbScheme(pasted) || SmbLocation.IsUnc(pasted))
        {
            if (!SmbLocation.TryParse(pasted, out SmbParsedInput parsed, out error))
            {
                // Only these two exact messages from SmbLocation.TryParse are swapped for
                // NeedShare, which also tells the user to pick WebDAV or FTP. Any other message
                // passes through unchanged.
                if (error is "请写成 \\\\电脑\\共享。" or "请写上共享名。")
                    error = NeedShare;
                return false;
            }
            fields = new HomeShareFields
            {
                Protocol = HomeShareProtocol.Smb,
                HostPath = FormatSmbHostPath(parsed.Target),
                Port = 445.ToString(CultureInfo.InvariantCulture),
                Username = parsed.Username,
                Password = parsed.Password,
            };
            return true;
        }

        error = UnknownAddress;
        return false;
    }

    public static HomeShareFields Describe(SmbShareRecord record)
    {
        // Builds host\share\folder straight from the raw record fields without validating them.
        // Credentials are never copied into the form.
        string hostPath = record.Host ?? "";
        if (!string.IsNullOrWhiteSpace(record.Share))
            hostPath = JoinHostPath(hostPath, record.Share, '\\');
        if (!string.IsNullOrWhiteSpace(record.Folder))
            hostPath = JoinHostPath(hostPath, record.Folder.Replace('/', '\\'), '\\');
        return new HomeShareFields { Protocol = HomeShareProtocol.Smb, HostPath = hostPath, Port = 445.ToString(CultureInfo.InvariantCulture) };
    }

    public static HomeShareFields Describe(WebDavLocationRecord record)
    {
        // Goes through the canonical URL and TryReadPasted, then copies everything except Username
        // and Password, so stored credentials do not reach the form boxes.
        string address = Format(record);
        if (TryReadPasted(address, out HomeShareFields? fields, out _))
            return new HomeShareFields
            {
                Protocol = fields.Protocol,
                HostPath = fields.HostPath,
                Port = fields.Port,
                Ssl = fields.Ssl,
            };
        // Reached when Format gave "" or an address TryReadPasted rejects. The form then opens on
        // WebDAV with SSL and port 443.
        return new HomeShareFields { Protocol = HomeShareProtocol.WebDav, HostPath = address, Port = "443", Ssl = true };
    }

    public static HomeShareFields Describe(FtpSiteRecord record)
    {
        // Any protocol string other than "sftp" (case-insensitive), null included, is treated as
        // FTP.
        bool sftp = (record.Protocol ?? "").Equals("sftp", StringComparison.OrdinalIgnoreCase);
        string rest = record.StartPath == "/" ? "" : (record.StartPath ?? "").Trim('/');
        return new HomeShareFields
        {
            Protocol = sftp ? HomeShareProtocol.Sftp : HomeShareProtocol.Ftp,
            HostPath = JoinHostPath(record.Host ?? "", rest, '/'),
            Port = (record.Port > 0 ? record.Port : DefaultPort(sftp ? HomeShareProtocol.Sftp : HomeShareProtocol.Ftp, record.Ftps))
                .ToString(CultureInfo.InvariantCulture),
            Ssl = record.Ftps,
        };
    }

    public static string Format(SmbShareRecord record)
    {
        // A record that cannot produce a valid target formats as "". Label then shows "" when
        // there is no DisplayName either.
        if (!record.TryTarget(out SmbTarget target, out _))
            return "";
        return target.ToUnc();
    }

    public static string Format(WebDavLocationRecord record)
        => record.TryCanonical(out string url, out _) ? url : "";

    public static string Format(FtpSiteRecord record)
    {
        if (!record.TryEndpoint(out FtpEndpoint endpoint, out _))
            return "";
        return FormatFtp(endpoint);
    }

    public static string FormatFtp(FtpEndpoint endpoint)
        => FormatFtp(endpoint.Protocol, endpoint.Host, endpoint.Port, endpoint.StartPath, endpoint.Ftps);

    public static string FormatFtp(FtpProtocol protocol, string host, int port, string? startPath, bool ftps)
    {
        var sb = new StringBuilder();
        if (protocol == FtpProtocol.Sftp)
            sb.Append("sftp://");
        else if (ftps)
            sb.Append("ftps://");
        else
            sb.Append("ftp://");
        sb.Append(host);
        int standard = protocol == FtpProtocol.Sftp ? FtpLocation.SftpPort : ftps ? FtpLocation.FtpsImplicitPort : FtpLocation.FtpPort;
        if (port != standard)
        {
            sb.Append(':');
            sb.Append(port.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrEmpty(startPath) && startPath != "/")
            sb.Append(startPath);
        return sb.ToString();
    }

    // Display name for a row in the list.
    public static string Label(SmbShareRecord record)
        => string.IsNullOrWhiteSpace(record.DisplayName) ? Format(record) : record.DisplayName!;

    public static string Label(WebDavLocationRecord record)
        => string.IsNullOrWhiteSpace(record.DisplayName) ? Format(record) : record.DisplayName!;

    public static string Label(FtpSiteRecord record)
        => string.IsNullOrWhiteSpace(record.DisplayName) ? Format(record) : record.DisplayName!;

    private static bool TryBuildAddress(HomeShareProtocol protocol, string hostPath, string? portText, bool ssl,
        out string address, out string error)
    {
        address = "";
        if (!TrySplitHostPath(hostPath, protocol == HomeShareProtocol.Smb, out string host, out string embedded,
                out string path, out error))
            return false;

        // Port precedence: the port box, then a ":port" inside the host box, then DefaultPort.
        // Example: an empty box with FTP host "nas:2121/films" uses "2121".
        string port = (portText ?? "").Trim();
        if (port.Length == 0)
            port = embedded;
        if (port.Length == 0)
            port = DefaultPort(protocol, ssl).ToString(CultureInfo.InvariantCulture);
        // NumberStyles.None rejects signs and group separators, so "+21" or "2,121" fail. Zero and
        // values above 65535 fail the range test.
        if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int portNumber)
            || portNumber is < 1 or > 65535)
        {
            error = "端口不正确。";
            return false;
        }

        switch (protocol)
        {
            case HomeShareProtocol.Smb:
                // SMB accepts only port 445, whether it was typed, embedded or the default.
                if (portNumber != 445)
                {
                    error = "Windows 只连接 445 端口的共享文件夹。从互联网打开请改用网页盘或 FTP。";
                    return false;
                }
                // Path separators become backslashes. With no path the address is just "\\host",
                // which TryParse still sends to TrySmb.
                address = "\\\\" + host + (path.Length == 0 ? "" : "\\" + path.Replace('/', '\\'));
                return true;
            case HomeShareProtocol.WebDav:
            {
                var sb = new StringBuilder();
                sb.Append(ssl ? "https://" : "http://");
                sb.Append(host);
                int standard = ssl ? 443 : 80;
                if (portNumber != standard)
                {
                    sb.Append(':');
                    sb.Append(portNumber.ToString(CultureInfo.InvariantCulture));
                }
                if (path.Length > 0)
                {
                    sb.Append('/');
                    sb.Append(path.Replace('\\', '/').Trim('/'));
                }
                address = sb.ToString();
                return true;
            }
            default:
            {
                bool sftp = protocol == HomeShareProtocol.Sftp;
                // The ssl flag is ignored for SFTP. Only plain FTP becomes ftps when SSL is set.
                bool tls = !sftp && ssl;
                var sb = new StringBuilder();
                if (sftp)
                    sb.Append("sftp://");
                else if (tls)
                    sb.Append("ftps://");
                else
                    sb.Append("ftp://");
                sb.Append(host);
                // Same port rule as FormatFtp, so both builders write the same FTP addresses.
                int standard = sftp ? FtpLocation.SftpPort : tls ? FtpLocation.FtpsImplicitPort : FtpLocation.FtpPort;
                if (portNumber != standard)
                {
                    sb.Append(':');
                    sb.Append(portNumber.ToString(CultureInfo.InvariantCulture));
                }
                if (path.Length > 0)
                {
                    sb.Append('/');
                    sb.Append(path.Replace('\\', '/').Trim('/'));
                }
                address = sb.ToString();
                return true;
            }
        }
    }

    // Primary box only: "host" or "host/part/of/path". Embedded :port wins over nothing.
    private static bool TrySplitHostPath(string value, bool smb, out string host, out string port, out string path,
        out string error)
    {
        host = "";
        port = "";
        path = "";
        error = "";

        // Leading slashes and backslashes are stripped, so "\\nas\share" typed on the SMB tab
        // splits as host "nas", share path "share".
        string h = (value ?? "").Trim().TrimStart('\\', '/');
        if (h.Length == 0)
        {
            error = NeedHost;
            return false;
        }
        if (LooksLikeLocalPath(h))
        {
            error = LocalPath;
            return false;
        }

        // For SMB either slash ends the host. For the other protocols only '/' does, so a
        // backslash stays in the host part.
        int slash = smb ? h.IndexOfAny(['\\', '/']) : h.IndexOf('/');
        string hostPart = slash < 0 ? h : h[..slash];
        string pathPart = slash < 0 ? "" : h[(slash + 1)..];
        // The path is trimmed of its separators at both ends, using backslashes for SMB and
        // forward slashes for the others.
        pathPart = smb ? pathPart.Replace('/', '\\').Trim('\\') : pathPart.Replace('\\', '/').Trim('/');

        // Any bracket in the host part is refused, before the colon split below could cut an IPv6
        // literal apart.
        if (hostPart.Contains('[') || hostPart.Contains(']'))
        {
            error = "这一版不连接 IPv6。请填写主机名或 IPv4。";
            return false;
        }

        // "host:445". The text after the last colon is taken as the port.
        int colon = hostPart.LastIndexOf(':');
        if (colon >= 0)
        {
            // "nas:8080" gives host "nas" and port "8080". "nas:" fails as an empty port. "nas:0"
            // and "nas:70000" fail the range check.
            port = hostPart[(colon + 1)..].Trim();
            hostPart = hostPart[..colon].Trim();
            if (port.Length == 0 || !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p)
                || p is < 1 or > 65535)
            {
                error = "端口不正确。";
                return false;
            }
            // Re-formatting drops leading zeros, so "0021" is passed on as "21".
            port = p.ToString(CultureInfo.InvariantCulture);
        }

        // Text like ":21" leaves an empty host and gets NeedHost.
        if (hostPart.Length == 0)
        {
            error = NeedHost;
            return false;
        }
        host = hostPart;
        path = pathPart;
        return true;
    }

    private static bool TrySmb(string value, string typedUser, string typedPass,
        [NotNullWhen(true)] out HomeShareDraft? draft, out string error)
    {
        draft = null;
        if (!SmbLocation.TryParse(value, out SmbParsedInput p, out error))
        {
            // Same exact-text swap to NeedShare as in TryReadPasted.
            if (error is "请写成 \\\\电脑\\共享。" or "请写上共享名。")
                error = NeedShare;
            return false;
        }

        SmbTarget target = p.Target;
        string playName = "";
        // If RelativePath ends in a name that SmbLocation.IsVideoFile accepts, the target is
        // recreated for the part before the last '/', and that name becomes PlayFileName.
        if (IsVideoSegment(target.RelativePath, out string folder, out string leaf))
        {
            if (!SmbLocation.TryCreate(target.Host, target.Share, folder, out SmbTarget simplified, out error))
                return false;
            target = simplified;
            playName = leaf;
        }
        draft = new HomeShareDraft
        {
            Kind = HomeShareKind.Smb,
            Smb = target,
            Username = Prefer(typedUser, p.Username),
            Password = PreferSecret(typedPass, p.Password),
            Address = target.ToUnc(),
            PlayFileName = playName,
        };
        // Returns a fresh draft holding the checked credentials, not the one built here.
        return FinishSecret(draft, out draft, out error);
    }

    private static bool TryWebDav(string value, string typedUser, string typedPass,
        [NotNullWhen(true)] out HomeShareDraft? draft, out string error)
    {
        draft = null;
        // Credentials are removed from the URL before canonicalisation, so they never appear in
        // Address or WebDavUrl.
        if (!TrySplitHttp(value, out string cleaned, out string fromUrlUser, out string fromUrlPass, out error))
            return false;
        if (!WebDavLocation.TryCanonical(cleaned, "", out string canonical, out error))
            return false;

        string playName = "";
        // For a link to a video file, the saved URL becomes its folder and the file name is kept
        // for playback.
        if (TryStripVideoUrl(canonical, out string parent, out playName))
            canonical = parent;

        draft = new HomeShareDraft
        {
            Kind = HomeShareKind.WebDav,
            WebDavUrl = canonical,
            Username = Prefer(typedUser, fromUrlUser),
            Password = PreferSecret(typedPass, fromUrlPass),
            Address = canonical,
            PlayFileName = playName,
        };
        return FinishSecret(draft, out draft, out error);
    }

    private static bool TryFtp(string value, string typedUser, string typedPass,
        [NotNullWhen(true)] out HomeShareDraft? draft, out string error)
    {
        draft = null;
        if (!FtpLocation.TryParseUrl(value, out FtpParsedInput parsed, out error))
            return false;

        FtpEndpoint ep = parsed.Endpoint;
        string playName = "";
        // When the start path's last segment is a video file, the endpoint is rebuilt on the
        // parent folder and that name goes into PlayFileName.
        if (FtpLocation.IsVideoFile(FtpLocation.FileName(ep.StartPath)))
        {
            playName = FtpLocation.FileName(ep.StartPath);
            string folder = ep.StartPath;
            if (FtpLocation.TryParent(folder, out string parent))
                folder = parent;
            // A root parent is passed as "". The port goes back in as text because TryEndpoint
            // takes it that way.
            if (!FtpLocation.TryEndpoint(FtpLocation.ProtocolName(ep.Protocol), ep.Host, ep.Port.ToString(CultureInfo.InvariantCulture),
                    folder == "/" ? "" : folder, ep.Ftps, out FtpEndpoint simplified, out error))
                return false;
            ep = simplified;
        }

        draft = new HomeShareDraft
        {
            Kind = HomeShareKind.Ftp,
            Ftp = ep,
            Username = Prefer(typedUser, parsed.Username),
            Password = PreferSecret(typedPass, parsed.Password),
            Address = FormatFtp(ep),
            PlayFileName = playName,
        };
        return FinishSecret(draft, out draft, out error);
    }

    private static bool FinishSecret(HomeShareDraft draft, [NotNullWhen(true)] out HomeShareDraft? result, out string error)
    {
        result = null;
        // FTP drafts are checked by FtpLocation.TrySecret, which receives the protocol. Every
        // other draft is checked by SmbLocation.TrySecret. The input draft is left unchanged.
        if (draft.Kind == HomeShareKind.Ftp && draft.Ftp is not null)
        {
            if (!FtpLocation.TrySecret(draft.Ftp.Protocol, draft.Username, draft.Password, out string user,
                    out string pass, out error))
                return false;
            result = CloneSecret(draft, user, pass);
            return true;
        }
        if (!SmbLocation.TrySecret(draft.Username, draft.Password, out string smbUser, out string smbPass, out error))
            return false;
        result = CloneSecret(draft, smbUser, smbPass);
        return true;
    }

    /// <summary>
    /// Copies every field and swaps in only the checked user and password.
    /// </summary>
    private static HomeShareDraft CloneSecret(HomeShareDraft draft, string user, string pass)
        => new()
        {
            Kind = draft.Kind,
            Smb = draft.Smb,
            WebDavUrl = draft.WebDavUrl,
            Ftp = draft.Ftp,
            Username = user,
            Password = pass,
            Address = draft.Address,
            PlayFileName = draft.PlayFileName,
        };

    // Keep credentials embedded in the URL out of the cleaned address.
    private static bool TrySplitHttp(string value, out string cleaned, out string username, out string password, out string error)
    {
        cleaned = value;
        username = "";
        password = "";
        error = "";
        // Only absolute http or https URLs are accepted here.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
        {
            error = "请填写 http 或 https 地址。";
            return false;
        }
        // Without userinfo the original text is returned unchanged as cleaned.
        if (string.IsNullOrEmpty(uri.UserInfo))
            return true;
        if (!TryUserInfo(uri.UserInfo, out username, out password, out error))
            return false;
        // The URL is rebuilt from scheme, host, path and port only, so the user:password part is
        // gone. Query and fragment are not carried over.
        cleaned = uri.Scheme + "://" + uri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.StrongPort, UriFormat.UriEscaped);
        // When the path is only the root, a trailing slash is removed.
        if (cleaned.EndsWith('/') && uri.AbsolutePath == "/")
            cleaned = cleaned.TrimEnd('/');
        return true;
    }

    private static bool TryUserInfo(string userInfo, out string username, out string password, out string error)
    {
        username = "";
        password = "";
        error = "";
        string text;
        try
        {
            // Unescaping first means "%40" in a user name becomes "@" and "%3A" in a password
            // becomes ":".
            text = Uri.UnescapeDataString(userInfo);
        }
        catch (UriFormatException)
        {
            error = "这个地址不正确。";
            return false;
        }
        // The split is at the first colon, so a password may contain colons. "user" alone gives an
        // empty password, and ":pw" fails with an empty user name.
        int colon = text.IndexOf(':');
        if (colon < 0)
            username = text;
        else
        {
            username = text[..colon];
            password = text[(colon + 1)..];
        }
        if (username.Length == 0)
        {
            error = "地址里的用户名是空的。";
            return false;
        }
        // The pair from the URL gets the same secret check as typed credentials.
        return SmbLocation.TrySecret(username, password, out username, out password, out error);
    }

    // Saving "…/Movie/Trailer.mkv" from a file link stores "…/Movie" and plays Trailer.mkv.
    private static bool TryStripVideoUrl(string canonical, out string parent, out string fileName)
    {
        parent = canonical;
        fileName = "";
        if (!Uri.TryCreate(canonical, UriKind.Absolute, out Uri? uri))
            return false;
        // The path is unescaped so IsVideoSegment sees real file names.
        string relative = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');
        if (!IsVideoSegment(relative, out string pathBeforeFile, out fileName))
            return false;
        // Scheme, host and any port. The folder path is then canonicalised against it.
        string authority = uri.GetLeftPart(UriPartial.Authority);
        if (!WebDavLocation.TryCanonical(authority, pathBeforeFile, out string next, out _))
            return false;
        parent = next;
        return true;
    }

    // True when relative points at a video file: everything before it is the folder to use.
    private static bool IsVideoSegment(string? relative, out string folder, out string fileName)
    {
        folder = "";
        fileName = "";
        if (string.IsNullOrEmpty(relative))
            return false;
        // Example: "Movies/Trip/clip.mkv" gives folder "Movies/Trip" and file "clip.mkv".
        // "clip.mkv" alone gives folder "". SMB and WebDAV share SmbLocation.IsVideoFile for this
        // test.
        string t = relative.Trim('/');
        int slash = t.LastIndexOf('/');
        fileName = slash < 0 ? t : t[(slash + 1)..];
        if (!SmbLocation.IsVideoFile(fileName))
        {
            fileName = "";
            return false;
        }
        folder = slash < 0 ? "" : t[..slash];
        return true;
    }

    private static string NormalizeSlashes(string value)
    {
        // UNC text and text with a scheme come back untouched. A single leading "/" is also left
        // alone.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || HasScheme(value))
            return value;
        if (value.StartsWith("//", StringComparison.Ordinal))
            return @"\\" + value.TrimStart('/').Replace('/', '\\');
        return value;
    }

    // "nas/影片" without a scheme means the folder part is the share name. A one-segment "nas"
    // or a local path is not a share.
    private static bool LooksLikeBareShare(string value)
    {
        if (HasScheme(value) || SmbLocation.IsUnc(value) || LooksLikeLocalPath(value))
            return false;
        int slash = value.IndexOfAny(['\\', '/']);
        // The slash must be neither first nor last: "nas/Movies" passes, while "nas/" and "/nas"
        // do not.
        return slash > 0 && slash < value.Length - 1;
    }

    private static bool LooksLikeLocalPath(string value)
    {
        // A file: URL, or a drive letter followed by a colon and a slash. "C:movie" without the
        // slash is not treated as local.
        if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return true;
        return value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':'
               && (value[2] == '\\' || value[2] == '/');
    }

    // Has an explicit scheme or a leading UNC. Bare "nas" does not count.
    private static bool LooksLikeAddress(string? value)
    {
        // Normalizes first, so "//nas/x" counts as an address.
        string t = NormalizeSlashes((value ?? "").Trim());
        return HasScheme(t) || SmbLocation.IsUnc(t);
    }

    /// <summary>
    /// "://" must have at least one character before it, so "://nas" has no scheme.
    /// </summary>
    private static bool HasScheme(string value) => value.IndexOf("://", StringComparison.Ordinal) > 0;

    private static bool HasFtpScheme(string value)
        => value.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase);

    private static bool HasHttpScheme(string value)
        => value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static bool HasSmbScheme(string value) => value.StartsWith("smb://", StringComparison.OrdinalIgnoreCase);

    private static bool HasWebDavScheme(string value)
        => value.StartsWith("webdav://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("webdavs://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("dav://", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("davs://", StringComparison.OrdinalIgnoreCase);

    // webdav:// is HTTP(S) with the same DAV verbs. Keep https when TLS was used.
    private static string RewriteWebDavScheme(string value)
    {
        int sep = value.IndexOf("://", StringComparison.Ordinal);
        string rest = sep >= 0 ? value[(sep + 3)..] : value;
        bool tls = value.StartsWith("webdavs://", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("davs://", StringComparison.OrdinalIgnoreCase);
        return (tls ? "https://" : "http://") + rest;
    }

    private static string JoinHostPath(string host, string? path, char separator)
    {
        // Only the path's own separators are trimmed, and the host is used as given. Example:
        // "nas", "/films/", '/' gives "nas/films".
        if (string.IsNullOrEmpty(path) || path == "/" || path == @"\")
            return host;
        return host + separator + path.Trim(separator);
    }

    private static string FormatSmbHostPath(SmbTarget target)
    {
        // Share first, then the relative path with forward slashes turned into backslashes.
        string rest = target.Share;
        if (!string.IsNullOrEmpty(target.RelativePath))
            rest += @"\" + target.RelativePath.Replace('/', '\\');
        return JoinHostPath(target.Host, rest, '\\');
    }

    private static string DisplayHost(Uri uri)
    {
        // IPv6 hosts are bracketed, and TryParseFields later refuses brackets with the IPv6
        // message. IdnHost gives DNS names in their ASCII (punycode) form.
        if (uri.HostNameType == UriHostNameType.IPv6)
            return "[" + uri.Host + "]";
        if (uri.HostNameType == UriHostNameType.Dns)
            return uri.IdnHost;
        return uri.Host;
    }

    /// <summary>
    /// Only an empty typed value falls back to the address. Whitespace counts as typed.
    /// </summary>
    private static string Prefer(string typed, string fromAddress) => typed.Length > 0 ? typed : fromAddress;
    /// <summary>
    /// Same fallback rule, applied to the password.
    /// </summary>
    private static string PreferSecret(string typed, string fromAddress) => typed.Length > 0 ? typed : fromAddress;
}
