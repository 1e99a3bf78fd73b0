/*
 * Builds a small about dialog in code: a title bar, the player's name, its version, and a default
 * button that closes the dialog with a true result.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace VelnoZo.Views;

// “关于看看播放器”：名字和版本。
public sealed class AboutWindow : DarkDialogWindow
{
    public AboutWindow()
    {
        DialogKit.Prepare(this, "关于看看播放器", 360, 0, false);
        var root = new StackPanel();
        root.Children.Add(DialogKit.TitleBar(this, "关于看看播放器"));
        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        body.Children.Add(new TextBlock { Text = "看看播放器", FontSize = 18, Foreground = DialogKit.Ink });
        body.Children.Add(new TextBlock
        {
            Text = "版本 " + VersionText(),
            Foreground = DialogKit.Muted,
            Margin = new Thickness(0, 6, 0, 16)
        });
        var ok = DialogKit.Button(this, "知道了", true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        // IsDefault lets Enter close the dialog.
        ok.IsDefault = true;
        ok.Click += (_, _) => DialogResult = true;
        body.Children.Add(ok);
        root.Children.Add(body);
        Content = root;
    }

    private static string VersionText()
    {
        var assembly = typeof(AboutWindow).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // Build metadata after '+' is dropped, e.g. "1.4.2+abc123" shows as "1.4.2". With no
        // informational version, the first three parts of the assembly version are used.
        var plus = informational.IndexOf('+');
        if (plus > 0) informational = informational[..plus];
        return informational.Length > 0 ? informational : assembly.GetName().Version?.ToString(3) ?? "";
    }
}
