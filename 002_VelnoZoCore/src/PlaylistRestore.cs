/*
 * Rebuilds a playlist from saved media items plus loose source strings, without duplicates. Load
 * keeps the first item for each source, then appends strings that Adopt can turn into new items.
 * Adopt tries MediaSourceParser first and falls back to a local full path. IndexOf decides
 * sameness: sources with an info hash match by hash, all others by case-insensitive text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelnoZo.Core;

public static class PlaylistRestore
{
    public static List<MediaItem> Load(
        IEnumerable<MediaItem>? mediaItems,
        IEnumerable<string>? playlist)
    {
        var items = new List<MediaItem>();
        if (mediaItems is not null)
        {
            foreach (var item in mediaItems)
            {
                // Items without a usable Source are dropped, as is any later item that IndexOf
                // finds equal to an earlier one.
                if (item is null || string.IsNullOrWhiteSpace(item.Source))
                {
                    continue;
                }

                if (IndexOf(items, item.Source) >= 0)
                {
                    continue;
                }

                items.Add(item);
            }
        }

        if (playlist is null)
        {
            return items;
        }

        foreach (var raw in playlist)
        {
            var adopted = Adopt(raw);
            if (adopted is not null && IndexOf(items, adopted.Source) < 0)
            {
                items.Add(adopted);
            }
        }

        return items;
    }

    public static MediaItem? Adopt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Surrounding whitespace and double quotes are removed, so a quoted path pasted with
        // spaces inside keeps those inner spaces.
        var text = raw.Trim().Trim('"');
        var parsed = MediaSourceParser.Parse(text);
        if (parsed.Ok && parsed.Item is not null)
        {
            return parsed.Item;
        }

        try
        {
            // Text the parser rejects is taken as a path relative to the current directory; the
            // listed path errors yield null instead of an exception.
            var full = Path.GetFullPath(text);
            return new MediaItem
            {
                Kind = PlaybackSourceKind.LocalFile,
                Source = full,
                DisplayName = Path.GetFileName(full),
                AllowsStreamRecord = false
            };
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            return null;
        }
    }

    public static int IndexOf(IReadOnlyList<MediaItem> items, string? source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return -1;
        }

        // When the source carries an info hash, only items with the same hash (ordinal comparison)
        // match, whatever the rest of their text says.
        if (MediaSourceParser.TryInfoHash(source, out var hash))
        {
            for (var index = 0; index < items.Count; index++)
            {
                if (MediaSourceParser.TryInfoHash(items[index].Source, out var other) &&
                    string.Equals(other, hash, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        for (var index = 0; index < items.Count; index++)
        {
            if (string.Equals(items[index].Source, source, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}
