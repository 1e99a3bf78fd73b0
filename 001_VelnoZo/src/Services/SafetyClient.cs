/*
 * Sends report, block, unblock and account-deletion REST calls, and copies the server's block list
 * into BlockListStore so it can be read when the server cannot. Every call goes through SendAsync,
 * which adds an optional bearer token, writes any body as camel-case JSON and wraps the outcome in
 * a SafetyCall. A success carries the response text in Id, a 404 becomes Unsupported, and other
 * outcomes become Failure with a status code, which is 0 when nothing reached the server. Callers
 * branch on Ok and Missing, and block and unblock still update the local store when Missing is
 * set.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VelnoZo.Data;
using VelnoZo.Models;

namespace VelnoZo.Services;

/// <summary>Report/block REST calls, with local block list fallback when offline.</summary>
public static partial class SafetyClient
{
    /// <summary>
    /// One client is shared by every call. When the 20-second timeout runs out it throws
    /// TaskCanceledException, and SendAsync turns that into a failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Reading ignores case and writing uses camel case, so the anonymous bodies go out with
    /// lowercase keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static Task<SafetyCall> ReportAsync(
        string? token,
        string? apiBaseUrl,
        string targetKind,
        string targetId,
        string reason,
        string note)
    {
        // These property names become the JSON keys kind, id, reason and note.
        var body = new { kind = targetKind, id = targetId, reason, note };
        return SendAsync(token, apiBaseUrl, HttpMethod.Post, "/api/reports", body);
    }

    public static async Task RefreshBlocksAsync(string? token, string? apiBaseUrl)
    {
        var result = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/blocks").ConfigureAwait(false);
        // On failure, or when Missing is set, the local list is left as it is.
        if (!result.Ok || result.Missing) return;
        try
        {
            // An empty or whitespace body is parsed as an empty blocks array, so Replace then
            // receives an empty list.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(result.Id) ? "{\"blocks\":[]}" : result.Id);
            var ids = new List<string>();
            if (doc.RootElement.TryGetProperty("blocks", out var blocks))
            {
                foreach (var item in blocks.EnumerateArray())
                {
                    if (item.TryGetProperty("userId", out var uid))
                    {
                        var id = uid.GetString() ?? "";
                        // Entries with no userId, or with an empty one, are skipped and never
                        // reach the store.
                        if (id.Length > 0) ids.Add(id);
                    }
                }
            }
            BlockListStore.Replace(ids);
        }
        catch (JsonException)
        {
            /* keep local list */
        }
    }

    public static async Task<IReadOnlyList<BlockRow>> BlocksAsync(string? token, string? apiBaseUrl)
    {
        var result = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/blocks").ConfigureAwait(false);
        // Any result that is not Ok falls back to the locally stored ids.
        if (!result.Ok)
        {
            return LocalRows();
        }

        try
        {
            using var doc = JsonDocument.Parse(result.Id);
            var rows = new List<BlockRow>();
            if (doc.RootElement.TryGetProperty("blocks", out var blocks))
            {
                foreach (var item in blocks.EnumerateArray())
                {
                    var row = new BlockRow
                    {
                        UserId = item.TryGetProperty("userId", out var uid) ? (uid.GetString() ?? "") : "",
                        Account = item.TryGetProperty("account", out var acc) ? (acc.GetString() ?? "") : ""
                    };
                    rows.Add(row);
                }
            }

            // Unlike RefreshBlocksAsync, rows that lack a userId are kept here, and their empty
            // UserId is passed to Replace too.
            BlockListStore.Replace(rows.ConvertAll(row => row.UserId));
            return rows;
        }
        catch (JsonException)
        {
            return LocalRows();
        }
    }

    public static async Task<SafetyCall> BlockAsync(string? token, string? apiBaseUrl, string userId)
    {
        // The block is stored locally on success and when Missing is set. Other failures leave the
        // store unchanged and are returned to the caller.
        var result = await SendAsync(token, apiBaseUrl, HttpMethod.Post, "/api/blocks", new { userId }).ConfigureAwait(false);
        if (result.Ok)
        {
            BlockListStore.Add(userId);
        }
        else if (result.Missing)
        {
            /* Older API: keep a local-only block until the upgraded API ships. */
            BlockListStore.Add(userId);
        }

        return result;
    }

    public static async Task<SafetyCall> UnblockAsync(string? token, string? apiBaseUrl, string userId)
    {
        // The id is escaped because it becomes a path segment; a slash inside it would otherwise
        // change the route.
        var path = "/api/blocks/" + Uri.EscapeDataString(userId);
        var result = await SendAsync(token, apiBaseUrl, HttpMethod.Delete, path).ConfigureAwait(false);
        if (result.Ok || result.Missing)
        {
            BlockListStore.Remove(userId);
        }

        return result;
    }

    public static Task<SafetyCall> DeleteMeAsync(string? token, string? apiBaseUrl)
    {
        return SendAsync(token, apiBaseUrl, HttpMethod.Delete, "/api/auth/me");
    }

    /// <summary>
    /// No account names are stored locally, so each row uses the id for both UserId and Account.
    /// </summary>
    private static IReadOnlyList<BlockRow> LocalRows()
    {
        var rows = new List<BlockRow>();
        foreach (var id in BlockListStore.Load())
        {
            rows.Add(new BlockRow { UserId = id, Account = id });
        }

        return rows;
    }

    private static async Task<SafetyCall> SendAsync(
        string? token,
        string? apiBaseUrl,
        HttpMethod method,
        string path,
        object? body = null)
    {
        // The path is joined to the result of AccountClient.Root by plain concatenation.
        using var request = new HttpRequestMessage(method, AccountClient.Root(apiBaseUrl) + path);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body != null)
        {
            var json = JsonSerializer.Serialize(body, Json);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage sent;
        try
        {
            sent = await Http.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // 没连上服务器：Status 为 0，调用方按「没送到」处理（黑名单退回本机列表）。
            return SafetyCall.Failure("网络不好，再试一次", 0);
        }

        // The response is disposed outside the try block, so the catch covers only the send.
        using var response = sent;
        // The body is read before the status is checked, because both the success and the error
        // paths use it.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return SafetyCall.Success(text);
        }

        // A 404 is returned as Unsupported instead of Failure, so callers can treat the endpoint
        // as missing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return SafetyCall.Unsupported();
        }

        // When the detail from AccountFailureDetail is blank, the message holds only the numeric
        // status; otherwise the detail follows it.
        var detail = AccountFailureDetail(text);
        var message = string.IsNullOrWhiteSpace(detail)
            ? $"请求失败（{(int)response.StatusCode}）"
            : $"请求失败（{(int)response.StatusCode}）：{detail}";
        return SafetyCall.Failure(message, (int)response.StatusCode);
    }
}
