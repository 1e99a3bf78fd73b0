/*
 * Sends a report about one target, given by kind and id, through SafetyClient.ReportAsync with the
 * chosen reason and a free note. On success it shows a notice and closes with DialogResult true.
 * On any failure the window stays open and a status line explains it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelnoZo.Services;

namespace VelnoZo.Views;

public sealed partial class ReportWindow : DarkDialogWindow
{
    private readonly string _token;
    private readonly string _apiBaseUrl;
    private readonly string _kind;
    private readonly string _targetId;
    private bool _busy;

    public ReportWindow(string token, string apiBaseUrl, string kind, string targetId)
    {
        // Null token, kind and target become empty strings; apiBaseUrl is passed on unchanged.
        _token = token ?? "";
        _apiBaseUrl = apiBaseUrl;
        _kind = kind ?? "";
        _targetId = targetId ?? "";
        InitializeComponent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The reason is empty when nothing is selected or the item's content is not a string.
        var reason = (ReasonBox.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        _busy = true;
        SubmitButton.IsEnabled = false;
        try
        {
            var call = await SafetyClient
                .ReportAsync(_token, _apiBaseUrl, _kind, _targetId, reason, NoteBox.Text)
                .ConfigureAwait(true);
            if (call.Ok)
            {
                DarkNoticeWindow.Show(this, "举报", "已收到。我们会查看。\n也可以写信到 privacy@support-desk.example", "知道了");
                DialogResult = true;
                return;
            }
            // The fixed fallback text is shown when call.Missing is set, the status is 0 or the
            // server message is blank; otherwise the server's own message is shown.
            StatusText.Text = call.Missing || call.Status == 0
                ? "举报还没送到。请写信到 privacy@support-desk.example"
                : string.IsNullOrWhiteSpace(call.Message)
                    ? "举报还没送到。请写信到 privacy@support-desk.example"
                    : call.Message;
        }
        catch (Exception)
        {
            StatusText.Text = "举报还没送到。请写信到 privacy@support-desk.example";
        }
        finally
        {
            _busy = false;
            // The button is re-enabled on every path so a failed report can be retried.
            SubmitButton.IsEnabled = true;
        }
    }
}
