/*
 * Hands a prepared magnet stream to the player, answers remote-control commands with JSON text,
 * and runs LAN sharing and friend file sending for the player window. Control commands read a
 * parsed JSON body and return the envelope built by Ok or Fail, with StatusObject, PlaylistObject
 * or TracksObject as the result. Magnet, LAN and file-pick entry points can be reached off the UI
 * thread; they re-post or block on the Dispatcher before touching window state. Shared fields such
 * as _magnetPreparing, _botMagnet and _controlNote tie magnet progress to the status JSON. _lan,
 * _lanItems and _lanSending hold the sharing server, its last item snapshot and a
 * one-send-at-a-time guard.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MonoTorrent;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
    /// <summary>
    /// Clears the preparing and bot flags before anything else, so every exit path leaves them off.
    /// A file already on disk goes to TakeOverFinishedMagnet. Any other URL is committed as
    /// streaming playback, and the row is marked playable only if CommitPlayback did not set
    /// _controlFailed.
    /// </summary>
    private void StartReadyMagnet(int index, MediaItem item, MagnetOpenResult? result)
    {
        _magnetPreparing = false;
        _botMagnet = false;
        if (result is null)
        {
            SetPlayGlyph(false);
            // With no result, the magnet cover stays up only while the torrent session still has
            // tasks; otherwise it is hidden.
            if (_torrentPlayback is null || _torrentPlayback.Tasks.Count == 0)
                HideMagnetCover();
            else
                RefreshMagnetVisual();
            return;
        }

        if (result is null || item is null)
            return;
        if (!MagnetVideos.CanHandToPlayer(result.PlayUrl))
        {
            AppLog.Error("磁力没有交给播放器");
            SetPlayGlyph(false);
            RefreshMagnetVisual();
            _controlNote = "还没能开始播放。请再试一次。";
            ShowLightToast(_controlNote, 2200);
            return;
        }

        AppLog.Info("磁力已交给播放器");
        // Callers may pass a negative index. The item is then looked up in the playlist, and if it
        // is still not found, the passed item itself is used below.
        if (index < 0)
            index = IndexOfItem(item);
        // An in-range index picks the stored playlist entry, so the rename and sync below change
        // the list's own object.
        var media = index >= 0 && index < _playlist.Count ? _playlist[index] : item;
        if (media is null || _playerService is null)
        {
            RefreshMagnetVisual();
            return;
        }

        if (MagnetVideos.IsExistingLocalFile(result.PlayUrl))
        {
            // fullyRead stays true unless the torrent session reports this source as finished
            // locally. In that case its file-check result replaces the default.
            var fullyRead = true;
            if (_torrentPlayback is not null
                && _torrentPlayback.TryFinishedLocal(media.Source, out _, out _, out var checkedFiles))
                fullyRead = checkedFiles;
            TakeOverFinishedMagnet(
                index,
                media,
                result.PlayUrl,
                result.FileName,
                media.PositionSeconds,
                autoPlay: true,
                fullyRead,
                true);
            return;
        }

        // Renames only when the torrent gives a non-blank name that differs ordinally. UpdatedUtc
        // and NoteSyncDirty mark the change for syncing, and the row is redrawn only when there is
        // a row index.
        if (!string.IsNullOrWhiteSpace(result.FileName) &&
            !string.Equals(media.DisplayName, result.FileName, StringComparison.Ordinal))
        {
            media.DisplayName = result.FileName;
            media.UpdatedUtc = DateTimeOffset.UtcNow;
            NoteSyncDirty();
            if (index >= 0)
                RefreshRow(index);
        }

        // Reset first, so the check after CommitPlayback sees only a failure raised by this call.
        _controlFailed = false;
        var streamReady = MagnetVideos.IsLoopbackPlayUrl(result.PlayUrl);
        CommitPlayback(index, media, result.PlayUrl, null, null, false, streamReady, fromControl: true);
        if (_controlFailed)
        {
            RefreshMagnetVisual();
            return;
        }
        // Falls back to the item's display name when the torrent result carries no file name.
        MarkMagnetPlayable(string.IsNullOrWhiteSpace(result.FileName) ? media.DisplayName : result.FileName);
    }

    /// <summary>
    /// Each pending run is cancelled and then disposed. An ObjectDisposedException from Cancel is
    /// ignored and Dispose still runs. The torrent session's CancelAsync is started but not
    /// awaited.
    /// </summary>
    private void CancelMagnetUi()
    {
        _magnetPreparing = false;
        _magnetPreroll = false;
        _botMagnet = false;
        foreach (var run in _magnetRuns.Values)
        {
            try
            {
                run.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            run.Dispose();
        }

        _magnetRuns.Clear();
        _torrentPlayback?.CancelAsync();
        HideMagnetCover();
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread it re-posts itself with BeginInvoke and returns,
    /// and a dispatcher that refuses the post is ignored. Only the magnet whose hash is in focus
    /// may change the note. Empty text keeps the old note but still refreshes the visual.
    /// </summary>
    private void ShowMagnetPulse(string hash, string text)
    {
        if (_closing || string.IsNullOrEmpty(hash))
            return;
        if (!Dispatcher.CheckAccess())
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() => ShowMagnetPulse(hash, text)));
            }
            catch (InvalidOperationException)
            {
            }
            return;
        }

        if (!string.Equals(_magnetFocusHash, hash, StringComparison.Ordinal))
            return;
        if (!string.IsNullOrEmpty(text))
            _controlNote = text;
        RefreshMagnetVisual();
    }

    /// <summary>
    /// Returns null, meaning no pick, when closing, when there are no choices, or when a
    /// cross-thread Invoke throws. Off the UI thread the caller blocks until the pick is made.
    /// </summary>
    private MagnetFilePick? ChooseMagnetFile(IReadOnlyList<MagnetFileChoice> choices)
    {
        if (_closing || choices is null || choices.Count == 0)
            return null;
        if (!Dispatcher.CheckAccess())
        {
            try
            {
                return Dispatcher.Invoke(() => ChooseMagnetFile(choices));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // A single file is picked without showing the dialog.
        if (choices.Count == 1)
            return new MagnetFilePick(choices[0].Index, new[] { choices[0].Index });
        // A bot result of -1 means the requested file was not found, so the pick is cancelled. A
        // null result means the bot named nothing, and the dialog is shown.
        if (_botMagnet)
        {
            var chosenByBot = SpecifiedBotMagnet(choices);
            if (chosenByBot.HasValue)
                return chosenByBot.Value < 0 ? null : new MagnetFilePick(chosenByBot.Value, new[] { chosenByBot.Value });
        }

        // The overlay is held only while the modal dialog is open; finally releases it even if
        // ShowDialog throws.
        HoldMagnetOverlay();
        try
        {
            var window = new MagnetFileWindow(choices) { Owner = this };
            return window.ShowDialog() == true ? window.Pick : null;
        }
        finally
        {
            ReleaseMagnetOverlay();
        }
    }

    /// <summary>
    /// Once either an index or a name is pending, all three bot fields are cleared, so a request
    /// applies to one pick only. An index must match exactly. A name is tried first as a
    /// case-insensitive full match, then as the first case-insensitive substring match. For
    /// example, name "ep2" against "Show.EP2.mkv" fails the first test and matches the second.
    /// </summary>
    private int? SpecifiedBotMagnet(IReadOnlyList<MagnetFileChoice> choices)
    {
        var index = _botMagnetIndex;
        var name = _botMagnetName;
        if (!index.HasValue && string.IsNullOrWhiteSpace(name))
            return null;

        _botMagnet = false;
        _botMagnetIndex = null;
        _botMagnetName = null;
        MagnetFileChoice? match = null;
        if (index.HasValue)
        {
            match = choices.FirstOrDefault(choice => choice.Index == index.Value);
        }
        else
        {
            match = choices.FirstOrDefault(choice =>
                string.Equals(choice.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                match = choices.FirstOrDefault(choice =>
                    choice.Name.Contains(name!, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (match is null)
        {
            _controlNote = "磁力里没有这段影片。";
            ShowLightToast(_controlNote, 2200);
            return -1;
        }

        _controlNote = "播放 " + match.Name;
        ShowLightToast(_controlNote, 2200);
        return match.Index;
    }

    /// <summary>
    /// Updates the play glyph and the pause mark, then returns the fresh status.
    /// </summary>
    private string PauseFromControl()
    {
        if (_playerService is null)
            return Fail("播放器还没准备好");
        _playerService.Pause();
        SetPlayGlyph(false);
        ShowPauseMark(false);
        return Ok(StatusObject());
    }

    /// <summary>
    /// With a live torrent session, resuming the download then play is started but not awaited, so
    /// the returned status shows the state at that moment.
    /// </summary>
    private string ResumeFromControl()
    {
        if (_torrentPlayback is { } liveTorrent && liveTorrent.HasLiveSession())
        {
            ResumeMagnetDownloadThenPlayAsync(suppressOsd: false);
            return Ok(StatusObject());
        }
        _pauseReassertTicks = 0;
        if (_playerService is null)
            return Fail("播放器还没准备好");
        // A seek held back from startup is applied before resuming, and errors from it are
        // ignored.
        if (_resumeSeekPending)
        {
            try
            {
                _playerService.Seek(_pendingSeekSeconds);
            }
            catch
            {
            }
        }
        // Cleared whether or not the seek above succeeded, so a failed pending seek is not
        // retried.
        _resumeSeekPending = false;
        _startupResumeActive = false;
        _playerService.Resume();
        _progressTimer.Start();
        SetPlayGlyph(true);
        return Ok(StatusObject());
    }

    private string ToggleFromControl()
    {
        TogglePlayPause();
        return Ok(StatusObject());
    }

    /// <summary>
    /// Tears down magnet runs and the torrent session through CancelMagnetUi before stopping the
    /// player. Stop errors are ignored, so the glyph and pause mark are always reset.
    /// </summary>
    private string StopFromControl()
    {
        CancelMagnetUi();
        try
        {
            _playerService?.Stop();
        }
        catch
        {
        }
        SetPlayGlyph(false);
        DisarmPauseMark();
        return Ok(StatusObject());
    }

    private string SeekFromControl(JsonElement body)
    {
        if (_playerService is null)
            return Fail("播放器还没准备好");
        // "delta" wins over "seconds" and is relative to the current position. For example,
        // position 100 with delta -15 seeks to 85, and SeekToSeconds then clamps it.
        if (body.TryGetProperty("delta", out var delta) && delta.TryGetDouble(out var step))
        {
            SeekToSeconds(_playerService.GetPosition() + step);
            return Ok(StatusObject());
        }
        if (!body.TryGetProperty("seconds", out var sec) || !sec.TryGetDouble(out var seconds))
            return Fail("缺少秒数");
        SeekToSeconds(seconds);
        return Ok(StatusObject());
    }

    // Moves playback to a count of seconds, clamped to the file's duration. The slider follows
    // when it is not being dragged; the time read-out always follows.
    private void SeekToSeconds(double seconds)
    {
        if (_playerService is null)
            return;
        // NaN would slip past both clamps below, because every comparison with NaN is false, so it
        // is rejected here.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            return;
        // Duration stays 0 when it is unknown or GetDuration throws, and then only the lower bound
        // applies. For example, 5000 with duration 3600 becomes 3600, while with duration 0 it is
        // passed on unchanged.
        double duration = 0;
        try
        {
            duration = _playerService.GetDuration();
        }
        catch
        {
        }
        if (seconds < 0)
            seconds = 0;
        if (duration > 0 && seconds > duration)
            seconds = duration;
        _playerService.Seek(seconds);
        // The slider's maximum is also reset from the duration just read.
        if (ProgressSlider is not null && !_isDraggingSlider && duration > 0)
        {
            ProgressSlider.Maximum = duration;
            ProgressSlider.Value = seconds;
        }
        if (CurrentTimeText is not null)
            CurrentTimeText.Text = FormatTime(seconds);
    }

    /// <summary>
    /// Any direction that is not positive, zero included, goes to the previous item.
    /// </summary>
    private string StepFromControl(int direction)
    {
        if (direction > 0)
            PlayNext();
        else
            PlayPrevious();
        return Ok(StatusObject());
    }

    private string VolumeFromControl(JsonElement body)
    {
        if (_playerService is null || VolumeSlider is null)
            return Fail("播放器还没准备好");
        // The level must be a JSON integer. It is clamped to 0–100, so 150 becomes 100 and -5
        // becomes 0, and the mute glyph shows at 0.
        if (!body.TryGetProperty("level", out var lv) || !lv.TryGetInt32(out var level))
            return Fail("缺少音量");
        level = Math.Clamp(level, 0, 100);
        VolumeSlider.Value = level;
        _playerService.SetVolume(level);
        SetMuteGlyph(level <= 0);
        return Ok(StatusObject(), "音量 " + level);
    }

    private string SubtitleFromControl(JsonElement body)
    {
        // Needs a current item and an existing file on disk. A false return from LoadSubtitle
        // becomes a failure message.
        if (_playerService is null || _currentIndex < 0)
            return Fail("先播放片子，再加载字幕");
        var path = TextOf(body, "path");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Fail("找不到这个字幕文件");
        if (!_playerService.LoadSubtitle(path))
            return Fail("这条字幕没有加载上。");
        return Ok(StatusObject());
    }

    private string DelayFromControl(JsonElement body, bool subtitle)
    {
        if (_playerService is null)
            return Fail("播放器还没准备好");
        if (!body.TryGetProperty("seconds", out var sec) || !sec.TryGetDouble(out var value))
            return Fail("缺少秒数");
        // delta:true moves the current delay by the amount given, anything else sets it.
        var delta = string.Equals(TextOf(body, "mode"), "delta", StringComparison.OrdinalIgnoreCase);
        if (subtitle)
        {
            // For example, a current delay of 1.0 with seconds -0.5 in delta mode sets 0.5. The
            // message formats the value to one decimal with invariant culture.
            var v = delta ? _playerService.GetSubtitleDelay() + value : value;
            _playerService.SetSubtitleDelay(v);
            return Ok(StatusObject(), "字幕延迟 " + v.ToString("0.0", CultureInfo.InvariantCulture) + " 秒");
        }
        else
        {
            var v = delta ? _playerService.GetAudioDelay() + value : value;
            _playerService.SetAudioDelay(v);
            return Ok(StatusObject(), "声音延迟 " + v.ToString("0.0", CultureInfo.InvariantCulture) + " 秒");
        }
    }

    private string ScaleFromControl(JsonElement body)
    {
        if (_playerService is null)
            return Fail("播放器还没准备好");
        if (!body.TryGetProperty("scale", out var sc) || !sc.TryGetDouble(out var scale))
            return Fail("缺少大小");
        // Clamped to 0.3–3.0, so 5 becomes 3.0.
        scale = Math.Clamp(scale, 0.3, 3.0);
        _playerService.SetSubtitleScale(scale);
        return Ok(StatusObject(), "字幕大小 " + scale.ToString("0.0", CultureInfo.InvariantCulture));
    }

    private string TrackFromControl(JsonElement body, bool subtitle)
    {
        if (_playerService is null)
            return Fail("播放器还没准备好");
        if (!body.TryGetProperty("id", out var idNode) || !idNode.TryGetInt32(out var id))
            return Fail("缺少轨道编号");
        if (subtitle)
            _playerService.SetSubtitleTrack(id);
        else
            _playerService.SetAudioTrack(id);
        // Returns the track lists instead of the status, so the caller sees the new selection
        // flags.
        return Ok(TracksObject(), subtitle ? "已切换字幕" : "已切换音轨");
    }

    /// <summary>
    /// Every number keeps its default when there is no player service. Because one try wraps all
    /// the getters, a throw partway leaves the earlier values read and the later ones at their
    /// defaults. Volume starts from the slider and is overwritten by the service. Title, source and
    /// kind are empty strings when no item is current.
    /// </summary>
    private string StatusObject()
    {
        double position = 0, duration = 0, speed = 1;
        int volume = VolumeSlider is null ? 0 : (int)VolumeSlider.Value;
        double subDelay = 0, audDelay = 0;
        bool playing = false;
        try
        {
            if (_playerService is not null)
            {
                position = _playerService.GetPosition();
                duration = _playerService.GetDuration();
                speed = _playerService.GetSpeed();
                volume = _playerService.GetVolume();
                subDelay = _playerService.GetSubtitleDelay();
                audDelay = _playerService.GetAudioDelay();
                playing = _playerService.IsPlaying();
            }
        }
        catch
        {
        }
        var current = CurrentItem();
        return JsonSerializer.Serialize(new
        {
            title = current?.DisplayName ?? "",
            source = current?.Source ?? "",
            kind = current?.Kind.ToString() ?? "",
            playing,
            preparing = _magnetPreparing,
            position,
            duration,
            speed,
            volume,
            subDelay,
            audDelay,
            note = _controlNote
        });
    }

    /// <summary>
    /// Each entry carries its playlist index, and current is true only for _currentIndex.
    /// </summary>
    private string PlaylistObject()
    {
        var list = new List<object>();
        for (int i = 0; i < _playlist.Count; i++)
        {
            var item = _playlist[i];
            list.Add(new
            {
                index = i,
                title = item.DisplayName,
                source = item.Source,
                kind = item.Kind.ToString(),
                current = i == _currentIndex
            });
        }
        return JsonSerializer.Serialize(new { items = list });
    }

    /// <summary>
    /// Both arrays are empty when there is no player service.
    /// </summary>
    private string TracksObject()
    {
        var subs = new List<object>();
        var auds = new List<object>();
        if (_playerService is not null)
        {
            foreach (var track in _playerService.GetSubtitleTracks())
                subs.Add(new { id = track.Id, title = track.Title, language = track.Language, selected = track.IsSelected });
            foreach (var track in _playerService.GetAudioTracks())
                auds.Add(new { id = track.Id, title = track.Title, language = track.Language, selected = track.IsSelected });
        }
        return JsonSerializer.Serialize(new { subtitles = subs, audios = auds });
    }

    /// <summary>
    /// The payload is spliced in as raw JSON, so it must already be valid JSON, as the *Object
    /// methods produce. The message is serialized, so its quotes are escaped. For example, Ok("{}",
    /// "x") gives {"ok":true,"message":"x","result":{}}.
    /// </summary>
    private string Ok(string payload, string message = "")
        => "{\"ok\":true,\"message\":" + JsonSerializer.Serialize(message) + ",\"result\":" + payload + "}";

    /// <summary>
    /// A failure envelope has no result field.
    /// </summary>
    private static string Fail(string message)
        => JsonSerializer.Serialize(new { ok = false, message });

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string.
    /// </summary>
    private static string TextOf(JsonElement body, string name)
    {
        if (!body.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.String)
            return "";
        return node.GetString() ?? "";
    }

    /// <summary>
    /// Accepts a JSON integer or an integer string, so 3 and "3" both give 3. A missing property,
    /// 3.5 or "3.5" gives null.
    /// </summary>
    private static int? IntOf(JsonElement body, string name)
    {
        if (!body.TryGetProperty(name, out var node))
            return null;
        if (node.ValueKind == JsonValueKind.Number && node.TryGetInt32(out var value))
            return value;
        if (node.ValueKind == JsonValueKind.String &&
            int.TryParse(node.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    /// <summary>
    /// Starts only when not closing, not already running and logged in. _lan is assigned only after
    /// Start succeeds; on a socket, IO or invalid-operation failure it stays null, so
    /// EnsureLanServer reports false. 47650 is the same value later passed to
    /// LanTransfer.DiscoverAsync. RememberLanAccountAsync is started without awaiting.
    /// </summary>
    private void StartLanShare()
    {
        if (_closing || _lan is not null || AccountSession.TryLoad() is null)
            return;
        try
        {
            var server = new LanShareServer(CopyLanItems, LanInboxDirectory(), null);
            server.WhenReceived(AcceptLanFile);
            ApplyLanIdentity(server);
            server.Start(47651, 47650);
            _lan = server;
            CopyLanItems();
            RememberLanAccountAsync();
        }
        catch (Exception ex) when (ex is SocketException or IOException or InvalidOperationException)
        {
            _lan = null;
        }
    }

    /// <summary>
    /// Does nothing while Wi-Fi receiving is on, unless the window is closing. Otherwise _lan is
    /// detached before disposal, so other code already sees null, and browser upload is switched
    /// off first.
    /// </summary>
    private void StopLanShare()
    {
        if (_wifiReceiveOn && !_closing)
            return;
        _wifiReceiveOn = false;
        var server = _lan;
        _lan = null;
        if (server is not null)
            server.BrowserUpload = false;
        server?.Dispose();
    }

    private bool EnsureLanServer()
    {
        if (_lan is not null)
            return true;
        StartLanShare();
        return _lan is not null;
    }

    /// <summary>
    /// From another thread, the refresh is posted at Background priority. A dispatcher that is shut
    /// down is ignored.
    /// </summary>
    private void RefreshLanItems()
    {
        if (_closing || _lan is null)
            return;
        if (!Dispatcher.CheckAccess())
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(RefreshLanItems), DispatcherPriority.Background);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
            }
            return;
        }
        CopyLanItems();
    }

    /// <summary>
    /// Can run on any thread, since it is also handed to LanShareServer. Off the UI thread it
    /// blocks for at most 2 seconds on the Dispatcher. On a timeout or shutdown it returns the last
    /// snapshot, or an empty list if none was taken.
    /// </summary>
    private IReadOnlyList<LanShareItem> CopyLanItems()
    {
        if (_closing)
            return _lanItems ?? Array.Empty<LanShareItem>();
        if (!Dispatcher.CheckAccess())
        {
            try
            {
                return Dispatcher.Invoke(
                    (Func<IReadOnlyList<LanShareItem>>)CopyLanItems,
                    DispatcherPriority.Normal,
                    CancellationToken.None,
                    TimeSpan.FromSeconds(2));
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException
                or TaskCanceledException or TimeoutException)
            {
                return _lanItems ?? Array.Empty<LanShareItem>();
            }
        }
        var items = new List<LanShareItem>();
        foreach (var media in _playlist)
        {
            // Only local files with a non-empty normalized id and a source path are shared. The
            // name falls back to the path's file name.
            if (media is null || media.Kind != PlaybackSourceKind.LocalFile)
                continue;
            var lanId = LanFileKeys.NormalizeId(media.Id);
            if (lanId.Length == 0 || string.IsNullOrWhiteSpace(media.Source))
                continue;
            var name = string.IsNullOrWhiteSpace(media.DisplayName)
                ? Path.GetFileName(media.Source)
                : media.DisplayName;
            items.Add(new LanShareItem
            {
                Id = lanId,
                Name = name,
                Path = media.Source,
                PositionSeconds = media.PositionSeconds,
                DurationSeconds = media.DurationSeconds,
                Favorite = media.IsFavorite
            });
        }
        _lanItems = items;
        return items;
    }

    /// <summary>
    /// Uses the My Videos folder, or LocalApplicationData when that path is blank, plus a fixed
    /// subfolder.
    /// </summary>
    private static string LanInboxDirectory()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(root))
            root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "看看播放器");
    }

    /// <summary>
    /// Account id and LAN key are null when no session loads. The friend-pass callback reloads the
    /// session each time it runs, so passes fail after logout. The API base URL is captured when
    /// identity is applied.
    /// </summary>
    private void ApplyLanIdentity(LanShareServer? server)
    {
        if (server is null)
            return;
        var account = AccountSession.TryLoad();
        server.SetIdentity(account?.AccountId, "win", null, _settings?.DeviceId, account?.LanKey);
        var api = _settings?.ApiBaseUrl;
        server.WhenFriendPass(async (pass, _) =>
        {
            var current = AccountSession.TryLoad();
            if (current is null || string.IsNullOrWhiteSpace(current.Token))
                return false;
            return (await FriendShareClient.ClaimPassAsync(current.Token, api, pass)).Ok;
        });
    }

    /// <summary>
    /// An empty result means success and shows a done notice; any other text is shown as the notice
    /// body. Nothing is shown if the window started closing.
    /// </summary>
    private async Task DeliverLocalAndTell(SidebarPerson? person, List<MediaItem> files)
    {
        if (person is null)
            return;
        var result = await SendLocalFilesToFriendAsync(person.UserId, files);
        if (_closing)
            return;
        DarkNoticeWindow.Show(this, "发送给好友…",
            string.IsNullOrEmpty(result) ? "已发送" : result,
            "知道了");
    }

    /// <summary>
    /// _lanSending allows one send at a time and is reset in finally. The friend must appear online
    /// in the friend list, the LAN server must be running, and a one-second discovery must find a
    /// peer whose fingerprint equals LanProtocol.Fingerprint(friendId). With no such peer, the
    /// files go over the internet path. "" means all files were sent or the window closed mid-send.
    /// </summary>
    private async Task<string> SendLocalFilesToFriendAsync(string friendId, IReadOnlyList<MediaItem> files)
    {
        if (_lanSending)
            return "正在发送";
        if (files is null || files.Count == 0)
            return "没有这个文件";
        var session = AccountSession.TryLoad();
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
            return "请先登录";
        _lanSending = true;
        try
        {
            var friends = await FriendShareClient.FriendsAsync(session.Token, _settings?.ApiBaseUrl);
            if (_closing)
                return "没有完成";
            if (friends is null || !friends.Ok)
                return string.IsNullOrEmpty(friends?.Message) ? "网络不好，再试一次" : friends.Message;
            bool online = false;
            if (friends.Friends is not null)
                foreach (var friend in friends.Friends)
                {
                    if (friend is not null && string.Equals(friend.UserId, friendId, StringComparison.Ordinal) && friend.Online)
                    { online = true; break; }
                }
            if (!online)
                return "对方没开看看";
            if (!EnsureLanServer())
                return "没有打开局域网。端口可能被占用。";
            var peers = await VelnoZo.Core.LanTransfer.DiscoverAsync(47650, _lan?.Port ?? 0, TimeSpan.FromSeconds(1));
            if (_closing)
                return "没有完成";
            var key = VelnoZo.Core.LanProtocol.Fingerprint(friendId);
            VelnoZo.Core.LanPeer? peer = null;
            if (key.Length > 0 && peers is not null)
                foreach (var item in peers)
                {
                    if (item is not null && string.Equals(item.Fingerprint, key, StringComparison.Ordinal))
                    { peer = item; break; }
                }
            if (peer is null)
                return await SendLocalOverInternetAsync(session, friendId, files);
            var issued = await FriendShareClient.IssuePassAsync(session.Token, _settings?.ApiBaseUrl, friendId);
            if (_closing)
                return "没有完成";
            // Pairing proceeds only with an issued pass whose Id passes LanProtocol.IsLanKey.
            if (issued is null || !issued.Ok || !VelnoZo.Core.LanProtocol.IsLanKey(issued.Id))
                return issued is null || string.IsNullOrEmpty(issued.Message) ? "对方没开看看" : issued.Message;
            var paired = await VelnoZo.Core.LanTransfer.PairFriendAsync(peer.Address, peer.Port, issued.Id);
            if (_closing)
                return "没有完成";
            if (paired is null || !paired.Ok)
                return paired is null || string.IsNullOrEmpty(paired.Message) ? "配对没有通过" : paired.Message;
            var name = VelnoZo.Core.LanProtocol.PublishName("win");
            // Files are sent in order. The first unsendable file or failed send stops the loop and
            // returns its message, and the later files are not sent.
            foreach (var media in files)
            {
                if (!IsSendableFile(media))
                    return "没有这个文件";
                var sent = await VelnoZo.Core.LanTransfer.SendAsync(
                    peer.Address, peer.Port, paired.Token, media.Source, name);
                if (sent is null || !sent.Ok)
                    return sent is null || string.IsNullOrEmpty(sent.Message) ? "没发到那台设备" : sent.Message;
                if (_closing)
                    return "";
            }
            return "";
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            return "网络不好，再试一次";
        }
        finally
        {
            _lanSending = false;
        }
    }

    /// <summary>
    /// A new meet is created for each file before SendMeetFileAsync. A non-empty result from it is
    /// an error and stops the loop. For example, with three files and the second failing, the first
    /// is delivered and the third is never tried.
    /// </summary>
    private async Task<string> SendLocalOverInternetAsync(AccountSession session, string friendId, IReadOnlyList<MediaItem> files)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.Token) || files is null)
            return "没有接通";
        var api = _settings?.ApiBaseUrl;
        var from = VelnoZo.Core.LanProtocol.PublishName("win");
        foreach (var media in files)
        {
            if (!IsSendableFile(media))
                return "没有这个文件";
            var meet = await FriendShareClient.CreateMeetAsync(session.Token, api, friendId);
            if (_closing)
                return "没有完成";
            if (meet is null || !meet.Ok)
                return meet is null || string.IsNullOrEmpty(meet.Message) ? "没有接通" : meet.Message;
            var sent = await SendMeetFileAsync(session.Token, api, meet, media.Source, from);
            if (!string.IsNullOrEmpty(sent))
                return sent;
            if (_closing)
                return "";
        }
        return "";
    }
}
