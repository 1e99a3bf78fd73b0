/*
 * Each test gets its own LanShareServer on OS-chosen ports with a temp inbox. The server is given
 * an identity of user id, platform, display name, device id and a 64-character LAN key. Dispose
 * stops the server and deletes the temp tree. The tests cover discovery, then account-key pairing
 * followed by file sends.
 */
using System.Net;
using System.Net.Http.Headers;
using VelnoZo.Core;

namespace VelnoZo.Tests.Core;

// Sending to one's own device as the window does it: find it, pair by the account's LAN key, send.
public sealed class LanDevicesTests : IDisposable
{
    private const string UserId = "0123456789abcdef0123456789abcdef";
    private static readonly string LanKey = new('a', 64);
    private readonly string _root = Directory.CreateTempSubdirectory("velnozo-lan-").FullName;
    private readonly LanShareServer _server;

    public LanDevicesTests()
    {
        _server = new LanShareServer(() => Array.Empty<LanShareItem>(), Path.Combine(_root, "inbox"));
        _server.SetIdentity(UserId, "windows", "书房电脑", "device-1", LanKey);
        // Both values are 0, and the tests read the ports actually in use back from Port and
        // DiscoveryPort.
        _server.Start(0, 0);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task DiscoveryFindsTheServerWithItsAccountFingerprint()
    {
        var sight = await LanTransfer.DiscoverSightAsync(_server.DiscoveryPort, 0, TimeSpan.FromSeconds(1), CancellationToken.None);
        // Other servers may answer the same discovery, so the peer is picked by this server's
        // port.
        var peer = sight.Peers.First(found => found.Port == _server.Port);
        // The platform set as windows is expected to be reported as the short kind win, and the
        // fingerprint must equal LanProtocol.Fingerprint of the user id.
        Assert.Equal(("win", "书房电脑", LanProtocol.Fingerprint(UserId)), (peer.Kind, peer.Name, peer.Fingerprint));
    }

    [Fact]
    public async Task PairedByAccountKeyAFileKeepsItsNameAndAnEscapingNameIsRefused()
    {
        // A key of the right length but wrong content must be refused before the real key is
        // tried.
        Assert.False((await LanTransfer.PairAccountAsync(IPAddress.Loopback, _server.Port, UserId, new string('b', 64))).Ok);
        var paired = await LanTransfer.PairAccountAsync(IPAddress.Loopback, _server.Port, UserId, LanKey);
        Assert.True(paired.Ok, paired.Message);

        var movie = Path.Combine(_root, "旅行 2026.mkv");
        await File.WriteAllBytesAsync(movie, new byte[4096]);
        Assert.True((await LanTransfer.SendAsync(IPAddress.Loopback, _server.Port, paired.Token!, movie, null)).Ok);
        Assert.True(File.Exists(Path.Combine(_root, "inbox", "旅行 2026.mkv")));

        using var http = new HttpClient();
        // This hand-built upload carries a valid paired token but a name that climbs out of the
        // inbox. The server must answer 400 and write nothing at the parent folder.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            "http://127.0.0.1:" + _server.Port + "/v1/inbox?name=" + Uri.EscapeDataString("../evil.mp4"))
        {
            Content = new ByteArrayContent(new byte[16]),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Lan", paired.Token);
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False(File.Exists(Path.Combine(_root, "evil.mp4")));
    }
}
