/*
 * A modal form that adds or edits one WebDAV or Alist place, with an optional login. The
 * constructor builds the fields, and when editing it prefills them by splitting the stored base
 * URL into address and prefix. Connect validates the input on the UI thread and probes the server
 * on a background task. Finish then writes the catalog, stores or deletes credentials, and closes
 * with true. The caller reads ResultRecord, EnteredSecret and Remembered afterwards.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

/// <summary>Add one WebDAV place and optional login. A remembered password
/// stays on this PC.</summary>
internal sealed class WebDavLocationWindow : DarkDialogWindow
{
    private readonly LabeledInput _address;
    private readonly LabeledInput _prefix;
    private readonly LabeledInput _display;
    private readonly LabeledInput _username;
    private readonly LabeledSecret _password;
    private readonly CheckBox _remember;
    private readonly System.Windows.Controls.Button _connect;
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };
    /// <summary>
    /// Null when adding a place; otherwise the record being edited, whose id is reused.
    /// </summary>
    private readonly WebDavLocationRecord? _existing;
    /// <summary>
    /// Lets a blank password field keep the saved password while the username is unchanged.
    /// </summary>
    private readonly WebDavSecret? _existingSecret;
    private readonly string _role;
    private readonly bool _china;
    private bool _busy;
    private bool _closed;

    public WebDavLocationWindow(
        WebDavLocationRecord? existing,
        WebDavSecret? existingSecret,
        string role)
    {
        _existing = existing;
        _existingSecret = existingSecret;
        // When editing, the role comes from the record itself, so an edit never moves a place to
        // another role.
        _role = WebDavLocation.NormalizeRole(existing?.Role ?? role);
        _china = _role == WebDavLocation.RoleAlist;
        string title = _china
            ? (existing == null ? "添加国内网盘" : "修改国内网盘")
            : (existing == null ? "添加 WebDAV" : "修改 WebDAV");
        DialogKit.Prepare(this, title, 480);

        _address = DialogKit.Input(_china ? "https://你的 Alist 或 OpenList/dav" : "https://nas 或 http://192.168.1.2:8080");
        _prefix = DialogKit.Input("可选，例如 dav 或 影片");
        _display = DialogKit.Input("可选");
        _username = DialogKit.Input("可空。不需要登录就留空");
        // The password is never prefilled; this placeholder only says that a blank field keeps the
        // saved one.
        _password = DialogKit.Secret(existingSecret == null ? "可空" : "留空则沿用已保存的密码");
        // Checked by default, so logins are saved unless the user opts out.
        _remember = new CheckBox
        {
            Content = "记住密码，只留在这台电脑",
            IsChecked = true,
            Style = (Style)FindResource("LabeledCheck"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        _connect = DialogKit.Button(this, "连接", accent: true);
        // Enter triggers Connect and, via IsCancel on the other button, Esc cancels.
        _connect.IsDefault = true;
        _connect.Click += (_, _) => Connect();
        var cancel = DialogKit.Button(this, "取消", accent: false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;

        var body = new StackPanel { Margin = new Thickness(20) };
        AddField(body, "地址", _address.Element);
        AddField(body, "路径前缀", _prefix.Element);
        AddField(body, "显示名称", _display.Element);
        AddField(body, "用户名", _username.Element);
        AddField(body, "密码", _password.Element);
        body.Children.Add(_remember);
        DialogKit.Status(_status, _china
            ? "看看不自带网盘。添加你的 Alist 或 OpenList。密码只存本机，不登录官网账号。"
            : "不登录也能用。密码不会上传。公网请用 https。", false);
        body.Children.Add(_status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        cancel.Margin = new Thickness(0, 0, 8, 0);
        buttons.Children.Add(cancel);
        buttons.Children.Add(_connect);
        body.Children.Add(buttons);

        var panel = new System.Windows.Controls.Grid();
        panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(32) });
        panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        panel.Children.Add(DialogKit.TitleBar(this, title));
        System.Windows.Controls.Grid.SetRow(body, 1);
        panel.Children.Add(body);
        Content = panel;
        // Only the address, prefix, display name and username are restored; the username is
        // restored only when a saved secret exists.
        if (existing != null)
        {
            Split(existing.BaseUrl, out string address, out string prefix);
            _address.Text = address;
            _prefix.Text = prefix;
            _display.Text = existing.DisplayName;
            if (existingSecret != null)
                _username.Text = existingSecret.Username;
        }
        Loaded += (_, _) => _address.Box.Focus();
    }

    /// <summary>The saved location; null until saved successfully.</summary>
    public WebDavLocationRecord? ResultRecord { get; private set; }

    /// <summary>Login the user entered, if any.</summary>
    public WebDavSecret? EnteredSecret { get; private set; }

    /// <summary>
    /// True only when Finish saved the login to the credential store.
    /// </summary>
    public bool Remembered { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // The password box is wiped however the window closes.
        _password.Clear();
        base.OnClosed(e);
    }

    private static void AddField(StackPanel panel, string caption, UIElement box)
    {
        panel.Children.Add(DialogKit.Caption(caption));
        if (box is FrameworkElement element)
            element.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(box);
    }

    private void Connect()
    {
        // Guards against a second Connect, for example from Enter, while a probe is running.
        if (_busy)
            return;
        string username = _username.Text;
        string password = _password.Text;
        // A blank password while editing reuses the saved one if the trimmed username matches it
        // exactly. For example, saved "alice" and typed " alice " uses the saved password. If the
        // saved username is empty, a whitespace-only entry becomes that empty saved name.
        if (_existingSecret != null && password.Length == 0)
        {
            if (string.Equals(username.Trim(), _existingSecret.Username, StringComparison.Ordinal))
            {
                password = _existingSecret.Password;
                if (username.Trim().Length == 0)
                    username = _existingSecret.Username;
            }
            else if (_remember.IsChecked == true && username.Trim().Length > 0)
            {
                DialogKit.Status(_status, "改了用户名后请重新填写密码。", true);
                _password.Box.Focus();
                return;
            }
        }
        string? problem = null;
        // TrySecret writes its normalized values back into username and password.
        if (!WebDavLocation.TrySecret(username, password,
                out username, out password, out problem))
        {
            DialogKit.Status(_status, problem!, true);
            return;
        }
        // The address and prefix are combined into the single base URL that is probed and stored.
        if (!WebDavLocation.TryCanonical(_address.Text, _prefix.Text,
                out string canonical, out problem))
        {
            DialogKit.Status(_status, problem!, true);
            return;
        }
        // Read on the UI thread before the task starts, so Finish gets the values as they were
        // when the user clicked.
        bool remember = _remember.IsChecked == true;
        string display = _display.Text;

        _busy = true;
        Cursor = System.Windows.Input.Cursors.Wait;
        SetEnabled(false);
        DialogKit.Status(_status, "正在连接...", false);
        Task.Run(() =>
        {
            // The probe runs off the UI thread with a 20-second limit.
            bool ok = WebDavSession.TryProbe(canonical, username, password, TimeSpan.FromSeconds(20),
                out string? connectError);
            Dispatcher.BeginInvoke(() => Finish(ok, connectError, canonical, username, password, remember, display));
        });
    }

    private void Finish(bool ok, string? connectError, string canonical,
        string user, string pass, bool remember, string display)
    {
        // Reset before the closed check, so the flag never stays stuck.
        _busy = false;
        if (_closed)
            return;
        Cursor = System.Windows.Input.Cursors.Arrow;
        if (!ok)
        {
            SetEnabled(true);
            DialogKit.Status(_status, string.IsNullOrEmpty(connectError) ? "没有连上。" : connectError!, true);
            return;
        }
        try
        {
            var catalog = WebDavStores.OpenCatalog();
            var credentials = WebDavStores.OpenCredentials();
            string id = _existing?.Id ?? "";
            // If another record of this role already has the same base URL, its id wins. Editing
            // place A to place B's URL removes A and its secrets, then updates B with A's display
            // name.
            var existingSame = catalog.FindSamePlace(canonical, _role);
            if (existingSame != null && _existing != null && existingSame.Id != _existing.Id)
            {
                catalog.Remove(_existing.Id);
                credentials.Delete(_existing.Id);
                WebDavSessionSecrets.Forget(_existing.Id);
            }
            if (existingSame != null)
                id = existingSame.Id;
            else if (!WebDavIds.IsValid(id))
                id = WebDavIds.New();
            catalog.Upsert(new WebDavLocationRecord
            {
                Id = id,
                BaseUrl = canonical,
                DisplayName = display,
                Role = _role
            });
            // Read back from the catalog so the caller gets the record as stored.
            ResultRecord = catalog.Find(id);
            // Saved only when remember is checked and at least one field is filled; remember with
            // both fields empty falls to the else branch.
            if (remember && (user.Length > 0 || pass.Length > 0))
            {
                var secret = new WebDavSecret { Username = user, Password = pass };
                credentials.Save(id, secret);
                EnteredSecret = secret;
                Remembered = true;
                WebDavSessionSecrets.Keep(id, secret);
            }
            else
            {
                // Stored credentials are deleted even when they are not remembered, so an older
                // saved password does not linger. A typed login still goes to the process cache
                // for this run.
                credentials.Delete(id);
                if (user.Length == 0 && pass.Length == 0)
                {
                    EnteredSecret = null;
                    WebDavSessionSecrets.Forget(id);
                }
                else
                {
                    var secret = new WebDavSecret { Username = user, Password = pass };
                    EnteredSecret = secret;
                    WebDavSessionSecrets.Keep(id, secret);
                }
                Remembered = false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException)
        {
            // Inputs are enabled again and the dialog stays open; only the exception type name is
            // logged.
            SetEnabled(true);
            AppLog.Error("WebDAV 没有保存站点 " + ex.GetType().Name);
            DialogKit.Status(_status, "连上了，但没有保存。请再试一次。", true);
            return;
        }
        // Wiped before closing with true.
        _password.Clear();
        DialogResult = true;
    }

    private static void Split(string canonical, out string address, out string prefix)
    {
        address = canonical;
        prefix = "";
        if (!Uri.TryCreate(canonical, UriKind.Absolute, out var uri))
            return;
        string root = uri.GetLeftPart(UriPartial.Authority);
        string path = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');
        address = root;
        prefix = path;
    }

    /// <summary>
    /// The cancel button is not touched here, so the user can still cancel during a probe.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        _connect.IsEnabled = enabled;
        _address.IsEnabled = enabled;
        _prefix.IsEnabled = enabled;
        _display.IsEnabled = enabled;
        _username.IsEnabled = enabled;
        _password.IsEnabled = enabled;
        _remember.IsEnabled = enabled;
    }
}
