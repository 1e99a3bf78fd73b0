using System.Windows;
using System.Windows.Controls;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Services;

namespace VelnoZo.Views;

/// <summary>登录：邮箱或手机号加密码。成功后把账号存在这台电脑上。</summary>
internal sealed class LoginWindow : DarkDialogWindow
{
    private readonly string _apiBaseUrl;
    private readonly string? _deviceId;
    private readonly LabeledInput _account;
    private readonly LabeledSecret _password;
    private readonly Button _login;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private CancellationTokenSource? _cancel;

    public LoginWindow(string? apiBaseUrl, string? deviceId)
    {
        _apiBaseUrl = apiBaseUrl ?? "";
        _deviceId = deviceId;
        DialogKit.Prepare(this, "登录", 420);
        _account = DialogKit.Input("邮箱或 11 位手机号");
        _password = DialogKit.Secret("密码");
        _login = DialogKit.Button(this, "登录", true);
        _login.IsDefault = true;
        _login.Click += async (_, _) => await LoginAsync();
        var cancel = DialogKit.Button(this, "取消");
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        cancel.Click += (_, _) => DialogResult = false;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(DialogKit.Caption("账号"));
        body.Children.Add(_account.Element);
        var passwordCaption = DialogKit.Caption("密码");
        passwordCaption.Margin = new Thickness(0, 12, 0, 6);
        body.Children.Add(passwordCaption);
        body.Children.Add(_password.Element);
        DialogKit.Status(_status, "登录后可以同步播放列表、加好友。不登录也能播放。");
        body.Children.Add(_status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(_login);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);

        var root = new StackPanel();
        root.Children.Add(DialogKit.TitleBar(this, "登录"));
        root.Children.Add(body);
        Content = root;
        Loaded += (_, _) => _account.Box.Focus();
        Closed += (_, _) => _cancel?.Cancel();
    }

    private async Task LoginAsync()
    {
        if (!AccountName.TryNormalize(_account.Text, out var account, out var error))
        {
            DialogKit.Status(_status, error ?? "请输入邮箱或 11 位手机号", true);
            return;
        }
        if (!AccountName.IsPasswordAllowed(_password.Text, out error))
        {
            DialogKit.Status(_status, error ?? "密码需要 8 到 64 个字符", true);
            return;
        }

        _login.IsEnabled = false;
        DialogKit.Status(_status, "正在登录…");
        _cancel = new CancellationTokenSource();
        try
        {
            var call = await AccountClient.LoginAsync(account, _password.Text, _apiBaseUrl, _cancel.Token, _deviceId);
            if (call.Cancelled) return;
            if (!call.Ok)
            {
                DialogKit.Status(_status, call.Message.Length > 0 ? call.Message : "登录没有完成。请再试一次。", true);
                return;
            }
            new AccountSession
            {
                Token = call.Token,
                AccountId = call.AccountId,
                Account = call.Account,
                Nickname = call.Nickname,
                AvatarId = call.AvatarId,
                LanKey = call.LanKey,
            }.Save();
            DialogResult = true;
        }
        finally
        {
            if (IsLoaded) _login.IsEnabled = true;
        }
    }
}
