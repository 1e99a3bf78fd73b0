/*
 * Shows the saved application settings in a dialog and writes the edited values back when the user
 * saves. The constructor loads an AppSettings object once and copies its values into the controls.
 * The browse buttons only change the folder text boxes, and nothing is stored until the save
 * handler reads every control back into that object. The save handler checks the two storage
 * folders and the proxy first and returns early on the first failure, so AppSettings.Save runs
 * only when all checks pass. The block-list and delete-account buttons act on the signed-in
 * session.
 */
using CoreStorage = VelnoZo.Core.StorageLocations;
using PlaybackProxy = VelnoZo.Core.PlaybackProxy;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VelnoZo.Data;
using Microsoft.Win32;

namespace VelnoZo.Views
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SettingsWindow
        : DarkDialogWindow
    {
        /// <summary>
        /// Loaded once in the constructor and shared by every handler. The save handler changes its
        /// fields in place before validating, and AppSettings.Save writes them only after all
        /// checks pass.
        /// </summary>
        private AppSettings _settings;

        public SettingsWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            
            // 根据已加载的设置显示正确的文本
            if (!string.IsNullOrWhiteSpace(_settings.ScreenshotFolder))
            {
                txtScreenshotFolder.Text = _settings.ScreenshotFolder;
            }
            else
            {
                // When no screenshot folder is set, this text stands in for an empty value. The
                // save handler compares the box against this exact literal to turn it back into
                // "", so both strings must stay identical.
                txtScreenshotFolder.Text = "（播放器旁的截图文件夹）";
            }
            
            LoadSettingsToUI();
        }

        /// <summary>
        /// 浏览按钮
        /// </summary>
        private void BtnBrowseScreenshotFolder_Click(object sender, RoutedEventArgs e)
        {
            // Only the text box changes here; _settings.ScreenshotFolder is updated when the user
            // saves.
            var openFolderDialog = new OpenFolderDialog
            {
                Title = "请选择截图默认保存文件夹",
                Multiselect = false
            };

            // 设置初始路径
            if (!string.IsNullOrWhiteSpace(_settings.ScreenshotFolder) && Directory.Exists(_settings.ScreenshotFolder))
            {
                // The stored folder is used as the start location only if it still exists;
                // otherwise the dialog opens at its own default.
                openFolderDialog.InitialDirectory = _settings.ScreenshotFolder;
            }

            if (openFolderDialog.ShowDialog(this) == true)
            {
                txtScreenshotFolder.Text = openFolderDialog.FolderName;
            }
        }

        /// <summary>
        /// Both storage-folder buttons share BrowseStorageFolder and differ only in the target box,
        /// the stored value, the default directory and the dialog title.
        /// </summary>
        private void BtnBrowseWatchCacheFolder_Click(object sender, RoutedEventArgs e)
            => BrowseStorageFolder(
                txtWatchCacheFolder,
                _settings.WatchCacheFolder,
                CoreStorage.DefaultWatchCacheDirectory(),
                "请选择直链缓冲文件夹");

        private void BtnBrowseTorrentFolder_Click(object sender, RoutedEventArgs e)
            => BrowseStorageFolder(
                txtTorrentFolder,
                _settings.TorrentFolder,
                CoreStorage.DefaultTorrentDirectory(),
                "请选择磁力下载文件夹");

        private void BrowseStorageFolder(
            TextBox box,
            string stored,
            string defaultPath,
            string title)
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                Multiselect = false
            };

            // Resolve combines the stored value with the default directory. The result becomes the
            // dialog's start folder only when it exists on disk, so a deleted folder is never
            // preselected.
            var current = CoreStorage.Resolve(stored, defaultPath);
            if (Directory.Exists(current))
            {
                dialog.InitialDirectory = current;
            }

            if (dialog.ShowDialog(this) == true)
            {
                box.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// A non-blank stored value is shown as it is. A blank value shows
        /// CoreStorage.DefaultDisplay of the default path, and the same default is passed to
        /// TryStoreFolder on save.
        /// </summary>
        private static void ShowFolder(
            TextBox box,
            string stored,
            string defaultPath)
        {
            if (!string.IsNullOrWhiteSpace(stored))
            {
                box.Text = stored;
                return;
            }

            box.Text = CoreStorage.DefaultDisplay(defaultPath);
        }

        /// <summary>
        /// Copies the remaining settings into the controls. The screenshot box is filled earlier in
        /// the constructor.
        /// </summary>
        private void LoadSettingsToUI()
        {
            chkHardwareDecoding.IsChecked = _settings.HardwareDecoding;
            chkResumePosition.IsChecked = _settings.ResumePlaybackPosition;
            chkRememberVolume.IsChecked = _settings.RememberVolume;
            chkShowPlaylist.IsChecked = _settings.ShowPlaylistOnStartup;
            chkAutoCheckUpdate.IsChecked = _settings.AutoCheckUpdate;

            // 匹配速度下拉框
            string speedText = _settings.DefaultPlaybackSpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x";
            // The speed is formatted with one decimal and an "x" suffix, for example 1.5 becomes
            // "1.5x" and 1 becomes "1.0x", so a match needs item text written in exactly that
            // form.
            foreach (ComboBoxItem item in cmbDefaultSpeed.Items)
            {
                if (item.Content.ToString() == speedText)
                {
                    cmbDefaultSpeed.SelectedItem = item;
                    break;
                }
            }
            // If no item text equals the formatted speed, for example because the saved value has
            // two decimals, the item at index 2 is selected instead.
            if (cmbDefaultSpeed.SelectedItem == null)
            {
                cmbDefaultSpeed.SelectedIndex = 2; // 默认 1.0x
            }

            chkUseProxy.IsChecked = _settings.UsePlaybackProxy;
            txtProxy.Text = _settings.PlaybackProxy ?? "";
            ShowFolder(txtWatchCacheFolder, _settings.WatchCacheFolder, CoreStorage.DefaultWatchCacheDirectory());
            ShowFolder(txtTorrentFolder, _settings.TorrentFolder, CoreStorage.DefaultTorrentDirectory());
        }

        /// <summary>
        /// Reads the checkboxes and speed first. The folder and proxy checks can each stop the save
        /// with a notice, in which case the window stays open and Save is not called.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 保存设置
            _settings.HardwareDecoding = chkHardwareDecoding.IsChecked == true;
            _settings.ResumePlaybackPosition = chkResumePosition.IsChecked == true;
            _settings.RememberVolume = chkRememberVolume.IsChecked == true;
            _settings.ShowPlaylistOnStartup = chkShowPlaylist.IsChecked == true;
            _settings.AutoCheckUpdate = chkAutoCheckUpdate.IsChecked == true;

            // Strips the "x" and parses with the invariant culture, so "1.5x" gives 1.5. If no
            // item is selected or the text does not parse, the previous speed is kept.
            if (cmbDefaultSpeed.SelectedItem is ComboBoxItem speedItem &&
                double.TryParse(speedItem.Content.ToString()!.Replace("x", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double speed))
            {
                _settings.DefaultPlaybackSpeed = speed;
            }

            // The placeholder shown for "no folder" is saved back as an empty string, and any
            // other text is stored as typed.
            if (txtScreenshotFolder.Text == "（播放器旁的截图文件夹）")
            {
                _settings.ScreenshotFolder = "";
            }
            else
            {
                _settings.ScreenshotFolder = txtScreenshotFolder.Text;
            }

            string storedWatch, storedTorrent, failure;
            // Each folder is validated against its default directory. The first failure shows its
            // message and returns, so neither folder setting is changed unless both succeed.
            if (!CoreStorage.TryStoreFolder(
                txtWatchCacheFolder.Text,
                CoreStorage.DefaultWatchCacheDirectory(),
                out storedWatch,
                out failure))
            {
                DarkNoticeWindow.Show(this, "设置", failure, "知道了");
                return;
            }

            if (!CoreStorage.TryStoreFolder(
                txtTorrentFolder.Text,
                CoreStorage.DefaultTorrentDirectory(),
                out storedTorrent,
                out failure))
            {
                DarkNoticeWindow.Show(this, "设置", failure, "知道了");
                return;
            }

            _settings.WatchCacheFolder = storedWatch;
            _settings.TorrentFolder = storedTorrent;

            var proxy = txtProxy.Text.Trim();
            // A proxy text longer than 200 characters is rejected even when the proxy checkbox is
            // off.
            if (proxy.Length > 200)
            {
                DarkNoticeWindow.Show(this, "设置", "代理地址太长。", "知道了");
                return;
            }

            // When the proxy is turned on, its text must normalize, and the normalized form is
            // stored. Otherwise the error is shown and nothing is saved.
            if (chkUseProxy.IsChecked == true)
            {
                string normalized, error;
                if (!PlaybackProxy.TryNormalize(proxy, out normalized, out error))
                {
                    DarkNoticeWindow.Show(this, "设置", error, "知道了");
                    return;
                }
                _settings.PlaybackProxy = normalized;
            }
            else
            {
                // When the proxy is turned off, the text is still kept: its normalized form if it
                // parses, or the raw trimmed text if it does not, so turning the proxy off never
                // fails the save.
                string normalized, ignored;
                _settings.PlaybackProxy = PlaybackProxy.TryNormalize(proxy, out normalized, out ignored)
                    ? normalized
                    : proxy;
            }
            _settings.UsePlaybackProxy = chkUseProxy.IsChecked == true;

            _settings.Save();
            // The notice runs before Close, so the window closes only after the user dismisses it.
            DarkNoticeWindow.Show(this, "设置", "设置已保存。\n\n硬件解码要重新打开播放器后才会生效。", "知道了");
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opening the block list needs a stored account session. Its token and the configured API
        /// base URL go to the child window, which is shown modally over this one.
        /// </summary>
        private void BlockList_Click(object sender, RoutedEventArgs e)
        {
            var session = AccountSession.TryLoad();
            if (session == null)
            {
                DarkNoticeWindow.Show(this, "黑名单", "请先登录", "知道了");
                return;
            }
            var win = new BlockListWindow(session.Token, _settings.ApiBaseUrl) { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// Deletion is delegated to the owning PlayerWindow. Afterwards the window closes only if
        /// no session can be loaded any more, and otherwise it stays open.
        /// </summary>
        private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            if (Owner is PlayerWindow player)
            {
                await player.DeleteSignedInAccountAsync(this);
                if (AccountSession.TryLoad() == null)
                {
                    Close();
                }
                return;
            }

            // Reached only when the owner is not a PlayerWindow, so no deletion is attempted and
            // the user is told the account still exists.
            DarkNoticeWindow.Show(
                this,
                "删除账号",
                "账号还没删掉。请写信到 privacy@mediaapp.example，或稍后再试。",
                "知道了");
        }
    }
}
