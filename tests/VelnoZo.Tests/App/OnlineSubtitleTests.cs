using System.IO.Compression;
using System.Text;
using VelnoZo.Services;

namespace VelnoZo.Tests.App;

public sealed class OnlineSubtitleTests
{
    [Fact]
    public void ASubtitleIsFoundDownloadedAndUnpacked()
    {
        const string srt = "1\n00:00:01,000 --> 00:00:02,000\n你好\n";
        // The subtitle is gzipped so that Download has to decompress it. leaveOpen keeps the
        // MemoryStream usable after the GZipStream is disposed, and that disposal flushes the
        // compressed tail before ToArray is called.
        using var gzipped = new MemoryStream();
        using (var gzip = new GZipStream(gzipped, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(srt));
        using var service = new LoopbackService((request, _) => request.Url!.AbsolutePath == "/api/subtitles/search"
            ? (200, """{"message":"","items":[{"fileId":"4242","language":"zh-CN","title":"Big Movie","release":"Big.Movie.2024","fileName":"Big.Movie.zh.srt","downloads":9}]}""")
            : (404, """{"message":"没有找到字幕"}"""));
        service.Files["/api/subtitles/file/4242"] = gzipped.ToArray();

        var page = OnlineSubtitleClient.Search(service.Root, "Big Movie (2024)", "");
        var hit = Assert.Single(page.Items);
        Assert.Equal(("4242", "srt"), (hit.FileId, hit.Format));
        Assert.Contains(service.Requests, line => line.StartsWith("GET /api/subtitles/search?q=Big%20Movie", StringComparison.Ordinal));

        var saved = OnlineSubtitleClient.Download(service.Root, hit);
        Assert.True(saved.Ok, saved.Message);
        Assert.EndsWith(".srt", saved.Path);
        Assert.Equal(srt, File.ReadAllText(saved.Path));

        // An empty search and a refused download each say why.
        Assert.Equal("先填片名或文件名", OnlineSubtitleClient.Search(service.Root, "  ", "").Message);
        // The record with-expression changes only FileId, so the request goes to a path absent
        // from Files. The handler answers 404, and its JSON message is expected back unchanged as
        // the failure message.
        var missing = OnlineSubtitleClient.Download(service.Root, hit with { FileId = "77" });
        Assert.False(missing.Ok);
        Assert.Equal("没有找到字幕", missing.Message);
    }
}
