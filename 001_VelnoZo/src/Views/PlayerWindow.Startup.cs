/*
 * Drives the player window's start-up and playback controls. The bottom control bar slides in when
 * the pointer nears the window's lower edge and, in full screen, slides out after a timer. There
 * are A-B loop, screenshot and audio/subtitle track commands. The WinForms video panel's native
 * handle is bound to the player service, and sizing of the playlist column is handled here too.
 * Start-up runs in order: Loaded binds the host, ContentRendered sets _allowPlay, and the next
 * successful EnsureVideoHost fires OnHostReady once. OnHostReady then plays queued external files,
 * else a pending network source, else resumes the last file. Until _hostReady is set,
 * PlayLocalFiles only queues into _pendingExternal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using WinForms = System.Windows.Forms;

namespace VelnoZo.Views;

public partial class PlayerWindow : Window, IDropTarget
{
    /// <summary>
    /// Any movement re-shows the pause mark. The hot zone is the lowest 100 units of the window:
    /// with ActualHeight 720, Y 650 is past 620 and counts as inside. The _isMouseOverBottom flag
    /// makes the show animation start only on entry, not on every move.
    /// </summary>
    private void MainGrid_MouseMove(object sender, MouseEventArgs e)
    {
        ShowPauseMark(true);
        if (BottomControlBorder is null) return;

        var pos = e.GetPosition(this);
        var h = ActualHeight;

        if (pos.Y > h - 100)
        {
            if (!_isMouseOverBottom)
            {
                _isMouseOverBottom = true;
                ShowBottomControlBar();
            }
            // While the pointer stays in the zone, the hide timer is kept stopped so the bar
            // cannot disappear under it.
            _bottomBarTimer.Stop();
            return;
        }

        if (_isMouseOverBottom)
        {
            _isMouseOverBottom = false;
            // Leaving the zone only arms the timer; the bar is hidden later by
            // BottomBarTimer_Tick, not here.
            _bottomBarTimer.Start();
        }
    }

    private void BottomBarTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each arming fire once; the bar is hidden only if the pointer has
        // not come back meanwhile.
        _bottomBarTimer.Stop();
        if (!_isMouseOverBottom && BottomControlBorder is not null)
            HideBottomControlBar();
    }

    private void ShowBottomControlBar()
    {
        if (BottomControlBorder is null) return;
        // Visibility is restored before animating, since a bar collapsed by a previous hide would
        // not be drawn at all.
        BottomControlBorder.Visibility = Visibility.Visible;

        // With no From value the animations start at the current animated values, so a show that
        // interrupts a half-finished hide carries on from where that hide left the bar.
        var ty = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(220) };
        ty.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };

        var op = new DoubleAnimation { To = 1.0, Duration = TimeSpan.FromMilliseconds(180) };

        BottomBarTranslate.BeginAnimation(TranslateTransform.YProperty, ty);
        BottomControlBorder.BeginAnimation(OpacityProperty, op);
    }

    private void HideBottomControlBar()
    {
        // Outside full screen the bar is never hidden. The pointer is rechecked because the timer
        // tick and this call can race with a new mouse move.
        if (!_isFullScreen || BottomControlBorder is null) return;
        if (_isMouseOverBottom) return;

        var ty = new DoubleAnimation { To = 40, Duration = TimeSpan.FromMilliseconds(200) };
        ty.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn };

        var op = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(180) };

        // Collapse waits for the fade to finish and checks the flag again, so a pointer that
        // returns during the fade leaves the bar visible.
        op.Completed += (s, e) =>
        {
            if (!_isMouseOverBottom && BottomControlBorder is not null)
                BottomControlBorder.Visibility = Visibility.Collapsed;
        };

        BottomBarTranslate.BeginAnimation(TranslateTransform.YProperty, ty);
        BottomControlBorder.BeginAnimation(OpacityProperty, op);
    }

    private void SetABLoopPoint(bool isA)
    {
        // Needs a current item; a position of zero or less (nothing playing yet) sets no point.
        if (_playerService == null || _currentIndex < 0) return;
        double pos = _playerService.GetPosition();
        if (pos <= 0) return;

        if (isA)
            _playerService.SetABLoopA(pos);
        else
            _playerService.SetABLoopB(pos);
    }

    private void ClearABLoop()
    {
        if (_playerService == null) return;
        // The existing loop is kept unless the user confirms in the dialog.
        if (!DarkNoticeWindow.Confirm(this, "清除 A-B 循环", "确定要清除当前的 A-B 循环吗？", "清除", "取消"))
            return;
        _playerService.ClearABLoop();
    }

    private void TakeScreenshot()
    {
        if (_playerService == null) return;
        try
        {
            // The folder is created on demand, since the fallback folder under the application
            // directory may not exist yet.
            string folder = GetScreenshotFolder();
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // The name carries local time to the second as year-month-day_hour-minute-second.
            string filename = $"截图_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            string fullPath = Path.Combine(folder, filename);

            if (_playerService.TakeScreenshot(fullPath))
            {
                if (DarkNoticeWindow.Confirm(this, "截图成功", $"截图已保存：\n{fullPath}\n\n是否打开文件夹？", "打开", "关闭"))
                {
                    // The /select switch opens Explorer with the new file highlighted rather than
                    // just opening the folder.
                    Process.Start("explorer.exe", "/select,\"" + fullPath + "\"");
                }
            }
            else
            {
                DarkNoticeWindow.Show(this, "错误", "截图失败，请重试。", "知道了");
            }
        }
        catch (Exception ex)
        {
            DarkNoticeWindow.Show(this, "错误", "截图出错：" + ex.Message, "知道了");
        }
    }

    private string GetScreenshotFolder()
    {
        // A configured folder is used only if it exists now; a blank or missing setting falls back
        // to Screenshots beside the executable.
        string? folder = _settings.ScreenshotFolder;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            return folder;

        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Screenshots");
    }

    private void AudioTrackMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu) return;
        // The submenu is rebuilt on every opening, so it always reflects the tracks of the media
        // playing at that moment.
        menu.Items.Clear();
        // With no current item a single disabled entry is shown, the same as when the service
        // reports no tracks.
        if (_playerService == null || _currentIndex < 0)
        {
            var disabled = DarkMenus.Item("当前无可用音频轨道");
            disabled.IsEnabled = false;
            menu.Items.Add(disabled);
            return;
        }
        var tracks = _playerService.GetAudioTracks();
        if (tracks.Count == 0)
        {
            var empty = DarkMenus.Item("当前无可用音频轨道");
            empty.IsEnabled = false;
            menu.Items.Add(empty);
            return;
        }
        foreach (var track in tracks)
        {
            // Label pieces are appended only when present: id 2, language "eng", empty title, not
            // external gives "2 - eng".
            string text = track.Id.ToString();
            if (!string.IsNullOrEmpty(track.Language))
                text += $" - {track.Language}";
            if (!string.IsNullOrEmpty(track.Title))
                text += $" ({track.Title})";
            if (track.IsExternal)
                text += " [外挂]";

            var item = DarkMenus.Item(text);
            // The id travels in Tag and is read back in the click handler, and the check mark
            // mirrors the service's IsSelected flag.
            item.Tag = track.Id;
            item.IsChecked = track.IsSelected;
            item.Click += (s, args) =>
            {
                if (s is MenuItem mi && mi.Tag is int id)
                {
                    _playerService.SetAudioTrack(id);
                }
            };
            menu.Items.Add(item);
        }
    }

    private void SubtitleTrackMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu) return;
        menu.Items.Clear();
        if (_playerService == null || _currentIndex < 0)
        {
            var disabled = DarkMenus.Item("当前无可用字幕轨道");
            disabled.IsEnabled = false;
            menu.Items.Add(disabled);
            return;
        }
        var tracks = _playerService.GetSubtitleTracks();
        if (tracks.Count == 0)
        {
            var empty = DarkMenus.Item("当前无可用字幕轨道");
            empty.IsEnabled = false;
            menu.Items.Add(empty);
            return;
        }
        foreach (var track in tracks)
        {
            string text = track.Id.ToString();
            if (!string.IsNullOrEmpty(track.Language))
                text += $" - {track.Language}";
            if (!string.IsNullOrEmpty(track.Title))
                text += $" ({track.Title})";
            if (track.IsExternal)
                text += " [外挂]";

            var item = DarkMenus.Item(text);
            item.Tag = track.Id;
            item.IsChecked = track.IsSelected;
            item.Click += (s, args) =>
            {
                if (s is MenuItem mi && mi.Tag is int id)
                {
                    _playerService.SetSubtitleTrack(id);
                }
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(DarkMenus.Line());
        menu.Items.Add(DarkMenus.Item("关闭字幕", (_, _) => _playerService.SetSubtitleTrack(0)));
    }

    private void PlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Settings are applied before the first binding attempt. OnHostReady cannot fire yet
        // because _allowPlay is still false until ContentRendered.
        ApplyPlayerDarkFrame();
        ApplySettings();
        EnsureVideoHost();
        HookStageMarks();
        EnsureTray();
    }

    private void PlayerWindow_ContentRendered(object? sender, EventArgs e)
    {
        ApplyPlayerDarkFrame();
        QueueShellBackgroundCheck();
        // Setting _allowPlay here lets the EnsureVideoHost call below complete start-up. The
        // surface is chosen first because EnsureVideoHost skips all work while VideoHost is not
        // visible.
        _allowPlay = true;
        if (NeedsVideoSurfaceOnStartup() || _currentIndex >= 0)
            ShowVideoSurface();
        else
            ShowPlaybackEmpty();
        EnsureVideoHost();
    }

    private void VideoHost_Loaded(object sender, RoutedEventArgs e)
    {
        // The flag keeps the WinForms panel handlers from being attached a second time if this
        // event is raised again.
        if (!_hostEventsHooked && VideoPanel is not null)
        {
            _hostEventsHooked = true;
            VideoPanel.AllowDrop = true;
            VideoPanel.DragEnter += VideoPanel_DragEnter;
            VideoPanel.DragDrop += VideoPanel_DragDrop;
            VideoPanel.HandleCreated += VideoPanel_HandleCreated;
        }
        EnsureVideoHost();
        // A second attempt is queued at ApplicationIdle priority, after layout and rendering, in
        // case the handle could not be bound yet.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_hostReady) EnsureVideoHost();
        }, DispatcherPriority.ApplicationIdle);
    }

    private void VideoPanel_HandleCreated(object? sender, EventArgs e)
    {
        // Skipped while EnsureVideoHost is mid-binding: reading Handle there can create the handle
        // and raise this event re-entrantly. An unchanged handle is not sent to the service again.
        if (_playerService == null || _bindingHost || VideoPanel is null) return;
        try
        {
            IntPtr handle = VideoPanel.Handle;
            if (handle == IntPtr.Zero || handle == _boundHost) return;
            _playerService.SetVideoHost(handle);
            _boundHost = handle;
            // A recreated handle is rebound to the service and can also complete start-up if the
            // other conditions already hold.
            if (!_hostReady && _allowPlay && IsVisible) OnHostReady();
        }
        catch (Exception ex)
        {
            AppLog.Error("视频窗口重嵌失败 " + ex.Message);
        }
    }

    private void EnsureVideoHost()
    {
        // _bindingHost guards against re-entry and is reset in finally, including on the early
        // returns inside the try.
        if (_playerService == null || VideoPanel is null || _bindingHost) return;
        if (VideoHost is not null && VideoHost.Visibility != Visibility.Visible) return;

        _bindingHost = true;
        try
        {
            // Reading Handle on a WinForms control creates the native window if it does not exist
            // yet, which is why this can raise HandleCreated.
            IntPtr handle = VideoPanel.Handle;
            if (handle == IntPtr.Zero)
                return;

            if (handle != _boundHost)
            {
                _playerService.SetVideoHost(handle);
                _boundHost = handle;
            }

            // OnHostReady runs only once the handle is bound, ContentRendered has set _allowPlay,
            // and the window is visible.
            if (!_hostReady && _allowPlay && IsVisible)
                OnHostReady();
        }
        catch (Exception ex)
        {
            AppLog.Error("视频窗口没有嵌上 " + ex.Message);
            // Every failure is logged, but the dialog is shown at most once per window.
            if (!_hostErrorShown)
            {
                _hostErrorShown = true;
                DarkNoticeWindow.Show(this, "看看播放器", "画面没有嵌进窗口。请重新打开看看播放器。", "知道了");
            }
        }
        finally
        {
            _bindingHost = false;
        }
    }

    private void OnHostReady()
    {
        // The _hostReady flag makes every later call a no-op, so volume, speed and queued playback
        // are applied exactly once.
        if (_hostReady)
        {
            return;
        }

        _hostReady = true;
        ApplySavedVolume();
        // Speed is applied here because ApplySettings skips it while the host is not ready.
        if (_playerService is not null && _settings is not null && _settings.DefaultPlaybackSpeed > 0)
            _playerService.SetSpeed(_settings.DefaultPlaybackSpeed);
        if (_pendingExternal.Count > 0)
        {
            // Queued external files take priority and cancel any pending autoplay of a network
            // source.
            _pendingControlPlay = false;
            AppLog.Info("播放窗口已嵌上，外部文件优先");
            // The queue is copied and emptied before playback, so the files are handed over once
            // and not replayed by a later call.
            List<string> taken = new(_pendingExternal);
            _pendingExternal.Clear();
            PlayLocalFiles(taken, replaceList: false);
            return;
        }

        if (!string.IsNullOrEmpty(_pendingNetworkSource))
        {
            string pending = _pendingNetworkSource;
            bool autoPlay = _pendingControlPlay;
            _pendingNetworkSource = null;
            _pendingControlPlay = false;
            // The pending network source plays only if it is already in the playlist, with the
            // saved autoplay choice passed as fromControl.
            int idx = PlaylistRestore.IndexOf(_playlist, pending);
            if (idx >= 0)
                PlayFileAtIndex(idx, startupResume: false, fromControl: autoPlay);
            return;
        }

        // Resume is skipped when _skipResume is set, settings are missing, or resuming is turned
        // off.
        if (_skipResume || _settings is null || !_settings.ResumePlaybackPosition)
        {
            AppLog.Info("播放窗口已嵌上，不恢复上次播放");
            return;
        }

        AppLog.Info("播放窗口已嵌上，恢复上次播放");
        BeginStartupResume();
    }

    private void BeginStartupResume()
    {
        if (_playerService is null || _settings is null)
            return;

        // Resume requires the last played path to still be in the playlist and its source to pass
        // CanResume.
        int idx = PlaylistRestore.IndexOf(_playlist, _settings.LastPlayedFilePath);
        if (idx < 0)
            return;

        MediaItem item = _playlist[idx];
        if (!CanResume(item))
            return;

        // The saved position wins; when it is zero or less, the item's own stored position is used
        // instead.
        double start = _settings.LastPlayedPosition;
        if (start <= 0)
            start = item.PositionSeconds;
        item.PositionSeconds = start;

        _startupResumeActive = true;
        // A seek is armed only beyond five seconds: a saved 3.2 s starts from the beginning with
        // no seek pending, while 125 s arms a seek to 125. The arming time is recorded in UTC.
        _resumeSeekPending = start > 5;
        _pendingSeekSeconds = start;
        _resumeSeekArmedUtc = DateTime.UtcNow;

        PlayFileAtIndex(idx, startupResume: true, fromControl: false);
    }

    private static bool CanResume(MediaItem item)
    {
        // UNC paths are probed over SMB with a two-second limit so an offline share cannot stall
        // start-up. Local files must exist, and FTP and WebDAV playlist sources are accepted
        // without a check.
        if (item is null || string.IsNullOrWhiteSpace(item.Source))
            return false;

        if (SmbLocation.IsUnc(item.Source))
            return WindowsSmbSession.TryExists(item.Source, TimeSpan.FromSeconds(2));

        if (item.Kind == PlaybackSourceKind.LocalFile)
            return File.Exists(item.Source);

        if (FtpLocation.IsPlayUri(item.Source) || WebDavLocation.IsPlaylistSource(item.Source))
            return true;

        // Any other source resumes only if it is an HTTP, HLS or magnet kind.
        return item.Kind is PlaybackSourceKind.HttpUrl or PlaybackSourceKind.HlsUrl or PlaybackSourceKind.Magnet;
    }

    private void FinishStartupResumePause()
    {
        // Does nothing unless a start-up resume is in progress, so it is safe to call from several
        // playback paths.
        if (!_startupResumeActive)
            return;

        // A failing Pause is ignored so that the glyph and both resume flags are still cleared.
        try
        {
            _playerService?.Pause();
        }
        catch
        {
        }

        SetPlayGlyph(false);
        _startupResumeActive = false;
        _resumeSeekPending = false;
    }

    private void ApplySavedVolume()
    {
        if (_playerService is null || VolumeSlider is null)
            return;

        // The default is 80; a remembered value is clamped to 0–100, so a stored 130 becomes 100.
        int vol = 80;
        if (_settings is not null && _settings.RememberVolume)
            vol = _settings.LastVolume;

        if (vol < 0) vol = 0;
        if (vol > 100) vol = 100;

        // _isInitializing is raised only around the slider assignment and then restored to its
        // previous value rather than forced false, so a caller that is already initializing keeps
        // the flag.
        bool prev = _isInitializing;
        _isInitializing = true;
        VolumeSlider.Value = vol;
        _isInitializing = prev;
        _playerService.SetVolume(vol);
    }

    public void AcceptExternalFiles(IReadOnlyList<string?>? paths)
    {
        // Callable from any thread. The list is copied before marshalling, so later changes by the
        // caller do not affect what is played.
        if (!Dispatcher.CheckAccess())
        {
            List<string?> copy = paths is null ? new List<string?>() : new List<string?>(paths);
            Dispatcher.BeginInvoke(() => AcceptExternalFiles(copy));
            return;
        }

        // An empty call only brings the window forward.
        if (paths is null || paths.Count == 0)
        {
            ActivateFromExternal();
            return;
        }

        List<string> valid = new();
        foreach (string? raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Whitespace and surrounding quotes are stripped, so `  "movie.mkv"` becomes
            // movie.mkv, and an existing file is expanded against the current directory.
            string p = raw.Trim().Trim('"');
            if (File.Exists(p))
            {
                valid.Add(Path.GetFullPath(p));
                continue;
            }

            // Non-files are parsed as URLs only when URL playback is enabled or settings are
            // absent. Results parsed as local files are dropped, since the file check above
            // already failed.
            if (_settings is null || _settings.EnableUrlPlayback)
            {
                ParseResult parsed = MediaSourceParser.Parse(p);
                if (parsed.Ok && parsed.Item is not null && parsed.Item.Kind != PlaybackSourceKind.LocalFile)
                    valid.Add(parsed.Item.Source);
            }
        }

        if (valid.Count == 0)
        {
            ActivateFromExternal();
            return;
        }

        // The window is activated whether or not any input was usable; valid entries are added
        // without replacing the playlist.
        ActivateFromExternal();
        PlayLocalFiles(valid, replaceList: false);
    }

    public void ActivateFromExternal()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ActivateFromExternal);
            return;
        }

        // Calls made before the window has loaded are ignored.
        if (!IsLoaded)
            return;

        RestoreFromTray();
    }

    private void PlayLocalFiles(IList<string> files, bool replaceList)
    {
        if (files is null || files.Count == 0)
        {
            return;
        }

        // Before the host is ready, raw paths are only queued and binding is started. OnHostReady
        // drains the queue later, always without replacing the list; replaceList only clears the
        // queue first.
        if (!_hostReady || _playerService is null)
        {
            if (replaceList)
            {
                _pendingExternal.Clear();
            }

            foreach (string raw in files)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                _pendingExternal.Add(raw);
            }

            ShowVideoSurface();
            EnsureVideoHost();
            return;
        }

        ShowVideoSurface();
        EnsureVideoHost();
        // After a replace, the loop below finds each file already in the list and just picks the
        // first to play.
        if (replaceList)
        {
            ReplacePlaylistWithFiles(files);
        }

        int firstIndex = -1;
        foreach (string raw in files)
        {
            MediaItem? local = PlaylistRestore.Adopt(raw);
            if (local is null) continue;

            // Entries already in the playlist are not added again. With files [a, b] and a already
            // at index 4, index 4 plays and b is appended.
            int existing = PlaylistRestore.IndexOf(_playlist, local.Source);
            if (existing >= 0)
            {
                if (firstIndex < 0) firstIndex = existing;
                continue;
            }

            int idx = AddMedia(local, trackSync: true);
            if (firstIndex < 0) firstIndex = idx;
        }

        // If no path could be adopted, the empty-playback state is shown instead.
        if (firstIndex >= 0)
        {
            PlayFileAtIndex(firstIndex, startupResume: false, fromControl: false);
        }
        else
        {
            ShowPlaybackEmpty();
        }
    }

    private void ReplacePlaylistWithFiles(IList<string> files)
    {
        var incoming = new List<MediaItem>();
        // Incoming sources are de-duplicated case-insensitively, and entries already in the
        // playlist reuse their existing MediaItem so stored position, duration and Id carry over.
        var incomingUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in files)
        {
            MediaItem? local = PlaylistRestore.Adopt(raw);
            if (local is null || !incomingUnits.Add(local.Source)) continue;
            int hit = PlaylistRestore.IndexOf(_playlist, local.Source);
            incoming.Add(hit >= 0 ? _playlist[hit] : local);
        }

        var deleted = new List<MediaItem>();
        // newFirst ends at the lowest removed index, or stays at the old count if nothing is
        // removed, so only the changed tail gets restamped.
        int newFirst = _playlist.Count;
        var survivingSources = new List<string>();
        for (int i = 0; i < _playlist.Count; i++)
        {
            MediaItem existing = _playlist[i];
            if (PlaylistRestore.IndexOf(incoming, existing.Source) >= 0)
            {
                survivingSources.Add(existing.Source);
                continue;
            }

            deleted.Add(existing);
            if (i < newFirst) newFirst = i;
        }

        var newOrderSources = new List<string>();
        foreach (MediaItem item in incoming)
        {
            if (PlaylistRestore.IndexOf(_playlist, item.Source) >= 0)
                newOrderSources.Add(item.Source);
        }

        // Reordering matters if the surviving items change relative order. For [A,B,C] replaced by
        // [A,C,D], the survivors stay [A,C] and B is deleted, giving StampOrder(1, 2); replaced by
        // [C,A] instead, the order flips and all rows are restamped.
        bool reorderMatters = survivingSources.Count != newOrderSources.Count;
        if (!reorderMatters)
        {
            for (int i = 0; i < survivingSources.Count; i++)
            {
                if (!string.Equals(survivingSources[i], newOrderSources[i], StringComparison.OrdinalIgnoreCase))
                {
                    reorderMatters = true;
                    break;
                }
            }
        }

        // Surviving items are collected by Id before the list is cleared, since afterwards the old
        // playlist can no longer be queried.
        var survivingStatIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (MediaItem item in incoming)
        {
            if (!string.IsNullOrEmpty(item.Id) && PlaylistRestore.IndexOf(_playlist, item.Source) >= 0)
                survivingStatIds.Add(item.Id);
        }

        _playlist.Clear();
        if (PlaylistListBox is not null)
            PlaylistListBox.Items.Clear();
        if (PlaylistCountText is not null)
            PlaylistCountText.Text = "(0)";
        _currentIndex = -1;
        UpdatePlaylistEmpty();
        SetWindowTitle(null);

        try
        {
            // Errors from stopping are ignored so the clear-and-rebuild always completes.
            _playerService?.Stop();
        }
        catch
        {
        }

        _progressTimer.Stop();
        RememberDeleted(deleted);
        foreach (MediaItem item in incoming)
        {
            // Surviving items with an Id are re-added with trackSync false; new items, and items
            // whose Id is null, get trackSync true.
            bool keepStats = item.Id is null || !survivingStatIds.Contains(item.Id);
            AddMedia(item, trackSync: keepStats);
        }

        if (reorderMatters && _playlist.Count > 0)
            StampOrder(0, _playlist.Count - 1);
        else if (newFirst < _playlist.Count)
            StampOrder(newFirst, _playlist.Count - 1);
    }

    private void MenuItem_About_Click(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
    }

    private void ApplySettings()
    {
        if (_settings is null)
            return;

        // An open playlist width is remembered before the column is collapsed, so reopening
        // restores it.
        if (PlaylistColumn.Width.Value >= PlaylistMinWidth)
            _lastPlaylistWidth = PlaylistColumn.Width.Value;

        // Speed is reapplied here only once the host is ready; before that, OnHostReady applies
        // it.
        if (_hostReady && _playerService is not null && _settings.DefaultPlaybackSpeed > 0)
            _playerService.SetSpeed(_settings.DefaultPlaybackSpeed);

        PlaylistColumn.Width = new GridLength(0);
        PlaylistSplitter.Visibility = Visibility.Collapsed;
        _isPlaylistVisible = false;

        if (!_settings.ShowPlaylistOnStartup)
        {
            PlaylistColumn.Width = new GridLength(0);
            PlaylistSplitter.Visibility = Visibility.Collapsed;
            _isPlaylistVisible = false;
        }
        else
        {
            PlaylistColumn.Width = new GridLength(PlaylistOpenWidth());
            PlaylistSplitter.Visibility = Visibility.Visible;
            _isPlaylistVisible = true;
        }

        // The proxy for the current source is recomputed, so a changed proxy setting affects what
        // is playing now.
        if (_hostReady && _playerService is not null && !string.IsNullOrEmpty(_currentPlayPath))
            _playerService.SetPlaybackProxy(ProxyFor(_currentPlayPath));

        _torrentPlayback?.ApplyRoot(_settings.TorrentFolder);
    }

    private void GridSplitter_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press time lets the release handler tell a quick click from a drag.
        _splitterMouseDownTime = DateTime.Now;
    }

    private void GridSplitter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press shorter than 220 ms is a click that toggles the playlist: it collapses the
        // column if it is open at least the minimum width, and otherwise reopens it at
        // PlaylistOpenWidth.
        if ((DateTime.Now - _splitterMouseDownTime).TotalMilliseconds < 220)
        {
            if (PlaylistColumn.Width.Value >= PlaylistMinWidth)
            {
                _lastPlaylistWidth = PlaylistColumn.Width.Value;
                PlaylistColumn.Width = new GridLength(0);
                _isPlaylistVisible = false;
            }
            else
            {
                PlaylistColumn.Width = new GridLength(PlaylistOpenWidth());
                PlaylistSplitter.Visibility = Visibility.Visible;
                _isPlaylistVisible = true;
            }
            return;
        }
        EnforcePlaylistMinWidth();
    }

    private void PlaylistSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Quick clicks are skipped here too, so the toggle just made by the click is not undone by
        // clamping.
        if ((DateTime.Now - _splitterMouseDownTime).TotalMilliseconds < 220) return;
        EnforcePlaylistMinWidth();
    }

    private double PlaylistOpenWidth()
    {
        // Uses the last width if it reached the minimum, otherwise the default, and then clamps to
        // the min–max range.
        double w = _lastPlaylistWidth >= PlaylistMinWidth ? _lastPlaylistWidth : PlaylistDefaultWidth;
        if (w < PlaylistMinWidth) w = PlaylistMinWidth;
        if (w > PlaylistMaxWidth) w = PlaylistMaxWidth;
        return w;
    }

    private void EnforcePlaylistMinWidth()
    {
        // Only pixel widths are adjusted, and a zero width counts as hidden and is left alone; a
        // dragged width is clamped into range and remembered.
        if (PlaylistColumn is null || PlaylistColumn.Width.GridUnitType != GridUnitType.Pixel)
            return;
        double w = PlaylistColumn.Width.Value;
        if (w <= 0) return;

        if (w < PlaylistMinWidth)
            w = PlaylistMinWidth;
        if (w > PlaylistMaxWidth)
            w = PlaylistMaxWidth;

        PlaylistColumn.Width = new GridLength(w);
        _lastPlaylistWidth = w;
        _isPlaylistVisible = true;
    }

    private void RefreshPlayingMarks()
    {
        if (PlaylistListBox is null) return;
        // Rows are assumed to line up index for index with _playlist, so exactly one row, the one
        // at _currentIndex, is marked as playing.
        for (int i = 0; i < PlaylistListBox.Items.Count; i++)
        {
            if (PlaylistListBox.Items[i] is PlaylistRow row)
                row.IsPlaying = i == _currentIndex;
        }
    }

    private void RememberDuration(double duration)
    {
        // Durations of one second or less are ignored, as are index or row mismatches.
        if (duration <= 1)
            return;
        if (_currentIndex < 0 || _currentIndex >= _playlist.Count)
            return;

        if (PlaylistListBox is null || _currentIndex >= PlaylistListBox.Items.Count)
            return;

        if (PlaylistListBox.Items[_currentIndex] is not PlaylistRow row) return;

        // Changes under half a second are dropped, so 120.2 stays when 120.5 is reported, while an
        // unset 0 becomes 3600. This avoids repeated writes and sync marks during playback.
        if (Math.Abs(row.Item.DurationSeconds - duration) < 0.5)
            return;

        row.Item.DurationSeconds = duration;
        row.Item.UpdatedUtc = DateTimeOffset.UtcNow;
        row.NotifyDuration();
        // Sync is marked dirty only outside initialization, which ApplySavedVolume brackets with
        // _isInitializing.
        if (!_isInitializing)
            NoteSyncDirty();
    }
}
