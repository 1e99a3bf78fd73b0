/*
 * Runs casting end to end against a LoopbackService that answers as the TV. LanFileHost serves a
 * file, DlnaBrowser.PushAsync sends SOAP calls to the renderer's control URL, and the recorded
 * requests show what the TV was told. A second test feeds a UPnP fault back to the caller. A third
 * checks how CastOffer sorts media items by kind and by whether a local file exists.
 */
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Tests.App;

public sealed class CastTests
{
    [Fact]
    public async Task PushSetsTheServedFileOnTheTvThenPlays()
    {
        // Each SOAP call is kept as its SOAPACTION header followed by the body, so the asserts can
        // tell calls apart by prefix and search the body.
        var soap = new List<string>();
        using var tv = new LoopbackService((request, body) =>
        {
            lock (soap) soap.Add(request.Headers["SOAPACTION"] + " " + body);
            return (200, "<ok/>");
        });
        var file = Path.Combine(Directory.CreateTempSubdirectory("velnozo-cast-").FullName, "movie.mp4");
        await File.WriteAllBytesAsync(file, new byte[] { 1, 2, 3, 4 });
        using var host = LanFileHost.TryStart(file)!;
        var renderer = new DlnaRenderer { Name = "客厅电视", Control = new Uri(tv.Root + "/AVTransport/control") };

        var result = await DlnaBrowser.PushAsync(renderer, host.ProbeUrl, "电影", allowLoopback: true);

        Assert.True(result.Ok, result.Message);
        // There must be exactly two calls, in order: first SetAVTransportURI, carrying the served
        // URL and the video/mp4 type, then Play.
        Assert.Equal(2, soap.Count);
        Assert.StartsWith("\"urn:schemas-upnp-org:service:AVTransport:1#SetAVTransportURI\"", soap[0]);
        Assert.Contains(host.ProbeUrl, soap[0]);
        Assert.Contains("video/mp4", soap[0]);
        Assert.StartsWith("\"urn:schemas-upnp-org:service:AVTransport:1#Play\"", soap[1]);
        using var http = new HttpClient();
        // The TV only receives a URL, so this fetch checks that the host really serves the four
        // bytes written above.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, await http.GetByteArrayAsync(host.ProbeUrl));
    }

    [Fact]
    public async Task ARendererErrorComesBackAsAFailedCall()
    {
        using var tv = new LoopbackService((_, _) => (500,
            "<s:Envelope><s:Body><s:Fault><detail><UPnPError><errorCode>714</errorCode></UPnPError></detail></s:Fault></s:Body></s:Envelope>"));
        var renderer = new DlnaRenderer { Control = new Uri(tv.Root + "/control") };
        var result = await DlnaBrowser.PushAsync(renderer, "http://192.168.1.20:8080/a.mp4", "a.mp4", allowLoopback: true);
        Assert.False(result.Ok);
        // The renderer's HTTP 500 comes back as the result's Status with a non-empty Message, not
        // as an exception.
        Assert.Equal(500, result.Status);
        Assert.False(string.IsNullOrEmpty(result.Message));
        Assert.False((await DlnaBrowser.StopAsync(new Uri(tv.Root + "/control"), CancellationToken.None)).Ok);
    }

    [Fact]
    public void CastOfferTellsWhatCanBeCast()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("velnozo-cast-").FullName, "home.mkv");
        File.WriteAllBytes(file, new byte[1]);
        // An existing one-byte file is enough to be offered as LocalFile.
        Assert.Equal(CastOfferKind.LocalFile, CastOffer.ForItem(new MediaItem { Kind = PlaybackSourceKind.LocalFile, Source = file }).Kind);
        var link = CastOffer.ForItem(new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/a.mp4" });
        Assert.Equal((CastOfferKind.DirectUrl, "https://example.com/a.mp4"), (link.Kind, link.Url));
        var magnet = CastOffer.ForItem(new MediaItem { Kind = PlaybackSourceKind.Magnet, Source = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567" });
        // A magnet cannot be cast, and its offer carries the CastOffer.DownloadFirst message.
        Assert.Equal((CastOfferKind.Unsupported, CastOffer.DownloadFirst), (magnet.Kind, magnet.Message));
        // The same path with ".gone" appended does not exist, so the offer is Missing.
        Assert.Equal(CastOfferKind.Missing, CastOffer.ForItem(new MediaItem { Kind = PlaybackSourceKind.LocalFile, Source = file + ".gone" }).Kind);
    }
}
