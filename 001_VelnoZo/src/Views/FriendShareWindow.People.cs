/*
 * Loads and shows the friend side of the share window: friends, groups, invites and the grants
 * sent and received, all fetched through FriendShareClient. It also switches between the thread
 * list and one open chat, and sends the pending media to a friend. Actions start from buttons or
 * the More menu and go through RunAsync, so any failure becomes a log line and a status message
 * instead of an exception. ReloadAsync rebuilds the shared lists (_people, _groups, the grant
 * lists and the row collections) that the painting methods read. _busy and _posting stop a reload
 * or a send from overlapping itself. Every method checks _closed after each await, so work that
 * finishes after the window closes leaves the controls alone.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Services;

namespace VelnoZo.Views;

public sealed partial class FriendShareWindow
{
    /// <summary>
    /// Clears the picker collection before refilling it from FriendChatSticker.All, so calling this
    /// again does not duplicate rows.
    /// </summary>
    private void PaintStickers()
    {
        _stickerPicks.Clear();
        foreach (var sticker in FriendChatSticker.All)
        {
            _stickerPicks.Add(new StickerPickRow
            {
                Id = sticker.Id,
                Label = sticker.Label,
                Picture = StickerOf(sticker.Id),
            });
        }
    }

    /// <summary>
    /// Builds a new menu on each click, so the mute label and the group entries match the current
    /// peer and role. With no open chat (empty _peerId) no menu appears.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (_peerId.Length == 0) return;
        var menu = DarkMenus.Menu();
        // The label reflects the mute state when the menu is built, but the action calls PeerMuted
        // again at click time and flips whatever the state is by then.
        menu.Items.Add(DarkMenus.Item(
            FriendHome.MuteActionOf(PeerMuted()),
            async (_, _) => await RunAsync(() => SetMuteAsync(_peerId, !PeerMuted()))));
        if (IsGroup())
        {
            menu.Items.Add(DarkMenus.Item("改群名", (_, _) => RunAsync(RenameGroupAsync)));
            // Only the creator role of the loaded group gets the add-members entry; if _openGroup
            // was not loaded, the entry is left out.
            if (_openGroup is not null && FriendGroup.IsCreator(_openGroup.Role))
            {
                menu.Items.Add(DarkMenus.Item("拉人进群", (_, _) => RunAsync(AddGroupMembersAsync)));
            }
            menu.Items.Add(DarkMenus.Item("群成员", (_, _) => RunAsync(ShowGroupMembersAsync)));
            menu.Items.Add(DarkMenus.Item("退出群聊", async (_, _) => await RunAsync(LeaveGroupAsync)));
        }
        else
        {
            menu.Items.Add(DarkMenus.Item("资料", (_, _) => ShowPerson()));
            menu.Items.Add(DarkMenus.Item("拉黑", async (_, _) => await RunAsync(() => BlockPeerAsync(_peerId))));
            menu.Items.Add(DarkMenus.Item("举报", (_, _) => ShowReport(SafetyCopy.KindFriend, _peerId)));
            menu.Items.Add(DarkMenus.Item("解除好友", async (_, _) => await RunAsync(UnfriendAsync)));
        }
        // Anchors the popup to the More button before opening it.
        menu.PlacementTarget = MoreButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Runs once from the Loaded handler. It reloads first so that _people and _groups are filled
    /// before the requested peer opens. Any exception is logged and shown as a retry message, and
    /// the window stays open.
    /// </summary>
    private async Task LoadSafeAsync()
    {
        try
        {
            await ReloadAsync();
            await MaybeAutoSendAsync();
        }
        catch (Exception exception)
        {
            Infrastructure.AppLog.Error("好友分享没有打开 " + exception.Message);
            if (!_closed) SetStatus("没有读到好友。请再试一次。", true);
        }
    }

    /// <summary>
    /// Opens the chat named by the constructor's openFriendId, using PeerName for the title. It
    /// does nothing when that id is empty or the window has closed.
    /// </summary>
    private async Task MaybeAutoSendAsync()
    {
        if (_closed || _openFriendId.Length == 0) return;
        var name = PeerName(_openFriendId);
        if (!_closed) ShowPeer(_openFriendId, name);
    }

    /// <summary>
    /// Shared wrapper for user actions. Because the catch sits inside, callers that start it
    /// without awaiting still have failures logged and shown as a generic retry status, unless the
    /// window is already closed.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            Infrastructure.AppLog.Error("好友分享没有完成 " + exception.Message);
            if (!_closed) SetStatus("没有完成。请再试一次。", true);
        }
    }

    /// <summary>
    /// Full refresh of lists, threads and the open chat. While a reload is running, _busy makes any
    /// further call return at once, so its keep text is dropped rather than queued. keep is the
    /// success message to show, and it takes precedence over the grant-loading errors.
    /// </summary>
    private async Task ReloadAsync(string? keep = null)
    {
        if (_busy || _closed) return;
        _busy = true;
        try
        {
            // The block list is refreshed before the friend fetch, so the filter below uses
            // current blocks; the four calls run one after another.
            await SafetyClient.RefreshBlocksAsync(_token, _apiBaseUrl);
            var friends = await FriendShareClient.FriendsAsync(_token, _apiBaseUrl);
            var received = await FriendShareClient.ReceivedAsync(_token, _apiBaseUrl);
            var sent = await FriendShareClient.SentAsync(_token, _apiBaseUrl);
            // The window may have closed during the fetches, so it stops before touching any
            // control.
            if (_closed) return;
            // Only a failed friend fetch aborts the reload; failed grant fetches just leave empty
            // grant lists.
            if (!friends.Ok)
            {
                SetStatus(string.IsNullOrEmpty(friends.Message) ? "没有读到好友。" : friends.Message, true);
                return;
            }
            // Drops null rows and users on the block list, so a blocked friend disappears from
            // threads and lookups.
            _people = friends.Friends.Where(row => row is not null && !BlockListStore.Contains(row.UserId)).ToList();
            _groups = friends.Groups ?? [];
            // Stores this full pull in the static mute cache that notifications read.
            RememberMutes(_people, _groups);
            _receivedGrants = received.Ok ? received.Grants : [];
            _sentGrants = sent.Ok ? sent.Grants : [];
            FillInvites(friends.Incoming);
            FillWaiting(friends.Outgoing);
            await CatchUpPendingAsync();
            if (_closed) return;
            FillThreads();
            // If a chat is open, its messages are reloaded and redrawn; the title is reset from
            // _peerName, which this method does not change.
            if (_peerId.Length > 0)
            {
                await LoadMessagesAsync(_peerId);
                if (_closed) return;
                FillBubbles();
                Title = _peerName;
                TitleText.Text = _peerName;
            }
            // Sends an ordinal grant-id-to-state map to the owner's callback; a repeated id keeps
            // the last state. This is skipped when the received fetch failed, so an empty map is
            // never pushed.
            if (received.Ok)
            {
                var states = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var grant in received.Grants) states[grant.Id] = grant.State;
                var apply = _applyStates;
                apply(states);
            }
            // The empty hint shows only when there are no friends, no groups, and no incoming or
            // outgoing invites.
            var none = _people.Count == 0 && _groups.Count == 0;
            if (InvitePanel is not null) InvitePanel.Visibility = Visibility.Collapsed;
            if (InviteHint is not null) InviteHint.Visibility = Visibility.Collapsed;
            if (CreateGroupButton is not null) CreateGroupButton.Visibility = Visibility.Collapsed;
            ListEmpty.Visibility = none && _incomingAll.Count == 0 && _waitingAll.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Status priority: the keep text first, then the received error, then the sent error.
            // If none applies, the status is left as it was.
            if (!string.IsNullOrEmpty(keep)) { SetStatus(keep); return; }
            if (!received.Ok)
            {
                SetStatus(string.IsNullOrEmpty(received.Message) ? "没有读到分享。" : received.Message, true);
                return;
            }
            if (!sent.Ok)
            {
                SetStatus(string.IsNullOrEmpty(sent.Message) ? "没有读到分享。" : sent.Message, true);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The account is trimmed and an empty one is refused before any network call. On success the
    /// box is cleared and the lists reload with a confirmation.
    /// </summary>
    private async Task InviteAsync()
    {
        var account = InviteBox.Text.Trim();
        if (account.Length == 0) { SetStatus("请填写好友的邮箱", true); return; }
        var result = await FriendShareClient.InviteAsync(_token, _apiBaseUrl, account);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        InviteBox.Clear();
        await ReloadAsync("已发出邀请");
    }

    /// <summary>
    /// For a group, its details load before the messages, and only then does ShowPeer switch pages,
    /// so the chat renders from loaded data.
    /// </summary>
    private async Task OpenThreadAsync(ThreadRow row)
    {
        if (_closed) return;
        if (IsGroup(row.Id))
        {
            await LoadGroupAsync(row.Id);
            if (_closed) return;
        }
        await LoadMessagesAsync(row.Id);
        if (_closed) return;
        ShowPeer(row.Id, row.Title);
    }

    /// <summary>
    /// The row comes from the button's DataContext; waiting rows carry no Id and are ignored.
    /// Marking the event handled keeps the click from bubbling to enclosing elements.
    /// </summary>
    private async void AcceptInvite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button element
            || element.DataContext is not RequestRow row
            || string.IsNullOrEmpty(row.Id))
        {
            return;
        }
        e.Handled = true;
        await RunAsync(() => AcceptAsync(row.Id));
    }

    /// <summary>
    /// Same guard as accept; only rows with an invite id can be declined.
    /// </summary>
    private async void DeclineInvite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button element
            || element.DataContext is not RequestRow row
            || string.IsNullOrEmpty(row.Id))
        {
            return;
        }
        e.Handled = true;
        await RunAsync(() => DeclineAsync(row.Id));
    }

    /// <summary>
    /// The server result decides the outcome; only on success does the list reload with the
    /// new-friend status.
    /// </summary>
    private async Task AcceptAsync(string inviteId)
    {
        var result = await FriendShareClient.AcceptAsync(_token, _apiBaseUrl, inviteId);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        await ReloadAsync("已成为好友");
    }

    /// <summary>
    /// Mirrors AcceptAsync with the decline call and its own success status.
    /// </summary>
    private async Task DeclineAsync(string inviteId)
    {
        var result = await FriendShareClient.DeclineAsync(_token, _apiBaseUrl, inviteId);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        await ReloadAsync("已拒绝");
    }

    /// <summary>
    /// Returns true only when every pending item was sent. Groups are refused first. A send already
    /// in progress or an empty friend id returns false silently, and the count must be between 1
    /// and 50.
    /// </summary>
    private async Task<bool> SendCoreAsync(string friendId)
    {
        if (IsGroup(friendId))
        {
            SetStatus("群里不能发片子。", true);
            return false;
        }
        if (_posting || friendId.Length == 0) return false;
        _sentKeep = null;
        if (_pending.Count == 0)
        {
            SetStatus("先选择要发送的文件。", true);
            return false;
        }
        if (_pending.Count > 50)
        {
            SetStatus(FriendShare.TooManyItems, true);
            return false;
        }
        var links = new List<ShareItemInput>();
        var files = new List<MediaItem>();
        // Each item that passes FriendShare.CheckSource goes out as a link; otherwise an existing
        // local file is sent through _sendLocal. The first item that fits neither stops the whole
        // send with its reason. Example: two passing links and one existing file give links=2 and
        // files=1.
        foreach (var item in _pending)
        {
            var check = FriendShare.CheckSource(item.Source, item.FromGrant);
            if (check.Ok)
            {
                links.Add(new ShareItemInput
                {
                    Id = item.Id,
                    Source = item.Source,
                    DisplayName = item.DisplayName,
                    DurationSeconds = item.DurationSeconds,
                    FromGrant = item.FromGrant,
                });
                continue;
            }
            if (IsHeldFile(item)) { files.Add(item); continue; }
            SetStatus(check.Reason, true);
            return false;
        }
        // Local files can only be sent through the owner-supplied callback; without it nothing is
        // sent.
        if (files.Count > 0 && _sendLocal is null)
        {
            SetStatus(FriendShare.LocalFile, true);
            return false;
        }
        _posting = true;
        try
        {
            if (files.Count > 0)
            {
                var sendLocal = _sendLocal!;
                // The callback returns failure text, where an empty result means success; files go
                // out before links.
                var failure = await sendLocal(friendId, files);
                if (_closed) return false;
                if (!string.IsNullOrEmpty(failure))
                {
                    SetStatus(SidebarCopy.FriendFailure(failure), true);
                    return false;
                }
            }
            if (links.Count > 0)
            {
                var result = await FriendShareClient.CreateAsync(
                    _token, _apiBaseUrl, new List<string> { friendId }, links);
                if (_closed) return false;
                if (!result.Ok)
                {
                    SetStatus(SidebarCopy.FriendFailure(result.Message), true);
                    return false;
                }
            }
        }
        finally
        {
            // _posting is cleared in finally, so an exception cannot leave sending locked.
            _posting = false;
        }
        // The "sent" keep text is set only when the send was files alone; _pending is cleared only
        // after everything succeeded.
        if (files.Count > 0 && links.Count == 0) _sentKeep = "已发送";
        _pending.Clear();
        PaintAttach();
        return true;
    }

    /// <summary>
    /// True only for a LocalFile item with a non-blank path that exists on disk; IO and permission
    /// errors count as false.
    /// </summary>
    private static bool IsHeldFile(MediaItem? item)
    {
        if (item is null || item.Kind != PlaybackSourceKind.LocalFile
            || string.IsNullOrWhiteSpace(item.Source)) return false;
        try { return File.Exists(item.Source); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns to the thread list. It clears the peer, the group and the paging flags, so the next
    /// chat starts from its latest messages.
    /// </summary>
    private void ShowList()
    {
        StopTypingWatch(true);
        _peerId = "";
        _peerName = "";
        _openGroup = null;
        ChatPage.Visibility = Visibility.Collapsed;
        ListPage.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        MoreButton.Visibility = Visibility.Collapsed;
        if (AddButton is not null) AddButton.Visibility = Visibility.Visible;
        if (SearchChatButton is not null) SearchChatButton.Visibility = Visibility.Collapsed;
        if (PeerSub is not null) PeerSub.Visibility = Visibility.Collapsed;
        if (StickerList is not null) StickerList.Visibility = Visibility.Collapsed;
        HideChatSearch();
        PlaceStatus();
        _hasMore = false;
        _loadedEarlier = false;
        Title = "消息";
        TitleText.Text = "消息";
    }

    /// <summary>
    /// Switching to a different peer stops the old typing watch and resets paging and chat search;
    /// reopening the same peer keeps them. The chat is marked read for the current owner.
    /// </summary>
    private void ShowPeer(string userId, string name)
    {
        var next = userId ?? "";
        if (_peerId != next)
        {
            StopTypingWatch(_peerId.Length > 0);
            _hasMore = false;
            _loadedEarlier = false;
            HideChatSearch();
        }
        _peerId = next;
        if (!string.IsNullOrEmpty(_peerId)) StartTypingWatch();
        if (!string.IsNullOrEmpty(_peerId))
        {
            FriendInboxStore.MarkRead(ChatOwner(), _peerId);
        }
        // A group uses its own name, then the trimmed passed name, then a default; for example a
        // blank group name with " Team " gives "Team". A person uses PersonTitle when found in
        // _people.
        _openGroup = GroupOf(_peerId);
        if (_openGroup is not null)
        {
            _peerName = string.IsNullOrWhiteSpace(_openGroup.Name)
                ? string.IsNullOrWhiteSpace(name) ? "群聊" : name.Trim()
                : _openGroup.Name;
        }
        else
        {
            var person = _people.FirstOrDefault(row => row.UserId == _peerId);
            _peerName = person is not null ? PersonTitle(person)
                : string.IsNullOrWhiteSpace(name) ? "好友" : name.Trim();
        }
        FillBubbles();
        ListPage.Visibility = Visibility.Collapsed;
        ChatPage.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
        // The More and search buttons appear only when a peer id exists, so a null or empty id
        // shows a bare chat page.
        MoreButton.Visibility = _peerId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (AddButton is not null) AddButton.Visibility = Visibility.Collapsed;
        if (SearchChatButton is not null)
        {
            SearchChatButton.Visibility = MoreButton.Visibility;
        }
        Title = _peerName;
        TitleText.Text = _peerName;
        PaintPeerSub();
        PaintAttach();
        PlaceStatus();
        // Scrolls at Background priority so the new bubbles are laid out before moving to the end.
        Dispatcher.BeginInvoke(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Only bubbles with a grant play. A non-empty DisabledCopy means the grant's state blocks
    /// play, and that text is shown. The first item with a source is the one that plays.
    /// </summary>
    private void PlayBubble(BubbleRow? row)
    {
        if (row?.Grant is null) return;
        var state = FriendShare.DisabledCopy(row.Grant.State);
        if (state.Length > 0) { SetStatus(state, true); return; }
        var item = row.Grant.Items.FirstOrDefault(item => item is not null && item.Source.Length > 0);
        if (item is null) { SetStatus("这条分享不能播", true); return; }
        // Own shares go through _playOwn; an empty failure string means success and closes the
        // window.
        if (row.Mine)
        {
            var failure = _playOwn(ToOwn(item));
            if (failure.Length > 0) { SetStatus(failure, true); return; }
            Close();
            return;
        }
        // For received shares, every playable item, the first included, is passed to _add before
        // _play starts the first one.
        foreach (var other in row.Grant.Items)
        {
            if (other is null || other.Source.Length == 0) continue;
            _add(ToMedia(row.Grant, other));
        }
        var failureAfterPlay = _play(ToMedia(row.Grant, item));
        if (failureAfterPlay.Length > 0) { SetStatus(failureAfterPlay, true); return; }
        Close();
    }

    /// <summary>
    /// Nothing happens unless the confirm dialog is accepted. The revoke sends the grant id along
    /// with the open peer id.
    /// </summary>
    private async Task RevokeAsync(BubbleRow? row)
    {
        if (row?.Grant is null || !DarkNoticeWindow.Confirm(
            this, "撤回", "撤回后，这条消息对方不能再播。", "撤回", "取消")) return;
        var result = await FriendShareClient.RevokeAsync(_token, _apiBaseUrl, row.Grant.Id, _peerId);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        await ReloadAsync("已撤回");
    }

    /// <summary>
    /// Unlike revoke, hiding asks for no confirmation and only names the grant.
    /// </summary>
    private async Task HideAsync(BubbleRow? row)
    {
        if (row?.Grant is null) return;
        var result = await FriendShareClient.HideAsync(_token, _apiBaseUrl, row.Grant.Id);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        await ReloadAsync("已从对话移出");
    }

    /// <summary>
    /// Modal profile window; its callback starts a reload without awaiting it, and that reload is
    /// skipped if one is already running.
    /// </summary>
    private void ShowPerson()
    {
        var window = new PersonWindow(_token, _apiBaseUrl, _peerId, _peerName,
            () => _ = ReloadAsync()) { Owner = this };
        window.ShowDialog();
    }

    private void ShowReport(string kind, string targetId)
    {
        var window = new ReportWindow(_token, _apiBaseUrl, kind, targetId) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// A Missing result is handled like success but shown with the local-only text. The list page
    /// opens before the reload, so the blocked chat is not left open.
    /// </summary>
    private async Task BlockPeerAsync(string userId)
    {
        var result = await SafetyClient.BlockAsync(_token, _apiBaseUrl, userId);
        if (_closed) return;
        if (result.Ok || result.Missing)
        {
            ShowList();
            await ReloadAsync(result.Missing ? SafetyCopy.LocalOnly : SafetyCopy.Blocked);
            return;
        }
        SetStatus(string.IsNullOrWhiteSpace(result.Message) ? "没有完成" : result.Message, true);
    }

    /// <summary>
    /// Group mute wins; otherwise the peer counts as muted if any non-null person row with that id
    /// is muted.
    /// </summary>
    private bool PeerMuted()
    {
        var group = GroupOf(_peerId);
        if (group is not null) return group.Muted;
        return _people.Any(row => row is not null && row.UserId == _peerId && row.Muted);
    }

    /// <summary>
    /// On success both lists are updated in place, since the id may match a person or a group. The
    /// mute cache and threads are then refreshed without a server reload.
    /// </summary>
    private async Task SetMuteAsync(string userId, bool muted)
    {
        var id = (userId ?? "").Trim();
        if (id.Length == 0) return;
        var result = await FriendShareClient.SetMuteAsync(
            _token, _apiBaseUrl, id, muted, IsGroup(id));
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(
                string.IsNullOrEmpty(result.Message) ? "没有完成。请再试一次。" : result.Message,
                true);
            return;
        }
        for (var i = 0; i < _people.Count; i++)
        {
            var row = _people[i];
            if (row is not null && row.UserId == id) row.Muted = muted;
        }
        for (var i = 0; i < _groups.Count; i++)
        {
            var group = _groups[i];
            if (group is not null && group.GroupId == id) group.Muted = muted;
        }
        RememberMutes(_people, _groups);
        FillThreads();
        SetStatus(muted ? "已开启免打扰。" : "已关闭免打扰。");
    }

    /// <summary>
    /// Requires confirmation; on success it leaves the chat before reloading.
    /// </summary>
    private async Task UnfriendAsync()
    {
        if (_peerId.Length == 0) return;
        if (!DarkNoticeWindow.Confirm(this, "解除好友", "解除好友后，双方之间的分享都会失效。", "解除", "取消"))
            return;
        var result = await FriendShareClient.UnfriendAsync(_token, _apiBaseUrl, _peerId);
        if (_closed) return;
        if (!result.Ok)
        {
            SetStatus(string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, true);
            return;
        }
        ShowList();
        await ReloadAsync("已解除好友");
    }

    /// <summary>
    /// Invites without an id are skipped because accept and decline need it; a blank account falls
    /// back to a default title.
    /// </summary>
    private void FillInvites(IEnumerable<FriendInviteView>? incoming)
    {
        _incomingAll.Clear();
        if (incoming is not null)
        {
            foreach (var invite in incoming)
            {
                if (invite is null || string.IsNullOrEmpty(invite.InviteId)) continue;
                _incomingAll.Add(new RequestRow
                {
                    Id = invite.InviteId,
                    Title = string.IsNullOrWhiteSpace(invite.Account) ? "好友" : invite.Account,
                    Preview = "想加你为好友",
                    Face = FaceOf(null),
                    ButtonsVisibility = Visibility.Visible,
                });
            }
        }
        PaintRequests();
    }

    /// <summary>
    /// Outgoing rows get no Id and hidden buttons; the click handlers rely on that empty Id to
    /// ignore them.
    /// </summary>
    private void FillWaiting(IEnumerable<FriendInviteView>? outgoing)
    {
        _waitingAll.Clear();
        if (outgoing is not null)
        {
            foreach (var invite in outgoing)
            {
                if (invite is null) continue;
                var who = string.IsNullOrWhiteSpace(invite.Account) ? "对方" : invite.Account;
                _waitingAll.Add(new RequestRow
                {
                    Title = who,
                    Preview = "等待接受",
                    Face = FaceOf(null),
                    ButtonsVisibility = Visibility.Collapsed,
                });
            }
        }
        PaintRequests();
    }

    /// <summary>
    /// Applies the current search text to both request lists; a missing search box counts as an
    /// empty query.
    /// </summary>
    private void PaintRequests()
    {
        var query = SearchBox?.Text ?? "";
        _invites.Clear();
        foreach (var row in FriendHome.Filter(_incomingAll, query, item => item.Title)) _invites.Add(row);
        _waiting.Clear();
        foreach (var row in FriendHome.Filter(_waitingAll, query, item => item.Title)) _waiting.Add(row);
    }

    /// <summary>
    /// People and groups are merged into one list, newest Latest first, with ties sorted by title
    /// ignoring case. The list is then filtered on Search; a person's Search is title plus account,
    /// so an account also matches.
    /// </summary>
    private void FillThreads()
    {
        _threads.Clear();
        var query = SearchBox?.Text ?? "";
        var all = new List<ThreadRow>();
        foreach (var row in _people)
        {
            if (row is null || string.IsNullOrEmpty(row.UserId)) continue;
            all.Add(MakeThread(
                row.UserId,
                PersonTitle(row) + " " + row.Account,
                PersonTitle(row),
                FriendPresence.Mark(row.Online),
                row.Muted,
                FaceOf(row.AvatarId),
                false));
        }
        foreach (var row in _groups)
        {
            if (row is null || string.IsNullOrEmpty(row.GroupId)) continue;
            var name = string.IsNullOrWhiteSpace(row.Name) ? "群聊" : row.Name;
            all.Add(MakeThread(
                row.GroupId,
                name,
                name,
                "群",
                row.Muted,
                FaceOf(""),
                true));
        }
        foreach (var row in FriendHome.Filter(
                     all.OrderByDescending(row => Latest(row.Id))
                        .ThenBy(row => row.Title, StringComparer.OrdinalIgnoreCase),
                     query,
                     row => row.Search))
        {
            _threads.Add(row);
        }
        PaintRequests();
    }

    /// <summary>
    /// Unread counts above 99 show "99+", so 120 gives "99+" and 7 gives "7", and 0 hides the
    /// badge. Presence text shows only for groups; a person gets a dot only when presence equals
    /// one of the two marks, coloured by the online one.
    /// </summary>
    private ThreadRow MakeThread(
        string id,
        string search,
        string title,
        string presence,
        bool muted,
        ImageSource face,
        bool group)
    {
        var latest = Latest(id);
        var unread = UnreadOf(id);
        return new ThreadRow
        {
            Id = id,
            Title = title,
            Preview = Preview(id),
            Time = FriendHome.ListTime(latest, DateTimeOffset.Now),
            UnreadText = unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UnreadVisibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed,
            Presence = group ? presence : "",
            PresenceVisibility = group && !string.IsNullOrEmpty(presence)
                ? Visibility.Visible : Visibility.Collapsed,
            DotVisibility = !group && (presence == "在线" || presence == "离线")
                ? Visibility.Visible : Visibility.Collapsed,
            PresenceBrush = presence == "在线" ? OnlineDotBrush : OfflineDotBrush,
            MuteMark = muted ? "免打扰" : "",
            MuteVisibility = muted ? Visibility.Visible : Visibility.Collapsed,
            Face = face,
            Invite = false,
            Muted = muted,
            IsGroup = group,
            Search = search,
        };
    }
}
