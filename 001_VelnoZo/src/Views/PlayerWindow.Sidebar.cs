/*
 * Runs the player window's tray icon, its account and playlist menus, and the sidebar's friends
 * and devices pane. Closing the window hides it to the tray unless _exitRequested is set or no
 * tray icon can be made; RequestExit sets that flag so OnClosing lets the close go through. While
 * signed in, two timers send presence every 30 seconds and check incoming requests every 5
 * seconds. LoadPeople and BeatPresenceAsync fill the pane. Each captures _peopleTicket before its
 * network awaits and drops its results if that ticket has changed since. _peopleReady,
 * _devicesReady and _devicesError decide which empty-state lines ApplyPeopleFold shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Services;
using VelnoZo.Infrastructure;
using MediaColor = System.Windows.Media.Color;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
	/// 托盘上的红色角标数，再加提示气泡；没有未读就变回普通图标
	private void ApplyTrayUnread(int unread)
	{
		if (_notifyIcon == null) return;
		// An empty badge means nothing unread, so the tooltip is just the app name. A longer title
		// is cut to its first 63 characters; a 70-character title keeps only those 63.
		var badge = NotificationCenter.BadgeText(unread);
		var title = badge.Length == 0 ? "看看播放器" : "看看播放器 · " + badge + " 条通知";
		_notifyIcon.Text = title.Length > 63 ? title[..63] : title;
		// Flashing needs both icons loaded. Without them, an unread count falls through to the
		// reset below and shows a still icon.
		if (unread > 0 && _blankIcon != null && _appIcon != null)
		{
			// The timer is made once and reused. Each tick flips _flashOn, swapping between the
			// app icon and the blank icon every TrayFlashMs milliseconds.
			if (_flashTimer == null)
			{
				_flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TrayFlashMs) };
				_flashTimer.Tick += (_, _) =>
				{
					if (_notifyIcon == null || _appIcon == null) return;
					_flashOn = !_flashOn;
					_notifyIcon.Icon = _flashOn || _blankIcon == null ? _appIcon : _blankIcon;
				};
			}
			// Repeated calls while unread stays above zero leave a running timer alone.
			if (!_flashTimer.IsEnabled) _flashTimer.Start();
			return;
		}
		_flashTimer?.Stop();
		// Resetting _flashOn to true keeps it matching the app icon set on the next line.
		_flashOn = true;
		if (_appIcon != null) _notifyIcon.Icon = _appIcon;
	}

	/// 托盘来的请求必须回到窗口线程；退出前的异步请求不能把刚关掉的窗口又唤醒
	private void RestoreFromTray()
	{
		// Requests from another thread are posted back to this method on the window's dispatcher.
		if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RestoreFromTray)); return; }
		if (!IsLoaded) return;
		ShowInTaskbar = true;
		if (!IsVisible) Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
		// Activate 在别的进程正持有前台时会只闪任务栏按钮，SetForegroundWindow 才把窗口真正顶上来
		var handle = new WindowInteropHelper(this).Handle;
		if (handle != System.IntPtr.Zero) SetForegroundWindow(handle);
	}

	/// 叉关窗正常收到托盘里去；装不出托盘时才直接退出，别把程序关死却留不下一个入口
	private void HideToTray()
	{
		// Without a tray icon there would be no way back to a hidden window. Setting
		// _exitRequested first makes OnClosing let this Close finish.
		if (_notifyIcon == null) { _exitRequested = true; Close(); return; }
		// _hidingToTray stops a second hide from being queued while one is still pending.
		if (_hidingToTray) return;
		_hidingToTray = true;
		if (NotifyPopup != null) NotifyPopup.IsOpen = false;
		// The hide runs later through the dispatcher, after the current closing call returns. If
		// an exit was requested in the meantime, the window is left as it is.
		Dispatcher.BeginInvoke(new Action(() =>
		{
			_hidingToTray = false;
			if (_exitRequested) return;
			ShowInTaskbar = false;
			Hide();
		}));
	}

	/// 托盘菜单的退出走正常关闭流程，正在播放的位置仍会保存
	private void RequestExit()
	{
		// Later calls are ignored once an exit has started.
		if (_exitRequested) return;
		_exitRequested = true;
		// The tray is released before Close. OnClosing then sees _exitRequested, so it does not
		// cancel, and its own DisposeTray call finds every field already null.
		DisposeTray();
		try { Close(); }
		catch (Exception ex) { AppLog.Error("退出没有完成 " + ex.Message); }
	}

	/// 可见的关闭按钮也收到托盘里去；拿不到托盘就继续真关闭，免得既关不掉又没痕迹
	protected override void OnClosing(CancelEventArgs e)
	{
		// Unless an exit was requested, EnsureTray runs first. A non-null _notifyIcon afterwards
		// turns the close into a hide; otherwise the window really closes.
		if (!_exitRequested)
		{
			EnsureTray();
			if (_notifyIcon != null) { e.Cancel = true; HideToTray(); return; }
		}
		DisposeTray();
		base.OnClosing(e);
	}

	/// <summary>
	/// Handlers are detached and the icon is hidden before it is disposed. Each field is then set
	/// to null, so calling this again does nothing.
	/// </summary>
	private void DisposeTray()
	{
		_flashTimer?.Stop();
		_flashTimer = null;
		if (_notifyIcon != null)
		{
			_notifyIcon.MouseClick -= TrayIcon_MouseClick;
			_notifyIcon.BalloonTipClicked -= TrayBalloon_Click;
			_notifyIcon.Visible = false;
			_notifyIcon.Dispose();
			_notifyIcon = null;
		}
		if (_trayMenu != null) { _trayMenu.Dispose(); _trayMenu = null; }
		if (_appIcon != null) { _appIcon.Dispose(); _appIcon = null; }
		if (_blankIcon != null) { _blankIcon.Dispose(); _blankIcon = null; }
	}

	/// <summary>
	/// Looks for an icon in order: two pack resource URIs, then the icon of the running executable,
	/// then the system default. Each hit is cloned so the result outlives the stream and icon it
	/// came from. The listed exception types move on to the next source.
	/// </summary>
	private static Icon LoadAppIcon()
	{
		foreach (var uri in new[]
		{
			"pack://application:,,,/favicon.ico",
			"pack://application:,,,/VelnoZo;component/favicon.ico",
		})
		{
			try
			{
				var info = System.Windows.Application.GetResourceStream(new System.Uri(uri, System.UriKind.Absolute));
				if (info?.Stream == null) continue;
				using (info.Stream)
				using (var icon = new Icon(info.Stream))
					return (Icon)icon.Clone();
			}
			catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException) { }
		}
		try
		{
			if (!string.IsNullOrEmpty(Environment.ProcessPath))
			{
				using var file = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);
				if (file != null) return (Icon)file.Clone();
			}
		}
		catch (Exception ex) when (ex is ArgumentException or IOException) { }
		return (Icon)SystemIcons.Application.Clone();
	}

	/// <summary>
	/// Makes a 16x16 ARGB icon with nothing drawn on it, used as the off frame of the flash.
	/// FromHandle does not own the HICON from GetHicon, so a clone is returned and the handle is
	/// destroyed in finally.
	/// </summary>
	private static Icon BlankIcon()
	{
		using var bitmap = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		var handle = bitmap.GetHicon();
		try
		{
			using var icon = System.Drawing.Icon.FromHandle(handle);
			return (Icon)icon.Clone();
		}
		finally { DestroyIcon(handle); }
	}

	/// 与侧栏文字菜单同款深色菜单，但条目收短，头像旁不显眼
	private void BuildAccountMenu()
	{
		_accountMenu = DarkMenus.Menu();
		_accountMenu.Items.Add(DarkMenus.Item("我的资料", (_, _) => ShowProfile()));
		_accountMenu.Items.Add(DarkMenus.Item("好友", (_, _) => RevealPeople(true)));
		_accountMenu.Items.Add(DarkMenus.Item("我的设备", (_, _) => RevealPeople(false)));
		_accountMenu.Items.Add(DarkMenus.Item("黑名单", (_, _) => ShowBlockList()));
		_accountMenu.Items.Add(DarkMenus.Item("删除账号", async (_, _) => await DeleteSignedInAccountAsync()));
		_accountMenu.Items.Add(DarkMenus.Item("退出", BtnLogout_Click));
	}

	/// <summary>
	/// With no saved session, this shows login instead. The account button is repainted only when
	/// the dialog returns true.
	/// </summary>
	private void ShowProfile()
	{
		var session = AccountSession.TryLoad();
		if (session == null) { ShowLogin(); return; }
		var dlg = new ProfileWindow(session, _settings?.ApiBaseUrl) { Owner = this };
		if (dlg.ShowDialog() == true) PaintAccountButton();
	}

	/// <summary>
	/// The menu's Opened event goes to PlaylistContextMenu_Opened before the menu is shown.
	/// </summary>
	private void BuildPlaylistMenu()
	{
		if (PlaylistListBox == null) return;
		var menu = DarkMenus.Menu();
		menu.Opened += PlaylistContextMenu_Opened;
		menu.Items.Add(DarkMenus.Item("播放", MenuItem_Play_Click));
		menu.Items.Add(DarkMenus.Line());
		menu.Items.Add(DarkMenus.Item("发送给好友…", MenuItem_ShareWithFriends_Click));
		menu.Items.Add(DarkMenus.Item("附近设备", (_, _) => SendToMyDevices()));
		menu.Items.Add(DarkMenus.Line());
		menu.Items.Add(DarkMenus.Item("从列表移除", MenuItem_Delete_Click));
		menu.Items.Add(DarkMenus.Item("清空列表", MenuItem_ClearAll_Click));
		menu.Items.Add(DarkMenus.Line());
		menu.Items.Add(DarkMenus.Item("举报", (_, _) => ReportPlaylistItem()));
		PlaylistListBox.ContextMenu = menu;
	}

	/// 列表里直接拖着就是排序，落点放下才写进播放列表
	private void EnablePlaylistReorder()
	{
		if (PlaylistListBox == null) return;
		GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(PlaylistListBox, true);
		GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(PlaylistListBox, true);
		// The window itself is passed as the drop handler, so the reorder logic runs in this
		// class's drop callbacks.
		GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(PlaylistListBox, this);
		GongSolutions.Wpf.DragDrop.DragDrop.SetUseDefaultDragAdorner(PlaylistListBox, true);
	}

	private void MenuItem_Play_Click(object sender, RoutedEventArgs e)
	{
		var shown = SelectedPlaylistItems();
		if (shown.Count == 0) return;
		// ListBox 在搜索或分类下只放着过滤后的子集，索引永远是全列表的下标
		var first = _playlist.IndexOf(shown[0]);
		// IndexOf gives -1 if the selected item is no longer in _playlist; nothing plays in that
		// case.
		if (first >= 0) PlayFileAtIndex(first);
	}

	/// 侧栏按钮、按钮提示和好友面板里自己的名字一起更新
	private void PaintAccountButton()
	{
		var session = AccountSession.TryLoad();
		// A session counts as signed in only when its token is not blank.
		var signedIn = session != null && !string.IsNullOrWhiteSpace(session.Token);
		var slot = signedIn ? SidebarCopy.AccountLabel(session!.Nickname) : "登录";
		if (AccountSlotText != null) AccountSlotText.Text = slot;
		if (BtnAccount != null) BtnAccount.ToolTip = slot;
		if (PeopleSelfName != null) PeopleSelfName.Text = signedIn ? slot : "";
	}

	private void ApplyPeopleChrome()
	{
		if (FriendsHeaderText != null) FriendsHeaderText.Text = "好友";
		if (DevicesHeaderText != null) DevicesHeaderText.Text = "我的设备";
		if (PeopleSignedOut != null) PeopleSignedOut.Text = "登录后可看好友";
		if (FriendsEmpty != null) FriendsEmpty.Text = "还没有好友";
		var session = AccountSession.TryLoad();
		var signedIn = session != null && !string.IsNullOrWhiteSpace(session.Token);
		if (PeopleSignedOut != null) PeopleSignedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
		if (PeopleSignedIn != null) PeopleSignedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
		if (signedIn) { StartPresenceBeat(); }
		else { StopPresenceBeat(); _peopleTicket++; _peopleReady = false; _devicesReady = false; _devicesError = false; FriendsList?.Items.Clear(); DevicesList?.Items.Clear(); }
		ApplyPeopleFold();
	}

	/// 登录可见时心跳：上线状态 + 这台自报一遍，对方没开查设备也看得见
	private void StartPresenceBeat()
	{
		// Calling this while already running does nothing. Both checks also run once right away
		// instead of waiting for the first tick.
		if (_presenceTimer != null) return;
		_presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
		_presenceTimer.Tick += (_, _) => BeatPresenceAsync();
		_presenceTimer.Start();
		BeatPresenceAsync();
		if (_meetTimer == null)
		{
			// 每 5 秒查一次有没有待接受的请求
			_meetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
			_meetTimer.Tick += (_, _) =>
			{
				AcceptIncomingMeetsAsync();
			};
			_meetTimer.Start();
			AcceptIncomingMeetsAsync();
		}
	}

	private void StopPresenceBeat()
	{
		if (_presenceTimer != null)
		{
			_presenceTimer.Stop();
			_presenceTimer = null;
		}
		if (_meetTimer != null)
		{
			_meetTimer.Stop();
			_meetTimer = null;
		}
	}

	private async Task BeatPresenceAsync()
	{
		var session = AccountSession.TryLoad();
		// 退出时这轮就地停住：不碰设备，也不把登录已经走掉的账号写回成员表
		if (_closing || session == null || string.IsNullOrWhiteSpace(session.Token)) return;
		// These values are captured before any await so the checks after the network calls compare
		// against this round's account.
		var ticket = _peopleTicket;
		var token = session.Token;
		var api = _settings?.ApiBaseUrl;
		var owner = session.Account;
		try
		{
			await FriendShareClient.PresenceAsync(token, api);
			var addresses = new List<string>();
			var port = 0;
			void readLan() { addresses = _lan?.AddressStrings ?? new List<string>(); port = _lan?.Port ?? 0; }
			// _lan is read on the dispatcher thread, calling Invoke when this code is not already
			// on it.
			if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(readLan); else readLan();
			await AccountClient.DevicePresenceAsync(token, api, _settings?.DeviceId ?? "", "win", Environment.MachineName, addresses, port);
			var page = await FriendShareClient.FriendsAsync(token, api);
			// 守卫要把清理也拦住：还在等心跳的时候用户登出再登录，
			// 上一个账号的结果不能写进下一个账号的好友表
			if (_closing || ticket != _peopleTicket) return;
			var id = AccountSession.TryLoad();
			// Results are also dropped if the stored token no longer equals the one used for these
			// calls, or if the page is missing or not Ok.
			if (id == null || !string.Equals(id.Token, token, StringComparison.Ordinal) || page == null || !page.Ok) return;
			// 记住自己那张表，下次打开不是空白
			FriendListStore.Save(owner, (page.Friends ?? new List<FriendPerson>()).Select(person => new RememberedFriend
			{
				UserId = person?.UserId ?? "", Account = person?.Account ?? "",
				Nickname = person?.Nickname ?? "", AvatarId = person?.AvatarId ?? "",
			}));
			PaintFriends(page.Friends, null, false);
			_peopleReady = true;
			ApplyPeopleFold();
		}
		catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Net.Http.HttpRequestException) { }
	}

	/// 只列出真的有行的部分：空的头和"还没有好友"不会同时显示
	private void ApplyPeopleFold()
	{
		var signedIn = PeopleSignedIn?.Visibility == Visibility.Visible;
		if (FriendsList != null) FriendsList.Visibility = signedIn && FriendsList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		// The empty-friends line appears only after a load has finished with zero rows, so it does
		// not show during the first fetch.
		if (FriendsEmpty != null) FriendsEmpty.Visibility = signedIn && _peopleReady && FriendsList != null && FriendsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		if (DevicesList != null) DevicesList.Visibility = signedIn && DevicesList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		// The devices empty line appears only when PaintDevices recorded an error, not just
		// because the list is empty.
		if (DevicesEmpty != null) DevicesEmpty.Visibility = signedIn && _devicesReady && _devicesError ? Visibility.Visible : Visibility.Collapsed;
		FitList(FriendsList);
		FitList(DevicesList);
	}

	/// 行数决定高度
	private static void FitList(ListBox? list)
	{
		if (list == null) return;
		// Each row is given 30 units of height, so 4 rows make the list 120 high.
		list.Height = list.Items.Count * 30d;
	}

	private void RailPlaylist_Click(object sender, RoutedEventArgs e) => ShowAdjacent(SidebarRail.PlaylistPane);
	private void RailFriends_Click(object sender, RoutedEventArgs e) => ShowAdjacent(SidebarRail.FriendsPane);

	/// 切到点中的那块；侧栏收着时先展开
	private void ShowAdjacent(string tapped)
	{
		_adjacentPane = SidebarRail.Select(_adjacentPane, tapped);
		// When the sidebar is hidden outside full screen, the existing toggle handler opens it
		// first.
		if (!_isFullScreen && !_isPlaylistVisible) BtnTogglePlaylist_Click(null, null);
		ApplyAdjacentPane();
		// Switching to the friends pane starts a new LoadPeople.
		if (SidebarRail.ShowsFriends(_adjacentPane)) LoadPeople();
	}

	private void ApplyAdjacentPane()
	{
		var friends = SidebarRail.ShowsFriends(_adjacentPane);
		if (PlaylistPane != null) PlaylistPane.Visibility = friends ? Visibility.Collapsed : Visibility.Visible;
		if (FriendsPane != null) FriendsPane.Visibility = friends ? Visibility.Visible : Visibility.Collapsed;
		PaintRail(RailPlaylist, !friends);
		PaintRail(RailFriends, friends);
	}

	/// 选中的那条字更亮、带底色和右侧竖线
	private void PaintRail(Button? button, bool selected)
	{
		if (button == null) return;
		button.Foreground = new SolidColorBrush(selected ? MediaColor.FromRgb(232, 232, 232) : MediaColor.FromRgb(170, 170, 170));
		button.Background = selected ? new SolidColorBrush(MediaColor.FromRgb(28, 34, 48)) : System.Windows.Media.Brushes.Transparent;
		// Only the selected button gets a 2-unit right border, which draws the vertical bar.
		button.BorderThickness = new Thickness(0, 0, selected ? 2 : 0, 0);
	}

	/// 切到好友面板，并把好友或设备那一块滚进视口
	private void RevealPeople(bool friends)
	{
		ShowAdjacent(SidebarRail.FriendsPane);
		var header = friends ? FriendsHeaderText : DevicesHeaderText;
		if (header == null) return;
		// The header is null-checked, so a missing header leaves only the pane switch.
		header.BringIntoView();
	}

	/// 每次切到面板或上线都拉一遍；离线先画文件里上次那张，网络再接着改
	private async void LoadPeople()
	{
		var session = AccountSession.TryLoad();
		if (session == null || string.IsNullOrWhiteSpace(session.Token)) { ApplyPeopleChrome(); return; }
		// The new ticket marks this load as the current one; any older load that finishes later
		// sees a mismatch and stops.
		var ticket = ++_peopleTicket;
		_peopleReady = false;
		_devicesReady = false;
		RefreshNicknameAsync(ticket);
		PaintCachedFriends(session);
		// 这台常驻上线，出骨架时就摆在列表里
		if (DevicesList != null && DevicesList.Items.Count == 0) DevicesList.Items.Add(new SidebarPerson { Title = "这台", ThisDevice = true });
		ApplyPeopleFold();
		var token = session.Token;
		var api = _settings?.ApiBaseUrl;
		var deviceId = _settings?.DeviceId;
		var owner = session.Account;
		var network = false;
		FriendPage? page;
		try
		{
			// The block list is refreshed before the friends list is fetched.
			await SafetyClient.RefreshBlocksAsync(token, api);
			page = await FriendShareClient.FriendsAsync(token, api);
		}
		catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Net.Http.HttpRequestException)
		{
			page = new FriendPage { Message = "网络不好，再试一次" };
			network = true;
		}
		// After the await, results are dropped if the window is closing, a newer load started, or
		// the user signed out.
		if (_closing || ticket != _peopleTicket || AccountSession.TryLoad() == null) return;
		if (page is { Ok: true })
		{
			// 离线缺省要把"谁是那位好友"一起记下，下次打开认出的才是用户
			FriendListStore.Save(owner, (page.Friends ?? new List<FriendPerson>()).Select(person => new RememberedFriend
			{
				UserId = person?.UserId ?? "", Account = person?.Account ?? "",
				Nickname = person?.Nickname ?? "", AvatarId = person?.AvatarId ?? "",
			}));
			PaintFriends(page.Friends, null, false);
		}
		else
		{
			PaintCachedFriends(session);
			// On failure the cached friends are painted again. The error text is written only when
			// the cache gave no rows, so saved friends stay visible.
			if (FriendsList == null || FriendsList.Items.Count == 0) PaintFriends(null, page, network);
		}
		_peopleReady = true;
		ApplyPeopleFold();
		// 好友表先出来，设备列表和局域网里找到的设备随后补上
		IReadOnlyList<LanPeer> peers = Array.Empty<LanPeer>();
		var deviceNetwork = false;
		AccountDeviceList? devices;
		try
		{
			devices = await AccountClient.DevicesAsync(token, api, deviceId);
			// LAN discovery runs only if EnsureLanServer returns true, and waits up to one second.
			// If DevicesAsync throws, discovery is skipped and peers stays empty.
			if (EnsureLanServer()) peers = await LanTransfer.DiscoverAsync(47650, _lan?.Port ?? 0, TimeSpan.FromSeconds(1), System.Threading.CancellationToken.None);
		}
		catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Net.Http.HttpRequestException)
		{
			devices = new AccountDeviceList { Message = "网络不好，再试一次" };
			deviceNetwork = true;
		}
		if (_closing || ticket != _peopleTicket || AccountSession.TryLoad() == null) return;
		PaintDevices(devices, peers, deviceNetwork);
	}

	/// 离线和首次等结果到之前先摆文件里的那张表
	private void PaintCachedFriends(AccountSession? session)
	{
		if (FriendsList == null || session == null) return;
		FriendsList.Items.Clear();
		// Cached entries have no online state, so these rows carry no presence note.
		foreach (var friend in FriendListStore.Load(session.Account))
		{
			// 缓存文件里可能还有已拉黑的人
			if (BlockListStore.Contains(friend.UserId)) continue;
			FriendsList.Items.Add(new SidebarPerson
			{
				UserId = friend.UserId,
				Title = SidebarCopy.AccountLabel(friend.Nickname),
				AvatarUrl = FriendFace(friend.AvatarId),
			});
		}
	}

	/// 好友行；失败时只改空态那行的文字
	private void PaintFriends(IEnumerable<FriendPerson>? people, FriendPage? failed, bool network)
	{
		if (FriendsList == null) return;
		FriendsList.Items.Clear();
		if (people != null)
		{
			foreach (var person in people)
			{
				// Rows without a user id are skipped; they could not open a chat thread.
				if (person == null || string.IsNullOrWhiteSpace(person.UserId)) continue;
				// 已拉黑的人不留在好友列表里
				if (BlockListStore.Contains(person.UserId)) continue;
				FriendsList.Items.Add(new SidebarPerson
				{
					UserId = person.UserId ?? "",
					Title = SidebarCopy.AccountLabel(person.Nickname),
					AvatarUrl = FriendFace(person.AvatarId),
					Note = FriendPresence.Mark(person.Online),
				});
			}
			if (FriendsEmpty != null) FriendsEmpty.Text = "还没有好友";
			return;
		}
		if (FriendsEmpty == null) return;
		var message = failed?.Message ?? "";
		// A network failure, a message containing the unreachable phrase, or a blank message all
		// show the generic retry text. Any other message goes through SidebarCopy.FriendFailure.
		// The list stays cleared either way.
		FriendsEmpty.Text = network || message.Contains("暂时连不上", StringComparison.Ordinal)
			? "网络不好，再试一次"
			: string.IsNullOrWhiteSpace(message) ? "网络不好，再试一次" : SidebarCopy.FriendFailure(message);
	}

	/// 账号里登记的设备和局域网里找到的设备合成一张表
	private void PaintDevices(AccountDeviceList? devices, IReadOnlyList<LanPeer>? peers, bool network)
	{
		_devicesReady = true;
		var rows = new List<AuthDeviceSnap>();
		// Server rows are used only when the reply is Ok and has rows. Null fields become empty
		// strings or an empty list before the merge.
		if (devices is { Ok: true, Rows: not null })
			foreach (var row in devices.Rows)
				rows.Add(new AuthDeviceSnap { Name = row.Name ?? "", Platform = row.Platform ?? "", Tag = row.Tag ?? "", Current = row.Current, Online = row.Online, Addresses = row.Addresses ?? new List<string>(), Port = row.Port });
		var found = new List<LanDeviceSnap>();
		if (peers != null)
			foreach (var p in peers)
				if (p?.Address != null)
					found.Add(new LanDeviceSnap { Host = p.Address.ToString(), Port = p.Port, Fingerprint = p.Fingerprint, Kind = p.Kind, Name = p.Name, Tag = p.Tag });
		if (DevicesList != null)
		{
			DevicesList.Items.Clear();
			// This device is recognised by comparing against the fingerprint derived from the
			// signed-in account id.
			var self = LanProtocol.Fingerprint(AccountSession.TryLoad()?.AccountId);
			foreach (var d in DeviceRoster.Merge(rows, found, "win", null, self))
				DevicesList.Items.Add(new SidebarPerson
				{
					Title = d.Title, Kind = d.Kind,
					Note = string.IsNullOrWhiteSpace(d.Note) ? (d.Online ? "在线" : "离线") : d.Note,
					ThisDevice = d.ThisDevice, OnLan = d.OnLan, SameAccount = d.SameAccount,
					Fingerprint = d.Fingerprint, LanHost = d.LanHost, LanPort = d.LanPort,
				});
		}
		_devicesError = false;
		if (DevicesEmpty != null)
		{
			var failed = devices == null || !devices.Ok;
			// A sign-in-required reply gets its own text. Any other failure, or a thrown network
			// error, shows the retry text. _devicesError decides whether ApplyPeopleFold shows
			// that line at all.
			if (devices != null && devices.Message == "请先登录") { DevicesEmpty.Text = "请先登录"; _devicesError = true; }
			else if (failed || network) { DevicesEmpty.Text = "网络不好，再试一次"; _devicesError = true; }
			else DevicesEmpty.Text = "";
		}
		ApplyPeopleFold();
	}

	private void FriendsList_Click(object sender, MouseButtonEventArgs e)
	{
		var person = PersonAt(FriendsList, e);
		// Clicks that miss a row, or land on a row without a user id, are ignored.
		if (person == null || string.IsNullOrWhiteSpace(person.UserId)) return;
		OpenFriendThread(person, true);
	}

	private void AddFriend_Click(object sender, RoutedEventArgs e)
	{
		// Adding a friend needs a signed-in account; the share window opens with no media and only
		// its add-friend option set.
		if (!EnsureBrandLogin("添加好友")) return;
		ShowFriendShare(new List<MediaItem>(), false, null, false, true);
	}

	private void DevicesList_Click(object sender, MouseButtonEventArgs e)
	{
		var person = PersonAt(DevicesList, e);
		// The row for this device cannot be sent to.
		if (person == null || person.ThisDevice) return;
		SendToListedDevice(person);
	}

	/// 好友头像的完整地址
	private string FriendFace(string avatarId)
	{
		// The avatar address is built from the configured API base, which may be null when
		// settings are missing.
		return AccountAvatar.AbsoluteUrl(_settings?.ApiBaseUrl, avatarId);
	}
}
