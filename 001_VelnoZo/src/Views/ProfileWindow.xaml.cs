/*
 * Shows the signed-in account's nickname, email and avatar in a browse pane, and switches to an
 * edit pane where the user types a nickname and picks an avatar. The pick is held in _avatarId and
 * is reset from the session each time editing starts or is cancelled. Save sends nickname and
 * avatar through AccountClient.UpdateProfileAsync, copies the server's answer into the shared
 * AccountSession, persists it with Save and closes with DialogResult true. If the local save
 * fails, the session fields are rolled back. _busy blocks overlapping saves and avatar clicks, and
 * _closed stops work once the window has closed mid-request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

public sealed partial class ProfileWindow : DarkDialogWindow
{
    /// <summary>
    /// Border colour of the chosen avatar ring.
    /// </summary>
    private static readonly System.Windows.Media.Brush SelectedRing =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
    /// <summary>
    /// Alpha 0 makes this outline invisible, while unselected rings keep the same 2-pixel border so
    /// the layout does not shift when the selection moves.
    /// </summary>
    private static readonly System.Windows.Media.Brush QuietRing =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));

    private readonly AccountSession _session;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Avatar picked in the edit pane; the session's AvatarId changes only after a successful save.
    /// </summary>
    private string _avatarId;
    private bool _busy;
    /// <summary>
    /// Set in OnClosed so an awaited save does not touch controls or DialogResult after the window
    /// is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Tells Window_Loaded and Cancel_Click which pane is showing.
    /// </summary>
    private bool _editing;

    public ProfileWindow(AccountSession session, string apiBaseUrl)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _apiBaseUrl = apiBaseUrl;
        _avatarId = AccountAvatar.Resolve(session.AvatarId);
        // Named controls exist only after InitializeComponent, so the assignments below must
        // follow it.
        InitializeComponent();
        NicknameBox.Text = SidebarCopy.PublishNickname(session.Nickname);
        var email = session.Account ?? "";
        EmailBox.Text = email;
        BrowseAccountBox.Text = email;
        NicknameWatermark.Visibility = NicknameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PaintBrowse();
        FillAvatars();
        ShowBrowse();
    }

    private void PaintBrowse()
    {
        BrowseName.Text = SidebarCopy.AccountLabel(_session.Nickname);
        ShowFace(BrowseFace, _avatarId);
    }

    /// <summary>
    /// Builds the image URL from the API base and the avatar id. IgnoreImageCache fetches a fresh
    /// copy instead of reusing WPF's cached bitmap. Any failure, such as a URI that cannot be
    /// parsed, blanks the target instead of throwing.
    /// </summary>
    private void ShowFace(System.Windows.Controls.Image target, string avatarId)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(AccountAvatar.AbsoluteUrl(_apiBaseUrl, avatarId));
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            target.Source = image;
        }
        catch (Exception)
        {
            target.Source = null;
        }
    }

    /// <summary>
    /// Rebuilds the panel from scratch with one round ring per id. Tag carries the id for
    /// Avatar_Click, and the ring for the current _avatarId starts highlighted.
    /// </summary>
    private void FillAvatars()
    {
        AvatarPanel.Children.Clear();
        foreach (var id in AccountAvatar.Ids)
        {
            var image = new System.Windows.Controls.Image
            {
                Width = 44,
                Height = 44,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
            ShowFace(image, id);
            var inner = new Border
            {
                CornerRadius = new CornerRadius(22),
                ClipToBounds = true,
                Child = image
            };
            var ring = new Border
            {
                Width = 50,
                Height = 50,
                Margin = new Thickness(2),
                Padding = new Thickness(2),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(2),
                BorderBrush = id == _avatarId ? SelectedRing : QuietRing,
                CornerRadius = new CornerRadius(25),
                Child = inner,
                Tag = id,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "头像"
            };
            // Each rebuild attaches a new handler; Clear above drops the old rings together with
            // their handlers.
            ring.MouseLeftButtonDown += Avatar_Click;
            AvatarPanel.Children.Add(ring);
        }
    }

    private void Avatar_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks are ignored while a save is running, and any id that TryNormalize rejects leaves
        // the pick unchanged.
        if (_busy || sender is not Border ring || ring.Tag is not string id) return;
        if (!AccountAvatar.TryNormalize(id, out var clean, out _)) return;
        _avatarId = clean;
        // Every ring is repainted so that only the one matching the new pick shows SelectedRing.
        foreach (var child in AvatarPanel.Children)
            if (child is Border option && option.Tag is string current)
                option.BorderBrush = current == _avatarId ? SelectedRing : QuietRing;
    }

    private void ShowBrowse()
    {
        _editing = false;
        TitleLabel.Text = "我的资料";
        BrowsePane.Visibility = Visibility.Visible;
        EditPane.Visibility = Visibility.Collapsed;
        PaintBrowse();
    }

    private void ShowEdit()
    {
        _editing = true;
        TitleLabel.Text = "修改资料";
        // Reloads from the session so edits abandoned through Cancel do not carry over.
        NicknameBox.Text = SidebarCopy.PublishNickname(_session.Nickname);
        NicknameWatermark.Visibility = NicknameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _avatarId = AccountAvatar.Resolve(_session.AvatarId);
        FillAvatars();
        BrowsePane.Visibility = Visibility.Collapsed;
        EditPane.Visibility = Visibility.Visible;
        NicknameBox.Focus();
        // A zero-length selection at the end puts the caret after the text without highlighting
        // it.
        NicknameBox.Select(NicknameBox.Text.Length, 0);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Moves focus only when the edit pane is already showing at load time.
        if (!_editing) return;
        NicknameBox.Focus();
        NicknameBox.Select(NicknameBox.Text.Length, 0);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }

    private void NicknameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        NicknameWatermark.Visibility = NicknameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        ShowEdit();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Keeps a true result that is already set; otherwise closes with false.
        if (DialogResult != true) DialogResult = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // In edit mode Cancel drops the avatar pick and returns to the browse pane instead of
        // closing.
        if (_editing)
        {
            _avatarId = AccountAvatar.Resolve(_session.AvatarId);
            ShowBrowse();
            return;
        }
        DialogResult = false;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed) return;
        string? nickname = null;
        // A nickname is validated and sent only if the box has text or the account already has
        // one. For example, an empty session nickname with a blank box sends null, so only the
        // avatar is updated.
        if (!string.IsNullOrWhiteSpace(NicknameBox.Text) || !string.IsNullOrEmpty(_session.Nickname))
        {
            if (!SidebarCopy.TryPublishNickname(NicknameBox.Text ?? "", out var clean, out var reason))
            {
                ShowStatus(reason ?? "请填写昵称", true);
                NicknameBox.Focus();
                NicknameBox.SelectAll();
                return;
            }
            nickname = clean;
        }

        // Input is locked before the await so the request cannot be started twice.
        _busy = true;
        SaveButton.IsEnabled = false;
        NicknameBox.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control and session updates
            // below need.
            var call = await AccountClient.UpdateProfileAsync(_session.Token, nickname, _avatarId, _apiBaseUrl)
                .ConfigureAwait(true);
            if (_closed) return;
            if (!call.Ok)
            {
                ShowStatus(string.IsNullOrEmpty(call.Message) ? "没保存上，稍后再试" : call.Message, true);
                return;
            }
            // Previous values are kept so the session can be restored if writing it locally fails.
            var oldNickname = _session.Nickname;
            var oldAvatar = _session.AvatarId;
            if (nickname is not null)
            {
                // The server's nickname is preferred; if it comes back empty, the locally
                // validated one is kept.
                _session.Nickname = SidebarCopy.PublishNickname(call.Nickname);
                if (_session.Nickname.Length == 0) _session.Nickname = nickname;
            }
            // Falls back to the local pick when the server returns no avatar id.
            _session.AvatarId = AccountAvatar.Resolve(string.IsNullOrEmpty(call.AvatarId) ? _avatarId : call.AvatarId);
            try
            {
                _session.Save();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException)
            {
                _session.Nickname = oldNickname;
                _session.AvatarId = oldAvatar;
                AppLog.Error("资料没有写到本机 " + ex.Message);
                ShowStatus("没保存上，稍后再试", true);
                return;
            }
            // Setting DialogResult closes the dialog, and the finally block then leaves the
            // controls disabled.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                AppLog.Error("资料没有保存 " + ex.Message);
                ShowStatus("没保存上，稍后再试", true);
            }
        }
        finally
        {
            _busy = false;
            // Controls are re-enabled only when the window is still open and the save did not
            // succeed.
            if (!_closed && DialogResult != true)
            {
                SaveButton.IsEnabled = true;
                NicknameBox.IsEnabled = true;
            }
        }
    }

    private void ShowStatus(string message, bool error)
    {
        // Errors use a warm orange tone and other messages use grey; a new brush is made on each
        // call.
        var b = error
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 150, 110))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170));
        StatusText.Foreground = b;
        StatusText.Text = message;
    }
}
