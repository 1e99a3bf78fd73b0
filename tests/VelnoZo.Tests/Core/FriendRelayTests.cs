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
    public async Task JoinsFromAndToWithTheirTickets()
    {
        await using var relay = FriendRelay.Start(IPAddress.Loopback, 0, Secret);
        var endpoint = "127.0.0.1:" + relay.Port;
        await using var from = await FriendPipe.OpenRelayAsync(endpoint, MeetId, "from", Ticket("from"), CancellationToken.None);
        await using var to = await FriendPipe.OpenRelayAsync(endpoint, MeetId, "to", Ticket("to"), CancellationToken.None);
        Assert.NotNull(from);
        Assert.NotNull(to);

        await from!.WriteAsync(Encoding.ASCII.GetBytes("hello"));
        var got = new byte[5];
        await to!.ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("hello", Encoding.ASCII.GetString(got));

        await to.WriteAsync(Encoding.ASCII.GetBytes("SAVED"));
        await from.ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("SAVED", Encoding.ASCII.GetString(got));
    }

    [Fact]
    public async Task ClosesALinkWithABadTicket()
    {
        await using var relay = FriendRelay.Start(IPAddress.Loopback, 0, Secret);
        await using var link = await FriendPipe.OpenRelayAsync("127.0.0.1:" + relay.Port, MeetId, "from", Ticket("to"), CancellationToken.None);
        Assert.NotNull(link);
        var read = await link!.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, read);
    }
}
