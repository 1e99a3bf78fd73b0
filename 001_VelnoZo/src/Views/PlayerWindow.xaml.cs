/*
 * Sets up the main player window: it loads settings, creates the mpv-backed player service,
 * restores window bounds, volume and the saved playlist, wires mouse, keyboard, slider and
 * window-lifecycle handlers, and starts background work such as share restore, account sync, the
 * update check and the magnet engine warm-up. The right-click video menu is built once into
 * _videoMenu and reopened at the mouse, and AnyMenuOpen reports whether it or any of three other
 * menus is open. A counter of owned dialogs and the _yieldTopmost flag decide when a fullscreen
 * window reasserts native topmost. Two mouse paths reveal the bottom control bar within 100 units
 * of the window's bottom edge and start its hide timer when the pointer leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WpfDragDrop = GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

public partial class PlayerWindow : Window, WpfDragDrop.IDropTarget
{
    private string _controlNote = "";
    private IReadOnlyList<LanShareItem> _lanItems = Array.Empty<LanShareItem>();
    private readonly HashSet<string> _meetBusy = new(System.StringComparer.Ordinal);
    private int _sendPercent = -1;
    private string _wifiFault = "";
    private string _magnetBusyHash = "";
    private readonly MagnetBoard _magnetBoard = new();
    private readonly List<MagnetTaskRow> _magnetTaskRows = new();
    /// <summary>
    /// Keyed by string under ordinal comparison, so keys differing only in letter case are separate
    /// entries, each with its own cancellation source.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _magnetRuns =
        new(System.StringComparer.Ordinal);
    private string _magnetFocusHash = "";
    private string _bufferCueText = "";
    private double _bufferWatchPosition = double.NaN;
    private string _seenOwner = "";
    private bool _flashOn = true;
    private DateTimeOffset _lastFullNotify = DateTimeOffset.MinValue;
    private List<string> _seenOrder = new();
    private List<AnnouncementNote> _announcements = new();
    private List<FriendInviteView> _incoming = new();
    private List<FriendPerson> _notifyFriends = new();
    private List<FriendGroupView> _notifyGroups = new();
    private List<ShareGrantView> _received = new();
    private List<FriendMessageView> _chatNotices = new();
    private List<NotificationItem> _notices = new();
    private string _balloonPeerId = "";
    private string _adjacentPane = SidebarRail.DefaultPane;
    private readonly List<MenuItem> _fitItems = new();
    private readonly List<MenuItem> _topMostItems = new();
    private string _videoFit = "fit";
    private readonly DispatcherTimer _pauseMarkTimer = new();
    private readonly DispatcherTimer _pauseCursorTimer = new();
    private DateTime _limitPromptUtc = DateTime.MinValue;
    private readonly DispatcherTimer _progressTimer = new();
    private readonly PlaybackWake _playbackWake =
        WindowsPlaybackWake.Create();
    private ResizeMode _resizeModeBeforeFullscreen = ResizeMode.CanResize;
    private double _sliderHoldSeconds = double.NaN;
    /// <summary>
    /// Fallback level for unmuting; the constructor replaces it with the restored volume only when
    /// that volume is above zero.
    /// </summary>
    private int _previousVolume = 80;
    private readonly DispatcherTimer _mouseCheckTimer = new();
    private readonly DispatcherTimer _bottomBarTimer = new();
    /// <summary>
    /// Starts true and is set true again around the playlist restore in the constructor, then
    /// cleared once restore and selection are done.
    /// </summary>
    private bool _isInitializing = true;
    private readonly List<MediaItem> _playlist = new();
    private int _currentIndex = -1;
    private double _lastPlaylistWidth = 334.0;
    private readonly DispatcherTimer _savePositionTimer = new();
    private List<MediaItem> _emptyKeptItems = new();
    private List<string> _emptyKeptPaths = new();
    private List<DeletedItem> _emptyKeptDeleted = new();
    private int _emptyKeptIndex = -1;
    private string _emptyKeptPath = "";
    private readonly List<string> _pendingExternal = new();
    private DateTime _captionToggleUtc = DateTime.MinValue;
    private int _volumeWheelTick = int.MinValue;
    private string _youTubeEnvKey = "";
    private DateTime _youTubeFullscreenUtc = DateTime.MinValue;

    /// <summary>
    /// skipResume and emptyLaunch are stored before InitializeComponent; emptyLaunch keeps the
    /// current playlist aside, skips restoring the saved playlist and skips starting the sync loop.
    /// </summary>
    public PlayerWindow(bool skipResume = false, bool emptyLaunch = false)
    {
        _skipResume = skipResume;
        _emptyLaunch = emptyLaunch;
        InitializeComponent();
        // VideoPanel raises Windows Forms mouse events (its handlers take Forms.MouseEventArgs),
        // so these subscriptions are separate from the window's WPF preview handlers below.
        VideoPanel.MouseMove += VideoPanel_MouseMove;
        VideoPanel.MouseDoubleClick += VideoPanel_MouseDoubleClick;
        VideoPanel.MouseClick += VideoPanel_MouseClick;
        VideoPanel.MouseWheel += VideoPanel_MouseWheel;
        VideoPanel.BackColor = System.Drawing.Color.Black;

        // 将键盘与滚轮处理挂载到窗口本体 (PreviewKeyDown 隧道事件)
        PreviewKeyDown += PlayerWindow_KeyDown;
        PreviewMouseWheel += PlayerWindow_PreviewMouseWheel;

        SourceInitialized += PlayerWindow_SourceInitialized;
        StateChanged += PlayerWindow_StateChanged;
        DpiChanged += PlayerWindow_DpiChanged;
        Loaded += PlayerWindow_Loaded;
        ContentRendered += PlayerWindow_ContentRendered;

        VideoHost.Loaded += VideoHost_Loaded;

        AllowDrop = true;
        // Settings must load first because the empty-launch handling, the player service, bounds,
        // volume and playlist restore all read them.
        _settings = AppSettings.Load();

        if (_emptyLaunch)
        {
            KeepPlaylistForEmptyLaunch();
        }

        // If the player service constructor throws, the error is logged and a notice shown, but
        // construction continues and the rest of the window is still built.
        try
        {
            _playerService = new MpvPlayerService(_settings.HardwareDecoding);
        }
        catch (Exception ex)
        {
            AppLog.Error("播放器没有打开 " + ex.Message);
            DarkNoticeWindow.Show(this, "看看播放器", "播放器没有打开。请重新启动看看播放器。", "知道了");
        }
        // The 800 ms timer is started when the pointer leaves the bottom zone and stopped whenever
        // it is back inside, giving the bar a delay before hiding.
        _bottomBarTimer.Interval = TimeSpan.FromMilliseconds(800);
        _bottomBarTimer.Tick += BottomBarTimer_Tick;

        // 强制初始化状态
        if (BottomControlBorder != null)
        {
            BottomControlBorder.RenderTransform = BottomBarTranslate;
            BottomControlBorder.Visibility = Visibility.Visible;
            BottomControlBorder.Opacity = 1;
            BottomBarTranslate.Y = 0;
        }

        // 恢复记忆的窗口尺寸与位置
        if (_settings.WindowLeft > 0 && _settings.WindowTop > 0)
        {
            Left = _settings.WindowLeft;
            Top = _settings.WindowTop;
        }
        // Size is restored only when both dimensions exceed 100; a saved 80×600 keeps the XAML
        // default size.
        if (_settings.WindowWidth > 100 && _settings.WindowHeight > 100)
        {
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
        }
        if (_settings.IsMaximized)
        {
            // The normal bounds are recorded before maximizing, while Width and Height still hold
            // the restored values.
            RememberNormalBounds();
            WindowState = WindowState.Maximized;
        }

        // 构建右键菜单
        BuildVideoMenu();
        BuildPlaylistMenu();
        BuildAccountMenu();
        EnablePlaylistReorder();
        ApplyAdjacentPane();

        // 恢复记忆的音量
        int initVol = _settings.RememberVolume ? _settings.LastVolume : 80;
        if (initVol < 0)
        {
            initVol = 0;
        }
        if (initVol > 100)
        {
            initVol = 100;
        }
        VolumeSlider.Value = initVol;
        if (initVol > 0)
        {
            _previousVolume = initVol;
        }
        else
        {
            _isMuted = true;
            SetMuteGlyph(true);
        }

        // The progress display refreshes every 300 ms, while the playback position is saved only
        // every 5 seconds.
        _progressTimer.Interval = TimeSpan.FromMilliseconds(300);
        _progressTimer.Tick += ProgressTimer_Tick;
        _savePositionTimer.Interval = TimeSpan.FromSeconds(5);
        _savePositionTimer.Tick += SavePositionTimer_Tick;

        // Click-to-jump is disabled on the slider; the thumb's drag start begins a progress
        // gesture and drag completion performs the seek.
        ProgressSlider.IsMoveToPointEnabled = false;
        ProgressSlider.AddHandler(Thumb.DragStartedEvent,
            new DragStartedEventHandler((s, e) => BeginProgressGesture()));
        ProgressSlider.ValueChanged += ProgressSlider_ValueChanged;
        ProgressSlider.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((s, e) => SeekFromSlider()));

        // These preview handlers are added with handledEventsToo set to true, so they still run
        // when the slider or its thumb has already marked the mouse event handled.
        ProgressSlider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(ProgressSlider_PreviewMouseLeftButtonDown), true);
        ProgressSlider.AddHandler(UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(ProgressSlider_PreviewMouseMove), true);
        ProgressSlider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(ProgressSlider_PreviewMouseLeftButtonUp), true);
        ProgressSlider.LostMouseCapture += ProgressSlider_LostMouseCapture;

        _isInitializing = true;
        if (!_emptyLaunch)
        {
            // Restored items are added one at a time with AddMedia's second argument true.
            var restoredPlaylist = PlaylistRestore.Load(
                _settings.MediaItems,
                _settings.Playlist);
            foreach (var item in restoredPlaylist)
            {
                AddMedia(item, true);
            }
        }
        // The saved index is applied only if it is within the restored playlist, and
        // _suppressPlaylistEvent is raised just for the assignment so handlers that check it can
        // treat the selection as programmatic.
        if (_settings.LastPlayedIndex >= 0 && _settings.LastPlayedIndex < _playlist.Count)
        {
            _suppressPlaylistEvent = true;
            PlaylistListBox.SelectedIndex = _settings.LastPlayedIndex;
            _suppressPlaylistEvent = false;
        }
        UpdatePlaylistEmpty();
        _isInitializing = false;

        // 恢复保存的共享
        Task.Run(() => WindowsSmbSession.RestoreSavedShares(TimeSpan.FromSeconds(4)));
        // When the startup check says a video surface is needed, the video host is shown and the
        // empty-playback placeholder hidden.
        if (NeedsVideoSurfaceOnStartup())
        {
            if (VideoHost != null)
            {
                VideoHost.Visibility = Visibility.Visible;
            }
            if (PlaybackEmpty != null)
            {
                PlaybackEmpty.Visibility = Visibility.Collapsed;
            }
        }
        ApplyAccountSlot();
        EnsureTray();
        PublishInitialBotGate();
        // The sync loop starts only for a normal launch that also has a saved account session
        // loading successfully.
        if (!_emptyLaunch && AccountSession.TryLoad() != null)
        {
            StartSyncLoop();
        }
        AnalyticsService.ReportAsync("launch");
        // BeginInvoke queues the update check on the dispatcher, so it runs after the constructor
        // returns rather than inside it.
        Dispatcher.BeginInvoke(new Action(() => CheckForUpdatesOnStartupAsync()));
        WarmMagnetEngine();
    }

    /// <summary>
    /// Builds the right-click video menu once and keeps it in _videoMenu; PrepareVideoMenu runs on
    /// every open. The Recent and Audio submenus start with a single placeholder entry and are
    /// filled by their SubmenuOpened handlers. Click handlers are reused by calling them with null
    /// sender and arguments.
    /// </summary>
    private void BuildVideoMenu()
    {
        DarkMenus.KeepAbove(FriendsMenu);

        ContextMenu menu = DarkMenus.Menu();
        _videoMenu = menu;
        menu.Opened += (_, _) => PrepareVideoMenu();
        menu.Items.Add(DarkMenus.Item(VideoMenuCopy.OpenFile, (_, _) => BtnOpen_Click(null, null)));
        menu.Items.Add(DarkMenus.Item(VideoMenuCopy.PasteLink, (_, _) => OpenAddressAndPlay()));
        menu.Items.Add(DarkMenus.Item(VideoMenuCopy.OpenFolder, (_, _) => MenuItem_OpenFolder_Click(null, null)));

        var openHomeRight = DarkMenus.Item(
            VideoMenuCopy.HomeShare,
            (_, _) => OpenHomeShareAndPlay());
        // InputGestureText only displays the shortcut beside the item; it does not bind the key.
        openHomeRight.InputGestureText = "Alt+F12";
        menu.Items.Add(openHomeRight);
        menu.Items.Add(DarkMenus.Line());

        menu.Items.Add(DarkMenus.Item(VideoMenuCopy.FullScreen, (_, _) => ToggleFullScreen()));

        // The speed choices are nested inside the picture menu rather than added at the top level.
        MenuItem pictureMenu = CreatePictureMenu();
        MenuItem speedMenu = DarkMenus.Item(VideoMenuCopy.Speed);
        speedMenu.Items.Add(DarkMenus.Item("0.5x", (_, _) => SetPlaybackSpeed(0.5)));
        speedMenu.Items.Add(DarkMenus.Item("0.75x", (_, _) => SetPlaybackSpeed(0.75)));
        speedMenu.Items.Add(DarkMenus.Item("1.0x正常", (_, _) => SetPlaybackSpeed(1.0)));
        speedMenu.Items.Add(DarkMenus.Item("1.25x", (_, _) => SetPlaybackSpeed(1.25)));
        speedMenu.Items.Add(DarkMenus.Item("1.5x", (_, _) => SetPlaybackSpeed(1.5)));
        speedMenu.Items.Add(DarkMenus.Item("2.0x", (_, _) => SetPlaybackSpeed(2.0)));
        pictureMenu.Items.Add(speedMenu);
        menu.Items.Add(pictureMenu);

        MenuItem orderMenu = DarkMenus.Item(VideoMenuCopy.Order);
        orderMenu.Items.Add(DarkMenus.Item(VideoMenuCopy.Previous, (_, _) => BtnPrevious_Click(null, null)));
        orderMenu.Items.Add(DarkMenus.Item(VideoMenuCopy.Next, (_, _) => BtnNext_Click(null, null)));
        var recent = DarkMenus.Item(VideoMenuCopy.Recent);
        recent.SubmenuOpened += RecentMenu_SubmenuOpened;
        recent.Items.Add(DarkMenus.Item("（无）"));
        orderMenu.Items.Add(recent);
        menu.Items.Add(orderMenu);

        var audio = DarkMenus.Item(VideoMenuCopy.Audio);
        audio.SubmenuOpened += AudioTrackMenu_SubmenuOpened;
        audio.Items.Add(DarkMenus.Item("（无）"));
        menu.Items.Add(audio);

        menu.Items.Add(DarkMenus.Item(VideoMenuCopy.Screenshot, (_, _) => TakeScreenshot()));
        // The cast item is kept in a field so it can be reached after the menu is built.
        _castMenuItem = DarkMenus.Item(CastOffer.MenuOpen, (_, _) => ShowCast());
        menu.Items.Add(_castMenuItem);

        // 更多 (收拢低频工具)
        menu.Items.Add(BuildVideoMoreMenu());
    }

    /// <summary>
    /// Builds the "more" submenu of less-used tools; items appear in the order added, ending with
    /// Exit.
    /// </summary>
    private MenuItem BuildVideoMoreMenu()
    {
        MenuItem more = DarkMenus.Item(VideoMenuCopy.More);

        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.AddToPlaylist,
            (_, _) => AddFilesToPlaylist_Click(null, null)));

        MenuItem sources = DarkMenus.Item(VideoMenuCopy.MoreSources);
        sources.Items.Add(DarkMenus.Item(
            "国内网盘",
            (_, _) => OpenChinaCloudAndPlay()));
        sources.Items.Add(DarkMenus.Item(
            "精选",
            (_, _) => OpenFeaturedShelf()));
        more.Items.Add(sources);

        MenuItem sendTo = DarkMenus.Item(VideoMenuCopy.Send);
        sendTo.Items.Add(DarkMenus.Item("发送给好友…", (_, _) => MenuSendToFriend()));
        sendTo.Items.Add(DarkMenus.Item(
            "附近设备",
            (_, _) => SendSelectedToLan()));
        more.Items.Add(sendTo);

        more.Items.Add(BuildSubtitleMenu());

        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.PlaylistToggle,
            (_, _) => BtnTogglePlaylist_Click(null, null)));

        MenuItem loopMenu = DarkMenus.Item(VideoMenuCopy.AbLoop);
        loopMenu.Items.Add(DarkMenus.Item(
            "设置 A 点（开始）",
            (_, _) => SetABLoopPoint(true)));
        loopMenu.Items.Add(DarkMenus.Item(
            "设置 B 点（结束）",
            (_, _) => SetABLoopPoint(false)));
        loopMenu.Items.Add(DarkMenus.Line());
        loopMenu.Items.Add(DarkMenus.Item(
            "清除 A-B 循环",
            (_, _) => ClearABLoop()));
        more.Items.Add(loopMenu);

        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.WifiReceive,
            (_, _) => ShowWifiReceive()));
        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.LanCode,
            (_, _) => ShowLanCode()));
        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.Settings,
            (_, _) => MenuItem_Settings_Click(null, null)));
        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.DefaultPlayer,
            (_, _) => MenuItem_SetAsDefaultPlayer_Click(null, null)));
        more.Items.Add(DarkMenus.Item(
            VideoMenuCopy.About,
            (_, _) => MenuItem_About_Click(null, null)));
        more.Items.Add(DarkMenus.Item(VideoMenuCopy.Exit, (_, _) => MenuItem_Exit_Click(null, null)));
        return more;
    }

    /// <summary>
    /// Builds the subtitle submenu; the track list starts as a placeholder and is filled when it
    /// opens, while delay and size items call the existing click handlers.
    /// </summary>
    private MenuItem BuildSubtitleMenu()
    {
        MenuItem subMenu = DarkMenus.Item(VideoMenuCopy.Subtitles);
        subMenu.Items.Add(DarkMenus.Item(
            VideoMenuCopy.LoadSubtitle,
            (_, _) => MenuItem_LoadSubtitle_Click(null, null)));
        subMenu.Items.Add(DarkMenus.Item(
            VideoMenuCopy.OnlineSubtitle,
            (_, _) => ShowOnlineSubtitle()));
        var trackMenu = DarkMenus.Item(VideoMenuCopy.SubtitleTrack);
        trackMenu.SubmenuOpened += SubtitleTrackMenu_SubmenuOpened;
        trackMenu.Items.Add(DarkMenus.Item("（无）"));
        subMenu.Items.Add(trackMenu);

        MenuItem delayMenu = DarkMenus.Item(VideoMenuCopy.SubtitleDelay);
        delayMenu.Items.Add(DarkMenus.Item(
            "延迟 0.5 秒 (+0.5s)",
            (_, _) => MenuItem_SubDelayPlus_Click(null, null)));
        delayMenu.Items.Add(DarkMenus.Item(
            "提前 0.5 秒 (-0.5s)",
            (_, _) => MenuItem_SubDelayMinus_Click(null, null)));
        delayMenu.Items.Add(DarkMenus.Line());
        delayMenu.Items.Add(DarkMenus.Item(
            "重置字幕延迟",
            (_, _) => MenuItem_ResetSubDelay_Click(null, null)));
        subMenu.Items.Add(delayMenu);

        MenuItem sizeMenu = DarkMenus.Item(VideoMenuCopy.SubtitleSize);
        sizeMenu.Items.Add(DarkMenus.Item(
            "小",
            (_, _) => MenuItem_SubtitleSizeSmall_Click(null, null)));
        sizeMenu.Items.Add(DarkMenus.Item(
            "正常",
            (_, _) => MenuItem_SubtitleSizeNormal_Click(null, null)));
        sizeMenu.Items.Add(DarkMenus.Item(
            "大",
            (_, _) => MenuItem_SubtitleSizeLarge_Click(null, null)));
        sizeMenu.Items.Add(DarkMenus.Item(
            "超大",
            (_, _) => MenuItem_SubtitleSizeExtraLarge_Click(null, null)));
        subMenu.Items.Add(sizeMenu);
        return subMenu;
    }

    /// <summary>
    /// Does nothing if the menu was never built; otherwise it opens at the mouse pointer relative
    /// to this window.
    /// </summary>
    private void ShowVideoMenu()
    {
        if (_videoMenu is null)
        {
            return;
        }

        _videoMenu.PlacementTarget = this;
        _videoMenu.Placement = PlacementMode.MousePoint;
        _videoMenu.IsOpen = true;
    }

    /// <summary>
    /// Returns true if any one of the video, account, playlist or friends menus is open; each is
    /// checked for null first.
    /// </summary>
    private bool AnyMenuOpen()
    {
        if (_videoMenu is not null && _videoMenu.IsOpen)
        {
            return true;
        }

        if (_accountMenu is not null && _accountMenu.IsOpen)
        {
            return true;
        }

        if (PlaylistListBox is not null &&
            PlaylistListBox.ContextMenu is not null &&
            PlaylistListBox.ContextMenu.IsOpen)
        {
            return true;
        }

        if (FriendsMenu is not null && FriendsMenu.IsOpen)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Must be paired with ReleaseFullscreenZOrder; each hold raises the count by one.
    /// </summary>
    internal void HoldFullscreenZOrder()
    {
        _ownedDialogs += 1;
    }

    /// <summary>
    /// The count never drops below zero. Topmost is reasserted only when the count reaches zero
    /// while fullscreen, not while fullscreen is being applied, and not during ShowAbovePlayer.
    /// Example: two holds give 2, the first release gives 1 and changes nothing, the second gives 0
    /// and restores topmost.
    /// </summary>
    internal void ReleaseFullscreenZOrder()
    {
        if (_ownedDialogs > 0)
        {
            _ownedDialogs -= 1;
        }

        if (_ownedDialogs == 0 && _isFullScreen && !_applyingFullscreen && !_yieldTopmost)
        {
            DarkWindowFrame.SetTopmost(new WindowInteropHelper(this).Handle, true);
        }
    }

    /// <summary>
    /// Runs show directly when the window is neither fullscreen nor topmost. Otherwise it closes
    /// the video menu and drops topmost both in WPF and natively so the shown window can appear
    /// above the player.
    /// </summary>
    private T ShowAbovePlayer<T>(Func<T> show)
    {
        bool raised = _isFullScreen || Topmost;
        if (!raised)
        {
            return show();
        }

        if (_videoMenu is not null)
        {
            _videoMenu.IsOpen = false;
        }

        // While _yieldTopmost is set, ReleaseFullscreenZOrder will not re-raise the window in the
        // middle of the shown dialog.
        _yieldTopmost = true;
        try
        {
            Topmost = false;
            DarkWindowFrame.SetTopmost(new WindowInteropHelper(this).Handle, false);
            return show();
        }
        finally
        {
            // The finally block recomputes the wanted state from fullscreen or always-on-top
            // instead of restoring the earlier value, and it runs even if show throws.
            bool wanted = _isFullScreen || _alwaysOnTop;
            _yieldTopmost = false;
            Topmost = wanted;
            DarkWindowFrame.SetTopmost(new WindowInteropHelper(this).Handle, wanted);
        }
    }

    /// <summary>
    /// Called on every pointer move over the video panel: it shows the pause mark, then converts
    /// the cursor's screen position to window coordinates. Unlike the timer path, this runs in
    /// fullscreen too.
    /// </summary>
    private void VideoPanel_MouseMove(object? sender, Forms.MouseEventArgs e)
    {
        ShowPauseMark(true);
        // 鼠标移动时检查是否需要显示底部控制栏
        if (BottomControlBorder == null) { return; }

        // 将屏幕坐标转换为窗口坐标并检查是否在底部区域
        try
        {
            var mousePos = Forms.Cursor.Position;
            var screenPos = PointFromScreen(new Point(mousePos.X, mousePos.Y));
            var windowHeight = ActualHeight;
            // The bottom zone is the last 100 units of the window height; with ActualHeight 720
            // the pointer must be below Y = 620. The bar is shown only on entering the zone, and
            // the hide timer starts only on leaving it.
            if (screenPos.Y > windowHeight - 100)
            {
                if (!_isMouseOverBottom)
                {
                    _isMouseOverBottom = true;
                    ShowBottomControlBar();
                }
                _bottomBarTimer.Stop();
            }
            else
            {
                if (_isMouseOverBottom)
                {
                    _isMouseOverBottom = false;
                    _bottomBarTimer.Start();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Timer-driven version of the same bottom-zone check using the WPF mouse position; it returns
    /// early in fullscreen or when the bar element is missing.
    /// </summary>
    private void MouseCheckTimer_Tick(object? sender, EventArgs e)
    {
        if (BottomControlBorder == null || _isFullScreen) { return; }

        try
        {
            // 使用 WPF 的 Mouse.GetPosition 来检测鼠标位置
            var pos = System.Windows.Input.Mouse.GetPosition(this);
            double windowHeight = ActualHeight;

            // 鼠标在窗口底部 100px 范围内
            if (pos.Y > windowHeight - 100)
            {
                if (!_isMouseOverBottom)
                {
                    _isMouseOverBottom = true;
                    ShowBottomControlBar();
                }
                _bottomBarTimer.Stop();
            }
            else
            {
                if (_isMouseOverBottom)
                {
                    _isMouseOverBottom = false;
                    _bottomBarTimer.Start();
                }
            }
        }
        catch { }
    }

}
