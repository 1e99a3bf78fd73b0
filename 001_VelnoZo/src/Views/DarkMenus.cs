using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VelnoZo.Views;

// 播放器所有右键菜单的深色外观。
public static class DarkMenus
{
    private static readonly SolidColorBrush Back = Freeze(0x1C, 0x1F, 0x25);
    private static readonly SolidColorBrush Edge = Freeze(0x2A, 0x2D, 0x33);
    private static readonly SolidColorBrush Ink = Freeze(0xE8, 0xE8, 0xE8);

    public static ContextMenu Menu()
    {
        var menu = new ContextMenu();
        Apply(menu);
        return menu;
    }

    public static void Apply(ContextMenu menu)
    {
        menu.Background = Back;
        menu.Foreground = Ink;
        menu.BorderBrush = Edge;
        menu.BorderThickness = new Thickness(1);
        menu.Padding = new Thickness(0, 4, 0, 4);
        menu.HasDropShadow = true;
        foreach (var item in menu.Items.OfType<MenuItem>())
            Paint(item);
    }

    public static MenuItem Item(string header, RoutedEventHandler? click = null)
    {
        var item = new MenuItem { Header = header };
        Paint(item);
        if (click is not null) item.Click += click;
        return item;
    }

    public static Separator Line() => new() { Background = Edge, Margin = new Thickness(8, 4, 8, 4) };

    // 全屏的播放器是顶层窗口：菜单打开时也要压在它上面。
    public static void KeepAbove(ContextMenu? menu)
    {
        if (menu is null) return;
        Apply(menu);
        menu.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(menu) is System.Windows.Interop.HwndSource source)
                DarkWindowFrame.SetTopmost(source.Handle, true);
        };
    }

    private static void Paint(MenuItem item)
    {
        item.Foreground = Ink;
        item.Background = Back;
        item.BorderBrush = Edge;
        item.SubmenuOpened -= Submenu;
        item.SubmenuOpened += Submenu;
    }

    // 子菜单在打开时才有条目，逐层补上颜色。
    private static void Submenu(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem parent) return;
        foreach (var child in parent.Items.OfType<MenuItem>())
            Paint(child);
        if (parent.Template?.FindName("PART_Popup", parent) is Popup { Child: Border border })
            border.Background = Back;
    }

    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
