/*
 * Shows the block list for the given token in a dialog. The list loads from SafetyClient once the
 * window has loaded, and selecting a row enables the unblock button. Unblocking calls the server,
 * then notifies the caller through the changed callback and reloads the list. On failure the
 * message is shown and the button is enabled again.
 */
using System.Windows;
using System.Windows.Controls;
using VelnoZo.Services;

namespace VelnoZo.Views;

/// <summary>黑名单：拉黑过的人，选中一个可以取消拉黑。</summary>
internal sealed class BlockListWindow : DarkDialogWindow
{
    private readonly string _token;
    private readonly string? _apiBaseUrl;
    private readonly Action? _changed;
    /// <summary>
    /// Each row is shown by its Account property.
    /// </summary>
    private readonly ListBox _list = new() { Height = 240, DisplayMemberPath = nameof(BlockRow.Account) };
    private readonly Button _unblock;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public BlockListWindow(string token, string? apiBaseUrl, Action? changed = null)
    {
        _token = token;
        _apiBaseUrl = apiBaseUrl;
        _changed = changed;
        DialogKit.Prepare(this, "黑名单", 420);
        _unblock = DialogKit.Button(this, "取消拉黑", true);
        // Stays disabled until a row is selected.
        _unblock.IsEnabled = false;
        _unblock.Click += async (_, _) => await UnblockAsync();
        var close = DialogKit.Button(this, "关闭");
        close.IsCancel = true;
        close.Margin = new Thickness(8, 0, 0, 0);
        close.Click += (_, _) => DialogResult = false;
        _list.SelectionChanged += (_, _) => _unblock.IsEnabled = _list.SelectedItem is BlockRow;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(_list);
        body.Children.Add(_status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(_unblock);
        buttons.Children.Add(close);
        body.Children.Add(buttons);

        var root = new StackPanel();
        root.Children.Add(DialogKit.TitleBar(this, "黑名单"));
        root.Children.Add(body);
        Content = root;
        // Loading waits for the Loaded event, so the dialog appears before the request finishes.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        DialogKit.Status(_status, "正在读取…");
        var rows = await SafetyClient.BlocksAsync(_token, _apiBaseUrl);
        _list.ItemsSource = rows;
        DialogKit.Status(_status, rows.Count == 0 ? "没有拉黑任何人。" : "共 " + rows.Count + " 人。");
    }

    private async Task UnblockAsync()
    {
        if (_list.SelectedItem is not BlockRow row) return;
        // Disabled during the call so a second click cannot send another unblock request.
        _unblock.IsEnabled = false;
        var result = await SafetyClient.UnblockAsync(_token, _apiBaseUrl, row.UserId);
        // A Missing result is handled like success: the caller is notified and the list is
        // reloaded.
        if (!result.Ok && !result.Missing)
        {
            DialogKit.Status(_status, string.IsNullOrWhiteSpace(result.Message) ? "没有完成，再试一次" : result.Message, true);
            _unblock.IsEnabled = true;
            return;
        }
        _changed?.Invoke();
        await LoadAsync();
    }
}
