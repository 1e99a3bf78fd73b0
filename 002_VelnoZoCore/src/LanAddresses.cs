/*
 * Filters and ranks this machine's IPv4 addresses for URLs handed to other devices. CanAdvertise
 * is the base test every other check calls first. IsPrivateLan and IsShareablePrivate narrow it to
 * private ranges, and only IsPrivateLan admits APIPA. Ipv4 scans interfaces that are up, not
 * loopback, not tunnel and not virtual, and keeps their advertisable addresses. ShareableIpv4
 * filters that list further, and PreferredIpv4 picks one address from it by rank.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelnoZo.Core;

/// <summary>
/// Finds usable IPv4 addresses without pulling in virtual test networks. APIPA
/// (169.254/16) is allowed for file URLs because VMware Host-only bridges often
/// use that range, but callers prefer a normal LAN address first.
/// </summary>
public static class LanAddresses
{
    public static bool CanAdvertise(IPAddress address)
    {
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
        {
            return false;
        }
        byte[] b = address.GetAddressBytes();
        if (b.Length != 4 || b[0] >= 224)
        {
            return false;
        }
        return true;
    }

    public static bool IsPrivateLan(IPAddress address)
    {
        if (!CanAdvertise(address))
        {
            return false;
        }
        byte[] b = address.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 169 && b[1] == 254) return true;
        return false;
    }

    /// <summary>
    /// True for the normal home / office / classic Class A private ranges
    /// (10/8, 172.16/12, 192.168/16). APIPA (169.254/16) stays excluded.
    /// </summary>
    public static bool IsShareablePrivate(IPAddress? address)
    {
        if (address == null || !CanAdvertise(address))
        {
            return false;
        }
        byte[] b = address.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return false;
    }

    /// <summary>
    /// Returns addresses in interface enumeration order, possibly an empty list, and PreferredIpv4
    /// relies on that order to break ties. A SocketException ends the scan early, and the addresses
    /// gathered before it are still returned.
    /// </summary>
    public static IReadOnlyList<IPAddress> Ipv4()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                if (LooksVirtual(nic))
                {
                    continue;
                }
                IPInterfaceProperties props = nic.GetIPProperties();
                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                {
                    if (CanAdvertise(unicast.Address))
                    {
                        list.Add(unicast.Address);
                    }
                }
            }
        }
        catch (SocketException)
        {
        }
        return list;
    }

    /// <summary>
    /// IPv4 addresses that are eligible for the picker and Settings override.
    /// Unlike the raw scan list, this excludes APIPA and public/carrier ranges
    /// so users are not steered onto VMware Host-only adapters or odd WANs.
    /// </summary>
    public static IReadOnlyList<IPAddress> ShareableIpv4()
    {
        var list = new List<IPAddress>();
        foreach (IPAddress ip in Ipv4())
        {
            if (IsShareablePrivate(ip))
            {
                list.Add(ip);
            }
        }
        return list;
    }

    public static IPAddress? PreferredIpv4()
    {
        IReadOnlyList<IPAddress> all = Ipv4();
        IPAddress? best = null;
        int bestRank = int.MaxValue;
        foreach (IPAddress ip in all)
        {
            int rank = Rank(ip);
            if (rank < bestRank)
            {
                bestRank = rank;
                best = ip;
            }
        }
        return best;
    }

    /// <summary>
    /// Lower is better: 192.168/16 is 0, 10/8 is 1, 172.16/12 is 2, any other advertisable address
    /// is 3, and APIPA is last at 4.
    /// </summary>
    private static int Rank(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        if (b[0] == 192 && b[1] == 168) return 0;
        if (b[0] == 10) return 1;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return 2;
        if (b[0] == 169 && b[1] == 254) return 4;
        return 3;
    }

    /// <summary>
    /// Matches lower-cased substrings over name and description, so an adapter whose text contains
    /// any of these fragments anywhere is skipped.
    /// </summary>
    private static bool LooksVirtual(NetworkInterface nic)
    {
        string blob = (nic.Name + " " + nic.Description).ToLowerInvariant();
        return blob.Contains("docker") ||
               blob.Contains("veth") ||
               blob.Contains("virtualbox") ||
               blob.Contains("vmware") ||
               blob.Contains("wsl") ||
               blob.Contains("hyper-v") ||
               blob.Contains("vbox") ||
               blob.Contains("xray") ||
               blob.Contains("wintun") ||
               blob.Contains("wireguard") ||
               blob.Contains("tailscale") ||
               blob.Contains("zerotier") ||
               blob.Contains("hamachi") ||
               blob.Contains("clash") ||
               blob.Contains("vpn") ||
               blob.StartsWith("tun") ||
               blob.Contains(" tun", StringComparison.Ordinal) ||
               blob.Contains("tun0") ||
               blob.Contains("tap") ||
               blob.Contains("ppp");
    }
}
