using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

// 对话本身：读消息、画气泡、发文字/表情/图片/语音、重发、搜索、正在输入、本机缓存的图和语音。
public sealed partial class FriendShareWindow
{
    private static readonly Brush MutedTextBrush = Freeze(Color.FromRgb(138, 138, 138));
    private static readonly Brush HighlightBrush = Freeze(Color.FromRgb(92, 122, 160));
    private readonly Dictionary<string, ImageSource?> _faces = new(StringComparer.Ordinal);

    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static string ChatOwner() => FriendInboxSync.ChatOwner();

    private static string MeId() => FriendInboxSync.MeId();

    // —— 状态行：几秒后自己淡掉。

    private void SetStatus(string text, bool error = false)
    {
        if (StatusText == null || StatusBar == null) return;
        StatusText.Text = text ?? "";
        StatusText.Foreground = error ? _errorBrush : _statusBrush;
        StatusBar.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        var pulse = ++_statusPulse;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(error ? 5 : 3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (pulse == _statusPulse && !_closed) StatusBar.Visibility = Visibility.Collapsed;
        };
        timer.Start();
    }

    // —— 谁是谁。

    private FriendGroupView? GroupOf(string? groupId)
    {
        var id = (groupId ?? "").Trim();
        if (id.Length == 0) return null;
        if (_openGroup != null && _openGroup.GroupId == id) return _openGroup;
        return _groups.FirstOrDefault(group => group != null && group.GroupId == id);
    }

    private bool IsGroup(string? id = null) => GroupOf(id ?? _peerId) != null;

    private static string PersonTitle(FriendPerson? person) => FriendHome.PersonTitle(person?.Nickname, person?.Account);

    private string PeerName(string userId)
    {
        var group = GroupOf(userId);
        if (group != null) return string.IsNullOrWhiteSpace(group.Name) ? "群聊" : group.Name;
        var person = _people.FirstOrDefault(row => row != null && row.UserId == userId);
        return person != null ? PersonTitle(person) : "好友";
    }

    private string SearchSender(FriendMessageView hit)
    {
        if (hit.FromUserId == MeId()) return "我";
        var member = _openGroup?.Members.FirstOrDefault(row => row != null && row.UserId == hit.FromUserId);
        return member != null ? PersonTitle(member) : PeerName(hit.FromUserId);
    }

    private ImageSource? FaceOf(string? avatarId)
    {
        var key = AccountAvatar.Resolve(avatarId);
        if (_faces.TryGetValue(key, out var cached)) return cached;
        ImageSource? face = null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(AccountAvatar.AbsoluteUrl(_apiBaseUrl, key), UriKind.Absolute);
            image.DecodePixelWidth = 64;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            face = image;
        }
        catch (Exception ex) when (ex is UriFormatException or IOException or NotSupportedException) { }
        _faces[key] = face;
        return face;
    }

    private ImageSource? StickerOf(string stickerId)
    {
        var id = (stickerId ?? "").Trim();
        if (_stickers.TryGetValue(id, out var cached)) return cached;
        var png = FriendChatSticker.Png(id);
        if (png.Length == 0) return null;
        var picture = LoadBitmap(png);
        if (picture != null) _stickers[id] = picture;
        return picture;
    }

    // —— 会话列表上的时间、预览和未读。

    private static IEnumerable<FriendMessageView> LocalMessages(string peerId)
    {
        var owner = ChatOwner();
        if (owner.Length == 0 || string.IsNullOrWhiteSpace(peerId)) return Array.Empty<FriendMessageView>();
        return FriendChatStore.Load(owner, peerId)
            .Where(FriendChatSend.ShowsInThread)
            .OrderBy(message => FriendChatSend.When(message.CreatedUtc));
    }

    private DateTimeOffset Latest(string threadId)
    {
        var last = LocalMessages(threadId).LastOrDefault();
        return last == null ? DateTimeOffset.MinValue : FriendChatSend.EffectiveUtc(last);
    }

    private string Preview(string threadId)
    {
        var last = LocalMessages(threadId).LastOrDefault();
        return last == null ? "" : FriendChatSend.DisplayBody(last);
    }

    private int UnreadOf(string threadId)
    {
        var readMs = FriendInboxStore.LastReadMillis(ChatOwner(), threadId);
        var me = MeId();
        return LocalMessages(threadId).Count(message => message.FromUserId != me && !message.Recalled
            && FriendChatSend.When(message.CreatedUtc).ToUnixTimeMilliseconds() > readMs);
    }

    // —— 读消息。

    private async Task CatchUpPendingAsync() => await FriendInboxSync.CatchUpAsync(_token, _apiBaseUrl);

    private async Task LoadMessagesAsync(string peerId)
    {
        var id = (peerId ?? "").Trim();
        if (id.Length == 0) return;
        var group = IsGroup(id);
        var page = await FriendShareClient.MessagesAsync(_token, _apiBaseUrl, id, group: group);
        if (_closed) return;
        if (page.Ok)
        {
            FriendChatStore.TryUpsert(ChatOwner(), id, page.Messages);
            _hasMore = page.HasMore;
            var me = MeId();
            var unread = page.Messages.Where(message => message.FromUserId != me && !message.Read).Select(message => message.Id).ToList();
            if (unread.Count > 0) _ = FriendShareClient.MarkMessagesReadAsync(_token, _apiBaseUrl, id, unread, group);
        }
        else if (!string.IsNullOrEmpty(page.Message))
        {
            SetStatus(SidebarCopy.FriendFailure(page.Message), true);
        }
        FriendInboxStore.MarkRead(ChatOwner(), id);
        _messages = LocalMessages(id).ToList();
    }

    // 往前翻一页；keepScroll 时停在原来看的那一条上。
    private async Task LoadEarlierAsync(bool keepScroll)
    {
        if (!_hasMore || _loadingEarlier || _peerId.Length == 0) return;
        var oldest = _messages.FirstOrDefault(message => !FriendChatSend.IsLocalId(message.Id));
        if (oldest == null) { _hasMore = false; return; }
        _loadingEarlier = true;
        try
        {
            var peer = _peerId;
            var before = MessageScroll.ExtentHeight - MessageScroll.VerticalOffset;
            var page = await FriendShareClient.MessagesAsync(_token, _apiBaseUrl, peer, oldest.Id, group: IsGroup(peer));
            if (_closed || peer != _peerId) return;
            if (!page.Ok) { SetStatus(SidebarCopy.FriendFailure(page.Message), true); return; }
            FriendChatStore.TryUpsert(ChatOwner(), peer, page.Messages);
            _hasMore = page.HasMore;
            _loadedEarlier = true;
            _messages = LocalMessages(peer).ToList();
            FillBubbles();
            if (keepScroll)
            {
                MessageScroll.UpdateLayout();
                MessageScroll.ScrollToVerticalOffset(Math.Max(0, MessageScroll.ExtentHeight - before));
            }
        }
        finally
        {
            _loadingEarlier = false;
        }
    }

    private void MessageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange < 0 && MessageScroll.VerticalOffset <= 0 && _hasMore)
            RunAsync(() => LoadEarlierAsync(true));
    }

    // —— 气泡。

    private void FillBubbles()
    {
        var follow = NearBottom();
        _bubbles.Clear();
        if (_peerId.Length == 0) return;
        var me = MeId();
        var now = DateTimeOffset.Now;
        var group = IsGroup();
        var rows = new List<(DateTimeOffset When, BubbleRow Row)>();
        foreach (var message in _messages)
        {
            if (message == null) continue;
            rows.Add((FriendChatSend.When(message.CreatedUtc), MessageBubble(message, me, now, group)));
        }
        if (!group)
        {
            foreach (var grant in _receivedGrants.Where(grant => grant != null && grant.FromUserId == _peerId))
                rows.Add((FriendChatSend.When(grant.CreatedUtc), GrantBubble(grant, false)));
            foreach (var grant in _sentGrants.Where(grant => grant != null && grant.Recipients.Any(to => to?.UserId == _peerId)))
                rows.Add((FriendChatSend.When(grant.CreatedUtc), GrantBubble(grant, true)));
        }
        var lastDay = DateTime.MinValue;
        foreach (var (when, row) in rows.OrderBy(pair => pair.When))
        {
            var local = when.ToLocalTime();
            row.Clock = when == DateTimeOffset.MinValue ? "" : local.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (when != DateTimeOffset.MinValue && local.Date != lastDay)
            {
                lastDay = local.Date;
                row.DayLabel = FriendHome.ListTime(when, now) is var label && label.Contains(':') ? "今天" : FriendHome.ListTime(when, now);
                row.DayVisibility = Visibility.Visible;
            }
            _bubbles.Add(row);
        }
        if (follow && !_loadedEarlier) Dispatcher.BeginInvoke(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private BubbleRow MessageBubble(FriendMessageView message, string me, DateTimeOffset now, bool group)
    {
        var mine = message.FromUserId == me;
        var kind = FriendChatImage.NormalizeKind(message.Kind);
        var image = FriendChatImage.IsImage(kind) && !message.Recalled;
        var voice = FriendChatVoice.IsVoice(kind) && !message.Recalled;
        var sticker = FriendChatSticker.IsSticker(kind) && !message.Recalled;
        var text = voice
            ? (_playingVoiceId == message.Id ? "■ 语音 " : "▶ 语音 ") + message.DurationSeconds + "″"
            : FriendChatSend.DisplayBody(message);
        var status = FriendChatSend.LineStatus(message, me);
        var preview = message.LinkPreview;
        var hasPreview = preview != null && !string.IsNullOrWhiteSpace(preview.Url) && !message.Recalled;
        var host = hasPreview && Uri.TryCreate(preview!.Url, UriKind.Absolute, out var uri) ? uri.Host : "";
        var previewPicture = hasPreview && !string.IsNullOrWhiteSpace(preview!.Image) ? PreviewPictureOf(message) : null;
        var sender = group && !mine ? SearchSender(message) : "";
        return new BubbleRow
        {
            MessageId = message.Id,
            Mine = mine,
            TextMessage = FriendChatSend.IsText(kind),
            ImageMessage = image,
            VoiceMessage = voice,
            StickerMessage = sticker,
            Sender = sender,
            SenderVisibility = sender.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            Text = text,
            TextVisibility = image || sticker ? Visibility.Collapsed : Visibility.Visible,
            Picture = image ? PictureOf(message) : null,
            PictureVisibility = image ? Visibility.Visible : Visibility.Collapsed,
            Sticker = sticker ? StickerOf(message.Body) : null,
            StickerVisibility = sticker ? Visibility.Visible : Visibility.Collapsed,
            SendState = message.SendState,
            Status = status,
            StatusVisibility = status.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            StatusBrush = FriendChatSend.CanRetry(message.SendState) ? _errorBrush : MutedTextBrush,
            Recalled = message.Recalled,
            CanRecall = FriendChatSend.CanRecall(message, me, now),
            CanEdit = FriendChatSend.CanEdit(message, me, now),
            CreatedUtc = message.CreatedUtc,
            PreviewTitle = hasPreview ? (string.IsNullOrWhiteSpace(preview!.Title) ? preview.Url : preview.Title) : "",
            PreviewUrl = hasPreview ? preview!.Url : "",
            PreviewHost = host,
            PreviewHostVisibility = host.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            PreviewVisibility = hasPreview ? Visibility.Visible : Visibility.Collapsed,
            PreviewPicture = previewPicture,
            PreviewPictureVisibility = previewPicture != null ? Visibility.Visible : Visibility.Collapsed,
            BubbleBrush = message.Id == _highlightId ? HighlightBrush : mine ? _mineBrush : _theirBrush,
            BubblePadding = sticker ? new Thickness(0) : BubblePad,
        };
    }

    private BubbleRow GrantBubble(ShareGrantView grant, bool mine)
    {
        var first = grant.Items.FirstOrDefault(item => item != null && item.Source.Length > 0);
        var state = FriendShare.DisabledCopy(grant.State);
        var title = first == null ? "分享" : string.IsNullOrWhiteSpace(first.DisplayName) ? first.Source : first.DisplayName;
        if (grant.Items.Count > 1) title += "（共 " + grant.Items.Count + " 条）";
        return new BubbleRow
        {
            Grant = grant,
            Mine = mine,
            Text = (mine ? "分享了 " : "给你分享了 ") + title + (string.IsNullOrWhiteSpace(grant.Message) ? "" : "\n" + grant.Message),
            TextVisibility = Visibility.Visible,
            Status = state,
            StatusVisibility = state.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            StatusBrush = MutedTextBrush,
            PlayVisibility = state.Length == 0 && first != null ? Visibility.Visible : Visibility.Collapsed,
            BubbleBrush = mine ? _mineBrush : _theirBrush,
        };
    }

    private void ScrollToMessage(string messageId)
    {
        var index = _bubbles.ToList().FindIndex(row => row.MessageId == messageId);
        if (index < 0) return;
        MessageList.UpdateLayout();
        if (MessageList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement element)
            element.BringIntoView();
    }

    // 右键一条气泡：复制、撤回、编辑，或者撤回/移出一条分享。
    private void Bubble_Menu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { DataContext: BubbleRow row }) return;
        e.Handled = true;
        var menu = DarkMenus.Menu();
        if (row.TextMessage && !row.Recalled && row.Text.Length > 0)
            menu.Items.Add(DarkMenus.Item("复制", (_, _) => Clipboard.SetText(row.Text)));
        if (row.Mine && row.CanRecall)
            menu.Items.Add(DarkMenus.Item("撤回", (_, _) => RunAsync(() => RecallAsync(row))));
        if (row.Mine && row.CanEdit)
            menu.Items.Add(DarkMenus.Item(FriendChatSend.EditAction, (_, _) => RunAsync(() => EditAsync(row))));
        if (row.Grant != null && row.Mine)
            menu.Items.Add(DarkMenus.Item("撤回分享", (_, _) => RunAsync(() => RevokeAsync(row))));
        if (row.Grant != null && !row.Mine)
            menu.Items.Add(DarkMenus.Item("从对话移出", (_, _) => RunAsync(() => HideAsync(row))));
        if (menu.Items.Count == 0) return;
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }

    private async Task RecallAsync(BubbleRow row)
    {
        var result = await FriendShareClient.RecallMessageAsync(_token, _apiBaseUrl, row.MessageId);
        if (_closed) return;
        if (!result.Ok) { SetStatus(SidebarCopy.FriendFailure(result.Message), true); return; }
        var found = _messages.FirstOrDefault(message => message.Id == row.MessageId);
        if (found != null) FriendChatStore.TryUpsert(ChatOwner(), _peerId, new[] { FriendChatSend.MarkRecalled(found) });
        _messages = LocalMessages(_peerId).ToList();
        FillBubbles();
    }

    // 改自己两分钟内发的字：服务器收下后，本机这条换上新字、打上「已编辑」。
    private async Task EditAsync(BubbleRow row)
    {
        var found = _messages.FirstOrDefault(message => message.Id == row.MessageId);
        if (found == null) return;
        var prompt = new ChatEditPrompt(found.Body) { Owner = this };
        if (prompt.ShowDialog() != true || prompt.Text == found.Body) return;
        if (!FriendChatSend.CanEdit(found, MeId(), DateTimeOffset.UtcNow)) { SetStatus(FriendChatSend.EditTooLate, true); return; }
        var result = await FriendShareClient.EditMessageAsync(_token, _apiBaseUrl, found.Id, prompt.Text);
        if (_closed) return;
        if (!result.Ok) { SetStatus(SidebarCopy.FriendFailure(result.Message), true); return; }
        FriendChatStore.TryUpsert(ChatOwner(), _peerId, new[] { FriendChatSend.MarkEdited(found, prompt.Text) });
        _messages = LocalMessages(_peerId).ToList();
        FillBubbles();
    }

    // —— 发出去。

    private void ChatBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PaintSend();
        if (string.IsNullOrWhiteSpace(ChatBox.Text)) return;
        _lastTypedAt = DateTimeOffset.UtcNow;
        NotifyTypingAsync(true);
    }

    private void ChatBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        RunAsync(SendAsync);
    }

    private void Send_Click(object sender, RoutedEventArgs e) => RunAsync(SendAsync);

    // 先发选好的片子，再发打的字。
    private async Task SendAsync()
    {
        if (_peerId.Length == 0) return;
        var text = (ChatBox.Text ?? "").Trim();
        if (_pending.Count > 0)
        {
            if (!await SendCoreAsync(_peerId) || _closed) return;
            if (text.Length == 0)
            {
                await ReloadAsync(_sentKeep ?? "已分享");
                return;
            }
        }
        if (text.Length == 0) return;
        var draft = FriendChatSend.Draft(MeId(), _peerId, text, null, IsGroup() ? _peerId : null);
        ChatBox.Clear();
        NotifyTypingAsync(false);
        await PersistOutgoingAsync(draft);
        if (_closed) return;
        await DispatchTextAsync(draft);
    }

    private async Task SendStickerAsync(string stickerId)
    {
        var draft = FriendChatSend.DraftSticker(MeId(), _peerId, stickerId, null, IsGroup() ? _peerId : null);
        await PersistOutgoingAsync(draft);
        if (_closed) return;
        await DispatchStickerAsync(draft);
    }

    private Task SendPickedImageAsync(string path) => SendImage(path);

    private async Task RetryOutgoingAsync(BubbleRow row)
    {
        var found = _messages.FirstOrDefault(message => message.Id == row.MessageId);
        if (found == null) return;
        if (row.ImageMessage) { await ResendImageAsync(found); return; }
        if (row.VoiceMessage) { await ResendVoiceAsync(found); return; }
        var sending = FriendChatSend.WithState(found, FriendChatSend.Sending, null);
        await PersistOutgoingAsync(sending);
        if (_closed) return;
        if (row.StickerMessage) await DispatchStickerAsync(sending);
        else await DispatchTextAsync(sending);
    }

    // 先落本机再发：没发出去的也留在对话里，点一下就能重发。
    private Task PersistOutgoingAsync(FriendMessageView message)
    {
        var thread = ThreadOf(message);
        FriendChatStore.TryUpsert(ChatOwner(), thread, new[] { message });
        if (thread == _peerId)
        {
            _messages = LocalMessages(thread).ToList();
            FillBubbles();
            Dispatcher.BeginInvoke(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
        }
        return Task.CompletedTask;
    }

    private async Task DispatchTextAsync(FriendMessageView draft)
        => Settle(draft, await FriendShareClient.SendMessageAsync(_token, _apiBaseUrl, ThreadOf(draft), draft.Body, draft.GroupId.Length > 0));

    private async Task DispatchStickerAsync(FriendMessageView draft)
        => Settle(draft, await FriendShareClient.SendStickerAsync(_token, _apiBaseUrl, ThreadOf(draft), draft.Body, draft.GroupId.Length > 0));

    private async Task DispatchImageAsync(FriendMessageView draft, byte[] bytes, string mime)
        => Settle(draft, await FriendShareClient.SendImageAsync(_token, _apiBaseUrl, ThreadOf(draft), bytes, mime, draft.GroupId.Length > 0));

    private async Task DispatchVoiceAsync(FriendMessageView draft, byte[] bytes, string mime, int seconds)
        => Settle(draft, await FriendShareClient.SendVoiceAsync(_token, _apiBaseUrl, ThreadOf(draft), bytes, mime, seconds, draft.GroupId.Length > 0));

    // 服务器收下就换上它给的编号，否则标成没发出去。
    private void Settle(FriendMessageView draft, FriendCall call)
    {
        var thread = ThreadOf(draft);
        var owner = ChatOwner();
        if (call.Ok && call.Id.Length > 0 && !call.Id.TrimStart().StartsWith('{'))
            FriendChatStore.TryReplace(owner, thread, draft.Id, FriendChatSend.MarkSent(draft, call.Id));
        else
        {
            FriendChatStore.TrySetState(owner, thread, draft.Id, FriendChatSend.Failed);
            if (!_closed) SetStatus(SidebarCopy.FriendFailure(call.Message), true);
        }
        if (_closed || thread != _peerId) return;
        _messages = LocalMessages(thread).ToList();
        FillBubbles();
    }

    private static string ThreadOf(FriendMessageView message)
        => (message.GroupId ?? "").Length > 0 ? message.GroupId : message.ToUserId;

    // —— 正在输入：对方的灯每几秒看一次，自己的状态发得不太勤。

    private void StartTypingWatch()
    {
        StopTypingWatch(false);
        var watch = new CancellationTokenSource();
        _typingWatch = watch;
        var peer = _peerId;
        _ = Task.Run(async () =>
        {
            while (!watch.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(FriendTyping.PollSeconds), watch.Token); }
                catch (OperationCanceledException) { return; }
                var call = await FriendShareClient.ReadTypingAsync(_token, _apiBaseUrl, peer, IsGroupSafe(peer));
                if (watch.IsCancellationRequested || !call.Ok) continue;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_closed || peer != _peerId) return;
                    _peerTyping = call.Typing;
                    if (_peerTyping && PeerSub != null)
                    {
                        PeerSub.Text = IsGroup() ? FriendTyping.GroupCopy : FriendTyping.Copy;
                        PeerSub.Visibility = Visibility.Visible;
                    }
                    else PaintPeerSub();
                    if (call.ReadThroughUtc.Length > 0)
                    {
                        _messages = FriendChatSend.ApplyReadThrough(_messages, MeId(), call.ReadThroughUtc).ToList();
                        FillBubbles();
                    }
                });
            }
        });
    }

    private bool IsGroupSafe(string id) => Dispatcher.Invoke(() => IsGroup(id));

    private void StopTypingWatch(bool announceStop)
    {
        _typingWatch?.Cancel();
        _typingWatch = null;
        _peerTyping = false;
        if (announceStop && _announcedTyping) NotifyTypingAsync(false);
    }

    private async void NotifyTypingAsync(bool typing)
    {
        var peer = _peerId;
        if (peer.Length == 0) return;
        var now = DateTimeOffset.UtcNow;
        if (typing && _announcedTyping && now - _lastTypingSentAt < TimeSpan.FromSeconds(FriendTyping.PollSeconds)) return;
        if (!typing && !_announcedTyping) return;
        _announcedTyping = typing;
        _lastTypingSentAt = now;
        try { await FriendShareClient.SetTypingAsync(_token, _apiBaseUrl, peer, typing, IsGroup(peer)); }
        catch (Exception ex) { AppLog.Info("输入状态没有发出 " + ex.Message); }
    }

    // —— 搜索。

    private void SearchChat_Click(object sender, RoutedEventArgs e)
    {
        if (_searchOpen) { HideChatSearch(); return; }
        _searchOpen = true;
        ChatSearchPanel.Visibility = Visibility.Visible;
        ChatSearchBox.Focus();
    }

    private void HideChatSearch()
    {
        _searchOpen = false;
        _searchHits.Clear();
        if (ChatSearchPanel != null) ChatSearchPanel.Visibility = Visibility.Collapsed;
        if (ChatSearchEmpty != null) ChatSearchEmpty.Visibility = Visibility.Collapsed;
        if (ChatSearchBox != null) ChatSearchBox.Text = "";
    }

    private void ChatSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RunAsync(RunChatSearchAsync);

    private void SearchHit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SearchHitRow hit }) return;
        RunAsync(() => JumpToMessageAsync(hit.MessageId));
    }

    // —— 加好友、建群。

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var menu = DarkMenus.Menu();
        menu.Items.Add(DarkMenus.Item("添加好友", (_, _) => ShowInvite()));
        menu.Items.Add(DarkMenus.Item("建群", (_, _) => RunAsync(CreateGroupAsync)));
        menu.PlacementTarget = AddButton;
        menu.IsOpen = true;
    }

    private void ShowInvite()
    {
        InviteOverlay.Visibility = Visibility.Visible;
        InviteOverlayBox.Focus();
    }

    private void InviteOverlayCancel_Click(object sender, RoutedEventArgs e) => InviteOverlay.Visibility = Visibility.Collapsed;

    // —— 分享的片子变成片单里的一条。

    private static MediaItem ToMedia(ShareGrantView grant, ShareItemView item)
    {
        var media = ToOwn(item);
        media.FromGrant = true;
        media.GrantId = grant.Id;
        media.ShareState = string.IsNullOrEmpty(grant.State) ? "active" : grant.State;
        return media;
    }

    private static MediaItem ToOwn(ShareItemView item) => new()
    {
        Kind = MediaSourceParser.Parse(item.Source).Item?.Kind ?? PlaybackSourceKind.HttpUrl,
        Source = item.Source,
        DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Source : item.DisplayName,
        DurationSeconds = item.DurationSeconds,
        UpdatedUtc = DateTimeOffset.UtcNow,
    };

    // —— 图片和语音：本机各留一份。

    private static string MediaFolder(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoZo", name, SafeName(ChatOwner()));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string VoiceFolder() => MediaFolder("voice");

    private static string SafeName(string text)
    {
        var clean = new string((text ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
        return clean.Length == 0 ? "me" : clean;
    }

    private string SaveLocalImage(string localId, byte[] bytes)
    {
        if (!FriendChatImage.TryInspect(bytes, null, out var mime, out _)) return "";
        var extension = mime switch { "image/png" => ".png", "image/gif" => ".gif", "image/webp" => ".webp", _ => ".jpg" };
        return WriteLocal(MediaFolder("chat-images"), localId, extension, bytes);
    }

    private string SaveLocalVoice(string localId, byte[] bytes, string mime)
        => WriteLocal(VoiceFolder(), localId, ".wav", bytes);

    private static string WriteLocal(string folder, string id, string extension, byte[] bytes)
    {
        try
        {
            var path = Path.Combine(folder, SafeName(id) + extension);
            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private static byte[]? ReadLocal(string? path)
    {
        try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private byte[]? ReadLocalImage(FriendMessageView message) => ReadLocal(message.LocalPath);

    private byte[]? ReadLocalVoice(FriendMessageView message) => ReadLocal(message.LocalPath);

    private void RememberPicture(string localId, string path)
    {
        var picture = LoadBitmap(ReadLocal(path));
        if (picture != null) _pictures[localId] = picture;
    }

    // 图先看本机，没有就去服务器取一次，取到后存下再画。
    private ImageSource? PictureOf(FriendMessageView message)
    {
        if (_pictures.TryGetValue(message.Id, out var cached)) return cached;
        var local = LoadBitmap(ReadLocal(message.LocalPath));
        if (local != null) { _pictures[message.Id] = local; return local; }
        if (FriendChatSend.IsLocalId(message.Id) || !_pictureTried.Add(message.Id)) return null;
        var peer = _peerId;
        RunAsync(async () =>
        {
            var got = await FriendShareClient.ReadImageAsync(_token, _apiBaseUrl, message.Id);
            if (_closed || !got.Ok) return;
            var path = SaveLocalImage(message.Id, got.Bytes);
            var picture = LoadBitmap(got.Bytes);
            if (picture == null) return;
            _pictures[message.Id] = picture;
            if (path.Length > 0)
            {
                message.LocalPath = path;
                FriendChatStore.TryUpsert(ChatOwner(), peer, new[] { message });
            }
            FillBubbles();
        });
        return null;
    }

    // 链接卡片的图：每条只去服务器取一次，取到就画上。
    private ImageSource? PreviewPictureOf(FriendMessageView message)
    {
        if (_previewPictures.TryGetValue(message.Id, out var cached)) return cached;
        if (FriendChatSend.IsLocalId(message.Id) || !_previewTried.Add(message.Id)) return null;
        RunAsync(async () =>
        {
            var got = await FriendShareClient.ReadLinkPreviewImageAsync(_token, _apiBaseUrl, message.Id);
            if (_closed || !got.Ok || LoadBitmap(got.Bytes) is not { } picture) return;
            _previewPictures[message.Id] = picture;
            FillBubbles();
        });
        return null;
    }

    private static ImageSource? LoadBitmap(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException or FileFormatException)
        {
            return null;
        }
    }

    private void OpenPicture(BubbleRow row)
    {
        var message = _messages.FirstOrDefault(item => item.Id == row.MessageId);
        var path = message?.LocalPath ?? "";
        if (!File.Exists(path)) { SetStatus("图片还在下载，请稍等。", true); return; }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { SetStatus("没有打开这张图。", true); }
    }

    private async Task PlayVoiceAsync(BubbleRow row)
    {
        if (_playingVoiceId == row.MessageId) { StopVoicePlayback(); FillBubbles(); return; }
        var message = _messages.FirstOrDefault(item => item.Id == row.MessageId);
        if (message == null) return;
        var path = message.LocalPath;
        if (!File.Exists(path))
        {
            if (!_voiceTried.Add(message.Id)) { SetStatus("这段语音没有读到。", true); return; }
            var got = await FriendShareClient.ReadVoiceAsync(_token, _apiBaseUrl, message.Id);
            if (_closed) return;
            if (!got.Ok) { SetStatus(SidebarCopy.FriendFailure(got.Message), true); return; }
            path = SaveLocalVoice(message.Id, got.Bytes, got.ContentType);
            if (path.Length == 0) { SetStatus("这段语音没有读到。", true); return; }
            message.LocalPath = path;
            FriendChatStore.TryUpsert(ChatOwner(), _peerId, new[] { message });
        }
        StopVoicePlayback();
        _voicePlayer = new MediaPlayer();
        _voicePlayer.MediaEnded += (_, _) => { StopVoicePlayback(); FillBubbles(); };
        _voicePlayer.Open(new Uri(path, UriKind.Absolute));
        _voicePlayer.Play();
        _playingVoiceId = message.Id;
        FillBubbles();
    }

    private void StopVoicePlayback()
    {
        _voicePlayer?.Stop();
        _voicePlayer?.Close();
        _voicePlayer = null;
        _playingVoiceId = "";
    }

    private void ShowVoiceRecording()
    {
        _recordingVoice = true;
        VoiceButton.Content = "松开发送";
        VoiceButton.Foreground = VoiceHotBrush;
    }

    private void ShowVoiceIdle()
    {
        _recordingVoice = false;
        VoiceButton.Content = "按住说话";
        VoiceButton.Foreground = VoiceIconBrush;
    }

    // 松开：停下录音，时长够就发出去。
    private async Task FinishVoiceAsync(bool send)
    {
        _voiceStopping = true;
        try
        {
            var ok = FriendVoiceCapture.TryStop(out var path, out var seconds, out var error);
            StopVoiceCapture(true);
            ShowVoiceIdle();
            if (!ok) { SetStatus(error ?? "没有读到这段语音。", true); return; }
            if (send) await SendVoice(path, seconds);
            else if (File.Exists(path)) File.Delete(path);
        }
        finally
        {
            _voiceStopping = false;
            _voiceFinishing = false;
        }
    }
}
