using System;
using System.Globalization;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
    private WebView2? _youTubeView;
    private int _youTubeToken;
    private bool _youTubeActive;
    private bool _youTubePlaying;
    private bool _youTubePollBusy;
    private double _youTubePosition;
    private double _youTubeDuration;
    // 内嵌被拒时自动跳下一条只跳一次；这次跳转本身不算用户换片。
    private bool _embedHopUsed;
    private bool _autoEmbedHop;

    // YouTube 网页不交给 libmpv：换到窗口里的内嵌页播放，进度和按键走内嵌的消息。
    private async void PlayYouTubeItem(int index, MediaItem item, bool startupResume)
    {
        if (item.Kind != PlaybackSourceKind.Magnet && (_magnetPreparing || _torrentPlayback?.HasLiveSession() == true))
        {
            CancelMagnetUi();
        }
        try
        {
            _playerService?.Stop();
        }
        catch
        {
        }
        ReleaseRemotePlay();
        _streamBuffer = false;
        _currentIndex = index;
        // The flag keeps the SelectedIndex change from re-entering the playlist handler, and
        // finally clears it even if the assignment throws.
        _suppressPlaylistEvent = true;
        try
        {
            PlaylistListBox.SelectedIndex = index;
        }
        finally
        {
            _suppressPlaylistEvent = false;
        }
        double start = startupResume && _settings is not null ? _settings.LastPlayedPosition : 0;
        _resumeSeekPending = false;
        _startupResumeActive = false;
        SetWindowTitle(item);
        RefreshPlayingMarks();
        AddToRecentFiles(item.Source);
        if (_settings is not null)
        {
            _settings.LastPlayedFilePath = item.Source;
            _settings.LastPlayedIndex = index;
        }

        // Bumping the token marks every earlier view setup or progress poll as stale; after each
        // await, a token mismatch means a newer item has taken over.
        int token = ++_youTubeToken;
        if (!YouTubeVideo.TryGetId(item.Source, out var id) || !WebView2RuntimeInstalled())
        {
            _youTubeActive = false;
            SetPlayGlyph(false);
            // An empty id means the link could not be read; any other id reaching here means the
            // WebView2 runtime is absent.
            ShowYouTubeNotice(id.Length == 0 ? YouTubeEmbed.FailureText : YouTubeEmbed.RuntimeText);
            return;
        }
        _youTubeActive = true;
        // A startup resume loads paused, matching autoplay=0 in the URL and the glyph set below.
        _youTubePlaying = !startupResume;
        _youTubePosition = start;
        _youTubeDuration = item.DurationSeconds;
        _youTubePollBusy = false;
        try
        {
            await EnsureYouTubeViewAsync(token, ProxyServerArgument(ProxyFor(item.Source) ?? ""));
        }
        catch (Exception ex)
        {
            AppLog.Error("内嵌没有打开 " + ex.GetType().Name);
            if (token == _youTubeToken)
            {
                _youTubeActive = false;
                ShowYouTubeNotice(WebView2Missing(ex) ? YouTubeEmbed.RuntimeText : YouTubeEmbed.FailureText);
            }
            return;
        }
        // The window may have closed, or another item started, while the view was being prepared.
        if (token != _youTubeToken || _closing || _youTubeView?.CoreWebView2 is null)
        {
            return;
        }
        if (VideoHost != null) VideoHost.Visibility = Visibility.Collapsed;
        if (PlaybackEmpty != null) PlaybackEmpty.Visibility = Visibility.Collapsed;
        if (PlaybackNotice != null) PlaybackNotice.Visibility = Visibility.Collapsed;
        _youTubeView.Visibility = Visibility.Visible;
        // {2:0} rounds the start to whole seconds, so 83.6 becomes 84. Volume falls back to 80
        // when there is no slider.
        _youTubeView.CoreWebView2.Navigate(string.Format(CultureInfo.InvariantCulture,
            "https://velnozo.local/embed.html?v={0}&autoplay={1}&start={2:0}&volume={3:0}",
            id, startupResume ? 0 : 1, start, VolumeSlider?.Value ?? 80));
        SetPlayGlyph(!startupResume);
        _progressTimer.Start();
        _savePositionTimer.Start();
        SyncPlaybackWake();
        AppLog.Info("播放 YouTube " + id);
    }
}
