/*
 * Recognises YouTube page links and pulls out their video id. IsPage accepts only http or https
 * URLs on a listed host or one of its subdomains; TryGetId then picks the id by link shape and
 * keeps it only if it is 11 letters, digits, dashes or underscores.
 */
namespace VelnoZo.Core;

/// <summary>
/// YouTube pages play in the window's embedded page, not in libmpv: watch, youtu.be, shorts,
/// live and embed links all carry the same 11-character video id.
/// </summary>
public static class YouTubeVideo
{
    private static readonly string[] Hosts = ["youtube.com", "youtu.be", "youtube-nocookie.com"];
    private static readonly string[] IdPaths = ["shorts", "live", "embed", "v"];

    public static bool IsPage(string? url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        var host = uri.Host.ToLowerInvariant();
        // The leading dot makes m.youtube.com match while notyoutube.com does not.
        return Hosts.Any(name => host == name || host.EndsWith("." + name, StringComparison.Ordinal));
    }

    public static bool TryGetId(string? url, out string id)
    {
        id = "";
        if (!IsPage(url))
            return false;
        var uri = new Uri(url!.Trim());
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string candidate;
        if (uri.Host.EndsWith("youtu.be", StringComparison.OrdinalIgnoreCase))
            candidate = segments.FirstOrDefault() ?? "";
        else if (segments.Length == 1 && segments[0] == "watch")
            candidate = QueryValue(uri.Query, "v");
        else if (segments.Length >= 2 && IdPaths.Contains(segments[0]))
            candidate = segments[1];
        else
            return false;
        if (candidate.Length != 11 || !candidate.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return false;
        id = candidate;
        return true;
    }

    private static string QueryValue(string query, string key)
    {
        foreach (var part in query.TrimStart('?').Split('&'))
        {
            var eq = part.IndexOf('=');
            // The first v parameter wins and its value is percent-decoded; a part without = or
            // with an empty key is skipped.
            if (eq > 0 && part[..eq] == key)
                return Uri.UnescapeDataString(part[(eq + 1)..]);
        }
        return "";
    }
}
