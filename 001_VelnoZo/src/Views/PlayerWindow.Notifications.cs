/*
 * Drives two things in the player window: the on-stage buffering cue for magnet streams, and the
 * signed-in notification center with its tray icon. NoteMagnetBuffer works out on each call
 * whether playback is waiting for data. It passes that to the torrent playback, nudges a stalled
 * player back into playing, and feeds a timer-painted popup cue. While a session loads, a timer
 * runs refreshes that alternate full feed loads with chat catch-ups. A busy flag plus generation
 * and epoch counters drop stale results and rerun them. Composed notices feed the list, the unread
 * badge, the tray count and a chat balloon, and seen keys are kept per chat owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
    /// <summary>
    /// Yields the info hash only when there is a current item, it is a magnet, and its source
    /// parses; in every other case the result is an empty string.
    /// </summary>
    private string CurrentMagnetHash()
    {
        var item = CurrentItem();
        return item is { Kind: PlaybackSourceKind.Magnet }
            && MediaSourceParser.TryInfoHash(item.Source, out var hash)
            ? hash
            : "";
    }

    /// <summary>
    /// Raw source of the current item whatever its kind, or empty when nothing is current; it is
    /// the key handed to NoteBuffering.
    /// </summary>
    private string CurrentMagnetSource() => CurrentItem()?.Source ?? "";

    /// <summary>
    /// Two exclusive paths set the wait flag: the preroll path, which holds playback until enough
    /// is buffered, and otherwise stall detection, which runs only while the user has not paused.
    /// </summary>
    private void NoteMagnetBuffer(double duration, double position)
    {
        var streamingWait = false;
        var activeCache = false;
        // Percent starts from the overall download fraction, or 0 without torrent playback, and is
        // raised by the focused task's fraction while that task is buffering.
        var percent = _torrentPlayback?.DownloadFraction ?? 0;
        if (_torrentPlayback is { } movie
            && FindTask(movie.Tasks, _magnetFocusHash) is { } active
            && active.Activity.Buffering)
        {
            // A buffering focused task forces the displayed wait later on, even when the player
            // itself is not waiting.
            activeCache = true;
            if (active.Activity.Fraction > percent) percent = active.Activity.Fraction;
        }

        // 预热期：多少缓冲都不点火，只显示「正在缓冲」。
        if (_magnetPreroll && _playerService is { } warm)
        {
            // During preroll the wait is always on. Once ShouldStart accepts the buffered seconds
            // and the time since preroll began, preroll ends, playback resumes with errors
            // ignored, the play glyph shows, and this call reports no wait.
            streamingWait = true;
            var bufferedSeconds = warm.DemuxerBufferedSeconds();
            percent = Math.Max(percent, MagnetPreroll.Fraction(bufferedSeconds));
            if (MagnetPreroll.ShouldStart(bufferedSeconds, DateTime.UtcNow - _magnetPrerollUtc))
            {
                _magnetPreroll = false;
                try { warm.Resume(); } catch { }
                SetPlayGlyph(true);
                streamingWait = false;
            }
        }
        else if (!_userPaused && _streamBuffer && _playerService is { } stream)
        {
            // 暂停时不该冒出「正在缓冲」；这一条护着往后跳等下载的情况。
            try { streamingWait = stream.IsPausedForCache(); } catch { }
            // Stall check: while playing and not paused for cache, a position within 0.05 s of the
            // previous call counts as a stuck tick. Positions 10.00, 10.01, 10.02, 10.03, 10.04
            // give ticks 0, 1, 2, 3, 4, so the fifth call reports a wait. The check compares
            // against the previous call, so slow creep also counts.
            var playing = false;
            try { playing = stream.IsPlaying(); } catch { }
            if (!streamingWait && playing)
            {
                if (!double.IsNaN(_bufferWatchPosition)
                    && Math.Abs(position - _bufferWatchPosition) < 0.05) _bufferStuckTicks++;
                else _bufferStuckTicks = 0;
                _bufferWatchPosition = position;
                if (_bufferStuckTicks >= 4) streamingWait = true;
            }
            else _bufferStuckTicks = 0;
        }
        // NoteBuffering gets the player-side wait before the focused-task override below, so the
        // torrent side hears only about player waits.
        _torrentPlayback?.NoteBuffering(CurrentMagnetSource(), streamingWait);
        if (activeCache) streamingWait = true;
        // The stuck counter survives only while a wait is reported; any non-waiting result starts
        // the count over.
        if (!streamingWait) _bufferStuckTicks = 0;
        // 缓完了续一次过（管线要一拍把排好的帧推出来）。
        if (_cacheStalled && !streamingWait && !_magnetPreroll
            && _streamBuffer && _playerService is { } player
            && PauseGlyph != null && PauseGlyph.Visibility == Visibility.Visible && !_userPaused)
            try { if (!player.IsPlaying()) player.Resume(); } catch { }
        // _cacheStalled keeps this call's result, so the resume above can fire only on the first
        // call after a wait ends, while the pause glyph shows and the user has not paused.
        _cacheStalled = streamingWait;
        var peers = 0;
        if (_torrentPlayback is { } pl && FindTask(pl.Tasks, _magnetFocusHash) is { } row) peers = row.Activity.Peers;
        // With no peers and a percent that rounds to 0, the cue shows the finding text instead of
        // a percentage line.
        var starting = peers <= 0 && MagnetProgressCopy.PercentValue(percent) <= 0;
        var bufferLine = streamingWait
            ? (starting ? MagnetProgressCopy.Finding : MagnetProgressCopy.BufferLine(percent))
            : "";
        var cueOnStage = MagnetStageCue.ShowOnStage(
            _magnetExpanded && _magnetCoverOpen, _magnetCoverOpen, bufferLine);
        if (streamingWait && cueOnStage)
        {
            // 一样的字就不重插，动作不会一缓冲通知就重来。
            if (!_bufferCueWanted || !string.Equals(_bufferCueText, bufferLine, StringComparison.Ordinal))
            {
                // Only the first call that wants the cue resets _bufferCueUtc, so a changed
                // percentage swaps the text without restarting the fade cycle.
                if (!_bufferCueWanted) _bufferCueUtc = DateTime.UtcNow;
                _bufferCueWanted = true;
                _bufferCueText = bufferLine;
            }
            SetBufferCue(bufferLine);
            EnsureBufferCueTimer();
        }
        else
        {
            // The popup is not closed here. The next paint sets opacity 0, and the one after
            // closes the popup and stops the timer.
            _bufferCueWanted = false;
            _bufferCueText = "";
            SetBufferCue(false);
        }
    }

    /// <summary>
    /// Lazily creates a single 32 ms timer and attaches its handler only at creation, so repeated
    /// calls never stack handlers; a stopped timer is simply restarted.
    /// </summary>
    private void EnsureBufferCueTimer()
    {
        if (_bufferCueTimer == null)
        {
            _bufferCueTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(32) };
            _bufferCueTimer.Tick += (_, _) => PaintBufferCue();
        }
        if (!_bufferCueTimer.IsEnabled) _bufferCueTimer.Start();
    }

    private void PaintBufferCue()
    {
        // Without the popup, card or text element, painting does nothing.
        if (BufferCuePopup == null || BufferCueCard == null || BufferCueText == null) return;
        // An inactive window hides the popup but keeps the timer running, so the cue returns once
        // the window is active again.
        if (!IsActive) { BufferCuePopup.IsOpen = false; return; }
        if (!_bufferCueWanted && BufferCueCard.Opacity <= 0.01)
        {
            BufferCuePopup.IsOpen = false;
            _bufferCueTimer?.Stop();
            return;
        }
        // Milliseconds since the cycle began. While the cue is wanted, reaching CycleMs plus 1600
        // restarts the cycle at zero, and OpacityAt maps the step to a fade value.
        var step = (DateTime.UtcNow - _bufferCueUtc).TotalMilliseconds;
        if (_bufferCueWanted && step >= MagnetBufferCue.CycleMs + 1600)
        {
            _bufferCueUtc = DateTime.UtcNow;
            step = 0;
        }
        var opacity = _bufferCueWanted ? MagnetBufferCue.OpacityAt(step) : 0;
        // An empty cue text falls back to the default buffering label.
        BufferCueText.Text = string.IsNullOrEmpty(_bufferCueText) ? "缓冲中" : _bufferCueText;
        BufferCueCard.Opacity = opacity;
        BufferCueCard.IsHitTestVisible = false;
        if (PlaybackStage != null)
        {
            // The card is measured against the stage and floored at 96 by 36, then centred
            // relative to the stage. For an 800 by 450 stage and a 120 by 40 card the offsets are
            // 340 and 205. The offsets clamp at 0 when the card is larger than the stage.
            BufferCueCard.Measure(new Size(PlaybackStage.ActualWidth, PlaybackStage.ActualHeight));
            var w = Math.Max(96, BufferCueCard.DesiredSize.Width);
            var h = Math.Max(36, BufferCueCard.DesiredSize.Height);
            BufferCuePopup.Width = w;
            BufferCuePopup.Height = h;
            BufferCuePopup.PlacementTarget = PlaybackStage;
            BufferCuePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            BufferCuePopup.HorizontalOffset = Math.Max(0, (PlaybackStage.ActualWidth - w) / 2);
            BufferCuePopup.VerticalOffset = Math.Max(0, (PlaybackStage.ActualHeight - h) / 2);
        }
        // The popup opens only when there is something visible to show; closing is left to the
        // branches above.
        if (!BufferCuePopup.IsOpen && opacity > 0) BufferCuePopup.IsOpen = true;
    }

    // 右上小铃铛后的通知中心。
    private void SyncNotifyLoop()
    {
        // Without a session the loop stops and all cached notification state is cleared.
        if (Data.AccountSession.TryLoad() == null)
        {
            StopNotifyLoop();
            return;
        }
        // An existing timer means the loop is already running, so repeat calls change nothing.
        if (_notifyTimer != null) return;
        // Ticks come at the chat poll interval; each refresh decides for itself between a full
        // load and a chat catch-up.
        _notifyTimer = new DispatcherTimer { Interval = NotificationCenter.ChatPollInterval };
        _notifyTimer.Tick += (_, _) => _ = RefreshNotificationsAsync();
        _notifyTimer.Start();
        // A forced full load is queued at background priority so the first results do not wait for
        // a tick.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _ = RefreshNotificationsAsync(forceFull: true)));
    }

    private void StopNotifyLoop()
    {
        // Bumping the generation makes any in-flight refresh discard its results. Its finally
        // block reruns only if a session still loads, so sign-out does not trigger a reload.
        _notifyGeneration++;
        if (_notifyTimer != null)
        {
            _notifyTimer.Stop();
            _notifyTimer = null;
        }
        // Every list is replaced with a fresh empty one, and the seen marks are reloaded on the
        // next EnsureSeen.
        _announcements = new List<AnnouncementNote>();
        _incoming = new List<FriendInviteView>();
        _notifyFriends = new List<FriendPerson>();
        _notifyGroups = new List<FriendGroupView>();
        _received = new List<ShareGrantView>();
        _chatNotices = new List<FriendMessageView>();
        _notices = new List<NotificationItem>();
        _seenLoaded = false;
        _seenOwner = "";
        _seenOrder = new List<string>();
        // The minimum timestamp makes the next refresh a full load.
        _lastFullNotify = DateTimeOffset.MinValue;
        _balloonPeerId = "";
        _feedReady = false;
        _feedFailed = false;
        _notifyOpen = false;
        if (NotifyPopup != null) NotifyPopup.IsOpen = false;
        RenderNotifications();
        ApplyUnread();
    }

    /// <summary>
    /// Callers don't queue: a call made while another runs returns at once, and only a counter
    /// change triggers the rerun in finally.
    /// </summary>
    private async Task RefreshNotificationsAsync(bool forceFull = false)
    {
        if (_notifyBusy) return;
        var session = Data.AccountSession.TryLoad();
        if (session == null) { StopNotifyLoop(); return; }
        _notifyBusy = true;
        // Counters are captured up front. After each await, a changed generation or epoch, or a
        // pending exit, throws the results away.
        var generation = _notifyGeneration;
        var epoch = _feedEpoch;
        try
        {
            // A full load runs when forced or once PollInterval has passed since the last one;
            // otherwise only chat messages are caught up.
            if (forceFull || DateTimeOffset.UtcNow - _lastFullNotify >= NotificationCenter.PollInterval)
            {
                var result = await NotificationFeed.LoadAsync(session.Token, _settings?.ApiBaseUrl).ConfigureAwait(true);
                if (generation != _notifyGeneration || epoch != _feedEpoch || _exitRequested) return;
                // Each section is replaced only when its part loaded, so a partial failure keeps
                // earlier data, and null lists become empty.
                if (result.AnnouncementsOk) _announcements = result.Announcements ?? new List<AnnouncementNote>();
                if (result.FriendsOk)
                {
                    _incoming = result.Incoming ?? new List<FriendInviteView>();
                    _notifyFriends = result.Friends ?? new List<FriendPerson>();
                    _notifyGroups = result.Groups ?? new List<FriendGroupView>();
                    FriendShareWindow.RememberMutes(_notifyFriends, _notifyGroups);
                }
                if (result.SharesOk) _received = result.Received ?? new List<ShareGrantView>();
                if (result.MessagesOk) await KeepChatNoticesAsync(session.Token, result.Messages).ConfigureAwait(true);
                // _feedReady stays true once any part has ever loaded, and _feedFailed is true
                // only while nothing has.
                if (result.AnnouncementsOk || result.FriendsOk || result.SharesOk || result.MessagesOk) _feedReady = true;
                _feedFailed = !_feedReady;
                // The timestamp moves even when every part failed, so the next full attempt waits
                // another PollInterval.
                _lastFullNotify = DateTimeOffset.UtcNow;
            }
            else
            {
                var messages = await FriendInboxSync.CatchUpAsync(session.Token, _settings?.ApiBaseUrl).ConfigureAwait(true);
                if (generation != _notifyGeneration || epoch != _feedEpoch || _exitRequested) return;
                RememberChatNotices(messages);
                if (messages.Count > 0) _feedReady = true;
            }
            // Checked again because KeepChatNoticesAsync awaits inside the full-load branch.
            if (generation != _notifyGeneration || epoch != _feedEpoch || _exitRequested) return;
            ApplyChatNotices();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the timer keeps running and later ticks try again.
            AppLog.Info("通知没有更新 " + ex.Message);
        }
        finally
        {
            // If a sign-out or an invite action changed a counter mid-flight and a session is
            // still present, the refresh reruns with the same forceFull flag so the newer state
            // wins.
            _notifyBusy = false;
            if ((generation != _notifyGeneration || epoch != _feedEpoch) && !_exitRequested && Data.AccountSession.TryLoad() != null)
                _ = RefreshNotificationsAsync(forceFull);
        }
    }

    private async Task KeepChatNoticesAsync(string token, IEnumerable<FriendMessageView> pending)
    {
        // Messages returned by SaveThenAckAsync are the ones added as chat notices.
        var incoming = await FriendInboxSync.SaveThenAckAsync(token, _settings?.ApiBaseUrl, pending).ConfigureAwait(true);
        RememberChatNotices(incoming);
    }

    private void RememberChatNotices(IEnumerable<FriendMessageView>? incoming)
    {
        if (incoming == null) return;
        // Deduplicated by Id with ordinal comparison. Nulls and blank Ids are skipped, and repeats
        // within one batch are dropped through known.Add. _chatNotices only grows here and is
        // emptied only by StopNotifyLoop.
        var known = new HashSet<string>(_chatNotices.Select(row => row.Id), StringComparer.Ordinal);
        foreach (var message in incoming)
        {
            if (message != null && !string.IsNullOrWhiteSpace(message.Id) && known.Add(message.Id)) _chatNotices.Add(message);
        }
    }

    private void ApplyChatNotices()
    {
        var openPeerId = FriendShareWindow.OpenPeerId;
        // Chat keys from before recomposing, used below to find chat items that are new in this
        // pass.
        var previous = new HashSet<string>(_notices.Where(item => item != null && item.Kind == NotificationKind.Chat).Select(item => item.Key), StringComparer.Ordinal);
        var names = NotificationCenter.FriendNames(_notifyFriends, _notifyGroups);
        var mutes = FriendShareWindow.MutesForNotice(_notifyFriends, _notifyGroups);
        // Composed with the open conversation's peer and the mute settings.
        var composed = NotificationCenter.Compose(_announcements, _incoming, _received, _chatNotices, names, openPeerId, mutes);
        _notices = composed.ToList();
        // A second compose from chat alone, without the open peer or mutes, finds keys for the
        // open conversation. Those are stored as seen because that chat is already on screen.
        var chatKeys = NotificationCenter.Compose(null, null, null, _chatNotices, names);
        var reuseKeys = NotificationCenter.KeysForPeer(chatKeys, openPeerId);
        if (reuseKeys.Count > 0)
        {
            EnsureSeen();
            _seenOrder = NotificationCenter.Remember(_seenOrder, reuseKeys).ToList();
            NotificationSeen.Save(FriendInboxSync.ChatOwner(), _seenOrder);
            FriendShareWindow.IngestIncoming();
        }
        RenderNotifications();
        // With the popup open, everything shown counts as read; otherwise only the badge is
        // recomputed.
        if (_notifyOpen) MarkNotificationsRead();
        else ApplyUnread();
        if (!_notifyOpen)
        {
            // A balloon is shown only for the first chat item that is neither in the earlier set
            // nor seen, at most one per pass and never while the popup is open.
            var newChatItems = _notices.Where(item => item.Kind == NotificationKind.Chat
                && !previous.Contains(item.Key) && !_seenOrder.Contains(item.Key)).ToList();
            if (newChatItems.Count > 0) ShowChatBalloon(newChatItems[0]);
        }
    }

    private void ShowChatBalloon(NotificationItem item)
    {
        // Without a tray icon no balloon is shown; the stored peer stays as it was.
        if (_notifyIcon == null || item == null) return;
        _balloonPeerId = item.FromUserId ?? "";
        try
        {
            // Removing before adding keeps exactly one click handler however many balloons are
            // shown.
            _notifyIcon.BalloonTipClicked -= TrayBalloon_Click;
            _notifyIcon.BalloonTipClicked += TrayBalloon_Click;
            _notifyIcon.ShowBalloonTip(4000, "看看播放器", item.Text, System.Windows.Forms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            AppLog.Info("托盘提醒没有弹出 " + ex.Message);
        }
    }

    private void TrayBalloon_Click(object? sender, EventArgs e)
    {
        // The peer is read before restoring the window, and an empty peer only restores it.
        var peerId = _balloonPeerId;
        RestoreFromTray();
        if (peerId.Length > 0) OpenFriendChat(peerId);
    }

    private void OpenFriendChat(string userId)
    {
        // The id is trimmed and empty ids are ignored. An open chat window for the peer is tried
        // first; otherwise the share view opens for that peer with an empty media list.
        var peerId = (userId ?? "").Trim();
        if (peerId.Length == 0) return;
        RestoreFromTray();
        if (NotifyPopup != null) NotifyPopup.IsOpen = false;
        if (FriendShareWindow.TryOpenPeer(peerId)) return;
        ShowFriendShare(new List<MediaItem>(), false, peerId, false, false);
    }

    private async void BtnNotify_Click(object sender, RoutedEventArgs e)
    {
        // When the popup closed while the pointer was over this button, the next click only clears
        // the flag, so that click does not reopen the popup.
        if (_notifyClickEcho)
        {
            _notifyClickEcho = false;
            return;
        }
        if (NotifyPopup != null && NotifyPopup.IsOpen)
        {
            NotifyPopup.IsOpen = false;
            return;
        }
        // Signed-out users get a prompt instead of the popup.
        if (!EnsureSignedIn("通知", "先登录，再查看通知。")) return;
        try { await OpenNotifyCenterAsync().ConfigureAwait(true); }
        catch (Exception ex) { AppLog.Error("通知没有打开 " + ex.Message); }
    }

    // 点开就算看过了：徽条立刻熄灭。
    private async Task OpenNotifyCenterAsync()
    {
        // Because _notifyOpen is set first, items arriving in the refresh below are marked read by
        // ApplyChatNotices.
        _notifyOpen = true;
        if (NotifyTitle != null) NotifyTitle.Text = "通知";
        if (BtnNotifyReadAll != null) BtnNotifyReadAll.Content = "全部已读";
        RenderNotifications();
        MarkNotificationsRead();
        if (NotifyPopup != null) NotifyPopup.IsOpen = true;
        // Not forced: a full load happens only if PollInterval has elapsed, otherwise just a chat
        // catch-up.
        await RefreshNotificationsAsync().ConfigureAwait(true);
    }

    private void BtnNotifyReadAll_Click(object sender, RoutedEventArgs e) => MarkNotificationsRead();

    private void NotifyPopup_Closed(object? sender, EventArgs e)
    {
        // Closing re-enables the badge and the balloon, and records whether the button was under
        // the pointer for the click filter above.
        _notifyOpen = false;
        _notifyClickEcho = BtnNotify != null && BtnNotify.IsMouseOver;
        ApplyUnread();
    }

    private async void NotifyPrimary_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a NoticeRow act.
        if ((sender as System.Windows.Controls.Button)?.Tag is not NoticeRow row) return;
        await RunNoticeActionAsync(row, primary: true).ConfigureAwait(true);
    }

    private async void NotifySecondary_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not NoticeRow row) return;
        await RunNoticeActionAsync(row, primary: false).ConfigureAwait(true);
    }

    // 主按钮：接受邀请或放进片单；副按钮：拒绝邀请或直接播放。聊天两边都是打开对话。
    private async Task RunNoticeActionAsync(NoticeRow row, bool primary)
    {
        if (row?.Item == null) return;
        var session = Data.AccountSession.TryLoad();
        // Signed out, the action silently does nothing.
        if (session == null) return;
        var item = row.Item;
        try
        {
            // Primary accepts the invite and secondary declines it, each by InviteId.
            if (item.Kind == NotificationKind.Invite)
            {
                var result = primary
                    ? await FriendShareClient.AcceptAsync(session.Token, _settings?.ApiBaseUrl, item.InviteId).ConfigureAwait(true)
                    : await FriendShareClient.DeclineAsync(session.Token, _settings?.ApiBaseUrl, item.InviteId).ConfigureAwait(true);
                // A failed call shows the server message, or a fallback when it is empty, and
                // leaves the notice in place.
                if (!result.Ok) { DarkNoticeWindow.Show(this, "通知", string.IsNullOrEmpty(result.Message) ? "没有完成" : result.Message, "知道了"); return; }
                _feedEpoch++; // 这条抵消要赢过正在飞的旧轮询结果
                // The invite is removed locally at once. If a refresh is busy, the call below
                // returns early, and that refresh's finally reruns it because the epoch changed.
                _notices.RemoveAll(notice => notice.Key == item.Key);
                RenderNotifications();
                await RefreshNotificationsAsync().ConfigureAwait(true);
                return;
            }
            if (item.Kind == NotificationKind.Chat)
            {
                if (NotifyPopup != null) NotifyPopup.IsOpen = false;
                OpenFriendChat(item.FromUserId);
                return;
            }
            // Movie notices without a playback source are ignored.
            if (item.Kind != NotificationKind.Movie || item.Playback == null || string.IsNullOrWhiteSpace(item.Playback.Source)) return;
            var copy = CopyGrant(item.Playback);
            if (primary)
            {
                // On failure the message tells a full playlist apart from other failures.
                if (!AddGrantedShare(copy))
                    DarkNoticeWindow.Show(this, "通知", _playlist.Count >= SyncMerge.MaxItems ? "播放列表已满" : "没有放进片单", "知道了");
                return;
            }
            // A non-empty reason means playing failed; it is shown and the popup stays open, while
            // success closes it.
            var reason = PlayGrantedShare(copy);
            if (reason.Length > 0)
            {
                DarkNoticeWindow.Show(this, "通知", reason, "知道了");
                return;
            }
            if (NotifyPopup != null) NotifyPopup.IsOpen = false;
        }
        catch (Exception ex)
        {
            AppLog.Error("通知没有办成 " + ex.Message);
            DarkNoticeWindow.Show(this, "通知", "没有完成", "知道了");
        }
    }

    /// <summary>
    /// Builds a fresh item marked FromGrant. A null GrantId becomes empty, an empty ShareState
    /// becomes active, and UpdatedUtc is set to now.
    /// </summary>
    private static MediaItem CopyGrant(MediaItem item) => new()
    {
        Kind = item.Kind,
        Source = item.Source,
        DisplayName = item.DisplayName,
        DurationSeconds = item.DurationSeconds,
        FromGrant = true,
        GrantId = item.GrantId ?? "",
        ShareState = string.IsNullOrEmpty(item.ShareState) ? "active" : item.ShareState,
        UpdatedUtc = DateTimeOffset.UtcNow,
    };

    private void RenderNotifications()
    {
        if (NotifyList == null || NotifyEmpty == null) return;
        // Signed out, the list is cleared and only the sign-in prompt shows.
        if (Data.AccountSession.TryLoad() == null)
        {
            NotifyList.ItemsSource = null;
            NotifyEmpty.Text = "先登录，再查看通知。";
            NotifyEmpty.Visibility = Visibility.Visible;
            NotifyList.Visibility = Visibility.Collapsed;
            if (NotifyScroll != null) NotifyScroll.Visibility = Visibility.Collapsed;
            return;
        }
        var rows = new List<NoticeRow>();
        // Null notices are skipped when building rows.
        foreach (var item in _notices)
        {
            if (item != null) rows.Add(new NoticeRow(item));
        }
        NotifyList.ItemsSource = rows;
        bool empty = rows.Count == 0;
        // The failure text appears only when the list is empty and no feed part has ever loaded.
        NotifyEmpty.Text = empty && _feedFailed ? "没有读到通知。请稍后再试。" : "还没有通知。";
        NotifyEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        NotifyList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (NotifyScroll != null) NotifyScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Adds every current key to the seen order, saves it under the chat owner, and refreshes the
    /// badge.
    /// </summary>
    private void MarkNotificationsRead()
    {
        EnsureSeen();
        _seenOrder = NotificationCenter.Remember(_seenOrder, _notices.Select(item => item.Key)).ToList();
        NotificationSeen.Save(FriendInboxSync.ChatOwner(), _seenOrder);
        ApplyUnread();
    }

    private void ApplyUnread()
    {
        EnsureSeen();
        // The badge hides when BadgeText gives empty text, and the tray receives the raw unread
        // count.
        var unread = NotificationCenter.UnreadCount(_notices, _seenOrder);
        var text = NotificationCenter.BadgeText(unread);
        if (NotifyBadge != null)
            NotifyBadge.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (NotifyBadgeText != null) NotifyBadgeText.Text = text;
        ApplyTrayUnread(unread);
    }

    // 已看集合随账号走；换了账号就先清干净，不让上一位的封印续到下一位的账本上。
    private void EnsureSeen()
    {
        var owner = FriendInboxSync.ChatOwner();
        // The seen list is reloaded whenever the chat owner differs from the one it was loaded
        // for.
        if (_seenLoaded && string.Equals(_seenOwner, owner, StringComparison.Ordinal)) return;
        _seenLoaded = true;
        _seenOwner = owner;
        _seenOrder = NotificationSeen.Load(owner).ToList();
    }

    private void EnsureTray()
    {
        // The tray is built once. On failure the error is logged and whatever was created is
        // disposed, so a later call can try again.
        if (_notifyIcon != null) return;
        try
        {
            _appIcon = LoadAppIcon();
            _blankIcon = BlankIcon();
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Renderer = DarkMenuRenderer.Shared;
            menu.BackColor = System.Drawing.Color.FromArgb(37, 37, 38);
            menu.ForeColor = System.Drawing.Color.FromArgb(224, 224, 224);
            menu.Items.Add("打开", null, (_, _) => RestoreFromTray());
            menu.Items.Add("退出", null, (_, _) => RequestExit());
            _trayMenu = menu;
            var icon = new System.Windows.Forms.NotifyIcon { Icon = _appIcon, Text = "看看播放器", Visible = true, ContextMenuStrip = menu };
            icon.MouseClick += TrayIcon_MouseClick;
            _notifyIcon = icon;
            // The unread count reaches the new tray icon at once instead of waiting for the next
            // refresh.
            ApplyUnread();
        }
        catch (Exception ex)
        {
            AppLog.Info("托盘没有挂上 " + ex.Message);
            DisposeTray();
        }
    }

    private void TrayIcon_MouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        // Only a left click restores the window; a right click is left to the context menu.
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            RestoreFromTray();
        }
    }
}
