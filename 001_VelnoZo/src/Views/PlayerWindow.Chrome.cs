/*
 * Handles the player window's surrounding chrome: sidebar context menus for friends and nearby
 * devices, account refresh and safety actions (report, block, delete account), the picture menu
 * for video fit and always-on-top, and the pause mark and stage hint popups over the playback
 * stage. Actions that need the server load the stored AccountSession first, and most of them offer
 * sign-in through EnsureBrandLogin when there is none. Video fit and always-on-top state live in
 * _videoFit and _alwaysOnTop. Every menu item built for them is registered in _fitItems or
 * _topMostItems, so SyncPictureChecks can restore their checks. The pause mark runs on two timers
 * wired once in HookStageMarks: a 16 ms paint tick while the mark is on, and an 80 ms cursor poll
 * that can wake the mark again after the user pauses.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
    // Walk up from the clicked element to its row, select it and hand back the person it shows.
    private static SidebarPerson? PersonAt(ListBox? list, MouseButtonEventArgs? e)
    {
        // If either argument is null, nothing can be resolved, so the method returns null without
        // touching the selection.
        if (list == null || e == null) return null;
        var dep = e.OriginalSource as DependencyObject;
        // The original source is usually an element inside the row template, so climb the visual
        // tree until a ListBoxItem is found or the root is passed.
        while (dep != null && dep is not ListBoxItem)
            dep = VisualTreeHelper.GetParent(dep);
        if (dep is not ListBoxItem item) return null;
        // Selecting the row keeps SelectedItem in step with the click; the return is null if the
        // row holds something other than a SidebarPerson.
        list.SelectedItem = item.Content;
        return item.Content as SidebarPerson;
    }

    private async Task RefreshNicknameAsync(int ticket)
    {
        // Without a stored session there is no token to ask with, so nothing changes.
        var session = AccountSession.TryLoad();
        if (session == null) return;
        var me = await AccountClient.MeAsync(session.Token, _settings?.ApiBaseUrl);
        // After the await, the ticket is compared with _peopleTicket so an older, slower refresh
        // can't overwrite a newer one; a closing window also drops the result.
        if (_closing || ticket != _peopleTicket) return;
        // A failed lookup leaves the stored session and the account button as they were.
        if (!me.Ok) return;
        var next = SidebarCopy.PublishNickname(me.Nickname);
        var avatar = AccountAvatar.Resolve(me.AvatarId);
        // An id or key only counts as changed when the server value passes the LanProtocol check
        // and differs from the stored one by more than case or surrounding spaces.
        bool accountIdChanged = LanProtocol.IsUserId(me.AccountId)
            && !string.Equals(session.AccountId ?? "", me.AccountId.Trim(), StringComparison.OrdinalIgnoreCase);
        bool lanKeyChanged = LanProtocol.IsLanKey(me.LanKey)
            && !string.Equals(session.LanKey ?? "", me.LanKey.Trim(), StringComparison.OrdinalIgnoreCase);
        // Avatar ids are compared exactly, after AccountAvatar.Resolve has mapped the server's id.
        bool moved = !string.Equals(session.AvatarId ?? "", avatar, StringComparison.Ordinal);
        // Stored ids are kept trimmed and lower-case.
        if (accountIdChanged) session.AccountId = me.AccountId.Trim().ToLowerInvariant();
        if (lanKeyChanged) session.LanKey = me.LanKey.Trim().ToLowerInvariant();
        // The session is saved only when something differs, avoiding a write on every refresh;
        // nickname and avatar are written together even if only one changed.
        if (!string.Equals(session.Nickname ?? "", next, StringComparison.Ordinal) || accountIdChanged || lanKeyChanged || moved)
        {
            session.Nickname = next;
            session.AvatarId = avatar;
            // A failed save is swallowed; the in-memory session still carries the new values for
            // this run.
            try { session.Save(); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        }
        // The account may carry a different LAN identity now; re-apply it to the running share.
        if (_lan != null) ApplyLanIdentity(_lan);
        // The button is repainted even when nothing was saved.
        PaintAccountButton();
    }

    // Right-click only lands if the click selects the row first, so select it before the menu draws.
    private void FriendsMenu_Opened(object sender, RoutedEventArgs e)
    {
        SelectListRow(FriendsList);
        var menu = sender as ContextMenu;
        if (menu == null) return;
        menu.Items.Clear();
        DarkMenus.Apply(menu);
        // Read what's selected on a fresh open — the popup keeps its last items between openings.
        var person = FriendsList?.SelectedItem as SidebarPerson;
        // Each handler captures the person selected at this open; profile, block and report return
        // early when it is null.
        menu.Items.Add(DarkMenus.Item("资料", (_, _) => ShowPerson(person)));
        menu.Items.Add(DarkMenus.Item("拉黑", async (_, _) => await BlockPersonAsync(person)));
        menu.Items.Add(DarkMenus.Item("举报", (_, _) =>
        {
            // Reporting needs a user id and a signed-in account, and the user can still cancel at
            // the sign-in prompt.
            if (person == null || string.IsNullOrWhiteSpace(person.UserId)) return;
            if (!EnsureBrandLogin("举报")) return;
            ShowReport(SafetyCopy.KindFriend, person.UserId);
        }));
        menu.Items.Add(DarkMenus.Item("发送给好友…", (_, _) => OpenFriendThread(person, false)));
    }

    // Same-account ends wear "附近设备" — the LAN send, not chat.
    private void DevicesMenu_Opened(object sender, RoutedEventArgs e)
    {
        SelectListRow(DevicesList);
        var menu = sender as ContextMenu;
        if (menu == null) return;
        menu.Items.Clear();
        DarkMenus.Apply(menu);
        var person = DevicesList?.SelectedItem as SidebarPerson;
        var send = DarkMenus.Item("附近设备", (_, _) => SendToListedDevice(person));
        // The send item is disabled rather than hidden when no row is selected or the row is this
        // device itself.
        send.IsEnabled = person != null && !person.ThisDevice;
        menu.Items.Add(send);
    }

    // Hit-test the pointer before the menu reads SelectedItem.
    private static void SelectListRow(ListBox? list)
    {
        if (list == null) return;
        var pointer = Mouse.GetPosition(list);
        // Hit-tests at the pointer's current position within the list, then climbs to the
        // containing row the same way PersonAt does.
        var dep = list.InputHitTest(pointer) as DependencyObject;
        while (dep != null && dep is not ListBoxItem)
            dep = VisualTreeHelper.GetParent(dep);
        // A row that is already selected, or a click on empty space, leaves the selection
        // unchanged.
        if (dep is not ListBoxItem item || item.IsSelected) return;
        list.SelectedItem = item.Content;
    }

    private bool EnsureBrandLogin(string title)
    {
        // Returns true at once when a session is stored; otherwise it asks first and returns
        // whether the sign-in dialog succeeded.
        if (AccountSession.TryLoad() != null) return true;
        if (!DarkNoticeWindow.Confirm(this, title, "请先登录", "登录", "取消")) return false;
        return ShowLogin();
    }

    /// <summary>
    /// This is async void so it can serve as a menu handler; it passes null instead of a target
    /// device.
    /// </summary>
    private async void SendToMyDevices() => await SendNearbyAsync(null);

    private async void SendToListedDevice(SidebarPerson? person)
    {
        // This device can't be a target, and a device off the local network gets a notice instead
        // of a send attempt.
        if (person == null || person.ThisDevice) return;
        if (!person.OnLan)
        {
            DarkNoticeWindow.Show(this, "附近设备", "不在同一 Wi-Fi", "知道了");
            return;
        }
        // The sidebar row is copied field by field into the RosterDevice shape that
        // SendNearbyAsync takes.
        await SendNearbyAsync(new RosterDevice
        {
            Title = person.Title,
            Kind = person.Kind,
            Note = person.Note,
            ThisDevice = person.ThisDevice,
            OnLan = person.OnLan,
            SameAccount = person.SameAccount,
            Fingerprint = person.Fingerprint,
            LanHost = person.LanHost,
            LanPort = person.LanPort,
        });
    }

    // Merge of the account's saved devices with a fresh sight of what's on the Wi-Fi.
    private async Task<(List<RosterDevice> Roster, LanSight Sight, bool SignedOut)> LoadNearbyAsync(string userId)
    {
        var session = AccountSession.TryLoad();
        // When signed out, the account list is an empty AccountDeviceList, so only devices seen on
        // the network can appear.
        var devices = session == null
            ? new AccountDeviceList()
            : await AccountClient.DevicesAsync(session.Token, _settings?.ApiBaseUrl, _settings?.DeviceId);
        var sight = new LanSight();
        // Discovery runs only while a LAN share exists, waiting one second and passing the share's
        // port along with 47650.
        if (_lan != null)
        {
            try
            {
                sight = await LanTransfer.DiscoverSightAsync(47650, _lan.Port, TimeSpan.FromSeconds(1),
                    CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException)
            {
                // A socket or I/O failure becomes a sight marked Blocked instead of an exception,
                // so the merge still runs with the saved devices.
                sight = new LanSight { Blocked = true };
            }
        }
        var rows = new List<AuthDeviceSnap>();
        bool signedOut = false;
        // Rows are copied only from a successful reply; signedOut becomes true as soon as any
        // non-null row is not the current one.
        if (devices.Ok && devices.Rows != null)
        {
            foreach (var row in devices.Rows)
            {
                if (row != null && !row.Current) signedOut = true;
                // A null row is still added, with null fields and Current false.
                rows.Add(new AuthDeviceSnap { Name = row?.Name, Platform = row?.Platform, Tag = row?.Tag, Current = row != null && row.Current });
            }
        }
        var peers = new List<LanDeviceSnap>();
        foreach (var p in sight.Peers)
        {
            // Peers without an address can't be reached by host, so they are dropped.
            if (p?.Address == null) continue;
            peers.Add(new LanDeviceSnap
            {
                Host = p.Address.ToString(),
                Port = p.Port,
                Fingerprint = p.Fingerprint,
                Kind = p.Kind,
                Name = p.Name,
                Tag = p.Tag,
            });
        }
        // The merge gets the platform tag "win" and the fingerprint of userId; rows it marks
        // ThisDevice are removed, so only other devices are returned.
        return (DeviceRoster.Merge(rows, peers, "win", null, LanProtocol.Fingerprint(userId)).Where(row => !row.ThisDevice).ToList(), sight, signedOut);
    }

    // --- View menu (picture + window) ---------------------------------------

    private MenuItem CreatePictureMenu()
    {
        // The submenu holds four fit modes, a separator and the always-on-top toggle; checks are
        // refreshed on every open because keys or other menus may have changed the state.
        var picture = DarkMenus.Item(VideoMenuCopy.Picture, null);
        picture.Items.Add(FitItem("适应窗口", "fit"));
        picture.Items.Add(FitItem("16:9", "16:9"));
        picture.Items.Add(FitItem("铺满", "fill"));
        picture.Items.Add(FitItem("原始尺寸", "original"));
        picture.Items.Add(DarkMenus.Line());
        picture.Items.Add(TopMostItem());
        picture.SubmenuOpened += (_, _) => SyncPictureChecks();
        return picture;
    }

    private MenuItem FitItem(string text, string mode)
    {
        // Tag stores the mode so SyncPictureChecks can match it against _videoFit; adding the item
        // to _fitItems keeps every copy of the menu in step.
        var chosen = mode;
        var item = DarkMenus.Item(text, (_, _) => ApplyVideoFit(chosen));
        item.Tag = chosen;
        item.IsChecked = chosen == _videoFit;
        _fitItems.Add(item);
        return item;
    }

    private MenuItem TopMostItem()
    {
        var item = DarkMenus.Item("置顶", (_, _) => ToggleAlwaysOnTop());
        item.IsChecked = _alwaysOnTop;
        // Like FitItem, the item is registered so every copy follows _alwaysOnTop.
        _topMostItems.Add(item);
        return item;
    }

    private void ApplyVideoFit(string mode)
    {
        // An empty mode falls back to "fit".
        _videoFit = string.IsNullOrEmpty(mode) ? "fit" : mode;
        // The player receives the fit only when the host is ready; until then _videoFit and
        // _applyVideoFit hold the choice.
        _applyVideoFit = true;
        if (_hostReady) _playerService?.SetVideoFit(_videoFit);
        SyncPictureChecks();
        ShowOsd(VideoFitLabel(_videoFit));
    }

    private void CycleVideoFit()
    {
        // A mode not in VideoFitModes gives -1 and restarts at index 0; otherwise the index wraps,
        // e.g. with four modes and the last selected, (3 + 1) % 4 = 0.
        var i = Array.IndexOf(VideoFitModes, _videoFit);
        var next = VideoFitModes[(i < 0 ? 0 : i + 1) % VideoFitModes.Length];
        ApplyVideoFit(next);
    }

    private void ToggleAlwaysOnTop()
    {
        _alwaysOnTop = !_alwaysOnTop;
        // In full screen only the flag and the menu checks change; the window's Topmost is left
        // alone.
        if (!_isFullScreen)
        {
            Topmost = _alwaysOnTop;
            // Topmost is set both on the WPF property and through the native handle.
            DarkWindowFrame.SetTopmost(new System.Windows.Interop.WindowInteropHelper(this).Handle, _alwaysOnTop);
        }
        SyncPictureChecks();
        ShowOsd(_alwaysOnTop ? "已置顶" : "取消置顶");
    }

    private void SyncPictureChecks()
    {
        // Checks are derived only from the two fields, so this can run after any change from any
        // path.
        foreach (var it in _fitItems)
            it.IsChecked = (it.Tag as string) == _videoFit;
        foreach (var it in _topMostItems)
            it.IsChecked = _alwaysOnTop;
    }

    /// <summary>
    /// Any unknown mode falls back to the fit-to-window label.
    /// </summary>
    private static string VideoFitLabel(string mode) => mode switch
    {
        "fill" => "铺满",
        "16:9" => "16:9",
        "original" => "原始尺寸",
        _ => "适应窗口",
    };

    private void ShowOsd(string text, int durationMs = 1600)
    {
        // On-screen text is drawn by the player, so it needs the host ready; empty text is
        // ignored.
        if (!_hostReady || string.IsNullOrEmpty(text)) return;
        _playerService?.ShowText(text, durationMs);
    }

    private void PrepareVideoMenu()
    {
        if (_castMenuItem != null)
        {
            // The cast item's text and enabled state follow CastOffer for the current item each
            // time the menu is prepared.
            var offer = CastOffer.ForItem(CurrentItem());
            _castMenuItem.Header = offer.MenuText;
            _castMenuItem.IsEnabled = offer.MenuEnabled;
        }
        SyncPictureChecks();
    }

    private bool PictureKey(KeyEventArgs e)
    {
        // Only unmodified W and T are handled, and not while focus is in the playlist; a true
        // result tells the caller the key was consumed.
        if (e == null || Keyboard.Modifiers != ModifierKeys.None) return false;
        if (PlaylistListBox != null && PlaylistListBox.IsKeyboardFocusWithin) return false;
        if (e.Key == Key.W) { CycleVideoFit(); e.Handled = true; return true; }
        if (e.Key == Key.T) { ToggleAlwaysOnTop(); e.Handled = true; return true; }
        return false;
    }

    // --- Report / block ---
    private void ReportPlaylistItem()
    {
        // Sign-in is checked before the selection, so a signed-out user is prompted even with
        // nothing selected.
        if (!EnsureBrandLogin("举报")) return;
        var row = PlaylistListBox?.SelectedItem as PlaylistRow;
        if (row == null || string.IsNullOrWhiteSpace(row.Item?.Id))
        {
            DarkNoticeWindow.Show(this, "举报", "请先选一部片子", "知道了");
            return;
        }
        ShowReport(SafetyCopy.KindContent, row.Item.Id);
    }

    private void ShowReport(string kind, string targetId)
    {
        var session = AccountSession.TryLoad();
        // Without a session this opens sign-in and does not go on to the report afterwards.
        if (session == null) { ShowLogin(); return; }
        new ReportWindow(session.Token, _settings?.ApiBaseUrl, kind, targetId) { Owner = this }.ShowDialog();
    }

    private async Task BlockPersonAsync(SidebarPerson? person)
    {
        if (person == null || string.IsNullOrWhiteSpace(person.UserId)) return;
        if (!EnsureBrandLogin(SafetyCopy.Block)) return;
        // The session is read again because EnsureBrandLogin may have just created it.
        var session = AccountSession.TryLoad();
        if (session == null) return;
        var result = await SafetyClient.BlockAsync(session.Token, _settings?.ApiBaseUrl, person.UserId);
        // The message is the success text, the local-only text when the server reports Missing, or
        // else the server's message or a generic fallback.
        string msg = result.Ok ? SafetyCopy.Blocked : result.Missing ? SafetyCopy.LocalOnly : string.IsNullOrWhiteSpace(result.Message) ? "没有完成" : result.Message;
        DarkNoticeWindow.Show(this, SafetyCopy.Block, msg, SafetyCopy.Know);
        // The people list reloads on success or Missing, but not on other failures.
        if (result.Ok || result.Missing) LoadPeople();
    }

    private void ShowPerson(SidebarPerson? person)
    {
        if (person == null || string.IsNullOrWhiteSpace(person.UserId)) return;
        if (!EnsureBrandLogin(SafetyCopy.PersonTitle)) return;
        var session = AccountSession.TryLoad();
        if (session == null) return;
        // LoadPeople is handed to the dialog as a callback.
        new PersonWindow(session.Token, _settings?.ApiBaseUrl, person.UserId, person.Title, LoadPeople) { Owner = this }.ShowDialog();
    }

    private void ShowBlockList()
    {
        if (!EnsureBrandLogin(SafetyCopy.BlockList)) return;
        var session = AccountSession.TryLoad();
        if (session == null) return;
        new BlockListWindow(session.Token, _settings?.ApiBaseUrl, LoadPeople) { Owner = this }.ShowDialog();
    }

    internal async Task DeleteSignedInAccountAsync(Window? dialogOwner = null)
    {
        // Dialogs go to the given owner, or to this window when none is given.
        var owner = dialogOwner ?? (Window)this;
        var session = AccountSession.TryLoad();
        if (session == null)
        {
            // Without a session, the main window opens sign-in, while a caller-supplied owner gets
            // a notice instead.
            if (dialogOwner == null) ShowLogin();
            else DarkNoticeWindow.Show(owner, SafetyCopy.DeleteAccount, SafetyCopy.NeedLogin, SafetyCopy.Know);
            return;
        }
        // Two separate confirmations are needed before the request is sent, and cancelling either
        // one stops it.
        if (!DarkNoticeWindow.Confirm(owner, SafetyCopy.DeleteAccount, SafetyCopy.DeleteBody, SafetyCopy.Continue, SafetyCopy.Cancel))
            return;
        if (!DarkNoticeWindow.Confirm(owner, SafetyCopy.DeleteAccount, SafetyCopy.DeleteAgain, SafetyCopy.DeleteAccount, SafetyCopy.Cancel))
            return;
        var deleted = await SafetyClient.DeleteMeAsync(session.Token, _settings?.ApiBaseUrl);
        if (!deleted.Ok)
        {
            // A Missing reply or status 0 gets a fixed contact-and-retry message; other failures
            // show the server's message or the generic failure text.
            DarkNoticeWindow.Show(owner, SafetyCopy.DeleteAccount,
                deleted.Missing || deleted.Status == 0
                    ? "账号还没删掉。请写信到 privacy@vendor.example，或稍后再试。"
                    : string.IsNullOrWhiteSpace(deleted.Message) ? SafetyCopy.DeleteFailed : deleted.Message,
                SafetyCopy.Know);
            return;
        }
        // Local state is cleared only after the server confirms the deletion: first the session
        // and block list, then the sync loop, then the account UI.
        AccountSession.Clear();
        BlockListStore.Clear();
        StopSyncLoop();
        ApplyBotAccess(BotAccess.Login);
        ApplyAccountSlot();
        DarkNoticeWindow.Show(owner, SafetyCopy.DeleteAccount, SafetyCopy.DeleteDone, SafetyCopy.Know);
    }

    private void HookStageMarks()
    {
        // _pauseMarkHooked ensures the handlers are attached once; a second call would double
        // every tick and event.
        if (_pauseMarkHooked) return;
        _pauseMarkHooked = true;
        _pauseMarkTimer.Interval = TimeSpan.FromMilliseconds(16);
        _pauseMarkTimer.Tick += (_, _) => PaintPauseMark();
        _pauseCursorTimer.Interval = TimeSpan.FromMilliseconds(80);
        _pauseCursorTimer.Tick += (_, _) => NotePauseCursor();
        LocationChanged += (_, _) => NudgePauseMark();
        // Losing activation closes the pause mark, the stage hint and the buffer cue popup.
        Deactivated += (_, _) =>
        {
            HidePauseMark();
            HideStageHint();
            if (BufferCuePopup != null) BufferCuePopup.IsOpen = false;
        };
        // Lays out the empty-state mark after the pending layout pass, when sizes are known.
        QueueEmptyBrandMark();
    }

    private void PlaybackEmpty_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Lays out at once with the new size, then queues another run for after layout settles.
        LayoutEmptyBrandMark();
        QueueEmptyBrandMark();
    }

    // The stage resizes on every panel toggle; an already-open pause popup doesn't refit on its own,
    // so lay it out again here without waiting for the 16ms tick.
    private void PlaybackStage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (PauseMarkPopup != null && PauseMarkPopup.IsOpen) LayoutPauseMark();
        LayoutEmptyBrandMark();
    }

    private void QueueEmptyBrandMark()
    {
        // _emptyMarkQueued merges a burst of calls into one deferred layout at Loaded priority.
        if (_emptyMarkQueued) return;
        _emptyMarkQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _emptyMarkQueued = false;
            LayoutEmptyBrandMark();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void LayoutEmptyBrandMark()
    {
        if (PlaybackEmpty == null || EmptyBrandMark == null) return;
        double w = PlaybackEmpty.ActualWidth;
        double h = PlaybackEmpty.ActualHeight;
        // Before layout the size is 0, so nothing is set until the empty panel has real
        // dimensions.
        if (w <= 1 || h <= 1) return;
        var side = VelnoZo.Core.StageMark.EmptyFittedSide(w, h);
        // The update is skipped when size is within half a unit and opacity is already 0.4, so
        // repeated size events don't rewrite the same values.
        if (Math.Abs(EmptyBrandMark.Width - side) < 0.5 && Math.Abs(EmptyBrandMark.Height - side) < 0.5
            && Math.Abs(EmptyBrandMark.Opacity - 0.4) < 0.01)
            return;
        EmptyBrandMark.Width = side;
        EmptyBrandMark.Height = side;
        EmptyBrandMark.Opacity = 0.4;
        // Hit testing is off so the mark doesn't take clicks meant for the panel.
        EmptyBrandMark.IsHitTestVisible = false;
    }

    // fromPointer = wake from quiet hover; only shown again after the user paused.
    private void ShowPauseMark(bool fromPointer)
    {
        // A direct call records that the user paused; pointer wake-ups are ignored unless that
        // flag is set.
        if (!fromPointer) _userPaused = true;
        else if (!_userPaused) return;
        if (!base.IsActive) { HidePauseMark(); return; }
        // A pointer wake also needs playback to be paused; a failed direct show hides any mark
        // still up.
        if (!StageReadyForPauseMark() || (fromPointer && !PlaybackIsPaused()))
        {
            if (!fromPointer) HidePauseMark();
            return;
        }
        // When the mark is off, elapsed is set past PauseTotalMs, so a pointer wake falls through
        // to a full restart.
        double elapsed = _pauseMarkOn ? (DateTime.UtcNow - _pauseMarkUtc).TotalMilliseconds : VelnoZo.Core.StageMark.PauseTotalMs + 1;
        if (fromPointer)
        {
            // Under 1380 ms since the start, a pointer wake does nothing. Below PauseTotalMs, the
            // start stamp is moved to 180 ms before now and the mark is repainted without
            // reopening, so 1500 ms elapsed becomes 180 ms.
            if (elapsed < 1380) return;
            if (elapsed < VelnoZo.Core.StageMark.PauseTotalMs)
            {
                _pauseMarkUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(180);
                PaintPauseMark();
                return;
            }
        }
        _pauseMarkOn = true;
        _pauseMarkUtc = DateTime.UtcNow;
        LayoutPauseMark();
        // Opacity is reset to 0 before the popup opens, so it never shows at its previous opacity
        // before the first paint.
        if (PauseMarkRoot != null) PauseMarkRoot.Opacity = 0;
        if (PauseMarkPopup != null && !PauseMarkPopup.IsOpen) PauseMarkPopup.IsOpen = true;
        if (!_pauseMarkTimer.IsEnabled) _pauseMarkTimer.Start();
        ArmPauseCursor();
        PaintPauseMark();
    }

    // Only real motion wakes the mark; the cursor poll starts fresh each time.
    private void ArmPauseCursor()
    {
        // With _pauseCursorReady false, the next poll only records a baseline position.
        _pauseCursorReady = false;
        if (!_pauseCursorTimer.IsEnabled) _pauseCursorTimer.Start();
    }

    // Screen poll, 80ms, only while paused.
    private void NotePauseCursor()
    {
        // The poll stops itself when the window closes, nothing is loaded or playback is no longer
        // paused; an inactive window just skips the tick.
        if (_closing || _currentIndex < 0 || !PlaybackIsPaused()) { _pauseCursorTimer.Stop(); return; }
        if (!base.IsActive) return;
        Point at;
        try
        {
            // The cursor position is read in screen pixels and converted to window coordinates; if
            // the conversion fails, the tick is skipped.
            var sp = System.Windows.Forms.Cursor.Position;
            at = PointFromScreen(new Point(sp.X, sp.Y));
        }
        catch (InvalidOperationException) { return; }
        // Off the stage, or on the first reading, the position only becomes the new baseline.
        if (!PointerOverStage(at)) { _pauseCursor = at; _pauseCursorReady = true; return; }
        if (!_pauseCursorReady) { _pauseCursor = at; _pauseCursorReady = true; return; }
        double dx = at.X - _pauseCursor.X, dy = at.Y - _pauseCursor.Y;
        _pauseCursor = at;
        // Movement under 3 units is ignored: 2 right and 2 down gives 8 < 9, while 3 right gives 9
        // and wakes the mark.
        if (dx * dx + dy * dy < 9) return;
        ShowPauseMark(true);
    }

    // The stage's own footprint inside this window.
    private bool PointerOverStage(Point windowPoint)
    {
        if (PlaybackStage == null || PlaybackStage.ActualWidth <= 1 || PlaybackStage.ActualHeight <= 1)
            return false;
        try
        {
            // The stage's top-left corner is mapped into window coordinates and the edges count as
            // inside; if the transform fails, the point is treated as outside.
            var at = PlaybackStage.TransformToAncestor(this).Transform(new Point(0, 0));
            return windowPoint.X >= at.X && windowPoint.Y >= at.Y
                && windowPoint.X <= at.X + PlaybackStage.ActualWidth
                && windowPoint.Y <= at.Y + PlaybackStage.ActualHeight;
        }
        catch (InvalidOperationException) { return false; }
    }

    private void ShowStageHint(string text)
    {
        // A hint needs an open, active window, the popup parts and non-blank text.
        if (_closing || !IsActive || StageHintPopup == null || StageHintText == null || string.IsNullOrWhiteSpace(text))
            return;
        StageHintText.Text = text;
        LayoutStageHint();
        StageHintPopup.IsOpen = true;
        // The timer is created on first use and reused afterwards.
        if (_stageHintTimer == null)
        {
            _stageHintTimer = new DispatcherTimer();
            _stageHintTimer.Tick += StageHintTimer_OnTick;
        }
        // Stop then Start restarts the 700 ms countdown, so a new hint gets its full time even
        // while one is showing.
        _stageHintTimer.Interval = TimeSpan.FromMilliseconds(700);
        _stageHintTimer.Stop();
        _stageHintTimer.Start();
    }

    private void StageHintTimer_OnTick(object? sender, EventArgs e)
    {
        _stageHintTimer?.Stop();
        if (StageHintPopup != null) StageHintPopup.IsOpen = false;
    }

    private void HideStageHint()
    {
        if (_stageHintTimer != null && _stageHintTimer.IsEnabled)
            _stageHintTimer.Stop();
        if (StageHintPopup != null && StageHintPopup.IsOpen) StageHintPopup.IsOpen = false;
    }

    private void LayoutStageHint()
    {
        if (StageHintPopup == null || StageHintCard == null || PlaybackStage == null) return;
        // The popup is at least 72 by 32 and centred on the stage; a 640x360 stage with a 100x40
        // card gives offsets 270 and 160, and offsets never go negative.
        StageHintCard.Measure(new Size(PlaybackStage.ActualWidth, PlaybackStage.ActualHeight));
        var width = Math.Max(72.0, StageHintCard.DesiredSize.Width);
        var height = Math.Max(32.0, StageHintCard.DesiredSize.Height);
        StageHintPopup.Width = width;
        StageHintPopup.Height = height;
        StageHintPopup.PlacementTarget = PlaybackStage;
        StageHintPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
        StageHintPopup.HorizontalOffset = Math.Max(0, (PlaybackStage.ActualWidth - width) / 2);
        StageHintPopup.VerticalOffset = Math.Max(0, (PlaybackStage.ActualHeight - height) / 2);
    }

    private void HidePauseMark()
    {
        // With _pauseMarkOn cleared, the next ShowPauseMark treats the mark as fully elapsed.
        _pauseMarkOn = false;
        if (_pauseMarkTimer.IsEnabled) _pauseMarkTimer.Stop();
        if (PauseMarkRoot != null) PauseMarkRoot.Opacity = 0;
        if (PauseMarkPopup != null && PauseMarkPopup.IsOpen) PauseMarkPopup.IsOpen = false;
    }

    private void DisarmPauseMark()
    {
        // Unlike HidePauseMark, this also clears _userPaused and stops the cursor poll, so pointer
        // motion can't bring the mark back.
        _userPaused = false;
        if (_pauseCursorTimer.IsEnabled) _pauseCursorTimer.Stop();
        HidePauseMark();
    }

    private bool StageReadyForPauseMark()
    {
        // The mark needs an open window with an item loaded, a hidden empty-state panel, and both
        // the popup and the stage present.
        if (_closing || _currentIndex < 0) return false;
        if (PlaybackEmpty != null && PlaybackEmpty.Visibility == Visibility.Visible) return false;
        if (PauseMarkPopup == null || PlaybackStage == null) return false;
        return true;
    }

    private void LayoutPauseMark()
    {
        if (PauseMarkPopup == null || PlaybackStage == null) return;
        var w = PlaybackStage.ActualWidth;
        var h = PlaybackStage.ActualHeight;
        if (w <= 1 || h <= 1) return;
        var side = VelnoZo.Core.StageMark.PauseSide(w, h);
        // The side is clamped to the stage; on a 300x200 stage a larger side becomes 200, centred
        // at offsets 50 and 0.
        if (side > w) side = w;
        if (side > h) side = h;
        PauseMarkPopup.PlacementTarget = PlaybackStage;
        PauseMarkPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
        PauseMarkRoot.Width = side;
        PauseMarkRoot.Height = side;
        PauseMarkPopup.Width = side;
        PauseMarkPopup.Height = side;
        PauseMarkPopup.HorizontalOffset = Math.Max(0, (w - side) / 2);
        PauseMarkPopup.VerticalOffset = Math.Max(0, (h - side) / 2);
    }
}
