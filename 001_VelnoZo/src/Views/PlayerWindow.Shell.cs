using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;
using VelnoZo.Data;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

// 窗口外壳：无边框深色外框、最大化/还原、标题栏按钮、托盘图标、启动时的更新检查。
public partial class PlayerWindow
{
    // 托盘图标闪烁的间隔。
    private const int TrayFlashMs = 500;

    private AppSettings? _settings;
    private bool _closing;
    private bool _exitRequested;
    private bool _hidingToTray;
    private readonly bool _emptyLaunch;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private System.Drawing.Icon? _appIcon;
    private System.Drawing.Icon? _blankIcon;
    private DispatcherTimer? _flashTimer;
    private System.Windows.Forms.ContextMenuStrip? _trayMenu;
    private Rect _normalBounds;
    private Rect _boundsBeforeMaximize;
    private bool _hasBoundsBeforeMaximize;
    private bool _wasMaximizedBeforeFullscreen;
    private int _ownedDialogs;
    private bool _yieldTopmost;
    private bool _alwaysOnTop;
    private WindowState _lastWindowState = WindowState.Normal;
    private bool _loopCurrent;
    private bool _shuffle;
    private int _pauseReassertTicks;
    private double _emptyKeptPosition;
    private bool _emptyMarkQueued;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr handle);

    private static SolidColorBrush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void PlayerWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // The hook is needed to intercept WM_NCCALCSIZE; the dark frame needs the native handle,
        // which exists from this point.
        if (PresentationSource.FromVisual(this) is HwndSource source) source.AddHook(WindowProc);
        ApplyPlayerDarkFrame();
    }

    // 整窗都是客户区，Windows 不再画标题栏和粗边框。
    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A non-zero wParam means lParam carries the sizing rectangles. Handling the message makes
        // the whole window client area. Maximized outside fullscreen is flagged separately.
        if (msg == DarkWindowFrame.WM_NCCALCSIZE && wParam != IntPtr.Zero)
        {
            DarkWindowFrame.ApplyClientBounds(hwnd, lParam, WindowState == WindowState.Maximized && !_isFullScreen);
            handled = true;
            return new IntPtr(DarkWindowFrame.WVR_REDRAW);
        }
        // Not marked handled, so default processing still runs. The frame is repainted afterwards,
        // at Render priority.
        if (msg is DarkWindowFrame.WM_NCACTIVATE or DarkWindowFrame.WM_DWMCOMPOSITIONCHANGED)
            Dispatcher.BeginInvoke(new Action(ApplyPlayerDarkFrame), DispatcherPriority.Render);
        return IntPtr.Zero;
    }

    private void ApplyPlayerDarkFrame()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the native window exists there is nothing to paint.
        if (handle == IntPtr.Zero) return;
        DarkWindowFrame.ApplyPlayer(handle, true);
        DarkWindowFrame.PaintTopEdge(handle, IsActive);
    }

    private void PlayerWindow_StateChanged(object? sender, EventArgs e)
    {
        // Bounds are saved only on Normal to Maximized and restored only on the reverse, and never
        // while fullscreen owns the window size.
        if (WindowState == WindowState.Maximized && _lastWindowState == WindowState.Normal && !_isFullScreen)
            RememberNormalBounds();
        else if (WindowState == WindowState.Normal && _lastWindowState == WindowState.Maximized && !_isFullScreen)
            ApplyRememberedBounds();
        // Minimized is not recorded, so restoring from the taskbar compares against the state from
        // before minimizing.
        if (WindowState != WindowState.Minimized) _lastWindowState = WindowState;
        RefreshCaptionGlyphs();
        SyncWindowChrome();
        ApplyPlayerDarkFrame();
    }

    private void PlayerWindow_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        if (_isFullScreen) ApplyFullscreenFrame();
        ApplyPlayerDarkFrame();
    }

    private void ApplyRestoreBounds(Rect bounds)
    {
        // Bounds of 1 pixel or less, or a window that is not Normal, leave the size and position
        // alone.
        if (bounds.Width <= 1 || bounds.Height <= 1 || WindowState != WindowState.Normal) return;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    // 全屏时收起标题栏和分隔条；其余时候按窗口状态摆好。
    private void SyncWindowChrome()
    {
        if (TitleBar != null) TitleBar.Visibility = _isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        if (PlaylistSplitter != null)
            PlaylistSplitter.Visibility = !_isFullScreen && _isPlaylistVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    // 第一帧画完后：主题是深色，系统“透明效果”关着时背景不要留白边。
    private void QueueShellBackgroundCheck()
    {
        // ApplicationIdle runs after layout and the first render. The _closing check stops work on
        // a window that is already shutting down.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_closing) return;
            if (PresentationSource.FromVisual(this) is HwndSource { IsDisposed: false, CompositionTarget: { } target })
                target.BackgroundColor = Color.FromRgb(14, 16, 20);
            ApplyPlayerDarkFrame();
        }), DispatcherPriority.ApplicationIdle);
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        // While fullscreen, this button leaves fullscreen instead of toggling maximize.
        if (_isFullScreen) { ToggleFullScreen(); return; }
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnHidePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (_isPlaylistVisible) BtnTogglePlaylist_Click(sender, e);
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    // 单个循环交给 mpv 自己重播；随机只改“下一个”的去处。
    private void BtnLoop_Click(object sender, RoutedEventArgs e)
    {
        _loopCurrent = !_loopCurrent;
        _playerService?.SetLoopFile(_loopCurrent);
        BtnLoop.Opacity = _loopCurrent ? 1 : 0.5;
        ShowStageHint(_loopCurrent ? "单个循环" : "列表播放");
    }

    private void BtnRandom_Click(object sender, RoutedEventArgs e)
    {
        _shuffle = !_shuffle;
        BtnRandom.Opacity = _shuffle ? 1 : 0.5;
        ShowStageHint(_shuffle ? "随机播放" : "顺序播放");
    }

    // 真正关窗（托盘里点了退出）：记下播放位置，停掉同步，放开 mpv 和常亮。
    protected override void OnClosed(EventArgs e)
    {
        // Set first so queued callbacks and the update check stop. Position and settings are saved
        // before the player service is disposed and cleared.
        _closing = true;
        SaveCurrentPosition();
        StopSyncLoop();
        StopLanShare();
        _torrentPlayback?.Dispose();
        SaveSettings();
        _playbackWake.SetPlaying(false);
        _playerService?.Dispose();
        _playerService = null;
        base.OnClosed(e);
    }

    // 启动后在后台看看有没有新版本；有就下好，下次启动时换上。
    private async Task CheckForUpdatesOnStartupAsync()
    {
        // Skipped when settings are not loaded yet, auto-check is off, or no server is set.
        if (_settings is null || !_settings.AutoCheckUpdate || string.IsNullOrWhiteSpace(_settings.UpdateServerUrl)) return;
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(_settings.UpdateServerUrl));
            // Only an installed copy can update, and only then is the check time recorded.
            if (!manager.IsInstalled) return;
            _settings.LastUpdateCheckTime = DateTime.Now;
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return;
            await manager.DownloadUpdatesAsync(update);
            AppLog.Info("新版本已下好 " + update.TargetFullRelease.Version);
            // The download can finish after the window has closed; in that case no dialog is
            // shown.
            if (_closing) return;
            // Declining still applies the downloaded update, once this process exits.
            if (DarkNoticeWindow.Confirm(this, "看看播放器", "新版本 " + update.TargetFullRelease.Version + " 已经下好，现在重启换上吗？", "重启", "下次再说"))
                manager.ApplyUpdatesAndRestart(update);
            else
                manager.WaitExitThenApplyUpdates(update);
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so startup continues either way.
            AppLog.Info("检查更新没有完成 " + ex.Message);
        }
    }
}
