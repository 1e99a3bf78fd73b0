// Stand-in for the gong-wpf-dragdrop package (not served by any registry here): the attached properties
// wire a ListBox's WPF drag and drop to an IDropTarget handler.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

public static class DragDrop
{
    private const string InternalFormat = "GongSolutions.Wpf.DragDrop.Item";

    public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
        "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
        "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

    /// <summary>
    /// With no DropHandler set, this stub ignores drags over the list, whereas the package falls
    /// back to its default handler, which moves or copies the items itself.
    /// </summary>
    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
        "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

    /// <summary>
    /// This stub registers the property but never reads it, so no drag adorner follows the cursor;
    /// in the package the property shows a copy of the dragged item.
    /// </summary>
    public static readonly DependencyProperty UseDefaultDragAdornerProperty = DependencyProperty.RegisterAttached(
        "UseDefaultDragAdorner", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));

    private static Point _start;
    private static DragInfo? _pending;
    private static InsertionAdorner? _adorner;

    public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
    public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
    public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
    public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
    public static IDropTarget? GetDropHandler(UIElement target) => (IDropTarget?)target.GetValue(DropHandlerProperty);
    public static void SetDropHandler(UIElement target, IDropTarget? value) => target.SetValue(DropHandlerProperty, value);
    public static bool GetUseDefaultDragAdorner(UIElement target) => (bool)target.GetValue(UseDefaultDragAdornerProperty);
    public static void SetUseDefaultDragAdorner(UIElement target, bool value) => target.SetValue(UseDefaultDragAdornerProperty, value);

    private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // This stub wires only ItemsControls, while the package also accepts other UIElements as
        // drag sources and drop targets.
        if (d is not ItemsControl list) return;
        list.PreviewMouseLeftButtonDown -= SourceDown;
        list.PreviewMouseMove -= SourceMove;
        if (!(bool)e.NewValue) return;
        list.PreviewMouseLeftButtonDown += SourceDown;
        list.PreviewMouseMove += SourceMove;
    }

    private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list) return;
        list.DragOver -= TargetDragOver;
        list.DragLeave -= TargetDragLeave;
        list.Drop -= TargetDrop;
        if (!(bool)e.NewValue) return;
        list.AllowDrop = true;
        list.DragOver += TargetDragOver;
        list.DragLeave += TargetDragLeave;
        list.Drop += TargetDrop;
    }

    private static void SourceDown(object sender, MouseButtonEventArgs e)
    {
        var list = (ItemsControl)sender;
        var container = ContainerAt(list, e.OriginalSource as DependencyObject);
        // This stub drags only the single row under the cursor, whereas the package carries every
        // selected item of a multi-select list.
        _pending = container is null ? null
            : new DragInfo(list.ItemContainerGenerator.IndexFromContainer(container), list.ItemContainerGenerator.ItemFromContainer(container));
        _start = e.GetPosition(list);
    }

    private static void SourceMove(object sender, MouseEventArgs e)
    {
        if (_pending is null || e.LeftButton != MouseButtonState.Pressed) return;
        var list = (ItemsControl)sender;
        var moved = e.GetPosition(list) - _start;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var drag = _pending;
        _pending = null;
        var data = new DataObject(InternalFormat, drag);
        System.Windows.DragDrop.DoDragDrop(list, data, DragDropEffects.Move | DragDropEffects.Copy);
        RemoveAdorner();
    }

    private static void TargetDragOver(object sender, DragEventArgs e)
    {
        var list = (ItemsControl)sender;
        var info = Describe(list, e);
        var handler = GetDropHandler(list);
        if (info is null || handler is null) return;
        handler.DragOver(info);
        e.Effects = info.Effects;
        e.Handled = true;
        if (info.DropTargetAdorner == DropTargetAdorners.Insert && info.Effects != DragDropEffects.None)
            ShowInsertLine(list, info.InsertIndex);
        else
            RemoveAdorner();
    }

    private static void TargetDragLeave(object sender, DragEventArgs e) => RemoveAdorner();

    private static void TargetDrop(object sender, DragEventArgs e)
    {
        RemoveAdorner();
        var list = (ItemsControl)sender;
        var info = Describe(list, e);
        var handler = GetDropHandler(list);
        if (info is null || handler is null) return;
        handler.DragOver(info);
        if (info.Effects == DragDropEffects.None) return;
        handler.Drop(info);
        e.Effects = info.Effects;
        e.Handled = true;
    }

    private static DropInfo? Describe(ItemsControl list, DragEventArgs e)
    {
        var insert = InsertIndex(list, e);
        if (e.Data.GetDataPresent(InternalFormat) && e.Data.GetData(InternalFormat) is DragInfo drag)
            return new DropInfo(drag.SourceItem, insert, list.Items, drag);
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            return new DropInfo(paths, insert, list.Items, null);
        // In this stub, outside data other than file paths yields no DropInfo, so the handler is
        // never asked; the package passes such data to the handler.
        return null;
    }

    private static int InsertIndex(ItemsControl list, DragEventArgs e)
    {
        var container = ContainerAt(list, e.OriginalSource as DependencyObject);
        if (container is null) return list.Items.Count;
        var index = list.ItemContainerGenerator.IndexFromContainer(container);
        return e.GetPosition(container).Y > container.RenderSize.Height / 2 ? index + 1 : index;
    }

    private static FrameworkElement? ContainerAt(ItemsControl list, DependencyObject? from)
    {
        while (from is not null && from != list)
        {
            if (from is FrameworkElement element && list.ItemContainerGenerator.IndexFromContainer(element) >= 0)
                return element;
            from = from is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from);
        }
        return null;
    }

    private static void ShowInsertLine(ItemsControl list, int index)
    {
        var layer = AdornerLayer.GetAdornerLayer(list);
        if (layer is null) return;
        double y;
        if (list.Items.Count == 0) y = 0;
        else if (index < list.Items.Count && list.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement row)
            y = row.TranslatePoint(new Point(0, 0), list).Y;
        else if (list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count - 1) is FrameworkElement last)
            y = last.TranslatePoint(new Point(0, last.RenderSize.Height), list).Y;
        else y = 0;
        if (_adorner is null || _adorner.AdornedElement != list)
        {
            RemoveAdorner();
            _adorner = new InsertionAdorner(list);
            layer.Add(_adorner);
        }
        _adorner.LineY = y;
    }

    private static void RemoveAdorner()
    {
        if (_adorner is null) return;
        AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
        _adorner = null;
    }
}

/// <summary>A line across the list where the dragged row would land.</summary>
internal sealed class InsertionAdorner : Adorner
{
    private static readonly Pen LinePen = CreatePen();
    private double _lineY;

    public InsertionAdorner(UIElement adorned) : base(adorned) => IsHitTestVisible = false;

    public double LineY
    {
        get => _lineY;
        set { _lineY = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext context)
        => context.DrawLine(LinePen, new Point(0, _lineY), new Point(AdornedElement.RenderSize.Width, _lineY));

    private static Pen CreatePen()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x4A, 0x9E, 0xFF)), 2);
        pen.Freeze();
        return pen;
    }
}
