/*
 * Checks how StorageLocations turns stored folder text into paths. Blank text means the default,
 * relative text resolves against the current directory, and path comparison ignores a trailing
 * separator and letter case. The settings page stores blank for the default and refuses relative
 * paths.
 */
using VelnoZo.Core;

namespace VelnoZo.Tests.Core;

public sealed class SettingsFoldersTests
{
    [Fact]
    public void FoldersResolveToTheDefaultOrTheChosenPlace()
    {
        var fallback = StorageLocations.DefaultTorrentDirectory();
        Assert.Equal(fallback, StorageLocations.ResolveTorrent(""));
        Assert.Equal(Path.GetFullPath("films"), StorageLocations.Resolve("films", fallback));
        var chosen = Path.Combine(Directory.CreateTempSubdirectory("velnozo-folders-").FullName, "Torrents");
        Assert.Equal(chosen, StorageLocations.ResolveTorrent(chosen));
        Assert.True(StorageLocations.PathsEqual(chosen + Path.DirectorySeparatorChar, chosen.ToUpperInvariant()));
        Assert.False(StorageLocations.PathsEqual(chosen, fallback));
    }

    [Fact]
    public void TheSettingsPageStoresOnlyAUsableFolder()
    {
        var fallback = StorageLocations.DefaultWatchCacheDirectory();
        // Entering the default's display text stores an empty string, so the setting keeps
        // following the default.
        Assert.True(StorageLocations.TryStoreFolder(StorageLocations.DefaultDisplay(fallback), fallback, out var stored, out _));
        Assert.Equal("", stored);
        Assert.False(StorageLocations.TryStoreFolder("films", fallback, out stored, out var error));
        Assert.Equal("请填完整的文件夹路径。", error);
        var chosen = Path.Combine(Directory.CreateTempSubdirectory("velnozo-folders-").FullName, "Cache");
        Assert.True(StorageLocations.TryStoreFolder(chosen, fallback, out stored, out _));
        Assert.Equal(chosen, stored);
        // Storing a chosen folder also creates it on disk.
        Assert.True(Directory.Exists(chosen));
    }
}
