/*
 * Handles jumping to a message, chat search and resending image or voice messages in the friend
 * chat window. A jump loads earlier pages until the target message is present, then highlights it
 * and scrolls to it. Search merges local matches with server results, keyed by message id, and
 * rebuilds the hit list. A resend rereads the local file, validates it, stores a Sending-state
 * copy and then dispatches it. Every path checks _closed after an await, so it stops once the
 * window is closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using VelnoZo.Core;
using VelnoZo.Services;

namespace VelnoZo.Views;

public sealed partial class FriendShareWindow : DarkDialogWindow
{
    // 跳到某条消息:本地没有就往前翻页找,最多翻十次
    private async Task JumpToMessageAsync(string messageId)
    {
        var id = (messageId ?? "").Trim();
        if (id.Length == 0) return;
        if (_messages.All(m => m.Id != id))
        {
            var attempts = 0;
            // attempts++ < 10 post-increments, so at most ten earlier pages are requested. The
            // loop also stops as soon as the id appears or no pages remain.
            while (_hasMore && _messages.All(m => m.Id != id) && attempts++ < 10)
            {
                await LoadEarlierAsync(true);
            }
            // A load may end after the window is closed, so nothing is redrawn then.
            if (_closed) return;
        }
        _highlightId = id;
        FillBubbles();
        ScrollToMessage(id);
    }

    // 聊天搜索:先匹配本地已载入的消息,再合并服务端的结果
    private async Task RunChatSearchAsync()
    {
        if (!_searchOpen || _peerId.Length == 0) return;
        // A non-null result from CheckQuery rejects the query. Old hits are cleared and the empty
        // notice stays hidden.
        if (FriendChatSearch.CheckQuery(ChatSearchBox.Text ?? "", out var query) != null)
        {
            _searchHits.Clear();
            ChatSearchEmpty.Visibility = Visibility.Collapsed;
            return;
        }
        // The ordinal id key keeps a message found both locally and remotely to one entry.
        var found = new Dictionary<string, FriendMessageView>(StringComparer.Ordinal);
        foreach (var local in FriendChatSearch.Match(_messages, query))
        {
            found[local.Id] = local;
        }
        var page = await FriendShareClient.SearchMessagesAsync(_token, _apiBaseUrl, _peerId, query, IsGroup(null));
        if (_closed || !_searchOpen) return;
        if (page.Ok)
        {
            foreach (var remote in page.Messages ?? new List<FriendMessageView>())
            {
                if (remote is not null && !string.IsNullOrWhiteSpace(remote.Id) && !remote.Recalled)
                {
                    // existing is null when only the server returned the message. Combine then
                    // gets just the remote copy.
                    found.TryGetValue(remote.Id, out var existing);
                    found[remote.Id] = FriendChatSend.Combine(existing, remote);
                }
            }
        }
        // The merged entries are matched again with the same query, so every hit passes the local
        // matching rules.
        var hits = FriendChatSearch.Match(found.Values, query).ToList();
        _searchHits.Clear();
        foreach (var hit in hits)
        {
            _searchHits.Add(new SearchHitRow
            {
                MessageId = hit.Id,
                Sender = SearchSender(hit),
                Time = FriendHome.ListTime(FriendChatSend.EffectiveUtc(hit), DateTimeOffset.Now),
                Text = FriendChatSend.DisplayBody(hit)
            });
        }
        ChatSearchEmpty.Visibility = _searchHits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // 重发图片:重新读本地文件并校验,再标记为发送中后投递
    private async Task ResendImageAsync(FriendMessageView found)
    {
        var bytes = ReadLocalImage(found);
        if (bytes == null)
        {
            SetStatus("没有读到这张图。", true);
            return;
        }
        if (!FriendChatImage.TryInspect(bytes, null, out var format, out var error))
        {
            SetStatus(error ?? "没有读到这张图。", true);
            return;
        }
        var sending = FriendChatSend.WithState(found, FriendChatSend.Sending, null);
        await PersistOutgoingAsync(sending);
        if (_closed) return;
        await DispatchImageAsync(sending, bytes, format);
    }

    // 重发语音:重新读本地文件并校验时长,再标记为发送中后投递
    private async Task ResendVoiceAsync(FriendMessageView found)
    {
        var bytes = ReadLocalVoice(found);
        if (bytes == null)
        {
            SetStatus("没有读到这段语音。", true);
            return;
        }
        if (!FriendChatVoice.TryInspect(bytes, null, found.DurationSeconds, out var format, out var seconds, out var error))
        {
            SetStatus(error ?? "没有读到这段语音。", true);
            return;
        }
        var sending = FriendChatSend.WithState(found, FriendChatSend.Sending, null);
        // The duration measured by TryInspect replaces the stored one.
        sending.DurationSeconds = seconds;
        await PersistOutgoingAsync(sending);
        if (_closed) return;
        await DispatchVoiceAsync(sending, bytes, format, seconds);
    }
}
