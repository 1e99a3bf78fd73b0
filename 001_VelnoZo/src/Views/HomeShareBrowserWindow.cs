/*
 * Lets the user pick a remembered SMB share, WebDAV location or FTP site, browse its folders and
 * choose a file, then closes with DialogResult true and the choice in SelectedUnc (SMB) or
 * SelectedSource (WebDAV, FTP) plus SelectedName. ReloadPlaces fills the places list, and
 * selecting a place runs OpenSelectedPlace, which calls ListSmb, ListWebDav or ListFtp. Each of
 * these reads the folder on a worker task and posts the rows back through the Dispatcher to
 * ApplyList. ApplyList drops any result whose captured _generation is no longer current.
 * Credentials come first from the window-local _session cache, then from the per-kind stores.
 * _pendingPlay lets a file named in the add or edit dialog play as soon as its folder lists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VelnoZo.Core;
using VelnoZo.Infrastructure;
namespace VelnoZo.Views
{
    /// <summary>
    /// 打开远程连接。左边是记住的网络共享、网盘和 FTP；右边翻目录，选中影片后播放。
    /// 目录在后台读取，已经开始的读取通过代次放弃。
    /// </summary>
    internal sealed class HomeShareBrowserWindow : DarkDialogWindow
    {
        /// <summary>
        /// Holds every control built by DialogKit.Browser; all UI reads and writes in this window
        /// go through it.
        /// </summary>
        readonly BrowserShell _shell;

        /// <summary>
        /// One entry in the places list; each From factory sets Kind and fills exactly the matching
        /// record property, leaving the other two null.
        /// </summary>
        sealed class PlaceRow
        {
            public HomeShareKind Kind { get; init; }
            public string Id { get; init; } = "";
            public string Address { get; init; } = "";
            public string? DisplayName { get; init; }
            public SmbShareRecord? Smb { get; init; }
            public WebDavLocationRecord? WebDav { get; init; }
            public FtpSiteRecord? Ftp { get; init; }

            public static PlaceRow From(SmbShareRecord record) => new()
            {
                Kind = HomeShareKind.Smb,
                Id = record.Id,
                Address = HomeShareLocation.Format(record),
                DisplayName = record.DisplayName,
                Smb = record,
            };

            public static PlaceRow From(WebDavLocationRecord record) => new()
            {
                Kind = HomeShareKind.WebDav,
                Id = record.Id,
                Address = HomeShareLocation.Format(record),
                DisplayName = record.DisplayName,
                WebDav = record,
            };

            public static PlaceRow From(FtpSiteRecord record) => new()
            {
                Kind = HomeShareKind.Ftp,
                Id = record.Id,
                Address = HomeShareLocation.Format(record),
                DisplayName = record.DisplayName,
                Ftp = record,
            };

            /// <summary>
            /// Packages the row and the secret currently in use so HomeShareWindow can prefill the
            /// place for editing.
            /// </summary>
            public HomeShareExisting ToExisting(HomeShareSecret? secret) => new()
            {
                Kind = Kind,
                Id = Id,
                Address = Address,
                DisplayName = DisplayName,
                Secret = secret,
                Smb = Smb,
                WebDav = WebDav,
                Ftp = Ftp,
            };

            /// <summary>
            /// Used by the list box for display; a null or blank DisplayName falls back to the
            /// formatted Address.
            /// </summary>
            public override string ToString() =>
                string.IsNullOrWhiteSpace(DisplayName) ? Address : DisplayName!;
        }

        /// <summary>
        /// One entry of a folder listing; only WebDAV listings pass RelativePath, which navigation
        /// and playback prefer over Name.
        /// </summary>
        sealed class FileRow
        {
            public FileRow(string name, bool directory, string? relativePath = null)
            {
                Name = name;
                Directory = directory;
                RelativePath = relativePath;
            }

            public string Name { get; }
            public bool Directory { get; }
            public string? RelativePath { get; }
            /// <summary>
            /// Folders show a trailing backslash, e.g. "Movies \", so they stand apart from files.
            /// </summary>
            public override string ToString() => Directory ? Name + " \\" : Name;
        }

        /// <summary>
        /// The place whose folder is on screen; ClearCurrent resets it to null, which makes GoUp,
        /// OpenFileRow and PlaySelected do nothing.
        /// </summary>
        PlaceRow? _currentPlace;
        /// <summary>
        /// Current SMB folder; null until the first SMB listing starts.
        /// </summary>
        SmbTarget? _smbPath;
        /// <summary>网盘当前目录的相对路径；空串是网盘的根。</summary>
        string _webDavRelative = "";
        /// <summary>FTP 当前目录的路径。</summary>
        string _ftpPath = "/";
        /// <summary>
        /// File name to play automatically after the next listing; every ApplyList, a failed place
        /// reload and an empty place list all clear it, so it applies at most once.
        /// </summary>
        string? _pendingPlay;
        /// <summary>
        /// Incremented by each listing start, by ClearFiles and by OnClosed; a worker result
        /// carrying an older value is ignored.
        /// </summary>
        int _generation;
        /// <summary>
        /// True while ReloadPlaces rebuilds the list, so the SelectionChanged events raised by
        /// Clear and Add do not open places part-way through.
        /// </summary>
        bool _filling;
        /// <summary>
        /// True while a listing runs; blocks PlaySelected and disables most controls via SetBusy.
        /// </summary>
        bool _busy;
        bool _closed;
        /// <summary>
        /// Keyed by SessionKey; holds secrets typed in the dialog but not saved, and SecretFor
        /// checks it before any store.
        /// </summary>
        readonly Dictionary<string, HomeShareSecret> _session =
            new Dictionary<string, HomeShareSecret>();

        /// <summary>
        /// Only wires events here; the places are first read when the window has loaded.
        /// </summary>
        public HomeShareBrowserWindow()
        {
            _shell = DialogKit.Browser(this, HomeShareLocation.WindowTitle,
                HomeShareLocation.Intro);
            _shell.Path.Text = "选择左边的位置";
            // Skips selections caused by ReloadPlaces itself; the final SelectedIndex assignment
            // happens after _filling is reset, so it does open a place.
            _shell.Places.SelectionChanged += (_, _) => { if (!_filling) OpenSelectedPlace(); };
            _shell.Add.Click += (_, _) => AddPlace();
            _shell.Edit.Click += (_, _) => EditPlace();
            _shell.Delete.Click += (_, _) => DeletePlace();
            _shell.Up.Click += (_, _) => GoUp();
            // Only a left double-click opens a row, so right or middle clicks do not navigate.
            _shell.Files.MouseDoubleClick += (_, e) => { if (e.ChangedButton == MouseButton.Left) OpenFileRow(); };
            _shell.Files.SelectionChanged += (_, _) => UpdatePlayButton();
            _shell.Files.PreviewKeyDown += FileKeyDown;
            _shell.Play.Click += (_, _) => PlaySelected();
            // Setting DialogResult closes the window with no selection.
            _shell.Close.Click += (_, _) => DialogResult = false;
            // Null kind and id make ReloadPlaces select the first place.
            Loaded += (_, _) => ReloadPlaces(null, null);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Bumping the generation makes any listing still running be discarded, and _closed
            // stops ApplyList from touching controls of a closed window.
            _closed = true; _generation++;
            base.OnClosed(e);
        }

        /// <summary>选中的网络共享文件的 UNC 路径。</summary>
        public string? SelectedUnc { get; private set; }

        /// <summary>选中的网盘或 FTP 文件的播放来源。</summary>
        public string? SelectedSource { get; private set; }
        /// <summary>
        /// Set together with SelectedUnc or SelectedSource.
        /// </summary>
        public string? SelectedName { get; private set; }

        /// <summary>
        /// Opens the dialog for a new place; on OK it keeps any unsaved secret, remembers the file
        /// to auto-play, and reloads the list with the new place selected, which starts its
        /// listing.
        /// </summary>
        void AddPlace()
        {
            var dialog = new HomeShareWindow(null) { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.ResultId)) return;
            KeepSession(dialog);
            _pendingPlay = dialog.PlayFileName;
            ReloadPlaces(dialog.ResultKind, dialog.ResultId);
        }

        void EditPlace()
        {
            var row = SelectedPlace();
            if (row == null) return;
            var dialog = new HomeShareWindow(row.ToExisting(SecretFor(row))) { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.ResultId)) return;
            // The old key is removed first because the edited result may come back with another
            // kind or id; KeepSession then stores the entry under the new key if needed.
            _session.Remove(SessionKey(row.Kind, row.Id));
            KeepSession(dialog);
            _pendingPlay = dialog.PlayFileName;
            ReloadPlaces(dialog.ResultKind, dialog.ResultId);
        }

        /// <summary>
        /// Asks for confirmation, then removes the catalog entry and saved credentials for the
        /// row's kind; WebDAV and FTP also drop their session secrets. A listed exception shows a
        /// status and returns without reloading.
        /// </summary>
        void DeletePlace()
        {
            var row = SelectedPlace();
            if (row == null) return;
            if (!DarkNoticeWindow.Confirm(this, "打开远程连接",
                    "不再记住这个位置？已经保存的密码会从这台电脑删掉。", "删除", "取消")) return;
            try
            {
                if (row.Kind == HomeShareKind.Smb)
                {
                    SmbStores.OpenCatalog().Remove(row.Id);
                    SmbStores.OpenCredentials().Delete(row.Id);
                }
                else if (row.Kind == HomeShareKind.WebDav)
                {
                    WebDavStores.OpenCatalog().Remove(row.Id);
                    WebDavStores.OpenCredentials().Delete(row.Id);
                    WebDavSessionSecrets.Forget(row.Id);
                }
                else
                {
                    FtpStores.OpenCatalog().Remove(row.Id);
                    FtpStores.OpenCredentials().Delete(row.Id);
                    FtpSessionSecrets.Forget(row.Id);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                DialogKit.Status(_shell.Status, "没有删掉这个位置。", true);
                return;
            }
            // Clears the current place before reloading, so navigation does not refer to the
            // deleted entry; the reload then selects the first remaining place.
            _session.Remove(SessionKey(row.Kind, row.Id));
            ClearCurrent();
            ReloadPlaces(null, null);
        }

        /// <summary>
        /// Caches the secret only when the user entered one and chose not to remember it; otherwise
        /// any older cached entry is removed so SecretFor reads the store.
        /// </summary>
        void KeepSession(HomeShareWindow dialog)
        {
            if (string.IsNullOrEmpty(dialog.ResultId)) return;
            var key = SessionKey(dialog.ResultKind, dialog.ResultId!);
            if (!dialog.Remembered && dialog.EnteredSecret != null) _session[key] = dialog.EnteredSecret;
            else _session.Remove(key);
        }

        /// <summary>重新列出已经记住的位置，并认出这次刚改过的那一个。</summary>
        void ReloadPlaces(HomeShareKind? selectKind, string? selectId)
        {
            // Suppresses OpenSelectedPlace while rows are cleared and added, in SMB, WebDAV, FTP
            // order.
            _filling = true;
            _shell.Places.Items.Clear();
            int selectIndex = -1;
            try
            {
                foreach (var record in SmbStores.OpenCatalog().Shares)
                {
                    int index = _shell.Places.Items.Add(PlaceRow.From(record));
                    // Remembers the index of the row matching both kind and id, so the place just
                    // added or edited gets selected.
                    if (selectKind == HomeShareKind.Smb && record.Id == selectId) selectIndex = index;
                }
                foreach (var record in WebDavStores.OpenCatalog().Locations)
                {
                    // Only WebDAV locations whose normalized role is RoleNas appear here; other
                    // roles are skipped.
                    if (WebDavLocation.NormalizeRole(record.Role) != WebDavLocation.RoleNas) continue;
                    int index = _shell.Places.Items.Add(PlaceRow.From(record));
                    if (selectKind == HomeShareKind.WebDav && record.Id == selectId) selectIndex = index;
                }
                foreach (var record in FtpStores.OpenCatalog().Sites)
                {
                    int index = _shell.Places.Items.Add(PlaceRow.From(record));
                    if (selectKind == HomeShareKind.Ftp && record.Id == selectId) selectIndex = index;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                // On a store error the list may be partly filled and nothing is selected, so no
                // listing starts and the pending auto-play is dropped.
                _filling = false;
                _pendingPlay = null;
                DialogKit.Status(_shell.Status, "读不了已保存的位置。", true);
                return;
            }
            _filling = false;
            UpdatePlaceButtons();

            if (_shell.Places.Items.Count == 0)
            {
                _pendingPlay = null;
                // ClearFiles also bumps the generation, so a listing of a place that is gone is
                // ignored.
                ClearFiles(HomeShareLocation.EmptyList);
                return;
            }
            // This assignment raises SelectionChanged with _filling false, which runs
            // OpenSelectedPlace; without a match the first place opens.
            _shell.Places.SelectedIndex = selectIndex >= 0 ? selectIndex : 0;
        }

        /// <summary>
        /// Starts each kind at its root: SMB at the record's target, WebDAV at relative "", FTP at
        /// the endpoint's StartPath. An invalid target or endpoint empties the file pane through
        /// ClearFiles, which also resets _currentPlace.
        /// </summary>
        void OpenSelectedPlace()
        {
            UpdatePlaceButtons();
            var row = SelectedPlace();
            if (row == null) return;
            _currentPlace = row;
            if (row.Kind == HomeShareKind.Smb)
            {
                if (!row.Smb!.TryTarget(out var root, out string? rootError))
                {
                    ClearFiles("");
                    DialogKit.Status(_shell.Status, rootError, true);
                    return;
                }
                ListSmb(root);
                return;
            }
            if (row.Kind == HomeShareKind.WebDav)
            {
                _webDavRelative = "";
                ListWebDav();
                return;
            }
            if (!row.Ftp!.TryEndpoint(out var endpoint, out string? endpointError))
            {
                ClearFiles("");
                DialogKit.Status(_shell.Status, endpointError, true);
                return;
            }
            _ftpPath = endpoint!.StartPath;
            ListFtp();
        }

        /// <summary>
        /// At the root TryParent fails and nothing happens; only the branch matching the current
        /// kind can list.
        /// </summary>
        void GoUp()
        {
            if (_currentPlace == null) return;
            if (_currentPlace.Kind == HomeShareKind.Smb
                && _smbPath != null && SmbLocation.TryParent(_smbPath, out var folder))
            {
                ListSmb(folder);
                return;
            }
            if (_currentPlace.Kind == HomeShareKind.WebDav
                && WebDavLocation.TryParent(_webDavRelative, out string parent))
            {
                _webDavRelative = parent;
                ListWebDav();
                return;
            }
            if (_currentPlace.Kind == HomeShareKind.Ftp
                && FtpLocation.TryParent(_ftpPath, out string ftpParent))
            {
                _ftpPath = ftpParent;
                ListFtp();
            }
        }

        void ListSmb(SmbTarget target)
        {
            // Capturing the new generation lets ApplyList tell this result from those of earlier
            // requests.
            int generation = ++_generation;
            _smbPath = target;
            _shell.Path.Text = target.ToUnc();
            _shell.Up.IsEnabled = SmbLocation.TryParent(target, out _);
            PrepareList();
            var secret = SecretFor(_currentPlace);
            // A secret with an empty username yields null for both username and password, so no
            // credentials are passed; a password is only sent with a username.
            string? username = secret?.Username.Length > 0 ? secret.Username : null;
            string? password = username == null ? null : secret!.Password;
            SetBusy(true);
            DialogKit.Status(_shell.Status, "正在读取...");

            // The task is not awaited; its only output is the posted ApplyList call, which runs on
            // the UI thread.
            _ = Task.Run(() =>
            {
                // Runs off the UI thread with a 20 second timeout; failure comes back as ok false
                // plus listError.
                bool ok = WindowsSmbSession.TryList(target, username, password, TimeSpan.FromSeconds(20),
                    out IReadOnlyList<SmbEntry>? entries, out string? listError, out bool truncated);
                var rows = new List<FileRow>();
                if (ok && entries != null) foreach (var entry in entries)
                    rows.Add(new FileRow(entry.Name, entry.IsDirectory));
                Dispatcher.BeginInvoke(new Action(() =>
                    ApplyList(generation, ok, rows, listError, truncated)));
            });
        }

        void ListWebDav()
        {
            var row = _currentPlace?.WebDav;
            if (row == null) return;
            int generation = ++_generation;
            // The path bar shows the location root joined with the current relative path by
            // PlaceText.
            _shell.Path.Text = PlaceText(_currentPlace!);
            _shell.Up.IsEnabled = WebDavLocation.TryParent(_webDavRelative, out _);
            // The generation is already bumped, so a failure here still discards any earlier
            // listing in flight, and busy is never set.
            if (!row.TryCanonical(out string? canonical, out string? protocolError))
            {
                DialogKit.Status(_shell.Status, protocolError, true);
                return;
            }
            PrepareList();
            var secret = SecretFor(_currentPlace);
            // WebDAV gets empty strings rather than null when no secret is known.
            string username = secret?.Username ?? "";
            string password = secret?.Password ?? "";
            SetBusy(true);
            DialogKit.Status(_shell.Status, "正在读取...");
            // Copied into a local so navigation while the task runs cannot change the path being
            // read.
            string relative = _webDavRelative;

            _ = Task.Run(() =>
            {
                bool ok = WebDavSession.TryList(canonical!, relative, username, password, TimeSpan.FromSeconds(20),
                    out IReadOnlyList<WebDavListed>? items, out string? listError, out bool truncated);
                var rows = new List<FileRow>();
                if (ok && items != null) foreach (var item in items)
                    rows.Add(new FileRow(item.Name, item.IsDirectory, item.RelativePath));
                Dispatcher.BeginInvoke(new Action(() =>
                    ApplyList(generation, ok, rows, listError, truncated)));
            });
        }

        void ListFtp()
        {
            var row = _currentPlace?.Ftp;
            if (row == null) return;
            int generation = ++_generation;
            _shell.Path.Text = PlaceText(_currentPlace!);
            _shell.Up.IsEnabled = FtpLocation.TryParent(_ftpPath, out _);
            PrepareList();
            var site = row;
            var secret = SecretFor(_currentPlace);
            // The shared secret is converted to the FTP library's type; null means no credentials
            // are known.
            FtpSecret? ftpSecret = secret == null
                ? null
                : new FtpSecret { Username = secret.Username, Password = secret.Password };
            SetBusy(true);
            DialogKit.Status(_shell.Status, "正在读取...");
            // Copied for the same reason as the WebDAV relative path.
            string path = _ftpPath;

            _ = Task.Run(() =>
            {
                bool ok = FtpConnection.TryListSite(site, ftpSecret, path,
                    out IReadOnlyList<FtpEntry>? entries, out string? listError, out bool truncated);
                var rows = new List<FileRow>();
                if (ok && entries != null) foreach (var entry in entries)
                    rows.Add(new FileRow(entry.Name, entry.IsDirectory));
                Dispatcher.BeginInvoke(new Action(() =>
                    ApplyList(generation, ok, rows, listError, truncated)));
            });
        }

        /// <summary>
        /// Empties the pane and disables Play while a listing runs.
        /// </summary>
        void PrepareList()
        {
            _shell.Files.Items.Clear(); _shell.Play.IsEnabled = false;
        }

        void ApplyList(int generation, bool ok, IReadOnlyList<FileRow> rows, string? listError, bool truncated)
        {
            // Results of superseded requests are dropped entirely, including their busy reset,
            // because the newer request owns the busy state.
            if (_closed || generation != _generation) return;
            SetBusy(false);
            _shell.Files.Items.Clear();
            if (!ok)
            {
                // A failed listing cancels auto-play and shows the listing's error, or a generic
                // message when none came back.
                _pendingPlay = null;
                DialogKit.Status(_shell.Status, string.IsNullOrEmpty(listError) ? "读不了这个文件夹。" : listError, true);
                return;
            }
            foreach (var row in rows) _shell.Files.Items.Add(row);
            // The pending name is taken and cleared first, so it is used at most once whether or
            // not it matches.
            string? pending = _pendingPlay; _pendingPlay = null;
            // Matches only files, ignoring case, e.g. pending "Film.MKV" selects row "film.mkv".
            // SetBusy(false) ran above, so PlaySelected is not blocked by _busy.
            if (!string.IsNullOrEmpty(pending))
                foreach (var item in _shell.Files.Items)
                    if (item is FileRow row && !row.Directory
                        && string.Equals(row.Name, pending, StringComparison.OrdinalIgnoreCase))
                    { _shell.Files.SelectedItem = row; PlaySelected(); return; }
            // The truncated flag comes from the listing call; the empty-folder message covers a
            // successful listing with no rows.
            if (truncated) DialogKit.Status(_shell.Status, "只显示前 2000 项。");
            else if (_shell.Files.Items.Count == 0) DialogKit.Status(_shell.Status, "这个文件夹里没有可播放的影片。");
            else DialogKit.Status(_shell.Status, "");
        }

        /// <summary>
        /// A folder row navigates within the current kind and a file row plays; SMB and FTP build
        /// the child path from Name, while WebDAV uses RelativePath when present.
        /// </summary>
        void OpenFileRow()
        {
            if (_shell.Files.SelectedItem is not FileRow row || _currentPlace == null) return;
            if (row.Directory)
            {
                if (_currentPlace.Kind == HomeShareKind.Smb)
                {
                    if (!SmbLocation.TryChild(_smbPath, row.Name, out var child, out string? childError))
                    {
                        DialogKit.Status(_shell.Status, childError, true);
                        return;
                    }
                    ListSmb(child!);
                }
                else if (_currentPlace.Kind == HomeShareKind.WebDav)
                {
                    _webDavRelative = row.RelativePath ?? row.Name;
                    ListWebDav();
                }
                else
                {
                    if (!FtpLocation.TryChild(_ftpPath, row.Name, out string? child, out string? childError))
                    {
                        DialogKit.Status(_shell.Status, childError, true);
                        return;
                    }
                    _ftpPath = child!;
                    ListFtp();
                }
                return;
            }
            PlaySelected();
        }

        void PlaySelected()
        {
            // Ignored while busy, for folders, or with no current place.
            if (_busy || _shell.Files.SelectedItem is not FileRow row
                || row.Directory || _currentPlace == null) return;
            if (_currentPlace.Kind == HomeShareKind.Smb)
            {
                if (!SmbLocation.TryChild(_smbPath, row.Name, out var file, out string? fileError))
                {
                    DialogKit.Status(_shell.Status, fileError, true);
                    return;
                }
                // SMB returns a UNC path, and setting DialogResult closes the window.
                SelectedUnc = file!.ToUnc();
                SelectedName = row.Name;
                DialogResult = true;
                return;
            }
            if (_currentPlace.Kind == HomeShareKind.WebDav)
            {
                // An empty RelativePath falls back to Name, as in navigation.
                string relative = string.IsNullOrEmpty(row.RelativePath) ? row.Name : row.RelativePath;
                if (!WebDavLocation.TryPlaylistSource(_currentPlace.Id, relative,
                        out string? source, out string? sourceError))
                {
                    DialogKit.Status(_shell.Status, sourceError, true);
                    return;
                }
                SelectedSource = source;
                SelectedName = row.Name;
                DialogResult = true;
                return;
            }
            // The endpoint is rebuilt only to get the protocol for the play URI.
            if (!_currentPlace.Ftp!.TryEndpoint(out var endpoint, out string? endpointError))
            {
                DialogKit.Status(_shell.Status, endpointError, true);
                return;
            }
            if (!FtpLocation.TryChild(_ftpPath, row.Name, out string? childPath, out string? childError))
            {
                DialogKit.Status(_shell.Status, childError, true);
                return;
            }
            SelectedSource = FtpLocation.ToPlayUri(endpoint!.Protocol, _currentPlace.Id, childPath!);
            SelectedName = row.Name;
            DialogResult = true;
        }

        /// <summary>
        /// Enter opens the selected row like a double-click; marking it handled stops the list from
        /// processing it further.
        /// </summary>
        void FileKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            OpenFileRow();
        }

        /// <summary>
        /// Play is enabled only when not busy and a file, not a folder, is selected.
        /// </summary>
        void UpdatePlayButton() =>
            _shell.Play.IsEnabled = !_busy
                && _shell.Files.SelectedItem is FileRow row && !row.Directory;

        /// <summary>
        /// Edit and Delete need a selected place and no listing in progress.
        /// </summary>
        void UpdatePlaceButtons()
        {
            bool has = SelectedPlace() != null;
            _shell.Edit.IsEnabled = has && !_busy;
            _shell.Delete.IsEnabled = has && !_busy;
        }

        PlaceRow? SelectedPlace() => _shell.Places.SelectedItem as PlaceRow;

        /// <summary>
        /// Looks in order at the session cache, then per kind: SMB saved credentials; WebDAV
        /// session secrets before saved credentials; FTP through FtpPlayback.SecretFor. Returns
        /// null when nothing is found or a store read fails, the latter with a status message.
        /// </summary>
        HomeShareSecret? SecretFor(PlaceRow? row)
        {
            if (row == null) return null;
            string key = SessionKey(row.Kind, row.Id);
            if (_session.TryGetValue(key, out var cached)) return cached;
            try
            {
                if (row.Kind == HomeShareKind.Smb &&
                    SmbStores.OpenCredentials().TryLoad(row.Id, out var stored))
                    return new HomeShareSecret { Username = stored.Username, Password = stored.Password };
                if (row.Kind == HomeShareKind.WebDav)
                {
                    if (WebDavSessionSecrets.TryGet(row.Id, out var pending))
                        return new HomeShareSecret { Username = pending.Username, Password = pending.Password };
                    if (WebDavStores.OpenCredentials().TryLoad(row.Id, out var saved))
                        return new HomeShareSecret { Username = saved.Username, Password = saved.Password };
                }
                if (row.Kind == HomeShareKind.Ftp)
                {
                    var secret = FtpPlayback.SecretFor(row.Id);
                    if (secret != null)
                        return new HomeShareSecret { Username = secret.Username, Password = secret.Password };
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                DialogKit.Status(_shell.Status, "读不了已经保存的密码。", true);
            }
            return null;
        }

        /// <summary>
        /// Restores the initial browsing state: no place, no SMB folder, WebDAV root, FTP "/".
        /// </summary>
        void ClearCurrent()
        {
            _currentPlace = null; _smbPath = null;
            _webDavRelative = ""; _ftpPath = "/";
        }

        void ClearFiles(string message)
        {
            // Invalidates any listing still running before the pane is reset.
            _generation++;
            ClearCurrent();
            _shell.Files.Items.Clear();
            _shell.Path.Text = "选择左边的位置";
            _shell.Up.IsEnabled = false;
            _shell.Play.IsEnabled = false;
            DialogKit.Status(_shell.Status, message);
        }

        /// <summary>
        /// Close stays enabled while busy, so the user can leave during a slow listing; OnClosed
        /// then invalidates the result.
        /// </summary>
        void SetBusy(bool busy)
        {
            _busy = busy;
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
            _shell.Add.IsEnabled = !busy;
            _shell.Places.IsEnabled = !busy;
            _shell.Files.IsEnabled = !busy;
            // Up is enabled only when idle and a parent folder exists.
            _shell.Up.IsEnabled = !busy && CanGoUp();
            UpdatePlaceButtons();
            UpdatePlayButton();
            _shell.Close.IsEnabled = true;
        }

        /// <summary>
        /// Mirrors GoUp's checks without navigating; false when no place is open.
        /// </summary>
        bool CanGoUp()
        {
            if (_currentPlace == null) return false;
            if (_currentPlace.Kind == HomeShareKind.Smb)
                return _smbPath != null && SmbLocation.TryParent(_smbPath, out _);
            return _currentPlace.Kind == HomeShareKind.WebDav
                ? WebDavLocation.TryParent(_webDavRelative, out _)
                : FtpLocation.TryParent(_ftpPath, out _);
        }

        /// <summary>
        /// WebDAV joins the formatted root and relative path with exactly one slash, e.g. a root
        /// ending in "/" and relative "/Movies" give the root followed by "Movies". FTP formats the
        /// endpoint with the current path; anything else, or an invalid FTP endpoint, shows the
        /// stored Address.
        /// </summary>
        string PlaceText(PlaceRow row)
        {
            if (row.Kind == HomeShareKind.WebDav && row.WebDav != null)
            {
                string root = HomeShareLocation.Format(row.WebDav);
                if (string.IsNullOrEmpty(_webDavRelative)) return root;
                return root.TrimEnd('/') + "/" + _webDavRelative.TrimStart('/');
            }
            if (row.Kind == HomeShareKind.Ftp && row.Ftp != null &&
                row.Ftp.TryEndpoint(out var endpoint, out _))
                return HomeShareLocation.FormatFtp(endpoint!.Protocol, endpoint.Host,
                    endpoint.Port, _ftpPath, endpoint.Ftps);
            return row.Address;
        }

        /// <summary>
        /// Kind prints as its enum member name, so an SMB row with id "a1" gives "Smb:a1", and
        /// equal ids of different kinds get different keys.
        /// </summary>
        static string SessionKey(HomeShareKind kind, string id) => kind + ":" + id;
    }
}
