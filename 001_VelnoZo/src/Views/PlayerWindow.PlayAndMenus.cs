/*
 * Picks how a playlist entry is played and applies it to the libmpv-backed player, and handles the
 * playlist, subtitle and file menus of the player window. PlayFileAtIndex sorts an entry by source
 * (blocked share, YouTube, magnet, WebDAV, FTP, SMB share or local file) and parks it while the
 * video host is not ready. Otherwise it hands a resolved path, an optional HTTP header and an
 * optional connection hold to CommitPlayback, which starts playback and records it in settings.
 * Calls flagged fromControl report failure through _controlFailed and _controlNote instead of
 * dialogs, and startup resume calls stay silent. _playTicket lets the background FTP open see that
 * a newer play has started, _remotePlay holds the live remote connection, and the menu and
 * drag-drop handlers keep _playlist, the ListBox items and _currentIndex in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO.Pipes;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using Velopack;

namespace VelnoZo.Views;

/// <summary>
/// 播放器主窗口
/// </summary>
public partial class PlayerWindow : Window, IDropTarget
{
    /// <summary>
    /// A source counts as network when it is a UNC share path, a WebDAV playlist source or an FTP
    /// play URI. Null items and blank sources count as non-network, so callers can pass any
    /// playlist entry.
    /// </summary>
    private static bool IsNetworkSource(MediaItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Source))
            return false;
        return SmbLocation.IsUnc(item.Source)
            || WebDavLocation.IsPlaylistSource(item.Source)
            || FtpLocation.IsPlayUri(item.Source);
    }

    // 播放新文件,根据类型进入不同播放模式
    // index: 播放列表索引
    // startupResume: 是否启动续播模式
    // item 为空 / 路径为空：不放；fromControl 时交回原因。
    private void PlayFileAtIndex(int index, bool startupResume = false, bool fromControl = false)
    {
        // Each early exit taken for a control request sets _controlFailed and _controlNote so the
        // caller can report why. A bad index gets the same not-ready note as a missing player
        // service.
        if (index < 0 || index >= _playlist.Count)
        {
            if (fromControl)
            {
                _controlFailed = true;
                _controlNote = "播放器还没准备好";
            }
            return;
        }
        var item = _playlist[index];
        // 网络播放链还没连好时换了片，旧号的结果就别再用。
        var playTicket = ++_playTicket;
        // A non-empty string from DisabledCopy means the entry is blocked, and the same string is
        // the message shown. Control requests get it as the note, startup resume stays silent, and
        // a user click gets a notice posted through BeginInvoke, so it opens after the current
        // call returns.
        var blocked = FriendShare.DisabledCopy(item.ShareState);
        if (blocked.Length > 0)
        {
            if (fromControl)
            {
                _controlFailed = true;
                _controlNote = blocked;
            }
            else if (!startupResume)
            {
                var notice = blocked;
                Dispatcher.BeginInvoke(() => DarkNoticeWindow.Show(this, "好友分享", notice, "知道了"));
            }
            return;
        }
        // YouTube pages and IDs are routed before the player-service check, so they reach
        // PlayYouTubeItem even while _playerService is null.
        if (YouTubeVideo.IsPage(item.Source) || YouTubeVideo.TryGetId(item.Source, out _))
        {
            PlayYouTubeItem(index, item, startupResume);
            return;
        }

        if (_playerService == null)
        {
            if (fromControl)
            {
                _controlFailed = true;
                _controlNote = "播放器还没准备好";
            }
            return;
        }

        // 顺下一条的自动切换不算换片，不该清记忆
        if (!_autoEmbedHop)
            _embedHopUsed = false;
        _autoEmbedHop = false;

        // Until the video host is ready, nothing reaches the player and the source is parked
        // instead. A magnet or network source overwrites the single pending slot, while other
        // sources are appended to _pendingExternal. Several local requests therefore queue up, but
        // only the last network request survives.
        if (!_hostReady)
        {
            if (item.Kind == PlaybackSourceKind.Magnet)
            {
                _pendingControlPlay = fromControl;
                _pendingNetworkSource = item.Source;
                // 先出封面，等窗口就绪再起种子
                ShowMagnetCover(item);
            }
            else if (IsNetworkSource(item))
            {
                _pendingNetworkSource = item.Source;
            }
            else
            {
                _pendingExternal.Add(item.Source);
            }
            ShowVideoSurface();
            EnsureVideoHost();
            return;
        }

        // A normal play ends any startup resume still in progress, so a pending resume seek for
        // the old item is not applied to this one.
        if (!startupResume)
        {
            _startupResumeActive = false;
            _resumeSeekPending = false;
        }

        // A magnet already busy in a session is not restarted; its row and panel are brought
        // forward instead. Playback starts from it only when the torrent reports a ready stream
        // for this source and this is not a startup resume.
        if (item.Kind == PlaybackSourceKind.Magnet && MagnetSessionBusy(item.Source))
        {
            if (!startupResume)
                RevealPlaylistRow(index);
            FocusMagnetPanel(item);
            // 已经能播的就直接播
            if (!startupResume
                && _torrentPlayback != null
                && _torrentPlayback.TryGetReady(item.Source, out var ready))
                StartReadyMagnet(index, item, ready);
            return;
        }

        // Switching to any non-magnet entry tears down the magnet UI whenever a magnet is still
        // preparing or a torrent session is live.
        if (item.Kind != PlaybackSourceKind.Magnet
            && (_magnetPreparing || (_torrentPlayback?.HasLiveSession() == true)))
            CancelMagnetUi();

        if (WebDavLocation.IsPlaylistSource(item.Source))
        {
            // WebDAV resolution runs synchronously on this thread. On failure the auth message is
            // shown when there is one, otherwise a generic connection message. On success the
            // resolved browse URL and header go to CommitPlayback in place of the playlist source.
            if (!WebDavPlayback.TryResolve(item.Source, out var browseUrl, out var header, out var authFail))
            {
                FailNetworkPlay(item, startupResume,
                    string.IsNullOrEmpty(authFail) ? "没有连上。" : authFail, fromControl);
                return;
            }
            CommitPlayback(index, item, browseUrl, header, null, startupResume, network: true,
                fromControl: fromControl);
            return;
        }

        if (FtpLocation.IsPlayUri(item.Source))
        {
            // 连服务器、拿播放地址都要等网络，放到后台
            Task.Run(() =>
            {
                var ok = FtpPlayback.TryOpen(item.Source, out var httpUrl, out var hold, out var why);
                Dispatcher.BeginInvoke(() =>
                {
                    // A stale ticket means another play has started, so the connection hold is
                    // disposed and nothing is shown. Example: ticket 7 starts an FTP open, the
                    // user picks another item (ticket 8), and the late result for 7 is dropped.
                    if (playTicket != _playTicket)
                    {
                        hold?.Dispose();
                        return;
                    }
                    if (!ok)
                    {
                        hold?.Dispose();
                        FailNetworkPlay(item, startupResume,
                            string.IsNullOrEmpty(why)
                                ? "连不上这台服务器。"
                                : why,
                            fromControl);
                        return;
                    }
                    // On success the hold is passed on, and CommitPlayback becomes responsible for
                    // disposing it.
                    CommitPlayback(index, item, httpUrl, null, hold, startupResume, network: true,
                        fromControl: fromControl);
                });
            });
            return;
        }

        if (item.Kind == PlaybackSourceKind.Magnet)
        {
            if (startupResume)
            {
                // 启动续播不自动起种子
                return;
            }
            // The bot magnet fields are reset only for user-started plays; control requests leave
            // them as they are.
            if (!fromControl)
            {
                _botMagnet = false;
                _botMagnetIndex = null;
                _botMagnetName = null;
            }
            BeginBotMagnet(item);
            return;
        }

        if (item.Kind == PlaybackSourceKind.Empty)
        {
            // Empty entries stay in the playlist but are never played; the log line records the
            // kind.
            AppLog.Info("片单保留这条，当前窗口不播 " + item.Kind.ToString());
            if (fromControl)
            {
                _controlFailed = true;
                _controlNote = "这条地址还不能在窗口里播。";
            }
            else if (!startupResume)
            {
                DarkNoticeWindow.Show(this, "看看播放器", "这条地址还不能在窗口里播。", "知道了");
            }
            return;
        }

        if (item.Kind == PlaybackSourceKind.LocalFile && SmbLocation.IsUnc(item.Source))
        {
            // 共享先恢复一次连线，再看文件在不在
            WindowsSmbSession.TryRestoreIfUnc(item.Source,
                System.TimeSpan.FromSeconds(startupResume ? 2 : 4));
            if (!WindowsSmbSession.TryExists(item.Source,
                    System.TimeSpan.FromSeconds(startupResume ? 2 : 3)))
            {
                FailNetworkPlay(item, startupResume, "这个文件没有播起来。", fromControl);
                return;
            }
        }
        else if (item.Kind == PlaybackSourceKind.LocalFile && !File.Exists(item.Source))
        {
            if (fromControl)
            {
                _controlFailed = true;
                _controlNote = "这个文件没有播起来。";
            }
            else if (!startupResume)
            {
                DarkNoticeWindow.Show(this, "看看播放器", "这个文件没有播起来。", "知道了");
            }
            return;
        }

        // Every other entry, local files included, plays its own source path directly, with no
        // header, no hold and network off.
        CommitPlayback(index, item, item.Source, null, null, startupResume, network: false,
            fromControl: fromControl);
    }

    /// <summary>
    /// Applies a chosen path to the player: it syncs the list selection, resets per-item state,
    /// starts playback and updates settings. It owns hold from entry. Every early exit and every
    /// failure before adoption disposes it, and once AdoptRemotePlay takes it, the local reference
    /// is nulled so the catch block cannot dispose it twice.
    /// </summary>
    private void CommitPlayback(int index, MediaItem item, string mpvPath, string? header, IDisposable? hold,
        bool startupResume, bool network, bool fromControl = false)
    {
        if (_playerService == null || item == null || string.IsNullOrEmpty(mpvPath))
        {
            hold?.Dispose();
            return;
        }

        // The suppress flag is raised only while the selection is set from code, and the finally
        // block always lowers it, even if ScrollIntoView throws.
        _suppressPlaylistEvent = true;
        try
        {
            PlaylistListBox.SelectedIndex = index;
            PlaylistListBox.ScrollIntoView(PlaylistListBox.SelectedItem);
        }
        finally
        {
            _suppressPlaylistEvent = false;
        }
        // 换片时 A-B 循环归零
        try
        {
            // ClearABLoop failures are swallowed, so a loop that cannot be cleared never blocks
            // the new item.
            _playerService.ClearABLoop();
        }
        catch
        {
        }

        // Per-item counters are reset before playback starts; _sliderHoldSeconds uses NaN to mean
        // there is no held slider position.
        _currentIndex = index;
        _pauseReassertTicks = 0;
        _sliderHoldTicks = 0;
        _sliderHoldSeconds = double.NaN;
        ShowVideoSurface();
        EnsureVideoHost();

        // 换了别的片，进度从头算
        if (!startupResume && _settings != null && !string.Equals(
                item.Source, _settings.LastPlayedFilePath, StringComparison.OrdinalIgnoreCase))
        {
            // Progress is reset only when the source differs from the last played path, so
            // replaying the same file keeps its position. The sync mark is raised only when the
            // stored position was at least one second. For example, 0.4 s is zeroed quietly, while
            // 95 s is zeroed, stamped with a fresh UpdatedUtc and marked dirty.
            _settings.LastPlayedPosition = 0;
            if (Math.Abs(item.PositionSeconds) >= 1)
            {
                item.PositionSeconds = 0;
                item.UpdatedUtc = DateTimeOffset.UtcNow;
                NoteSyncDirty();
            }
            else
            {
                // 没跳动就只改记忆，免得无谓地碰同步档
                item.PositionSeconds = 0;
            }
        }

        // A default speed of zero or less leaves the current speed unchanged.
        if (_settings != null && _settings.DefaultPlaybackSpeed > 0)
        {
            _playerService.SetSpeed(_settings.DefaultPlaybackSpeed);
        }

        // committed records that the hold has been handed to AdoptRemotePlay, so the catch block
        // knows whether it still owns the hold.
        var committed = false;
        try
        {
            // The header is armed before Play so the new request carries it, and network sources
            // also get SetNetworkTimeout(60).
            ArmHttpHeader(header);
            if (network)
                _playerService.SetNetworkTimeout(60);
            // A YouTube page can still arrive here, either as the resolved path or as the item
            // source. It is diverted to PlayYouTubeItem, and the hold is disposed because this
            // path never adopts it.
            if (YouTubeVideo.IsPage(mpvPath) || YouTubeVideo.IsPage(item.Source))
            {
                hold?.Dispose();
                AppLog.Info("YouTube 网页不交给 libmpv");
                PlayYouTubeItem(index, item, startupResume);
                return;
            }
            _currentPlayPath = mpvPath;
            // Stream buffering applies only to network plays whose path is a loopback play URL.
            // For anything else, the stall, buffer cue and preroll state are cleared and the
            // download bar is repainted.
            _streamBuffer = network && MagnetVideos.IsLoopbackPlayUrl(mpvPath);
            bool bufferWarm = _streamBuffer && !startupResume;
            if (!_streamBuffer)
            {
                _cacheStalled = false;
                _bufferOsd = false;
                _magnetPreroll = false;
                SetBufferCue(false);
                PaintDownloadBar();
            }
            _applyVideoFit = true;
            _playerService.SetPlaybackProxy(ProxyFor(mpvPath));
            // Preroll is armed only when a stream is buffering and this is not a startup resume;
            // its start time is stamped in _magnetPrerollUtc.
            if (bufferWarm)
                _playerService.ArmMagnetPreroll(4);
            _magnetPreroll = bufferWarm;
            if (bufferWarm)
                _magnetPrerollUtc = DateTime.UtcNow;
            // The second argument uses the non-short-circuit | on two bools, so it is true when
            // either startup resume or buffer warm-up applies.
            _playerService.Play(mpvPath, startupResume | bufferWarm);
            // A new hold replaces the old one. With no new hold but a leftover _remotePlay,
            // AdoptRemotePlay(null) disposes the leftover, so an earlier item's connection does
            // not outlive its item.
            if (hold != null || _remotePlay != null)
            {
                AdoptRemotePlay(hold);
                committed = true;
                hold = null;
            }
            // Volume and fit are reapplied after Play, from the slider and from the remembered
            // fit.
            _playerService.SetVolume((int)VolumeSlider.Value);
            _playerService.SetVideoFit(_videoFit);
            // The toast prefers the display name, then the file name for local files, then the raw
            // source when it is exactly what was played, and otherwise a redacted source. Example:
            // a nameless WebDAV entry resolved to a different browse URL shows
            // MediaSourceParser.Redact(item.Source).
            var toast = item.DisplayName;
            if (string.IsNullOrWhiteSpace(toast))
            {
                toast = item.Kind == PlaybackSourceKind.LocalFile
                    ? Path.GetFileName(item.Source)
                    : string.Equals(mpvPath, item.Source, StringComparison.Ordinal)
                        ? item.Source
                        : MediaSourceParser.Redact(item.Source);
            }
            _playerService.ShowText(toast, 2500);
        }
        catch (Exception ex)
        {
            // The hold is disposed here only if it was not yet adopted, and ReleaseRemotePlay
            // drops whatever is held now. Resume flags are cleared so no pending resume seek
            // targets a failed item. Startup resume failures are only logged.
            if (!committed)
                hold?.Dispose();
            ReleaseRemotePlay();
            AppLog.Error("没有播起来 " + ex.Message);
            _startupResumeActive = false;
            _resumeSeekPending = false;
            if (!startupResume)
            {
                if (fromControl)
                {
                    _controlFailed = true;
                    _controlNote = "这个文件没有播起来。";
                    ShowLightToast(_controlNote, 2200);
                }
                else if (network)
                    FailNetworkPlay(item, startupResume: false, "这个文件没有播起来。");
                else
                    DarkNoticeWindow.Show(this, "看看播放器", "这个文件没有播起来。", "知道了");
            }
            return;
        }
        AppLog.Info("播放 " + item.Source);
        if (!startupResume)
        {
            // 新片进度条从零开始
            if (ProgressSlider.Value > 0)
                ProgressSlider.Value = 0;
        }
        // The timers start only after a successful Play, so failed attempts leave progress updates
        // and position saving as they were.
        _progressTimer.Start();
        _savePositionTimer.Start();
        // WebDAV playlist sources are kept out of the recent files list; every other played source
        // is added.
        if (!WebDavLocation.IsPlaylistSource(item.Source))
            AddToRecentFiles(item.Source);
        SetWindowTitle(item);
        RefreshPlayingMarks();
        
        // Settings record the source and index. The position is copied from the item only for
        // normal plays, so a startup resume keeps the position it was restored with.
        if (_settings != null)
        {
            _settings.LastPlayedFilePath = item.Source;
            _settings.LastPlayedIndex = index;
            if (!startupResume)
                _settings.LastPlayedPosition = item.PositionSeconds;
        }

        // Startup resume opens the file paused, and _startupResumeActive stays set only while a
        // resume seek is still pending.
        if (startupResume)
        {
            try { _playerService.Pause(); } catch { }
            SetPlayGlyph(false);
            if (!_resumeSeekPending)
                _startupResumeActive = false;
        }
        else if (_magnetPreroll)
        {
            // 缓冲够了内部会放行
            SetPlayGlyph(false);
            NoteMagnetBuffer(0, 0);
        }
        else
        {
            SetPlayGlyph(true);
        }
        try
        { 
            // Subtitle scale is reset for every new item, and automatic subtitle loading is tried
            // only for local files. Errors here are ignored so they never undo a start that has
            // already succeeded.
            _playerService.ResetSubtitleScale();
            if (item.Kind == PlaybackSourceKind.LocalFile)
            {
                _playerService.TryLoadSubtitleAutomatically(item.Source);
            }
        }
        catch
        {
        }
    }

    private void FailNetworkPlay(MediaItem item, bool startupResume, string message, bool fromControl = false)
    {
        // Startup resume failures stay silent and only clear resume state. Control requests get
        // the message as a note plus a short toast, and other failures open a notice titled by
        // source type. An empty message falls back to the generic one.
        AppLog.Info("没有播起来");
        if (startupResume)
        {
            _startupResumeActive = false;
            _resumeSeekPending = false;
            return;
        }
        if (fromControl)
        {
            _controlFailed = true;
            _controlNote = string.IsNullOrEmpty(message) ? "这个文件没有播起来。" : message;
            ShowLightToast(_controlNote, 2200);
            return;
        }
        DarkNoticeWindow.Show(this, NetworkNoticeTitle(item), string.IsNullOrEmpty(message) ? "这个文件没有播起来。" : message, "知道了");
    }

    private static string NetworkNoticeTitle(MediaItem item)
    {
        // The title is chosen in the order FTP, SMB, WebDAV, and a WebDAV root found in the
        // catalog with the AList role gets the domestic-cloud title. Only IO, access and
        // invalid-operation errors from the catalog are caught. Any source that matches none of
        // these is also titled WebDAV.
        if (item == null || string.IsNullOrWhiteSpace(item.Source))
            return "看看播放器";
        if (FtpLocation.IsPlayUri(item.Source))
            return "FTP/SFTP";
        if (SmbLocation.IsUnc(item.Source))
            return "网络共享";
        if (WebDavLocation.TryParsePlaylist(item.Source, out var root, out _))
        {
            try
            {
                var rec = WebDavStores.OpenCatalog().Find(root);
                if (rec != null && WebDavLocation.NormalizeRole(rec.Role) == WebDavLocation.RoleAlist)
                    return "国内网盘";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // 目录没读到就按 WebDAV 报错
            }
            return "WebDAV";
        }
        return "WebDAV";
    }

    /// <summary>一条片要带好几片 CDN 头时，不贴上一片的 headers。</summary>
    private void ArmHttpHeader(string? header)
    {
        // _httpHeaderSet tracks whether the player currently carries a header. An item without a
        // header therefore clears the fields only when an earlier item set them, and otherwise
        // makes no header call at all.
        if (string.IsNullOrEmpty(header))
        {
            if (!_httpHeaderSet)
                return;
            _playerService.SetHttpHeaderFields(null);
            _httpHeaderSet = false;
            return;
        }
        _playerService.SetHttpHeaderFields(header);
        _httpHeaderSet = true;
    }

    /// <summary>
    /// 接管这次播放要保持的远程连接，换下来的旧连接释放掉。
    /// </summary>
    private void AdoptRemotePlay(IDisposable? next)
    {
        // Disposal is skipped when the same object is adopted again, so re-adopting the current
        // hold keeps it open.
        var old = _remotePlay;
        _remotePlay = next;
        if (!ReferenceEquals(old, next))
            old?.Dispose();
    }

    /// <summary>
    /// 释放当前播放保持的远程连接。
    /// </summary>
    private void ReleaseRemotePlay()
    {
        // The field is cleared before Dispose, so a later call finds nothing left to dispose.
        var hold = _remotePlay;
        _remotePlay = null;
        hold?.Dispose();
    }

    private void OpenHomeShareAndPlay()
    {
        // A UNC pick takes precedence over SelectedSource. It is added as a local file that does
        // not allow stream recording, with the file name from the UNC path as the fallback display
        // name.
        var win = new HomeShareBrowserWindow { Owner = this };
        if (win.ShowDialog() != true)
            return;
        // 选中的共享夹网址直接交给播放器
        if (!string.IsNullOrWhiteSpace(win.SelectedUnc))
        {
            PlayAddedItem(new MediaItem
            {
                Kind = PlaybackSourceKind.LocalFile,
                Source = win.SelectedUnc,
                DisplayName = string.IsNullOrWhiteSpace(win.SelectedName)
                    ? Path.GetFileName(win.SelectedUnc)
                    : win.SelectedName,
                AllowsStreamRecord = false,
                UpdatedUtc = DateTimeOffset.UtcNow
            });
            return;
        }
        if (string.IsNullOrWhiteSpace(win.SelectedSource))
            return;
        // WebDAV 片单地址直接播放；其余 URL 退到整条解析
        if (WebDavLocation.IsPlaylistSource(win.SelectedSource))
        {
            PlayAddedItem(WebDavLocation.ToMediaItem(win.SelectedSource, win.SelectedName));
            return;
        }
        // Sources that are not WebDAV playlist URLs go through the full parser, and its error
        // text, or a generic one, is shown when it yields no item.
        var result = MediaSourceParser.Parse(win.SelectedSource);
        if (!result.Ok || result.Item == null)
        {
            DarkNoticeWindow.Show(this, "打开远程连接", string.IsNullOrEmpty(result.Error) ? "这个文件不能播放。" : result.Error, "知道了");
            return;
        }
        // 选中的名字写进片单显示名
        if (!string.IsNullOrWhiteSpace(win.SelectedName))
            result.Item.DisplayName = win.SelectedName;
        PlayAddedItem(result.Item);
    }

    /// <summary>国内网盘走 WebDAV 浏览窗，角色是 AList。</summary>
    private void OpenChinaCloudAndPlay()
    {
        OpenWebDavBrowser(WebDavLocation.RoleAlist);
    }

    /// <summary>同一个浏览窗，AList 进就带「国内网盘」标记，各存各的。</summary>
    private void OpenWebDavBrowser(string role)
    {
        // The role is passed to the browser window; a cancelled dialog or a blank selection does
        // nothing.
        var win = new WebDavBrowserWindow(role) { Owner = this };
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(win.SelectedSource))
            return;
        PlayAddedItem(WebDavLocation.ToMediaItem(win.SelectedSource, win.SelectedName));
    }

    /// <summary>加进片单并立刻播放。</summary>
    private void PlayAddedItem(MediaItem? item)
    {
        // A negative index from AddMedia means nothing was added. Settings are saved before the
        // play call, so the new entry is stored even if playback then fails.
        if (item == null || string.IsNullOrWhiteSpace(item.Source))
        {
            DarkNoticeWindow.Show(this, "看看播放器", "这个文件不能播放。", "知道了");
            return;
        }
        // 片单里顺着排，不另开窗口
        int at = AddMedia(item, true);
        if (at < 0)
        {
            DarkNoticeWindow.Show(this, "看看播放器", "没有放进片单。", "知道了");
            return;
        }
        SaveSettings();
        PlayFileAtIndex(at);
    }

    /// <summary>播放下一个。到末尾回到第一条。</summary>
    private void PlayNext()
    {
        // Without shuffle the index wraps, so entry 4 of 5 goes to 0. With shuffle, a pick is
        // drawn from every entry except the current one: with count 5 and current 2, Next(4) gives
        // 0 to 3, and values from 2 up shift by one, giving 0, 1, 3 or 4. With no current item
        // (-1), any of the 5 can come.
        if (_playlist.Count == 0) return;
        var nextIndex = _currentIndex + 1;
        if (nextIndex >= _playlist.Count)
            nextIndex = 0;
        if (_shuffle && _playlist.Count > 1)
        {
            nextIndex = Random.Shared.Next(_currentIndex < 0 ? _playlist.Count : _playlist.Count - 1);
            if (_currentIndex >= 0 && nextIndex >= _currentIndex) nextIndex++;
        }
        _playerService.ClearABLoop();
        PlayFileAtIndex(nextIndex);
    }

    /// <summary>播放上一个。到头是回到最后一条。</summary>
    private void PlayPrevious()
    {
        // Previous ignores shuffle, and from index 0 or -1 it wraps to the last entry.
        if (_playlist.Count == 0) return;
        var prevIndex = _currentIndex - 1;
        if (prevIndex < 0)
            prevIndex = _playlist.Count - 1;
        _playerService.ClearABLoop();
        PlayFileAtIndex(prevIndex);
    }

    private void OpenSettingsFolder()
    {
        // The folder is ApplicationData\VelnoZo, and Explorer is opened on it only if it exists.
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelnoZo");
        if (Directory.Exists(appData))
        {
            Process.Start("explorer.exe", appData);
        }
        else
        {
            DarkNoticeWindow.Show(this, "看看播放器", "配置文件目录不存在", "知道了");
        }
    }
    // 右键片单前，把选择移到被点的行。
    // 右键选中一片后，「删除」「分享给朋友」都照这条走，不用另起一套片单。
    private void PlaylistContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The handler hit-tests under the mouse and climbs visual parents until it reaches a
        // ListBoxItem. The selection changes only if that row is not already selected, so
        // right-clicking inside a multi-selection keeps the whole selection for delete and share.
        if (PlaylistListBox == null) return;
        var element = PlaylistListBox.InputHitTest(Mouse.GetPosition(PlaylistListBox)) as DependencyObject;
        while (element != null && element is not System.Windows.Controls.ListBoxItem)
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        if (element is System.Windows.Controls.ListBoxItem lbi && !lbi.IsSelected)
            PlaylistListBox.SelectedItem = lbi.Content;
    }

    // ========== 菜单栏处理器 ==========
    private void MenuItem_ShareWithFriends_Click(object sender, RoutedEventArgs e)
    {
        ShowFriendShare(SelectedPlaylistItems(), true, null, false, false);
    }
    private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
    {
        // Selected entries can be PlaylistRow wrappers or bare MediaItem objects, and both resolve
        // to the underlying MediaItem.
        var toDelete = new List<MediaItem>();
        foreach (var obj in PlaylistListBox.SelectedItems)
        {
            if (obj is PlaylistRow gr)
                toDelete.Add(gr.Item);
            else if (obj is MediaItem m)
                toDelete.Add(m);
        }

        if (toDelete.Count == 0) return;

        // The playing source is captured before removal, because indices shift once entries are
        // removed.
        string? playingSrc = _currentIndex >= 0 && _currentIndex < _playlist.Count
            ? _playlist[_currentIndex].Source
            : null;

        bool deletedCurrent = false;
        int firstRemoved = _playlist.Count;
        // Walking backward keeps lower indices valid while RemoveAt runs, and _playlist and the
        // ListBox lose the same index each time, so they stay aligned. The playing item counts as
        // deleted when any removed entry has the same source, compared case-insensitively.
        for (int i = _playlist.Count - 1; i >= 0; i--)
        {
            if (!toDelete.Contains(_playlist[i])) continue;
            if (i < firstRemoved) firstRemoved = i;
            if (playingSrc != null && string.Equals(
                    _playlist[i].Source, playingSrc, StringComparison.OrdinalIgnoreCase))
                deletedCurrent = true;
            _playlist.RemoveAt(i);
            PlaylistListBox.Items.RemoveAt(i);
        }
        // 删掉中间的片，后面的顺序号要重写
        if (firstRemoved < _playlist.Count)
            StampOrder(firstRemoved, _playlist.Count - 1);
        // The removed items are handed to RememberDeleted, then the count text and the empty state
        // are refreshed.
        RememberDeleted(toDelete);
        PlaylistCountText.Text = $"({_playlist.Count})";
        UpdatePlaylistEmpty();

        // Deleting the playing entry stops playback and resets the UI. Otherwise _currentIndex is
        // looked up again by source because it may have shifted; for example, playing index 5
        // moves to 3 after entries 1 and 3 are deleted.
        if (deletedCurrent)
        {
            try { _playerService?.Stop(); } catch { }
            _progressTimer.Stop();
            _currentIndex = -1;
            SetPlayGlyph(playing: false);
            SetWindowTitle(null);
            RefreshPlayingMarks();
            ProgressSlider.Value = 0;
            CurrentTimeText.Text = "00:00";
            
        }
        else if (playingSrc != null)
        {
            _currentIndex = PlaylistRestore.IndexOf(_playlist, playingSrc);
        }

        // A negative current index, from deletion or from a failed lookup, switches the view to
        // the empty state.
        if (_currentIndex < 0)
            ShowPlaybackEmpty();

        RefreshPlayingMarks();
        RefreshLanItems();
        SaveSettings();
    }

    private void MenuItem_ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (!DarkNoticeWindow.Confirm(this, "确认", "确定要清空整个播放列表吗？", "清空", "取消")) return;
        
        // ToList copies the entries before Clear, so RememberDeleted receives them and not an
        // emptied list.
        RememberDeleted(_playlist.ToList());
        _playlist.Clear();
        PlaylistListBox.Items.Clear();
        PlaylistCountText.Text = "(0)";
        UpdatePlaylistEmpty();
        RefreshLanItems();
        
        _currentIndex = -1;
        try { _playerService?.Stop(); } catch { }
        _progressTimer.Stop();
        SetPlayGlyph(playing: false);
        SetWindowTitle(null);
        ShowPlaybackEmpty();
        RefreshPlayingMarks();
        // LastPlayedIndex is set to -1 to match the emptied list before settings are saved.
        if (_settings != null) _settings.LastPlayedIndex = -1;
        SaveSettings();
    }

    private void MenuItem_LoadSubtitle_Click(object sender, RoutedEventArgs e)
    {
        // Subtitles need a current item. The file is picked through ShowAbovePlayer and loaded
        // only when the dialog returns true.
        if (_currentIndex < 0)
        {
            DarkNoticeWindow.Show(this, "看看播放器", "先播放片子，再加载字幕", "知道了");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "字幕文件|*.srt;*.ass;*.ssa;*.vtt;*.sub|所有文件|*.*"
        };
        if (ShowAbovePlayer(() => dialog.ShowDialog(this) == true))
        {
            _playerService.LoadSubtitle(dialog.FileName);
        }
    }

    private void MenuItem_SubDelayPlus_Click(object sender, RoutedEventArgs e)
    {
        // Each click moves the subtitle delay by 0.5 from its current value, so 1.0 becomes 1.5;
        // the minus step can go below zero.
        var delay = _playerService.GetSubtitleDelay();
        _playerService.SetSubtitleDelay(delay + 0.5);
    }

    private void MenuItem_SubDelayMinus_Click(object sender, RoutedEventArgs e)
    {
        var delay = _playerService.GetSubtitleDelay();
        _playerService.SetSubtitleDelay(delay - 0.5);
    }

    private void MenuItem_ResetSubDelay_Click(object sender, RoutedEventArgs e)
    {
        _playerService.SetSubtitleDelay(0);
    }

    private void MenuItem_SubtitleSizeSmall_Click(object sender, RoutedEventArgs e)
    {
        // The size menu uses fixed subtitle scales of 0.6, 1.0, 1.5 and 2.0, where 1.0 is normal
        // size.
        _playerService.SetSubtitleScale(0.6);
    }

    private void MenuItem_SubtitleSizeNormal_Click(object sender, RoutedEventArgs e)
    {
        _playerService.SetSubtitleScale(1.0);
    }

    private void MenuItem_SubtitleSizeLarge_Click(object sender, RoutedEventArgs e)
    {
        _playerService.SetSubtitleScale(1.5);
    }

    private void MenuItem_SubtitleSizeExtraLarge_Click(object sender, RoutedEventArgs e)
    {
        _playerService.SetSubtitleScale(2.0);
    }
    // 片单拖动走 DragDrop，附 DropTargetAdorner 按插入条引导。

    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        // Dropped file paths (string[]) are accepted as a copy, and playlist rows are accepted as
        // a move shown with an insert adorner. Any other data sets no effect.
        if (dropInfo.Data is string[])
        {
            dropInfo.Effects = DragDropEffects.Copy;
        }
        else if (dropInfo.Data is PlaylistRow || dropInfo.Data is MediaItem)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            dropInfo.Effects = DragDropEffects.Move;
        }
    }
    // 按 InsertIndex 算落点。
    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        // 外部文件放入片单窗口，入口在 DropVideos
        if (dropInfo.Data is string[] droppedPaths)
        {
            DropVideos(droppedPaths);
            return;
        }
        if (!(dropInfo.Data is PlaylistRow) && !(dropInfo.Data is MediaItem))
            return;
        // Without drag info the source index is -1. TryMove decides whether the move is valid from
        // the count, source, insert point and current index, and it also returns the adjusted
        // current index.
        int fromIdx = dropInfo.DragInfo?.SourceIndex ?? -1;
        if (!PlaylistOrder.TryMove(
                _playlist.Count, fromIdx, dropInfo.InsertIndex, _currentIndex,
                out var toIdx, out var newCurrent))
            return;

        // The ListBox entry is removed and reinserted at the same indices as the _playlist move,
        // so both stay aligned. Only the rows between source and target get their order restamped;
        // for example, moving 6 to 2 restamps 2 through 6.
        var item = PlaylistListBox.Items[fromIdx];
        PlaylistOrder.Move(_playlist, fromIdx, toIdx);
        PlaylistListBox.Items.RemoveAt(fromIdx);
        PlaylistListBox.Items.Insert(toIdx, item);
        _currentIndex = newCurrent;
        int a = Math.Min(fromIdx, toIdx), z = Math.Max(fromIdx, toIdx);
        StampOrder(a, z);
        RefreshPlayingMarks();

        SaveSettings();
        PlaylistListBox.SelectedIndex = toIdx;
    }

    public void PlayFileFromCommandLine(string filePath)
    {
        // Only existing local files are played from the command line, and anything else Adopt
        // returns is ignored.
        var item = PlaylistRestore.Adopt(filePath);
        if (item == null
            || item.Kind != PlaybackSourceKind.LocalFile
            || !File.Exists(item.Source))
            return;
        // 同一路径是续播，别清掉进度
        if (_settings != null
            && !string.Equals(item.Source, _settings.LastPlayedFilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            _settings.LastPlayedFilePath = item.Source;
            _settings.LastPlayedPosition = 0;
            item.PositionSeconds = 0;
        }
        // The adopted item is added to the playlist and played only when AddMedia returns a valid
        // index.
        int idx = AddMedia(item, true);
        if (idx >= 0) PlayFileAtIndex(idx);
    }

    private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
    {
        RequestExit();
    }

    private void MenuItem_SetAsDefaultPlayer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Registration errors are reported in a notice that includes the exception message.
            FileAssociationHelper.RegisterFileAssociations();
            DarkNoticeWindow.Show(this, "提示",
                $"已成功注册！\n\nVelnoZo 现在会出现在「打开方式」列表中。\n如需设为默认播放器，请按以下步骤操作：\n\n1. 右键任意 .mp4 或 .mkv 文件 → 属性 → 更改\n2. 或者去「设置 → 应用 → 默认应用」中手动设置",
                "知道了");
        }
        catch (Exception ex)
        {
            DarkNoticeWindow.Show(this, "错误", $"设置失败：{ex.Message}", "知道了");
        }
    }
    private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow { Owner = this };
        // The Closed handler is attached before ShowDialog. After the window closes, settings are
        // reloaded from storage, the playlist is persisted and the settings are reapplied, so
        // edits made in the window take effect.
        win.Closed += (_, _) =>
        {
            _settings = AppSettings.Load();
            PersistPlaylist();
            ApplySettings();
        };
        win.ShowDialog();
    }
    private void MenuItem_OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // 文件夹对话框挂在播放器窗口上，免得被压在下面。
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "请选择包含视频文件的文件夹",
                ShowNewFolderButton = false
        };
        // The window handle is wrapped as a native owner so the folder dialog is parented to the
        // player.
        var folderOwner = new NativeDialogOwner(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (ShowAbovePlayer(() => dialog.ShowDialog(folderOwner)) == System.Windows.Forms.DialogResult.OK)
        {
            // 只看这一层，不钻子文件夹
            var folderPath = dialog.SelectedPath;
            // There is one GetFiles call per pattern, so files are grouped by extension in this
            // order. files[0] is therefore the first match of the earliest pattern that found
            // anything, and that entry starts playing after all files are added.
            var exts = new[] { "*.mp4", "*.mkv", "*.avi", "*.mov", "*.flv", "*.wmv", "*.m4v", "*.ts", "*.mpg", "*.mpeg" };
            var files = new List<string>();
            foreach (var ext in exts)
            {
                files.AddRange(Directory.GetFiles(folderPath, ext, SearchOption.TopDirectoryOnly));
            }

            if (files.Count == 0)
            {
                DarkNoticeWindow.Show(this, "看看播放器", "这个文件夹里没有可播放的影片。", "知道了");
                return;
            }

            foreach (var file in files)
            {
                AddToPlaylist(file);
            }

            var first = PlaylistRestore.IndexOf(_playlist, files[0]);
            if (first >= 0)
            {
                PlayFileAtIndex(first);
            }
        }
    }

    private void SetPlaybackSpeed(double speed)
    {
        _playerService.SetSpeed(speed);
    }
}
