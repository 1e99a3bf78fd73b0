/*
 * Lists and checks files on Windows shares. Connect first registers a saved login with
 * WNetAddConnection2, and the folder is then read as a UNC path on a worker task that the caller
 * waits on for at most the timeout. Restore reconnects remembered shares from the SMB catalog and
 * credential store: all of them at start, or the one a UNC path points at before it plays. Listing
 * reuses FtpLocation's entry cap and visibility filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

public sealed class SmbEntry
{
    public string Name { get; init; } = "";
    public bool IsDirectory { get; init; }
}

/// <summary>
/// Windows file sharing: a share is connected with the saved user and password through the
/// Windows network API, then read as an ordinary UNC folder. Every call is bounded by a timeout.
/// </summary>
public static class WindowsSmbSession
{
    const int ResourceTypeDisk = 1;
    /// <summary>
    /// Both codes mean a connection to the share already exists, so Connect treats them as usable.
    /// </summary>
    const int ErrorSessionCredentialConflict = 1219;
    const int ErrorAlreadyAssigned = 85;

    /// <summary>
    /// Fields follow the Windows NETRESOURCE layout in order; only Type and RemoteName are set
    /// here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class NetResource
    {
        public int Scope;
        public int Type = ResourceTypeDisk;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(NetResource resource, string? password, string? username, int flags);

    public static bool TryList(SmbTarget target, string? username, string? password, TimeSpan timeout,
        out IReadOnlyList<SmbEntry>? entries, out string? error, out bool truncated)
    {
        entries = null;
        truncated = false;
        // share is the \\host\share root that Windows connects to; folder may point deeper inside
        // it.
        var share = @"\\" + target.Host + @"\" + target.Share;
        var folder = target.ToUnc();
        var work = Task.Run(() => {
            var connected = Connect(share, username, password);
            // A failed connection ends the listing only when the folder is also unreachable, e.g.
            // it still lists when Windows can already reach the share another way.
            if (connected != 0 && !Directory.Exists(folder)) {
                return (Rows: (List<FtpRaw>?)null, Code: connected);
            }
            var info = new DirectoryInfo(folder);
            // Hidden and system entries are skipped, and reading stops at four times the display
            // cap so a huge folder is not read in full. Visible then applies the final limit and
            // sets truncated.
            var rows = info.EnumerateFileSystemInfos()
                .Where(item => (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(item => new FtpRaw(item.Name, (item.Attributes & FileAttributes.Directory) != 0))
                .Take(FtpLocation.MaxListedEntries * 4)
                .ToList();
            return (Rows: (List<FtpRaw>?)rows, Code: 0);
        });
        try {
            // On timeout the worker keeps running in the background and its result is ignored.
            if (!work.Wait(timeout)) {
                error = "连接超时。";
                return false;
            }
        }
        catch (AggregateException ex) when (ex.InnerException is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            // Wait rethrows worker exceptions wrapped in AggregateException. IOException is shown
            // as folder not found; access and security errors are shown as no permission.
            error = ex.InnerException is IOException ? "找不到这个文件夹。" : "没有权限打开这个文件夹。";
            return false;
        }
        // Null rows carry the Connect error code, which Describe turns into a message.
        if (work.Result.Rows is null) {
            error = Describe(work.Result.Code);
            return false;
        }
        entries = FtpLocation.Visible(work.Result.Rows, out truncated)
            .Select(item => new SmbEntry { Name = item.Name, IsDirectory = item.IsDirectory })
            .ToList();
        error = null;
        return true;
    }

    public static bool TryExists(string uncPath, TimeSpan timeout)
    {
        TryRestoreIfUnc(uncPath, timeout);
        // File.Exists also runs on a task so an unreachable server cannot block past the timeout;
        // a timeout counts as the file not existing.
        var check = Task.Run(() => File.Exists(uncPath));
        return check.Wait(timeout) && check.Result;
    }

    /// <summary>Before a UNC file plays, its share is connected again with the saved login, if one is remembered.</summary>
    public static void TryRestoreIfUnc(string path, TimeSpan timeout)
    {
        if (!SmbLocation.TryParse(path, out var parsed, out _)) {
            return;
        }
        var share = @"\\" + parsed.Target.Host + @"\" + parsed.Target.Share;
        // Share roots are compared case-insensitively.
        Restore(record => string.Equals(@"\\" + record.Host + @"\" + record.Share, share, StringComparison.OrdinalIgnoreCase), timeout);
    }

    /// <summary>At start, every remembered share with a saved login is connected again.</summary>
    public static void RestoreSavedShares(TimeSpan timeout)
    {
        Restore(_ => true, timeout);
    }

    static void Restore(Func<SmbShareRecord, bool> which, TimeSpan timeout)
    {
        var work = Task.Run(() => {
            var credentials = SmbStores.OpenCredentials();
            foreach (var record in SmbStores.OpenCatalog().Shares.Where(which)) {
                // Shares without a saved login are skipped.
                if (credentials.TryLoad(record.Id, out var secret)) {
                    Connect(@"\\" + record.Host + @"\" + record.Share, secret.Username, secret.Password);
                }
            }
        });
        try {
            // The result of Wait is ignored, so a slow restore simply continues in the background.
            work.Wait(timeout);
        }
        catch (AggregateException ex) {
            AppLog.Error("共享没有连回去 " + ex.InnerException?.GetType().Name);
        }
    }

    /// <summary>0 when the share is usable; a Windows error code otherwise. Without a login Windows' own is used.</summary>
    static int Connect(string share, string? username, string? password)
    {
        // With no username nothing is registered, and the current Windows credentials apply.
        if (string.IsNullOrEmpty(username)) {
            return 0;
        }
        // With flags 0 the connection is not added to the user's persistent connections.
        var code = WNetAddConnection2(new NetResource { RemoteName = share }, password, username, 0);
        return code is ErrorSessionCredentialConflict or ErrorAlreadyAssigned ? 0 : code;
    }

    /// <summary>
    /// Known codes map to no-access, not-found and wrong-login messages; any other code is shown as
    /// a number.
    /// </summary>
    static string Describe(int code) => code switch {
        5 => "没有权限打开这个共享。",
        53 or 67 or 1222 => "找不到这台电脑或这个共享。",
        86 or 1326 => "用户名或密码不正确。",
        _ => "连不上这个共享（" + code + "）。"
    };
}
