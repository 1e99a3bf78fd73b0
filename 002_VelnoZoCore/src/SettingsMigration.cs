/*
 * Fills an empty media list from a legacy list of playlist strings, converting each one with
 * PlaylistRestore.Adopt and carrying the saved playback position over to the matching entry.
 */
using System;
using System.Collections.Generic;

namespace VelnoZo.Core;

public static class SettingsMigration
{
    public static void ImportLegacyPlaylist(
        IList<string>? playlist,
        IList<MediaItem> mediaItems,
        string? lastPlayedFilePath,
        double lastPlayedPosition)
    {
        // Runs only while no media items exist, so existing items are never replaced.
        if (mediaItems.Count > 0 || playlist is null)
        {
            return;
        }

        foreach (var raw in playlist)
        {
            var item = PlaylistRestore.Adopt(raw);
            if (item is null)
            {
                continue;
            }

            // The position is copied only onto an entry still at 0 whose source equals the last
            // played path, ignoring case.
            if (item.PositionSeconds == 0 &&
                lastPlayedPosition > 0 &&
                !string.IsNullOrEmpty(lastPlayedFilePath) &&
                string.Equals(item.Source, lastPlayedFilePath, StringComparison.OrdinalIgnoreCase))
            {
                item.PositionSeconds = lastPlayedPosition;
            }

            mediaItems.Add(item);
        }
    }
}
