/*
 * A dialog that lists saved FTP/SFTP sites, browses the chosen site's folders on a background
 * task, and returns a playable URI and a name for the file the user picks. Site rows come from the
 * catalog store, and selecting one lists its start path. Folder rows move down and the Up button
 * moves up through FtpLocation path helpers. A generation counter ties each background listing to
 * the request that started it, so late results, or results that arrive after closing, are dropped.
 * Secrets typed but not remembered stay in memory for the window's life and win over stored ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Views;

internal sealed class FtpBrowserWindow : DarkDialogWindow
{
    private readonly BrowserShell _shell;
    /// <summary>
    /// Keyed by site id with ordinal comparison. It holds a secret only when the user entered one
    /// without choosing to remember it.
    /// </summary>
    private readonly Dictionary<string, FtpSecret> _session = new(StringComparer.Ordinal);
    private FtpSiteRecord? _currentSite;
    private string _currentPath = "/";
    /// <summary>
    /// Incremented by each listing, by ClearFiles and on close. ApplyList ignores any result whose
    /// captured value no longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set while ReloadSites rebuilds the list, so clearing and adding rows does not start a
    /// listing through Places.SelectionChanged.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// True while a listing runs. It disables site editing, Play and navigation until the result is
    /// applied.
    /// </summary>
    private bool _busy;
    private bool _closed;

    public FtpBrowserWindow()
    {
        _shell = DialogKit.Browser(this, "FTP/SFTP", "添加家里的 FTP 或 SFTP。不登录也能看。");
        _shell.Path.Text = "选择左边的站点";
        _shell.Places.SelectionChanged += (_, _) =>
        {
            if (!_filling) OpenSelectedSite();
        };
        _shell.Add.Click += (_, _) => AddSite();
        _shell.Edit.Click += (_, _) => EditSite();
        _shell.Delete.Click += (_, _) => DeleteSite();
        _shell.Up.Click += (_, _) => GoUp();
        _shell.Files.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left) OpenFileRow();
        };
        _shell.Files.SelectionChanged += (_, _) => UpdatePlayButton();
        _shell.Files.PreviewKeyDown += FileKeyDown;
        _shell.Play.Click += (_, _) => PlaySelected();
        _shell.Close.Click += (_, _) => DialogResult = false;
        // Passing null selects the first saved site, if there is one.
        Loaded += (_, _) => ReloadSites(null);
    }

    public string? SelectedUri { get; private set; }
    public string? SelectedName { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // Together with _closed, this makes any pending ApplyList return without touching the
        // controls.
        _generation++;
        base.OnClosed(e);
    }

    private void AddSite()
    {
        var dialog = new FtpSiteWindow(null, null) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultRecord is null) return;
        KeepSession(dialog);
        ReloadSites(dialog.ResultRecord.Id);
    }

    private void EditSite()
    {
        var site = SelectedSite();
        if (site is null) return;
        var dialog = new FtpSiteWindow(site, SecretFor(site.Id)) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultRecord is null) return;
        // Drops the old in-memory secret first, so an edit that now remembers the password, or
        // gives none, does not leave a stale one behind.
        _session.Remove(site.Id);
        KeepSession(dialog);
        ReloadSites(dialog.ResultRecord.Id);
    }

    private void DeleteSite()
    {
        var site = SelectedSite();
        if (site is null) return;
        if (!DarkNoticeWindow.Confirm(
                this,
                "FTP/SFTP",
                "不再记住这个站点？已经保存的密码会从这台电脑删掉。",
                "删除",
                "取消")) return;
        // Both stores are changed in one try. Any of the listed exceptions reports failure and
        // leaves the window's secrets and current site as they were.
        try
        {
            FtpStores.OpenCatalog().Remove(site.Id);
            FtpStores.OpenCredentials().Delete(site.Id);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            DialogKit.Status(_shell.Status, "没有删掉这个站点。", true);
            return;
        }

        _session.Remove(site.Id);
        // Clears the site from FtpSessionSecrets as well as from this window's own map.
        FtpSessionSecrets.Forget(site.Id);
        _currentSite = null;
        ReloadSites(null);
    }

    private void KeepSession(FtpSiteWindow dialog)
    {
        if (dialog.ResultRecord is null) return;
        if (dialog.Remembered || dialog.EnteredSecret is null) _session.Remove(dialog.ResultRecord.Id);
        else _session[dialog.ResultRecord.Id] = dialog.EnteredSecret;
    }

    /// <summary>
    /// Rebuilds the site list and selects the row with selectId, or else the first row. Setting
    /// SelectedIndex after _filling is cleared is what triggers OpenSelectedSite. An empty catalog
    /// clears the file pane instead.
    /// </summary>
    private void ReloadSites(string? selectId)
    {
        _filling = true;
        _shell.Places.Items.Clear();

        var savedIndex = -1;
        try
        {
            foreach (var site in FtpStores.OpenCatalog().Sites)
            {
                var index = _shell.Places.Items.Add(new SiteRow(site));
                // savedIndex stays -1 when selectId is null or not found, so the first row is
                // selected.
                if (selectId is not null && site.Id == selectId) savedIndex = index;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _filling = false;
            DialogKit.Status(_shell.Status, "读不了已保存的站点。", true);
            return;
        }

        _filling = false;
        UpdateSiteButtons();
        if (_shell.Places.Items.Count == 0)
        {
            ClearFiles("添加家里的 FTP 或 SFTP。不登录也能看。");
            return;
        }
        _shell.Places.SelectedIndex = savedIndex >= 0 ? savedIndex : 0;
    }

    private void OpenSelectedSite()
    {
        UpdateSiteButtons();
        var site = SelectedSite();
        if (site is null) return;
        // The endpoint is checked before listing. An invalid site shows its error and leaves
        // _currentSite unchanged.
        if (!site.TryEndpoint(out _, out var error))
        {
            DialogKit.Status(_shell.Status, error, true);
            return;
        }
        _currentSite = site;
        // An empty StartPath means the root, "/".
        ListDirectory(site.StartPath.Length == 0 ? "/" : site.StartPath);
    }

    private void GoUp()
    {
        if (FtpLocation.TryParent(_currentPath, out var parent)) ListDirectory(parent);
    }

    private void ListDirectory(string path)
    {
        if (_currentSite is null) return;
        // The local copy travels with the background result so ApplyList can tell whether this
        // request is still the latest.
        var generation = ++_generation;
        _currentPath = path;
        _shell.Path.Text = PlaceText(_currentSite, path);
        _shell.Up.IsEnabled = FtpLocation.TryParent(path, out _);
        _shell.Files.Items.Clear();
        _shell.Play.IsEnabled = false;
        // Site and secret are read on the UI thread, so the background task does not depend on
        // fields that may change meanwhile.
        var site = _currentSite;
        var secret = SecretFor(site.Id);
        SetBusy(true);
        DialogKit.Status(_shell.Status, "正在读取...", false);

        Task.Run(() =>
        {
            var ok = FtpConnection.TryListSite(site, secret, path, out var entries, out var listError, out var truncated);
            // The result is marshalled back to the UI thread, because WPF controls may only be
            // touched there.
            Dispatcher.BeginInvoke(() => ApplyList(generation, ok, entries, listError, truncated));
        });
    }

    private void ApplyList(int generation, bool ok, IReadOnlyList<FtpEntry>? entries, string listError, bool truncated)
    {
        // Example: the user selects site A (generation 1), then site B (generation 2). A's result
        // arrives carrying 1 while _generation is 2, so it is ignored. Stale results also skip
        // SetBusy(false); the newer request clears busy itself.
        if (_closed || generation != _generation) return;
        SetBusy(false);
        _shell.Files.Items.Clear();
        if (!ok)
        {
            DialogKit.Status(_shell.Status, string.IsNullOrEmpty(listError) ? "读不了这个文件夹。" : listError, true);
            return;
        }
        if (entries is not null)
        {
            foreach (var entry in entries)
                _shell.Files.Items.Add(new FileRow(entry.Name, entry.IsDirectory));
        }
        // The truncation notice takes precedence over the empty-folder notice. The limit is the
        // one stated in the message text.
        if (truncated) DialogKit.Status(_shell.Status, "只显示前 2000 项。", false);
        else if (_shell.Files.Items.Count == 0) DialogKit.Status(_shell.Status, "这个文件夹里没有可播放的影片。", false);
        else DialogKit.Status(_shell.Status, "", false);
    }

    private void OpenFileRow()
    {
        if (_shell.Files.SelectedItem is not FileRow row || _currentSite is null) return;
        if (row.Directory)
        {
            // For a folder row, TryChild builds the child path and the folder is listed. A failure
            // shows TryChild's error instead.
            if (FtpLocation.TryChild(_currentPath, row.Name, out var child, out var childError)) ListDirectory(child);
            else DialogKit.Status(_shell.Status, childError, true);
            return;
        }
        PlaySelected();
    }

    private void PlaySelected()
    {
        // Guarded again because Enter and double-click reach this method without going through the
        // Play button's enabled state.
        if (_busy || _shell.Files.SelectedItem is not FileRow row || row.Directory || _currentSite is null) return;
        var site = _currentSite;
        if (!site.TryEndpoint(out var endpoint, out var endpointError))
        {
            DialogKit.Status(_shell.Status, endpointError, true);
            return;
        }
        if (!FtpLocation.TryChild(_currentPath, row.Name, out var filePath, out var pathError))
        {
            DialogKit.Status(_shell.Status, pathError, true);
            return;
        }
        // The URI is built from the endpoint protocol, the site id and the file path. Setting
        // DialogResult to true then closes the dialog, and the caller reads SelectedUri and
        // SelectedName.
        SelectedUri = FtpLocation.ToPlayUri(endpoint.Protocol, site.Id, filePath);
        SelectedName = row.Name;
        DialogResult = true;
    }

    private void FileKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the list control does not also act on Enter.
        e.Handled = true;
        OpenFileRow();
    }

    private void UpdatePlayButton()
    {
        _shell.Play.IsEnabled = !_busy && _shell.Files.SelectedItem is FileRow { Directory: false };
    }

    private void UpdateSiteButtons()
    {
        var hasSite = SelectedSite() is not null;
        _shell.Edit.IsEnabled = hasSite && !_busy;
        _shell.Delete.IsEnabled = hasSite && !_busy;
    }

    private FtpSiteRecord? SelectedSite()
    {
        return _shell.Places.SelectedItem is SiteRow row ? row.Record : null;
    }

    private FtpSecret? SecretFor(string id)
    {
        // An in-memory secret from this window wins over the one FtpPlayback returns for the id.
        return _session.TryGetValue(id, out var secret) ? secret : FtpPlayback.SecretFor(id);
    }

    private void ClearFiles(string message)
    {
        // Bumping the generation discards any listing still in flight for the site being cleared.
        _generation++;
        _currentSite = null;
        _currentPath = "/";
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
        _shell.Up.IsEnabled = !busy && FtpLocation.TryParent(_currentPath, out _);
        UpdateSiteButtons();
        UpdatePlayButton();
        // Close stays enabled while busy, so the user can leave mid-listing. OnClosed then
        // invalidates the pending result.
        _shell.Close.IsEnabled = true;
    }

    private static string PlaceText(FtpSiteRecord site, string path)
    {
        // The Ftps flag replaces the protocol name in the displayed address.
        var protocol = site.Ftps ? "ftps" : site.Protocol;
        return protocol + "://" + site.Host + ":" + site.Port + path;
    }

    private sealed class SiteRow
    {
        public SiteRow(FtpSiteRecord record)
        {
            Record = record;
        }

        public FtpSiteRecord Record { get; }

        public override string ToString()
        {
            // Falls back to the host when the display name is blank.
            return string.IsNullOrWhiteSpace(Record.DisplayName) ? Record.Host : Record.DisplayName;
        }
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
        {
            // A trailing " /" marks folders in the displayed text, while Name stays the bare name
            // used for paths.
            return Directory ? Name + " /" : Name;
        }
    }
}
