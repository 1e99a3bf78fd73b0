/*
 * Builds dark, borderless WPF dialogs entirely in code, with no XAML layout of their own. Prepare
 * sets up a window's size, colours and custom chrome and merges the dialog theme dictionary.
 * TitleBar, Button and CloseMark rely on that dictionary for their styles, so Prepare should run
 * on a window before they do. Input and Secret return small wrappers around watermarked text
 * fields. Browser combines these pieces into a two-pane browsing layout and hands its controls
 * back through a BrowserShell, and the frozen static brushes are shared by every dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VelnoZo.Views;

internal static class DialogKit
{
    /// <summary>
    /// Each brush is frozen by Freeze below, which makes it read-only and lets every window and
    /// thread share the same instance.
    /// </summary>
    public static readonly SolidColorBrush Page = Freeze(14, 16, 20);
    public static readonly SolidColorBrush Panel = Freeze(22, 26, 34);
    public static readonly SolidColorBrush Ink = Freeze(232, 232, 232);
    public static readonly SolidColorBrush Muted = Freeze(170, 170, 170);
    public static readonly SolidColorBrush Warn = Freeze(230, 150, 110);

    /// <summary>
    /// A height of 0 or less means a fixed width with the height sized to content, so Prepare(w, t,
    /// 400) gives a 400-wide window that grows to fit its content. Minimum sizes apply only when
    /// the window is both resizable and given a fixed height, so Browser's 860x560 resizable call
    /// gets a 720x460 minimum.
    /// </summary>
    public static void Prepare(DarkDialogWindow window, string title, double width, double height = 0, bool resize = false)
    {
        window.Title = title;
        window.Width = width;
        if (height > 0) window.Height = height;
        else window.SizeToContent = SizeToContent.Height;
        // Without the system title bar the window cannot be dragged or closed, so the WindowChrome
        // set below and the Border from TitleBar take over those jobs.
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = resize ? ResizeMode.CanResize : ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Background = Page;
        window.Foreground = Ink;
        window.FontSize = 13;
        window.SnapsToDevicePixels = true;
        window.UseLayoutRounding = true;
        if (resize && height > 0)
        {
            window.MinWidth = 720;
            window.MinHeight = 460;
        }
        // Each call adds another merged dictionary, so call Prepare only once per window. The
        // styles that TitleBar and Button look up are expected to come from this theme.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Themes/DialogTheme.xaml", UriKind.Relative)
        });
        // CaptionHeight 32 matches the Border height in TitleBar, so the top 32 pixels act as the
        // caption area. The resize border is 6 pixels only when resizing is allowed, and 0
        // otherwise.
        System.Windows.Shell.WindowChrome.SetWindowChrome(window, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 32,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(resize ? 6 : 0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
    }

    /// <summary>
    /// The returned Border belongs in a 32-pixel top row, as Browser places it. The title's
    /// 46-pixel right margin keeps long text clear of the close button.
    /// </summary>
    public static Border TitleBar(DarkDialogWindow window, string title)
    {
        var chrome = new Border
        {
            Background = Panel,
            Height = 32
        };
        chrome.MouseLeftButtonDown += window.TitleBar_MouseLeftButtonDown;

        var grid = new Grid();
        grid.Children.Add(new TextBlock
        {
            Text = title,
            Margin = new Thickness(16, 0, 46, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ink,
            FontSize = 13
        });

        // If no resource in the window, its merged dictionaries or the application holds
        // DialogCloseButton, FindResource throws. IsCancel also makes the Escape key click this
        // button.
        var close = new Button
        {
            Style = (Style)window.FindResource("DialogCloseButton"),
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = "关闭",
            IsCancel = true,
            Content = CloseMark()
        };
        // Controls inside the chrome caption area get no mouse input unless marked like this.
        // Without it, a press on the button would be treated as a caption drag instead of a click.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        // Setting DialogResult closes the window, but it is valid only for a window opened with
        // ShowDialog.
        close.Click += (_, _) => window.DialogResult = false;
        grid.Children.Add(close);

        chrome.Child = grid;
        return chrome;
    }

    /// <summary>
    /// The geometry spans 4 to 12 on both axes, an 8-unit square. Uniform stretch scales it to fill
    /// the 12x12 box, drawing an X.
    /// </summary>
    private static System.Windows.Shapes.Path CloseMark()
    {
        var mark = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M4,4 L12,12 M12,4 L4,12"),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform
        };
        // The stroke takes the Foreground of the nearest Button ancestor, so the mark follows
        // whatever colour the button's style gives it.
        mark.SetBinding(System.Windows.Shapes.Path.StrokeProperty, new System.Windows.Data.Binding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });
        return mark;
    }

    /// <summary>
    /// primary and accent have the same effect, and either one picks PrimaryButton. For example,
    /// Button(w, "x") gets GhostButton with a minimum width of 72, while Button(w, "x", true) gets
    /// PrimaryButton with a minimum width of 88.
    /// </summary>
    public static Button Button(Window window, string text, bool primary = false, bool accent = false)
    {
        return new Button
        {
            Content = text,
            Style = (Style)window.FindResource(primary || accent ? "PrimaryButton" : "GhostButton"),
            Height = 36,
            MinWidth = primary || accent ? 88 : 72
        };
    }

    /// <summary>
    /// The 6-pixel bottom margin spaces the caption from the field placed below it.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        Foreground = Ink,
        Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// The watermark sits over the TextBox in the same Grid cell, and IsHitTestVisible false lets
    /// clicks pass through to the box. Visibility changes only on TextChanged, so the watermark
    /// starts visible, and setting Text through the wrapper hides it.
    /// </summary>
    public static LabeledInput Input(string watermark)
    {
        var box = new TextBox();
        var mark = new TextBlock
        {
            Text = watermark,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Muted,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        box.TextChanged += (_, _) => mark.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        var host = new Grid();
        host.Children.Add(box);
        host.Children.Add(mark);
        return new LabeledInput(host, box, mark);
    }

    /// <summary>
    /// PasswordBox raises PasswordChanged rather than TextChanged, so the watermark is toggled by
    /// the password length instead.
    /// </summary>
    public static LabeledSecret Secret(string watermark)
    {
        var box = new PasswordBox();
        var mark = new TextBlock
        {
            Text = watermark,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Muted,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        box.PasswordChanged += (_, _) => mark.Visibility = box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var host = new Grid();
        host.Children.Add(box);
        host.Children.Add(mark);
        return new LabeledSecret(host, box, mark);
    }

    /// <summary>
    /// Error messages use Warn and everything else uses Muted, so a later non-error call puts the
    /// colour back.
    /// </summary>
    public static void Status(TextBlock block, string message, bool error = false)
    {
        block.Foreground = error ? Warn : Muted;
        block.Text = message;
    }

    /// <summary>
    /// The body has three columns: a 220-pixel list, a 16-pixel gap, and the remaining space. Its
    /// five rows are auto, 8, star, 8, auto. Places spans rows 0–2 of column 0 with its buttons in
    /// row 4, while the path row, file list and footer use rows 0, 2 and 4 of column 2. This call
    /// replaces the window's whole Content, and no click handlers are attached here apart from
    /// IsCancel on Close.
    /// </summary>
    public static BrowserShell Browser(DarkDialogWindow window, string title, string intro)
    {
        Prepare(window, title, 860, 560, true);
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outer.Children.Add(TitleBar(window, title));

        var body = new Grid { Margin = new Thickness(16) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(body, 1);
        outer.Children.Add(body);

        var places = new ListBox();
        Grid.SetRow(places, 0);
        Grid.SetRowSpan(places, 3);
        body.Children.Add(places);

        // The UniformGrid gives one row of three equal cells. The right margins on the first two
        // buttons leave 8-pixel gaps between them.
        var placeActions = new UniformGrid { Rows = 1, Columns = 3 };
        var add = Button(window, "添加", true);
        var edit = Button(window, "修改", false);
        var delete = Button(window, "删除", false);
        add.Margin = new Thickness(0, 0, 8, 0);
        edit.Margin = new Thickness(0, 0, 8, 0);
        delete.Margin = new Thickness(0);
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        edit.HorizontalAlignment = HorizontalAlignment.Stretch;
        delete.HorizontalAlignment = HorizontalAlignment.Stretch;
        placeActions.Children.Add(add);
        placeActions.Children.Add(edit);
        placeActions.Children.Add(delete);
        Grid.SetRow(placeActions, 4);
        body.Children.Add(placeActions);

        var pathRow = new Grid();
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var path = new TextBlock
        {
            Text = "选择左边的站点",
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Up starts disabled, and the caller decides when it becomes usable.
        var up = Button(window, "上一级", false);
        up.MinWidth = 88;
        up.IsEnabled = false;
        pathRow.Children.Add(path);
        Grid.SetColumn(up, 1);
        pathRow.Children.Add(up);
        Grid.SetColumn(pathRow, 2);
        body.Children.Add(pathRow);

        var files = new ListBox();
        Grid.SetColumn(files, 2);
        Grid.SetRow(files, 2);
        body.Children.Add(files);

        var footer = new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var status = new TextBlock
        {
            Text = intro,
            Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0)
        };
        var play = Button(window, "播放", true);
        var close = Button(window, "关闭", false);
        // Play starts disabled until the caller enables it.
        play.IsEnabled = false;
        play.MinWidth = 88;
        close.MinWidth = 88;
        close.Margin = new Thickness(8, 0, 0, 0);
        // With no click handler here, Close relies on IsCancel to respond to Escape and to being
        // clicked.
        close.IsCancel = true;
        footer.Children.Add(status);
        Grid.SetColumn(play, 1);
        footer.Children.Add(play);
        Grid.SetColumn(close, 2);
        footer.Children.Add(close);
        Grid.SetColumn(footer, 2);
        Grid.SetRow(footer, 4);
        body.Children.Add(footer);
        window.Content = outer;
        return new BrowserShell(places, files, path, status, add, edit, delete, up, play, close);
    }

    /// <summary>
    /// The three bytes are the red, green and blue channels, each 0 to 255, at full opacity.
    /// </summary>
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Element is the host Grid that goes into a layout, and Box is the control to read or change.
/// </summary>
internal sealed class LabeledInput
{
    public LabeledInput(UIElement element, TextBox box, TextBlock watermark)
    {
        Element = element;
        Box = box;
        Watermark = watermark;
    }

    public UIElement Element { get; }
    public TextBox Box { get; }
    public TextBlock Watermark { get; }
    /// <summary>
    /// A null value is stored as an empty string, so Text never returns null from this setter's
    /// input.
    /// </summary>
    public string Text { get => Box.Text; set => Box.Text = value ?? ""; }
    public bool IsEnabled { get => Box.IsEnabled; set => Box.IsEnabled = value; }
}

/// <summary>
/// This mirrors LabeledInput for PasswordBox. Clear empties the password, which raises
/// PasswordChanged and shows the watermark again.
/// </summary>
internal sealed class LabeledSecret
{
    public LabeledSecret(UIElement element, PasswordBox box, TextBlock watermark)
    {
        Element = element;
        Box = box;
        Watermark = watermark;
    }

    public UIElement Element { get; }
    public PasswordBox Box { get; }
    public TextBlock Watermark { get; }
    public string Text { get => Box.Password; set => Box.Password = value ?? ""; }
    public bool IsEnabled { get => Box.IsEnabled; set => Box.IsEnabled = value; }
    public void Clear() => Box.Password = "";
}

/// <summary>
/// BrowserShell holds the controls Browser creates, so the caller can fill the lists and attach
/// event handlers to them.
/// </summary>
internal sealed class BrowserShell
{
    public BrowserShell(ListBox places, ListBox files, TextBlock path, TextBlock status,
        Button add, Button edit, Button delete, Button up, Button play, Button close)
    {
        Places = places;
        Files = files;
        Path = path;
        Status = status;
        Add = add;
        Edit = edit;
        Delete = delete;
        Up = up;
        Play = play;
        Close = close;
    }

    public ListBox Places { get; }
    public ListBox Files { get; }
    public TextBlock Path { get; }
    public TextBlock Status { get; }
    public Button Add { get; }
    public Button Edit { get; }
    public Button Delete { get; }
    public Button Up { get; }
    public Button Play { get; }
    public Button Close { get; }
}
