/*
 * Gathers everything the notification bell shows in one call: announcements from the public
 * endpoint, plus friends, incoming invites, groups, received folder shares and pending messages
 * from FriendShareClient. The four requests start together and are awaited with Task.WhenAll, so
 * the wait is that of the slowest. Each source gets its own Ok flag, and null lists are replaced
 * by empty ones, so a caller can show partial results when one source fails.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Services;

/// <summary>One call for the bell: public announcements plus the signed-in feeds.</summary>
public sealed class NotificationFeedResult
{
    /// <summary>
    /// The Ok flags tell a failed load apart from an empty one; the matching lists below are empty
    /// in both cases.
    /// </summary>
    public bool AnnouncementsOk { get; init; }
    public bool FriendsOk { get; init; }
    public bool SharesOk { get; init; }
    public bool MessagesOk { get; init; }
    public List<AnnouncementNote> Announcements { get; init; } = new();
    public List<FriendPerson> Friends { get; init; } = new();
    public List<FriendInviteView> Incoming { get; init; } = new();
    public List<FriendGroupView> Groups { get; init; } = new();
    public List<ShareGrantView> Received { get; init; } = new();
    public List<FriendMessageView> Messages { get; init; } = new();
}

/// <summary>
/// Loads public announcements and, when signed in, friends, folder shares, and messages together.
/// </summary>
public static class NotificationFeed
{
    // A notification poll should not hang the bell forever if one endpoint wedges.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Matches announcement JSON case-insensitively with camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Announcements always; friends only with a signed-in token. Each part is tolerant.</summary>
    public static async Task<NotificationFeedResult> LoadAsync(string? token, string apiBaseUrl)
    {
        // All four tasks are created before any await, so they run concurrently; the token,
        // possibly null, is passed unchanged to FriendShareClient.
        var notesTask = LoadAnnouncementsAsync(apiBaseUrl);
        var friendsTask = FriendShareClient.FriendsAsync(token, apiBaseUrl);
        var sharesTask = FriendShareClient.ReceivedAsync(token, apiBaseUrl);
        var pendingTask = FriendShareClient.PendingMessagesAsync(token, apiBaseUrl);
        await Task.WhenAll(notesTask, friendsTask, sharesTask, pendingTask).ConfigureAwait(false);
        // Reading Result after WhenAll has completed returns at once without blocking.
        var notes = notesTask.Result;
        var friends = friendsTask.Result;
        var shares = sharesTask.Result;
        var pending = pendingTask.Result;
        // A null announcement list marks failure (non-200 status, network error, timeout or bad
        // JSON); an empty list means the server sent none.
        return new NotificationFeedResult
        {
            AnnouncementsOk = notes is not null,
            Announcements = notes ?? new List<AnnouncementNote>(),
            FriendsOk = friends.Ok,
            Friends = friends.Friends ?? new List<FriendPerson>(),
            Incoming = friends.Incoming ?? new List<FriendInviteView>(),
            Groups = friends.Groups ?? new List<FriendGroupView>(),
            SharesOk = shares.Ok,
            Received = shares.Grants ?? new List<ShareGrantView>(),
            MessagesOk = pending.Ok,
            Messages = pending.Messages ?? new List<FriendMessageView>()
        };
    }

    private static async Task<List<AnnouncementNote>?> LoadAnnouncementsAsync(string apiBaseUrl)
    {
        try
        {
            using var response = await Http.GetAsync(AccountClient.Root(apiBaseUrl) + "/api/announcements").ConfigureAwait(false);
            // Any status other than 200, including other 2xx codes, is treated as failure.
            if (response.StatusCode != HttpStatusCode.OK) return null;
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty body is parsed as an empty object, which has no announcements array and so
            // gives an empty list rather than an error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (!doc.RootElement.TryGetProperty("announcements", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                return new List<AnnouncementNote>();
            }
            return JsonSerializer.Deserialize<List<AnnouncementNote>>(list, Json) ?? new List<AnnouncementNote>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The client's 20-second timeout surfaces as TaskCanceledException and is handled like
            // a network failure.
            return null;
        }
    }
}
