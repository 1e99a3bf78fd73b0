// Stand-in for the gong-wpf-dragdrop package (not served by any registry here): what a drop handler is told.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDropTarget
{
    void DragOver(IDropInfo dropInfo);

    void Drop(IDropInfo dropInfo);
}

public interface IDragInfo
{
    int SourceIndex { get; }

    object? SourceItem { get; }
}

public interface IDropInfo
{
    /// <summary>The dragged list item, or the file paths (string[]) dropped from outside.</summary>
    object? Data { get; }

    /// <summary>Where the item would go: the index of the row under the pointer, plus one below its middle.</summary>
    int InsertIndex { get; }

    DragDropEffects Effects { get; set; }

    /// <summary>The adorner to show; <see cref="DropTargetAdorners.Insert"/> draws an insertion line.</summary>
    Type? DropTargetAdorner { get; set; }

    IEnumerable? TargetCollection { get; }

    /// <summary>Set when the drag started in a list that is a drag source.</summary>
    IDragInfo? DragInfo { get; }
}

public static class DropTargetAdorners
{
    public static Type Insert { get; } = typeof(InsertionAdorner);
}

internal sealed class DragInfo : IDragInfo
{
    public DragInfo(int sourceIndex, object? sourceItem)
    {
        SourceIndex = sourceIndex;
        SourceItem = sourceItem;
    }

    public int SourceIndex { get; }

    public object? SourceItem { get; }
}

internal sealed class DropInfo : IDropInfo
{
    public DropInfo(object? data, int insertIndex, IEnumerable? targetCollection, IDragInfo? dragInfo)
    {
        Data = data;
        InsertIndex = insertIndex;
        TargetCollection = targetCollection;
        DragInfo = dragInfo;
    }

    public object? Data { get; }

    public int InsertIndex { get; }

    public DragDropEffects Effects { get; set; } = DragDropEffects.None;

    public Type? DropTargetAdorner { get; set; }

    public IEnumerable? TargetCollection { get; }

    public IDragInfo? DragInfo { get; }
}
