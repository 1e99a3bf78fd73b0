/*
 * Checks the parsers that classify user input: media sources by kind, YouTube links by video id,
 * and home-share addresses in UNC and smb URL form. It also checks the sync merge that reconciles
 * local and remote catalogs using tombstones.
 */
using VelnoZo.Core;

namespace VelnoZo.Tests.Core;

public sealed class SourceParsingTests
{
    [Fact]
    public void MediaSourceParserTellsTheKinds()
    {
        // A temporary file with a unique name is parsed as a local path, and finally deletes it
        // even when the assertion fails.
        var local = Path.Combine(Path.GetTempPath(), "velnozo-" + Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllBytes(local, new byte[4]);
        try
        {
            Assert.Equal(PlaybackSourceKind.LocalFile, MediaSourceParser.Parse(local).Item!.Kind);
        }
        finally
        {
            File.Delete(local);
        }
        Assert.Equal(PlaybackSourceKind.HttpUrl, MediaSourceParser.Parse("https://example.com/movie.mp4").Item!.Kind);
        Assert.Equal(PlaybackSourceKind.HlsUrl, MediaSourceParser.Parse("https://example.com/live/index.m3u8").Item!.Kind);
        var magnet = MediaSourceParser.Parse("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Movie");
        Assert.Equal(PlaybackSourceKind.Magnet, magnet.Item!.Kind);
        Assert.False(MediaSourceParser.Parse("").Ok);
    }

    [Fact]
    public void YouTubeLinksAreRecognisedWithTheirVideoId()
    {
        foreach (var link in new[]
                 {
                     "https://www.youtube.com/watch?v=aqz-KE-bpKQ&t=30",
                     "https://youtu.be/aqz-KE-bpKQ",
                     "https://www.youtube-nocookie.com/embed/aqz-KE-bpKQ"
                 })
        {
            // The watch, short-link and embed forms must all yield the same eleven-character id.
            // The same id on another host is not a page, and a channel handle gives no id.
            Assert.True(YouTubeVideo.IsPage(link));
            Assert.True(YouTubeVideo.TryGetId(link, out var id), link);
            Assert.Equal("aqz-KE-bpKQ", id);
        }
        Assert.False(YouTubeVideo.IsPage("https://example.com/watch?v=aqz-KE-bpKQ"));
        Assert.False(YouTubeVideo.TryGetId("https://www.youtube.com/@blender", out _));
    }

    [Fact]
    public void HomeShareLocationReadsSmbAddresses()
    {
        // The user and password arguments are blank, and the part after the share name becomes
        // RelativePath.
        Assert.True(HomeShareLocation.TryParse(@"\\pc\share\dir", "", "", out var unc, out var error), error);
        Assert.Equal(HomeShareKind.Smb, unc!.Kind);
        Assert.Equal(@"\\pc\share\dir", unc.Address);
        Assert.Equal("dir", unc.Smb!.RelativePath);

        // Credentials in the smb URL move into Username and Password, and the address is rewritten
        // in UNC form.
        Assert.True(HomeShareLocation.TryParse("smb://user:pw@pc/share", "", "", out var url, out error), error);
        Assert.Equal(@"\\pc\share", url!.Address);
        Assert.Equal("user", url.Username);
        Assert.Equal("pw", url.Password);

        Assert.False(HomeShareLocation.TryParse(@"\\pc", "", "", out _, out error));
        Assert.Equal(HomeShareLocation.NeedShare, error);
    }

    [Fact]
    public void SyncMergeKeepsEditsAndHonoursDeletes()
    {
        var t0 = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        SyncRow Row(string id, DateTimeOffset at, double position = 0) => new()
        {
            Id = id, Kind = nameof(PlaybackSourceKind.HttpUrl), Source = "https://example.com/" + id + ".mp4",
            ClientUpdatedUtc = at, PositionSeconds = position,
        };
        // a is newer locally (minute 5 against 0), so position 42 wins and a is pushed. b was
        // deleted locally at minute 3, after its remote edit, so it stays out and remains a
        // pending delete. c exists only locally and is pushed. d falls to the remote tombstone at
        // minute 1, which is later than its edit and matches it by address.
        var local = new SyncCatalog
        {
            Items = [Row("a", t0.AddMinutes(5), 42), Row("c", t0), Row("d", t0)],
            Deleted = [new SyncTombstone { Id = "b", DeletedUtc = t0.AddMinutes(3) }],
        };
        // Another device deleted d by its address, not by its id.
        var remote = new SyncCatalog { Items = [Row("a", t0), Row("b", t0)], Deleted = [new SyncTombstone { Id = "https://example.com/d.mp4", DeletedUtc = t0.AddMinutes(1) }] };

        var merged = SyncMerge.Merge(local, remote);

        Assert.Equal(["a", "c"], merged.Items.Select(row => row.Id));
        Assert.Equal(42, merged.Items[0].PositionSeconds);
        Assert.Equal(["a", "c"], merged.PushItems.Select(row => row.Id).Order());
        Assert.Equal("b", Assert.Single(merged.PendingDeletes).Id);
    }
}
