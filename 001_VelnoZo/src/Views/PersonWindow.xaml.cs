/*
 * Shows one account's profile with report and block or unblock actions. The constructor keeps the
 * session token, API base URL and user id, then sets the block button and status from the local
 * block list. Blocking checks that list to pick block or unblock, calls the server, and on success
 * repaints and invokes the caller's refresh callback.
 */
using System.Windows;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Services;

namespace VelnoZo.Views;

public sealed partial class PersonWindow : DarkDialogWindow
{
    private readonly string _token;
    private readonly string _apiBaseUrl;
    private readonly string _userId;
    private readonly Action? _refresh;
    /// <summary>
    /// Set while a block request is pending so repeated clicks return early; cleared in finally, so
    /// an exception does not leave it stuck.
    /// </summary>
    private bool _busy;

    public PersonWindow(string token, string apiBaseUrl, string userId, string account, Action? refresh)
    {
        _token = token ?? "";
        _apiBaseUrl = apiBaseUrl;
        _userId = userId ?? "";
        _refresh = refresh;
        InitializeComponent();
        AccountText.Text = string.IsNullOrWhiteSpace(account) ? "资料" : account;
        PaintBlock();
    }

    private void PaintBlock()
    {
        var blocked = BlockListStore.Contains(_userId);
        BlockButton.Content = blocked ? SafetyCopy.Unblock : SafetyCopy.Block;
        StatusText.Text = blocked ? "已拉黑" : "也可以写信到 privacy@player.example";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Report_Click(object sender, RoutedEventArgs e) =>
        new ReportWindow(_token, _apiBaseUrl, SafetyCopy.KindFriend, _userId) { Owner = this }.ShowDialog();

    private async void Block_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || string.IsNullOrWhiteSpace(_userId))
        {
            return;
        }
        _busy = true;
        try
        {
            var blocked = BlockListStore.Contains(_userId);
            var r = blocked
                ? await SafetyClient.UnblockAsync(_token, _apiBaseUrl, _userId)
                : await SafetyClient.BlockAsync(_token, _apiBaseUrl, _userId);
            // A Missing result is handled like success; after a block it shows LocalOnly instead
            // of Blocked.
            if (r.Ok || r.Missing)
            {
                // Repainting sets the button label; the next line replaces the status text it
                // sets.
                PaintBlock();
                StatusText.Text = blocked ? SafetyCopy.Unblocked : r.Missing ? SafetyCopy.LocalOnly : SafetyCopy.Blocked;
                _refresh?.Invoke();
                return;
            }
            StatusText.Text = string.IsNullOrWhiteSpace(r.Message) ? "没有完成" : r.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
