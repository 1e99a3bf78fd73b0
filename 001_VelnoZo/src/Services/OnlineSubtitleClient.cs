/*
 * Searches for and downloads subtitle files, trying the app's own server first and falling back to
 * the OpenSubtitles REST API. Search parses the query with OnlineSubtitle, asks the server
 * catalog, then uses status, message and item count to decide whether to return that page or run
 * SearchPublic. Download fetches the server file and, when the server is closed or unreachable,
 * calls DownloadPublic, which requests a link, checks its host and fetches it. Both download paths
 * unpack the bytes and write them into a per-user cache folder. Every HTTP call is synchronous
 * over one shared 30-second client, and failures end as a message rather than an exception.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Services;

/// <summary>One page of subtitle results or a plain Chinese message line.</summary>
public sealed class OnlineSubtitlePage
{
    /// <summary>
    /// Ok means the source answered; it can be true with no items and a no-results message.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<OnlineSubtitleHit> Items { get; init; } = Array.Empty<OnlineSubtitleHit>();
}

/// <summary>A cached local subtitle file, or a Chinese line when nothing can be loaded.</summary>
public sealed class OnlineSubtitleDownload
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Full path of the cached file, set only when Ok is true.
    /// </summary>
    public string Path { get; init; } = "";
}

/// <summary>
/// Subtitles from the app's own server over HTTPS, with OpenSubtitles as a public fallback.
/// </summary>
public static class OnlineSubtitleClient
{
    /// <summary>
    /// Its 30-second timeout surfaces as TaskCanceledException, which every caller below catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Local folder where downloaded subtitles are cached.</summary>
    public static string CacheDirectory()
    {
        // Only builds the path; the download methods create the folder before writing.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelnoZo",
            "Subtitles");
    }

    /// <summary>Server catalog search with public fallback. <paramref name="season"/> and
    /// <paramref name="episode"/> override the values parsed from the query.</summary>
    public static OnlineSubtitlePage Search(
        string apiBaseUrl,
        string query,
        string movieHash,
        int? season = null,
        int? episode = null)
    {
        // ParseQuery separates a season and episode from the free text; explicit arguments
        // override the parsed values through ??.
        var parsed = OnlineSubtitle.ParseQuery(query);
        var text = parsed.Text;
        if (text.Length == 0)
        {
            return new OnlineSubtitlePage { Message = OnlineSubtitle.NeedQuery };
        }
        var explicitSeason = season ?? parsed.Season;
        var explicitEpisode = episode ?? parsed.Episode;
        // The normalized hash goes both into the server path and into each public search pass.
        var hash = OnlineSubtitle.NormalizeHash(movieHash);
        var path = OnlineSubtitle.HouseSearchPath(text, hash, explicitSeason, explicitEpisode);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, AccountClient.Root(apiBaseUrl) + path);
            // Synchronous Send blocks the calling thread for up to the timeout on each request.
            using var response = Http.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A body that is not a readable catalog goes to the public search with the offline
            // message, whatever the status code.
            if (!OnlineSubtitle.TryParseCatalog(body, out var message, out var items))
            {
                return SearchPublic(text, hash, explicitSeason, explicitEpisode, OnlineSubtitle.Offline);
            }
            // For a non-200 reply without a server message, 503 is read as the feature being
            // disabled and any other status as offline.
            var ok = response.StatusCode == HttpStatusCode.OK;
            if (!ok && message.Length == 0)
            {
                message = response.StatusCode == HttpStatusCode.ServiceUnavailable
                    ? OnlineSubtitle.NotEnabled
                    : OnlineSubtitle.Offline;
            }
            // Only an OK reply with zero items and no message gets the no-results text.
            if (ok && items.Count == 0 && message.Length == 0)
            {
                message = OnlineSubtitle.NoResults;
            }
            var result = new OnlineSubtitlePage
            {
                Ok = ok,
                Message = message,
                Items = OnlineSubtitle.Order(items)
            };
            // Any items are returned; if the message was the disabled one, it is dropped and the
            // page is marked Ok so results show without that notice.
            if (result.Items.Count > 0)
            {
                return result.Message != OnlineSubtitle.NotEnabled
                    ? result
                    : new OnlineSubtitlePage { Ok = true, Items = result.Items };
            }
            // An OK page with no items ends here, so a genuine empty result does not trigger the
            // public search.
            if (result.Ok && result.Message != OnlineSubtitle.NotEnabled) return result;
            // Disabled server and no public key in the environment: the public search is skipped.
            if (result.Message == OnlineSubtitle.NotEnabled && !HasPublicKey())
            {
                return new OnlineSubtitlePage { Message = OnlineSubtitle.NotEnabled };
            }
            // Remaining cases, such as a non-OK reply with no items, try the public source and
            // pass along the server message for ClosedOr.
            return SearchPublic(text, hash, explicitSeason, explicitEpisode, result.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network errors and timeouts on the server request go to the public search as
            // offline.
            return SearchPublic(text, hash, explicitSeason, explicitEpisode, OnlineSubtitle.Offline);
        }
    }

    /// <summary>Public fallback search, one request per pass until a pass returns results.</summary>
    private static OnlineSubtitlePage SearchPublic(
        string query,
        string hash,
        int? season,
        int? episode,
        string houseMessage)
    {
        try
        {
            IReadOnlyList<OnlineSubtitleHit> items = Array.Empty<OnlineSubtitleHit>();
            // Each pass supplies its own hash, season and episode; the loop stops at the first
            // pass with results, so later passes are requested only after earlier ones come back
            // empty.
            foreach (var pass in OnlineSubtitle.SearchPasses(hash, season, episode))
            {
                var url = "https://api.opensubtitles.com/api/v1/subtitles?"
                          + OnlineSubtitle.UpstreamSearchQuery(query, pass.Hash, pass.Season, pass.Episode);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddPublicHeaders(request);
                using var response = Http.Send(request);
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // A failed status on any pass abandons the remaining passes and reports the server
                // message, or offline when there was none.
                if (!response.IsSuccessStatusCode) return ClosedOr(houseMessage, OnlineSubtitle.Offline);
                items = OnlineSubtitle.ParseUpstream(body);
                if (items.Count > 0) break;
            }
            // Reached only when every request succeeded; items holds the last pass's results and
            // is empty when all passes were empty.
            return new OnlineSubtitlePage { Ok = true, Items = items, Message = items.Count == 0 ? OnlineSubtitle.NoResults : "" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            return ClosedOr(houseMessage, OnlineSubtitle.Offline);
        }
    }

    /// <summary>
    /// Keeps the server's disabled notice in front; otherwise shows the server message, or the
    /// fallback when it is empty. For example, an empty houseMessage with Offline as fallback
    /// returns Offline.
    /// </summary>
    private static OnlineSubtitlePage ClosedOr(string houseMessage, string fallback)
    {
        if (houseMessage == OnlineSubtitle.NotEnabled)
        {
            return new OnlineSubtitlePage { Message = OnlineSubtitle.NotEnabled };
        }
        return new OnlineSubtitlePage { Message = string.IsNullOrEmpty(houseMessage) ? fallback : houseMessage };
    }

    /// <summary>Server file first; falls back to the public source when the server is closed or unreachable.</summary>
    public static OnlineSubtitleDownload Download(string apiBaseUrl, OnlineSubtitleHit hit)
    {
        // An id that TryFileId rejects is reported as no results without any request.
        if (!OnlineSubtitle.TryFileId(hit.FileId, out var fileId))
        {
            return new OnlineSubtitleDownload { Message = OnlineSubtitle.NoResults };
        }
        // A name whose format FormatOf does not recognize is refused before any download.
        if (OnlineSubtitle.FormatOf(hit.FileName) is null)
        {
            return new OnlineSubtitleDownload { Message = OnlineSubtitle.BadFormat };
        }
        try
        {
            // The raw id string is escaped into the URL path.
            using var request = new HttpRequestMessage(HttpMethod.Get, AccountClient.Root(apiBaseUrl) + "/api/subtitles/file/" + Uri.EscapeDataString(hit.FileId));
            using var response = Http.Send(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var message = OnlineSubtitle.Offline;
                // A message from the server's JSON takes priority; otherwise 415 maps to bad
                // format and any other status stays offline.
                if (OnlineSubtitle.TryParseCatalog(body, out var serverMessage, out _) && serverMessage.Length > 0)
                {
                    message = serverMessage;
                }
                else if (response.StatusCode == HttpStatusCode.UnsupportedMediaType)
                {
                    message = OnlineSubtitle.BadFormat;
                }
                // The disabled message or a 503 goes to the public download; other failures are
                // returned directly.
                if (message == OnlineSubtitle.NotEnabled || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return DownloadPublic(hit);
                }
                return new OnlineSubtitleDownload
                {
                    Message = message == OnlineSubtitle.NotEnabled
                        ? "这条字幕没下下来，换一条试试。"
                        : message
                };
            }
            // The body is read as bytes only after a 200.
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // Empty bodies and bodies over 2,000,000 bytes are reported as offline and never reach
            // the cache.
            if (bytes.Length == 0 || bytes.Length > 2_000_000)
            {
                return new OnlineSubtitleDownload { Message = OnlineSubtitle.Offline };
            }
            // Name preference: the RFC 5987 filename*, then the plain filename, then the hit's own
            // name; spaces and quotes are trimmed.
            var name = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName
                       ?? hit.FileName;
            name = name.Trim().Trim('"');
            // A header name in an unrecognized format falls back to the hit's name.
            if (OnlineSubtitle.FormatOf(name) is null) name = hit.FileName;
            if (OnlineSubtitle.FormatOf(name) is null)
            {
                return new OnlineSubtitleDownload { Message = OnlineSubtitle.BadFormat };
            }
            // Unpack yields the bytes and name to cache; any failure is shown as bad format.
            var unpacked = OnlineSubtitle.Unpack(bytes, name);
            if (!unpacked.Ok)
            {
                return new OnlineSubtitleDownload { Message = OnlineSubtitle.BadFormat };
            }
            var folder = CacheDirectory();
            Directory.CreateDirectory(folder);
            // The cache name combines the hit id with the unpacked name, and WriteAllBytes
            // overwrites an earlier copy at that path.
            var file = Path.Combine(folder, OnlineSubtitle.CacheFileName(hit.FileId, unpacked.FileName));
            File.WriteAllBytes(file, unpacked.Bytes);
            return new OnlineSubtitleDownload { Ok = true, Path = file };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // Network errors, timeouts and cache-write errors all fall back to the public
            // download, so a local disk error leads to a second download attempt.
            return DownloadPublic(hit);
        }
    }

    /// <summary>Public download: asks for a link, fetches it from an allowed host, and unpacks it into the cache.</summary>
    private static OnlineSubtitleDownload DownloadPublic(OnlineSubtitleHit hit)
    {
        // The parsed numeric id is needed here because it goes into the JSON request body.
        if (!OnlineSubtitle.TryFileId(hit.FileId, out var fileId))
        {
            return new OnlineSubtitleDownload { Message = OnlineSubtitle.NoResults };
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.opensubtitles.com/api/v1/download");
            AddPublicHeaders(request);
            // The JSON body is built by hand, with the id formatted using the invariant culture.
            request.Content = new StringContent(
                "{\"file_id\":" + fileId.ToString(CultureInfo.InvariantCulture) + "}",
                Encoding.UTF8,
                "application/json");
            using var response = Http.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new OnlineSubtitleDownload { Message = "这条字幕没下下来，换一条试试。" };
            }
            using var doc = JsonDocument.Parse(body);
            // A missing link becomes empty and then fails Uri.TryCreate; a missing file_name falls
            // back to the hit's name.
            var link = doc.RootElement.TryGetProperty("link", out var linkElement) ? linkElement.GetString() ?? "" : "";
            var name = doc.RootElement.TryGetProperty("file_name", out var nameElement) ? nameElement.GetString() ?? "" : hit.FileName;
            // The returned link is fetched only if it passes AllowedSubtitleHost.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var linkUri) || !AllowedSubtitleHost(linkUri))
            {
                return new OnlineSubtitleDownload { Message = "这条字幕没下下来，换一条试试。" };
            }
            using var fileRequest = new HttpRequestMessage(HttpMethod.Get, linkUri);
            // The file request carries only the user agent, not the Api-Key.
            fileRequest.Headers.UserAgent.ParseAdd("VelnoZo/1.0");
            using var fileResponse = Http.Send(fileRequest);
            if (fileResponse.StatusCode != HttpStatusCode.OK)
            {
                return new OnlineSubtitleDownload { Message = "这条字幕没下下来，换一条试试。" };
            }
            var bytes = fileResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var unpacked = OnlineSubtitle.Unpack(bytes, name);
            if (!unpacked.Ok)
            {
                // Unpack's TooLarge flag is reported as offline, like the size limit in Download;
                // other unpack failures are reported as bad format.
                return new OnlineSubtitleDownload
                {
                    Message = unpacked.TooLarge ? OnlineSubtitle.Offline : OnlineSubtitle.BadFormat
                };
            }
            var folder = CacheDirectory();
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, OnlineSubtitle.CacheFileName(hit.FileId, unpacked.FileName));
            File.WriteAllBytes(file, unpacked.Bytes);
            return new OnlineSubtitleDownload { Ok = true, Path = file };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException)
        {
            return new OnlineSubtitleDownload { Message = "这条字幕没下下来，换一条试试。" };
        }
    }

    /// <summary>
    /// A value of only whitespace counts as no key.
    /// </summary>
    private static bool HasPublicKey()
    {
        var key = (Environment.GetEnvironmentVariable("OPENSUBTITLES_API_KEY") ?? "").Trim();
        return key.Length > 0;
    }

    /// <summary>Public fallback headers: official Api-Key only from environment, never bundled.</summary>
    private static void AddPublicHeaders(HttpRequestMessage request)
    {
        request.Headers.UserAgent.ParseAdd("VelnoZo/1.0");
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        var key = (Environment.GetEnvironmentVariable("OPENSUBTITLES_API_KEY") ?? "").Trim();
        // Every public request carries an Api-Key header, with an empty value when the variable is
        // unset.
        request.Headers.TryAddWithoutValidation("Api-Key", key);
    }

    /// <summary>HTTPS OpenSubtitles hosts only, without user info.</summary>
    private static bool AllowedSubtitleHost(Uri uri)
    {
        // Only absolute https URIs pass; http and any other scheme are refused.
        if (!uri.IsAbsoluteUri || !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        // IdnHost gives the ASCII (punycode) form, and the trailing dot is removed, so
        // "DL.OpenSubtitles.com." compares as "dl.opensubtitles.com". The suffix checks include
        // the leading dot, so "xopensubtitles.com" does not match.
        var host = uri.IdnHost.Trim().TrimEnd('.').ToLowerInvariant();
        return host == "opensubtitles.com" || host.EndsWith(".opensubtitles.com", StringComparison.Ordinal)
               || host == "opensubtitles.org" || host.EndsWith(".opensubtitles.org", StringComparison.Ordinal);
    }
}

/// <summary>
/// Result of one server call: success with the response body, a missing endpoint, or a failure
/// carrying a message and status.
/// </summary>
public sealed class SafetyCall
{
    public bool Ok { get; init; }
    public int Status { get; init; }
    /// <summary>
    /// Set only by Unsupported, which lets callers tell a missing endpoint apart from other
    /// refusals that carry 404.
    /// </summary>
    public bool Missing { get; init; }
    public string Message { get; init; } = "";
    public string Id { get; init; } = "";

    // 成功时 Id 里放的是服务器回的正文（列表接口再从里面读）。
    public static SafetyCall Success(string body) => new() { Ok = true, Status = 200, Id = body ?? "" };

    // 旧版服务器还没有这个接口。
    public static SafetyCall Unsupported() => new() { Status = 404, Missing = true, Message = "服务器还不支持这个功能。" };

    // status：服务器拒绝时的状态码；0 是没送到服务器。
    public static SafetyCall Failure(string message, int status) => new() { Status = status, Message = message ?? "" };
}

/// <summary>
/// Pairs a user id with an account string; both default to empty.
/// </summary>
public sealed class BlockRow
{
    public string UserId { get; init; } = "";
    public string Account { get; init; } = "";
}
