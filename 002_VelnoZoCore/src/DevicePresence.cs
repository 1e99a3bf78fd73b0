/*
 * Rules for listing devices: every check first normalises the platform through
 * `LanProtocol.NormalizeKind`. A device counts as online if it was seen within the last two
 * minutes. Platforms get a label, a sort order and a display name. Only the win kind may advertise
 * a port, and address lists are cut down to at most eight distinct shareable private IPs.
 */
using System.Net;

namespace VelnoZo.Core;

/// <summary>
/// Bounded presence and platform rules for listed devices.
/// </summary>
public static class DevicePresence
{
    public const int MaxAddresses = 8;
    public const int MaxNameLength = 40;
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Only the normalised kinds win, ios and android count as player platforms.
    /// </summary>
    public static bool IsPlayerPlatform(string platform)
    {
        var kind = LanProtocol.NormalizeKind(platform);
        return kind is "win" or "ios" or "android";
    }

    /// <summary>
    /// `DateTimeOffset.MinValue` means never seen. A last-seen time in the future gives a negative
    /// age and counts as offline. For example, a device seen 90 seconds ago is online and one seen
    /// 3 minutes ago is not; exactly 2 minutes still counts as online.
    /// </summary>
    public static bool IsOnline(DateTimeOffset lastSeenUtc, DateTimeOffset now)
    {
        if (lastSeenUtc == DateTimeOffset.MinValue) return false;
        var age = now - lastSeenUtc;
        return age >= TimeSpan.Zero && age <= OnlineWindow;
    }

    public static string PlatformLabel(string platform) => LanProtocol.NormalizeKind(platform) switch
    {
        "win" => "电脑",
        "ios" => "苹果手机",
        "android" => "安卓手机",
        _ => "",
    };

    /// <summary>
    /// Unknown kinds get 9, so they sort after the three known platforms.
    /// </summary>
    public static int PlatformOrder(string platform) => LanProtocol.NormalizeKind(platform) switch
    {
        "win" => 0,
        "ios" => 1,
        "android" => 2,
        _ => 9,
    };

    /// <summary>Prefer a hostname; Apple generic labels use friendly family text.</summary>
    public static string DisplayName(string platform, string raw)
    {
        // A usable cleaned name wins. If the name was rejected but the raw text still mentions
        // iPad, the result is iPad. Otherwise it is the platform label, or a generic fallback for
        // unknown kinds.
        var kind = LanProtocol.NormalizeKind(platform);
        var name = CleanName(raw);
        if (kind == "ios" && name.Contains("iPad", StringComparison.OrdinalIgnoreCase) && name.Length > 0)
            return Clip(name);
        if (name.Length > 0) return Clip(name);
        if (kind == "ios" && (raw ?? "").Contains("iPad", StringComparison.OrdinalIgnoreCase)) return "iPad";
        var label = PlatformLabel(kind);
        return label.Length > 0 ? label : "设备";
    }

    public static bool CanAdvertiseEndpoints(string platform)
        => LanProtocol.NormalizeKind(platform) == "win";

    /// <summary>
    /// A port is kept only for win and only when it is in 1–65535. For example, win with 8080 keeps
    /// 8080, while android with 8080 gives 0.
    /// </summary>
    public static int SanitizePort(string platform, int port)
        => CanAdvertiseEndpoints(platform) && port is > 0 and <= 65535 ? port : 0;

    public static IReadOnlyList<string> FilterAddresses(IEnumerable<string?>? addresses)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (addresses is null) return result;
        foreach (var raw in addresses)
        {
            if (result.Count >= MaxAddresses) break;
            if (!IPAddress.TryParse((raw ?? "").Trim(), out var address)) continue;
            if (!LanAddresses.IsShareablePrivate(address)) continue;
            var canonical = address.ToString();
            if (seen.Add(canonical)) result.Add(canonical);
        }
        return result;
    }

    /// <summary>
    /// Returns empty for names that are blank, longer than 40 characters, or that contain @, a
    /// slash, a backslash or any control character. It also returns empty for names starting with
    /// DESKTOP or LAPTOP, two exact fixed labels, and any name containing one fixed term.
    /// </summary>
    private static string CleanName(string raw)
    {
        var name = (raw ?? "").Trim();
        if (name.Length == 0 || name.Length > MaxNameLength) return "";
        if (name.Contains('@', StringComparison.Ordinal)
            || name.Contains('/', StringComparison.Ordinal)
            || name.Contains('\\', StringComparison.Ordinal)
            || name.Contains('\n', StringComparison.Ordinal)) return "";
        foreach (var ch in name) if (char.IsControl(ch)) return "";
        if (name.StartsWith("DESKTOP", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("LAPTOP", StringComparison.OrdinalIgnoreCase)
            || name.Equals("播放器", StringComparison.Ordinal)
            || name.Equals("曾登录的设备", StringComparison.Ordinal)
            || name.Contains("网页", StringComparison.Ordinal)) return "";
        return name;
    }

    private static string Clip(string text)
        => text.Length <= MaxNameLength ? text : text[..MaxNameLength];
}
