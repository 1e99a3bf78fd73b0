// Stand-in for MonoTorrent (not served by any registry here): magnet links are parsed for real,
// so the info hashes, name and trackers a manager starts from are the link's own.
namespace MonoTorrent;

public sealed class MagnetLink
{
    MagnetLink(InfoHashes infoHashes, string? name, IList<string> announceUrls)
    {
        InfoHashes = infoHashes;
        Name = name;
        AnnounceUrls = announceUrls;
    }

    public InfoHashes InfoHashes { get; }
    public string? Name { get; }
    public IList<string> AnnounceUrls { get; }

    /// <summary>Reads xt (btih hex or base32, btmh sha-256), dn and tr; false when no usable hash is given.</summary>
    public static bool TryParse(string uri, out MagnetLink? link)
    {
        link = null;
        if (string.IsNullOrWhiteSpace(uri) || !uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        InfoHash? v1 = null, v2 = null;
        string? name = null;
        var trackers = new List<string>();
        foreach (var part in uri["magnet:?".Length..].Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var eq = part.IndexOf('=');
            if (eq <= 0) {
                continue;
            }
            var key = part[..eq].ToLowerInvariant();
            var value = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            if (key == "xt" && value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase)) {
                v1 = InfoHash.FromText(value["urn:btih:".Length..], 20);
                if (v1 is null) {
                    return false;
                }
            }
            else if (key == "xt" && value.StartsWith("urn:btmh:1220", StringComparison.OrdinalIgnoreCase)) {
                v2 = InfoHash.FromText(value["urn:btmh:1220".Length..], 32);
                if (v2 is null) {
                    return false;
                }
            }
            else if (key == "dn") {
                name = value;
            }
            else if (key == "tr" && !trackers.Contains(value)) {
                trackers.Add(value);
            }
        }
        if (v1 is null && v2 is null) {
            return false;
        }
        link = new MagnetLink(new InfoHashes(v1, v2), name, trackers);
        return true;
    }
}

public sealed class InfoHash : IEquatable<InfoHash>
{
    readonly byte[] _hash;

    InfoHash(byte[] hash) => _hash = hash;

    /// <summary>Hex of the given length, or for 20-byte hashes also 32 characters of base32; null otherwise.</summary>
    internal static InfoHash? FromText(string text, int length)
    {
        if (text.Length == length * 2) {
            try { return new InfoHash(Convert.FromHexString(text)); }
            catch (FormatException) { return null; }
        }
        if (length != 20 || text.Length != 32) {
            return null;
        }
        var bytes = new byte[20];
        int buffer = 0, bits = 0, at = 0;
        foreach (var c in text.ToUpperInvariant()) {
            var digit = c >= 'A' && c <= 'Z' ? c - 'A' : c >= '2' && c <= '7' ? c - '2' + 26 : -1;
            if (digit < 0) {
                return null;
            }
            buffer = (buffer << 5) | digit;
            bits += 5;
            if (bits >= 8) {
                bits -= 8;
                bytes[at++] = (byte)(buffer >> bits);
            }
        }
        return new InfoHash(bytes);
    }

    public bool Equals(InfoHash? other) => other is not null && _hash.AsSpan().SequenceEqual(other._hash);
    public override bool Equals(object? obj) => Equals(obj as InfoHash);
    public override int GetHashCode() => BitConverter.ToInt32(_hash, 0);
    public override string ToString() => Convert.ToHexString(_hash);
}

public sealed class InfoHashes
{
    public InfoHashes(InfoHash? v1, InfoHash? v2)
    {
        V1 = v1;
        V2 = v2;
    }

    public InfoHash? V1 { get; }
    public InfoHash? V2 { get; }
    public InfoHash V1OrV2 => V1 ?? V2!;

    public bool Contains(InfoHash hash) => hash.Equals(V1) || hash.Equals(V2);
}
