using System.Windows.Forms.Integration;

namespace VelnoZo.Views;

// libmpv 画进一个 WinForms 窗口句柄：这里托着那块 VideoPanel。
public sealed class VideoSurfaceHost : WindowsFormsHost
{
    public VideoSurfaceHost()
    {
        // 键盘留给播放窗口自己处理，空格、方向键不被视频面板吞掉。
        Focusable = false;
    }
}
