/*
 * A modal dialog that lists the saved WebDAV places of one role and browses their folders.
 * Choosing a place sets _currentPlace, and _relative then tracks the folder beneath it. Each
 * listing runs on a background task and comes back through the dispatcher. _generation is a
 * counter that lets a stale reply be thrown away. Logins come first from the window's own
 * _session, then from the process-wide cache, then from the credential store. Picking a file
 * stores SelectedSource and SelectedName and closes the dialog with true.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

/// <summary>Lists the saved WebDAV places of one role and browses their folders.
/// A picked file becomes a source the playlist already understands.</summary>
internal sealed class WebDavBrowserWindow : DarkDialogWindow
{
    /// <summary>
    /// The controls built by DialogKit.Browser; every handler below works on these.
    /// </summary>
    private readonly BrowserShell _shell;
    private readonly string _role;
    private readonly string _intro;
    /// <summary>
    /// Logins typed into an add or edit dialog without "remember", keyed by place id. They live
    /// only as long as this window, and SecretFor checks them first.
    /// </summary>
    private readonly Dictionary<string, WebDavSecret> _session = new();
    /// <summary>
    /// Null means no place is open, and ListDirectory then does nothing.
    /// </summary>
    private WebDavLocationRecord? _currentPlace;
    /// <summary>
    /// Folder path under the place's BaseUrl with no leading slash, where "" is the root. For
    /// example, "movies/2020" lists BaseUrl + "/movies/2020".
    /// </summary>
    private string _relative = "";
    /// <summary>
    /// Raised by each listing, by ClearFiles and on close. ApplyList drops any reply whose captured
    /// number no longer matches, so a slow answer for an old folder cannot overwrite a newer one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while Reload refills the Places list, so the SelectionChanged events from Clear and Add
    /// do not start listings.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// True while a listing is running; it blocks Play and the place buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set on close so that dispatcher callbacks arriving later do nothing.
    /// </summary>
    private bool _closed;

    public WebDavBrowserWindow(string role)
    {
        // Normalized so that Reload can compare it with each record's normalized role.
        _role = WebDavLocation.NormalizeRole(role);
        var domestic = _role == WebDavLocation.RoleAlist;
        _intro = domestic
            ? "看看不自带网盘。添加你的 Alist 或 OpenList。"
            : "添加家里的 WebDAV。不登录也能看。";
        _shell = DialogKit.Browser(this, domestic ? "国内网盘" : "WebDAV", _intro);
        _shell.Path.Text = "选择左边的站点";

        _shell.Places.SelectionChanged += (_, _) => { if (!_filling) OpenSelected(); };
        _shell.Add.Click += (_, _) => AddPlace();
        _shell.Edit.Click += (_, _) => EditPlace();
        _shell.Delete.Click += (_, _) => DeletePlace();
        _shell.Up.Click += (_, _) => GoUp();
        // Only a left double-click opens a row; other buttons are ignored.
        _shell.Files.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left) OpenFileRow();
        };
        _shell.Files.SelectionChanged += (_, _) => UpdatePlayButton();
        _shell.Files.PreviewKeyDown += FileKeyDown;
        _shell.Play.Click += (_, _) => PlaySelected();
        _shell.Close.Click += (_, _) => DialogResult = false;
        // The place list is first filled once the window has loaded, which selects the first row
        // and starts its listing.
        Loaded += (_, _) => Reload(null);
    }

    /// <summary>
    /// Set only by PlaySelected, just before DialogResult = true; otherwise it stays null.
    /// </summary>
    public string? SelectedSource { get; private set; }

    public string? SelectedName { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // Bumping the counter here as well makes any listing still in flight fail the generation
        // check.
        _generation++;
        base.OnClosed(e);
    }

    private void AddPlace()
    {
        var dialog = new WebDavLocationWindow(null, null, _role) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultRecord == null)
            return;
        // The secret is stored before Reload, because the reload selects the new place and its
        // first listing looks the secret up straight away.
        KeepSession(dialog);
        Reload(dialog.ResultRecord.Id);
    }

    private void EditPlace()
    {
        var record = SelectedPlace();
        if (record == null)
            return;
        // The current secret is passed in so the dialog can reuse the saved password when the
        // field is left blank.
        var dialog = new WebDavLocationWindow(record, SecretFor(record.Id), record.Role) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultRecord == null)
            return;
        // The old entry is dropped by the old id, because the dialog may return a different id
        // when the edit merges into an existing place.
        _session.Remove(record.Id);
        KeepSession(dialog);
        Reload(dialog.ResultRecord.Id);
    }

    private void DeletePlace()
    {
        var record = SelectedPlace();
        if (record == null)
            return;
        bool domestic = _role == WebDavLocation.RoleAlist;
        string title = domestic ? "国内网盘" : "WebDAV";
        string message = domestic
            ? "不再记住这个国内网盘？已经保存的密码会从这台电脑删掉。"
            : "不再记住这个 WebDAV？已经保存的密码会从这台电脑删掉。";
        if (!DarkNoticeWindow.Confirm(this, title, message, "删除", "取消"))
            return;
        try
        {
            // Catalog entry, stored credentials and the process cache are removed in that order.
            // An exception at any step skips the rest, and the window state is left unchanged.
            WebDavStores.OpenCatalog().Remove(record.Id);
            WebDavStores.OpenCredentials().Delete(record.Id);
            WebDavSessionSecrets.Forget(record.Id);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            DialogKit.Status(_shell.Status, "没有删掉这个站点。", true);
            return;
        }
        _session.Remove(record.Id);
        _currentPlace = null;
        _relative = "";
        Reload(null);
    }

    private void KeepSession(WebDavLocationWindow dialog)
    {
        if (dialog.ResultRecord == null)
            return;
        // A remembered login is already in the credential store and the process cache, so a
        // window-local copy is kept only for a login that was not remembered.
        if (!dialog.Remembered && dialog.EnteredSecret != null)
            _session[dialog.ResultRecord.Id] = dialog.EnteredSecret;
        else
            _session.Remove(dialog.ResultRecord.Id);
    }

    /// <summary>
    /// Rebuilds Places from the catalog, keeping only this role, then selects the row matching
    /// selectId or else the first row. Clear drops the selection, so setting SelectedIndex raises
    /// SelectionChanged, which leads to OpenSelected and a listing.
    /// </summary>
    private void Reload(string? selectId)
    {
        _filling = true;
        _shell.Places.Items.Clear();
        int select = -1;
        try
        {
            foreach (var place in WebDavStores.OpenCatalog().Locations)
            {
                if (WebDavLocation.NormalizeRole(place.Role) != _role)
                    continue;
                int index = _shell.Places.Items.Add(new PlaceRow(place));
                if (selectId != null && place.Id == selectId)
                    select = index;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Reset on the error path as well, or later selections would never open.
            _filling = false;
            DialogKit.Status(_shell.Status, _role == WebDavLocation.RoleAlist
                ? "读不了已保存的国内网盘。"
                : "读不了已保存的 WebDAV。", true);
            return;
        }
        _filling = false;
        UpdatePlaceButtons();
        if (_shell.Places.Items.Count == 0)
        {
            ClearFiles(_intro);
            return;
        }
        // If selectId is null or not found, for example after a delete, select is -1 and row 0 is
        // chosen.
        _shell.Places.SelectedIndex = select >= 0 ? select : 0;
    }

    private void OpenSelected()
    {
        UpdatePlaceButtons();
        var place = SelectedPlace();
        if (place == null)
            return;
        // The stored base URL is checked again before use. On failure only the status changes, and
        // the previously open place stays current.
        if (!place.TryCanonical(out _, out string? problem))
        {
            DialogKit.Status(_shell.Status, problem!, true);
            return;
        }
        _currentPlace = place;
        _relative = "";
        ListDirectory();
    }

    private void GoUp()
    {
        // TryParent fails at the root, so Up then does nothing.
        if (WebDavLocation.TryParent(_relative, out string parent))
        {
            _relative = parent;
            ListDirectory();
        }
    }

    private void ListDirectory()
    {
        if (_currentPlace == null)
            return;
        // Captured before the task starts; ApplyList compares it with the field when the reply
        // lands.
        int generation = ++_generation;
        // Shown in the path box only; the request itself uses canonical and relative separately.
        string url = _currentPlace.BaseUrl + (_relative.Length == 0 ? "" : "/" + _relative);
        _shell.Path.Text = url;
        _shell.Up.IsEnabled = WebDavLocation.TryParent(_relative, out _);
        _shell.Files.Items.Clear();
        _shell.Play.IsEnabled = false;

        var secret = SecretFor(_currentPlace.Id);
        // Copied into locals on the UI thread, so the background task reads no window fields.
        string username = secret?.Username ?? "";
        string password = secret?.Password ?? "";
        string canonical = _currentPlace.BaseUrl;
        string relative = _relative;
        SetBusy(true);
        DialogKit.Status(_shell.Status, "正在读取...", false);
        Task.Run(() =>
        {
            // Runs off the UI thread with a 20-second limit, and the result is marshalled back
            // with BeginInvoke.
            bool ok = WebDavSession.TryList(canonical, relative, username, password, TimeSpan.FromSeconds(20),
                out var entries, out string? message, out bool truncated);
            Dispatcher.BeginInvoke(() => ApplyList(generation, ok, entries, message, truncated));
        });
    }

    private void ApplyList(int generation, bool ok, IReadOnlyList<WebDavListed>? entries, string? message, bool truncated)
    {
        // A stale reply returns before SetBusy(false), because the newer listing now owns the busy
        // state.
        if (_closed || generation != _generation)
            return;
        SetBusy(false);
        _shell.Files.Items.Clear();
        if (!ok)
        {
            DialogKit.Status(_shell.Status, string.IsNullOrEmpty(message) ? "读不了这个文件夹。" : message!, true);
            return;
        }
        if (entries != null)
        {
            foreach (var entry in entries)
                _shell.Files.Items.Add(new FileRow(entry));
        }
        // A truncated listing takes precedence over the empty-folder note.
        if (truncated)
            DialogKit.Status(_shell.Status, "只显示前 2000 项。", false);
        else if (_shell.Files.Items.Count == 0)
            DialogKit.Status(_shell.Status, "这个文件夹里没有可播放的影片。", false);
        else
            DialogKit.Status(_shell.Status, "", false);
    }

    private void OpenFileRow()
    {
        if (_shell.Files.SelectedItem is not FileRow row)
            return;
        if (row.Entry.IsDirectory)
        {
            // A folder row replaces the relative path with the entry's own RelativePath rather
            // than appending to it.
            _relative = row.Entry.RelativePath;
            ListDirectory();
            return;
        }
        PlaySelected();
    }

    private void PlaySelected()
    {
        // Any of these cases (busy, no file row, a folder row or no open place) makes Play a
        // no-op, whether it came from the button, a double-click or Enter.
        if (_busy || _shell.Files.SelectedItem is not FileRow row || row.Entry.IsDirectory
            || _currentPlace == null)
            return;
        // Only the place id and the entry's relative path are passed in to build the playlist
        // source.
        if (!WebDavLocation.TryPlaylistSource(_currentPlace.Id, row.Entry.RelativePath, out string source,
                out string? problem))
        {
            DialogKit.Status(_shell.Status, problem!, true);
            return;
        }
        SelectedSource = source;
        SelectedName = row.Entry.Name;
        DialogResult = true;
    }

    private void FileKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marked handled so the list does not also process Enter itself.
        e.Handled = true;
        OpenFileRow();
    }

    private void UpdatePlayButton()
    {
        // The same rule as the guard in PlaySelected, so the button is enabled only when a click
        // would do something.
        _shell.Play.IsEnabled = !_busy && _shell.Files.SelectedItem is FileRow row && !row.Entry.IsDirectory;
    }

    private void UpdatePlaceButtons()
    {
        bool hasPlace = SelectedPlace() != null;
        _shell.Edit.IsEnabled = hasPlace && !_busy;
        _shell.Delete.IsEnabled = hasPlace && !_busy;
    }

    private WebDavLocationRecord? SelectedPlace()
    {
        return _shell.Places.SelectedItem is PlaceRow row ? row.Record : null;
    }

    /// <summary>
    /// Lookup order is window session, then process cache, then stored credentials. A store read
    /// error shows a status and returns null, so the listing then goes ahead without a login.
    /// </summary>
    private WebDavSecret? SecretFor(string id)
    {
        if (_session.TryGetValue(id, out var session))
            return session;
        if (WebDavSessionSecrets.TryGet(id, out var cached))
            return cached;
        try
        {
            if (WebDavStores.OpenCredentials().TryLoad(id, out var saved))
                return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            DialogKit.Status(_shell.Status, "读不了已经保存的密码。", true);
        }
        return null;
    }

    private void ClearFiles(string message)
    {
        // Raised so that any listing still in flight is discarded.
        _generation++;
        _currentPlace = null;
        _relative = "";
        _shell.Files.Items.Clear();
        _shell.Path.Text = "选择左边的站点";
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
        _shell.Up.IsEnabled = !busy && WebDavLocation.TryParent(_relative, out _);
        UpdatePlaceButtons();
        UpdatePlayButton();
        // Close stays enabled during a listing, so the user can always leave; closing raises the
        // generation.
        _shell.Close.IsEnabled = true;
    }

    /// <summary>
    /// Wraps a record for the Places list, which shows ToString: the display name, or the base URL
    /// when the name is blank.
    /// </summary>
    private sealed class PlaceRow(WebDavLocationRecord record)
    {
        public WebDavLocationRecord Record { get; } = record;

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Record.DisplayName) ? Record.BaseUrl : Record.DisplayName;
        }
    }

    /// <summary>
    /// Wraps a listed entry for the Files list; a trailing "/" marks folders.
    /// </summary>
    private sealed class FileRow(WebDavListed entry)
    {
        public WebDavListed Entry { get; } = entry;

        public override string ToString()
        {
            return Entry.IsDirectory ? Entry.Name + "/" : Entry.Name;
        }
    }
}
