using System.Windows.Threading;
using VelnoZo.Core;

namespace VelnoZo.Views;

// 局域网分享：登录后跟着窗口开起来，在附近设备里报出这台电脑，收到的文件进收件夹。
public partial class PlayerWindow
{
    private LanShareServer? _lan;
    private bool _lanSending;
    private bool _meetPoll;
    private bool _wifiReceiveOn;
    private DispatcherTimer? _presenceTimer;
    private DispatcherTimer? _meetTimer;
    private bool _devicesReady;
    private bool _devicesError;
}
