/*
 * Wraps the account server's friend, chat, group, meet and share endpoints as static calls that
 * send the caller's bearer token to AccountClient.Root(apiBaseUrl) plus a path. Most calls go
 * through SendAsync, which serializes an optional JSON body, sends it on the 20-second client and
 * hands the response to ReadCallAsync to become a FriendCall. Image, voice and link-preview-image
 * transfers build their own requests on the 60-second client, but they still use ReadCallAsync for
 * error replies. Typed readers then parse FriendCall.Id into pages or views; after a 200 reply
 * with no "id" field, Id holds the raw response text. HTTP transport errors and timeouts come back
 * as a failed result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VelnoZo.Core;
namespace VelnoZo.Services;

// 好友、聊天与分享的 HTTP 客户端，每个请求都带账号 token。
public static class FriendShareClient
{
	/// <summary>
	/// Shared by every JSON call for the life of the process. A request that runs past 20 seconds
	/// surfaces as TaskCanceledException, which SendAsync turns into the "can't connect" result.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
	// 图片和语音的正文较大，用比 json 调用宽裕的超时，不和小 json 请求共用一个。
	private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
	/// <summary>
	/// Camel-case naming shapes the anonymous request bodies, so a property Typing would go out as
	/// "typing". Case-insensitive matching lets response views bind whatever casing the server
	/// uses.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
	};

	/// <summary>
	/// On success, ReadCallAsync puts the server's "id", or failing that its "inviteId", into
	/// FriendCall.Id.
	/// </summary>
	public static Task<FriendCall> InviteAsync(string token, string apiBaseUrl, string account)
		=> PostAsync(token, apiBaseUrl, "/api/friends/invite", new { account });

	public static Task<FriendCall> AcceptAsync(string token, string apiBaseUrl, string inviteId)
		=> PostAsync(token, apiBaseUrl, "/api/friends/accept", new { inviteId });

	public static Task<FriendCall> DeclineAsync(string token, string apiBaseUrl, string inviteId)
		=> PostAsync(token, apiBaseUrl, "/api/friends/decline", new { inviteId });

	/// <summary>
	/// DELETE with a null body, so no Content is attached. The user id is escaped so that a slash
	/// or space in it cannot change the path.
	/// </summary>
	public static Task<FriendCall> UnfriendAsync(string token, string apiBaseUrl, string userId)
		=> SendAsync(token, apiBaseUrl, HttpMethod.Delete, "/api/friends/" + Uri.EscapeDataString(userId), null);

	/// <summary>
	/// Picks the direct-chat or group prefix for every chat endpoint. For example, id "g 1" gives
	/// "/api/groups/g%201" when group is true and "/api/friends/g%201" when it is false.
	/// </summary>
	private static string ChatRoot(bool group, string id)
		=> (group ? "/api/groups/" : "/api/friends/") + Uri.EscapeDataString(id);

	public static Task<FriendCall> SetMuteAsync(string token, string apiBaseUrl, string userId, bool muted, bool group = false)
	{
		// Muting friend "u1" posts to "/api/friends/u1/mute". The empty object still goes out as a
		// "{}" JSON body.
		var path = ChatRoot(group, userId) + (muted ? "/mute" : "/unmute");
		return PostAsync(token, apiBaseUrl, path, new { });
	}

	// 心跳：告诉账号自己在线。
	public static Task<FriendCall> PresenceAsync(string token, string apiBaseUrl)
		=> PostAsync(token, apiBaseUrl, "/api/presence", new { });

	// 输入状态丢了只是看不见省略号，不影响任何一条消息。
	public static Task<FriendCall> SetTypingAsync(string token, string apiBaseUrl, string userId, bool typing, bool group = false)
		=> PostAsync(token, apiBaseUrl, ChatRoot(group, userId) + "/typing", new { typing });

	// 读对方是否在输入，顺带对方的已读水位。失败时返回带消息的结果。
	public static async Task<FriendTypingCall> ReadTypingAsync(string token, string apiBaseUrl, string userId, bool group = false)
	{
		// On success, call.Id is the response text unless the reply also carries an "id" field, so
		// it is parsed here as the JSON object.
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, ChatRoot(group, userId) + "/typing", null);
		if (!call.Ok)
		{
			return new FriendTypingCall { Message = call.Message, StatusCode = call.StatusCode };
		}
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			// Only a literal JSON true counts. A missing field, false, or the string "true" all
			// read as not typing.
			var typing = doc.RootElement.TryGetProperty("typing", out var value) && value.ValueKind == JsonValueKind.True;
			var readThrough = "";
			// The read watermark is kept as raw text and not parsed as a time. An absent or
			// non-string value leaves it empty.
			if (doc.RootElement.TryGetProperty("readThroughUtc", out var readValue) && readValue.ValueKind == JsonValueKind.String)
			{
				readThrough = readValue.GetString() ?? "";
			}
			return new FriendTypingCall { Ok = true, Typing = typing, ReadThroughUtc = readThrough, StatusCode = call.StatusCode };
		}
		catch (JsonException)
		{
			// Malformed JSON gives Ok false but keeps the HTTP status of the call that did
			// succeed.
			return new FriendTypingCall { Message = "没有读到输入状态。", StatusCode = call.StatusCode };
		}
	}

	// 配对码用已登录账号申请，返回的必须是合法的 LAN key。
	public static async Task<FriendCall> IssuePassAsync(string token, string apiBaseUrl, string userId)
	{
		// A failed post is returned unchanged, so the caller sees the server's message and status.
		var call = await PostAsync(token, apiBaseUrl, "/api/friends/" + Uri.EscapeDataString(userId) + "/pass", new { });
		if (!call.Ok)
		{
			return call;
		}
		var pass = "";
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			if (doc.RootElement.TryGetProperty("pass", out var value))
			{
				pass = value.GetString() ?? "";
			}
		}
		catch (JsonException)
		{
			pass = "";
		}
		// Anything that fails LanProtocol.IsLanKey is a failure, including a missing field or an
		// unparseable body, since both leave pass empty. On success the key travels in Id, and
		// this result carries no StatusCode.
		return LanProtocol.IsLanKey(pass) ? new FriendCall { Ok = true, Id = pass } : new FriendCall { Message = "配对没有通过" };
	}

	// 已登录的一方兑取对方给的配对码。
	public static Task<FriendCall> ClaimPassAsync(string token, string apiBaseUrl, string pass)
		=> PostAsync(token, apiBaseUrl, "/api/friends/pass/claim", new { pass });

	// —— 见面请求：新建那边出 OFFER，加入那边读 OFFER 并回 PROOF，证明通过后账号返回 SEAL。

	public static async Task<FriendMeetCall> CreateMeetAsync(string token, string apiBaseUrl, string userId)
	{
		var call = await PostAsync(token, apiBaseUrl, "/api/friends/" + Uri.EscapeDataString(userId) + "/meet", new { });
		if (!call.Ok)
		{
			return new FriendMeetCall { Message = call.Message };
		}
		// ReadMeetCall marks any parseable body Ok, so validity here rests only on the two
		// LanProtocol checks. Relay, Ticket and the candidates pass through unchecked.
		var meet = ReadMeetCall(call.Id);
		return LanProtocol.IsMeetId(meet.MeetId) && LanProtocol.IsLanKey(meet.Pass)
			? meet : new FriendMeetCall { Message = "配对没有通过" };
	}

	public static async Task<FriendMeetCall> ListMeetsAsync(string token, string apiBaseUrl)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/friends/meets", null);
		if (!call.Ok)
		{
			return new FriendMeetCall { Message = call.Message };
		}
		// A reply without a "meets" field is a success with an empty Incoming list. Missing fields
		// in each entry become empty strings through Text.
		var page = new FriendMeetCall { Ok = true };
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			if (!doc.RootElement.TryGetProperty("meets", out var items))
			{
				return page;
			}
			foreach (var item in items.EnumerateArray())
			{
				page.Incoming.Add(new IncomingMeet
				{
					MeetId = Text(item, "meetId"),
					FromUserId = Text(item, "fromUserId"),
					Relay = Text(item, "relay"),
					Ticket = Text(item, "ticket")
				});
			}
		}
		catch (JsonException)
		{
			// Bad JSON throws away any entries already added and returns a failure.
			return new FriendMeetCall { Message = "没有接通" };
		}
		return page;
	}

	/// <summary>
	/// Sends this side's candidates as a JSON array under "candidates". An empty list still posts
	/// "[]".
	/// </summary>
	public static Task<FriendCall> OfferMeetAsync(
		string token, string apiBaseUrl, string meetId, IReadOnlyList<string> candidates)
		=> PostAsync(token, apiBaseUrl, "/api/friends/meets/" + Uri.EscapeDataString(meetId) + "/offer", new { candidates });

	public static async Task<FriendMeetCall> ReadMeetAsync(string token, string apiBaseUrl, string meetId)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/friends/meets/" + Uri.EscapeDataString(meetId), null);
		if (!call.Ok)
		{
			return new FriendMeetCall { Message = call.Message };
		}
		var meet = ReadMeetCall(call.Id);
		if (!meet.Ok)
		{
			return meet;
		}
		// Only the two candidate lists survive, and MeetId comes from the argument, not the body.
		// Pass, Relay and Ticket from the reply are dropped.
		meet = new FriendMeetCall
		{
			Ok = true, MeetId = meetId,
			FromCandidates = meet.FromCandidates, ToCandidates = meet.ToCandidates
		};
		return meet;
	}

	public static async Task<FriendMeetCall> ProveMeetAsync(string token, string apiBaseUrl, string meetId, string proof)
	{
		var call = await PostAsync(token, apiBaseUrl,
			"/api/friends/meets/" + Uri.EscapeDataString(meetId) + "/prove", new { proof });
		if (!call.Ok)
		{
			return new FriendMeetCall { Message = call.Message };
		}
		var seal = "";
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			if (doc.RootElement.TryGetProperty("seal", out var value))
			{
				seal = value.GetString() ?? "";
			}
		}
		catch (JsonException)
		{
			seal = "";
		}
		// The seal must be exactly 64 characters. A missing, shorter or longer value, or an
		// unreadable body, gives the failure message. Its characters are not checked here;
		// EncryptCallSessionAsync checks that they are hex.
		return seal.Length == 64 ? new FriendMeetCall { Ok = true, Seal = seal } : new FriendMeetCall { Message = "配对没有通过" };
	}

	// 收文件的一方：把证明交给账号，换回这次见面的 32 字节密钥（账号回的 seal）；没换到就是空的。
	public static async Task<byte[]> EncryptCallSessionAsync(
		string token, string apiBaseUrl, string meetId, string proof, CancellationToken cancellation)
	{
		// Cancellation is checked only before the call. The token is not handed to ProveMeetAsync,
		// so once the request starts it ends on its own reply or on the 20-second timeout.
		cancellation.ThrowIfCancellationRequested();
		var proved = await ProveMeetAsync(token, apiBaseUrl, meetId, proof);
		// 64 hex characters decode to 32 bytes. A failed call, a wrong length or any non-hex
		// character returns an empty array instead, so callers must check Length.
		return proved.Ok && proved.Seal.Length == 64 && proved.Seal.All(Uri.IsHexDigit)
			? Convert.FromHexString(proved.Seal)
			: [];
	}

	/// <summary>
	/// Any well-formed JSON object gives Ok true, with absent strings as "" and absent arrays as
	/// empty lists. Only a JsonException gives the failure.
	/// </summary>
	private static FriendMeetCall ReadMeetCall(string json)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			return new FriendMeetCall
			{
				Ok = true,
				MeetId = Text(root, "meetId"),
				Pass = Text(root, "pass"),
				Relay = Text(root, "relay"),
				Ticket = Text(root, "ticket"),
				FromCandidates = Texts(root, "fromCandidates"),
				ToCandidates = Texts(root, "toCandidates")
			};
		}
		catch (JsonException)
		{
			return new FriendMeetCall { Message = "没有接通" };
		}
	}

	private static string Text(JsonElement root, string name)
	{
		// Returns "" when the property is absent or is JSON null.
		return root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
	}

	/// <summary>
	/// Collects the string items of an array property and skips empty strings and null items. A
	/// missing property or a non-array value gives an empty list.
	/// </summary>
	private static List<string> Texts(JsonElement root, string name)
	{
		var list = new List<string>();
		if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
		{
			return list;
		}
		foreach (var item in array.EnumerateArray())
		{
			var value = item.GetString() ?? "";
			if (value.Length > 0)
			{
				list.Add(value);
			}
		}
		return list;
	}

	// before 是 messageId 或 ISO 时间；limit 缺省时由服务器定。
	public static Task<FriendMessagePage> MessagesAsync(
		string token, string apiBaseUrl, string userId, string? before = null, int? limit = null, bool group = false)
	{
		// Example: before " m9 " with limit 20 builds ".../messages?before=m9&limit=20". A blank
		// before is left out, while a limit of 0 is still sent.
		var path = ChatRoot(group, userId) + "/messages";
		var query = new List<string>();
		if (!string.IsNullOrWhiteSpace(before))
		{
			query.Add("before=" + Uri.EscapeDataString(before.Trim()));
		}
		if (limit is { } count)
		{
			// Invariant culture keeps the number as plain digits whatever the machine's locale.
			query.Add("limit=" + count.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
		if (query.Count > 0)
		{
			path += "?" + string.Join("&", query);
		}
		return ReadMessagePageAsync(token, apiBaseUrl, path);
	}

	public static Task<FriendCall> SendMessageAsync(string token, string apiBaseUrl, string userId, string body, bool group = false)
		=> PostAsync(token, apiBaseUrl, ChatRoot(group, userId) + "/messages", new { body });

	public static Task<FriendCall> SendStickerAsync(string token, string apiBaseUrl, string userId, string stickerId, bool group = false)
		=> PostAsync(token, apiBaseUrl, ChatRoot(group, userId) + "/messages/sticker", new { stickerId });

	// 发图走 multipart 表单上传。
	public static async Task<FriendCall> SendImageAsync(
		string token, string apiBaseUrl, string userId, byte[] bytes, string contentType, bool group = false)
	{
		try
		{
			// Builds its own request because the body is multipart, and sends it on the 60-second
			// client.
			using var request = new HttpRequestMessage(HttpMethod.Post, AccountClient.Root(apiBaseUrl) + ChatRoot(group, userId) + "/messages/image");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using var form = new MultipartFormDataContent();
			// A null byte array uploads as an empty part instead of throwing.
			var content = new ByteArrayContent(bytes ?? []);
			// A blank content type falls back to image/jpeg. The part is named "image" with the
			// file name "photo".
			var contentTypeText = string.IsNullOrWhiteSpace(contentType) ? "image/jpeg" : contentType.Trim();
			content.Headers.ContentType = new MediaTypeHeaderValue(contentTypeText);
			form.Add(content, "image", "photo");
			request.Content = form;
			using var response = await ImageHttp.SendAsync(request);
			return await ReadCallAsync(response);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new FriendCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	public static async Task<FriendImageCall> ReadImageAsync(string token, string apiBaseUrl, string messageId)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, AccountClient.Root(apiBaseUrl) + FriendChatImage.PathOf(messageId));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using var response = await ImageHttp.SendAsync(request);
			// Only status 200 counts as success. Any other status is read through ReadCallAsync to
			// pick up the server's "message" text.
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
			{
				var failed = await ReadCallAsync(response);
				return new FriendImageCall { Message = failed.Message, StatusCode = failed.StatusCode };
			}
			// The success body is the raw image, not JSON, so it is read as bytes directly.
			var bytes = await response.Content.ReadAsByteArrayAsync();
			// Falls back to image/jpeg when the reply has no Content-Type header.
			var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
			return new FriendImageCall { Ok = true, Bytes = bytes, ContentType = contentType, StatusCode = (int)response.StatusCode };
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new FriendImageCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	public static async Task<FriendCall> SendVoiceAsync(
		string token, string apiBaseUrl, string userId, byte[] bytes, string contentType, int seconds, bool group = false)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Post, AccountClient.Root(apiBaseUrl) + ChatRoot(group, userId) + "/messages/voice");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using var form = new MultipartFormDataContent();
			// The duration goes in its own form field as invariant-culture digits, so 7 is sent as
			// "7".
			form.Add(new StringContent(seconds.ToString(CultureInfo.InvariantCulture)), "durationSeconds");
			var payload = new ByteArrayContent(bytes ?? []);
			// A blank content type defaults to audio/wav. The bytes go in a part named "voice"
			// with the file name "voice".
			var contentTypeText = string.IsNullOrWhiteSpace(contentType) ? "audio/wav" : contentType.Trim();
			payload.Headers.ContentType = new MediaTypeHeaderValue(contentTypeText);
			form.Add(payload, "voice", "voice");
			request.Content = form;
			using var response = await ImageHttp.SendAsync(request);
			return await ReadCallAsync(response);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new FriendCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	public static async Task<FriendImageCall> ReadVoiceAsync(string token, string apiBaseUrl, string messageId)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, AccountClient.Root(apiBaseUrl) + FriendChatVoice.PathOf(messageId));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using var response = await ImageHttp.SendAsync(request);
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
			{
				var failed = await ReadCallAsync(response);
				return new FriendImageCall { Message = failed.Message, StatusCode = failed.StatusCode };
			}
			var bytes = await response.Content.ReadAsByteArrayAsync();
			// Falls back to audio/wav for a reply with no Content-Type header.
			var contentType = response.Content.Headers.ContentType?.MediaType ?? "audio/wav";
			return new FriendImageCall { Ok = true, Bytes = bytes, ContentType = contentType, StatusCode = (int)response.StatusCode };
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new FriendImageCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	// 撤回一条消息。
	public static Task<FriendCall> RecallMessageAsync(string token, string apiBaseUrl, string messageId)
		=> PostAsync(token, apiBaseUrl, "/api/friends/messages/" + Uri.EscapeDataString(messageId) + "/recall", new { });

	// 修改一条已发出的消息。
	public static Task<FriendCall> EditMessageAsync(string token, string apiBaseUrl, string messageId, string body)
		=> PostAsync(token, apiBaseUrl, "/api/friends/messages/" + Uri.EscapeDataString(messageId) + "/edit", new { body });

	// 取一条消息的链接卡片；没有卡片或读不懂时仍算成功，只是没有 Preview。
	public static async Task<FriendLinkPreviewCall> ReadLinkPreviewAsync(string token, string apiBaseUrl, string messageId)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/friends/messages/" + Uri.EscapeDataString(messageId) + "/link-preview", null);
		if (!call.Ok)
		{
			// Only a failed HTTP call gives Ok false here.
			return new FriendLinkPreviewCall { Message = call.Message, StatusCode = call.StatusCode };
		}
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			// A missing or non-object "preview" still returns Ok with a null Preview. Unreadable
			// JSON below is treated the same way.
			if (!doc.RootElement.TryGetProperty("preview", out var element) || element.ValueKind != JsonValueKind.Object)
			{
				return new FriendLinkPreviewCall { Ok = true, StatusCode = call.StatusCode };
			}
			// The view binds through the shared options, so field casing does not matter.
			return new FriendLinkPreviewCall { Ok = true, Preview = JsonSerializer.Deserialize<FriendLinkPreviewView>(element, Json), StatusCode = call.StatusCode };
		}
		catch (JsonException)
		{
			return new FriendLinkPreviewCall { Ok = true, StatusCode = call.StatusCode };
		}
	}

	public static async Task<FriendImageCall> ReadLinkPreviewImageAsync(string token, string apiBaseUrl, string messageId)
	{
		try
		{
			// Same flow as ReadImageAsync, with the path built from the escaped message id.
			using var request = new HttpRequestMessage(HttpMethod.Get,
				AccountClient.Root(apiBaseUrl) + "/api/friends/messages/" + Uri.EscapeDataString(messageId) + "/link-preview/image");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using var response = await ImageHttp.SendAsync(request);
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
			{
				var failed = await ReadCallAsync(response);
				return new FriendImageCall { Message = failed.Message, StatusCode = failed.StatusCode };
			}
			var bytes = await response.Content.ReadAsByteArrayAsync();
			var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
			return new FriendImageCall { Ok = true, Bytes = bytes, ContentType = contentType, StatusCode = (int)response.StatusCode };
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new FriendImageCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	// 在一段对话里搜索消息。
	public static Task<FriendMessagePage> SearchMessagesAsync(string token, string apiBaseUrl, string userId, string query, bool group = false)
	{
		// A null query is sent as an empty q. The text is escaped, so "a&b" is sent as "a%26b".
		var path = ChatRoot(group, userId) + "/messages/search?q=" + Uri.EscapeDataString(query ?? "");
		return ReadMessagePageAsync(token, apiBaseUrl, path);
	}

	// 离线期间收到、尚未确认的消息。
	public static async Task<FriendMessagePage> PendingMessagesAsync(string token, string apiBaseUrl)
		=> await ReadMessagePageAsync(token, apiBaseUrl, "/api/friends/messages/pending");

	// 消息送达确认。
	public static Task<FriendCall> AckMessagesAsync(string token, string apiBaseUrl, IReadOnlyList<string> ids)
		=> PostAsync(token, apiBaseUrl, "/api/friends/messages/ack", new { ids });

	/// <summary>
	/// Sends the ids as a JSON array under "ids" to this chat's read endpoint.
	/// </summary>
	public static Task<FriendCall> MarkMessagesReadAsync(
		string token, string apiBaseUrl, string userId, IReadOnlyList<string> ids, bool group = false)
		=> PostAsync(token, apiBaseUrl, ChatRoot(group, userId) + "/messages/read", new { ids });

	/// <summary>
	/// Shared reader for the history, search and pending pages.
	/// </summary>
	private static async Task<FriendMessagePage> ReadMessagePageAsync(string token, string apiBaseUrl, string path)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, path, null);
		if (!call.Ok)
		{
			return new FriendMessagePage { Message = call.Message, StatusCode = call.StatusCode };
		}
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			// A reply without a "messages" field is a successful empty page with HasMore false.
			if (!doc.RootElement.TryGetProperty("messages", out var items))
			{
				return new FriendMessagePage { Ok = true, StatusCode = call.StatusCode };
			}
			var messages = JsonSerializer.Deserialize<List<FriendMessageView>>(items, Json);
			// HasMore is true only for a literal JSON true.
			var hasMore = doc.RootElement.TryGetProperty("hasMore", out var flag) && flag.ValueKind == JsonValueKind.True;
			return new FriendMessagePage { Ok = true, Messages = messages ?? [], HasMore = hasMore, StatusCode = call.StatusCode };
		}
		catch (JsonException)
		{
			return new FriendMessagePage { Message = "没有读到消息。", StatusCode = call.StatusCode };
		}
	}

	public static Task<FriendCall> CreateGroupAsync(
		string token, string apiBaseUrl, string name, IReadOnlyList<string> memberIds)
		=> PostAsync(token, apiBaseUrl, "/api/groups", new { name, memberIds });

	public static async Task<FriendGroupPage> ReadGroupAsync(string token, string apiBaseUrl, string groupId)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/groups/" + Uri.EscapeDataString(groupId), null);
		if (!call.Ok)
		{
			return new FriendGroupPage { Message = call.Message };
		}
		try
		{
			// Unlike the other readers, this one parses Body, the full response text, and not Id.
			// An "id" field in the group reply therefore cannot replace what gets parsed.
			var group = JsonSerializer.Deserialize<FriendGroupView>(call.Body, Json);
			// A JSON null body gives Ok false with no message.
			return new FriendGroupPage { Ok = group != null, Group = group };
		}
		catch (JsonException)
		{
			return new FriendGroupPage { Message = "没有读到这个群。" };
		}
	}

	public static Task<FriendCall> RenameGroupAsync(string token, string apiBaseUrl, string groupId, string name)
		=> PostAsync(token, apiBaseUrl, "/api/groups/" + Uri.EscapeDataString(groupId) + "/name", new { name });

	public static Task<FriendCall> AddGroupMembersAsync(
		string token, string apiBaseUrl, string groupId, IReadOnlyList<string> memberIds)
		=> PostAsync(token, apiBaseUrl, "/api/groups/" + Uri.EscapeDataString(groupId) + "/members", new { memberIds });

	public static Task<FriendCall> RemoveGroupMemberAsync(string token, string apiBaseUrl, string groupId, string userId)
		=> SendAsync(token, apiBaseUrl, HttpMethod.Delete,
			"/api/groups/" + Uri.EscapeDataString(groupId) + "/members/" + Uri.EscapeDataString(userId), null);

	public static Task<FriendCall> LeaveGroupAsync(string token, string apiBaseUrl, string groupId)
		=> PostAsync(token, apiBaseUrl, "/api/groups/" + Uri.EscapeDataString(groupId) + "/leave", new { });

	public static async Task<FriendPage> FriendsAsync(string token, string apiBaseUrl)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, "/api/friends", null);
		if (!call.Ok)
		{
			return new FriendPage { Message = call.Message };
		}
		try
		{
			// A literal null reply gives Ok false with empty lists. Lists missing from a non-null
			// reply default to empty.
			var page = JsonSerializer.Deserialize<FriendDirectory>(call.Id, Json);
			return new FriendPage
			{
				Ok = page != null,
				Friends = page?.Friends ?? [],
				Incoming = page?.Incoming ?? [],
				Outgoing = page?.Outgoing ?? [],
				Groups = page?.Groups ?? []
			};
		}
		catch (JsonException)
		{
			return new FriendPage { Message = "没有读到好友。" };
		}
	}

	public static Task<SharePage> ReceivedAsync(string token, string apiBaseUrl)
		=> GrantsAsync(token, apiBaseUrl, "/api/shares/received");

	public static Task<SharePage> SentAsync(string token, string apiBaseUrl)
		=> GrantsAsync(token, apiBaseUrl, "/api/shares/sent");

	public static Task<FriendCall> CreateAsync(
		string token, string apiBaseUrl, IReadOnlyList<string> friendIds, IReadOnlyList<ShareItemInput> items)
		=> PostAsync(token, apiBaseUrl, "/api/shares", new { friendIds, items });

	public static Task<FriendCall> RevokeAsync(string token, string apiBaseUrl, string grantId, string? friendId)
	{
		// The cast to object lets the two anonymous types share one expression. A blank friendId
		// posts "{}"; otherwise the body is {"friendId":...}.
		var body = string.IsNullOrWhiteSpace(friendId) ? (object)new { } : new { friendId };
		return PostAsync(token, apiBaseUrl, "/api/shares/" + Uri.EscapeDataString(grantId) + "/revoke", body);
	}

	public static Task<FriendCall> HideAsync(string token, string apiBaseUrl, string grantId)
		=> PostAsync(token, apiBaseUrl, "/api/shares/" + Uri.EscapeDataString(grantId) + "/hide", new { });

	private static async Task<SharePage> GrantsAsync(string token, string apiBaseUrl, string path)
	{
		var call = await SendAsync(token, apiBaseUrl, HttpMethod.Get, path, null);
		if (!call.Ok)
		{
			return new SharePage { Message = call.Message };
		}
		try
		{
			using var doc = JsonDocument.Parse(call.Id);
			// A reply without a "grants" field is a successful empty page.
			if (!doc.RootElement.TryGetProperty("grants", out var items))
			{
				return new SharePage { Ok = true };
			}
			var grants = JsonSerializer.Deserialize<List<ShareGrantView>>(items, Json);
			return new SharePage { Ok = true, Grants = grants ?? [] };
		}
		catch (JsonException)
		{
			return new SharePage { Message = "没有读到分享。" };
		}
	}

	/// <summary>
	/// Every POST carries a JSON body. Callers pass new { } when there is nothing to send, so the
	/// server still receives "{}".
	/// </summary>
	private static Task<FriendCall> PostAsync(string token, string apiBaseUrl, string path, object? body)
		=> SendAsync(token, apiBaseUrl, HttpMethod.Post, path, body);

	private static async Task<FriendCall> SendAsync(string token, string apiBaseUrl, HttpMethod method, string path, object? body)
	{
		try
		{
			// Each path already starts with "/" and carries any escaped ids and query string.
			using var request = new HttpRequestMessage(method, AccountClient.Root(apiBaseUrl) + path);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			// GET and DELETE calls pass null, so no Content or Content-Type header is attached.
			if (body != null)
			{
				var json = JsonSerializer.Serialize(body, Json);
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}
			using var response = await Http.SendAsync(request);
			return await ReadCallAsync(response);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			// Only transport errors and timeouts are caught here. They give Ok false without a
			// status code; any other exception propagates.
			return new FriendCall { Message = "暂时连不上，请稍后再试" };
		}
	}

	private static async Task<FriendCall> ReadCallAsync(HttpResponseMessage response)
	{
		// Every response path ends here, including error replies from the byte downloads.
		var text = await response.Content.ReadAsStringAsync();
		var message = "";
		var id = "";
		// An empty or whitespace body skips parsing and leaves both message and id empty.
		if (!string.IsNullOrWhiteSpace(text))
		{
			try
			{
				using var doc = JsonDocument.Parse(text);
				if (doc.RootElement.TryGetProperty("message", out var value))
				{
					message = value.GetString() ?? "";
				}
				if (doc.RootElement.TryGetProperty("id", out var result))
				{
					id = result.GetString() ?? "";
				}
				// "id" wins. "inviteId" is used only when "id" is missing or empty.
				if (id.Length == 0 && doc.RootElement.TryGetProperty("inviteId", out var invite))
				{
					id = invite.GetString() ?? "";
				}
			}
			catch (JsonException)
			{
				// A non-JSON body sets a generic message but does not change Ok, which depends
				// only on the status.
				message = "没有完成";
			}
		}
		// Only 200 is success, so 201 or 204 would be reported as failures.
		var ok = response.StatusCode == System.Net.HttpStatusCode.OK;
		if (!ok && message.Length == 0)
		{
			message = "没有完成";
		}
		// On success without an id, Id carries the raw text, which is why the typed readers parse
		// call.Id as the JSON document. Example: {"typing":true} with status 200 has no "id", so
		// Id becomes that whole text.
		if (ok && id.Length == 0)
		{
			id = text;
		}
		return new FriendCall { Ok = ok, Message = message, Id = id, Body = text, StatusCode = (int)response.StatusCode };
	}
}
