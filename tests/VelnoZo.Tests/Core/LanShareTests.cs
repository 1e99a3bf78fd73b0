/*
 * Runs a LanShareServer with no shared items and a temp inbox, then exercises the two ways a file
 * gets in. One is app-to-app pairing with the server's pair code followed by SendAsync. The other
 * is the browser upload page, guarded by the same code. Each path checks that the bytes land in
 * the inbox and that ReceiveLine reports the arrival.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Tests.Core;

public sealed class LanShareTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velnozo-lan-").FullName;
    private readonly LanShareServer _server;

    public LanShareTests()
    {
        _server = new LanShareServer(() => Array.Empty<LanShareItem>(), Path.Combine(_root, "inbox"));
        _server.Start(0, 0);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task PairedByCodeSendsFileIntoInbox()
    {
        // The pair code is not known in advance, so the wrong code is whichever of two fixed
        // values differs from it.
        var wrong = _server.PairCode == "000000" ? "111111" : "000000";
        var refused = await LanTransfer.PairAsync(IPAddress.Loopback, _server.Port, wrong);
        Assert.False(refused.Ok);
        Assert.Equal("配对码不对", refused.Message);

        var paired = await LanTransfer.PairAsync(IPAddress.Loopback, _server.Port, _server.PairCode);
        Assert.True(paired.Ok, paired.Message);

        var movie = Path.Combine(_root, "片子.mp4");
        // 300,000 bytes of a repeating 0 to 255 pattern let the byte-for-byte comparison catch
        // truncation or shifted data in the transfer.
        await File.WriteAllBytesAsync(movie, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        var sent = await LanTransfer.SendAsync(IPAddress.Loopback, _server.Port, paired.Token!, movie, "客厅");
        Assert.True(sent.Ok, sent.Message);

        var landed = Path.Combine(_root, "inbox", "片子.mp4");
        Assert.Equal(await File.ReadAllBytesAsync(movie), await File.ReadAllBytesAsync(landed));
        // The sender name passed to SendAsync is what ReceiveLine reports, formatted through
        // SidebarCopy.ReceivedFrom.
        Assert.Equal(SidebarCopy.ReceivedFrom("客厅"), _server.ReceiveLine);
    }

    [Fact]
    public async Task WifiPageTakesUploadOnlyWithTheCode()
    {
        // Browser upload is switched on first, and the served page is expected to contain a code
        // field.
        _server.BrowserUpload = true;
        using var http = new HttpClient();
        var root = "http://127.0.0.1:" + _server.Port;
        Assert.Contains("name=\"code\"", await http.GetStringAsync(root + "/"));

        async Task<HttpResponseMessage> Upload(string code)
        {
            // The form uses a fixed boundary and carries the code field plus a file part named
            // clip.srt, the shape the upload page's form posts.
            var form = new MultipartFormDataContent("velnozo-test");
            form.Add(new StringContent(code), "code");
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes("1\r\n00:00:01,000 --> 00:00:02,000\r\n你好\r\n"));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", "clip.srt");
            return await http.PostAsync(root + "/upload", form);
        }

        var wrong = _server.PairCode == "000000" ? "111111" : "000000";
        using (var refused = await Upload(wrong))
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.False(File.Exists(Path.Combine(_root, "inbox", "clip.srt")));

        using (var accepted = await Upload(_server.PairCode))
            Assert.Equal(HttpStatusCode.Created, accepted.StatusCode);
        Assert.EndsWith("你好\r\n", await File.ReadAllTextAsync(Path.Combine(_root, "inbox", "clip.srt")));
        Assert.Equal("已接收 clip.srt", _server.ReceiveLine);
    }
}
