using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VelnoZo.Core;
using VelnoZo.Data;

namespace VelnoZo.Services;

/// <summary>Calls the VPS sign-in endpoint. No session means ordinary playback stays available.</summary>
public static class AccountClient
{
    /// <summary>
    /// One shared client for every call. Its 20s Timeout is the only bound on calls made without a
    /// cancellation token. A timeout surfaces as TaskCanceledException, which those methods catch.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// A blank deviceId is left out of the request body entirely, not sent as an empty string.
    /// </summary>
    public static Task<AccountCall> LoginAsync(string account, string password, string apiBaseUrl,
        CancellationToken cancellation = default, string? deviceId = null) =>
        PostAsync("/api/auth/login", account, password, apiBaseUrl, cancellation, deviceId);

    /// <summary>
    /// Ends this device's login token on the VPS, then clears the local session.
    /// A 204 or a 401 counts as confirmed. Server or network trouble still clears
    /// locally. Returns a note when the sign-out was not confirmed;
    /// null = fully done.
    /// </summary>
    public static async Task<string?> LogoutAsync(AccountSession session, string apiBaseUrl)
    {
        string? warning = null;
        // The bare catch turns any failure, including a timeout, into the warning only. It never
        // skips the local clear below.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Root(apiBaseUrl) + "/api/auth/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            // Bounded by the shared client's 20s ceiling; no cancel token.
            using var response = await Http.SendAsync(request);
            // Anything other than a confirmed sign-out deserves a word.
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent
                && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                warning = "本机已退出。暂时没有确认这次退出。";
        }
        catch
        {
            // Couldn't reach the server or read its response.
            warning = "本机已退出。暂时没有确认这次退出。";
        }

        // Local clear in every path.
        AccountSession.Clear();
        return warning;
    }

    /// <summary>
    /// Asks the VPS whether the saved session still works. Distinguishing network
    /// trouble (keep the login) from 401 (clear the login) is what keeps ordinary
    /// offline playback useful.
    /// </summary>
    public static async Task<AccountCall> MeAsync(string token, string apiBaseUrl)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Root(apiBaseUrl) + "/api/auth/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Bounded by the singleton client's 20s ceiling (see HttpClient.Timeout).
            using var response = await Http.SendAsync(request);
            // 401 is the only status that tells the caller to drop the login. Other non-200 codes
            // are passed on as they are, so the caller can tell them apart.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new AccountCall { Ok = false, Status = 401 };
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return new AccountCall { Ok = false, Status = (int)response.StatusCode };

            var enabled = false;
            var account = "";
            var accountId = "";
            var nickname = "";
            var avatarId = "";
            var lanKey = "";
            var text = await response.Content.ReadAsStringAsync();
            // A 200 with an empty body still counts as Ok. Every field stays empty and
            // GrokBotEnabled stays false.
            if (!string.IsNullOrWhiteSpace(text))
            {
                using var document = JsonDocument.Parse(text);
                // An absent or non-boolean field means "not now" for this VPS.
                if (document.RootElement.TryGetProperty("grokBotEnabled", out var value)
                    && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False))
                {
                    enabled = value.GetBoolean();
                }
                // Only string fields are taken; anything else stays empty.
                if (document.RootElement.TryGetProperty("account", out var accountValue)
                    && accountValue.ValueKind == JsonValueKind.String)
                {
                    account = accountValue.GetString() ?? "";
                }
                if (document.RootElement.TryGetProperty("accountId", out var accountIdValue)
                    && accountIdValue.ValueKind == JsonValueKind.String)
                {
                    accountId = accountIdValue.GetString() ?? "";
                }
                if (document.RootElement.TryGetProperty("nickname", out var nameValue)
                    && nameValue.ValueKind == JsonValueKind.String)
                {
                    // The same PublishNickname rule runs on login, profile and /me replies, so all
                    // three paths show the nickname alike.
                    nickname = SidebarCopy.PublishNickname(nameValue.GetString());
                }
                if (document.RootElement.TryGetProperty("avatarId", out var avatarValue)
                    && avatarValue.ValueKind == JsonValueKind.String)
                {
                    // Unknown or missing resolves to the default, so every
                    // device lands on the same icon.
                    avatarId = AccountAvatar.Resolve(avatarValue.GetString());
                }
                if (document.RootElement.TryGetProperty("lanKey", out var keyValue)
                    && keyValue.ValueKind == JsonValueKind.String)
                {
                    lanKey = keyValue.GetString() ?? "";
                }
            }
            return new AccountCall
            {
                Ok = true, Status = 200, Account = account, AccountId = accountId, Nickname = nickname,
                AvatarId = avatarId, LanKey = lanKey, GrokBotEnabled = enabled
            };
        }
        // Network, timeout and parse failures report status 0: the request never
        // finished, which is not the same as being signed out.
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these three exception types become status 0; any other exception reaches the
            // caller.
            return new AccountCall { Ok = false, Status = 0 };
        }
    }

    /// <summary>
    /// Changes only the public nickname; the user-id stays untouched.
    /// Callers re-derive account/nickname from the reply rather than guess.
    /// </summary>
    public static Task<AccountCall> UpdateNicknameAsync(string token, string nickname, string apiBaseUrl) =>
        UpdateProfileAsync(token, nickname, null, apiBaseUrl);

    /// <summary>
    /// Changes the public nickname and/or account avatar. Either field may be
    /// omitted from the request; the server keeps the account id unchanged.
    /// <paramref name="nickname"/> is re-read against
    /// <see cref="SidebarCopy"/>'s rule when it comes back. Avatar ids are
    /// resolved the same way; an unknown one falls back to the default.
    /// </summary>
    public static async Task<AccountCall> UpdateProfileAsync(string token, string? nickname, string? avatarId, string apiBaseUrl)
    {
        try
        {
            // The body shape depends on which arguments are non-null. ("n", null) gives
            // {"nickname":"n"}, (null, "a") gives {"avatarId":"a"}, and both together give both
            // fields. When both are null the body is {"nickname":null}, because the serializer
            // writes nulls by default.
            object body = avatarId is null
                ? new { nickname }
                : nickname is null
                    ? new { avatarId }
                    : new { nickname, avatarId };
            var json = JsonSerializer.Serialize(body);
            using var request = new HttpRequestMessage(HttpMethod.Patch, Root(apiBaseUrl) + "/api/auth/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // Bounded by the singleton client's 20s ceiling (see HttpClient.Timeout).
            using var response = await Http.SendAsync(request);
            // The body is read before the status check, so a failure reply's own message can reach
            // ProfileFailure.
            var text = await response.Content.ReadAsStringAsync();
            var message = "";
            var savedName = "";
            var savedAvatar = "";
            if (!string.IsNullOrWhiteSpace(text))
            {
                // A body that isn't JSON leaves message empty, and the status alone then picks the
                // failure text.
                try
                {
                    using var document = JsonDocument.Parse(text);
                    // The server's own copy is reused verbatim for failures.
                    if (document.RootElement.TryGetProperty("message", out var value)
                        && value.ValueKind == JsonValueKind.String)
                        message = value.GetString() ?? "";
                    if (document.RootElement.TryGetProperty("nickname", out var nick)
                        && nick.ValueKind == JsonValueKind.String)
                        savedName = SidebarCopy.PublishNickname(nick.GetString());
                    if (document.RootElement.TryGetProperty("avatarId", out var avatar)
                        && avatar.ValueKind == JsonValueKind.String)
                        savedAvatar = AccountAvatar.Resolve(avatar.GetString());
                }
                catch (JsonException) { message = ""; }
            }
            // On 200 the server's echoed values win. When a value is absent, the one that was sent
            // is used instead, passed through the same nickname and avatar rules.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                return new AccountCall
                {
                    Ok = true, Status = 200,
                    Nickname = savedName.Length > 0 ? savedName : SidebarCopy.PublishNickname(nickname),
                    AvatarId = savedAvatar.Length > 0 ? savedAvatar : AccountAvatar.Resolve(avatarId),
                    Message = savedAvatar.Length > 0 || avatarId is not null ? "已保存" : "已保存"
                };
            // Any non-200 reply is a failure, even if the body echoed a nickname or avatar.
            var status = (int)response.StatusCode;
            return new AccountCall
            {
                Ok = false, Status = status,
                Message = SidebarCopy.ProfileFailure(status, message)
            };
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException)
        {
            // A network hiccup is reported as such, not as a bad nickname.
            return new AccountCall
            {
                Ok = false, Status = 0,
                Message = SidebarCopy.ProfileFailure(0, null)
            };
        }
    }

    /// <summary>
    /// Singapore wall-clock text for the device table. The server keeps UTC.
    /// If neither time zone id is known the result is "" (caller still renders
    /// the name and status) instead of guessing from the local machine.
    /// </summary>
    private static string FormatSingapore(string utc)
    {
        // An unparseable value gives "" instead of throwing. RoundtripKind keeps the offset in the
        // text. For example, 16:30 UTC renders as 00:30 on the next day, since Singapore is UTC+8.
        if (!DateTimeOffset.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var instant)) return "";
        TimeZoneInfo zone;
        // The IANA id is tried first. The Windows-style id is tried only when this machine doesn't
        // know the IANA one.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Singapore"); }
        catch (TimeZoneNotFoundException)
        {
            try { zone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"); }
            catch (TimeZoneNotFoundException) { return ""; }
        }
        return TimeZoneInfo.ConvertTime(instant, zone)
            .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every device on this account, as display text and as rows.
    /// A bad token (401) means "sign in again" instead of a generic sorry.
    /// </summary>
    public static async Task<AccountDeviceList> DevicesAsync(string token, string apiBaseUrl, string? deviceId = null)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Root(apiBaseUrl) + "/api/auth/devices");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The client's own device key lets the VPS tell which device is asking.
            var own = (deviceId ?? "").Trim();
            if (own.Length > 0)
                request.Headers.TryAddWithoutValidation(DeviceRoster.CallerHeader, own);

            // Bounded by the singleton client's 20s ceiling (see HttpClient.Timeout).
            using var response = await Http.SendAsync(request);
            // The body is read before the status checks, so a failure while reading it ends in the
            // catch with the network message.
            var text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new AccountDeviceList { Message = "请先登录" };
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return new AccountDeviceList { Message = "网络不好，再试一次" };

            var lines = new List<string>();
            var rows = new List<AccountDeviceInfo>();
            // An empty body is parsed as "{}". The result is then Ok with no rows and the "no
            // other devices" text.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            if (document.RootElement.TryGetProperty("devices", out var array)
                && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in array.EnumerateArray())
                {
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    if (item.TryGetProperty("kind", out var kind)) kind.GetString();
                    var platform = item.TryGetProperty("platform", out var p) ? p.GetString() ?? "" : "";
                    var tag = item.TryGetProperty("tag", out var t) ? t.GetString() ?? "" : "";
                    // lastSeenUtc is preferred. lastLoginUtc is used only when lastSeenUtc is
                    // absent; a present but null lastSeenUtc gives "".
                    var utc = item.TryGetProperty("lastSeenUtc", out var u) ? u.GetString() ?? ""
                        : item.TryGetProperty("lastLoginUtc", out var l) ? l.GetString() ?? "" : "";
                    // Only a literal JSON true counts; a missing field or any other kind means
                    // false.
                    var current = item.TryGetProperty("current", out var c) && c.ValueKind == JsonValueKind.True;
                    var online = item.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True;
                    var reach = new List<string>();
                    if (item.TryGetProperty("addresses", out var addresses)
                        && addresses.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var address in addresses.EnumerateArray())
                        {
                            var text2 = address.GetString() ?? "";
                            if (text2.Length > 0) reach.Add(text2);
                        }
                    }
                    // The port stays 0 when it is missing, not a number, or outside the int range.
                    // SanitizePort then decides the final value.
                    var port = 0;
                    if (item.TryGetProperty("port", out var portValue) && portValue.ValueKind == JsonValueKind.Number && portValue.TryGetInt32(out var number))
                        port = number;

                    var stamp = FormatSingapore(utc);
                    var status = online ? "在线" : "离线";
                    // Each entry is two lines: the name, then the status. " · " and the Singapore
                    // time follow the status only when a time was formatted. Entries are joined by
                    // a blank line.
                    lines.Add($"{name}\n{status}{(stamp.Length == 0 ? "" : $" · {stamp}")}");
                    // Rows skip blank names but Text still lists them, so Text can hold more
                    // entries than Rows.
                    if (!string.IsNullOrWhiteSpace(name))
                        rows.Add(new AccountDeviceInfo
                        {
                            Name = name.Trim(), Platform = platform.Trim(), Tag = tag.Trim(),
                            Current = current, Online = online,
                            Addresses = new List<string>(DevicePresence.FilterAddresses(reach)), Port = DevicePresence.SanitizePort(platform, port)
                        });
                }
            }
            return new AccountDeviceList
            {
                Ok = true, Rows = rows,
                Text = lines.Count == 0 ? "还没有看到其他设备。" : string.Join("\n\n", lines)
            };
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network and parse failures show the same message as a non-200 reply.
            return new AccountDeviceList { Message = "网络不好，再试一次" };
        }
    }

    /// <summary>Sends this device's LAN addresses and port to the VPS, filtered
    /// and sanitized first. True when the server answered 200.</summary>
    public static async Task<bool> DevicePresenceAsync(
        string token,
        string apiBaseUrl,
        string deviceId,
        string platform,
        string name,
        IReadOnlyList<string> addresses,
        int port)
    {
        // Addresses and port pass the same FilterAddresses and SanitizePort rules that
        // DevicesAsync applies when reading them back. Only 200 counts as success; any other
        // status returns false.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Root(apiBaseUrl) + "/api/auth/devices/presence");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                deviceId,
                platform,
                name,
                addresses = DevicePresence.FilterAddresses(addresses),
                port = DevicePresence.SanitizePort(platform, port)
            }), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            return response.StatusCode == System.Net.HttpStatusCode.OK;
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches one stored bot command for this platform, leaving it in place.
    /// The result is reported later through /api/bot/result.
    /// Returns the command id and the command's raw JSON, or null when there is none.
    /// </summary>
    public static async Task<(string Id, string RequestDeviceKind)?> PollBotAsync(string token, string platform, string apiBaseUrl)
    {
        try
        {
            // The platform is escaped, so any characters in it stay inside the query value.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                Root(apiBaseUrl) + "/api/bot/command?platform=" + Uri.EscapeDataString(platform));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Bounded by the singleton client's 20s ceiling (see HttpClient.Timeout).
            using var response = await Http.SendAsync(request);
            // Any non-200 status is treated the same as having no command.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
            var text = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var document = JsonDocument.Parse(text);
            if (!document.RootElement.TryGetProperty("command", out var command)
                || command.ValueKind != JsonValueKind.Object
                || !command.TryGetProperty("id", out var identity)
                || identity.ValueKind != JsonValueKind.String)
                return null;
            var id = identity.GetString() ?? "";
            // Only an id of exactly 32 characters is accepted; any other id reads as "no command".
            if (id.Length != 32) return null;
            // The second element is the raw JSON of the whole command object, id included.
            return (id, command.GetRawText());
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports a bot command's outcome. The reply status is never inspected and network failures
    /// are swallowed, so the caller can't tell whether the report arrived.
    /// </summary>
    public static async Task FinishBotAsync(string token, string id, bool ok, string message, string apiBaseUrl)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Root(apiBaseUrl) + "/api/bot/result");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { id, ok, message }), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// The only request here that takes the caller's cancellation token.
    /// </summary>
    static async Task<AccountCall> PostAsync(
        string path, string account, string password, string apiBaseUrl, CancellationToken cancellation,
        string? deviceId = null)
    {
        var root = Root(apiBaseUrl);
        try
        {
            // The client's own device key goes in the body when known, so the
            // login is tied to the right device.
            object body = string.IsNullOrWhiteSpace(deviceId)
                ? new { account, password }
                : new { account, password, deviceId };
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(root + path, content, cancellation);
            return await ReadAsync(response);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new AccountCall { Cancelled = true };
        }
        catch
        {
            return AccountCall.Failed("暂时连不上，请稍后再试。不登录也可以播放。");
        }
    }

    static async Task<AccountCall> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        var message = "";
        string token = "", account = "", nickname = "", avatarId = "", accountId = "", lanKey = "";
        DateTimeOffset expires = default;

        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                // message, token and account are read without a kind check. A non-string value
                // makes GetString throw, and the catch below then swaps in a generic message.
                // Fields read before the throw keep their values.
                if (document.RootElement.TryGetProperty("message", out var value))
                    message = value.GetString() ?? "";
                if (document.RootElement.TryGetProperty("token", out value))
                    token = value.GetString() ?? "";
                if (document.RootElement.TryGetProperty("account", out value))
                    account = value.GetString() ?? "";
                if (document.RootElement.TryGetProperty("nickname", out value)
                    && value.ValueKind == JsonValueKind.String)
                    nickname = SidebarCopy.PublishNickname(value.GetString());
                if (document.RootElement.TryGetProperty("avatarId", out value)
                    && value.ValueKind == JsonValueKind.String)
                    avatarId = AccountAvatar.Resolve(value.GetString());
                if (document.RootElement.TryGetProperty("lanKey", out value)
                    && value.ValueKind == JsonValueKind.String)
                    lanKey = value.GetString() ?? "";
                // The stable account id accompanies a successful token and is
                // kept apart from the display name.
                if (document.RootElement.TryGetProperty("accountId", out value)
                    && value.ValueKind == JsonValueKind.String)
                    accountId = value.GetString() ?? "";
                if (document.RootElement.TryGetProperty("expiresUtc", out value)
                    && value.ValueKind == JsonValueKind.String)
                    DateTimeOffset.TryParse(value.GetString(), out expires);
            }
            catch { message = "登录没有完成。请稍后再试。"; }
        }

        // A login succeeds only with 200 or 201, a non-empty token and account, and an expiry
        // still in the future. For example, a 200 whose expiresUtc has already passed is reported
        // as not ok.
        var ok = (response.StatusCode == System.Net.HttpStatusCode.OK
                  || response.StatusCode == System.Net.HttpStatusCode.Created)
                 && token.Length > 0 && account.Length > 0 && expires > DateTimeOffset.UtcNow;
        // A server message is kept for failures; the generic text is used only when the server
        // sent none.
        if (!ok && message.Length == 0)
            message = "登录没有完成。请再试一次。";

        // Token and the other fields are returned even when Ok is false; callers must check Ok.
        return new AccountCall
        {
            Ok = ok, Status = (int)response.StatusCode, Message = message, Token = token, Account = account,
            Nickname = nickname, AvatarId = avatarId, AccountId = accountId, LanKey = lanKey, ExpiresUtc = expires
        };
    }

    internal static string Root(string apiBaseUrl) => ApiBaseAddress.Resolve(apiBaseUrl);
}
