using System;
using System.Net;
using System.Net.Sockets;

namespace VelnoZo.Core;

public static class PlaybackProxy
{
    public const int MaxLength = 200;

    public static bool TryNormalize(string? text, out string proxy, out string error)
    {
        proxy = "";
        error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "请填写代理地址，例如 127.0.0.1:7890。";
            return false;
        }

        var value = text.Trim();
        if (value.Length > MaxLength)
        {
            error = "代理地址太长。";
            return false;
        }

        if (value.Contains(' ') || value.Contains('\t') || value.Contains('\r') || value.Contains('\n'))
        {
            error = "代理地址不正确。请填写主机和端口，例如 127.0.0.1:7890。";
            return false;
        }

        // Any text starting with socks, with or without a scheme, gets its own message, since only
        // http and https proxies are produced.
        if (value.StartsWith("socks", StringComparison.OrdinalIgnoreCase))
        {
            error = "请填写 HTTP 代理，例如 127.0.0.1:7890。";
            return false;
        }

        var candidate = value.Contains("://", StringComparison.Ordinal)
            ? value
            : "http://" + value;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
             !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) ||
            string.IsNullOrEmpty(uri.Host) ||
            !TryExplicitPort(uri, out var port))
        {
            error = "代理地址不正确。请填写主机和端口，例如 127.0.0.1:7890。";
            return false;
        }

        // IPv6 literals are put in brackets so the appended :port stays separable; any user info
        // from the input is kept in front of the host.
        var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.IdnHost + "]" : uri.Host;
        var user = string.IsNullOrEmpty(uri.UserInfo) ? "" : uri.UserInfo + "@";
        proxy = uri.Scheme.ToLowerInvariant() + "://" + user + host + ":" + port;
        return true;
    }

    public static bool IsRemoteVideo(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (!Uri.TryCreate(path.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !IsLocalNetwork(uri.Host);
    }

    private static bool TryExplicitPort(Uri uri, out int port)
    {
        port = 0;
        // Takes the authority from the original text (after :// up to the first /, ? or #) and
        // drops user info up to the last @.
        var authority = uri.OriginalString[(uri.OriginalString.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('/', '?', '#')[0];
        var at = authority.LastIndexOf('@');
        var hostPort = at < 0 ? authority : authority[(at + 1)..];
        string text;
        if (hostPort.StartsWith('['))
        {
            var close = hostPort.IndexOf(']');
            if (close < 0 || close + 1 >= hostPort.Length || hostPort[close + 1] != ':')
            {
                return false;
            }

            text = hostPort[(close + 2)..];
        }
        else
        {
            var colon = hostPort.LastIndexOf(':');
            if (colon <= 0 || colon == hostPort.Length - 1)
            {
                return false;
            }

            text = hostPort[(colon + 1)..];
        }

        return int.TryParse(text, out port) && port == uri.Port && port is >= 1 and <= 65535;
    }

    private static bool IsLocalNetwork(string host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return true;
        }
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!IPAddress.TryParse(host, out var ip))
        {
            return false;
        }
        if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal)
        {
            return true;
        }
        var bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // An IPv6 address reaching here counts as local only in fc00::/7, where the first byte
            // is 0xfc or 0xfd.
            return (bytes[0] & 0xfe) == 0xfc;
        }
        if (bytes.Length != 4)
        {
            return false;
        }
        // IPv4 ranges treated as local: 0/8, 10/8, 127/8, then 169.254/16, 172.16–172.31 and
        // 192.168/16; every other IPv4 address counts as public.
        if (bytes[0] is 0 or 10 or 127)
        {
            return true;
        }
        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return true;
        }
        if (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)
        {
            return true;
        }
        return bytes[0] == 192 && bytes[1] == 168;
    }
}
