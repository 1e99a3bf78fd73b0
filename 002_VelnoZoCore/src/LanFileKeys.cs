using System.Text;

namespace VelnoZo.Core;

public sealed class LanLibraryRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string PathKey { get; init; } = "";
}

/// <summary>
/// Stable ids for the LAN library. Each install builds ids from its own disk
/// paths, so the same movie often has different instance ids per computer.
/// Play-on-computer prefers: same id, then same normalized path.
/// </summary>
public static class LanFileKeys
{
    /// <summary>
    /// Strips dashes and braces so a GUID written with braces and dashes compares equal to its bare
    /// form. Returns "" unless what is left passes SafeId, so callers can treat "" as "no usable
    /// id".
    /// </summary>
    public static string NormalizeId(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "";
        }
        var sb = new StringBuilder(id.Length);
        foreach (char c in id)
        {
            if (c is '-' or '{' or '}')
            {
                continue;
            }
            sb.Append(c);
        }
        string stripped = sb.ToString();
        return LanProtocol.SafeId(stripped) ? stripped : "";
    }

    /// <summary>
    /// Gives 16 lowercase hex chars (the first 8 bytes of a SHA-256) of the normalized path. The
    /// fixed prefix keeps this hash apart from other hashes of the same text.
    /// </summary>
    public static string PathKey(string? source)
    {
        string n = NormalizePath(source);
        // Very short paths such as "c:" or "x" name no file, so they get no key and never match by
        // path.
        if (n.Length < 3)
        {
            return "";
        }
        using System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("fenverel-lan-path\n" + n));
        return Convert.ToHexString(h).Substring(0, 16).ToLowerInvariant();
    }

    public static string NormalizePath(string? source)
    {
        string p = (source ?? "").Trim();
        if (p.Length == 0)
        {
            return "";
        }
        p = p.Replace('/', '\\');
        while (p.Contains("\\\\", StringComparison.Ordinal))
        {
            p = p.Replace("\\\\", "\\", StringComparison.Ordinal);
        }
        return p.TrimEnd('\\').ToLowerInvariant();
    }

    /// <summary>
    /// Pick the id that exists on <paramref name="library"/> for a synced id,
    /// falling back to a unique match on the source path key.
    /// </summary>
    public static string ResolvePlayId(string syncedId, string? source, IEnumerable<LanLibraryRow>? library)
    {
        string want = NormalizeId(syncedId);
        if (library == null)
        {
            return want;
        }
        var rows = new List<(string Id, string PathKey)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (LanLibraryRow row in library)
        {
            if (row == null)
            {
                continue;
            }
            string rid = NormalizeId(row.Id);
            // Rows with an unusable id, or an id already seen, are skipped, so the first row for
            // an id wins.
            if (rid.Length == 0 || !seen.Add(rid))
            {
                continue;
            }
            rows.Add((rid, row.PathKey ?? ""));
        }
        // An exact id match always beats a path match.
        if (want.Length > 0 && rows.Exists(row => row.Id == want))
        {
            return want;
        }
        string pk = PathKey(source);
        if (pk.Length == 0)
        {
            return want;
        }
        string? match = null;
        foreach ((string Id, string PathKey) row in rows)
        {
            if (row.PathKey != pk)
            {
                continue;
            }
            if (match != null && match != row.Id)
            {
                return want; // ambiguous — keep the synced id
            }
            match = row.Id;
        }
        // When no path matches, the synced id comes back even though this library does not hold
        // it.
        return match ?? want;
    }
}
