using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelnoZo.Core;

/// <summary>The words both ends of the LAN share speak: announces, ids, pairing proofs, ranges.</summary>
public static class LanProtocol
{
    public const string DiscoverText = "FENVEREL1 DISCOVER";
    public const string AnnouncePrefix = "FENVEREL1 HOST ";
    /// <summary>
    /// Names are cut to this many chars after control characters are removed.
    /// </summary>
    public const int MaxNameLength = 40;

    /// <summary>"win", "ios", "android", or "" when the token names none of them.</summary>
    public static string NormalizeKind(string? kind)
    {
        // Mac tokens also map to "win": the kind means any computer, not one operating system.
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "win" or "windows" or "pc" or "desktop" or "computer" or "mac" or "macos" or "osx" => "win",
            "ios" or "iphone" or "ipad" or "ipados" => "ios",
            "android" => "android",
            _ => "",
        };
    }

    /// <summary>The name this device announces: the user's own, else what the kind is called.</summary>
    public static string PublishName(string? kind, string? name = null)
    {
        var clean = Clean(name, MaxNameLength);
        if (clean.Length > 0) return clean;
        var label = DevicePresence.PlatformLabel(NormalizeKind(kind));
        // When there is no usable name and no label for the kind, a fixed generic name is used.
        return label.Length > 0 ? label : "设备";
    }

    /// <summary>A cloud row whose platform is blank: guess the kind from its name.</summary>
    public static (string Name, string Kind) CloudFace(string? name, string? platform)
    {
        var text = (name ?? "").Trim();
        var kind = NormalizeKind(platform);
        if (kind.Length == 0)
        {
            // A recognized platform always wins; the name is searched only when the platform names
            // no kind. Checks run in order, so a name holding both "iPhone" and "Windows" becomes
            // "ios". "PC" and "Mac" are case-sensitive, so lowercase words such as "space" or
            // "machine" do not match.
            if (text.Contains("iPhone", StringComparison.OrdinalIgnoreCase) || text.Contains("iPad", StringComparison.OrdinalIgnoreCase))
                kind = "ios";
            else if (text.Contains("Android", StringComparison.OrdinalIgnoreCase))
                kind = "android";
            else if (text.Contains("Windows", StringComparison.OrdinalIgnoreCase) || text.Contains("PC", StringComparison.Ordinal)
                     || text.StartsWith("DESKTOP", StringComparison.OrdinalIgnoreCase) || text.StartsWith("LAPTOP", StringComparison.OrdinalIgnoreCase)
                     || text.Contains("Mac", StringComparison.Ordinal))
                kind = "win";
        }
        return (text, kind);
    }

    /// <summary>Library ids: letters, digits and underscores only.</summary>
    public static bool SafeId(string id)
    {
        // An id must be 1 to 128 chars.
        if (string.IsNullOrEmpty(id) || id.Length > 128) return false;
        foreach (var c in id)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '_')) return false;
        return true;
    }

    /// <summary>Short tag of the install id; the id itself never leaves this machine.</summary>
    public static string DeviceTag(string? deviceId)
    {
        var id = (deviceId ?? "").Trim();
        // 16 hex chars are 64 bits of the SHA-256. The prefix keeps this hash apart from account
        // fingerprints of the same text.
        return id.Length == 0 ? "" : Hash("fenverel-device|" + id)[..16];
    }

    /// <summary>Stable, non-reversible face of an account id; "" when the id is not one.</summary>
    public static string Fingerprint(string? userId)
        => IsUserId(userId) ? Hash("fenverel-account|" + userId!.Trim().ToLowerInvariant())[..32] : "";

    /// <summary>
    /// User ids and LAN keys are trimmed and may be any case. Meet ids and share tokens are not
    /// trimmed, and share tokens must be lowercase, the form CompletePair mints.
    /// </summary>
    public static bool IsUserId(string? text) => IsHex(text?.Trim(), 32, lowerOnly: false);
    public static bool IsLanKey(string? text) => IsHex(text?.Trim(), 64, lowerOnly: false);
    public static bool IsMeetId(string? text) => IsHex(text, 32, lowerOnly: false);
    public static bool IsShareToken(string? text) => IsHex(text, 64, lowerOnly: true);

    /// <summary>
    /// Wire form is the prefix followed by one JSON object. The tag is sent as given and cleaned by
    /// the reader.
    /// </summary>
    public static string HostAnnounce(int port, string fingerprint, string kind, string name, string tag)
    {
        var body = new JsonObject
        {
            ["port"] = port,
            ["fp"] = fingerprint ?? "",
            ["kind"] = NormalizeKind(kind),
            ["name"] = Clean(name, MaxNameLength),
            ["tag"] = tag ?? "",
        };
        return AnnouncePrefix + body.ToJsonString();
    }

    public static bool TryReadAnnounce(string text, out LanAnnounce? announce)
    {
        announce = null;
        // Text over 1024 chars is refused before parsing, so one datagram cannot force a large
        // parse.
        if (string.IsNullOrEmpty(text) || text.Length > 1024 || !text.StartsWith(AnnouncePrefix, StringComparison.Ordinal)) return false;
        try
        {
            // Non-object JSON is refused. Wrong value types make GetValue throw, which the filter
            // below turns into false.
            if (JsonNode.Parse(text[AnnouncePrefix.Length..]) is not JsonObject body) return false;
            var port = body["port"]?.GetValue<int>() ?? 0;
            // A missing port reads as 0 and is refused.
            if (port is <= 0 or > 65535) return false;
            announce = new LanAnnounce
            {
                Port = port,
                Fingerprint = body["fp"]?.GetValue<string>() ?? "",
                Kind = NormalizeKind(body["kind"]?.GetValue<string>()),
                Name = Clean(body["name"]?.GetValue<string>(), MaxNameLength),
                Tag = Clean(body["tag"]?.GetValue<string>(), 64),
            };
            return true;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whitespace around the datagram is ignored; the rest must match exactly.
    /// </summary>
    public static bool IsDiscover(string text) => string.Equals((text ?? "").Trim(), DiscoverText, StringComparison.Ordinal);

    /// <summary>Six digits, or "" when the text is not a code.</summary>
    public static string NormalizeCode(string? raw)
    {
        // Example: "123-456" and "12 34 56" both give "123456". A seventh digit or any other
        // character gives "".
        var digits = new StringBuilder(6);
        foreach (var c in raw ?? "")
        {
            if (c is ' ' or '-') continue;
            if (c is < '0' or > '9' || digits.Length == 6) return "";
            digits.Append(c);
        }
        return digits.Length == 6 ? digits.ToString() : "";
    }

    // Pairing: the client proves it knows the secret, the host answers with a MAC over the token it minted.
    public static string Proof(string code, string serverNonce, string clientNonce)
        => Mac(code, "pair", serverNonce, clientNonce);

    /// <summary>
    /// Each MAC has its own label, so a value from one step cannot stand in for another. The host
    /// MACs also cover the token, tying it to this exchange.
    /// </summary>
    public static string HostMac(string code, string serverNonce, string clientNonce, string token)
        => Mac(code, "pair-host", serverNonce, clientNonce, token);

    /// <summary>
    /// Keys and passes are lowercased before use as HMAC keys, so hex case on the client does not
    /// change the MAC.
    /// </summary>
    public static string AccountProof(string lanKey, string serverNonce, string clientNonce)
        => Mac(lanKey.Trim().ToLowerInvariant(), "account", serverNonce, clientNonce);

    public static string AccountHostMac(string lanKey, string serverNonce, string clientNonce, string token)
        => Mac(lanKey.Trim().ToLowerInvariant(), "account-host", serverNonce, clientNonce, token);

    public static string FriendPassMac(string pass, string serverNonce, string clientNonce, string token)
        => Mac(pass.Trim().ToLowerInvariant(), "friend-host", serverNonce, clientNonce, token);

    /// <summary>Constant-time compare of two 64-hex MACs.</summary>
    public static bool MacMatches(string expected, string actual)
    {
        // Both values must be 64 hex chars. Case is folded before the compare, so upper- and
        // lowercase forms of one MAC match. With equal lengths, the compare time does not depend
        // on where the bytes differ.
        if (!IsHex(expected, 64, lowerOnly: false) || !IsHex(actual, 64, lowerOnly: false)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected.ToLowerInvariant()),
            Encoding.ASCII.GetBytes(actual.ToLowerInvariant()));
    }

    /// <summary>What the sender shows the account to prove it holds the friend pass ("" when it cannot).</summary>
    public static string FriendMeetProof(string pass, string meetId)
        => IsLanKey(pass) && IsMeetId(meetId) ? Mac(pass.Trim().ToLowerInvariant(), "meet-proof", meetId.Trim().ToLowerInvariant()) : "";

    /// <summary>The 32-byte AES-GCM key of one meet; the account hands the receiver the same bytes as "seal".</summary>
    public static byte[] FriendMeetSeal(string pass, string meetId)
        => IsLanKey(pass) && IsMeetId(meetId)
            ? Convert.FromHexString(Mac(pass.Trim().ToLowerInvariant(), "meet-seal", meetId.Trim().ToLowerInvariant()))
            : Array.Empty<byte>();

    /// <summary>The sender's label on a received file; "" when none is usable.</summary>
    public static string PublishFrom(string? fromName) => Clean(fromName, MaxNameLength);

    /// <summary>Body of <c>/v1/library</c>. Paths stay on this machine.</summary>
    public static string LibraryJson(IReadOnlyList<LanShareItem> items)
    {
        var rows = new JsonArray();
        // A null list gives {"items":[]}. Items whose id fails NormalizeId are left out, and no
        // path is written.
        foreach (var item in items ?? Array.Empty<LanShareItem>())
        {
            var id = LanFileKeys.NormalizeId(item.Id);
            if (id.Length == 0) continue;
            rows.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = item.Name,
                ["positionSeconds"] = item.PositionSeconds,
                ["durationSeconds"] = item.DurationSeconds,
                ["favorite"] = item.Favorite,
            });
        }
        return new JsonObject { ["items"] = rows }.ToJsonString();
    }

    /// <summary>A Range header against a file; an empty file is served whole.</summary>
    public static ByteWindow ParseRange(string? rangeHeader, long length)
    {
        // Empty file: Start 0 and End -1 make the byte count 0, and any Range header is ignored.
        if (length <= 0)
            return new ByteWindow { Start = 0, End = -1, Valid = true };
        // A header that TrySlice rejects yields an invalid window, which WriteFile answers with
        // 416.
        if (!ByteRanges.TrySlice(rangeHeader, length, out var start, out var end, out var ranged))
            return new ByteWindow();
        return new ByteWindow { Start = start, End = end, Partial = ranged, Valid = true };
    }

    private static string Mac(string secret, params string[] parts)
    {
        // Parts are joined with '|', e.g. Mac(k, "pair", s, c) signs "pair|s|c". The nonces
        // CompletePair accepts are hex and cannot hold '|'.
        var message = Encoding.UTF8.GetBytes(string.Join('|', parts));
        // Always 64 lowercase hex chars; FriendMeetSeal decodes them back into the 32-byte key.
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret ?? ""), message)).ToLowerInvariant();
    }

    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static bool IsHex(string? text, int length, bool lowerOnly)
    {
        if (text is null || text.Length != length) return false;
        foreach (var c in text)
        {
            // && binds tighter than ||, so uppercase is allowed only when lowerOnly is false.
            var ok = c is >= '0' and <= '9' or >= 'a' and <= 'f' || !lowerOnly && c is >= 'A' and <= 'F';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Control characters are dropped anywhere in the text, then it is trimmed and cut to max, e.g.
    /// " a\tb " gives "ab".
    /// </summary>
    private static string Clean(string? text, int max)
    {
        var builder = new StringBuilder();
        foreach (var c in (text ?? "").Trim())
            if (!char.IsControl(c)) builder.Append(c);
        var value = builder.ToString().Trim();
        return value.Length <= max ? value : value[..max];
    }
}
