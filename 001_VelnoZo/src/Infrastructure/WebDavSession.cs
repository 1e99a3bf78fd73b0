/*
 * Lists WebDAV folders and prepares WebDAV playback. TryList builds the listing URL, sends a Depth
 * 1 PROPFIND, follows up to three redirects itself through WebDavLocation.TryRedirect, and parses
 * the multistatus body. TryProbe is the same call on the base folder with the entries discarded.
 * WebDavPlayback turns a playlist source into the catalog place's playback URL and an
 * Authorization header, preferring the login held for this run over the saved one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>
/// Lists a WebDAV folder with PROPFIND (Depth 1), basic auth only when a login was given,
/// redirects followed only to the same origin. Synchronous: callers run it off the UI thread.
/// </summary>
public static class WebDavSession
{
    const int MaxRedirects = 3;

    public static bool TryProbe(string canonicalBase, string? user, string? pass, TimeSpan timeout, out string? error)
    {
        // An empty relative path lists the base folder, so success shows the URL and login both
        // work.
        return TryList(canonicalBase, "", user, pass, timeout, out _, out error, out _);
    }

    public static bool TryList(string canonicalBase, string relative, string? user, string? pass, TimeSpan timeout,
        out IReadOnlyList<WebDavListed>? entries, out string? error, out bool truncated)
    {
        entries = null;
        truncated = false;
        if (!WebDavLocation.TryListingUrl(canonicalBase, relative, out var url, out var problem)) {
            error = problem;
            return false;
        }
        var auth = WebDavLocation.BasicAuthorization(user ?? "", pass ?? "");
        try {
            // Automatic redirects are off so every hop passes through TryRedirect's check. Cookies
            // are off so nothing carries over between requests.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = timeout };
            for (var hop = 0; ; hop++) {
                // A new request is built on each hop because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), url) {
                    Content = new StringContent(WebDavLocation.PropfindBody, Encoding.UTF8, "application/xml")
                };
                request.Headers.Add("Depth", "1");
                // An empty authorization string means the request goes out with no Authorization
                // header.
                if (auth.Length > 0) {
                    request.Headers.TryAddWithoutValidation("Authorization", auth);
                }
                using var response = http.Send(request);
                var status = (int)response.StatusCode;
                // A 3xx with a Location is followed only while hop is below 3. Example: redirects
                // at hops 0 to 2 are followed, and a fourth 302 falls through and is reported by
                // HttpFailure(302).
                if (status is >= 300 and < 400 && response.Headers.Location is { } location && hop < MaxRedirects) {
                    if (!WebDavLocation.TryRedirect(url, location.OriginalString, out url, out problem)) {
                        error = problem;
                        return false;
                    }
                    continue;
                }
                // PROPFIND normally answers 207 Multi-Status; a plain 200 is accepted too.
                if (status is not (200 or 207)) {
                    error = WebDavLocation.HttpFailure(status);
                    return false;
                }
                using var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
                if (!WebDavLocation.TryReadPropfind(reader.ReadToEnd(), canonicalBase, relative, out var listed, out truncated, out problem)) {
                    error = problem;
                    return false;
                }
                entries = listed;
                error = null;
                return true;
            }
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException) {
            error = WebDavLocation.CertificateError;
        }
        catch (TaskCanceledException) {
            error = "连接超时。";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException) {
            error = "连不上这个 WebDAV。";
        }
        return false;
    }
}

/// <summary>A remembered WebDAV file as the player opens it: its https URL and, with a login, the Authorization header.</summary>
public static class WebDavPlayback
{
    public static bool TryResolve(string source, out string browseUrl, out string? header, out string? authFail)
    {
        browseUrl = "";
        header = null;
        authFail = null;
        // A source that is not a remembered-place playlist reference fails before any store is
        // read.
        if (!WebDavLocation.TryParsePlaylist(source, out var id, out var relative)) {
            authFail = "这个文件不能播放。";
            return false;
        }
        try {
            var place = WebDavStores.OpenCatalog().Find(id);
            if (place is null) {
                authFail = "这个网盘已经不在列表里了。";
                return false;
            }
            if (!WebDavLocation.TryPlaybackUrl(place.BaseUrl, relative, out browseUrl, out var error)) {
                authFail = error;
                return false;
            }
            // The login held for this run is used first, then the saved one; with neither, no
            // header is produced.
            WebDavSecret? secret = WebDavSessionSecrets.TryGet(id, out var held) ? held
                : WebDavStores.OpenCredentials().TryLoad(id, out var saved) ? saved : null;
            var auth = secret is null ? "" : WebDavLocation.BasicAuthorization(secret.Username, secret.Password);
            // The header is returned as a full "Authorization: ..." line.
            header = auth.Length == 0 ? null : "Authorization: " + auth;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
            authFail = "读不了已保存的网盘。";
            return false;
        }
    }
}
