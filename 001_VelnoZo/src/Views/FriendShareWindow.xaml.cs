/*
 * Core of the friend window: the constructor wires the owner's callbacks and binds the row
 * collections, and Loaded starts the first load. A static _current holds the single shown window.
 * The static entry points used by notifications (OpenPeerId, TryOpenPeer, IngestIncoming) read
 * _current and marshal work onto its Dispatcher. A static, lock-guarded mute set lets banners be
 * suppressed even before any window opens. The rest handles closing, the search and invite boxes,
 * bubble clicks and the composer: attachments, images, stickers and hold-to-record voice with a
 * 60-second limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelnoZo.Core;
using VelnoZo.Infrastructure;
using VelnoZo.Services;
using Microsoft.Win32;

namespace VelnoZo.Views;

/// <summary>朋友页：私信、好友申请和片子分享（圆角、深色、无多余控件）。</summary>
public sealed partial class FriendShareWindow : DarkDialogWindow
{
    /// <summary>
    /// The window shown through Present; it is cleared on close only while it is still the same
    /// instance.
    /// </summary>
    private static FriendShareWindow _current;

    private readonly string _token;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Non-null items given to the constructor; _pending starts as a copy and is the list that
    /// attach, remove and send edit.
    /// </summary>
    private readonly List<MediaItem> _preset;
    private readonly List<MediaItem> _pending;
    private int _statusPulse;
    private readonly ObservableCollection<AttachRow> _attaches = new();
    private readonly ObservableCollection<StickerPickRow> _stickerPicks = new();
    private readonly Dictionary<string, ImageSource> _stickers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Brush _statusBrush = Freeze(Color.FromRgb(242, 244, 248));
    private readonly Brush _errorBrush = Freeze(Color.FromRgb(230, 150, 110));
    private readonly ObservableCollection<RequestRow> _invites = new();
    private readonly ObservableCollection<RequestRow> _waiting = new();
    private readonly List<RequestRow> _incomingAll = new();
    private readonly List<RequestRow> _waitingAll = new();
    private readonly ObservableCollection<ThreadRow> _threads = new();
    private readonly ObservableCollection<BubbleRow> _bubbles = new();
    private readonly ObservableCollection<SearchHitRow> _searchHits = new();
    private List<FriendPerson> _people = new();
    private List<FriendGroupView> _groups = new();
    private List<ShareGrantView> _receivedGrants = new();
    private List<ShareGrantView> _sentGrants = new();
    private List<FriendMessageView> _messages = new();
    private readonly Dictionary<string, ImageSource> _pictures = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pictureTried = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ImageSource> _previewPictures = new(StringComparer.Ordinal);
    private readonly HashSet<string> _previewTried = new(StringComparer.Ordinal);
    private readonly HashSet<string> _voiceTried = new(StringComparer.Ordinal);
    private string _playingVoiceId = "";
    /// <summary>
    /// Owner callbacks: _play and _playOwn return failure text, where empty means success, and _add
    /// queues one item.
    /// </summary>
    private readonly Func<MediaItem, bool> _add;
    private readonly Func<MediaItem, string> _play;
    private readonly Func<MediaItem, string> _playOwn;
    private readonly Action<IReadOnlyDictionary<string, string>> _applyStates;
    private readonly Brush _mineBrush = Freeze(Color.FromRgb(61, 90, 128));
    private readonly Brush _theirBrush = Freeze(Color.FromRgb(42, 47, 58));
    private readonly string _openFriendId;
    private string _peerId = "";
    private string _peerName = "";
    private string _highlightId = "";
    /// <summary>
    /// Optional; when null, sends that contain local files are refused.
    /// </summary>
    private readonly Func<string, IReadOnlyList<MediaItem>, Task<string>> _sendLocal;
    private string _sentKeep;
    private FriendGroupView _openGroup;
    private MediaPlayer _voicePlayer;
    private bool _voicePaused;
    private System.Windows.Threading.DispatcherTimer _voiceLimit;
    private bool _voiceStopping;
    private bool _voiceFinishing;
    private bool _recordingVoice;
    /// <summary>
    /// _busy guards ReloadAsync, _posting guards SendCoreAsync, and _closed is set in OnClosed and
    /// checked after awaits.
    /// </summary>
    private bool _busy;
    private bool _posting;
    private bool _closed;
    private bool _hasMore;
    private bool _loadedEarlier;
    private bool _loadingEarlier;
    private bool _searchOpen;
    private CancellationTokenSource _typingWatch;
    private bool _peerTyping;
    private bool _announcedTyping;
    private DateTimeOffset _lastTypedAt;
    private DateTimeOffset _lastTypingSentAt;
    private long _imeGuardUntil;
    // 静音缓存：最后一次完整拉取的朋友资料算出的静音集合，按当前登录用户替换。
    private static readonly object MuteGate = new();
    /// <summary>
    /// Replaced as a whole under MuteGate and never edited in place; readers get a copy.
    /// </summary>
    private static HashSet<string> KnownMutes = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays false until the first RememberMutes, and until then callers' fallback lists decide.
    /// </summary>
    private static bool MutesKnown;

    /// <summary>
    /// Collections are bound after InitializeComponent has created the controls. Chat text is
    /// capped at 2000 characters, and the status bar follows composer resizes.
    /// </summary>
    public FriendShareWindow(string token, string apiBaseUrl, IReadOnlyList<MediaItem> preset, Func<MediaItem, bool> add, Func<MediaItem, string> play, Func<MediaItem, string> playOwn, Action<IReadOnlyDictionary<string, string>> applyStates, string openFriendId, bool holdSend = false, Func<string, IReadOnlyList<MediaItem>, Task<string>> sendLocal = null, bool openInvite = false)
    {
        _token = token;
        _apiBaseUrl = apiBaseUrl;
        _preset = preset?.Where(item => item != null).ToList() ?? new List<MediaItem>();
        _pending = new List<MediaItem>(_preset);
        _add = add;
        _play = play;
        _playOwn = playOwn;
        _applyStates = applyStates;
        _openFriendId = openFriendId ?? "";
        _sendLocal = sendLocal;
        InitializeComponent();
        InviteList.ItemsSource = _invites;
        WaitList.ItemsSource = _waiting;
        ThreadList.ItemsSource = _threads;
        MessageList.ItemsSource = _bubbles;
        ChatSearchList.ItemsSource = _searchHits;
        AttachList.ItemsSource = _attaches;
        StickerList.ItemsSource = _stickerPicks;
        ChatBox.MaxLength = 2000;
        ComposerHost.SizeChanged += (_, _) => PlaceStatus();
        PaintAttach();
        PaintStickers();
        Loaded += async (_, _) =>
        {
            if (openInvite) ShowInvite();
            await LoadSafeAsync();
        };
    }

    /// <summary>
    /// Closes any earlier window so only one exists. The Closed handler clears _current only if it
    /// still points at this window, so an old window closing cannot clear a newer one.
    /// </summary>
    internal static void Present(FriendShareWindow window)
    {
        if (window == null) return;
        _current?.Close();
        _current = window;
        window.Closed += (_, _) => { if (ReferenceEquals(_current, window)) _current = null; };
        window.Show();
    }

    // 当前打开的同城会话 userId；窗口关着或没开会话时返回空。
    internal static string OpenPeerId =>
        _current != null && !_current._closed ? _current._peerId : "";

    // 登录那一刹就记下朋友资料里的静音，好让更早到货的批量消息一样不弹横幅。
    internal static void RememberMutes(IEnumerable<FriendPerson> people, IEnumerable<FriendGroupView> groups = null)
    {
        // Computes the muted ids from the given friend and group rows.
        var known = NotificationCenter.MutedIds(people, groups);
        // 静音只代表最后一次完整拉取出来的朋友资料；旧缓存不能在新名单返回前生效。
        lock (MuteGate) { KnownMutes = known; MutesKnown = true; }
    }

    /// <summary>
    /// Returns a copy taken under the lock so callers can enumerate it freely; before any full pull
    /// it computes from the caller's lists.
    /// </summary>
    internal static IReadOnlyCollection<string> MutesForNotice(
        IEnumerable<FriendPerson> fallback, IEnumerable<FriendGroupView> fallbackGroups = null)
    {
        lock (MuteGate)
            return MutesKnown
                ? new HashSet<string>(KnownMutes, StringComparer.Ordinal)
                : NotificationCenter.MutedIds(fallback, fallbackGroups);
    }

    // 点系统横幅可以直接跳到会话；窗口没开或正忙时返回假，让通知层回退成打开窗口。
    internal static bool TryOpenPeer(string userId)
    {
        // A blank id returns false. True only means the open was scheduled; a later load failure
        // surfaces through RunAsync's status.
        var id = (userId ?? "").Trim();
        if (id.Length == 0 || _current == null || _current._closed) return false;
        var window = _current;
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (window._closed) return;
            var name = window.PeerName(id);
            window.RunAsync(async () =>
            {
                await window.LoadMessagesAsync(id);
                if (!window._closed) window.ShowPeer(id, name);
            });
        }));
        return true;
    }

    // 小号在朋友窗里有人发新东西：好友列表来信时间和消息缓存顺着刷新；
    // 正在看着那位好友时直接拉新消息上屏，顺带把新消息标已读。
    internal static void IngestIncoming()
    {
        // Runs on the window's dispatcher. Threads are rebuilt, and an open chat reloads messages
        // from the local store, not the network, before redrawing and scrolling after layout.
        if (_current == null || _current._closed) return;
        var window = _current;
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (window._closed) return;
            window.FillThreads();
            if (window._peerId.Length == 0) return;
            window._messages = LocalMessages(window._peerId).ToList();
            window.FillBubbles();
            window.Dispatcher.BeginInvoke(new Action(() => window.MessageScroll.ScrollToEnd()),
                System.Windows.Threading.DispatcherPriority.Background);
        }));
    }

    /// <summary>
    /// _closed is set first so pending continuations stop. Voice capture is cancelled with its file
    /// discarded, and playback stops.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        StopTypingWatch(true);
        StopVoiceCapture(false);
        StopVoicePlayback();
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Back_Click(object sender, RoutedEventArgs e) => ShowList();

    private async void Invite_Click(object sender, RoutedEventArgs e) => await RunAsync(InviteAsync);

    /// <summary>
    /// Enter starts the invite without awaiting it; RunAsync contains any failure.
    /// </summary>
    private void InviteBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        RunAsync(InviteAsync);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
    }

    /// <summary>
    /// Refilters threads and, through FillThreads, the request lists on every keystroke.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SearchWatermark != null)
            SearchWatermark.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FillThreads();
    }

    private void InviteBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        InviteWatermark.Visibility = InviteBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Thread_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ThreadRow row }) return;
        await RunAsync(() => OpenThreadAsync(row));
    }

    /// <summary>
    /// Dispatch order: retry, then image, voice, sticker (no action), then grant play. Recalled
    /// images or voice fall through to PlayBubble, which returns when there is no grant.
    /// </summary>
    private void Bubble_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BubbleRow row }) return;
        if (row.CanRetry)
        {
            RunAsync(() => RetryOutgoingAsync(row));
            return;
        }
        if (row.ImageMessage && !row.Recalled)
        {
            OpenPicture(row);
            return;
        }
        if (row.VoiceMessage && !row.Recalled)
        {
            RunAsync(() => PlayVoiceAsync(row));
            return;
        }
        if (row.StickerMessage) return;
        PlayBubble(row);
    }

    /// <summary>
    /// Single image only; a cancelled dialog or a blank path sends nothing.
    /// </summary>
    private void AttachImage_Click(object sender, RoutedEventArgs e)
    {
        if (_peerId.Length == 0) return;
        var open = new OpenFileDialog
        {
            Title = "图片",
            Filter = "图片|*.jpg;*.jpeg;*.png;*.gif;*.webp|所有文件|*.*",
            Multiselect = false
        };
        if (open.ShowDialog(this) != true || string.IsNullOrWhiteSpace(open.FileName)) return;
        RunAsync(() => SendPickedImageAsync(open.FileName));
    }

    private void ToggleStickers_Click(object sender, RoutedEventArgs e)
    {
        if (_peerId.Length == 0) return;
        StickerList.Visibility = StickerList.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The picker closes before the send starts.
    /// </summary>
    private void Sticker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: StickerPickRow pick }) return;
        if (_peerId.Length == 0 || string.IsNullOrWhiteSpace(pick.Id)) return;
        StickerList.Visibility = Visibility.Collapsed;
        RunAsync(() => SendStickerAsync(pick.Id));
    }

    /// <summary>
    /// Refused with no chat, while already recording, or while stopping. Each clip gets a new local
    /// id as its .wav name. Capturing the mouse lets a release outside the button still end the
    /// recording.
    /// </summary>
    private void Voice_Down(object sender, MouseButtonEventArgs e)
    {
        if (_peerId.Length == 0 || FriendVoiceCapture.IsRecording || _voiceStopping) return;
        e.Handled = true;
        if (!FriendVoiceCapture.TryStart(Path.Combine(VoiceFolder(), FriendChatSend.NewLocalId() + ".wav"), out var error))
        {
            SetStatus(error ?? "没有录音权限，请在系统设置里打开麦克风。", true);
            return;
        }
        if (sender is UIElement element) element.CaptureMouse();
        ShowVoiceRecording();
        _voiceLimit?.Stop();
        // Any earlier timer is stopped first; the new one ends the recording after 60 seconds.
        _voiceLimit = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _voiceLimit.Tick += VoiceLimit_Tick;
        _voiceLimit.Start();
    }

    private void Voice_Up(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The finish is claimed before capture is released, so a capture-loss event caused by the
        // release finds _voiceFinishing set and does nothing.
        if (!BeginFinishVoice()) return;
        if (sender is UIElement element && element.IsMouseCaptured) element.ReleaseMouseCapture();
        RunAsync(() => FinishVoiceAsync(true));
    }

    private void Voice_Lost(object sender, MouseEventArgs e)
    {
        if (!BeginFinishVoice()) return;
        RunAsync(() => FinishVoiceAsync(true));
    }

    private void VoiceLimit_Tick(object sender, EventArgs e)
    {
        if (!BeginFinishVoice()) return;
        if (VoiceButton != null && VoiceButton.IsMouseCaptured) VoiceButton.ReleaseMouseCapture();
        RunAsync(() => FinishVoiceAsync(true));
    }

    /// <summary>
    /// The single gate for the three ways a recording ends; only the first caller while recording
    /// gets true.
    /// </summary>
    private bool BeginFinishVoice()
    {
        if (!FriendVoiceCapture.IsRecording || _voiceStopping || _voiceFinishing) return false;
        _voiceFinishing = true;
        return true;
    }

    /// <summary>
    /// The limit timer always stops. keepFile leaves the recorder running; otherwise an active
    /// recording is cancelled and the idle UI comes back.
    /// </summary>
    private void StopVoiceCapture(bool keepFile)
    {
        _voiceLimit?.Stop();
        _voiceLimit = null;
        if (keepFile) return;
        if (FriendVoiceCapture.IsRecording) FriendVoiceCapture.Cancel();
        ShowVoiceIdle();
    }

    /// <summary>
    /// Refused for group chats.
    /// </summary>
    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (IsGroup(null))
        {
            SetStatus("群里不能发片子。", true);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "发送文件",
            Filter = FriendShare.MediaDialogFilter(),
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true || dialog.FileNames == null || dialog.FileNames.Length == 0) return;
        var picked = new List<MediaItem>();
        // Paths that cannot be adopted, have a blank source, or match a pending source (ignoring
        // case) are skipped.
        foreach (var path in dialog.FileNames)
        {
            var item = PlaylistRestore.Adopt(path);
            if (item != null && !string.IsNullOrWhiteSpace(item.Source)
                && !_pending.Any(row => string.Equals(row.Source, item.Source, StringComparison.OrdinalIgnoreCase)))
                picked.Add(item);
        }
        if (picked.Count == 0)
        {
            SetStatus("没有选到可以发送的文件。", true);
            return;
        }
        // The whole pick is refused if the total would pass 50: 48 pending plus 3 picked is 51, so
        // nothing is added.
        if (_pending.Count + picked.Count > 50)
        {
            SetStatus(FriendShare.TooManyItems, true);
            return;
        }
        _pending.AddRange(picked);
        PaintAttach();
    }

    private void RemoveAttach_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AttachRow row }) return;
        // Removes every pending item whose source matches the row, ignoring case.
        _pending.RemoveAll(item => string.Equals(item.Source, row.Source, StringComparison.OrdinalIgnoreCase));
        PaintAttach();
    }

    /// <summary>
    /// The title falls back from display name to file name to a default. The file button is hidden
    /// for groups, and the send button state is refreshed.
    /// </summary>
    private void PaintAttach()
    {
        _attaches.Clear();
        foreach (var item in _pending)
        {
            var title = (item.DisplayName ?? "").Trim();
            if (title.Length == 0) title = Path.GetFileName(item.Source ?? "");
            if (title.Length == 0) title = "未命名";
            _attaches.Add(new AttachRow { Title = title, Source = item.Source ?? "" });
        }
        if (AttachList != null)
            AttachList.Visibility = _attaches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (AttachFileButton != null)
            AttachFileButton.Visibility = IsGroup(null) ? Visibility.Collapsed : Visibility.Visible;
        PaintSend();
    }

    private void PaintSend()
    {
        if (SendChatButton == null) return;
        // Send needs an open chat and either non-blank text or a pending item.
        SendChatButton.IsEnabled = _peerId.Length > 0 && (!string.IsNullOrWhiteSpace(ChatBox.Text) || _pending.Count > 0);
    }

    private bool NearBottom()
    {
        if (MessageScroll == null) return true;
        // Uses a 32-pixel tolerance: with 500 scrollable, an offset of 470 counts as near the
        // bottom and 460 does not. No scroll viewer counts as near.
        return MessageScroll.ScrollableHeight <= 0 || MessageScroll.VerticalOffset >= MessageScroll.ScrollableHeight - 32;
    }

    private void PlaceStatus()
    {
        // In the chat page the status bar sits 20 above the measured composer; otherwise it sits
        // 24 from the bottom.
        double bottom = 24;
        if (ChatPage.Visibility == Visibility.Visible && ComposerHost != null && ComposerHost.ActualHeight > 0)
            bottom = ComposerHost.ActualHeight + 20;
        StatusBar.Margin = new Thickness(24, 0, 24, bottom);
    }
}
