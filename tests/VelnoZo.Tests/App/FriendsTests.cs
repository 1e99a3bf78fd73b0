/*
 * Covers the friends feature across its parts. FriendShareClient talks to a LoopbackService that
 * routes by request path. FriendChatStore keeps chat history for a pair of user ids in a temp
 * folder. NotificationCenter builds and counts notices from plain lists, and FriendChatImage and
 * FriendChatVoice judge uploads by their bytes. FriendPipe moves a file through a FriendRelay or
 * over UDP; the receiver starts first and accepts a sender only when its proof matches
 * FriendMeetProof for the shared pass, answering with FriendMeetSeal.
 */
using System.Net;
using System.Text;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Services;

namespace VelnoZo.Tests.App;

public sealed class FriendsTests
{
    /// <summary>
    /// Two 32-character user ids: one for the local user and one for the friend.
    /// </summary>
    private const string Me = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string Friend = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

    [Fact]
    public async Task FriendListAndAChatMessageGoThroughTheClientAndTheStore()
    {
        // Any path not listed here gets a 404 with a JSON message.
        using var service = new LoopbackService((request, body) => request.Url!.AbsolutePath switch
        {
            "/api/friends" => (200, "{\"friends\":[{\"userId\":\"" + Friend + "\",\"account\":\"b@example.com\",\"nickname\":\"小红\",\"online\":true,\"muted\":true}],\"incoming\":[{\"inviteId\":\"inv-1\",\"account\":\"c@example.com\"}]}"),
            "/api/friends/" + Friend + "/messages" => (200, "{\"id\":\"srv-1\"}"),
            "/api/groups/g1" => (200, "{\"id\":\"g1\",\"groupId\":\"g1\",\"name\":\"一家人\",\"memberCount\":3}"),
            _ => (404, "{\"message\":\"没有这个\"}"),
        });
        var root = Directory.CreateTempSubdirectory("velnozo-chat-").FullName;

        var page = await FriendShareClient.FriendsAsync("t", service.Root);
        var person = Assert.Single(page.Friends);
        Assert.Equal(("小红", true, true), (person.Nickname, person.Online, person.Muted));
        Assert.Equal("inv-1", Assert.Single(page.Incoming).InviteId);

        // A message goes through a draft-then-confirm path. The draft is stored locally first and
        // then sent. TryReplace finds the draft by its local id and swaps it for the copy marked
        // sent with the server's id "srv-1", so one entry is left.
        var draft = FriendChatSend.Draft(Me, Friend, "一起看吗");
        Assert.True(FriendChatStore.TryAppend(Me, Friend, draft, root));
        var sent = await FriendShareClient.SendMessageAsync("t", service.Root, Friend, draft.Body);
        Assert.True(sent.Ok);
        Assert.True(FriendChatStore.TryReplace(Me, Friend, draft.Id, FriendChatSend.MarkSent(draft, sent.Id), root));
        var stored = Assert.Single(FriendChatStore.Load(Me, Friend, root));
        Assert.Equal(("srv-1", "一起看吗"), (stored.Id, stored.Body));
        // service.Requests holds each request as method, path and body, so this checks that the
        // text went out as JSON under "body".
        Assert.Contains(service.Requests, request => request.StartsWith("POST /api/friends/" + Friend + "/messages {\"body\":", StringComparison.Ordinal));

        // An older edit arriving late does not undo the newer one.
        Assert.True(FriendChatStore.TryUpsert(Me, Friend, [FriendChatSend.MarkEdited(stored, "八点一起看", "2026-01-01T10:05:00Z")], root));
        // The 10:05 edit is applied before the 10:01 one. Both upserts report success, yet the
        // stored body stays the 10:05 text.
        Assert.True(FriendChatStore.TryUpsert(Me, Friend, [FriendChatSend.MarkEdited(stored, "七点一起看", "2026-01-01T10:01:00Z")], root));
        Assert.Equal("八点一起看", Assert.Single(FriendChatStore.Load(Me, Friend, root)).Body);

        // While another program holds the file, nothing is written over the history.
        using (File.Open(FriendChatStore.FilePath(Me, Friend, root), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(FriendChatStore.TryAppend(Me, Friend, FriendChatSend.Draft(Me, Friend, "还在吗"), root));
        // TryAppend returned false rather than throwing. After the handle closes, the edited
        // message is still the only entry.
        Assert.Equal("八点一起看", Assert.Single(FriendChatStore.Load(Me, Friend, root)).Body);

        // "g1" hits the /api/groups/g1 route, whose JSON carries the name and memberCount read
        // back here.
        var group = await FriendShareClient.ReadGroupAsync("t", service.Root, "g1");
        Assert.True(group.Ok, group.Message);
        Assert.Equal(("一家人", 3), (group.Group!.Name, group.Group.MemberCount));
    }

    [Fact]
    public void NotificationsLeaveOutMutedAndOpenChatsAndCountOnlyUnseen()
    {
        var people = new List<FriendPerson>
        {
            new() { UserId = Friend, Nickname = "小红" },
            new() { UserId = "cccccccccccccccccccccccccccccccc", Nickname = "小刚", Muted = true },
        };
        var chats = new List<FriendMessageView>
        {
            new() { Id = "m1", FromUserId = Friend, ToUserId = Me, Body = "在吗", CreatedUtc = "2026-01-01T10:00:00Z" },
            new() { Id = "m2", FromUserId = "cccccccccccccccccccccccccccccccc", ToUserId = Me, Body = "免打扰的人", CreatedUtc = "2026-01-01T10:01:00Z" },
        };
        var invites = new List<FriendInviteView> { new() { InviteId = "inv-1", Account = "c@example.com" } };
        var shares = new List<ShareGrantView>
        {
            new() { Id = "g1", FromUserId = Friend, State = "active", Items = [new ShareItemView { Source = "https://example.com/a.mp4", DisplayName = "电影" }] },
            new() { Id = "g2", FromUserId = Friend, State = "revoked", Items = [new ShareItemView { Source = "https://example.com/b.mp4" }] },
        };
        // Names and muted ids are both built from the same people list, in which the second person
        // is muted.
        var names = NotificationCenter.FriendNames(people, null);
        var muted = NotificationCenter.MutedIds(people, null);

        // Two chats, one invite and two shares go in, and three notices come out. The muted
        // person's chat and the revoked grant are dropped. Keys take the form kind|id and come in
        // the order chat, invite, share.
        var items = NotificationCenter.Compose(null, invites, shares, chats, names, null, muted);
        Assert.Equal(["chat|m1", "invite|inv-1", "share|g1"], items.Select(item => item.Key));
        // A chat notice reads as the sender's nickname, a full-width colon and the message body.
        Assert.Equal("小红：在吗", items[0].Text);
        // A share notice carries Playback marked FromGrant.
        Assert.True(items[2].Playback!.FromGrant);

        // Passing Friend as the open chat drops that friend's chat from the notices.
        Assert.DoesNotContain(NotificationCenter.Compose(null, null, null, chats, names, Friend, muted), item => item.Kind == NotificationKind.Chat);
        var seen = NotificationCenter.Remember(new List<string>(), ["chat|m1"]).ToList();
        // Remember adds "chat|m1" to the seen keys, so 2 of the 3 notices stay unread.
        Assert.Equal(2, NotificationCenter.UnreadCount(items, seen));
        // Any count above 99 is shown as "99+".
        Assert.Equal("99+", NotificationCenter.BadgeText(120));
    }

    [Fact]
    public void PicturesAndVoiceAreCheckedByWhatTheBytesAre()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };
        // With no type given, the bytes alone yield image/png. Plain text fails with a reason even
        // when image/png is given, and these same bytes fail when given as JPEG.
        Assert.True(FriendChatImage.TryInspect(png, null, out var mime, out _));
        Assert.Equal("image/png", mime);
        Assert.False(FriendChatImage.TryInspect(Encoding.UTF8.GetBytes("not a picture at all"), "image/png", out _, out var reason));
        Assert.NotNull(reason);
        Assert.False(FriendChatImage.TryInspect(png, "image/jpeg", out _, out _));

        // Tone(2) is a 2-second WAV taken from the mpv tests. TryInspect reports a duration of 2,
        // not the 9 passed in.
        var wav = MpvPlayerServiceTests.Tone(2);
        Assert.Equal(2.0, FriendChatVoice.DurationOf(wav, "audio/wav"), 3);
        Assert.True(FriendChatVoice.TryInspect(wav, null, 9, out var voiceMime, out var duration, out _));
        Assert.Equal(("audio/wav", 2), (voiceMime, duration));
        Assert.False(FriendChatVoice.TryInspect(png, "audio/wav", 2, out _, out _, out _));
        // A 61-second tone is refused, and the reason states the 60-second limit.
        Assert.False(FriendChatVoice.TryInspect(MpvPlayerServiceTests.Tone(61), null, 61, out _, out _, out var tooLong));
        Assert.Equal("语音最长 60 秒。", tooLong);
    }

    [Fact]
    public async Task AFileSentThroughTheRelayArrivesWhole()
    {
        const string secret = "relay-secret";
        const string meetId = "0123456789abcdef0123456789abcdef";
        var pass = new string('7', 64);
        // Each side's ticket is the lowercase hex HMAC-SHA256 of meetId, a space and its role,
        // keyed by the same secret the relay starts with.
        string Ticket(string role) => Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(meetId + " " + role))).ToLowerInvariant();
        var folder = Directory.CreateTempSubdirectory("velnozo-meet-").FullName;
        var movie = Path.Combine(folder, "假期.mp4");
        // 200,000 bytes from a fixed seed, so any lost or misplaced chunk shows up in the final
        // byte comparison.
        var bytes = new byte[200_000];
        new Random(7).NextBytes(bytes);
        await File.WriteAllBytesAsync(movie, bytes);
        var inbox = Path.Combine(folder, "inbox");

        // Port 0 lets the OS choose a free port, which is read back from relay.Port.
        await using var relay = FriendRelay.Start(IPAddress.Loopback, 0, secret);
        var endpoint = "127.0.0.1:" + relay.Port;
        await using var to = await FriendPipe.OpenRelayAsync(endpoint, meetId, "to", Ticket("to"), CancellationToken.None);
        await using var from = await FriendPipe.OpenRelayAsync(endpoint, meetId, "from", Ticket("from"), CancellationToken.None);
        // The receive task is not awaited here; it runs while the send below goes ahead.
        var received = FriendPipe.ReceiveStreamAsync(to!, (id, proof, _) => Task.FromResult<byte[]?>(
            proof == LanProtocol.FriendMeetProof(pass, id) ? LanProtocol.FriendMeetSeal(pass, id) : null), inbox, CancellationToken.None);
        var sent = await FriendPipe.SendStreamAsync(from!, pass, meetId, movie, "客厅", CancellationToken.None);

        Assert.True(sent.Ok, sent.Message);
        var saved = await received.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(saved.Ok, saved.Message);
        // The saved result's Message is the sender's label, and the file keeps its own name.
        Assert.Equal("客厅", saved.Message);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(saved.Path!));
        Assert.Equal("假期.mp4", Path.GetFileName(saved.Path));
    }

    [Fact]
    public async Task AFileSentOverUdpIsDoneOnBothSidesWhenTheFirstEndReplyIsLost()
    {
        const string meetId = "fedcba9876543210fedcba9876543210";
        var pass = new string('5', 64);
        var folder = Directory.CreateTempSubdirectory("velnozo-udp-").FullName;
        var movie = Path.Combine(folder, "片段.mkv");
        var bytes = new byte[50_000];
        new Random(5).NextBytes(bytes);
        await File.WriteAllBytesAsync(movie, bytes);

        // Three loopback sockets on OS-chosen ports: the receiver, the sender and a forwarder
        // between them. The sender addresses only the forwarder.
        using var to = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var from = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var link = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var stop = new CancellationTokenSource();
        // The network between them loses the receiver's first "saved" reply (0x08).
        _ = Task.Run(async () =>
        {
            var dropped = false;
            while (!stop.IsCancellationRequested)
            {
                var packet = await link.ReceiveAsync(stop.Token);
                // A packet coming from the receiver's socket is bound for the sender; anything
                // else goes on to the receiver.
                var toSender = packet.RemoteEndPoint.Equals(to.Client.LocalEndPoint);
                // Only the first such reply is dropped; every later one passes through.
                if (toSender && packet.Buffer[0] == 0x08 && !dropped) { dropped = true; continue; }
                await link.SendAsync(packet.Buffer, (IPEndPoint)(toSender ? from : to).Client.LocalEndPoint!, stop.Token);
            }
        });
        var received = FriendPipe.ReceiveUdpAsync(to, meetId, (id, proof, _) => Task.FromResult<byte[]?>(
            proof == LanProtocol.FriendMeetProof(pass, id) ? LanProtocol.FriendMeetSeal(pass, id) : null), Path.Combine(folder, "inbox"), TimeSpan.FromSeconds(10), CancellationToken.None);
        var sent = await FriendPipe.SendUdpAsync(from, (IPEndPoint)link.Client.LocalEndPoint!, pass, meetId, movie, "书房", TimeSpan.FromSeconds(5), CancellationToken.None);
        // Despite the drop, both sides must finish with Ok and the whole file. The receiver is
        // given 10 s and the sender 5 s.
        var saved = await received.WaitAsync(TimeSpan.FromSeconds(30));
        // Ends the forwarding loop once both transfers are over.
        stop.Cancel();

        Assert.True(sent.Ok, sent.Message);
        Assert.True(saved.Ok, saved.Message);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(saved.Path!));
    }
}
