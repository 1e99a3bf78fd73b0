/*
 * Sends and receives files between nearby devices, and runs the magnet progress overlay for the
 * player window. Incoming relay meets are polled by AcceptIncomingMeetsAsync. Each new meet is
 * handed to a background task while its id is held in _meetBusy, and ForgetMeet later removes the
 * id on the dispatcher. Outgoing sends pass from SendNearbyAsync to SendRosterAsync to
 * SendToPeerAsync, which pairs by account key or by a typed code before calling
 * LanTransfer.SendAsync. The Wi-Fi receive dialog works through four callbacks over the shared
 * _lan server. The magnet overlay moves between an expanded cover, a corner badge and hidden,
 * refreshed every 400 ms while open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;

namespace VelnoZo.Views;

public partial class PlayerWindow : Window, IDropTarget
{
    /// <summary>
    /// Polls the account's pending meets once and starts a background receive for each new valid
    /// one. It returns at once while closing, while a nearby send runs, or while an earlier poll is
    /// still awaiting. It also needs a stored session with a non-blank token.
    /// </summary>
    private async Task AcceptIncomingMeetsAsync()
    {
        if (_closing || _lanSending || _meetPoll)
        {
            return;
        }
        var session = Data.AccountSession.TryLoad();
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
        {
            return;
        }
        // The flag is set before the first await, so a caller arriving during the network call
        // returns early. The finally clears it even when the call throws.
        _meetPoll = true;
        try
        {
            var pending = await Services.FriendShareClient.ListMeetsAsync(session.Token, _settings?.ApiBaseUrl);
            // The window may have started closing during the await, so the result is dropped. A
            // null, failed or incoming-less reply ends the poll without touching _meetBusy.
            if (_closing || pending is null || !pending.Ok || pending.Incoming is null)
            {
                return;
            }
            foreach (var call in pending.Incoming)
            {
                // Entries with a malformed id are skipped. So are entries whose id is still being
                // received from an earlier poll, so a meet listed on consecutive polls is not
                // received twice at once.
                if (call is null || !LanProtocol.IsMeetId(call.MeetId) || _meetBusy.Contains(call.MeetId))
                {
                    continue;
                }
                // The id is marked busy before the task is started, so the next poll already sees
                // it as taken.
                _meetBusy.Add(call.MeetId);
                // Values are copied into locals so the background task works from values fixed at
                // this point. A null relay or ticket becomes an empty string.
                var meetId = call.MeetId;
                var relay = call.Relay ?? "";
                var ticket = call.Ticket ?? "";
                var token = session.Token;
                var api = _settings?.ApiBaseUrl;
                // The poll does not wait for receives. IO, socket, HTTP and cancellation failures
                // inside the task are swallowed, and the finally releases the id either way.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ReceiveOneMeetAsync(token, api, meetId, relay, ticket);
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or HttpRequestException or TaskCanceledException)
                    {
                    }
                    finally
                    {
                        // The id is released whether the receive succeeded or failed, so a meet
                        // that is still listed can be taken up again by a later poll.
                        ForgetMeet(meetId);
                    }
                });
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or HttpRequestException or TaskCanceledException)
        {
        }
        finally
        {
            _meetPoll = false;
        }
    }

    /// <summary>
    /// Removes a meet id from _meetBusy through the dispatcher, because it is called from
    /// background tasks while the poll loop also uses _meetBusy. If the dispatcher is disposed or
    /// shut down, the removal is silently dropped.
    /// </summary>
    private void ForgetMeet(string meetId)
    {
        try
        {
            _ = Dispatcher.BeginInvoke(new Action(() => _meetBusy.Remove(meetId)));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Decides whether an endpoint is a publicly routable address. It needs a port of at least 1
    /// and rejects loopback, IPv6 link-local, site-local and multicast addresses. IPv4 must be
    /// advertisable and not a private LAN address per LanAddresses. Families other than IPv4 and
    /// IPv6 are refused.
    /// </summary>
    private static bool IsPublicEnd(IPEndPoint? end)
    {
        if (end is null || end.Port < 1 || end.Address is null)
        {
            return false;
        }
        if (IPAddress.IsLoopback(end.Address))
        {
            return false;
        }
        var address = end.Address;
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
        {
            return false;
        }
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return LanAddresses.CanAdvertise(address) && !LanAddresses.IsPrivateLan(address);
        }
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }
        // Both constants denote the unspecified IPv6 address ::, which is never a reachable peer.
        if (address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None))
        {
            return false;
        }
        // The last test rejects the unique local range fc00::/7, because masking the first byte
        // with 0xfe maps both 0xfc and 0xfd to 0xfc. For example, fd12::1 gives 0xfd & 0xfe = 0xfc
        // and is refused, while 2001:db8::1 gives 0x20 and passes.
        var bytes = address.GetAddressBytes();
        return bytes.Length != 16 || (bytes[0] & 0xfe) != 0xfc;
    }

    private static string FormatEnd(IPEndPoint end)
    {
        if (end.Address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return "[" + end.Address + "]:" + end.Port.ToString(CultureInfo.InvariantCulture);
        }
        return end.Address + ":" + end.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the signed-in account id for LAN use, or an empty string when there is no session or
    /// the id stays invalid. If the stored id or LAN key is malformed, it asks the account service
    /// once. When the reply has a valid id, it stores the id and any valid key trimmed and
    /// lowercased, then saves. Save failures are ignored, so the in-memory values still apply to
    /// this call.
    /// </summary>
    private async Task<string> RememberLanAccountAsync()
    {
        var session = Data.AccountSession.TryLoad();
        if (session is null)
        {
            return "";
        }
        if (!LanProtocol.IsUserId(session.AccountId) || !LanProtocol.IsLanKey(session.LanKey))
        {
            var call = await Services.AccountClient.MeAsync(session.Token, _settings?.ApiBaseUrl);
            if (!_closing && call!.Ok && LanProtocol.IsUserId(call.AccountId))
            {
                session.AccountId = call.AccountId.Trim().ToLowerInvariant();
                if (LanProtocol.IsLanKey(call.LanKey))
                {
                    session.LanKey = call.LanKey.Trim().ToLowerInvariant();
                }
                try
                {
                    session.Save();
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException)
                {
                }
            }
        }
        // The identity is re-applied to any running server, so it carries the id and key just
        // fetched.
        if (_lan is not null)
        {
            ApplyLanIdentity(_lan);
        }
        return LanProtocol.IsUserId(session.AccountId) ? session.AccountId : "";
    }

    /// <summary>
    /// Callback for a file received by the LAN server. The playlist add and notice are posted to
    /// the dispatcher, and closing is checked again inside the posted action because the window may
    /// begin closing in between. With no sender name, the notice shows the file name instead.
    /// </summary>
    private void AcceptLanFile(string path, string from)
    {
        if (_closing || string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closing)
                {
                    return;
                }
                AddToPlaylist(path);
                var notice = string.IsNullOrWhiteSpace(from) ? "已收到 " + Path.GetFileName(path) : SidebarCopy.ReceivedFrom(from);
                ShowOsd(notice, 2500);
            }), DispatcherPriority.Normal);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Opens the Wi-Fi receive dialog modally, wired to the start, pause, stop and status callbacks
    /// below. If a server already exists, browser upload is enabled and unpaused before the dialog
    /// appears.
    /// </summary>
    private void ShowWifiReceive()
    {
        if (_lan is not null)
        {
            _lan.BrowserUpload = true;
            _lan.ReceivePaused = false;
            _wifiReceiveOn = true;
        }
        new WifiReceiveWindow(StartWifiReceive, ToggleWifiPause, StopWifiReceive, ReadWifi)
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// Flips the server's pause flag, and does nothing when no server exists.
    /// </summary>
    private void ToggleWifiPause()
    {
        if (_lan is null)
        {
            return;
        }
        _lan.ReceivePaused = !_lan.ReceivePaused;
    }

    /// <summary>
    /// Start callback for the dialog. It returns false while closing or when the server cannot
    /// start. A new server gets the inbox folder, the received-file callback and the current
    /// identity. It is stored in _lan only after Start succeeds, so a failed start disposes it,
    /// leaves _lan null and sets _wifiFault for ReadWifi to show.
    /// </summary>
    private bool StartWifiReceive()
    {
        if (_closing)
        {
            return false;
        }
        // Clearing the earlier fault lets a retry report fresh status.
        _wifiFault = "";
        if (_lan is null)
        {
            var server = new LanShareServer(CopyLanItems, LanInboxDirectory());
            server.WhenReceived(AcceptLanFile);
            ApplyLanIdentity(server);
            try
            {
                server.BrowserUpload = true;
                server.Start(47651, 47650);
                _lan = server;
            }
            catch (Exception ex) when (ex is SocketException or IOException or InvalidOperationException)
            {
                server.Dispose();
                _wifiFault = "没有打开接收。端口可能被占用。";
                return false;
            }
        }
        else
        {
            _lan.BrowserUpload = true;
        }
        _wifiReceiveOn = true;
        return true;
    }

    /// <summary>
    /// Turns browser upload off and unpauses the server. The server itself keeps running while a
    /// session exists and is stopped entirely otherwise.
    /// </summary>
    private void StopWifiReceive()
    {
        _wifiReceiveOn = false;
        _wifiFault = "";
        if (_lan is not null)
        {
            _lan.BrowserUpload = false;
            _lan.ReceivePaused = false;
        }
        if (Data.AccountSession.TryLoad() is null)
        {
            StopLanShare();
        }
    }

    /// <summary>
    /// Builds the status the dialog displays. It reports closed, with placeholder dashes and either
    /// the idle text or the last start fault, unless receiving is on, a server exists and browser
    /// upload is enabled.
    /// </summary>
    private WifiReceiveSnapshot ReadWifi()
    {
        var server = _lan;
        if (!(_wifiReceiveOn && server is not null && server.BrowserUpload) || server is null)
        {
            return new WifiReceiveSnapshot
            {
                Open = false,
                Urls = "",
                Code = "------",
                Line = string.IsNullOrEmpty(_wifiFault) ? "还没有打开接收" : _wifiFault,
                Failed = !string.IsNullOrEmpty(_wifiFault)
            };
        }
        var links = Core.WifiReceive.LanUrls(server.Port);
        var onlyLoop = true;
        foreach (var link in links)
        {
            if (link.IndexOf("127.0.0.1", StringComparison.Ordinal) < 0)
            {
                onlyLoop = false;
                break;
            }
        }
        var line = server.ReceiveLine;
        var failed = false;
        if (onlyLoop)
        {
            line = "这台设备没有局域网地址。请连上同一个 Wi-Fi。";
            failed = true;
        }
        else if (line == "还没有打开接收")
        {
            line = "正在等待同一 Wi-Fi 的文件";
        }
        // A paused server overrides the line with the paused text, while Failed still reflects the
        // loopback check.
        return new WifiReceiveSnapshot
        {
            Open = true,
            Urls = string.Join(Environment.NewLine, links),
            Code = server.PairCode,
            Line = server.ReceivePaused ? "已经暂停" : line,
            Failed = failed,
            Paused = server.ReceivePaused
        };
    }

    /// <summary>
    /// Shows the pair code after sign-in and a running LAN server are ensured. The dialog gets
    /// lambdas rather than a value, so it reads the current code each time and can rotate it. A
    /// null _lan yields dashes.
    /// </summary>
    private void ShowLanCode()
    {
        if (!EnsureSignedIn("局域网配对码", "先登录，再看局域网配对码。"))
        {
            return;
        }
        if (!EnsureLanServer())
        {
            DarkNoticeWindow.Show(this, "局域网配对码", "没有打开局域网。端口可能被占用。", "知道了");
            return;
        }
        new LanCodeWindow(() => _lan is null ? "------" : _lan.PairCode, () => _lan?.RotateCode())
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// This async void adapter lets the click handler start the send without awaiting it.
    /// </summary>
    private async void SendSelectedToLan()
    {
        await SendNearbyAsync();
    }

    /// <summary>
    /// Sends one local file to a nearby device. When listed is given, the file goes straight to
    /// that device. Otherwise the roster is loaded, an empty result is explained, the user picks a
    /// device, and off-LAN choices are refused. _lanSending is set only after the checks pass and
    /// is cleared in finally, so a failure does not leave sends blocked.
    /// </summary>
    private async Task SendNearbyAsync(RosterDevice? listed = null)
    {
        if (_lanSending || _closing)
        {
            return;
        }
        var item = SelectedLocalFile();
        if (item is null)
        {
            DarkNoticeWindow.Show(this, "附近设备", "只能发送本机文件", "知道了");
            return;
        }
        if (!EnsureBrandLogin("附近设备"))
        {
            return;
        }
        if (!EnsureLanServer())
        {
            DarkNoticeWindow.Show(this, "附近设备", "没有打开局域网。端口可能被占用。", "知道了");
            return;
        }
        _lanSending = true;
        try
        {
            // The id and key are resolved first, possibly refreshed from the server. An empty id
            // makes SendRosterAsync fall back to code pairing.
            var userId = await RememberLanAccountAsync();
            var lanKey = Data.AccountSession.TryLoad()?.LanKey ?? "";
            if (listed is not null)
            {
                await SendRosterAsync(item, listed, userId, lanKey);
                return;
            }
            var found = await LoadNearbyAsync(userId);
            var devices = found.Roster;
            var sight = found.Sight;
            var signedOut = found.SignedOut;
            if (_closing)
            {
                return;
            }
            // For an empty roster, the message depends on three things: whether the system blocked
            // LAN discovery, whether any non-loopback address exists, and whether the lookup found
            // the user signed out. The URL list is only scanned for an entry without 127.0.0.1.
            if (devices.Count == 0)
            {
                var loop = true;
                foreach (var link in WifiReceive.LanUrls(1))
                {
                    if (link.IndexOf("127.0.0.1", StringComparison.Ordinal) < 0)
                    {
                        loop = false;
                        break;
                    }
                }
                DarkNoticeWindow.Show(this, "附近设备", SidebarCopy.EmptyLanReason(sight.Blocked, !loop, signedOut), "知道了");
                return;
            }
            // The picker shows a blocked-discovery hint when sight.Blocked is set. A cancelled
            // dialog or no choice ends the send quietly.
            var picked = new DevicePickWindow(devices, sight.Blocked ? "系统拦了局域网" : "")
            {
                Owner = this
            };
            var fine = picked.ShowDialog() == true;
            if (!fine || picked.Chosen is null)
            {
                return;
            }
            if (!picked.Chosen.OnLan)
            {
                DarkNoticeWindow.Show(this, "附近设备", "不在同一 Wi-Fi", "知道了");
                return;
            }
            // picked.Code is offered as the pair code, but SendRosterAsync discards it for
            // same-account devices with valid credentials.
            await SendRosterAsync(item, picked.Chosen, userId, lanKey, picked.Code);
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            if (!_closing)
            {
                DarkNoticeWindow.Show(this, "附近设备", "网络不好，再试一次", "知道了");
            }
        }
        finally
        {
            _lanSending = false;
        }
    }

    /// <summary>
    /// Turns a roster entry into a LanPeer and picks the pairing mode. It refuses a device that is
    /// this machine, is off the LAN, lacks a port, or whose host is not a literal IP, with a
    /// message that tells off-LAN apart from absent. Account pairing needs the same account plus a
    /// valid id and key. In that case the code is dropped; otherwise the id and key are dropped and
    /// the code is used.
    /// </summary>
    private async Task SendRosterAsync(MediaItem item, RosterDevice device, string userId, string lanKey, string? code = null)
    {
        if (device is null || device.ThisDevice || !device.OnLan || device.LanPort <= 0 || !IPAddress.TryParse(device.LanHost ?? "", out var host))
        {
            var notSame = device is not null && !device.OnLan;
            DarkNoticeWindow.Show(this, "附近设备", notSame ? "不在同一 Wi-Fi" : "那台设备现在不在", "知道了");
            return;
        }
        var peer = new LanPeer
        {
            Address = host,
            Port = device.LanPort,
            Fingerprint = device.Fingerprint,
            Kind = device.Kind,
            Name = device.Title
        };
        var steady = device.SameAccount && LanProtocol.IsUserId(userId) && LanProtocol.IsLanKey(lanKey);
        await SendToPeerAsync(item, peer, "附近设备", steady ? null : code, steady ? userId : null, steady ? lanKey : null);
    }

    /// <summary>
    /// Pairs with the peer, then sends the file. Account pairing is used only when the id and key
    /// are valid and the peer's fingerprint is non-empty and equals the one derived from this user
    /// id. A peer on another account therefore has a different fingerprint and falls back to code
    /// pairing. Without a supplied code the user is prompted, and cancelling ends the send.
    /// </summary>
    private async Task SendToPeerAsync(MediaItem item, LanPeer peer, string title, string? code = null, string? userId = null, string? lanKey = null)
    {
        if (item is null || peer is null)
        {
            return;
        }
        if (!EnsureLanServer())
        {
            DarkNoticeWindow.Show(this, title, "没有打开局域网。端口可能被占用。", "知道了");
            return;
        }
        var account = LanProtocol.IsUserId(userId) && LanProtocol.IsLanKey(lanKey) && peer.Fingerprint.Length > 0
            && string.Equals(peer.Fingerprint, LanProtocol.Fingerprint(userId!), StringComparison.Ordinal);
        var pair = code;
        if (!account && string.IsNullOrWhiteSpace(pair))
        {
            var prompt = new LanCodePrompt(peer.Name)
            {
                Owner = this
            };
            var got = prompt.ShowDialog();
            if (got != true)
            {
                return;
            }
            pair = prompt.Code;
        }
        try
        {
            // Pairing yields the token that SendAsync needs. A failed pairing shows the server's
            // message or a generic one and never attempts the transfer.
            var paired = account
                ? await LanTransfer.PairAccountAsync(peer.Address, peer.Port, userId!, lanKey!)
                : await LanTransfer.PairAsync(peer.Address, peer.Port, pair);
            // Each await can outlast the window, so results are dropped once closing begins rather
            // than shown over a closing owner.
            if (_closing)
            {
                return;
            }
            if (!paired.Ok)
            {
                DarkNoticeWindow.Show(this, title, string.IsNullOrEmpty(paired.Message) ? "没发到那台设备" : paired.Message!, "知道了");
                return;
            }
            var done = await LanTransfer.SendAsync(peer.Address, peer.Port, paired.Token!, item.Source, LanProtocol.PublishName("win"));
            if (_closing)
            {
                return;
            }
            DarkNoticeWindow.Show(this, title, done.Ok ? "已发送" : "没发到那台设备", "知道了");
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            if (!_closing)
            {
                DarkNoticeWindow.Show(this, title, "网络不好，再试一次", "知道了");
            }
        }
    }

    /// <summary>
    /// Returns the first selected playlist item that is a sendable local file, then falls back to
    /// the playing item. It returns null when neither qualifies.
    /// </summary>
    private MediaItem? SelectedLocalFile()
    {
        foreach (var item in SelectedPlaylistItems())
        {
            if (IsSendableFile(item))
            {
                return item;
            }
        }
        var now = CurrentItem();
        if (!IsSendableFile(now))
        {
            return null;
        }
        return now;
    }

    /// <summary>
    /// An item is sendable when it is a local-file item with a non-blank path that exists right
    /// now. IO or permission errors during the check count as not sendable.
    /// </summary>
    private static bool IsSendableFile(MediaItem? item)
    {
        if (item is null || item.Kind != PlaybackSourceKind.LocalFile || string.IsNullOrWhiteSpace(item.Source))
        {
            return false;
        }
        try
        {
            return File.Exists(item.Source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void MenuItem_SendToLan_Click(object sender, RoutedEventArgs e)
    {
        SendSelectedToLan();
    }

    private void MenuItem_OnlineSubtitle_Click(object sender, RoutedEventArgs e)
    {
        ShowOnlineSubtitle();
    }

    /// <summary>
    /// Needs a current item, a valid index and a player service. Only a confirmed dialog with a
    /// saved path leads to loading. Success shows a short OSD message and failure shows a notice.
    /// </summary>
    private void ShowOnlineSubtitle()
    {
        var now = CurrentItem();
        if (now is null || _currentIndex < 0 || _playerService is null)
        {
            DarkNoticeWindow.Show(this, "在线字幕", "先播放片子，再加载字幕", "知道了");
            return;
        }
        var window = new OnlineSubtitleWindow(_settings?.ApiBaseUrl, now.DisplayName, now.Source)
        {
            Owner = this
        };
        if (window.ShowDialog() != true || string.IsNullOrEmpty(window.SavedPath))
        {
            return;
        }
        if (_playerService.LoadSubtitle(window.SavedPath))
        {
            ShowOsd("已加载字幕", 1600);
        }
        else
        {
            DarkNoticeWindow.Show(this, "在线字幕", "这条字幕没有加载上。", "知道了");
        }
    }

    /// <summary>
    /// Opens the featured shelf. A chosen item plays only when URL playback is allowed, and missing
    /// settings count as allowed. The playlist is made visible first.
    /// </summary>
    private void OpenFeaturedShelf()
    {
        var shelf = new FeaturedShelfWindow
        {
            Owner = this
        };
        if (shelf.ShowDialog() != true || shelf.PlayItem is null)
        {
            return;
        }
        if (_settings is not null && !_settings.EnableUrlPlayback)
        {
            DarkNoticeWindow.Show(this, "精选", "当前不能打开链接或磁力。", "知道了");
            return;
        }
        ShowPlaylistForPlay();
        PlayParsedItem(shelf.PlayItem);
    }

    /// <summary>
    /// Opens the playlist column unless full screen or already open with a non-zero width. A
    /// visible flag with a zero-width column is treated as closed and reopened.
    /// </summary>
    private void ShowPlaylistForPlay()
    {
        if (_isFullScreen || PlaylistColumn is null)
        {
            return;
        }
        if (_isPlaylistVisible && PlaylistColumn.Width.Value > 0)
        {
            return;
        }
        PlaylistColumn.Width = new GridLength(PlaylistOpenWidth());
        if (PlaylistSplitter is not null)
        {
            PlaylistSplitter.Visibility = Visibility.Visible;
        }
        _isPlaylistVisible = true;
    }

    /// <summary>
    /// Shows the magnet panel and disables transport controls until MarkMagnetPlayable re-enables
    /// them.
    /// </summary>
    private void ShowMagnetCover(MediaItem item)
    {
        FocusMagnetPanel(item);
        SetMagnetTransportEnabled(false);
    }

    /// <summary>
    /// Focuses the panel only when the current item is a magnet with a live torrent session. An
    /// out-of-range index does nothing.
    /// </summary>
    private void FocusCurrentMagnet()
    {
        if (_currentIndex < 0 || _currentIndex >= _playlist.Count)
        {
            return;
        }
        var item = _playlist[_currentIndex];
        if (item is null || item.Kind != PlaybackSourceKind.Magnet)
        {
            return;
        }
        if (_torrentPlayback is not null && _torrentPlayback.HasLiveSession(item.Source))
        {
            FocusMagnetPanel(item);
        }
    }

    /// <summary>
    /// Expands the magnet panel on one item. Its info hash, or an empty string if none parses,
    /// becomes the focus key used by RefreshMagnetVisual and Present. Any running fade is cancelled
    /// by clearing the animation and restoring full opacity before the popup opens. An inactive or
    /// minimized window gets the overlay shelved right after opening, and the refresh timer is
    /// ensured either way.
    /// </summary>
    private void FocusMagnetPanel(MediaItem item)
    {
        if (item is null)
        {
            return;
        }
        var hash = "";
        if (MediaSourceParser.TryInfoHash(item.Source, out var got))
        {
            hash = got;
        }
        _magnetFocusHash = hash;
        _magnetBoard.Focus(hash);
        _torrentPlayback?.NoteTitle(item.Source, MagnetTitle(item));
        _torrentPlayback?.Focus(item.Source);
        _magnetFading = false;
        _magnetExpanded = true;
        _magnetCoverOpen = true;
        HookMagnetPopup();
        if (MagnetProgressRoot is not null)
        {
            MagnetProgressRoot.BeginAnimation(OpacityProperty, null);
            MagnetProgressRoot.Opacity = 1;
        }
        if (MagnetProgressTitle is not null)
        {
            MagnetProgressTitle.Text = "磁力";
        }
        RefreshMagnetVisual();
        LayoutMagnetPopup(true, _magnetPlayable);
        if (MagnetProgressPopup is not null)
        {
            MagnetProgressPopup.IsOpen = true;
        }
        if (!IsActive || WindowState == WindowState.Minimized)
        {
            ShelveMagnetOverlay();
        }
        EnsureMagnetTimer();
    }

    /// <summary>
    /// Collapses the overlay to the corner badge with the same open sequence as FocusMagnetPanel,
    /// without changing the focus hash or torrent focus.
    /// </summary>
    private void ShowMagnetBadge()
    {
        _magnetExpanded = false;
        _magnetCoverOpen = true;
        _magnetFading = false;
        HookMagnetPopup();
        if (MagnetProgressRoot is not null)
        {
            MagnetProgressRoot.BeginAnimation(OpacityProperty, null);
            MagnetProgressRoot.Opacity = 1;
        }
        RefreshMagnetVisual();
        LayoutMagnetPopup(false, _magnetPlayable);
        if (MagnetProgressPopup is not null)
        {
            MagnetProgressPopup.IsOpen = true;
        }
        if (!IsActive || WindowState == WindowState.Minimized)
        {
            ShelveMagnetOverlay();
        }
        EnsureMagnetTimer();
    }

    /// <summary>
    /// Resets every overlay flag, clears task rows, stops the refresh timer and closes the popup.
    /// It also re-enables transport controls.
    /// </summary>
    private void HideMagnetCover()
    {
        _magnetCoverOpen = false;
        _magnetExpanded = false;
        _magnetPlayable = false;
        _magnetFading = false;
        _magnetBusyHash = "";
        _magnetShelved = false;
        _magnetPickerHold = false;
        _magnetRowCount = 0;
        ClearMagnetTaskRows();
        if (_magnetUiTimer is not null)
        {
            _magnetUiTimer.Stop();
        }
        if (MagnetProgressRoot is not null)
        {
            MagnetProgressRoot.BeginAnimation(OpacityProperty, null);
        }
        if (MagnetProgressPopup is not null)
        {
            MagnetProgressPopup.IsOpen = false;
        }
        SetMagnetTransportEnabled(true);
    }

    /// <summary>
    /// Records the title if given and marks the stream playable. With the cover closed, nothing
    /// more is shown. A badge is redrawn by ShowMagnetBadge, and an expanded cover fades out into
    /// the badge.
    /// </summary>
    private void MarkMagnetPlayable(string title)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            _torrentPlayback?.NoteTitle(CurrentMagnetSource(), title);
        }
        _magnetPlayable = true;
        SetMagnetTransportEnabled(true);
        RefreshMagnetVisual();
        if (!_magnetCoverOpen)
        {
            return;
        }
        if (!_magnetExpanded)
        {
            ShowMagnetBadge();
            return;
        }
        FadeMagnetCover();
    }

    /// <summary>
    /// Fades the expanded cover over 180 ms. FillBehavior.Stop drops the animated value afterwards,
    /// so Completed sets opacity back to 1. It switches to the badge only if the stream is still
    /// playable and the cover still open; after HideMagnetCover, no badge appears. Without an open
    /// popup it goes straight to the badge.
    /// </summary>
    private void FadeMagnetCover()
    {
        if (MagnetProgressRoot is null || MagnetProgressPopup is null || !MagnetProgressPopup.IsOpen)
        {
            ShowMagnetBadge();
            return;
        }
        _magnetFading = true;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180))
        {
            FillBehavior = FillBehavior.Stop
        };
        fade.Completed += (_, _) =>
        {
            if (MagnetProgressRoot is not null)
            {
                MagnetProgressRoot.Opacity = 1;
            }
            _magnetFading = false;
            if (_magnetPlayable && _magnetCoverOpen)
            {
                ShowMagnetBadge();
            }
        };
        MagnetProgressRoot.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Coalesces the torrent tasks into rows and syncs the board and row list. It then picks the
    /// focused task by hash, or else the last task. With no task at all, the badge falls back to
    /// the panel title. Diagnostics are cleared and hidden on every refresh.
    /// </summary>
    private void RefreshMagnetVisual()
    {
        var tasks = _torrentPlayback?.Tasks ?? Array.Empty<MagnetTaskView>();
        tasks = MagnetTaskRows.Coalesce(tasks);
        SyncMagnetBoard(tasks);
        SyncMagnetTaskRows(tasks);
        var task = FindTask(tasks, _magnetFocusHash);
        if (task is null && tasks.Count > 0)
        {
            task = tasks[tasks.Count - 1];
        }
        var activity = task is not null ? Present(task) : default;
        if (MagnetProgressTitle is not null)
        {
            MagnetProgressTitle.Text = MagnetProgressCopy.PanelTitle(tasks.Count);
        }
        if (MagnetProgressBadgeText is not null)
        {
            MagnetProgressBadgeText.Text = task is null ? MagnetProgressCopy.PanelTitle(tasks.Count) : MagnetProgressCopy.CornerBadge(activity, tasks.Count, task.Title);
        }
        if (MagnetDiagnostics is not null)
        {
            MagnetDiagnostics.Text = "";
            MagnetDiagnostics.Visibility = Visibility.Collapsed;
        }
        PromoteFinishedMagnets();
    }

    /// <summary>
    /// Makes the board hold exactly the current task hashes. Each live hash is ensured, then keys
    /// from a copied key list that are not live are removed, so removal never alters the set being
    /// iterated.
    /// </summary>
    private void SyncMagnetBoard(IReadOnlyList<MagnetTaskView> tasks)
    {
        var live = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < tasks.Count; i++)
        {
            live.Add(tasks[i].Hash);
            _magnetBoard.Ensure(tasks[i].Hash);
        }
        foreach (var key in _magnetBoard.CopyKeys())
        {
            if (!live.Contains(key))
            {
                _magnetBoard.Remove(key);
            }
        }
    }

    /// <summary>
    /// Shows the focused task as buffering when a buffer cue is wanted, no preroll runs and
    /// metadata is not ready, even if the task itself reports no buffering. Other tasks pass
    /// through unchanged, and null gives the default activity.
    /// </summary>
    private MagnetActivity Present(MagnetTaskView? task)
    {
        if (task is null)
        {
            return default;
        }
        var activity = task.Activity;
        if (!activity.Buffering && string.Equals(task.Hash, _magnetFocusHash, StringComparison.Ordinal) && !_magnetPreroll && _bufferCueWanted && !task.Activity.MetadataReady)
        {
            activity = task.Activity.WithBuffering(true);
        }
        return activity;
    }

    /// <summary>
    /// Does a linear ordinal match on hash. A null list or empty hash gives null.
    /// </summary>
    private static MagnetTaskView? FindTask(IReadOnlyList<MagnetTaskView> tasks, string? hash)
    {
        if (tasks is null || string.IsNullOrEmpty(hash))
        {
            return null;
        }
        for (var i = 0; i < tasks.Count; i++)
        {
            if (string.Equals(tasks[i].Hash, hash, StringComparison.Ordinal))
            {
                return tasks[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Creates the 400 ms timer once and starts it when stopped. Ticks refresh the overlay only
    /// while the cover is open, and HideMagnetCover is what stops the timer.
    /// </summary>
    private void EnsureMagnetTimer()
    {
        if (_magnetUiTimer is null)
        {
            _magnetUiTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _magnetUiTimer.Tick += (_, _) =>
            {
                if (!_magnetCoverOpen)
                {
                    return;
                }
                RefreshMagnetVisual();
            };
        }
        if (!_magnetUiTimer.IsEnabled)
        {
            _magnetUiTimer.Start();
        }
    }
}
