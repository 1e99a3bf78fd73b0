/*
 * Handles the player window's interactive side: the caption buttons, the playlist column,
 * drag-and-drop onto both the WPF window and the hosted WinForms video panel, full screen,
 * keyboard shortcuts, the progress slider, the periodic progress timer, the buffer bar,
 * play/pause, volume and playlist selection. Most handlers branch on `_youTubeActive`: when it is
 * set, the web player path is used, and otherwise the `_playerService` path is used. Progress is
 * driven by `ProgressTimer_Tick`, which also counts down the short-lived counters
 * `_sliderHoldTicks` and `_pauseReassertTicks`. Those counters are armed by `SeekFromSlider`, and
 * `SeekFromSlider` relies on `BeginProgressGesture` having recorded the paused state when the drag
 * began. Several steps read window geometry fields, and full-screen entry and exit save and
 * restore those fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views
{
    public partial class PlayerWindow
    {
        /// <summary>
        /// Full screen does not count as maximized, so the maximize glyph shows in full screen.
        /// Each named element is null-checked and skipped if absent. The tooltips read "restore" or
        /// "maximize" to match the glyph being shown.
        /// </summary>
        private void RefreshCaptionGlyphs()
        {
            bool maximized = WindowState == WindowState.Maximized && !_isFullScreen;
            if (MaxGlyph != null)
            {
                MaxGlyph.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
            }
            if (RestoreGlyph != null)
            {
                RestoreGlyph.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
            }
            if (BtnMaximize != null)
            {
                BtnMaximize.ToolTip = maximized ? "还原" : "最大化";
            }
        }

        /// <summary>
        /// Opening the playlist sizes the column with `PlaylistOpenWidth()` and shows the splitter.
        /// Closing the playlist collapses the column to zero and hides the splitter.
        /// </summary>
        private void BtnTogglePlaylist_Click(object sender, RoutedEventArgs e)
        {
            _isPlaylistVisible = !_isPlaylistVisible;

            if (_isPlaylistVisible)
            {
                PlaylistColumn.Width = new GridLength(PlaylistOpenWidth());
                PlaylistSplitter.Visibility = Visibility.Visible;
            }
            else
            {
                // 折叠时记住用户拖出来的宽度，面板列自身塌为 0 放行视频
                if (PlaylistColumn.Width.Value >= PlaylistMinWidth)
                {
                    // The width is stored only when it is at least `PlaylistMinWidth`, so an
                    // already collapsed column of width 0 never overwrites the remembered width.
                    _lastPlaylistWidth = PlaylistColumn.Width.Value;
                }
                PlaylistColumn.Width = new GridLength(0);
                PlaylistSplitter.Visibility = Visibility.Collapsed;
                // Forces an immediate layout pass so the freed width goes to the video area now
                // rather than on the next pass.
                UpdateLayout();
            }
        }

        private void SavePositionTimer_Tick(object sender, EventArgs e)
        {
            // Each tick persists the playback position through the guarded save below.
            SaveCurrentPosition();
        }

        /// <summary>
        /// Writes the current item's position into the item and into the settings, then saves. It
        /// returns early when there is no valid current index, when no playback source exists, or
        /// while a startup resume is still in progress.
        /// </summary>
        private void SaveCurrentPosition()
        {
            if (_currentIndex < 0 || _currentIndex >= _playlist.Count) return;
            if (!_youTubeActive && _playerService == null) return;
            // 续播 seek 还没落地（读盘位置还没解码出来）前别拿 0 定位覆盖记录
            if (_startupResumeActive)
            {
                return;
            }

            // 网页源进度只在 IFrame 上报循环里更新，mpv 时间源此刻停在旧文件
            bool youTube = _youTubeActive || YouTubeVideo.IsPage(_playlist[_currentIndex].Source);
            if (!youTube && _playerService == null) return;

            // Web sources take `_youTubePosition` even when the web player is not active, because
            // the current item is a page; any other source asks the player service.
            double position = youTube ? _youTubePosition : _playerService.GetPosition();
            // Positions of 0.5 s or less are never saved, so a fresh load at the start does not
            // wipe a stored resume point.
            if (position > 0.5)
            {
                MediaItem item = _playlist[_currentIndex];
                double saved = item.PositionSeconds;
                item.PositionSeconds = position;
                _settings.LastPlayedFilePath = item.Source;
                _settings.LastPlayedPosition = position;
                _settings.LastPlayedIndex = _currentIndex;
                // The settings are written on every call, but the item is only time-stamped and
                // marked for sync when it moved at least a second. For example, if 100.2 was saved
                // and the position is now 100.9, the item is not marked; a position of 101.3 would
                // mark it.
                if (Math.Abs(position - saved) >= 1.0)
                {
                    item.UpdatedUtc = DateTimeOffset.UtcNow;
                    NoteSyncDirty();
                }
                SaveSettings();
            }
        }

        private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Drops are accepted as a copy when they carry either a file list or non-empty text,
            // which can be an address. Anything else shows the no-drop cursor.
            bool files = e.Data.GetDataPresent(DataFormats.FileDrop);
            bool text = WpfDragText(e.Data).Length > 0;
            e.Effects = files || text ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            bool hasFiles = e.Data.GetDataPresent(DataFormats.FileDrop);
            // Dropped text is tried first as a playable address, and whether files are also
            // present is passed along. Files are only collected when the address attempt does not
            // take the drop.
            if (TryPlayDroppedAddress(WpfDragText(e.Data), hasFiles))
            {
                e.Handled = true;
                return;
            }

            if (!hasFiles)
                return;

            // Cast to a nullable array; a null list is handled by `CollectDroppedVideos`, which
            // returns an empty list.
            string[]? paths = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            DropVideos(paths);
            e.Handled = true;
        }

        /// <summary>
        /// The hosted WinForms video panel raises its own drag events, so the same acceptance rule
        /// is repeated here with the Forms types.
        /// </summary>
        private void VideoPanel_DragEnter(object? sender, Forms.DragEventArgs e)
        {
            bool files = e.Data!.GetDataPresent(Forms.DataFormats.FileDrop);
            bool text = FormsDragText(e.Data).Length > 0;
            e.Effect = files || text ? Forms.DragDropEffects.Copy : Forms.DragDropEffects.None;
        }

        private void VideoPanel_DragDrop(object? sender, Forms.DragEventArgs e)
        {
            // Mirrors `Window_Drop`: the address is tried first, then files. There is no `Handled`
            // flag on the Forms event.
            bool hasFiles = e.Data!.GetDataPresent(Forms.DataFormats.FileDrop);
            if (TryPlayDroppedAddress(FormsDragText(e.Data), hasFiles))
                return;

            if (!hasFiles)
                return;

            string[]? paths = (string[]?)e.Data!.GetData(Forms.DataFormats.FileDrop);
            DropVideos(paths);
        }

        private void DropVideos(string[]? paths)
        {
            List<string> videos = CollectDroppedVideos(paths);
            // When nothing playable was found, a notice dialog is shown and the current queue is
            // left untouched.
            if (videos.Count == 0)
            {
                DarkNoticeWindow.Show(this, "看看播放器", "没有找到可以播放的文件。", "知道了");
                return;
            }

            // 拖进来的播放队列；视听历史只记用户从打开入口挑的片子，
            // 避免拽一堆素材整个刷掉历史
            PlayLocalFiles(videos, false);
        }

        /// <summary>
        /// 拖放收纳：文件夹按片单展开（只取顶层、按名正序），
        /// 媒体文件直接收入。
        /// </summary>
        private static List<string> CollectDroppedVideos(string[]? paths)
        {
            List<string> videos = new List<string>();
            // A null drop list yields an empty list, and the caller turns that into the "nothing
            // playable" notice.
            if (paths == null)
            {
                return videos;
            }

            foreach (string path in paths)
            {
                // Blank entries are skipped.
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (Directory.Exists(path))
                {
                    string[] files;
                    // A folder that cannot be listed because of an IO or permission error is
                    // skipped silently, and the rest of the drop is still collected.
                    try
                    {
                        files = Directory.GetFiles(path);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        continue;
                    }

                    // Sorting is ordinal and ignores case. So "b.mp4" comes before "C.mp4", but
                    // "10.mp4" comes before "2.mp4" because digits compare character by character.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string file in files)
                    {
                        if (IsDroppedVideo(file))
                        {
                            videos.Add(file);
                        }
                    }
                }
                else if (IsDroppedVideo(path))
                {
                    videos.Add(path);
                }
            }

            return videos;
        }

        /// <summary>
        /// Builds the open-dialog filter in the "label|patterns|label|patterns" form. Each
        /// extension entry becomes a glob, so an entry like ".mp4" becomes "*.mp4", and the globs
        /// are joined with semicolons. A catch-all "*.*" pair follows the media entry.
        /// </summary>
        private static string MediaDialogFilter()
        {
            string[] globs = new string[DropMediaExtensions.Count];
            int n = 0;
            foreach (string extension in DropMediaExtensions)
            {
                // This assumes each entry already carries its leading dot, because
                // `IsDroppedVideo` matches it against `Path.GetExtension`, which returns the
                // extension including the dot.
                globs[n++] = "*" + extension;
            }

            return "媒体文件|" + string.Join(";", globs) + "|所有文件|*.*";
        }

        private static bool IsDroppedVideo(string path)
        {
            // `Path.GetExtension` returns an empty string for names without an extension. Whether
            // case matters depends on the comparer of `DropMediaExtensions`.
            return DropMediaExtensions.Contains(Path.GetExtension(path));
        }

        private void VideoPanel_MouseDoubleClick(object? sender, Forms.MouseEventArgs e)
        {
            // Only a left double-click toggles full screen.
            if (e.Button == Forms.MouseButtons.Left)
            {
                ToggleFullScreen();
            }
        }

        private void VideoPanel_MouseClick(object? sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Right)
            {
                // The context menu is queued at Input priority, so it opens after the current
                // WinForms mouse event has finished.
                _ = Dispatcher.BeginInvoke(ShowVideoMenu, DispatcherPriority.Input);
            }
            else if (e.Button == Forms.MouseButtons.Left && e.Clicks == 1)
            {
                // 左键单击用于暂停/继续。
                TogglePlayPause();
            }
        }

        private void ToggleFullScreen()
        {
            // Entry saves the window state, bounds and resize mode, hides the chrome, stretches
            // the window over the monitor and sets it topmost. Exit restores those values in
            // reverse.
            if (!_isFullScreen)
            {
                // 记住全屏前是否最大化与窗口几何
                _wasMaximizedBeforeFullscreen = WindowState == WindowState.Maximized;
                // While maximized, this returns the bounds stored before maximizing, so exit can
                // restore a normal-sized window underneath the maximized state.
                _normalBounds = CaptureRestoreBounds();
                // 记住当前缩放模式
                _resizeModeBeforeFullscreen = ResizeMode;
                _isFullScreen = true;
                if (TitleBar != null) TitleBar.Visibility = Visibility.Collapsed;
                // The bottom bar is left hidden, fully transparent and shifted 40 units down. Exit
                // puts it back to visible, opaque and offset 0.
                if (BottomControlBorder != null)
                {
                    BottomControlBorder.Visibility = Visibility.Collapsed;
                    BottomControlBorder.Opacity = 0;
                    if (BottomBarTranslate != null)
                    {
                        BottomBarTranslate.Y = 40;
                    }
                }
                if (PlaylistSplitter != null) PlaylistSplitter.Visibility = Visibility.Collapsed;
                if (PlaylistColumn != null)
                {
                    // Same rule as in `BtnTogglePlaylist_Click`: only a usable width is remembered
                    // before the column collapses.
                    if (PlaylistColumn.Width.Value >= PlaylistMinWidth)
                    {
                        _lastPlaylistWidth = PlaylistColumn.Width.Value;
                    }
                    PlaylistColumn.Width = new GridLength(0);
                }

                // 压住 Resized 钩子里的记几何：全屏不属于正常记录
                _applyingFullscreen = true;
                try
                {
                    // 必须离开最大化态（WPF 记过的老套子会自己把全屏顶回去）；
                    // 无边框窗要真正铺满显示器，得脱掉 Caption/Thick 边框样式
                    if (WindowState != WindowState.Normal)
                    {
                        WindowState = WindowState.Normal;
                    }
                    // `NoResize` keeps the full-screen window from showing resize borders. The
                    // previous resize mode was saved above so that exit can restore it.
                    ResizeMode = ResizeMode.NoResize;
                    Topmost = true;
                    ApplyFullscreenFrame();
                }
                finally
                {
                    _applyingFullscreen = false;
                }
            }
            else
            {
                // 退全屏期间别让 Resized 钩子拿窗口此刻的半还原大小定主题/记几何
                _applyingFullscreen = true;
                try
                {
                    // An open video menu would otherwise outlive the full-screen layout it was
                    // opened from.
                    if (_videoMenu != null)
                    {
                        _videoMenu.IsOpen = false;
                    }
                    _isFullScreen = false;

                    if (TitleBar != null) TitleBar.Visibility = Visibility.Visible;
                    if (BottomControlBorder != null)
                    {
                        BottomControlBorder.Visibility = Visibility.Visible;
                        BottomControlBorder.Opacity = 1;
                        if (BottomBarTranslate != null)
                        {
                            BottomBarTranslate.Y = 0;
                        }
                    }
                    if (PlaylistSplitter != null) PlaylistSplitter.Visibility = Visibility.Visible;
                    if (PlaylistColumn != null)
                    {
                        // On exit the playlist always reopens at its remembered width, and the
                        // visibility flag is set to match, whatever its state was before full
                        // screen.
                        PlaylistColumn.Width = new GridLength(PlaylistOpenWidth());
                        _isPlaylistVisible = true;
                    }

                    // 还原全屏前的缩放模式
                    ResizeMode = _resizeModeBeforeFullscreen;
                    // The window is brought to Normal before the saved bounds are applied, and
                    // re-maximized afterward if needed. This order makes the saved bounds become
                    // the restore size of a maximized window.
                    if (WindowState != WindowState.Normal)
                    {
                        WindowState = WindowState.Normal;
                    }

                    // Saved bounds of 1 unit or less count as never captured and are not applied.
                    if (_normalBounds.Width > 1 && _normalBounds.Height > 1)
                    {
                        Left = _normalBounds.Left;
                        Top = _normalBounds.Top;
                        Width = _normalBounds.Width;
                        Height = _normalBounds.Height;
                    }

                    IntPtr hWnd = new WindowInteropHelper(this).Handle;
                    // Topmost is cleared on both the WPF side and the native window before any
                    // re-maximize, and is set again from `_alwaysOnTop` afterward.
                    Topmost = false;
                    DarkWindowFrame.SetTopmost(hWnd, false);

                    if (_wasMaximizedBeforeFullscreen)
                    {
                        WindowState = WindowState.Maximized;
                    }

                    // 退全屏后依钉顶开关恢复
                    Topmost = _alwaysOnTop;
                }
                finally
                {
                    _applyingFullscreen = false;
                }
            }

            // Both branches finish by re-syncing the window chrome and the dark frame for the new
            // mode.
            SyncWindowChrome();
            ApplyPlayerDarkFrame();

            if (!_isFullScreen)
            {
                // After leaving full screen, the native topmost flag is applied again from
                // `_alwaysOnTop`, and any visible owned dialogs are lifted with it.
                DarkWindowFrame.SetTopmost(new WindowInteropHelper(this).Handle, _alwaysOnTop);
                // 有自有对话框时把可见的一并钉到最前
                if (_ownedDialogs > 0)
                {
                    RaiseOwnedDialogs();
                }
            }
        }

        private void RememberNormalBounds()
        {
            // Only non-maximized geometry is recorded, so `_boundsBeforeMaximize` always describes
            // a normal window.
            if (WindowState == WindowState.Maximized)
            {
                return;
            }

            Rect bounds = CaptureRestoreBounds();
            // Degenerate sizes are rejected, so a previously stored good value is kept.
            if (bounds.Width <= 1 || bounds.Height <= 1)
            {
                return;
            }

            _boundsBeforeMaximize = bounds;
            _hasBoundsBeforeMaximize = true;
        }

        private void ApplyRememberedBounds()
        {
            Rect bounds = _boundsBeforeMaximize;
            // Nothing happens until `RememberNormalBounds` has stored a value at least once.
            if (!_hasBoundsBeforeMaximize)
            {
                return;
            }

            ApplyRestoreBounds(bounds);

            // HWND 最大化还原时最后会有一次系统定尺寸；再同步一次，避免几何偶发保留最大化尺寸
            _ = Dispatcher.BeginInvoke((Action)(() => ApplyRestoreBounds(bounds)), DispatcherPriority.ApplicationIdle);
        }

        private Rect CaptureRestoreBounds()
        {
            // Fallback order: first the stored pre-maximize rectangle when maximized; then the
            // live size in the Normal state; then WPF's `RestoreBounds`; and finally a fixed
            // 1100×620 window at (80, 80). A minimized window goes straight to the `RestoreBounds`
            // step.
            if (WindowState == WindowState.Maximized && _hasBoundsBeforeMaximize)
            {
                return _boundsBeforeMaximize;
            }

            if (WindowState == WindowState.Normal)
            {
                double width = Width;
                double height = Height;
                // A Width that is NaN or below 1 falls back to the rendered size. For example, a
                // NaN Width with an `ActualWidth` of 960 and a Height of 540 gives Rect(Left, Top,
                // 960, 540).
                if (double.IsNaN(width) || width < 1)
                {
                    width = ActualWidth;
                }

                if (double.IsNaN(height) || height < 1)
                {
                    height = ActualHeight;
                }

                if (width > 1 && height > 1)
                {
                    return new Rect(Left, Top, width, height);
                }
            }

            Rect restore = RestoreBounds;
            // `RestoreBounds` can be empty or NaN before the window has been shown. Such values,
            // and sizes of 1 or less, fall through to the fixed default.
            if (!double.IsNaN(restore.Width) && restore.Width > 1 && restore.Height > 1)
            {
                return restore;
            }

            return new Rect(80, 80, 1100, 620);
        }

        private void ApplyFullscreenFrame()
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            DarkWindowFrame.MonitorPixels monitor;
            // Without a native handle or monitor information the window is left as it is.
            if (hWnd == IntPtr.Zero || !DarkWindowFrame.TryGetMonitorPixels(hWnd, out monitor))
            {
                return;
            }

            if (PresentationSource.FromVisual(this) is HwndSource source && source.CompositionTarget != null)
            {
                // Monitor coordinates are device pixels, and WPF positions use device-independent
                // units. At 150% scaling, a 1920×1080 monitor at (0, 0) maps to Left 0, Top 0,
                // Width 1280 and Height 720.
                Matrix transform = source.CompositionTarget.TransformFromDevice;
                Point topLeft = transform.Transform(new Point(monitor.Left, monitor.Top));
                Point bottomRight = transform.Transform(new Point(monitor.Left + monitor.Width, monitor.Top + monitor.Height));
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = Math.Max(1, bottomRight.X - topLeft.X);
                Height = Math.Max(1, bottomRight.Y - topLeft.Y);
            }

            // The native cover call runs even when no composition target was available for the
            // conversion.
            DarkWindowFrame.CoverMonitor(hWnd);
        }

        private void RaiseOwnedDialogs()
        {
            foreach (Window owned in OwnedWindows)
            {
                // Hidden owned windows are skipped; only visible ones are made natively topmost.
                if (!owned.IsVisible)
                {
                    continue;
                }

                DarkWindowFrame.SetTopmost(new WindowInteropHelper(owned).Handle, true);
            }
        }

        private void PlayerWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Alt combinations arrive as `Key.System` with the real key in `SystemKey`. Only the
            // Alt+F12 check uses the resolved key; the later checks compare `e.Key` directly.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            ModifierKeys modifiers = Keyboard.Modifiers;

            if (key == Key.F12 && (modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                OpenHomeShareAndPlay();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.O && (modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The open handler does not read its arguments, so null placeholders are passed.
                BtnOpen_Click(null!, null!);
                e.Handled = true;
                return;
            }

            // Paste requires exactly Ctrl, so Ctrl+Shift+V does not paste. It is also skipped when
            // a text box has focus, so text boxes keep their own paste.
            if (e.Key == Key.V
                && modifiers == ModifierKeys.Control
                && !(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase))
            {
                PasteFromClipboard();
                e.Handled = true;
                return;
            }

            // Delete removes playlist entries only while keyboard focus is inside the playlist, so
            // the key does nothing elsewhere.
            if (e.Key == Key.Delete
                && PlaylistListBox != null
                && PlaylistListBox.IsKeyboardFocusWithin)
            {
                MenuItem_Delete_Click(null, null);
                e.Handled = true;
                return;
            }

            // Keys claimed by `PictureKey` never reach the generic switch below.
            if (PictureKey(e))
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Space:
                    TogglePlayPause();
                    e.Handled = true;
                    return;

                case Key.A:
                    SetABLoopPoint(true);
                    e.Handled = true;
                    return;

                case Key.B:
                    SetABLoopPoint(false);
                    e.Handled = true;
                    return;

                case Key.Left:
                case Key.Right:
                    // Arrow keys seek 5 seconds, or 30 with Ctrl held. So Ctrl+Left seeks −30.
                    int sign = e.Key == Key.Left ? -1 : 1;
                    bool fast = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    NudgePlayback(sign * (fast ? 30 : 5));
                    e.Handled = true;
                    return;

                case Key.Up:
                    // Changing the slider raises `VolumeSlider_ValueChanged`, which applies the
                    // volume and persists it. The ±10 steps are clamped to the 0–100 range here
                    // first.
                    VolumeSlider.Value = Math.Min(100, VolumeSlider.Value + 10);
                    e.Handled = true;
                    return;

                case Key.Down:
                    VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 10);
                    e.Handled = true;
                    return;

                case Key.S:
                    TakeScreenshot();
                    e.Handled = true;
                    return;

                case Key.Escape:
                    // Escape leaves full screen first. Only outside full screen does it
                    // un-maximize a maximized window.
                    if (_isFullScreen)
                    {
                        ToggleFullScreen();
                    }
                    else if (WindowState == WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                    }
                    e.Handled = true;
                    return;

                case Key.F:
                    ToggleFullScreen();
                    e.Handled = true;
                    return;

                default:
                    // Unhandled keys are left unmarked so that other handlers still see them.
                    return;
            }
        }

        private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The time label follows the thumb only while dragging; in that state the progress
            // timer skips its own writes.
            if (_isDraggingSlider)
            {
                CurrentTimeText.Text = FormatTime(ProgressSlider.Value);
            }
        }

        private void SeekFromSlider()
        {
            // The drag flags are cleared first, so the next timer tick resumes normal progress
            // updates.
            _isDraggingSlider = false;
            _trackScrub = false;
            if (ProgressSlider == null)
            {
                return;
            }

            double target = ProgressSlider.Value;
            bool wasPaused = _sliderGesturePaused;
            // The hold is armed before the branch, so both the web path and the player-service
            // path stop the timer from snapping the slider back.
            ArmSliderHold(target);

            if (_youTubeActive)
            {
                SeekYouTubeTo(target, wasPaused);
                return;
            }

            if (_playerService == null)
            {
                return;
            }

            double duration = _playerService.GetDuration();
            // An unknown or zero duration means there is nothing seekable, so the seek is dropped.
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0)
            {
                return;
            }

            if (double.IsNaN(target) || double.IsInfinity(target))
            {
                return;
            }

            // The target is clamped to [0, duration]. For example, 305 on a 300-second file seeks
            // to 300.
            if (target < 0) target = 0;
            if (target > duration) target = duration;

            _playerService.Seek(target);

            if (!wasPaused)
            {
                return;
            }

            // When playback was paused at the start of the drag, it is paused again after the
            // seek. The four-tick re-assert then catches a late return to playing.
            _playerService.Pause();
            _pauseReassertTicks = 4;
            SetPlayGlyph(false);
        }

        private void BeginProgressGesture()
        {
            _isDraggingSlider = true;
            // The paused state is captured when the drag starts, and `SeekFromSlider` reads it
            // when the drag ends.
            _sliderGesturePaused = PlaybackIsPaused();
        }

        private bool PlaybackIsPaused()
        {
            if (_youTubeActive)
            {
                return !_youTubePlaying;
            }

            if (_playerService == null)
            {
                return false;
            }

            try
            {
                // If the player query throws, playback is reported as not paused.
                return !_playerService.IsPlaying();
            }
            catch { }

            return false;
        }

        private void ArmSliderHold(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return;
            }

            _sliderHoldSeconds = seconds;
            // The hold lasts at most four progress-timer ticks; see `SliderHoldActive`.
            _sliderHoldTicks = 4;
        }

        /// <summary>
        /// seek 完成且 pos 追上目标前，轮询不写进度条；画面已到新点，pos 可能仍拖着旧的一两帧。
        /// </summary>
        private bool SliderHoldActive(double position)
        {
            // Example: the hold is 120 s with 4 ticks left. A position of 119.2 is 0.8 away, so
            // ticks drop to 3 and the hold continues. A position of 119.7 is within 0.5, so the
            // hold clears at once. If the position never gets that close, the calls return true,
            // true, true and then false, and the hold ends.
            if (_sliderHoldTicks <= 0 || double.IsNaN(_sliderHoldSeconds))
            {
                return false;
            }

            if (!double.IsNaN(position) && !double.IsInfinity(position)
                && Math.Abs(position - _sliderHoldSeconds) <= 0.5)
            {
                _sliderHoldTicks = 0;
                _sliderHoldSeconds = double.NaN;
                return false;
            }

            _sliderHoldTicks--;
            if (_sliderHoldTicks > 0)
            {
                return true;
            }

            _sliderHoldSeconds = double.NaN;
            return false;
        }

        /// <summary>
        /// DROP 闭眼期间 pause 要过若干轮再 idle 才真停，IsPlaying 可能拖到仍为 true；
        /// seek 完成后补强一次暂停，避免旧代际的视频上屏时把播放态顶回去。
        /// </summary>
        private void ReassertPausedPlayback()
        {
            // Each tick uses up one of the four tries, whether or not playback had to be paused
            // again.
            if (_pauseReassertTicks <= 0 || _youTubeActive || _playerService == null)
            {
                return;
            }

            _pauseReassertTicks--;
            try
            {
                // Pause is only re-sent when the player reports that it is playing again. Errors
                // from the player are ignored for this tick.
                if (!_playerService.IsPlaying())
                {
                    return;
                }

                _playerService.Pause();
                SetPlayGlyph(false);
            }
            catch { }
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            // The web player has its own progress polling; the buffer bar and the resume logic
            // below are not used on that path.
            if (_youTubeActive)
            {
                PollYouTubeProgress();
                SyncPlaybackWake();
                return;
            }

            PaintDownloadBar();
            if (!_isDraggingSlider)
            {
                // Finished magnet downloads are promoted only while the slider is not being
                // dragged.
                PromoteFinishedMagnets();
            }

            // While the user drags the slider, nothing below touches the slider or the labels.
            if (_playerService == null || _isDraggingSlider)
            {
                SyncPlaybackWake();
                return;
            }

            ReassertPausedPlayback();

            double duration = _playerService.GetDuration();
            double position = _playerService.GetPosition();

            // A NaN or infinite duration is treated as 0, and that makes the tick stop after the
            // buffer update below.
            if (double.IsNaN(duration) || double.IsInfinity(duration))
            {
                duration = 0;
            }

            // The pending resume seek waits until the file reports a duration, then runs once and
            // ends the startup-resume phase.
            if (_resumeSeekPending && duration > 0)
            {
                try
                {
                    _playerService.Seek(_pendingSeekSeconds);
                }
                catch { }
                _resumeSeekPending = false;
                FinishStartupResumePause();
            }
            else if (_startupResumeActive)
            {
                // 兜底：极少数片子拿不到时长，超时后解开
                if ((DateTime.UtcNow - _resumeSeekArmedUtc).TotalSeconds >= 8)
                {
                    FinishStartupResumePause();
                }
            }

            NoteStreamBuffer(duration, position);

            if (duration <= 0)
            {
                SyncPlaybackWake();
                return;
            }

            // The video fit is applied once, on the first tick that has a real duration.
            if (_applyVideoFit)
            {
                _applyVideoFit = false;
                _playerService.SetVideoFit(_videoFit);
            }

            // The position is clamped to [0, duration] before it is shown.
            if (double.IsNaN(position) || double.IsInfinity(position) || position < 0)
            {
                position = 0;
            }

            if (position > duration)
            {
                position = duration;
            }

            // During a hold, the labels show the seek target and the slider's Maximum is
            // refreshed, but its Value is left where the user dropped it.
            if (SliderHoldActive(position))
            {
                ProgressSlider.Maximum = duration;
                if (CurrentTimeText != null)
                {
                    CurrentTimeText.Text = FormatTime(_sliderHoldSeconds);
                }
                if (TotalTimeText != null)
                {
                    TotalTimeText.Text = FormatTime(duration);
                }
                RememberDuration(duration);
                SyncPlaybackWake();
                return;
            }

            // The Value is pulled down to the new duration before Maximum shrinks; then both are
            // set from this tick's readings.
            if (ProgressSlider.Value > duration)
            {
                ProgressSlider.Value = duration;
            }

            ProgressSlider.Maximum = duration;
            ProgressSlider.Value = position;
            CurrentTimeText.Text = FormatTime(position);
            TotalTimeText.Text = FormatTime(duration);
            RememberDuration(duration);

            SyncPlaybackWake();
        }

        /// <summary>
        /// 缓冲判定与缓存条同源：demuxer 承接不住当前位置就转圈。
        /// 缓存界尚未报出时（刚收盘）退回旧口径：位置贴近时长。
        /// </summary>
        private void NoteStreamBuffer(double duration, double position)
        {
            // The magnet logic decides the buffering state, then the bar is repainted to match.
            NoteMagnetBuffer(duration, position);
            PaintDownloadBar();
        }

        private void SetBufferCue(bool show)
        {
            // True shows the "buffering" label and false hides it.
            SetBufferCue(show ? "缓冲中" : "");
        }

        private void SetBufferCue(string text)
        {
            if (BufferStateText == null)
            {
                return;
            }

            // Empty or null text hides the label but leaves its old text in place.
            if (string.IsNullOrEmpty(text))
            {
                BufferStateText.Visibility = Visibility.Collapsed;
                return;
            }

            BufferStateText.Text = text;
            BufferStateText.Visibility = Visibility.Visible;
        }

        private void PaintDownloadBar()
        {
            if (BufferRangeMark == null
                || ProgressTrackHost == null)
            {
                return;
            }

            // The bar only shows while a magnet is being prepared or the stream is buffering, and
            // only when the track has more than 1 unit of width.
            bool loading = _magnetPreparing || _streamBuffer;
            double width = ProgressTrackHost.ActualWidth;

            if (!loading || width <= 1)
            {
                BufferRangeMark.Width = 0;
                return;
            }

            // The starting value is the torrent download fraction, or 0 when there is no torrent.
            double fraction = _torrentPlayback?.DownloadFraction ?? 0;

            if (_streamBuffer && _playerService != null)
            {
                double duration = 0;
                try
                {
                    duration = _playerService.GetDuration();
                }
                catch { }

                if (duration > 0)
                {
                    // For a buffering stream, the furthest end of any non-empty demuxer cache
                    // range wins if it is larger. For example, a range ending at 50 s of a
                    // 200-second file gives 0.25.
                    foreach (var range in _playerService.TryGetDemuxerCacheRanges())
                    {
                        double end = range.End;
                        double start = range.Start;
                        if (end <= start)
                            continue;

                        double frac = end / duration;
                        if (frac > fraction) fraction = frac;
                    }
                }
            }

            // The fraction is clamped to [0, 1].
            if (double.IsNaN(fraction) || fraction < 0)
            {
                fraction = 0;
            }

            if (fraction > 1)
            {
                fraction = 1;
            }

            double w = width * fraction;
            // Any progress at all is at least 4 units wide, so it stays visible. On a 600-unit
            // track, 0.25 gives 150, and 0.002 gives 1.2, which is raised to 4.
            if (fraction > 0 && w < 4)
            {
                w = 4;
            }

            // The margin is reset to zero so the bar always starts at the left edge of the track.
            BufferRangeMark.Margin = new Thickness(0, 0, 0, 0);
            BufferRangeMark.Width = w;
        }

        private string FormatTime(double seconds)
        {
            // NaN and negative values are shown as zero.
            if (double.IsNaN(seconds) || seconds < 0)
            {
                seconds = 0;
            }

            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            // Total hours are used, so lengths over a day keep counting up. For example, 3725 s
            // shows as 01:02:05, and 65 s shows as 01:05.
            if (ts.TotalHours >= 1)
            {
                return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }

            return $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = MediaDialogFilter(),
                Multiselect = true
            };

            // 对话框压在播放器之上显示
            if (ShowAbovePlayer(() => dlg.ShowDialog(this)) != true || dlg.FileNames.Length == 0)
            {
                return;
            }

            // Unlike dropped files, files picked in the dialog are passed with `true`.
            PlayLocalFiles(dlg.FileNames, true);
        }

        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            TogglePlayPause();
        }

        /// <summary>
        /// 播停切换；播到结尾时从头重播。
        /// </summary>
        private void TogglePlayPause()
        {
            // The pending pause re-assert is cancelled first; otherwise it would pause again a
            // play the user just started.
            _pauseReassertTicks = 0;

            if (_currentIndex < 0)
            {
                return;
            }

            if (_youTubeActive)
            {
                ToggleYouTubePlayback();
                return;
            }

            if (_playerService == null)
            {
                return;
            }

            try
            {
                double duration = _playerService.GetDuration();
                double position = _playerService.GetPosition();
                // Within half a second of the end counts as the end. With a 300-second duration, a
                // position of 299.6 counts as at the end.
                bool atEnd = duration > 0 && position >= duration - 0.5;

                if (atEnd)
                {
                    // A live torrent session resumes its download before replaying. Otherwise
                    // playback restarts from 0 and the timer is started again.
                    if (_torrentPlayback != null && _torrentPlayback.HasLiveSession())
                    {
                        ResumeMagnetDownloadThenPlayAsync(true);
                        return;
                    }

                    _playerService.Seek(0);
                    _playerService.Resume();
                    _progressTimer.Start();
                    SetPlayGlyph(true);
                    return;
                }

                if (_playerService.IsPlaying())
                {
                    _playerService.Pause();
                    SetPlayGlyph(false);
                    ShowPauseMark(false);
                }
                else if (_torrentPlayback != null && _torrentPlayback.HasLiveSession())
                {
                    // `atEnd` is false on this path, because the end case returned above.
                    ResumeMagnetDownloadThenPlayAsync(atEnd);
                }
                else
                {
                    // 续播 seek 还没落地时先补上，再放行播放
                    if (_resumeSeekPending)
                    {
                        try
                        {
                            _playerService.Seek(_pendingSeekSeconds);
                        }
                        catch { }
                    }

                    // Both resume flags are cleared, so `SaveCurrentPosition` stops skipping its
                    // saves and the timer stops re-seeking.
                    _resumeSeekPending = false;
                    _startupResumeActive = false;
                    _playerService.Resume();
                    _progressTimer.Start();
                    SetPlayGlyph(true);
                }
            }
            catch (Exception ex)
            {
                // Player errors are logged, and the glyphs are left in their previous state.
                AppLog.Error("播停失败 " + ex.Message);
            }
        }

        private void SyncPlaybackWake()
        {
            // During closing the wake request is always released.
            if (_closing)
            {
                _playbackWake.SetPlaying(false);
                return;
            }

            if (_youTubeActive)
            {
                _playbackWake.SetPlaying(_youTubePlaying);
                return;
            }

            bool want = false;
            if (_playerService != null)
            {
                try
                {
                    // End of file wins over everything else. Next, a playing player counts as
                    // playing. Otherwise, and also when the query throws, the UI's last intent
                    // decides. With no player service, the wake request is released.
                    if (_playerService.GetEofReached())
                        want = false;
                    else if (_playerService.IsPlaying())
                        want = true;
                    else
                        want = _wantPlaying; // 换片/停片瞬间依 UI 意图兜底
                }
                catch { want = _wantPlaying; }
            }

            _playbackWake.SetPlaying(want);
        }

        private void SetPlayGlyph(bool playing)
        {
            if (PlayGlyph != null)
            {
                PlayGlyph.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
            }

            if (PauseGlyph != null)
            {
                PauseGlyph.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
            }

            // Starting playback removes any pending pause mark.
            if (playing)
            {
                DisarmPauseMark();
            }

            // The intent is recorded before syncing, so the fallback in `SyncPlaybackWake` sees
            // the new value.
            _wantPlaying = playing;
            SyncPlaybackWake();
        }

        /// <summary>
        /// Shows exactly one of the two volume glyphs.
        /// </summary>
        private void SetMuteGlyph(bool muted)
        {
            if (VolumeOnGlyph != null)
            {
                VolumeOnGlyph.Visibility = muted ? Visibility.Collapsed : Visibility.Visible;
            }

            if (VolumeOffGlyph != null)
            {
                VolumeOffGlyph.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider changes made while the window initializes are ignored, so restoring the saved
            // volume is not saved again.
            if (_isInitializing)
                return;

            // The value is truncated and clamped, so 57.8 becomes 57.
            int volume = (int)VolumeSlider.Value;
            if (volume < 0)
                volume = 0;
            if (volume > 100)
                volume = 100;

            // The web player and the player service both receive the level when they exist; the
            // two branches are not exclusive.
            if (_youTubeActive)
            {
                YouTubeCommand("volume", volume);
            }

            if (_playerService != null)
            {
                _playerService.SetVolume(volume);
            }

            // A non-zero level becomes the level to return to and clears mute. Zero leaves
            // `_previousVolume` at the last non-zero level.
            if (volume > 0)
            {
                _previousVolume = volume;
                _isMuted = false;
            }

            SetMuteGlyph(volume <= 0);

            // The level is persisted once settings exist.
            if (_settings == null)
                return;

            _settings.LastVolume = volume;
            SaveSettings();
        }

        private void PlaylistListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection changes and changes during startup do not start playback.
            if (_suppressPlaylistEvent || _isInitializing)
                return;

            // A cleared selection (index −1) is ignored.
            if (PlaylistListBox.SelectedIndex < 0)
                return;

            // 点正在播的槽位只定位，不重开
            if (PlaylistListBox.SelectedIndex == _currentIndex)
            {
                FocusCurrentMagnet();
                return;
            }

            // Any other slot starts that item, with both flags false.
            PlayFileAtIndex(PlaylistListBox.SelectedIndex, false, false);
        }
    }
}
