namespace VelnoZo.Core;

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

public sealed partial class FriendRelay
{
    // 同时在转发的对数、排队等另一方的个数，都有上限。
    private const int MaxLive = 64;
    private const int MaxWaiting = 256;
    private static readonly TimeSpan HelloWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PartnerWait = TimeSpan.FromSeconds(60);

    // 先读首行、核对账号发的票，再等同一次见面的另一方（from 配 to），接上后两头对拷。
    private async Task AdmitAsync(TcpClient client)
    {
        string meetId, role, ticket;
        NetworkStream stream;
        try
        {
            client.NoDelay = true;
            stream = client.GetStream();
            using var hello = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            hello.CancelAfter(HelloWait);
            var line = await ReadLineAsync(stream, hello.Token);
            // HelloWait limits only the first line. The linked token also ends the read when the
            // relay shuts down. A bad line, a parse failure or a wrong ticket closes the socket
            // without a reply.
            if (line is null || !TryHello(line, out meetId, out role, out ticket) || !TicketMatches(meetId, role, ticket))
            {
                client.Dispose();
                return;
            }
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException or SocketException or OperationCanceledException or InvalidOperationException)
        {
            client.Dispose();
            return;
        }

        var link = new RelayLink(client, stream);
        var mineKey = meetId + " " + role;
        var otherKey = meetId + " " + (role == "from" ? "to" : "from");
        Waiting? partner = null;
        Waiting? mine = null;
        lock (_gate)
        {
            // The opposite-role entry is taken out under the lock, so two arrivals can never both
            // claim the same waiting peer.
            if (_waiting.Remove(otherKey, out var other))
            {
                partner = other;
            }
            else if (!_waiting.ContainsKey(mineKey) && _waiting.Count < MaxWaiting && _live < MaxLive)
            {
                // If the same key is already waiting, the table is full or MaxLive is reached,
                // both stay null and the link is dropped below.
                mine = new Waiting(link);
                _waiting[mineKey] = mine;
            }
        }

        if (partner is null && mine is null)
        {
            link.Dispose();
            return;
        }

        if (mine is not null)
        {
            // 另一方来了会接手这条连接；等不到就自己关掉。
            var done = await Task.WhenAny(mine.Ready.Task, Task.Delay(PartnerWait, _cancel.Token).ContinueWith(_ => { }));
            // ContinueWith swallows the delay's cancellation, so shutdown is handled like a
            // timeout and does not throw.
            if (done == mine.Ready.Task)
            {
                return;
            }
            var stranded = false;
            lock (_gate)
            {
                // Only remove our own entry. If a partner already took it, the partner owns the
                // link and will dispose it.
                if (_waiting.TryGetValue(mineKey, out var still) && ReferenceEquals(still, mine))
                {
                    _waiting.Remove(mineKey);
                    stranded = true;
                }
            }
            if (stranded)
            {
                link.Dispose();
            }
            return;
        }

        // Ready is signalled first so the waiting call returns without disposing its link. From
        // here on, this call owns both links.
        partner!.Ready.TrySetResult();
        Interlocked.Increment(ref _live);
        try
        {
            var there = PumpAsync(partner.Link, link);
            var back = PumpAsync(link, partner.Link);
            // When either direction stops, finally closes both sockets, which also ends the other
            // pump.
            await Task.WhenAny(there, back);
        }
        finally
        {
            Interlocked.Decrement(ref _live);
            link.Dispose();
            partner.Link.Dispose();
        }
    }

    // 票是账号用中转的密钥对“见面号 角色”算的 HMAC-SHA256。
    private bool TicketMatches(string meetId, string role, string ticket)
    {
        // The hex is lowercased, and meetId is lowercased before hashing.
        var expected = Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(meetId.ToLowerInvariant() + " " + role))).ToLowerInvariant();
        return LanProtocol.MacMatches(expected, ticket);
    }
}
