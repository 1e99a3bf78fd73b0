/*
 * Finds DLNA renderers on the local network and drives their AVTransport service. SearchAsync
 * sends one SSDP probe from each IPv4 address of each running, non-loopback adapter. It gathers
 * reply locations into one shared dictionary keyed by device id, then fetches every description in
 * parallel and keeps one renderer per control URL. PushAsync, PauseAsync and StopAsync all post
 * through DlnaTransport.PostAsync with a SOAP body built by DlnaProtocol. PushAsync takes a
 * renderer and returns Unreachable when it has no control URL; the others take the control URL
 * directly.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>找电视（SSDP）和遥控电视（AVTransport 的 SOAP）。协议的字都在 DlnaProtocol/DlnaTransport 里。</summary>
public static class DlnaBrowser
{
    // 每块网卡各喊一遍 M-SEARCH，wait 之内回话的都去读一次描述；同一台只留一个。
    public static async Task<IReadOnlyList<DlnaRenderer>> SearchAsync(CancellationToken cancel, TimeSpan wait)
    {
        // Every ListenAsync task fills this at once, so each access locks it; the first location
        // seen for an id is kept.
        var locations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The probe announces the wait in whole seconds rounded up, so a 2.5 s wait is sent as 3.
        var probe = Encoding.ASCII.GetBytes(DlnaProtocol.MSearch((int)Math.Ceiling(wait.TotalSeconds)));
        var target = new IPEndPoint(IPAddress.Parse(DlnaProtocol.MulticastAddress), DlnaProtocol.MulticastPort);
        var listens = new List<Task>();
        foreach (var local in LocalAddresses())
            listens.Add(ListenAsync(local, probe, target, wait, locations, cancel));
        await Task.WhenAll(listens).ConfigureAwait(false);

        List<KeyValuePair<string, string>> found;
        // Copied under the lock so the description requests work on a fixed snapshot.
        lock (locations) found = locations.ToList();
        var described = await Task.WhenAll(found.Select(pair => DlnaTransport.DescribeAsync(pair.Value, cancel))).ConfigureAwait(false);
        // Null descriptions and those without a control URL are dropped. A device reached under
        // two ids collapses to one entry by control URL, compared case-insensitively, and the
        // result is sorted by display name.
        return described
            .Where(renderer => renderer?.Control is not null)
            .GroupBy(renderer => renderer!.Control!.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()!)
            .OrderBy(renderer => renderer.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    // 先告诉电视放哪个地址（带标题和类型），再让它播。
    public static async Task<DlnaCall> PushAsync(DlnaRenderer renderer, string url, string title, bool allowLoopback = false)
    {
        if (renderer?.Control is null) return new DlnaCall { Message = CastOffer.Unreachable };
        var mime = DlnaProtocol.Mime(url);
        // When the URL gives no specific type, for example a relay path with no extension, the
        // title's extension is tried instead.
        if (mime == "application/octet-stream") mime = DlnaProtocol.Mime(title);
        // One 10 second budget covers both SOAP calls together, not each one.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var set = await DlnaTransport.PostAsync(renderer.Control, "SetAVTransportURI",
            DlnaProtocol.SetUri(url, title, mime), limit.Token, allowLoopback).ConfigureAwait(false);
        // Play is sent only after the URI was accepted; a failed set is returned as it came back.
        if (!set.Ok) return set;
        return await DlnaTransport.PostAsync(renderer.Control, "Play", DlnaProtocol.Play(), limit.Token, allowLoopback).ConfigureAwait(false);
    }

    public static Task<DlnaCall> PauseAsync(Uri control, CancellationToken cancel, bool allowLoopback = false)
        => DlnaTransport.PostAsync(control, "Pause", DlnaProtocol.Pause(), cancel, allowLoopback);

    public static Task<DlnaCall> StopAsync(Uri control, CancellationToken cancel, bool allowLoopback = false)
        => DlnaTransport.PostAsync(control, "Stop", DlnaProtocol.Stop(), cancel, allowLoopback);

    private static async Task ListenAsync(IPAddress local, byte[] probe, IPEndPoint target, TimeSpan wait,
        Dictionary<string, string> locations, CancellationToken cancel)
    {
        try
        {
            using var udp = new UdpClient(new IPEndPoint(local, 0));
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Bounds the whole listen, the send included. When it fires, the pending ReceiveAsync
            // throws OperationCanceledException, which the catch below swallows, ending the loop
            // quietly.
            limit.CancelAfter(wait);
            await udp.SendAsync(probe, target, limit.Token).ConfigureAwait(false);
            while (!limit.IsCancellationRequested)
            {
                var reply = await udp.ReceiveAsync(limit.Token).ConfigureAwait(false);
                // Replies that are not a usable announcement are skipped and listening goes on.
                if (!DlnaProtocol.TryParseAnnouncement(Encoding.UTF8.GetString(reply.Buffer), out var location, out var id)) continue;
                lock (locations) locations.TryAdd(id, location);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException ex)
        {
            // A socket error on one adapter ends only that adapter's search; the other listeners
            // keep going.
            AppLog.Info("投屏 这块网卡没有找电视 " + ex.Message);
        }
    }

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork) list.Add(unicast.Address);
            }
        }
        catch (NetworkInformationException) { }
        // When no adapter qualifies, or the interface list can't be read, one probe is sent from
        // the any address so a search still happens.
        if (list.Count == 0) list.Add(IPAddress.Any);
        return list;
    }
}
