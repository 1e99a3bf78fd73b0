/*
 * Gives dialogs a borderless frame: a WindowChrome with a 32 px caption and no glass, a Win32
 * message hook that takes over client sizing, background erase and non-client painting, and
 * ApplyFrame, which reapplies the DarkWindowFrame styling when the source is created, the content
 * first renders, the state or DPI changes, or activation and composition messages arrive. When the
 * direct owner is topmost, the dialog finds the PlayerWindow up the owner chain, asks it to hold
 * its fullscreen z-order, makes itself topmost, and releases the hold on close.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

// 播放器弹窗的统一底座：外框、贴边、顶缝保留黑色，1px 横线从左画到右；
// 不让 Windows 画发光阴影或最大化/最小化按钮。
public class DarkDialogWindow : Window
{
    /// <summary>
    /// Merges repeated frame requests from the message hook into one dispatcher callback.
    /// </summary>
    bool _frameQueued;
    /// <summary>
    /// Non-null only while this dialog holds the player's fullscreen z-order; OnClosed releases it
    /// once and clears it.
    /// </summary>
    PlayerWindow? _zOrderOwner;

    protected override void OnSourceInitialized(EventArgs e)
    {
        if (Owner is not null && Owner.Topmost)
        {
            // 全屏时主窗口已经独占顶层。原生管理弹窗不能再借主窗口的 Topmost；先把主窗口铺在下面，
            // 并在弹窗关闭前冻结它的对调，再进入自己的顶层。
            var player = FindPlayer(Owner);
            if (player is not null)
            {
                _zOrderOwner = player;
                player.HoldFullscreenZOrder();
            }
            // Set even when no PlayerWindow is found, so the dialog still stays above a topmost
            // owner.
            Topmost = true;
        }
        base.OnSourceInitialized(e);
        // The hook is added after base so the HwndSource exists, and EnsureChrome runs before
        // ApplyFrame so the chrome is in place.
        if (PresentationSource.FromVisual(this) is HwndSource source) source.AddHook(WindowProc);
        EnsureChrome();
        ApplyFrame();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        ApplyFrame();
        // Raised again after the first render, only when a player hold was taken.
        if (_zOrderOwner is not null) DarkWindowFrame.RaiseTopmost(new WindowInteropHelper(this).Handle);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_zOrderOwner is not null)
        {
            _zOrderOwner.ReleaseFullscreenZOrder();
            _zOrderOwner = null;
        }
        base.OnClosed(e);
    }

    static PlayerWindow? FindPlayer(Window owner)
    {
        // Walks the owner chain upward, so a dialog opened from another dialog still finds the
        // player.
        for (Window? w = owner; w is not null; w = w.Owner)
        {
            if (w is PlayerWindow player) return player;
        }
        return null;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        ApplyFrame();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ApplyFrame();
    }

    // 无边框弹窗没有系统标题栏：由子类在标题栏声明此回调
    // （根 Border 的 MouseLeftButtonDown += TitleBar_MouseLeftButtonDown）。
    internal void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With chrome installed, the 32 px caption area already drags the window, so DragMove runs
        // only without chrome.
        if (WindowChrome.GetWindowChrome(this) is not null) return;
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void EnsureChrome()
    {
        if (WindowChrome.GetWindowChrome(this) is not null) return;
        // GlassFrameThickness 0：不用“玻璃”区域，避免 WPF 在窗口底边额外补一条亮边。
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 32,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(ResizeMode == ResizeMode.NoResize ? 0 : 6),
            CornerRadius = new CornerRadius(0),                 // 方直边
            UseAeroCaptionButtons = false,
        });
    }

    void ApplyFrame()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the handle exists there is nothing to style; OnSourceInitialized calls this again
        // once it does.
        if (handle == IntPtr.Zero) return;
        EnsureChrome();
        // Minimized windows are styled as inactive.
        var active = WindowState != WindowState.Minimized;
        DarkWindowFrame.ApplyPlayer(handle, active);
        if (PresentationSource.FromVisual(this) is HwndSource { IsDisposed: false, CompositionTarget: { } target })
            target.BackgroundColor = System.Windows.Media.Color.FromRgb(14, 16, 20); // WindowBg
        DarkWindowFrame.PaintTopEdge(handle, active);
    }

    void QueueFrame()
    {
        // Any number of requests before the Render-priority callback runs produce one ApplyFrame;
        // the IsLoaded check skips it once the window is no longer loaded.
        if (_frameQueued) return;
        _frameQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _frameQueued = false;
            if (IsLoaded) ApplyFrame();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // With wParam nonzero the window may set its own client rectangle; handling it here takes
        // the bounds from DarkWindowFrame instead of the default calculation.
        if (msg == DarkWindowFrame.WM_NCCALCSIZE && wParam != IntPtr.Zero)
        {
            DarkWindowFrame.ApplyClientBounds(hwnd, lParam, false);
            handled = true;
            return new IntPtr(DarkWindowFrame.WVR_REDRAW);
        }
        // Returning nonzero reports the background as erased, so Windows does not paint it.
        if (msg == DarkWindowFrame.WM_ERASEBKGND)
        {
            handled = true;
            return new IntPtr(1);
        }
        if (msg is DarkWindowFrame.WM_NCPAINT or DarkWindowFrame.WM_NCUAHDRAWCAPTION or DarkWindowFrame.WM_NCUAHDRAWFRAME)
        {
            // While not minimized, these non-client paint messages are consumed after painting
            // only the top edge; minimized windows fall through to default handling.
            if (WindowState != WindowState.Minimized)
            {
                DarkWindowFrame.PaintTopEdge(hwnd, active: true);
                handled = true;
                return IntPtr.Zero;
            }
        }
        if (msg is DarkWindowFrame.WM_NCACTIVATE or DarkWindowFrame.WM_DWMCOMPOSITIONCHANGED)
            QueueFrame();
        return IntPtr.Zero;
    }
}
