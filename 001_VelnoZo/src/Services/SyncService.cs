/*
 * Pulls and pushes a sync catalog over authenticated HTTP, and returns null instead of throwing
 * whenever anything goes wrong. Both public methods share SendAsync. It requires a non-blank
 * token, sends an optional JSON body, asks SyncMerge.AcceptsStatus whether the status code is
 * usable, and deserializes the text into a SyncCatalog.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelnoZo.Core;

namespace VelnoZo.Services
{
    public static class SyncService
    {
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        public static Task<SyncCatalog> PullAsync(string apiBaseUrl, string token, CancellationToken cancellation)
        {
            return SendAsync(HttpMethod.Get, "/api/sync/pull", apiBaseUrl, token, null, cancellation);
        }
        public static Task<SyncCatalog> PushAsync(
            string apiBaseUrl,
            string token,
            SyncPush push,
            CancellationToken cancellation)
        {
            return SendAsync(HttpMethod.Post, "/api/sync/push", apiBaseUrl, token, push, cancellation);
        }
        private static async Task<SyncCatalog> SendAsync(
            HttpMethod method,
            string path,
            string apiBaseUrl,
            string token,
            SyncPush push,
            CancellationToken cancellation)
        {
            // Without a token no request is made, and callers get the same null as for a network
            // error.
            if (string.IsNullOrWhiteSpace(token)) return null;
            // Cancellation, timeouts, network errors and malformed JSON are all caught below and
            // returned as null, so callers cannot tell them apart.
            try
            {
                using (var request = new HttpRequestMessage(
                    method,
                    AccountClient.Root(apiBaseUrl) + path))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer",
                        token);
                    // Only PushAsync supplies a body; PullAsync sends a GET with no content.
                    if (push != null)
                    {
                        var body = JsonSerializer.Serialize(push, Json);
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }
                    using (var response = await Http.SendAsync(request, cancellation).ConfigureAwait(false))
                    {
                        // Whether a status counts is decided by SyncMerge.AcceptsStatus, not by
                        // IsSuccessStatusCode. A rejected status returns null before the body is
                        // read.
                        if (!SyncMerge.AcceptsStatus((int)response.StatusCode)) return null;
                        var text = await response.Content.ReadAsStringAsync(cancellation)
                            .ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(text)) return null;
                        // A body that is the JSON literal null also deserializes to null.
                        return JsonSerializer.Deserialize<SyncCatalog>(text, Json);
                    }
                }
            }
            catch { return null; }
        }
    }
}
