/*
 * Builds the ordered list of other computers to try when playback must run remotely. It merges a
 * remembered host, discovered announces and server-reported endpoints, in that priority. Every
 * candidate goes through Add, which rejects malformed hosts, the caller's own hosts and tag, and
 * repeated host:port pairs. The first source to supply a pair therefore decides its fingerprint,
 * kind and tag.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace VelnoZo.Core;

public sealed class LanPlayEndpoint
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Tag { get; init; } = "";
}

public sealed class LanAnnounce
{
    public int Port { get; init; }
    public string Fingerprint { get; init; }
    public string Kind { get; init; }
    public string Name { get; init; }
    public string Tag { get; init; }
}

/// <summary>Where to send a pull when the image plays on a different computer.</summary>
public static class LanPlayTargets
{
    /// <summary>
    /// Build the ordered, de-duplicated list of other computers worth trying.
    /// Remembered host first, then live announces, then any peer row the
    /// server reported. Never includes our own tag or own hosts — playing
    /// locally is not a remote hop.
    /// </summary>
    public static IReadOnlyList<LanPlayEndpoint> ForComputer(
        IEnumerable<LanDeviceSnap>? discovered,
        IEnumerable<LanPlayEndpoint>? reported,
        string? lastHost = null,
        int lastPort = 0,
        IEnumerable<string>? selfHosts = null,
        string? selfTag = null)
    {
        var found = new List<LanPlayEndpoint>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Own hosts are compared as trimmed strings, ignoring case, and are never resolved, so an
        // own host name and an own IP are separate entries.
        var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (selfHosts != null)
        {
            foreach (string? h in selfHosts)
            {
                string t = (h ?? "").Trim();
                if (t.Length > 0)
                {
                    mine.Add(t);
                }
            }
        }
        string tag = (selfTag ?? "").Trim();

        string remembered = (lastHost ?? "").Trim();
        // The remembered host is only used with a port in 1–65535, and it enters with an empty
        // fingerprint and kind "win".
        if (remembered.Length > 0 && lastPort is > 0 and <= 65535)
        {
            Add(remembered, lastPort, "", "win", "", found, seen, mine, tag);
        }

        if (discovered != null)
        {
            foreach (LanDeviceSnap snap in discovered)
            {
                // Discovered devices count only if IsComputerAnnounce accepts their kind and port.
                if (snap == null || !IsComputerAnnounce(snap.Kind, snap.Port))
                {
                    continue;
                }
                Add(snap.Host, snap.Port, snap.Fingerprint, snap.Kind, snap.Tag, found, seen, mine, tag);
            }
        }

        if (reported != null)
        {
            foreach (LanPlayEndpoint ep in reported)
            {
                if (ep == null)
                {
                    continue;
                }
                // IPv4 literals from the server must fall in 10/8, 172.16/12 or 192.168/16. Host
                // names skip this check and go straight to Add.
                if (LooksLikeIpv4(ep.Host) && !IsShareableHost(ep.Host))
                {
                    continue;
                }
                Add(ep.Host, ep.Port, ep.Fingerprint, "win", ep.Tag, found, seen, mine, tag);
            }
        }

        return found;
    }

    /// <summary>
    /// A kind that normalizes to "win" qualifies. An empty kind qualifies only on port 47651.
    /// </summary>
    public static bool IsComputerAnnounce(string? kind, int port)
    {
        string k = LanProtocol.NormalizeKind(kind);
        if (k == "win")
        {
            return true;
        }
        // Keep reading very old computer builds during a staggered rollout.
        if (k.Length == 0 && port == 47651)
        {
            return true;
        }
        return false;
    }

    private static bool LooksLikeIpv4(string? host)
    {
        return IPAddress.TryParse(host, out IPAddress? ip) &&
               ip.AddressFamily == AddressFamily.InterNetwork;
    }

    private static bool IsShareableHost(string? host)
    {
        return IPAddress.TryParse(host, out IPAddress? ip) &&
               LanAddresses.IsShareablePrivate(ip);
    }

    private static void Add(
        string? host,
        int port,
        string? fingerprint,
        string? kind,
        string? rowTag,
        List<LanPlayEndpoint> found,
        HashSet<string> seen,
        HashSet<string> mine,
        string tag)
    {
        string h = (host ?? "").Trim();
        if (h.Length == 0 || port <= 0 || port > 65535)
        {
            return;
        }
        // Hosts containing '@', a space or "://" are refused, so only bare names or addresses
        // remain.
        if (h.Contains('@', StringComparison.Ordinal) || h.Contains(' ', StringComparison.Ordinal))
        {
            return;
        }
        if (h.Contains("://", StringComparison.Ordinal))
        {
            return;
        }
        if (mine.Contains(h))
        {
            return;
        }
        string rowT = (rowTag ?? "").Trim();
        // Rows carrying the caller's own tag are dropped, ignoring case. An empty tag on either
        // side never matches.
        if (tag.Length > 0 && rowT.Length > 0 && string.Equals(tag, rowT, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        string key = h + ":" + port.ToString(CultureInfo.InvariantCulture);
        if (!seen.Add(key))
        {
            return;
        }
        found.Add(new LanPlayEndpoint
        {
            Host = h,
            Port = port,
            Fingerprint = fingerprint ?? "",
            Kind = LanProtocol.NormalizeKind(kind),
            Tag = rowT,
        });
    }
}
