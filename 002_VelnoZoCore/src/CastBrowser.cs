/*
 * Searches the local network for Chromecast devices within one clamped time budget. It opens a UDP
 * socket per IPv4 LAN address, or a wildcard socket, and sends the discovery query twice, 200 ms
 * apart. It then reads on every socket until the budget runs out, feeding each packet into one
 * shared CastRoster. A linked token source ties the caller's cancellation to the budget timer, and
 * each send and receive watches it. The finally block disposes the sockets before results are
 * returned.
 */
using System.Net;
using System.Net.Sockets;

namespace VelnoZo.Core;

/// <summary>
/// 上层入口：在单一预算内摇几轮 mDNS，收齐回应交给 <see cref="CastRoster"/>。
/// 这一层只管套接字、时间和停手，编码与解读都在纯逻辑里。
/// </summary>
public static class CastBrowser
{
    public static async Task<IReadOnlyList<CastDevice>> SearchAsync(CancellationToken cancellation, TimeSpan budget)
    {
        var roster = new CastRoster();
        var sockets = new List<UdpClient>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The budget is clamped to the range 200 ms to 8 s, so a 50 ms request still waits 200 ms
        // and a 30 s request stops at 8 s.
        if (budget < TimeSpan.FromMilliseconds(200)) budget = TimeSpan.FromMilliseconds(200);
        if (budget > TimeSpan.FromSeconds(8)) budget = TimeSpan.FromSeconds(8);
        window.CancelAfter(budget);
        try
        {
            var nics = LanAddresses.Ipv4();
            // With no IPv4 LAN address found, a single socket on the wildcard address is used
            // instead.
            if (nics.Count == 0) TryAdd(sockets, IPAddress.Any);
            else foreach (var nic in nics) TryAdd(sockets, nic);
            // If every per-address open failed, a wildcard socket is tried as a last resort.
            if (sockets.Count == 0) TryAdd(sockets, IPAddress.Any);
            var query = CastDiscovery.Query();
            var dest = new IPEndPoint(IPAddress.Parse(CastDiscovery.MulticastAddress), CastDiscovery.MulticastPort);
            // 每张卡各发一遍，前后各一次。
            await SendAllAsync(sockets, query, dest, window.Token).ConfigureAwait(false);
            try { await Task.Delay(200, window.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            await SendAllAsync(sockets, query, dest, window.Token).ConfigureAwait(false);
            // One receive loop per socket runs concurrently into the same roster; each ends when
            // the window token fires, so WhenAll returns at the budget deadline or on caller
            // cancellation.
            var reads = sockets.Select(udp => ReceiveAsync(udp, roster, window.Token)).ToArray();
            if (reads.Length > 0) await Task.WhenAll(reads).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 时间到：已收到的照常交出去；手动取消则交空单。
        }
        finally
        {
            foreach (var udp in sockets) udp.Dispose();
        }
        // Only the caller's own token is checked here: a budget timeout returns what was
        // collected, while caller cancellation returns an empty list.
        return cancellation.IsCancellationRequested ? Array.Empty<CastDevice>() : roster.Devices();
    }

    private static void TryAdd(List<UdpClient> sockets, IPAddress nic)
    {
        // 优先绑 5353（规范要求从这个口回）；被占就退到随机端口，至少还能发问题。
        var bound = TryOpen(nic, CastDiscovery.MulticastPort);
        // At most one socket is added per address, because the random-port fallback is tried only
        // when binding 5353 failed.
        if (bound != null)
        {
            sockets.Add(bound);
            return;
        }
        var any = TryOpen(nic, 0);
        if (any != null) sockets.Add(any);
    }

    private static UdpClient? TryOpen(IPAddress nic, int port)
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // Address reuse has to be set before Bind so that several sockets, in this search or
            // elsewhere on the host, can share port 5353.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Options that some platforms reject are tried in their own try blocks, so an
            // unsupported option does not abandon the socket.
            try { udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false); }
            catch (SocketException) { }
            try { udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.AddSourceMembership, true); }
            catch (Exception error) when (error is SocketException or ArgumentException or PlatformNotSupportedException or ObjectDisposedException) { }
            udp.Client.Bind(new IPEndPoint(nic, port));
            // Outgoing multicast TTL is set to 255, the largest value the one-byte IP field holds.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            var group = IPAddress.Parse(CastDiscovery.MulticastAddress);
            try
            {
                // A socket bound to a specific address joins the group on that interface; the
                // wildcard socket lets the system choose the interface.
                if (nic.Equals(IPAddress.Any)) udp.JoinMulticastGroup(group);
                else udp.JoinMulticastGroup(group, nic);
            }
            catch (Exception error) when (error is SocketException or ArgumentException or ObjectDisposedException)
            {
                // 收不到组播回应有时是因为组没加上；但发包还能发，至少盖得到单播式回应。
            }
            return udp;
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException)
        {
            // A failure in creation, reuse setting, bind or TTL disposes the partly built socket
            // and returns null, so the caller can fall back.
            udp?.Dispose();
            return null;
        }
    }

    private static async Task SendAllAsync(List<UdpClient> sockets, byte[] query, IPEndPoint dest, CancellationToken cancellation)
    {
        foreach (var udp in sockets)
        {
            // A failed or cancelled send on one socket does not stop the loop, so the remaining
            // sockets still get their turn.
            try { await udp.SendAsync(query, dest, cancellation).ConfigureAwait(false); }
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    private static async Task ReceiveAsync(UdpClient udp, CastRoster roster, CancellationToken cancellation)
    {
        // 读被取消或套接字出错就直接退出；收到的每个包都交给名册。
        while (!cancellation.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await udp.ReceiveAsync(cancellation).ConfigureAwait(false); }
            catch (Exception error) when (error is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                break;
            }
            // The raw datagram is passed on unparsed; interpreting it is left to the roster.
            roster.Add(result.Buffer);
        }
    }
}
