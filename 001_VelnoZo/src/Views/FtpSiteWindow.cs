/*
 * A dialog that collects an FTP or SFTP site's address and login, checks them with a background
 * connection probe, and on success saves the site and, depending on the remember box, its
 * credentials. Connect reads the fields, unpacks a pasted URL, may reuse the stored password, and
 * validates everything through FtpLocation before calling BeginProbe. BeginProbe runs
 * FtpConnection.Probe on a worker thread and posts the result back through the Dispatcher to
 * FinishProbe. FinishProbe may ask the user to trust an SFTP host fingerprint and probe again,
 * then writes the catalog entry and credentials. The _busy and _closed flags guard this
 * asynchronous round trip, and callers read ResultRecord, EnteredSecret and Remembered once
 * DialogResult is true.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

internal sealed class FtpSiteWindow : DarkDialogWindow
{
    /// <summary>
    /// Null when adding a site. When set, its Id, protocol, host and port decide whether a stored
    /// fingerprint carries over and which record gets replaced.
    /// </summary>
    private readonly FtpSiteRecord? _existing;
    /// <summary>
    /// Saved login for the edited site. Connect falls back to its password when the password box is
    /// left empty.
    /// </summary>
    private readonly FtpSecret? _existingSecret;
    private readonly ComboBox _protocol = new();
    private readonly LabeledInput _host;
    private readonly LabeledInput _port;
    private readonly LabeledInput _path;
    private readonly LabeledInput _display;
    private readonly LabeledInput _username;
    private readonly LabeledSecret _password;
    private readonly CheckBox _ftps;
    private readonly CheckBox _remember;
    private readonly Button _connect;
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 40,
        Margin = new Thickness(0, 8, 0, 0)
    };
    /// <summary>
    /// True from BeginProbe until FinishProbe starts. It blocks a second Connect and stops hint
    /// text from overwriting the progress message.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set in OnClosed because a probe can still finish after the window has closed.
    /// </summary>
    private bool _closed;

    public FtpSiteWindow(FtpSiteRecord? existing, FtpSecret? existingSecret)
    {
        _existing = existing;
        _existingSecret = existingSecret;

        string title = existing is null ? "添加 FTP/SFTP" : "修改 FTP/SFTP";
        DialogKit.Prepare(this, title, 460, 0, false);

        _protocol.Style = (Style)FindResource("DialogCombo");
        _protocol.Items.Add("FTP");
        _protocol.Items.Add("SFTP");
        _protocol.SelectedIndex = 0;
        _protocol.SelectionChanged += (_, _) =>
        {
            // A port still holding the other protocol's default (21 or 22) is cleared so the new
            // watermark default applies. A custom port is kept.
            if (_port.Text == "21" || _port.Text == "22") _port.Text = "";
            ApplyProtocolChrome();
        };

        _host = DialogKit.Input("nas 或 192.168.1.10");
        _port = DialogKit.Input("21");
        _path = DialogKit.Input("可选，例如 /影片");
        _display = DialogKit.Input("可选");
        _username = DialogKit.Input("FTP 可空。SFTP 要填");
        // An empty password means something different once a secret is stored, because Connect
        // then reuses the saved password.
        _password = DialogKit.Secret(existingSecret is null ? "可空" : "留空则沿用已保存的密码");

        _ftps = new CheckBox { Content = "使用 FTPS 加密", Style = (Style)FindResource("LabeledCheck") };
        _ftps.Margin = new Thickness(0, 0, 0, 8);
        _ftps.Checked += (_, _) => UpdateHint();
        _ftps.Unchecked += (_, _) => UpdateHint();

        _remember = new CheckBox
        {
            Content = "记住密码，只留在这台电脑",
            IsChecked = true,
            Style = (Style)FindResource("LabeledCheck"),
            Margin = new Thickness(0, 4, 0, 0)
        };

        _connect = DialogKit.Button(this, "连接", true);
        _connect.IsDefault = true;
        _connect.Click += (_, _) => Connect();

        var cancel = DialogKit.Button(this, "取消", false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(DialogKit.Caption("类型"));
        _protocol.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(_protocol);
        AddField(body, "主机", _host.Element);
        AddField(body, "端口", _port.Element);
        AddField(body, "起始路径", _path.Element);
        AddField(body, "显示名称", _display.Element);
        AddField(body, "用户名", _username.Element);
        AddField(body, "密码", _password.Element);
        body.Children.Add(_ftps);
        body.Children.Add(_remember);
        body.Children.Add(_status);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        cancel.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(cancel);
        actions.Children.Add(_connect);
        body.Children.Add(actions);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(DialogKit.TitleBar(this, title));
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;

        // Filled after every control exists. SelectedIndex is set before the port text, so the
        // SelectionChanged handler runs while the port is still empty and cannot wipe the saved
        // port.
        if (existing is not null)
        {
            _protocol.SelectedIndex = existing.Protocol.Equals("sftp", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _host.Text = existing.Host;
            _port.Text = existing.Port.ToString();
            // A root start path shows as empty, matching how Connect turns "/" from a URL into "".
            _path.Text = existing.StartPath == "/" ? "" : existing.StartPath;
            _display.Text = existing.DisplayName;
            _ftps.IsChecked = existing.Ftps;
            // Only the username is prefilled. The password box stays empty, and Connect falls back
            // to the stored password.
            if (existingSecret is not null) _username.Text = existingSecret.Username;
        }

        // Called directly because SelectionChanged does not fire when the index stays at 0.
        ApplyProtocolChrome();
        Loaded += (_, _) => _host.Box.Focus();
    }

    public FtpSiteRecord? ResultRecord { get; private set; }
    public FtpSecret? EnteredSecret { get; private set; }
    public bool Remembered { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _password.Clear();
        base.OnClosed(e);
    }

    private static void AddField(StackPanel panel, string caption, UIElement box)
    {
        panel.Children.Add(DialogKit.Caption(caption));
        if (box is FrameworkElement element) element.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Index 1 matches the order the items were added: FTP first, then SFTP.
    /// </summary>
    private bool IsSftp => _protocol.SelectedIndex == 1;

    private void ApplyProtocolChrome()
    {
        _ftps.Visibility = IsSftp ? Visibility.Collapsed : Visibility.Visible;
        // Unchecking keeps a stale FTPS choice out of an SFTP site. Connect also ignores the box
        // for SFTP.
        if (IsSftp) _ftps.IsChecked = false;
        _port.Watermark.Text = IsSftp ? "22" : "21";
        UpdateHint();
    }

    private void UpdateHint()
    {
        if (_busy) return;
        if (IsSftp)
            DialogKit.Status(_status, "SFTP 会加密。第一次连接要确认主机指纹。密码不会上传。", false);
        else if (_ftps.IsChecked == true)
            DialogKit.Status(_status, "FTPS 会加密。家里的服务器常常用自签名证书。密码不会上传。", false);
        else
            DialogKit.Status(_status, "明文 FTP 没有加密，只适合家里的网络。密码不会上传。", false);
    }

    private void Connect()
    {
        if (_busy) return;
        string host = _host.Text.Trim();
        string port = _port.Text.Trim();
        string path = _path.Text.Trim();
        // The username and password are taken untrimmed. TrySecret receives them and returns the
        // cleaned values.
        string user = _username.Text;
        string pass = _password.Text;
        // A host containing "://" is read as a full URL. It supplies host, port and protocol, plus
        // path and credentials only where those boxes are empty.
        if (host.Contains("://", StringComparison.Ordinal))
        {
            if (!FtpLocation.TryParseUrl(host, out FtpParsedInput? parsed, out string? parseError))
            {
                // The host box is reduced to the bare host, so any user:password@ part typed into
                // the URL does not stay on screen.
                _host.Text = VisibleHost(host);
                DialogKit.Status(_status, parseError!, true);
                _host.Box.Focus();
                return;
            }
            host = parsed!.Endpoint.Host;
            port = parsed.Endpoint.Port.ToString();
            // The URL path is used only when the path box is empty. If IsVideoFile accepts the
            // last segment, its folder is used instead. For example, /movies/clip.mkv becomes
            // /movies, and /clip.mkv becomes "".
            if (path.Length == 0)
            {
                path = parsed.Endpoint.StartPath;
                if (FtpLocation.IsVideoFile(FtpLocation.FileName(path)) &&
                    FtpLocation.TryParent(path, out string parent))
                    path = parent == "/" ? "" : parent;
                else if (path == "/") path = "";
            }
            _protocol.SelectedIndex = parsed.Endpoint.Protocol == FtpProtocol.Sftp ? 1 : 0;
            // This only ever turns FTPS on; it never clears a box the user checked.
            if (parsed.Endpoint.Ftps) _ftps.IsChecked = true;
            _host.Text = host;
            _port.Text = port;
            _path.Text = path;
            if (user.Trim().Length == 0)
            {
                user = parsed.Username;
                _username.Text = user;
            }
            if (pass.Length == 0)
            {
                pass = parsed.Password;
                _password.Text = pass;
            }
        }
        // With no password typed and a stored secret, an empty username or the same username
        // (case-sensitive) reuses the saved password, and an empty username also takes the saved
        // name. A different username with remember checked stops and asks for a password.
        // Otherwise the attempt goes ahead with the empty password.
        if (pass.Length == 0 && _existingSecret is not null)
        {
            string typed = user.Trim();
            if (typed.Length == 0 || string.Equals(typed, _existingSecret.Username, StringComparison.Ordinal))
            {
                pass = _existingSecret.Password;
                if (typed.Length == 0) user = _existingSecret.Username;
            }
            else if (_remember.IsChecked == true)
            {
                DialogKit.Status(_status, "改了用户名后请重新填写密码。", true);
                _password.Box.Focus();
                return;
            }
        }

        // This is lowercase here; the comparison with the existing record below ignores case.
        string protocol = IsSftp ? "sftp" : "ftp";
        bool ftps = !IsSftp && _ftps.IsChecked == true;
        // Credentials are checked before the endpoint, so only the first failing check's message
        // is shown.
        if (!FtpLocation.TrySecret(IsSftp ? FtpProtocol.Sftp : FtpProtocol.Ftp, user, pass,
                out string cleanUser, out string cleanPass, out string? error))
        {
            DialogKit.Status(_status, error!, true);
            return;
        }
        if (!FtpLocation.TryEndpoint(protocol, host, port, path, ftps, out FtpEndpoint endpoint, out error))
        {
            DialogKit.Status(_status, error!, true);
            return;
        }

        // The fingerprint carries over only when protocol, host (ignoring case) and port all match
        // the edited record. Otherwise the probe gets an empty fingerprint.
        string fingerprint = "";
        if (_existing is not null && _existing.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_existing.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase) &&
            _existing.Port == endpoint.Port)
            fingerprint = _existing.HostFingerprint;
        bool remember = _remember.IsChecked == true;
        string display = _display.Text;
        var secret = new FtpSecret { Username = cleanUser, Password = cleanPass };
        BeginProbe(endpoint, secret, fingerprint, remember, display, false);
    }

    private void BeginProbe(FtpEndpoint endpoint, FtpSecret secret, string fingerprint,
        bool remember, string display, bool confirmed)
    {
        // Every input stays disabled until FinishProbe re-enables it or the dialog closes on
        // success.
        _busy = true;
        Cursor = Cursors.Wait;
        SetEnabled(false);
        DialogKit.Status(_status, "正在连接...", false);
        // The probe runs off the UI thread. BeginInvoke brings the result back so FinishProbe can
        // touch controls safely.
        Task.Run(() =>
        {
            FtpProbe probe = FtpConnection.Probe(endpoint, secret, fingerprint);
            Dispatcher.BeginInvoke(() => FinishProbe(probe, endpoint, secret, fingerprint,
                remember, display, confirmed));
        });
    }

    private void FinishProbe(FtpProbe probe, FtpEndpoint endpoint, FtpSecret secret,
        string fingerprint, bool remember, string display, bool confirmed)
    {
        // _busy is cleared before the _closed check, so the flag resets even when the result
        // arrives after the window has closed.
        _busy = false;
        if (_closed) return;
        Cursor = Cursors.Arrow;
        // The trust prompt appears only on a first-round failure that reports an unknown or
        // changed host key with a well-formed fingerprint. Confirming probes again with that
        // fingerprint and confirmed set to true, so a second mismatch falls through to the plain
        // error instead of prompting again.
        if (!probe.Ok && !confirmed && (probe.NeedsTrust || probe.FingerprintChanged) &&
            FtpLocation.IsFingerprint(probe.Fingerprint))
        {
            // Inputs are re-enabled before the modal prompt, so declining leaves the dialog
            // editable. Confirming lets BeginProbe disable them again.
            SetEnabled(true);
            string prompt = probe.NeedsTrust
                ? "第一次连接这台 SFTP。\n主机指纹是 " + FtpLocation.FormatFingerprint(probe.Fingerprint!) +
                  "\n确认是你的设备？"
                : "主机指纹变了，没有继续连接。\n这次的指纹是 " +
                  FtpLocation.FormatFingerprint(probe.Fingerprint!) + "\n要改用这次的吗？";
            if (!DarkNoticeWindow.Confirm(this, "FTP/SFTP", prompt, "确认", "取消"))
            {
                DialogKit.Status(_status, probe.NeedsTrust ? "没有确认主机指纹。" : "主机指纹对不上，没有继续连接。", true);
                return;
            }
            BeginProbe(endpoint, secret, probe.Fingerprint!, remember, display, true);
            return;
        }
        if (!probe.Ok)
        {
            SetEnabled(true);
            DialogKit.Status(_status, string.IsNullOrEmpty(probe.Error) ? "没有连上。" : probe.Error!, true);
            return;
        }

        // For SFTP this is the fingerprint the probe returned if it is well formed, else the one
        // passed in. FTP sites store an empty fingerprint.
        string savedFingerprint = endpoint.Protocol == FtpProtocol.Sftp
            ? (FtpLocation.IsFingerprint(probe.Fingerprint) ? probe.Fingerprint! : fingerprint)
            : "";
        try
        {
            FtpSiteCatalog catalog = FtpStores.OpenCatalog();
            FtpCredentialStore credentials = FtpStores.OpenCredentials();
            string id = _existing?.Id ?? "";
            // If the endpoint already belongs to a different record, the edited record, its stored
            // login and its session secret are removed, and the matching record's id is reused,
            // merging the two. A new site matching nothing gets a fresh id, because "" fails
            // IsValid.
            FtpSiteRecord? same = catalog.FindSamePlace(endpoint);
            if (same is not null && _existing is not null && same.Id != _existing.Id)
            {
                catalog.Remove(_existing.Id);
                credentials.Delete(_existing.Id);
                FtpSessionSecrets.Forget(_existing.Id);
            }
            if (same is not null) id = same.Id;
            else if (!FtpIds.IsValid(id)) id = FtpIds.New();
            catalog.Upsert(new FtpSiteRecord
            {
                Id = id,
                Protocol = FtpLocation.ProtocolName(endpoint.Protocol),
                Host = endpoint.Host,
                Port = endpoint.Port,
                StartPath = endpoint.StartPath,
                Ftps = endpoint.Ftps,
                HostFingerprint = savedFingerprint,
                DisplayName = display
            });
            // The record is read back from the catalog after Upsert rather than built locally.
            ResultRecord = catalog.Find(id);
            // Counts as entered if either the username or the password is non-empty.
            bool entered = secret.Username.Length > 0 || secret.Password.Length > 0;
            // Remembered and entered means saved to disk and kept for the session. Any other case
            // deletes stored credentials. An entered login is then kept only for the session, and
            // an empty one is also forgotten for the session.
            if (remember && entered)
            {
                credentials.Save(id, endpoint.Protocol, secret);
                EnteredSecret = secret;
                Remembered = true;
                FtpSessionSecrets.Keep(id, secret);
            }
            else
            {
                credentials.Delete(id);
                if (entered)
                {
                    EnteredSecret = secret;
                    FtpSessionSecrets.Keep(id, secret);
                }
                else
                {
                    EnteredSecret = null;
                    FtpSessionSecrets.Forget(id);
                }
                Remembered = false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types are caught, and the log records just the type name.
            // Inputs come back so the user can retry, even though the connection succeeded.
            SetEnabled(true);
            AppLog.Error("FTP 没有保存站点 " + ex.GetType().Name);
            DialogKit.Status(_status, "连上了，但没有保存。请再试一次。", true);
            return;
        }
        // The password is wiped before DialogResult closes the window.
        _password.Clear();
        DialogResult = true;
    }

    private void SetEnabled(bool enabled)
    {
        _connect.IsEnabled = enabled;
        _protocol.IsEnabled = enabled;
        _host.IsEnabled = enabled;
        _port.IsEnabled = enabled;
        _path.IsEnabled = enabled;
        _display.IsEnabled = enabled;
        _username.IsEnabled = enabled;
        _password.IsEnabled = enabled;
        _ftps.IsEnabled = enabled;
        _remember.IsEnabled = enabled;
    }

    private static string VisibleHost(string text)
    {
        string value = text.Trim();
        int scheme = value.IndexOf("://", StringComparison.Ordinal);
        string rest = scheme >= 0 ? value[(scheme + 3)..] : value;
        int at = rest.LastIndexOf('@');
        if (at >= 0) rest = rest[(at + 1)..];
        int slash = rest.IndexOf('/');
        if (slash >= 0) rest = rest[..slash];
        return rest.Trim();
    }
}
