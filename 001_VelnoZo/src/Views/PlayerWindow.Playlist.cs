/*
 * Manages the player's playlist: items are added with one entry per source, and the in-memory
 * _playlist and the PlaylistListBox rows are kept index-aligned and saved through SaveSettings.
 * The friend-share paths sort the selected or current items into shareable and local-file sets,
 * then open FriendShareWindow with callbacks (AddGrantedShare, PlayGrantedShare, PlayOwnShare,
 * ApplyGrantStates) that write back into this same playlist. Addresses from the clipboard, the
 * address dialog or drag data are parsed into a MediaItem and go through AddMedia and then
 * PlayFileAtIndex. Login and logout refresh the account slot, the sync loop and LAN sharing. On an
 * empty launch a snapshot of the saved playlist settings is kept and written back on every save
 * instead of the live list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelnoZo.Core;

namespace VelnoZo.Views;

public partial class PlayerWindow : Window, GongSolutions.Wpf.DragDrop.IDropTarget
{
    private void PlaylistListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedIndex is -1 when the double-click lands with nothing selected, and that case is
        // ignored.
        if (PlaylistListBox.SelectedIndex < 0) return;
        _playerService.ClearABLoop();
        PlayFileAtIndex(PlaylistListBox.SelectedIndex);
    }

    private void BtnPrevious_Click(object sender, RoutedEventArgs e) => PlayPrevious();

    private void BtnNext_Click(object sender, RoutedEventArgs e) => PlayNext();

    private void AddToPlaylist(string filePath)
    {
        // Adopt may return null, and then nothing is added; the index that AddMedia returns is not
        // used here.
        var item = Core.PlaylistRestore.Adopt(filePath);
        if (item != null) AddMedia(item);
    }

    /// <summary>
    /// 同源只留一条。新条目接在列表末尾。
    /// </summary>
    private int AddMedia(MediaItem item, bool trackSync = true)
    {
        // A null item or a blank source gives -1; every caller treats a negative result as "not
        // added".
        if (item == null || string.IsNullOrWhiteSpace(item.Source)) return -1;

        // A duplicate source returns the existing index and merges nothing from the incoming item,
        // so callers such as PlayParsedItem still get a valid row to play.
        int dup = Core.PlaylistRestore.IndexOf(_playlist, item.Source);
        if (dup >= 0) return dup;
        // The size cap is skipped while initializing so that a restored list is not cut short;
        // otherwise, at the cap, a notice is shown and -1 is returned.
        if (!_isInitializing && _playlist.Count >= Core.SyncMerge.MaxItems)
        {
            ShowPlaylistLimit();
            return -1;
        }

        // Display name fallback: a local file "D:\v\a.mkv" becomes "a.mkv", and any other kind
        // shows its full source text.
        if (string.IsNullOrWhiteSpace(item.DisplayName))
            item.DisplayName = item.Kind == Core.PlaybackSourceKind.LocalFile
                ? Path.GetFileName(item.Source)
                : item.Source;

        // The model list and the ListBox rows are appended together so that index i means the same
        // entry in both; RefreshRow and ApplyGrantStates rely on this.
        _playlist.Add(item);
        PlaylistListBox.Items.Add(new PlaylistRow(item));
        PlaylistCountText.Text = "(" + _playlist.Count + ")";
        UpdatePlaylistEmpty();
        // LAN refresh and sync-edit tracking are suppressed during initialization; trackSync false
        // adds an item without marking a sync edit.
        if (!_isInitializing) RefreshLanItems();
        if (trackSync && !_isInitializing) NoteSyncEdit();
        // New entries always go at the end, so their index is Count - 1.
        return _playlist.Count - 1;
    }

    private bool AddGrantedShare(MediaItem incoming)
    {
        // Returns false for a null item or a blank source.
        if (incoming == null || string.IsNullOrWhiteSpace(incoming.Source)) return false;
        int dup = Core.PlaylistRestore.IndexOf(_playlist, incoming.Source);
        // An existing entry is updated in place: a null GrantId becomes "", an empty ShareState
        // becomes "active", and name and duration are overwritten only when the incoming values
        // are usable (a duration of 0 or 1 keeps the old one).
        if (dup >= 0)
        {
            MediaItem old = _playlist[dup];
            old.FromGrant = true;
            old.GrantId = incoming.GrantId ?? "";
            old.ShareState = string.IsNullOrEmpty(incoming.ShareState) ? "active" : incoming.ShareState;
            if (!string.IsNullOrWhiteSpace(incoming.DisplayName)) old.DisplayName = incoming.DisplayName;
            if (incoming.DurationSeconds > 1) old.DurationSeconds = incoming.DurationSeconds;
            old.UpdatedUtc = System.DateTimeOffset.UtcNow;
            // The row is rebuilt so the list shows the new metadata, and the change is saved at
            // once.
            RefreshRow(dup);
            SaveSettings();
            return true;
        }
        // Unlike AddMedia, the cap here also applies during initialization and fails silently
        // without a notice.
        if (_playlist.Count >= Core.SyncMerge.MaxItems) return false;
        incoming.FromGrant = true;
        if (string.IsNullOrEmpty(incoming.ShareState)) incoming.ShareState = "active";
        incoming.UpdatedUtc = System.DateTimeOffset.UtcNow;
        // Settings are saved only when the item really got a row.
        if (AddMedia(incoming) < 0) return false;
        SaveSettings();
        return true;
    }

    private string PlayGrantedShare(MediaItem incoming)
    {
        // An empty string means success; any false from AddGrantedShare, including a null item,
        // reports the list-full text.
        if (!AddGrantedShare(incoming)) return "播放列表已满";
        // AddGrantedShare does not return the row index, so the source is looked up again.
        int i = Core.PlaylistRestore.IndexOf(_playlist, incoming.Source);
        if (i < 0) return "没有放进片单";
        PlayFileAtIndex(i);
        return "";
    }

    private void ApplyGrantStates(IReadOnlyDictionary<string, string> states)
    {
        // states maps GrantId to a share state; only rows that came from a grant and have a
        // non-empty GrantId can match, and rows missing from the map keep their state.
        if (states == null) return;
        var changed = false;
        for (int i = 0; i < _playlist.Count; i++)
        {
            MediaItem row = _playlist[i];
            if (!row.FromGrant || string.IsNullOrEmpty(row.GrantId)) continue;
            if (!states.TryGetValue(row.GrantId, out var st)) continue;
            if (row.ShareState != st)
            {
                row.ShareState = st;
                changed = true;
                // The existing row is notified in place rather than replaced, and the guard
                // protects against the ListBox holding fewer rows than _playlist.
                if (PlaylistListBox != null && i < PlaylistListBox.Items.Count
                    && PlaylistListBox.Items[i] is PlaylistRow pr) pr.NotifyMeta();
            }
        }
        // At most one save happens, after the loop, and only if some state changed.
        if (changed) SaveSettings();
    }

    private void RefreshRow(int index)
    {
        // The index must be valid for both the ListBox and _playlist.
        if (PlaylistListBox == null || index < 0 || index >= PlaylistListBox.Items.Count || index >= _playlist.Count) return;
        // A fresh row wraps the same MediaItem; the playing flag is copied from the old row so the
        // replaced row keeps its playing mark.
        var wasPlaying = PlaylistListBox.Items[index] is PlaylistRow row && row.IsPlaying;
        var fresh = new PlaylistRow(_playlist[index]);
        PlaylistListBox.Items[index] = fresh;
        fresh.IsPlaying = wasPlaying;
    }

    private List<MediaItem> SelectedPlaylistItems()
    {
        var items = new List<MediaItem>();
        if (PlaylistListBox == null) return items;
        // The selection may hold PlaylistRow wrappers or raw MediaItem objects, and anything else
        // is skipped; the result is never null.
        foreach (object selected in PlaylistListBox.SelectedItems)
        {
            if (selected is PlaylistRow row) items.Add(row.Item);
            else if (selected is MediaItem media) items.Add(media);
        }
        return items;
    }

    /// <summary>右键菜单「发送给好友…」入口。</summary>
    private void MenuSendToFriend()
    {
        var items = SelectedPlaylistItems();
        // With no selection, the current item is used only if it can be shared or sent as a file.
        if (items.Count == 0)
        {
            MediaItem one = CurrentItem();
            if (one != null
                && (Core.FriendShare.CheckSource(one.Source, one.FromGrant).Ok || IsSendableFile(one)))
                items.Add(one);
        }
        // requireSelection is true only when items is non-empty, so with nothing to share the
        // window still opens with an empty preset.
        ShowFriendShare(items, items.Count > 0, null);
    }

    /// <summary>
    /// 好友菜单入口：有可分享项时直接开发送面板并选中该好友；全是本机文件时直接发送给该好友。
    /// </summary>
    private void OpenFriendThread(SidebarPerson person, bool openUnshareable = false)
    {
        // Without a usable user id nothing opens.
        if (person == null || string.IsNullOrWhiteSpace(person.UserId)) return;
        List<MediaItem> sel = SelectedPlaylistItems();
        if (sel.Count == 0)
        {
            MediaItem cur = CurrentItem();
            if (cur != null) sel.Add(cur);
        }

        var shareable = new List<MediaItem>();
        var local = new List<MediaItem>();
        // Each item is checked against CheckSource first, then as a sendable file; items passing
        // neither land in neither list.
        foreach (MediaItem it in sel)
        {
            if (Core.FriendShare.CheckSource(it.Source, it.FromGrant).Ok) shareable.Add(it);
            else if (IsSendableFile(it)) local.Add(it);
        }

        // If any item is shareable, local files are appended after the shareable ones and the
        // window opens with this friend preselected.
        if (shareable.Count > 0)
        {
            shareable.AddRange(local);
            ShowFriendShare(shareable, false, person.UserId);
            return;
        }
        // Only when every selected item is a local file, e.g. two files of two selected: with
        // openUnshareable the window opens with sending held, otherwise the files are delivered
        // directly.
        if (local.Count > 0 && local.Count == sel.Count)
        {
            if (openUnshareable)
            {
                ShowFriendShare(local, false, person.UserId, holdSend: true);
                return;
            }
            DeliverLocalAndTell(person, local);
            return;
        }
        // A mixed or unshareable selection shows the CheckSource reason for the first selected
        // item.
        if (sel.Count > 0 && !openUnshareable)
        {
            Core.ShareCheck why = Core.FriendShare.CheckSource(sel[0].Source, sel[0].FromGrant);
            DarkNoticeWindow.Show(this, "发送给好友…", why.Reason, "知道了");
            return;
        }
        // Reached with no selection, or with openUnshareable set: an empty window opens for this
        // friend.
        ShowFriendShare(new List<MediaItem>(), false, person.UserId);
    }

    /// <summary>打开「发送给好友…」窗口。preset=要分享的条目。</summary>
    private void ShowFriendShare(IReadOnlyList<MediaItem> preset, bool requireSelection,
        string openFriendId, bool holdSend = false, bool openInvite = false)
    {
        // A null preset is treated as an empty one.
        preset ??= new List<MediaItem>();
        if (requireSelection && preset.Count == 0)
        {
            DarkNoticeWindow.Show(this, "发送给好友…", "先在播放列表里选一条，再分享。", "知道了");
            return;
        }
        // More than 50 items are refused before any per-item check.
        if (preset.Count > 50)
        {
            DarkNoticeWindow.Show(this, "发送给好友…", FriendShare.TooManyItems, "知道了");
            return;
        }
        // Every preset item must be shareable or a sendable file; the first that is neither shows
        // its reason and aborts the window.
        if (preset.Count > 0)
        {
            foreach (MediaItem it in preset)
            {
                if (Core.FriendShare.CheckSource(it.Source, it.FromGrant).Ok || IsSendableFile(it)) continue;
                Core.ShareCheck why = Core.FriendShare.CheckSource(it.Source, it.FromGrant);
                DarkNoticeWindow.Show(this, "发送给好友…", why.Reason, "知道了");
                return;
            }
        }

        // When there is no session, a login is offered; if it is not completed, nothing opens.
        if (Data.AccountSession.TryLoad() == null
            && !EnsureBrandLogin("发送给好友…"))
            return;
        // The session is read again because the first TryLoad returned null before login.
        var session = Data.AccountSession.TryLoad();
        if (session == null) return;

        // The passed callbacks let the window add, play and update grant states in this playlist.
        FriendShareWindow.Present(new FriendShareWindow(
            session.Token,
            _settings?.ApiBaseUrl,
            preset,
            AddGrantedShare,
            PlayGrantedShare,
            PlayOwnShare,
            ApplyGrantStates,
            openFriendId,
            holdSend,
            SendLocalFilesToFriendAsync,
            openInvite) { Owner = this });
    }

    /// <summary>发送面板「己发」本卡播放入口；回空串成功，否则返回一句原因。</summary>
    private string PlayOwnShare(MediaItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Source)) return "这条分享不能播";
        // An item not yet in the list is added first and then looked up again by source.
        int i = Core.PlaylistRestore.IndexOf(_playlist, item.Source);
        if (i < 0)
        {
            if (AddMedia(item) < 0) return "没有放进片单";
            i = Core.PlaylistRestore.IndexOf(_playlist, item.Source);
        }
        if (i < 0) return "没有放进片单";
        PlayFileAtIndex(i);
        return "";
    }

    /// <summary>打开登录窗；成功则刷新标题栏槽位与边栏。</summary>
    private bool ShowLogin()
    {
        var login = new LoginWindow(_settings?.ApiBaseUrl, _settings?.DeviceId) { Owner = this };
        // ShowDialog returns a nullable bool; only true counts as a successful login.
        var ok = login.ShowDialog() == true;
        if (ok)
        {
            // The sync loop is stopped and restarted so that it runs under the new session.
            ApplyAccountSlot();
            StopSyncLoop();
            StartSyncLoop();
            RefreshBotGate();
        }
        return ok;
    }

    private bool EnsureSignedIn(string title, string message)
    {
        // Already signed in returns true without prompting; cancelling the prompt returns false.
        if (Data.AccountSession.TryLoad() != null) return true;
        if (!DarkNoticeWindow.Confirm(this, title, message, "登录", "取消")) return false;
        return ShowLogin();
    }

    private MediaItem CurrentItem()
    {
        // A -1 or out-of-range _currentIndex gives null.
        if (_currentIndex < 0 || _currentIndex >= _playlist.Count) return null;
        return _playlist[_currentIndex];
    }

    private void ApplyAccountSlot()
    {
        PaintAccountButton();
        ApplyPeopleChrome();
        SyncNotifyLoop();
        // Painting, people chrome and the notify loop run in both states; when signed out, LAN
        // sharing stops and people are not loaded.
        if (Data.AccountSession.TryLoad() == null) { StopLanShare(); return; }
        StartLanShare();
        LoadPeople();
    }

    /// <summary>未登录点击=登录窗；已登录点击=菜单。</summary>
    private void BtnAccount_Click(object sender, RoutedEventArgs e)
    {
        if (Data.AccountSession.TryLoad() == null)
        {
            ShowLogin();
            return;
        }
        // The menu may be null, and then the click does nothing.
        if (_accountMenu == null) return;
        _accountMenu.PlacementTarget = BtnAccount;
        _accountMenu.Placement = PlacementMode.Bottom;
        _accountMenu.IsOpen = true;
    }

    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        var session = Data.AccountSession.TryLoad();
        // If the session is already gone, only the slot is repainted.
        if (session == null) { ApplyAccountSlot(); return; }
        if (!DarkNoticeWindow.Confirm(this, "退出登录", "退出当前账号？正在播放的内容不会停止。", "退出", "取消"))
            return;
        try
        {
            // 退出前先推一份当前状态。
            if (BtnAccount != null) BtnAccount.IsEnabled = false;
            // The button stays disabled across the awaits, and the snapshot push gets a
            // five-second limit before logout.
            await PushSnapshotAsync(session, System.TimeSpan.FromSeconds(5));
            // LogoutAsync returns error text, with empty meaning success; the UI switches to
            // logged-out either way and shows any error afterwards.
            var err = await Services.AccountClient.LogoutAsync(session, _settings?.ApiBaseUrl);
            StopSyncLoop();
            ApplyBotAccess(BotAccess.Login);
            ApplyAccountSlot();
            if (!string.IsNullOrEmpty(err))
                DarkNoticeWindow.Show(this, "退出登录", err, "知道了");
        }
        catch (System.Exception ex)
        {
            // After an exception, the logged-out state is applied only if the session is really
            // gone.
            Infrastructure.AppLog.Error("登录或退出没有完成 " + ex.Message);
            ApplyAccountSlot();
            if (Data.AccountSession.TryLoad() == null)
            {
                StopSyncLoop();
                ApplyBotAccess(BotAccess.Login);
            }
            DarkNoticeWindow.Show(this, "登录", "没有完成。请再试一次。", "知道了");
        }
        finally
        {
            // The button is re-enabled on every path, including early failure.
            if (BtnAccount != null) BtnAccount.IsEnabled = true;
        }
    }

    /// <summary>无列表提示。</summary>
    private void UpdatePlaylistEmpty()
    {
        if (PlaylistEmptyText == null) return;
        PlaylistEmptyText.Visibility = _playlist.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>启动时是否马上要出画面：有待打开的外部文件，或要续播上次那条。</summary>
    private bool NeedsVideoSurfaceOnStartup()
    {
        // Pending external files always need the video surface.
        if (_pendingExternal.Count > 0) return true;
        if (_skipResume || _settings is null || !_settings.ResumePlaybackPosition) return false;
        // IndexOf returns -1 when the last path is absent; the bounds check covers that.
        int idx = Core.PlaylistRestore.IndexOf(_playlist, _settings.LastPlayedFilePath);
        if (idx < 0 || idx >= _playlist.Count) return false;
        return CanResume(_playlist[idx]);
    }

    private void ShowVideoSurface()
    {
        LeaveYouTubeSurface();                // 先回 mpv 画面
        if (PlaybackEmpty != null) PlaybackEmpty.Visibility = Visibility.Collapsed;
        if (VideoHost != null) VideoHost.Visibility = Visibility.Visible;
        // The layout pass runs immediately so the visibility changes take effect before playback
        // continues.
        UpdateLayout();
    }

    private void ShowPlaybackEmpty()
    {
        // The empty state is shown only when nothing is current.
        if (_currentIndex >= 0) return;
        LeaveYouTubeSurface();                // 先撤 WebView2，否则控件会盖住空态
        DisarmPauseMark();
        if (PlaybackEmpty != null) PlaybackEmpty.Visibility = Visibility.Visible;
        if (VideoHost != null) VideoHost.Visibility = Visibility.Collapsed;
        LayoutEmptyBrandMark();
        QueueEmptyBrandMark();
    }

    private void PlaybackEmpty_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 标识本身会吃右键；习惯应该是处处生效。
        ShowVideoMenu();
        e.Handled = true;
    }

    private void PlaybackEmpty_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click opens files, through the Open button handler with null arguments.
        if (e.ClickCount < 2) return;
        BtnOpen_Click(null, null);
        e.Handled = true;
    }

    private void OpenAddressAndPlay()
    {
        if (!UrlPlaybackAllowed()) return;
        ShowAddressDialog(ReadClipboardText());
    }

    private void PasteFromClipboard()
    {
        if (!UrlPlaybackAllowed()) return;
        string text = ReadClipboardText();
        // Clipboard text that parses plays at once; unparsed non-blank text seeds the dialog, and
        // blank text does nothing.
        if (TryPlayAddress(text)) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        ShowAddressDialog(text);
    }

    private bool UrlPlaybackAllowed()
    {
        // The property pattern treats null settings as allowed; only an explicit false blocks.
        if (_settings is { EnableUrlPlayback: false })
        {
            DarkNoticeWindow.Show(this, "粘贴链接或磁力", "当前不能打开链接或磁力。", "知道了");
            return false;
        }
        return true;
    }

    private void ShowAddressDialog(string seed)
    {
        var dlg = new OpenAddressWindow(seed) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Item == null) return;
        PlayParsedItem(dlg.Item);
    }

    /// <summary>能解析则直接播放并返回 true。</summary>
    private bool TryPlayAddress(string text)
    {
        if (!TryParseAddress(text, out MediaItem item)) return false;
        PlayParsedItem(item);
        return true;
    }

    private static bool TryParseAddress(string text, out MediaItem item)
    {
        item = null;
        var parsed = Core.MediaSourceParser.Parse(text);
        // The whole text is parsed first, then its first non-comment line, so a paste whose first
        // line starts with "#" falls back to the next line.
        if (!parsed.Ok || parsed.Item == null)
            parsed = Core.MediaSourceParser.Parse(FirstAddressLine(text));
        if (!parsed.Ok || parsed.Item == null) return false;
        item = parsed.Item;
        return true;
    }

    private static string ReadClipboardText()
    {
        try
        {
            // Clipboard access can throw COM or external exceptions; both give "".
            if (!Clipboard.ContainsText()) return "";
            return (Clipboard.GetText() ?? "").Trim();
        }
        catch (System.Runtime.InteropServices.COMException) { return ""; }
        catch (System.Runtime.InteropServices.ExternalException) { return ""; }
    }

    private static string FirstAddressLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Splits on CR and LF and skips blank and "#" lines; "\r\n  # note\n  foo  " gives "foo".
        foreach (string raw in text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal)) continue;
            return line;
        }
        return "";
    }

    private static string WpfDragText(System.Windows.IDataObject data)
    {
        if (data == null) return "";
        // Formats are tried in order, and the first non-blank string wins, reduced to its first
        // address line.
        foreach (string key in new[]
                 {
                     System.Windows.DataFormats.UnicodeText,
                     System.Windows.DataFormats.Text,
                     "UniformResourceLocatorW",
                     "UniformResourceLocator",
                     System.Windows.DataFormats.StringFormat
                 })
        {
            if (!data.GetDataPresent(key)) continue;
            if (data.GetData(key) is string s && !string.IsNullOrWhiteSpace(s))
                return FirstAddressLine(s);
        }
        return "";
    }

    private static string FormsDragText(System.Windows.Forms.IDataObject data)
    {
        if (data == null) return "";
        // Same lookup for WinForms drag data, without the StringFormat entry.
        foreach (string key in new[]
                 {
                     System.Windows.Forms.DataFormats.UnicodeText,
                     System.Windows.Forms.DataFormats.Text,
                     "UniformResourceLocatorW",
                     "UniformResourceLocator"
                 })
        {
            if (!data.GetDataPresent(key)) continue;
            if (data.GetData(key) is string s && !string.IsNullOrWhiteSpace(s))
                return FirstAddressLine(s);
        }
        return "";
    }

    private bool TryPlayDroppedAddress(string text, bool hasFiles)
    {
        if (!TryParseAddress(text, out MediaItem item)) return false;
        // Local-file text is declined when files are dropped too, leaving the caller to handle the
        // files.
        if (item.Kind == Core.PlaybackSourceKind.LocalFile && hasFiles) return false;
        if (item.Kind != Core.PlaybackSourceKind.LocalFile && _settings is { EnableUrlPlayback: false })
        {
            DarkNoticeWindow.Show(this, "粘贴链接或磁力", "当前不能打开链接或磁力。", "知道了");
            // Returns true even when blocked, so the drop counts as handled and is not processed
            // further.
            return true;
        }
        PlayParsedItem(item);
        return true;
    }

    private void NudgePlayback(double delta)
    {
        // YouTube playback seeks through its own path and shows its own position.
        if (_youTubeActive)
        {
            SeekYouTube(delta);
            ShowStageHint(FormatTime(_youTubePosition));
            return;
        }
        if (_playerService == null || _currentIndex < 0) return;
        double pos = _playerService.GetPosition();
        double dur = _playerService.GetDuration();
        // An unknown position counts as 0.
        if (double.IsNaN(pos) || double.IsInfinity(pos)) pos = 0;
        double next = pos + delta;
        if (double.IsNaN(next) || double.IsInfinity(next)) return;
        if (next < 0) next = 0;
        // Clamped to 0..duration only when duration is known: pos 3, delta -10 gives 0; pos 95,
        // delta 10, duration 100 gives 100.
        if (!double.IsNaN(dur) && !double.IsInfinity(dur) && dur > 0 && next > dur) next = dur;
        _playerService.Seek(next);
        ShowStageHint(FormatTime(next));
    }

    private void PlayerWindow_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel turns adjust volume only while the pointer is over the stage.
        if (e.Delta == 0 || !PointerOverStage(e.GetPosition(this))) return;
        AdjustVolumeFromWheel(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void VideoPanel_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Delta == 0) return;
        AdjustVolumeFromWheel(e.Delta > 0 ? 1 : -1);
    }

    private void AdjustVolumeFromWheel(int direction)
    {
        if (VolumeSlider == null || direction == 0) return;
        int tick = System.Environment.TickCount;
        // Calls with the same TickCount value are ignored, so handlers reporting the same wheel
        // movement don't double the step.
        if (tick == _volumeWheelTick) return;
        _volumeWheelTick = tick;
        // Each notch moves 5, clamped to 0..100; 98 plus 5 gives 100.
        VolumeSlider.Value = System.Math.Max(0, System.Math.Min(100, VolumeSlider.Value + direction * 5));
        ShowStageHint("音量 " + ((int)System.Math.Round(VolumeSlider.Value)).ToString(CultureInfo.InvariantCulture));
    }

    private void PlayParsedItem(MediaItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Source)) return;
        // Computed before AddMedia, because afterwards the source would always be found.
        bool repeatMagnet = Core.PlaylistRestore.IndexOf(_playlist, item.Source) >= 0
            && item.Kind == Core.PlaybackSourceKind.Magnet;
        int row = AddMedia(item);
        // -1 means a blank source or a full list.
        if (row < 0) return;
        // Saved before the remote check, so an address that cannot play here stays in the list.
        SaveSettings();
        if (item.Kind == Core.PlaybackSourceKind.RemoteFile && !Core.FtpLocation.IsPlayUri(item.Source))
        {
            DarkNoticeWindow.Show(this, "粘贴链接或磁力", "这条地址还不能在窗口里播。", "知道了");
            return;
        }
        // A magnet already listed is revealed with a toast, and is not restarted while its session
        // is busy.
        if (repeatMagnet)
        {
            RevealPlaylistRow(row);
            ShowLightToast(MagnetProgressCopy.AlreadyInList, 2200);
            if (MagnetSessionBusy(item.Source)) return;
        }
        PlayFileAtIndex(row);
    }

    private void KeepPlaylistForEmptyLaunch()
    {
        if (_settings == null) return;
        // The lists are copied, so later edits to the settings lists do not change the snapshot.
        _emptyKeptItems = _settings.MediaItems != null
            ? new List<MediaItem>(_settings.MediaItems) : new List<MediaItem>();
        _emptyKeptPaths = _settings.Playlist != null
            ? new List<string>(_settings.Playlist) : new List<string>();
        _emptyKeptDeleted = _settings.DeletedItems != null
            ? new List<Core.DeletedItem>(_settings.DeletedItems) : new List<Core.DeletedItem>();
        _emptyKeptIndex = _settings.LastPlayedIndex;
        _emptyKeptPath = _settings.LastPlayedFilePath ?? "";
        _emptyKeptPosition = _settings.LastPlayedPosition;
    }

    private void RestorePlaylistForEmptyLaunch()
    {
        if (!_emptyLaunch || _settings == null) return;
        // Fresh copies are written back each time, keeping the snapshot intact for repeated saves.
        _settings.MediaItems = new List<MediaItem>(_emptyKeptItems);
        _settings.Playlist = new List<string>(_emptyKeptPaths);
        _settings.DeletedItems = new List<Core.DeletedItem>(_emptyKeptDeleted);
        _settings.LastPlayedIndex = _emptyKeptIndex;
        _settings.LastPlayedFilePath = _emptyKeptPath;
        _settings.LastPlayedPosition = _emptyKeptPosition;
    }

    /// <summary>把当前片单写回设置（仅内存；Save 再落盘）。</summary>
    private void PersistPlaylist()
    {
        if (_emptyLaunch) return;
        if (_settings == null) return;

        // Both lists are rebuilt in place; Playlist skips blank sources, so it can be shorter than
        // MediaItems.
        _settings.MediaItems ??= new List<MediaItem>();
        _settings.Playlist ??= new List<string>();
        _settings.MediaItems.Clear();
        _settings.Playlist.Clear();
        foreach (var item in _playlist)
        {
            _settings.MediaItems.Add(item);
            if (!string.IsNullOrWhiteSpace(item.Source))
                _settings.Playlist.Add(item.Source);
        }
        // Can be -1 when nothing is current.
        _settings.LastPlayedIndex = _currentIndex;
    }

    private void SaveSettings()
    {
        if (_settings == null) return;
        // On an empty launch the kept snapshot is written back, so this session's list never
        // replaces the saved one.
        if (_emptyLaunch) RestorePlaylistForEmptyLaunch();
        else PersistPlaylist();
        _settings.Save();
    }

    private static string ItemTitle(MediaItem item)
    {
        if (item == null) return "看看播放器";
        string tag = item.DisplayName;
        // Fallback order is DisplayName, then the file name for local files, then Source, then the
        // bare app title.
        if (string.IsNullOrWhiteSpace(tag) && item.Kind == Core.PlaybackSourceKind.LocalFile)
            tag = Path.GetFileName(item.Source);
        if (string.IsNullOrWhiteSpace(tag)) tag = item.Source;
        return string.IsNullOrWhiteSpace(tag) ? "看看播放器" : "看看播放器 — " + tag;
    }

    private void SetWindowTitle(MediaItem item)
    {
        string title = ItemTitle(item);
        Title = title;
        // The window Title and the custom title bar text are kept the same.
        if (WindowTitleText != null) WindowTitleText.Text = title;
    }
}
