/*
 * Checks a JSON remote-control request and rewrites it as a small canonical JSON object.
 * TryNormalize requires an object body, resolves the target device, accepts only listed actions,
 * then lets TryPlay, TrySeek or TryLevel add their checked fields to the same dictionary before
 * serialising it and enforcing the 2 KB limit. Unrecognised properties are dropped because only
 * known keys are copied. MatchesPlatform separately decides whether a device platform should
 * receive a command aimed at a given target.
 */
using System.Text.Json;

namespace VelnoZo.Core;

public static class BotCommand
{
    public const int MaxJsonLength = 2 * 1024;
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    public static bool TryNormalize(JsonElement body, out string target, out string canonical, out string error)
    {
        // Target defaults to phone, including on failure paths, since TryTarget replaces it only
        // with a listed value.
        target = "phone";
        canonical = "";
        error = "";
        if (body.ValueKind != JsonValueKind.Object)
        {
            error = "请求不是 JSON";
            return false;
        }
        if (!TryTarget(body, out target, out error))
            return false;

        // A missing or non-string action becomes empty and so fails the list check below.
        var action = Text(body, "action").ToLowerInvariant();
        if (action is not ("pause" or "resume" or "toggle" or "volume" or "status" or "stop" or "next"
            or "seek" or "play" or "previous" or "playlist"))
        {
            error = "没有这个动作";
            return false;
        }

        // Insertion order fixes the serialised key order, so action always comes first.
        var values = new Dictionary<string, object?> { ["action"] = action };
        if (action == "play" && !TryPlay(body, values, out error))
            return false;
        if (action == "seek" && !TrySeek(body, values, out error))
            return false;
        if (action == "volume" && !TryLevel(body, values, out error))
            return false;

        // Default serializer options escape non-ASCII chars, so a name or source with such chars
        // grows and can pass MaxJsonLength sooner than its length suggests.
        canonical = JsonSerializer.Serialize(values);
        if (canonical.Length > MaxJsonLength)
        {
            error = "指令太长";
            canonical = "";
            return false;
        }
        return true;
    }

    public static bool TryHttp(string text, out string url, out string error)
    {
        url = "";
        error = "";
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            error = "缺少要播放的地址";
            return false;
        }
        if (trimmed.Length > 8192)
        {
            error = "这个链接太长";
            return false;
        }
        // Requires an absolute http or https URL with a host; the trimmed input text is kept, not
        // the Uri's normalised form.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.Host))
        {
            error = "这个链接不能播放";
            return false;
        }
        url = trimmed;
        return true;
    }

    private static bool TryTarget(JsonElement body, out string target, out string error)
    {
        target = "phone";
        error = "";
        // A missing or null target keeps the default phone; an empty string does the same below.
        if (!body.TryGetProperty("target", out var raw) || raw.ValueKind == JsonValueKind.Null)
            return true;
        if (raw.ValueKind != JsonValueKind.String)
        {
            error = "没有这个设备";
            return false;
        }
        var value = (raw.GetString() ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0 || value == "phone")
            return true;
        if (value == "android" || value == "ios" || value == "windows" || value == "any")
        {
            target = value;
            return true;
        }
        error = "没有这个设备";
        return false;
    }

    /// <summary>
    /// Only the three known platform names can match. For example, target phone matches android and
    /// ios but not windows, any matches all three, and android matches only android.
    /// </summary>
    public static bool MatchesPlatform(string target, string platform)
    {
        if (platform is not ("android" or "ios" or "windows"))
            return false;
        if (target == "any")
            return true;
        if (target == "phone")
            return platform is "android" or "ios";
        return string.Equals(target, platform, StringComparison.Ordinal);
    }

    private static bool TryPlay(JsonElement body, Dictionary<string, object?> values, out string error)
    {
        error = "";
        var present = false;
        // Play needs at least one of playlistIndex (0 to 499), name or source; every one present
        // must be valid, and all valid ones are kept together.
        if (body.TryGetProperty("playlistIndex", out var index) && index.ValueKind != JsonValueKind.Null)
        {
            if (index.ValueKind != JsonValueKind.Number || !index.TryGetInt32(out var number) || number < 0 || number > 499)
            {
                error = "列表里没有这一条";
                return false;
            }
            values["playlistIndex"] = number;
            present = true;
        }
        if (body.TryGetProperty("name", out var rawName) && rawName.ValueKind != JsonValueKind.Null)
        {
            if (rawName.ValueKind != JsonValueKind.String || !TryName(rawName.GetString() ?? "", out var name, out error))
            {
                // A non-string name leaves error empty, so this supplies the message; otherwise
                // TryName's own message is kept.
                if (error.Length == 0) error = "没有这个名字";
                return false;
            }
            values["name"] = name;
            present = true;
        }
        if (body.TryGetProperty("source", out var source) && source.ValueKind != JsonValueKind.Null)
        {
            if (source.ValueKind != JsonValueKind.String || !TryHttp(source.GetString() ?? "", out var url, out error))
                return false;
            values["source"] = url;
            present = true;
        }

        if (present) return true;
        error = "缺少要播放的地址";
        return false;
    }

    /// <summary>
    /// Seconds and delta may both be given; each present one must pass TryOffset, and at least one
    /// is required.
    /// </summary>
    private static bool TrySeek(JsonElement body, Dictionary<string, object?> values, out string error)
    {
        error = "";
        var present = false;
        if (body.TryGetProperty("seconds", out var seconds) && seconds.ValueKind != JsonValueKind.Null)
        {
            if (!TryOffset(seconds, out var value))
            {
                error = "缺少时间";
                return false;
            }
            values["seconds"] = value;
            present = true;
        }
        if (body.TryGetProperty("delta", out var delta) && delta.ValueKind != JsonValueKind.Null)
        {
            if (!TryOffset(delta, out var value))
            {
                error = "缺少时间";
                return false;
            }
            values["delta"] = value;
            present = true;
        }

        if (present) return true;
        error = "缺少时间";
        return false;
    }

    private static bool TryLevel(JsonElement body, Dictionary<string, object?> values, out string error)
    {
        error = "";
        // Fractional levels such as 50.5 fail TryGetInt32 and are rejected, as are values outside
        // 0 to 100.
        if (!body.TryGetProperty("level", out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number < 0 || number > 100)
        {
            error = "缺少音量";
            return false;
        }
        values["level"] = number;
        return true;
    }

    private static bool TryOffset(JsonElement element, out double value)
    {
        value = 0;
        // Limits offsets to one day either way; for example 12.34567 is stored as 12.346.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out value) || !double.IsFinite(value) || Math.Abs(value) > 86_400)
            return false;
        value = Math.Round(value, 3);
        return true;
    }

    private static bool TryName(string text, out string name, out string error)
    {
        name = text.Trim();
        error = "";
        if (name.Length == 0)
        {
            error = "没有这个名字";
            return false;
        }
        if (name.Length > 80)
        {
            error = "名字太长";
            return false;
        }
        // Any control char, tabs and newlines included, rejects the name.
        foreach (var c in name)
        {
            if (char.IsControl(c))
            {
                error = "没有这个名字";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns empty for a missing or non-string property, which callers treat as invalid.
    /// </summary>
    private static string Text(JsonElement body, string name)
    {
        if (!body.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return "";
        return (value.GetString() ?? "").Trim();
    }
}
