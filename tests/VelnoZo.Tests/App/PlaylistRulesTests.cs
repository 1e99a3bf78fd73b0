/*
 * Checks three persistence rules: restoring a playlist merges saved items with legacy path
 * strings, the recent-files list removes duplicates and is capped, and settings loading survives a
 * failed rewrite. The static constructor points XDG_CONFIG_HOME at a fresh temp folder before any
 * test runs. The xUnit collection makes every class in the same collection run serially with this
 * one.
 */
using VelnoZo.Core;
using VelnoZo.Data;

namespace VelnoZo.Tests.App;

[Collection("profile folder")]
public sealed class PlaylistRulesTests
{
    static PlaylistRulesTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("velnozo-profile-").FullName);

    [Fact]
    public void RestoreKeepsSavedItemsFirstThenAdoptsLegacyPathsOnce()
    {
        var saved = new[]
        {
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/b.mp4" },
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/a.mp4" },
            new MediaItem { Kind = PlaybackSourceKind.HttpUrl, Source = "https://example.com/b.mp4" },
        };
        // The legacy entries are one already saved, one wrapped in quotes and one blank. The
        // expected result drops the duplicate and the blank, strips the quotes, and infers the HLS
        // kind from the .m3u8 ending.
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
        // Twenty-five adds leave 24 down to 5, newest first. Re-adding 10 in different case moves
        // it to the front and removes the old entry, so the match is case-insensitive. 24 becomes
        // second, and 4 was already pushed out.
        settings.AddRecentFile(@"c:\MOVIES\10.mp4");

        Assert.Equal(20, settings.RecentFiles.Count);
        Assert.Equal(@"c:\MOVIES\10.mp4", settings.RecentFiles[0]);
        Assert.Equal(@"C:\movies\24.mp4", settings.RecentFiles[1]);
        Assert.DoesNotContain(@"C:\movies\10.mp4", settings.RecentFiles);
        Assert.DoesNotContain(@"C:\movies\4.mp4", settings.RecentFiles);
    }

    [Fact]
    public void SettingsThatReadWellAreKeptWhenTheirUpgradeCannotBeWritten()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoZo");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, "{\"ApiBaseUrl\":\"http://localhost:5038\",\"RecentFiles\":[\"C:\\\\movies\\\\a.mp4\"]}");
        Directory.CreateDirectory(path + ".tmp"); // the upgrade's save cannot write its file
        try
        {
            // Load is expected to return the values it read even though its save to the .tmp path
            // fails, and to leave the original file in place.
            var settings = AppSettings.Load();
            Assert.Equal([@"C:\movies\a.mp4"], settings.RecentFiles);
            Assert.True(File.Exists(path));
        }
        finally
        {
            Directory.Delete(path + ".tmp");
            File.Delete(path);
        }
    }
}
