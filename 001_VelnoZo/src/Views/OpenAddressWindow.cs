using System.Windows;
using System.Windows.Controls;
using VelnoZo.Core;

namespace VelnoZo.Views;

/// <summary>“粘贴链接或磁力”：贴一条视频链接或磁力，读懂了就交回播放器。</summary>
internal sealed class OpenAddressWindow : DarkDialogWindow
{
    private readonly LabeledInput _address;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public OpenAddressWindow(string seed)
    {
        DialogKit.Prepare(this, "粘贴链接或磁力", 520);
        _address = DialogKit.Input("http(s) 视频链接、m3u8 或 magnet: 磁力");
        _address.Text = (seed ?? "").Trim();

        var open = DialogKit.Button(this, "打开", true);
        open.IsDefault = true;
        open.Click += (_, _) => Open();
        var cancel = DialogKit.Button(this, "取消");
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        cancel.Click += (_, _) => DialogResult = false;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(DialogKit.Caption("地址"));
        body.Children.Add(_address.Element);
        DialogKit.Status(_status, "磁力会边下边播。");
        body.Children.Add(_status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(open);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);

        var root = new StackPanel();
        root.Children.Add(DialogKit.TitleBar(this, "粘贴链接或磁力"));
        root.Children.Add(body);
        Content = root;
        Loaded += (_, _) => { _address.Box.Focus(); _address.Box.SelectAll(); };
    }

    public MediaItem? Item { get; private set; }

    private void Open()
    {
        var parsed = MediaSourceParser.Parse(_address.Text);
        if (!parsed.Ok || parsed.Item == null)
        {
            DialogKit.Status(_status, parsed.Error ?? "请粘贴视频链接或磁力链接。", true);
            return;
        }
        Item = parsed.Item;
        DialogResult = true;
    }
}
