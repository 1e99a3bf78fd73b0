using System.Windows.Threading;

namespace VelnoZo.Views;

// 铃铛和好友传文件共用的状态。
public partial class PlayerWindow
{
    private DispatcherTimer? _notifyTimer;
    private int _notifyGeneration;
    private int _feedEpoch;
    private bool _notifyBusy;
    private bool _notifyOpen;
    private bool _notifyClickEcho;
    private bool _feedReady;
    private bool _feedFailed;
    private bool _seenLoaded;

    // 发给好友的进度：百分比，-1 表示没在发。
    private void NoteSendProgress(long sent, long total)
        => _sendPercent = total > 0 ? (int)Math.Clamp(sent * 100 / total, 0, 100) : -1;
}
