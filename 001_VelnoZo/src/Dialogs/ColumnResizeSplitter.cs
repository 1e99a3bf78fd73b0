/*
 * A grid splitter that resizes only its own column and the next one, following the drag live with
 * no preview.
 */
using System.Windows.Controls;

namespace VelnoZo.Dialogs;

// 视频和播放列表之间的竖向分隔条：只拖列宽，拖动时直接跟手。
public sealed class ColumnResizeSplitter : GridSplitter
{
    public ColumnResizeSplitter()
    {
        ResizeDirection = GridResizeDirection.Columns;
        ResizeBehavior = GridResizeBehavior.CurrentAndNext;
        ShowsPreview = false;
    }
}
