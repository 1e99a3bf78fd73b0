/*
 * Checks that the relay drops a link whose ticket does not match the claimed role. A ticket is the
 * lowercase hex HMAC-SHA256 of the meet id and role, keyed by the relay secret.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Tests.Core;

public sealed class FriendRelayTests
{
    private const string Secret = "relay-secret";
    private const string MeetId = "0123456789abcdef0123456789abcdef";

    private static string Ticket(string role) => Convert.ToHexString(HMACSHA256.HashData(
        Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(MeetId + " " + role))).ToLowerInvariant();

    [Fact]
    public async Task ClosesALinkWithABadTicket()
    {
        await using var relay = FriendRelay.Start(IPAddress.Loopback, 0, Secret);
        // The link claims the from role but carries the ticket computed for to. A read returning 0
        // bytes shows the relay closed it, and the ten-second wait keeps a hang from stalling the
        // run.
        await using var link = await FriendPipe.OpenRelayAsync("127.0.0.1:" + relay.Port, MeetId, "from", Ticket("to"), CancellationToken.None);
        Assert.NotNull(link);
        var read = await link!.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, read);
    }
}
