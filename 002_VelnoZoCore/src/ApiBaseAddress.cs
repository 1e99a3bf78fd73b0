/*
 * Picks the API base address. Blank input or an address judged stale maps to the production
 * constant, and anything else is returned trimmed with trailing slashes removed. TryParts pulls
 * host and port from a few bare host:port forms or from an absolute http(s) URL with no user info,
 * query, fragment or path, and IsStale applies the host and port rules to those parts.
 */
namespace VelnoZo.Core;

public static class ApiBaseAddress
{
    public const string Production = "https://player.example";

    public static bool IsStale(string? url)
    {
        if (!TryParts(url, out var host, out var port, out var defaultPort))
            return false;
        // The alternate API host counts as stale only on the scheme's default port; the same host
        // with an explicit non-default port is kept.
        if (host.Equals("api.player.example", StringComparison.OrdinalIgnoreCase))
            return defaultPort;
        // Loopback forms are stale only on port 5038; other local ports pass through Resolve
        // unchanged.
        if (port != 5038)
            return false;
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("127.0.0.1", StringComparison.Ordinal);
    }

    /// <summary>空串也指官网。</summary>
    public static string Resolve(string? url) =>
        string.IsNullOrWhiteSpace(url) || IsStale(url) ? Production : url.Trim().TrimEnd('/');

    private static bool TryParts(string? url, out string host, out int port, out bool defaultPort)
    {
        host = "";
        port = 0;
        defaultPort = false;
        if (string.IsNullOrWhiteSpace(url))
            return false;

        var raw = url.Trim().TrimEnd('/');
        if (raw.Equals("localhost:5038", StringComparison.OrdinalIgnoreCase))
        {
            host = "localhost";
            port = 5038;
            return true;
        }
        if (raw.Equals("127.0.0.1:5038", StringComparison.OrdinalIgnoreCase))
        {
            host = "127.0.0.1";
            port = 5038;
            return true;
        }
        if (raw.Equals("api.player.example", StringComparison.OrdinalIgnoreCase))
        {
            host = "api.player.example";
            defaultPort = true;
            return true;
        }
        // Text that fails URL parsing or the checks below is not stale, so Resolve returns it as
        // given.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            return false;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        // A path of just "/" is allowed; any longer path means the value is not treated as a bare
        // base address.
        if (uri.AbsolutePath.Length > 1)
            return false;
        host = uri.Host;
        port = uri.Port;
        defaultPort = uri.IsDefaultPort;
        return host.Length > 0;
    }
}
