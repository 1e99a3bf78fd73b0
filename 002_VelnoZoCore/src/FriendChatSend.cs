/*
 * Carries a friend-chat message through its whole life: a local draft gets a "local-" id and the
 * sending state, it takes the server id once sent, then it may be marked read, edited or recalled,
 * and a stored copy can be merged with a newly arrived one. Every change builds a new
 * FriendMessageView through Copy, MarkRecalled or Combine, so callers must store the returned
 * object. The status line is assembled by LineStatus from StatusCopy, ReceiptCopy and EditedMark,
 * while DisplayBody and ShowsInThread decide the list line. Timestamps are kept as strings and
 * read by When, which turns anything unparseable into DateTimeOffset.MinValue, and every caller
 * treats MinValue as "no time".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelnoZo.Core;

public static class FriendChatSend
{
    /// <summary>
    /// States are trimmed and compared case-insensitively wherever they are checked; an empty or
    /// unknown state counts as delivered in ShowsRead and CanChangeOwnSent.
    /// </summary>
    public const string Sending = "sending";
    public const string Sent = "sent";
    public const string Failed = "failed";

    public const string SendingCopy = "发送中";
    public const string FailedCopy = "没发出去";
    public const string RecalledCopy = "已撤回";
    public const string ReadCopy = "已读";
    public const string EditedCopy = "已编辑";

    public const string RecallAction = "撤回";
    public const string EditAction = "编辑";
    public const string EditDone = "完成";
    public const string DeleteAction = "删除";

    /// <summary>
    /// Both windows are measured from CreatedUtc, not from the last edit time; see
    /// CanChangeOwnSent.
    /// </summary>
    public static readonly TimeSpan RecallWindow = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan EditWindow = TimeSpan.FromMinutes(2);

    public const string RecallTooLate = "发出超过两分钟，不能撤回";
    public const string RecallNotYours = "只能撤回自己发出的话";
    public const string RecallMissing = "没有这条消息";
    public const string AlreadyRecalled = "这条已经撤回了";
    public const string EditTooLate = "发出超过两分钟，不能编辑";
    public const string EditNotYours = "只能编辑自己发出的话";
    public const string EditMissing = "没有这条消息";
    public const string EditNotText = "只能编辑文字";

    /// <summary>
    /// Only the sending and failed states produce text. Sent, empty or unknown states return empty,
    /// so that LineStatus falls back to the read receipt.
    /// </summary>
    public static string StatusCopy(string state)
    {
        var s = (state ?? "").Trim();
        if (string.Equals(s, Sending, StringComparison.OrdinalIgnoreCase))
        {
            return SendingCopy;
        }
        if (string.Equals(s, Failed, StringComparison.OrdinalIgnoreCase))
        {
            return FailedCopy;
        }
        return "";
    }

    /// <summary>
    /// Only the failed state qualifies, so a message still in the sending state is not offered a
    /// retry by this check.
    /// </summary>
    public static bool CanRetry(string state)
    {
        return string.Equals((state ?? "").Trim(), Failed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A kind counts as text when, after normalization, it is not image, voice or sticker, so any
    /// unrecognised kind is treated as text and can be edited.
    /// </summary>
    public static bool IsText(string kind)
    {
        var k = FriendChatImage.NormalizeKind(kind);
        return !FriendChatImage.IsImage(k)
            && !FriendChatVoice.IsVoice(k)
            && !FriendChatSticker.IsSticker(k);
    }

    /// <summary>对方已读完,只在自己发出、已送达(有服务器 id)、没撤回的消息下方显示。</summary>
    public static bool ShowsRead(FriendMessageView message, string me)
    {
        if (message == null || message.Recalled || !message.Read)
        {
            return false;
        }
        if (!string.Equals((message.FromUserId ?? "").Trim(), (me ?? "").Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        var state = (message.SendState ?? "").Trim();
        if (string.Equals(state, Sending, StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, Failed, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A blank id or a "local-" id means the server never confirmed the message, so a read flag
        // on it is not shown even if set.
        var sid = (message.Id ?? "").Trim();
        if (sid.Length == 0 || IsLocalId(sid))
        {
            return false;
        }
        return true;
    }

    /// <summary>线上消息下方的已读回执文案。群聊有已读人数时显示人数,否则显示「已读」。</summary>
    public static string ReceiptCopy(FriendMessageView message, string me)
    {
        if (!ShowsRead(message, me))
        {
            return "";
        }
        // A group message with ReadCount 3 shows the group count text; a group message with a
        // count of 0, and every direct message, shows the plain read text.
        if (!string.IsNullOrWhiteSpace(message.GroupId) && message.ReadCount > 0)
        {
            return FriendGroup.ReadCountCopy(message.ReadCount);
        }
        return ReadCopy;
    }

    public static string ThreadId(FriendMessageView message)
    {
        if (message == null)
        {
            return "";
        }
        var g = (message.GroupId ?? "").Trim();
        if (g.Length > 0)
        {
            return g;
        }
        return (message.FromUserId ?? "").Trim();
    }

    /// <summary>This message's conversation id from <paramref name="me"/>'s point of
    /// view: the group id for a group message, the counterpart user id in a direct
    /// thread (the receiver when I sent it, the sender when I received it).</summary>
    public static string ConversationId(string me, FriendMessageView message)
    {
        if (message == null)
        {
            return "";
        }
        var group = (message.GroupId ?? "").Trim();
        if (group.Length > 0)
        {
            return group;
        }
        var from = (message.FromUserId ?? "").Trim();
        var to = (message.ToUserId ?? "").Trim();
        if (from.Length == 0 && to.Length == 0)
        {
            return "";
        }
        var mine = (me ?? "").Trim();
        // Example: with me "a", a message from "a" to "b" gives "b", and a message from "b" to "a"
        // also gives "b". When me is empty or matches neither side, the sender is preferred and
        // the receiver is used only if the sender is blank.
        if (mine.Length > 0 && from == mine)
        {
            return to;
        }
        if (mine.Length > 0 && to == mine)
        {
            return from;
        }
        return from.Length > 0 ? from : to;
    }

    /// <summary>明细区里「已编辑」那一小行;撤回(不可编辑)和没改过的都返回空。</summary>
    public static string EditedMark(FriendMessageView message)
    {
        if (message == null || message.Recalled || !message.Edited)
        {
            return "";
        }
        return EditedCopy;
    }

    /// <summary>一行消息底下的状态文字(发送中/没发出去/已读 + 已编辑)。</summary>
    public static string LineStatus(FriendMessageView message, string me)
    {
        if (message == null)
        {
            return "";
        }
        // A sending or failed state takes priority over the receipt; ShowsRead would reject those
        // states anyway.
        var retry = StatusCopy(message.SendState);
        if (retry.Length == 0)
        {
            retry = ReceiptCopy(message, me);
        }
        var edited = EditedMark(message);
        if (edited.Length == 0)
        {
            return retry;
        }
        if (retry.Length == 0)
        {
            return edited;
        }
        // The two parts are separated by two spaces, e.g. the read text followed by the edited
        // mark.
        return retry + "  " + edited;
    }

    /// <summary>通知防重复用的钥匙。只拿 id 当钥匙会吞掉同一条消息的编辑,
    /// 所以改过的消息另立钥匙,没改过的沿用原来的 id。</summary>
    public static string NoticeKey(FriendMessageView message)
    {
        if (message == null)
        {
            return "";
        }
        // A message without an id gets an empty key, and the caller decides how to dedupe that.
        var id = (message.Id ?? "").Trim();
        if (id.Length == 0)
        {
            return "";
        }
        if (!message.Edited)
        {
            return "chat|" + id;
        }
        // With id "42" and edit stamp T the key is "chat|42|edit|T", so each new edit stamp yields
        // a fresh key. An edited message without a stamp shares "chat|42|edit" across all of its
        // edits.
        var edited = (message.EditedUtc ?? "").Trim();
        if (edited.Length > 0)
        {
            return "chat|" + id + "|edit|" + edited;
        }
        return "chat|" + id + "|edit";
    }

    /// <summary>一条消息的有效时间:改过的按编辑时间,没改过的按发出时间。</summary>
    public static DateTimeOffset EffectiveUtc(FriendMessageView message)
    {
        if (message == null)
        {
            return DateTimeOffset.MinValue;
        }
        // If an edited message's EditedUtc does not parse, this falls back to CreatedUtc rather
        // than returning MinValue.
        if (message.Edited)
        {
            var edited = When(message.EditedUtc);
            if (edited != DateTimeOffset.MinValue)
            {
                return edited;
            }
        }
        return When(message.CreatedUtc);
    }

    /// <summary>
    /// Returns a new copy that keeps the link preview; a recalled message always comes back unread,
    /// whatever read asks for.
    /// </summary>
    public static FriendMessageView MarkRead(FriendMessageView message, bool read = true)
    {
        return Copy(
            message,
            recalled: message.Recalled,
            read: !message.Recalled && read,
            dropPreview: false);
    }

    /// <summary>Apply a peer's last-confirmed-read timestamp to an in-memory thread:
    /// our own messages whose effective time is at or before
    /// <paramref name="readThroughUtc"/> become read. A message that is already read
    /// stays read.</summary>
    public static IReadOnlyList<FriendMessageView> ApplyReadThrough(
        IEnumerable<FriendMessageView> messages,
        string me,
        string readThroughUtc)
    {
        var result = new List<FriendMessageView>();
        if (messages == null)
        {
            return result;
        }
        // An unparseable readThroughUtc becomes MinValue, and then no message is promoted, though
        // every non-null message is still added to the result.
        var ceiling = When(readThroughUtc);
        foreach (var m in messages)
        {
            if (m == null)
            {
                continue;
            }
            var read = m.Read;
            // Only unread messages sent by me are candidates; this loop never clears a read flag.
            if (!read && ceiling != DateTimeOffset.MinValue
                && string.Equals((m.FromUserId ?? "").Trim(), (me ?? "").Trim(), StringComparison.Ordinal))
            {
                var effective = EffectiveUtc(m);
                // Example: with the ceiling at 10:05, a message created at 10:03 and never edited
                // becomes read. One created at 10:03 but edited at 10:06 stays unread, because its
                // effective time is the edit time.
                if (effective != DateTimeOffset.MinValue && effective <= ceiling)
                {
                    read = true;
                }
            }
            // Unchanged messages pass through as the same object and only promoted ones are
            // copied; null entries are dropped and order is kept.
            result.Add(read == m.Read ? m : MarkRead(m, read));
        }
        return result;
    }

    /// <summary>
    /// Ordinal, case-sensitive check for the same prefix that NewLocalId writes.
    /// </summary>
    public static bool IsLocalId(string id)
    {
        return (id ?? "").StartsWith("local-", StringComparison.Ordinal);
    }

    public static string NewLocalId()
    {
        // The "N" format gives 32 hex digits with no hyphens.
        return "local-" + Guid.NewGuid().ToString("N");
    }

    /// <summary>列表预览/通知用的一行话。</summary>
    public static string DisplayBody(FriendMessageView message)
    {
        if (message == null)
        {
            return "";
        }
        // The recall check comes before the kind checks, so a recalled image or voice message
        // shows the recalled text.
        if (message.Recalled)
        {
            return RecalledCopy;
        }
        if (FriendChatImage.IsImage(message.Kind))
        {
            return "图片";
        }
        if (FriendChatVoice.IsVoice(message.Kind))
        {
            return "语音";
        }
        if (FriendChatSticker.IsSticker(message.Kind))
        {
            return FriendChatSticker.DisplayBody(message.Body);
        }
        return message.Body ?? "";
    }

    /// <summary>该不该出现在消息流里。撤回那条留着,占一行「已撤回」。</summary>
    public static bool ShowsInThread(FriendMessageView message)
    {
        if (message == null)
        {
            return false;
        }
        if (message.Recalled)
        {
            return true;
        }
        // A text message with an empty body is hidden, while image, voice and sticker kinds show
        // even with an empty body, since their drafts carry no text.
        if (!string.IsNullOrEmpty(message.Body))
        {
            return true;
        }
        return FriendChatImage.IsImage(message.Kind)
            || FriendChatVoice.IsVoice(message.Kind)
            || FriendChatSticker.IsSticker(message.Kind);
    }

    /// <summary>自己发出去的、没撤回过、在两分钟窗口内的,都能撤。对方那条永远不能撤。</summary>
    public static bool CanRecall(FriendMessageView message, string me, DateTimeOffset now)
    {
        return CanChangeOwnSent(message, me, now, RecallWindow, allowMedia: true);
    }

    /// <summary>自己发出去的、没撤回过、在两分钟窗口内的文字(待发/发送失败的也不让改)
    /// 才能编辑。图片/语音/贴纸这类没有可改的文字,撤了重发就行。</summary>
    public static bool CanEdit(FriendMessageView message, string me, DateTimeOffset now)
    {
        return CanChangeOwnSent(message, me, now, EditWindow, allowMedia: false);
    }

    public static FriendMessageView Draft(string fromUserId, string toUserId, string body, DateTimeOffset? at = null, string? groupId = null)
    {
        // The time is stored as a UTC string with milliseconds and a trailing Z, which When parses
        // back; an empty GroupId marks a direct message.
        var when = (at ?? DateTimeOffset.UtcNow).ToUniversalTime();
        return new FriendMessageView
        {
            Id = NewLocalId(),
            FromUserId = (fromUserId ?? "").Trim(),
            ToUserId = (toUserId ?? "").Trim(),
            Body = body ?? "",
            CreatedUtc = when.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            SendState = Sending,
            Kind = FriendChatImage.KindText,
            GroupId = (groupId ?? "").Trim()
        };
    }

    /// <summary>本机上的待发图片草稿,记下本地文件路径。</summary>
    public static FriendMessageView DraftImage(string fromUserId, string toUserId, string localPath, DateTimeOffset? at = null, string? groupId = null)
    {
        var draft = Draft(fromUserId, toUserId, "", at, groupId);
        draft.Kind = FriendChatImage.KindImage;
        draft.LocalPath = (localPath ?? "").Trim();
        return draft;
    }

    public static FriendMessageView DraftVoice(string fromUserId, string toUserId, string localPath,
        int seconds, DateTimeOffset? at = null, string? groupId = null)
    {
        var draft = Draft(fromUserId, toUserId, "", at, groupId);
        draft.Kind = FriendChatVoice.KindVoice;
        draft.LocalPath = (localPath ?? "").Trim();
        // Zero or negative durations are stored as 0.
        draft.DurationSeconds = seconds > 0 ? seconds : 0;
        return draft;
    }

    public static FriendMessageView DraftSticker(string fromUserId, string toUserId, string stickerId, DateTimeOffset? at = null, string? groupId = null)
    {
        // The sticker draft's body is the id that CheckId writes out, not the raw stickerId.
        FriendChatSticker.CheckId(stickerId, out var id);
        var draft = Draft(fromUserId, toUserId, id, at, groupId);
        draft.Kind = FriendChatSticker.KindSticker;
        return draft;
    }

    public static FriendMessageView WithState(FriendMessageView message, string state, string? id = null)
    {
        // A blank id keeps the current one and a given id is trimmed; a null state becomes empty.
        return Copy(
            message,
            id: string.IsNullOrWhiteSpace(id) ? message.Id : id.Trim(),
            sendState: (state ?? "").Trim(),
            dropPreview: false);
    }

    public static FriendMessageView MarkSent(FriendMessageView message, string serverId)
    {
        // A blank server id leaves the local id in place, so ShowsRead and CanRecall still treat
        // the message as unconfirmed.
        return WithState(message, Sent, string.IsNullOrWhiteSpace(serverId) ? message.Id : serverId);
    }

    /// <summary>撤回后的样子:没有文字、没有语音时长、没有链接预览,也不带编辑图章和已读。</summary>
    public static FriendMessageView MarkRecalled(FriendMessageView message)
    {
        // Built directly rather than through Copy, so LocalPath and LinkPreview are left at their
        // defaults while read, edit, duration and read count are cleared.
        return new FriendMessageView
        {
            Id = message.Id,
            FromUserId = message.FromUserId,
            ToUserId = message.ToUserId,
            Body = "",
            CreatedUtc = message.CreatedUtc,
            SendState = "",
            Recalled = true,
            Read = false,
            Edited = false,
            EditedUtc = "",
            Kind = FriendChatImage.NormalizeKind(message.Kind),
            DurationSeconds = 0,
            GroupId = message.GroupId ?? "",
            ReadCount = 0
        };
    }

    /// <summary>本机的一份编辑副本:正文换新、打上「已编辑」戳、已读清掉,链接预览也丢掉。</summary>
    public static FriendMessageView MarkEdited(FriendMessageView message, string? body, string? editedUtc = null)
    {
        // A missing or unparseable edit time falls back to the current time and is written in the
        // same millisecond UTC format that Draft uses.
        var stamp = When(editedUtc);
        if (stamp == DateTimeOffset.MinValue)
        {
            stamp = DateTimeOffset.UtcNow;
        }
        // Read is reset and the preview is dropped, so receipts and previews have to catch up with
        // the new body.
        return Copy(
            message,
            body: body ?? "",
            recalled: false,
            edited: true,
            editedUtc: stamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            read: false,
            dropPreview: true);
    }

    /// <summary>
    /// Merges a stored copy with an incoming copy of the same message. A non-blank incoming value
    /// usually wins, but a recall from either side sticks and a local sending or failed state is
    /// not overwritten.
    /// </summary>
    public static FriendMessageView Combine(FriendMessageView current, FriendMessageView incoming)
    {
        if (incoming == null)
        {
            return current ?? new FriendMessageView();
        }
        if (current == null)
        {
            // A first-seen recalled message goes through MarkRecalled, so it carries no body, read
            // flag or preview.
            return incoming.Recalled ? MarkRecalled(incoming) : incoming;
        }

        var recalled = current.Recalled || incoming.Recalled;
        var state = (current.SendState ?? "").Trim();
        // Once the stored copy is sending or failed, the incoming state is ignored; otherwise a
        // non-blank incoming state replaces it. For example, stored "sent" merged with an incoming
        // empty state stays "sent".
        if (!string.Equals(state, Sending, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(state, Failed, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(incoming.SendState))
        {
            state = incoming.SendState.Trim();
        }

        var editedFromIncoming = !recalled && incoming.Edited;
        var editedFromCurrent = !recalled && current.Edited;
        var edited = editedFromIncoming || editedFromCurrent;
        string body;
        string? editedUtc;
        bool read;
        if (recalled)
        {
            body = "";
            edited = false;
            editedUtc = "";
            read = false;
        }
        else if (editedFromIncoming && (!editedFromCurrent || When(incoming.EditedUtc) >= When(current.EditedUtc)))
        {
            body = First(incoming.Body, current.Body);
            editedUtc = First(incoming.EditedUtc, current.EditedUtc);
            read = incoming.Read;
        }
        else if (editedFromCurrent)
        {
            body = First(current.Body, incoming.Body);
            editedUtc = current.EditedUtc ?? "";
            read = current.Read;
        }
        else
        {
            // When neither side is edited, read is ORed, so merging never loses a read flag.
            body = First(incoming.Body, current.Body);
            editedUtc = First(incoming.EditedUtc, current.EditedUtc);
            read = current.Read || incoming.Read;
        }

        // LocalPath prefers the stored copy, since it belongs to this device. The preview is
        // chosen by PickPreview against the merged body.
        return new FriendMessageView
        {
            Id = string.IsNullOrWhiteSpace(incoming.Id) ? current.Id : incoming.Id.Trim(),
            FromUserId = First(incoming.FromUserId, current.FromUserId),
            ToUserId = First(incoming.ToUserId, current.ToUserId),
            Body = body,
            CreatedUtc = First(incoming.CreatedUtc, current.CreatedUtc),
            SendState = recalled ? "" : state,
            Recalled = recalled,
            Read = read,
            Edited = edited,
            EditedUtc = edited ? (editedUtc ?? "").Trim() : "",
            Kind = FriendChatImage.NormalizeKind(First(incoming.Kind, current.Kind)),
            LocalPath = First(current.LocalPath, incoming.LocalPath),
            DurationSeconds = recalled ? 0 : (incoming.DurationSeconds > 0 ? incoming.DurationSeconds : current.DurationSeconds),
            LinkPreview = recalled ? null : PickPreview(incoming, current, body),
            GroupId = First(incoming.GroupId, current.GroupId),
            ReadCount = recalled ? 0 : (incoming.ReadCount > 0 ? incoming.ReadCount : current.ReadCount)
        };
    }

    public static DateTimeOffset When(string? text)
    {
        // RoundtripKind keeps the offset stated in the string, such as a trailing Z, and the
        // result is normalized to UTC; null, blank or malformed text gives MinValue.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value))
        {
            return value.ToUniversalTime();
        }
        return DateTimeOffset.MinValue;
    }

    private static bool CanChangeOwnSent(FriendMessageView? message, string me, DateTimeOffset now, TimeSpan window, bool allowMedia)
    {
        if (message == null || message.Recalled)
        {
            return false;
        }
        var sid = (message.Id ?? "").Trim();
        if (sid.Length == 0 || IsLocalId(sid))
        {
            return false;
        }
        if (!string.Equals((message.FromUserId ?? "").Trim(), (me ?? "").Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        var state = (message.SendState ?? "").Trim();
        if (string.Equals(state, Sending, StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, Failed, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!allowMedia && !IsText(message.Kind))
        {
            return false;
        }
        var created = When(message.CreatedUtc);
        if (created == DateTimeOffset.MinValue)
        {
            return false;
        }
        // Allows for clock skew: a creation time up to one minute after now is accepted, e.g. 30
        // seconds ahead returns true, while 90 seconds ahead returns false.
        if (now < created)
        {
            return created - now <= TimeSpan.FromMinutes(1);
        }
        // The window is inclusive: a message sent 2:00 ago can still be changed, while one sent
        // 2:01 ago cannot.
        return now - created <= window;
    }

    private static FriendMessageView Copy(
        FriendMessageView message,
        string? id = null,
        string? body = null,
        string? sendState = null,
        bool? recalled = null,
        bool? read = null,
        bool? edited = null,
        string? editedUtc = null,
        bool dropPreview = false)
    {
        // A recall overrides every other argument: body, state, read, edit stamp, duration,
        // preview and read count are all cleared.
        var recalledValue = recalled ?? message.Recalled;
        // EditedUtc is kept only while the message counts as edited; otherwise it is blanked.
        var editedValue = recalledValue ? false : (edited ?? message.Edited);
        return new FriendMessageView
        {
            Id = id ?? message.Id,
            FromUserId = message.FromUserId,
            ToUserId = message.ToUserId,
            Body = recalledValue ? "" : (body ?? message.Body),
            CreatedUtc = message.CreatedUtc,
            SendState = recalledValue ? "" : (sendState ?? message.SendState),
            Recalled = recalledValue,
            Read = recalledValue ? false : (read ?? message.Read),
            Edited = editedValue,
            EditedUtc = editedValue ? (editedUtc ?? message.EditedUtc ?? "") : "",
            Kind = FriendChatImage.NormalizeKind(message.Kind),
            LocalPath = message.LocalPath ?? "",
            DurationSeconds = recalledValue ? 0 : message.DurationSeconds,
            LinkPreview = recalledValue || dropPreview ? null : message.LinkPreview,
            GroupId = message.GroupId ?? "",
            ReadCount = recalledValue ? 0 : message.ReadCount
        };
    }

    private static FriendLinkPreviewView? PickPreview(FriendMessageView incoming, FriendMessageView current, string body)
    {
        // An incoming preview with a URL always wins, even if its URL does not appear in the body.
        if (incoming.LinkPreview != null && !string.IsNullOrWhiteSpace(incoming.LinkPreview.Url))
        {
            return incoming.LinkPreview;
        }
        // The stored preview survives only when the first public URL in the merged body equals its
        // URL exactly (ordinal), so after an edit that changes the link the preview is dropped.
        if (current.LinkPreview != null
            && !string.IsNullOrWhiteSpace(current.LinkPreview.Url)
            && FriendChatLinkPreview.TryFirstPublicUrl(body, out var url)
            && string.Equals(url, current.LinkPreview.Url, StringComparison.Ordinal))
        {
            return current.LinkPreview;
        }
        return null;
    }

    /// <summary>
    /// Both values are trimmed and a whitespace-only preferred value counts as empty, so the result
    /// is never null.
    /// </summary>
    private static string First(string? preferred, string? fallback)
    {
        var v = (preferred ?? "").Trim();
        return v.Length > 0 ? v : (fallback ?? "").Trim();
    }
}
