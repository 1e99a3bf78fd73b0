/*
 * Builds a dialog that finds DLNA renderers and Chromecast devices on the local network and sends
 * the offered media to one of them. On load, SearchAsync runs both discoveries under one
 * cancellation source and fills the two lists. The push buttons get a media URL from MediaUrl,
 * which passes a direct link through or starts a LanFileHost for a local file once and reuses it
 * for both kinds of device. DLNA pause and stop reuse the control URI remembered by the last DLNA
 * push. Closing marks the window closed, cancels searching, and in the background stops playback
 * that used the local host before disposing the Cast connection and the host.
 */
using System.Windows;
using System.Windows.Controls;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

// 投屏。用的人不懂「串流」「渲染器」是什么，窗里一个字都不能出现这种词。
// 只有两步：选一台、按一下。出错了说人话。
internal sealed class CastWindow : DarkDialogWindow
{
    readonly CastOffer _offer; // 投什么：本机文件，或已经在跑的那条链接
    readonly ListBox _dlna = new();
    readonly ListBox _casts = new();
    readonly TextBlock _line = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _castLine = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    readonly CastWire _cast = new();
    readonly Button _push; readonly Button _castPush;

    LanFileHost? _host; // 本机文件要先开一个临时局域网地址
    Uri? _control;      // 投到哪一台电视
    /// <summary>
    /// Set once a local-file URL has been handed out; it decides whether OnClosed tells the Cast
    /// and DLNA devices to stop before the host is disposed.
    /// </summary>
    bool _localServed;
    /// <summary>
    /// Replaced on every search, so pressing search again cancels the search still running.
    /// </summary>
    CancellationTokenSource _search = new();
    /// <summary>
    /// Lets an older SearchAsync that resumes after a newer one has started drop its results
    /// instead of overwriting the lists.
    /// </summary>
    int _searchGeneration;
    /// <summary>
    /// Checked by both status setters and by the finally blocks, so nothing touches controls after
    /// close.
    /// </summary>
    bool _closed;

    public CastWindow(CastOffer offer)
    {
        // A null offer becomes a default CastOffer, so later reads of _offer need no null check.
        _offer = offer ?? new CastOffer();
        DialogKit.Prepare(this, "投屏", 760, 680, true);
        MinWidth = 560; MinHeight = 480;

        var tip = new TextBlock
        {
            Text = "找同一网络里开了 DLNA 的电视或盒子，也可以投 Chromecast。本机文件会临时开一个局域网地址，关掉这个窗口就停。",
            Foreground = DialogKit.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        };

        var list = new TextBlock { Text = "DLNA", Foreground = DialogKit.Ink, Margin = new Thickness(0, 0, 0, 6) };
        var castList = new TextBlock { Text = "Chromecast", Foreground = DialogKit.Ink, Margin = new Thickness(0, 12, 0, 6) };
        _push = DialogKit.Button(this, "投到这台", primary: true);
        var pause = DialogKit.Button(this, "暂停");
        var stop = DialogKit.Button(this, "停止");
        var search = DialogKit.Button(this, "再找一次");
        _castPush = DialogKit.Button(this, "投到 Chromecast", primary: true);
        var pauseCast = DialogKit.Button(this, "暂停 Cast");
        var stopCast = DialogKit.Button(this, "停止 Cast");
        _push.Click += async (_, _) => await PushDlnaAsync();
        // Pause and stop share SendAsync, passing the DLNA call and its success text; both need a
        // renderer chosen by an earlier DLNA push.
        pause.Click += async (_, _) => await SendAsync((u, t) => DlnaBrowser.PauseAsync(u, t), "已暂停。");
        stop.Click += async (_, _) => await SendAsync((u, t) => DlnaBrowser.StopAsync(u, t), "已让电视停止。");
        search.Click += async (_, _) => await SearchAsync();
        _castPush.Click += async (_, _) => await PushCastAsync();
        pauseCast.Click += async (_, _) =>
        {
            // The Cast call runs on the thread pool. The returned text is shown and also compared
            // with the success wording to pick the error style, so any other text counts as a
            // failure.
            var line = await Task.Run(_cast.Pause);
            SetCastLine(line, line != "已暂停。");
        };
        stopCast.Click += async (_, _) =>
        {
            var line = await Task.Run(_cast.StopPlayback);
            SetCastLine(line, line != "已让 Chromecast 停止。");
        };

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var button in new[] { _push, pause, stop, search, _castPush, pauseCast, stopCast })
        {
            button.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(button);
        }

        SetLine("正在查找同一网络里的电视…", false);
        SetCastLine("正在查找 Chromecast…", false);

        // Order matters here: the tip docks to the top, the buttons and status lines dock to the
        // bottom, and the target grid, added last, fills what is left.
        var stack = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(tip, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        var statuses = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        statuses.Children.Add(_line);
        statuses.Children.Add(_castLine);
        DockPanel.SetDock(statuses, Dock.Bottom);

        var targets = new Grid();
        targets.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The DLNA list gets 1.2 shares of the leftover height and the Chromecast list 1 share, so
        // 440 px of free space splits into 240 and 200.
        targets.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.2, GridUnitType.Star) });
        targets.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        targets.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        targets.Children.Add(list);
        Grid.SetRow(_dlna, 1); targets.Children.Add(_dlna);
        Grid.SetRow(castList, 2); targets.Children.Add(castList);
        Grid.SetRow(_casts, 3); targets.Children.Add(_casts);

        stack.Children.Add(tip);
        stack.Children.Add(actions);
        stack.Children.Add(statuses);
        stack.Children.Add(targets);

        var root = new Grid();
        // A fixed 32 px title row, the same height as the caption set in DarkDialogWindow's
        // chrome.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(DialogKit.TitleBar(this, "投屏"));
        Grid.SetRow(stack, 1);
        root.Children.Add(stack);
        Content = root;

        // Discovery starts only after load, and the returned task is discarded rather than
        // awaited.
        Loaded += (_, _) => _ = SearchAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before anything else so status updates and pending button re-enables stop at once.
        _closed = true;
        try { _search.Cancel(); } catch (ObjectDisposedException) { }
        try { _search.Dispose(); } catch (ObjectDisposedException) { }
        // Fields are copied to locals and _host is cleared, so the background task works on its
        // own snapshot and MediaUrl cannot hand out a host that is being disposed.
        var host = _host;
        var control = _control;
        var cast = _cast;
        var stopTv = _localServed;
        _host = null;
        // Cleanup runs off the UI thread in order: stop Cast playback if a local file was served,
        // dispose the Cast wire, ask the DLNA renderer to stop within 2 seconds, and only then
        // dispose the host.
        _ = Task.Run(async () =>
        {
            try { if (stopTv) cast.StopPlayback(); }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
            cast.Dispose();
            if (stopTv && control is not null)
            {
                try
                {
                    using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await DlnaBrowser.StopAsync(control, limit.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is OperationCanceledException or IOException) { }
            }
            host?.Dispose();
        });
        base.OnClosed(e);
    }

    async Task SearchAsync()
    {
        // Each call takes a new generation and cancels the previous token; a canceled DLNA search
        // returns without touching the UI.
        int generation = ++_searchGeneration;
        var previous = _search;
        _search = new CancellationTokenSource();
        try { previous.Cancel(); previous.Dispose(); }
        catch (ObjectDisposedException) { }
        var token = _search.Token;
        SetLine("正在查找同一网络里的电视…", false);
        SetCastLine("正在查找 Chromecast…", false);
        IReadOnlyList<DlnaRenderer> found;
        try { found = await DlnaBrowser.SearchAsync(token, TimeSpan.FromSeconds(4)); }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or ObjectDisposedException) { found = []; }
        // After each await, a stale generation or a closed window discards the results.
        if (generation != _searchGeneration || _closed) return;

        _dlna.Items.Clear();
        foreach (var renderer in found) _dlna.Items.Add(renderer);
        if (found.Count == 0) SetLine(CastOffer.NoRenderer, true);
        else SetLine("找到 " + found.Count + " 台电视。", false);

        IReadOnlyList<CastDevice> casts;
        // The two four-second searches run one after the other on the same token. Here
        // cancellation also just yields an empty list, and the generation check below then returns
        // early.
        try { casts = await CastBrowser.SearchAsync(token, TimeSpan.FromSeconds(4)); }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or System.Net.Sockets.SocketException or ObjectDisposedException) { casts = []; }
        if (generation != _searchGeneration || _closed) return;

        _casts.Items.Clear();
        foreach (var cast in casts) _casts.Items.Add(cast);
        if (casts.Count == 0) SetCastLine(CastOffer.NoCast, true);
        else SetCastLine("找到 " + casts.Count + " 台 Chromecast。", false);
    }

    // 本机文件起一个临时网页地址，电视才拉得到；链接则直接用。
    string? MediaUrl(bool cast = false)
    {
        // A direct link goes straight to the device: no host is started and _localServed stays
        // false.
        if (_offer.Kind == CastOfferKind.DirectUrl) return _offer.Url;
        // Errors go to the status line of whichever target asked for the URL.
        Action<string, bool> say = cast ? SetCastLine : SetLine;
        // If starting fails, _host stays null, so the next push tries again.
        _host ??= LanFileHost.TryStart(_offer.LocalPath);
        if (_host is null) { say(CastOffer.MissingFile, true); return null; }
        var url = _host.PublicUrl;
        if (string.IsNullOrWhiteSpace(url)) { say(CastOffer.NoLan, true); return null; }
        _localServed = true;
        return url;
    }

    async Task PushDlnaAsync()
    {
        // A renderer without a control URI is treated the same as no selection.
        if (_dlna.SelectedItem is not DlnaRenderer renderer || renderer.Control is null)
        {
            SetLine("先选一台电视。", true);
            return;
        }
        // Disabled during the push so a second click cannot start an overlapping push; finally
        // re-enables it unless the window has closed.
        _push.IsEnabled = false;
        try
        {
            var url = MediaUrl();
            if (url is null) return;
            // Recorded before the result is known, so pause and stop target this renderer even if
            // the push fails.
            _control = renderer.Control;
            SetLine("正在投到 " + renderer.Name + "…", false);
            var result = await DlnaBrowser.PushAsync(renderer, url, _offer.Title);
            if (result.Ok) { AppLog.Info("投屏 已推送"); SetLine("已经投到 " + renderer.Name + "。", false); }
            else { AppLog.Error("投屏 失败"); SetLine(string.IsNullOrEmpty(result.Message) ? CastOffer.PushFailed : result.Message, true); }
        }
        finally
        {
            if (!_closed) _push.IsEnabled = true;
        }
    }

    async Task SendAsync(Func<Uri, CancellationToken, Task<DlnaCall>> call, string done)
    {
        if (_control is null) { SetLine("先选一台电视。", true); return; }
        // Only the push button is disabled, so a push cannot start while pause or stop is in
        // flight.
        _push.IsEnabled = false;
        try
        {
            // No cancellation token: the call runs to completion even if the window closes, and
            // SetLine then does nothing.
            var result = await call(_control, CancellationToken.None);
            // Success shows the given text; failure shows the device's message, or the unreachable
            // text when that message is empty.
            SetLine(result.Ok ? done : string.IsNullOrEmpty(result.Message) ? CastOffer.Unreachable : result.Message, !result.Ok);
        }
        finally { if (!_closed) _push.IsEnabled = true; }
    }

    async Task PushCastAsync()
    {
        if (_casts.SelectedItem is not CastDevice device) { SetCastLine("先选一台 Chromecast。", true); return; }
        _castPush.IsEnabled = false;
        try
        {
            var url = MediaUrl(cast: true);
            if (url is null) return;
            SetCastLine("正在投到 " + device.Name + "…", false);
            // Runs on the thread pool, with the MIME type derived from the URL by
            // DlnaProtocol.Mime.
            var line = await Task.Run(() => _cast.Push(device.Host, device.Port, url, DlnaProtocol.Mime(url), _offer.Title));
            if (line == CastOffer.CastOk) AppLog.Info("投屏 Chromecast 已推送");
            else AppLog.Error("投屏 Chromecast 失败");
            // Only the exact CastOk text counts as success; an empty reply is shown as CastFailed
            // in the error style.
            SetCastLine(string.IsNullOrEmpty(line) ? CastOffer.CastFailed : line, line != CastOffer.CastOk);
        }
        finally { if (!_closed) _castPush.IsEnabled = true; }
    }

    void SetLine(string text, bool error)
    {
        if (_closed) return;
        // Callers can be on thread-pool continuations; off the UI thread the call re-posts itself
        // through the dispatcher, where the _closed check runs again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetLine(text, error)));
            return;
        }
        DialogKit.Status(_line, text, error);
    }
    void SetCastLine(string text, bool error)
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetCastLine(text, error)));
            return;
        }
        DialogKit.Status(_castLine, text, error);
    }
}
