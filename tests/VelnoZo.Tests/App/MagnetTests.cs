/*
 * Tests the magnet playback parts. LoopbackFileRelay serves a byte stream over HTTP, either whole
 * or by range. TorrentPlaybackService refuses a malformed magnet. For a well-formed one it waits
 * for metadata until the caller cancels, after which no session or task remains.
 */
using System.Net;
using System.Net.Http.Headers;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Tests.App;

public sealed class MagnetTests
{
    const string Magnet = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Big+Movie&tr=udp%3A%2F%2Ftracker.example.org%3A6969%2Fannounce";

    [Fact]
    public async Task TheRelayServesTheStreamWholeAndByRange()
    {
        // Byte i is (i * 7) mod 256, so every slice has a known value that depends on its
        // position.
        var bytes = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        using var media = new MemoryStream(bytes);
        var gate = new object();
        // The relay copies each requested range out of the shared MemoryStream through CopyRange,
        // with gate passed as the lock object.
        using var relay = LoopbackFileRelay.Start(bytes.Length,
            (start, count, output) => LoopbackFileRelay.CopyRange(media, gate, () => false, start, count, output))!;
        Assert.True(MagnetVideos.IsLoopbackPlayUrl(relay.Url));
        using var http = new HttpClient();

        using var whole = await http.GetAsync(relay.Url);
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal(bytes.Length, whole.Content.Headers.ContentLength);
        Assert.Contains("bytes", whole.Headers.AcceptRanges);
        Assert.Equal(bytes, await whole.Content.ReadAsByteArrayAsync());

        var ranged = new HttpRequestMessage(HttpMethod.Get, relay.Url);
        // The range 150000-150009 is inclusive, so 10 bytes. It is reported as "bytes
        // 150000-150009/200000" and matched by the exclusive slice 150_000..150_010.
        ranged.Headers.Range = new RangeHeaderValue(150_000, 150_009);
        using var part = await http.SendAsync(ranged);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 150000-150009/200000", part.Content.Headers.ContentRange!.ToString());
        Assert.Equal(bytes[150_000..150_010], await part.Content.ReadAsByteArrayAsync());

        var past = new HttpRequestMessage(HttpMethod.Get, relay.Url);
        // A start of 200000 equals the length, one past the last byte at 199999, so the relay
        // answers 416.
        past.Headers.Range = new RangeHeaderValue(200_000, null);
        using var refused = await http.SendAsync(past);
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, refused.StatusCode);
        // Only the relay's own path is served; any other path gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(new Uri(new Uri(relay.Url), "/other"))).StatusCode);
    }

    [Fact]
    public async Task AMalformedMagnetIsRefused()
    {
        using var service = new TorrentPlaybackService(Directory.CreateTempSubdirectory("velnozo-magnet-").FullName);
        var error = await Assert.ThrowsAsync<MagnetPlaybackException>(() =>
            service.OpenAsync("magnet:?xt=urn:btih:nothex&dn=x", null, _ => { }, CancellationToken.None));
        Assert.Equal("这个磁力链接不完整", error.Message);
        // The failed open leaves no live session behind.
        Assert.False(service.HasLiveSession());
    }

    [Fact]
    public async Task AMagnetWaitsForMetadataThatTheStandInNeverDeliversUntilCancelled()
    {
        using var service = new TorrentPlaybackService(Directory.CreateTempSubdirectory("velnozo-magnet-").FullName);
        var said = new List<string>();
        using var stop = new CancellationTokenSource();
        // said is filled under a lock because the callback can add to it while the test thread
        // reads it.
        var open = service.OpenAsync(Magnet, null, text => { lock (said) said.Add(text); }, stop.Token);

        var waited = DateTime.UtcNow;
        // Polls every 100 ms, for up to 20 s, until the first task reports FetchingMetadata.
        while (!(service.Tasks.FirstOrDefault()?.Activity.FetchingMetadata ?? false) && DateTime.UtcNow - waited < TimeSpan.FromSeconds(20))
            await Task.Delay(100);
        var task = Assert.Single(service.Tasks);
        Assert.Equal("0123456789abcdef0123456789abcdef01234567", task.Hash);
        Assert.True(task.Activity.FetchingMetadata);
        Assert.StartsWith("状态 Metadata  tracker 0/", task.Diagnostics);
        Assert.True(service.HasLiveSession(Magnet));
        Assert.Contains(MagnetProgressCopy.Connecting, said);

        stop.Cancel();
        // Cancelling ends the open with an OperationCanceledException or a subclass, and the
        // session and its task are both cleared.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => open);
        Assert.False(service.HasLiveSession());
        Assert.Empty(service.Tasks);
    }
}
