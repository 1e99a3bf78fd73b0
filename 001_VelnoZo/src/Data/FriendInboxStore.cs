/*
 * Tracks, per account, when each chat thread was last read, as Unix milliseconds in one JSON file
 * or in a caller-given path. Each account also gets an epoch, fixed the first time the account is
 * stored. Threads that were never marked read report that epoch. Every call reloads the file, and
 * writes replace the whole file. Read and write failures are swallowed, and a failed read falls
 * back to an empty state.
 */
using System.IO;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Data;

public static class FriendInboxStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string FilePath { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelnoZo",
            "friend-inbox.json");

    public static long LastReadMillis(string accountId, string threadId, string? path = null)
    {
        var owner = (accountId ?? "").Trim();
        var thread = (threadId ?? "").Trim();
        // Without an account there is nothing to key on, so the current time is returned and
        // nothing is written.
        if (owner.Length == 0) return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var file = Load(path);
        var account = AccountOf(file, owner, false);
        // A stored thread value is used only when positive; after that comes the account epoch,
        // and if that is unset too, EpochMillis creates and saves one.
        if (thread.Length > 0 && account?.LastRead.TryGetValue(thread, out var seen) == true && seen > 0) return seen;
        if (account?.EpochMillis > 0) return account.EpochMillis;
        return EpochMillis(owner, path);
    }

    public static void MarkRead(string accountId, string threadId, DateTimeOffset? at = null, string? path = null)
    {
        var owner = (accountId ?? "").Trim();
        var thread = (threadId ?? "").Trim();
        if (owner.Length == 0 || thread.Length == 0) return;
        var file = Load(path);
        var account = AccountOf(file, owner, true)!;
        // Marking any thread also pins the account epoch, so threads never opened afterwards
        // report this moment rather than a later current time.
        if (account.EpochMillis <= 0) account.EpochMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Overwrites unconditionally, so passing an earlier at moves the mark back.
        account.LastRead[thread] = (at ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        Save(file, path);
    }

    private static long EpochMillis(string owner, string? path)
    {
        // Reloads before adding the epoch. If the save fails, nothing persists, and the next call
        // sets a new, later epoch.
        var file = Load(path);
        var account = AccountOf(file, owner, true)!;
        if (account.EpochMillis > 0) return account.EpochMillis;
        account.EpochMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Save(file, path);
        return account.EpochMillis;
    }

    private static AccountInbox? AccountOf(InboxFile file, string owner, bool create)
    {
        file.Accounts ??= new Dictionary<string, AccountInbox>(StringComparer.Ordinal);
        // A JSON null stored for an account counts as missing and is replaced when create is true.
        if (file.Accounts.TryGetValue(owner, out var account) && account is not null)
        {
            account.LastRead ??= new Dictionary<string, long>(StringComparer.Ordinal);
            return account;
        }
        if (!create) return null;
        account = new AccountInbox();
        file.Accounts[owner] = account;
        return account;
    }

    private static InboxFile Load(string? path)
    {
        var file = string.IsNullOrWhiteSpace(path) ? FilePath : path;
        if (!File.Exists(file)) return new InboxFile();
        try
        {
            var loaded = JsonSerializer.Deserialize<InboxFile>(File.ReadAllText(file), Options);
            // Only Accounts is carried over; a null Accounts becomes an empty ordinal dictionary.
            return loaded is null
                ? new InboxFile()
                : new InboxFile { Accounts = loaded.Accounts ?? new Dictionary<string, AccountInbox>(StringComparer.Ordinal) };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new InboxFile();
        }
    }

    private static void Save(InboxFile file, string? path)
    {
        var output = string.IsNullOrWhiteSpace(path) ? FilePath : path;
        try
        {
            var folder = Path.GetDirectoryName(output);
            // Creates the parent folder so that a custom path in a new directory can be written.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            JsonFileStore.WriteAtomic(output, JsonSerializer.Serialize(file, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    private sealed class InboxFile
    {
        public Dictionary<string, AccountInbox> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }

    private sealed class AccountInbox
    {
        public long EpochMillis { get; set; }

        public Dictionary<string, long> LastRead { get; set; } =
            new(StringComparer.Ordinal);
    }
}
