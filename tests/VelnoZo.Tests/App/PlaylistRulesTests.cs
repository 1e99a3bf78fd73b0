using VelnoZo.Core;
using VelnoZo.Data;

namespace VelnoZo.Tests.App;

public sealed class PlaylistRulesTests
{
    [Fact]
    public void RestoreKeepsSavedItemsFirstThenAdoptsLegacyPathsOnce()
    {
        var saved = new[]
        {
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/b.mp4" },
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/a.mp4" },
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/b.mp4" },
        };
        var legacy = new[] { "https://example.com/a.mp4", "\"https://example.com/c.m3u8\"", " " };

        var restored = PlaylistRestore.Load(saved, legacy);

        Assert.Equal(
            ["https://example.com/b.mp4", "https://example.com/a.mp4", "https://example.com/c.m3u8"],
            restored.Select(item => item.Source));
        Assert.Equal(PlaybackSourceKind.HlsUrl, restored[2].Kind);
    }

    [Fact]
    public void RecentFilesPutTheNewestFirstOnceAndKeepTwenty()
    {
        var settings = new AppSettings();
        for (var i = 0; i < 25; i++) settings.AddRecentFile(@"C:\movies\" + i + ".mp4");
        settings.AddRecentFile(@"c:\MOVIES\10.mp4");

        Assert.Equal(20, settings.RecentFiles.Count);
        Assert.Equal(@"c:\MOVIES\10.mp4", settings.RecentFiles[0]);
        Assert.Equal(@"C:\movies\24.mp4", settings.RecentFiles[1]);
        Assert.DoesNotContain(@"C:\movies\10.mp4", settings.RecentFiles);
        Assert.DoesNotContain(@"C:\movies\4.mp4", settings.RecentFiles);
    }
}
