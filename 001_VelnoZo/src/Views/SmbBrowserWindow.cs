/*
 * Lets the user pick a video file on a saved SMB share and returns its UNC path in SelectedFile,
 * with DialogResult true. The left list holds the shares from the saved catalog. Selecting one
 * lists its root on a background task, and double-click, Enter and Up move through folders.
 * Credentials are looked up per share Id, first in an in-memory dictionary of secrets entered but
 * not remembered, then in the saved credential store. A generation counter, incremented on every
 * new listing, on clearing and on closing, makes late results from earlier listings be ignored.
 */
using VelnoZo.Core;
using VelnoZo.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoZo.Views
{
    internal sealed class SmbBrowserWindow : DarkDialogWindow
    {
        /// <summary>
        /// Holds the controls built by DialogKit.Browser. Every handler reads and updates the UI
        /// through it.
        /// </summary>
        private readonly BrowserShell _shell;
        /// <summary>
        /// Keyed by share Id. It holds only secrets the user entered without choosing to remember
        /// them, so they last as long as this window and are never written to the credential store.
        /// </summary>
        private readonly Dictionary<string, SmbSecret> _session =
            new Dictionary<string, SmbSecret>();

        /// <summary>
        /// The folder being shown. It is null when no share is open, which disables Up, file
        /// opening and play.
        /// </summary>
        private SmbTarget _current;
        private SmbShareRecord _currentShare;
        /// <summary>
        /// Each listing captures its own value. ApplyList drops a result whose value no longer
        /// matches, for example when folder A is requested as 3 and folder B as 4 before A returns.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True while the share list is being rebuilt, so the SelectionChanged events raised by
        /// Clear and Add do not open shares.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Set while a listing runs. It disables navigation and the action buttons and makes
        /// PlaySelected do nothing.
        /// </summary>
        private bool _busy;
        private bool _closed;

        public SmbBrowserWindow()
        {
            _shell = DialogKit.Browser(this, "网络共享", "添加家里的共享。不登录也能看。");
            _shell.Places.SelectionChanged += (_, _) =>
            {
                if (!_filling)
                {
                    OpenSelectedShare();
                }
            };
            _shell.Add.Click += (_, _) => AddShare();
            _shell.Edit.Click += (_, _) => EditShare();
            _shell.Delete.Click += (_, _) => DeleteShare();
            _shell.Up.Click += (_, _) => GoUp();
            _shell.Files.MouseDoubleClick += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    OpenFileRow();
                }
            };
            _shell.Files.SelectionChanged += (_, _) => UpdatePlayButton();
            _shell.Files.PreviewKeyDown += FileKeyDown;
            _shell.Play.Click += (_, _) => PlaySelected();
            _shell.Close.Click += (_, _) => DialogResult = false;
            // The shares are first read when the window is shown, with no preferred selection, so
            // the first share opens.
            Loaded += (_, _) => ReloadShares(null);
        }

        public string SelectedFile { get; private set; }

        protected override void OnClosed(EventArgs e)
        {
            // Marking the window closed and bumping the generation makes any listing still running
            // be dropped in ApplyList.
            _closed = true;
            _generation++;
            base.OnClosed(e);
        }

        private void AddShare()
        {
            var dialog = new SmbShareWindow { Owner = this };
            if (dialog.ShowDialog() != true || dialog.ResultRecord == null)
            {
                return;
            }
            // A secret entered in the add dialog is kept in memory before the reload, so opening
            // the new share can use it.
            KeepSession(dialog);
            ReloadShares(dialog.ResultRecord.Id);
        }

        private void EditShare()
        {
            var record = SelectedShare();
            if (record == null)
            {
                return;
            }
            var dialog = new SmbShareWindow(record, SecretFor(record.Id)) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.ResultRecord == null)
            {
                return;
            }
            // The old in-memory secret is dropped first. KeepSession then stores the newly entered
            // one only if it was not remembered, and a remembered one is then read from the
            // credential store.
            _session.Remove(record.Id);
            KeepSession(dialog);
            ReloadShares(dialog.ResultRecord.Id);
        }

        private void DeleteShare()
        {
            var record = SelectedShare();
            if (record == null)
            {
                return;
            }
            if (!DarkNoticeWindow.Confirm(
                this,
                "网络共享",
                "不再记住这个共享？已经保存的密码会从这台电脑删掉。",
                "删除",
                "取消"))
            {
                return;
            }
            // The catalog entry and the saved credentials are removed in one try. On any of the
            // listed errors the status shows a failure, and the session entry and current view are
            // kept.
            try
            {
                SmbStores.OpenCatalog().Remove(record.Id);
                SmbStores.OpenCredentials().Delete(record.Id);
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is InvalidOperationException ||
                ex is ArgumentException)
            {
                DialogKit.Status(_shell.Status, "没有删掉这个共享。", true);
                return;
            }
            _session.Remove(record.Id);
            // The deleted share may be the one open, so the current location is cleared before the
            // reload selects the first remaining share.
            _current = null;
            _currentShare = null;
            ReloadShares(null);
        }

        private void KeepSession(SmbShareWindow dialog)
        {
            if (dialog.ResultRecord == null)
            {
                return;
            }
            // A secret the user chose not to remember goes into the session dictionary. In every
            // other case an old session entry for that Id is removed, so SecretFor falls back to
            // the credential store.
            if (!dialog.Remembered && dialog.EnteredSecret != null)
            {
                _session[dialog.ResultRecord.Id] = dialog.EnteredSecret;
                return;
            }
            _session.Remove(dialog.ResultRecord.Id);
        }

        private void ReloadShares(string selectId)
        {
            // Set before clearing so the selection events raised while rows are removed and added
            // do not trigger OpenSelectedShare.
            _filling = true;
            _shell.Places.Items.Clear();
            var select = -1;
            try
            {
                foreach (var record in SmbStores.OpenCatalog().Shares)
                {
                    var index = _shell.Places.Items.Add(new ShareRow(record));
                    if (selectId != null && record.Id == selectId)
                    {
                        select = index;
                    }
                }
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is InvalidOperationException)
            {
                // If the catalog cannot be read, the flag is reset and the error shown, and the
                // rows added so far stay in the list.
                _filling = false;
                DialogKit.Status(_shell.Status, "读不了已保存的共享。", true);
                return;
            }
            // Cleared before SelectedIndex is assigned, so that assignment does fire the selection
            // handler and lists the chosen share.
            _filling = false;
            UpdateShareButtons();
            if (_shell.Places.Items.Count == 0)
            {
                ClearFiles("添加家里的共享。不登录也能看。");
                return;
            }
            // After Clear the index is -1, so choosing the requested row, or row 0 when the Id is
            // null or not found, always changes the selection and opens that share.
            _shell.Places.SelectedIndex = select >= 0 ? select : 0;
        }

        private void OpenSelectedShare()
        {
            UpdateShareButtons();
            var record = SelectedShare();
            if (record == null)
            {
                return;
            }
            SmbTarget target;
            string reason;
            // If the record cannot give a target, only the reason is shown, and the previous
            // listing and current share stay as they were.
            if (!record.TryTarget(out target, out reason))
            {
                DialogKit.Status(_shell.Status, reason, true);
                return;
            }
            _currentShare = record;
            ListDirectory(target);
        }

        private void GoUp()
        {
            SmbTarget parent;
            if (_current != null && SmbLocation.TryParent(_current, out parent))
            {
                ListDirectory(parent);
            }
        }

        private void ListDirectory(SmbTarget target)
        {
            // Capturing the incremented value here marks every earlier listing as stale.
            var generation = ++_generation;
            _current = target;
            _shell.Path.Text = target.ToUnc();
            SmbTarget parent;
            _shell.Up.IsEnabled = SmbLocation.TryParent(target, out parent);
            _shell.Files.Items.Clear();
            _shell.Play.IsEnabled = false;
            var saved = _currentShare == null ? null : SecretFor(_currentShare.Id);
            string username = null;
            string password = null;
            // Saved credentials are used only if they carry a user name. Otherwise both values are
            // passed as null to the listing call.
            if (saved != null && saved.Username.Length > 0)
            {
                username = saved.Username;
                password = saved.Password;
            }
            SetBusy(true);
            DialogKit.Status(_shell.Status, "正在读取...", false);
            // The SMB listing runs off the UI thread with a 20-second timeout. Its results come
            // back through Dispatcher.BeginInvoke because ApplyList touches controls.
            Task.Run(() =>
            {
                IReadOnlyList<SmbEntry> entries;
                string listError;
                bool truncated;
                var ok = WindowsSmbSession.TryList(
                    target,
                    username,
                    password,
                    TimeSpan.FromSeconds(20),
                    out entries,
                    out listError,
                    out truncated);
                Dispatcher.BeginInvoke(new Action(() =>
                    ApplyList(generation, ok, entries, listError, truncated)));
            });
        }

        private void ApplyList(
            int generation,
            bool ok,
            IReadOnlyList<SmbEntry> entries,
            string listError,
            bool truncated)
        {
            // Results for a closed window or an older generation are dropped before anything else
            // runs. This also leaves busy state to whichever listing is newer.
            if (_closed || generation != _generation)
            {
                return;
            }
            SetBusy(false);
            _shell.Files.Items.Clear();
            if (!ok)
            {
                DialogKit.Status(
                    _shell.Status,
                    string.IsNullOrEmpty(listError) ? "读不了这个文件夹。" : listError,
                    true);
                return;
            }
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    _shell.Files.Items.Add(new FileRow(entry.Name, entry.IsDirectory));
                }
            }
            // The truncation notice takes priority over the empty-folder message. It uses the same
            // 2000 figure given in its text.
            if (truncated)
            {
                DialogKit.Status(_shell.Status, "只显示前 2000 项。", false);
                return;
            }
            if (_shell.Files.Items.Count == 0)
            {
                DialogKit.Status(_shell.Status, "这个文件夹里没有可播放的影片。", false);
                return;
            }
            DialogKit.Status(_shell.Status, "", false);
        }

        private void OpenFileRow()
        {
            var row = _shell.Files.SelectedItem as FileRow;
            if (row == null || _current == null)
            {
                return;
            }
            // Directory rows are opened in place as a new listing. File rows go to PlaySelected,
            // which may close the dialog.
            if (row.Directory)
            {
                SmbTarget child;
                string reason;
                if (SmbLocation.TryChild(_current, row.Name, out child, out reason))
                {
                    ListDirectory(child);
                }
                else
                {
                    DialogKit.Status(_shell.Status, reason, true);
                }
                return;
            }
            PlaySelected();
        }

        private void PlaySelected()
        {
            // Ignored during a listing, because the selected row may belong to the folder being
            // replaced.
            if (_busy)
            {
                return;
            }
            var row = _shell.Files.SelectedItem as FileRow;
            if (row == null || row.Directory || _current == null)
            {
                return;
            }
            SmbTarget child;
            string reason;
            if (!SmbLocation.TryChild(_current, row.Name, out child, out reason))
            {
                DialogKit.Status(_shell.Status, reason, true);
                return;
            }
            // The path is built from the current folder and the row name through
            // SmbLocation.TryChild. Setting DialogResult then closes the modal dialog with
            // SelectedFile filled in.
            SelectedFile = child.ToUnc();
            DialogResult = true;
        }

        private void FileKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // Marking Enter as handled stops the list from processing the key itself, and Enter
            // does the same as a left double-click.
            e.Handled = true;
            OpenFileRow();
        }

        private void UpdatePlayButton()
        {
            var row = _shell.Files.SelectedItem as FileRow;
            _shell.Play.IsEnabled = !_busy && row != null && !row.Directory;
        }

        private void UpdateShareButtons()
        {
            var selected = SelectedShare() != null;
            _shell.Edit.IsEnabled = selected && !_busy;
            _shell.Delete.IsEnabled = selected && !_busy;
        }

        private SmbShareRecord SelectedShare()
            => (_shell.Places.SelectedItem as ShareRow)?.Record;

        /// <summary>
        /// The in-memory session secret wins over the saved one. A store that cannot be read shows
        /// a status and returns null, so listing continues without credentials.
        /// </summary>
        private SmbSecret SecretFor(string id)
        {
            SmbSecret held;
            if (_session.TryGetValue(id, out held))
            {
                return held;
            }
            try
            {
                SmbSecret saved;
                if (SmbStores.OpenCredentials().TryLoad(id, out saved))
                {
                    return saved;
                }
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is InvalidOperationException)
            {
                DialogKit.Status(_shell.Status, "读不了已经保存的密码。", true);
            }
            return null;
        }

        private void ClearFiles(string message)
        {
            // Bumping the generation makes any listing still running be ignored, so it cannot fill
            // the now-empty view.
            _generation++;
            _current = null;
            _currentShare = null;
            _shell.Files.Items.Clear();
            _shell.Path.Text = "选择左边的共享";
            _shell.Up.IsEnabled = false;
            _shell.Play.IsEnabled = false;
            DialogKit.Status(_shell.Status, message, false);
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
            _shell.Add.IsEnabled = !busy;
            _shell.Places.IsEnabled = !busy;
            _shell.Files.IsEnabled = !busy;
            SmbTarget parent;
            _shell.Up.IsEnabled = !busy && _current != null &&
                SmbLocation.TryParent(_current, out parent);
            UpdateShareButtons();
            UpdatePlayButton();
            // Close stays enabled even while busy, so the user can leave during a slow listing.
            _shell.Close.IsEnabled = true;
        }

        private sealed class ShareRow
        {
            public ShareRow(SmbShareRecord record)
            {
                Record = record;
            }

            public SmbShareRecord Record { get; }

            /// <summary>
            /// The list draws each row from this text, showing the display name and falling back to
            /// the host when the name is blank.
            /// </summary>
            public override string ToString()
                => !string.IsNullOrWhiteSpace(Record.DisplayName)
                    ? Record.DisplayName
                    : Record.Host;
        }

        private sealed class FileRow
        {
            public FileRow(string name, bool directory)
            {
                Name = name;
                Directory = directory;
            }

            public string Name { get; }
            public bool Directory { get; }

            public override string ToString()
                => Directory ? Name + " \\" : Name;
        }
    }
}
