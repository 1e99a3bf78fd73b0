/*
 * Parses an HTTP Range header against a known resource size into an inclusive start and end, with
 * ranged telling whether a partial response applies.
 */
namespace VelnoZo.Core;

public static class ByteRanges
{
    public static bool TrySlice(string? header, long size, out long start, out long end, out bool ranged)
    {
        start = 0;
        end = 0;
        ranged = false;
        // Empty content fails even without a header, since no valid inclusive range exists for it.
        if (size <= 0)
            return false;
        if (string.IsNullOrWhiteSpace(header))
        {
            end = size - 1;
            return true;
        }

        var raw = header.Trim();
        if (raw.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            raw = raw["bytes=".Length..];
        else
            return false;
        // Only the first range of a multi-range header is used.
        var comma = raw.IndexOf(',');
        if (comma >= 0)
            raw = raw[..comma];
        raw = raw.Trim();
        var dash = raw.IndexOf('-');
        if (dash < 0)
            return false;
        var first = raw[..dash].Trim();
        var last = raw[(dash + 1)..].Trim();

        // Suffix form: with size 1000, "bytes=-200" gives 800 to 999, and a suffix larger than the
        // size covers the whole file.
        if (first.Length == 0)
        {
            if (!long.TryParse(last, out var suffix) || suffix <= 0)
                return false;
            if (suffix > size)
                suffix = size;
            start = size - suffix;
            end = size - 1;
            ranged = true;
            return true;
        }

        if (!long.TryParse(first, out start) || start < 0 || start >= size)
            return false;
        if (last.Length == 0)
            end = size - 1;
        else if (!long.TryParse(last, out end) || end < start)
            return false;
        // An end past the file is clamped: with size 1000, "bytes=900-5000" gives 900 to 999.
        if (end >= size)
            end = size - 1;
        ranged = true;
        return true;
    }
}
