/*
 * Records which notification keys each account ID has already been shown, all in one JSON file
 * that maps accounts to key lists. Save reads the existing file, replaces only the caller's entry,
 * and writes the file back atomically, so other accounts' entries survive. An optional path
 * overrides the default location. Errors while saving are swallowed so the app keeps running.
 */
using System.IO;
using System.Text.Json;
using VelnoZo.Core;

namespace VelnoZo.Data;

public static class NotificationSeen
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo", "notifications-seen.json");

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public static IReadOnlyList<string> Load(string accountId, string? path = null)
    {
        var owner = (accountId ?? "").Trim();
        if (owner.Length == 0)
        {
            return new List<string>();
        }

        var file = Read(path);
        // The stored list is returned as it is. An unknown account or a null entry gives a fresh
        // empty list.
        return file.Accounts is not null && file.Accounts.TryGetValue(owner, out var keys) && keys is not null
            ? keys
            : new List<string>();
    }

    public static void Save(string accountId, IReadOnlyList<string> keys, string? path = null)
    {
        var owner = (accountId ?? "").Trim();
        if (owner.Length == 0)
        {
            return;
        }

        try
        {
            // With forSave set, Read rethrows I/O and access errors instead of returning an empty
            // file. The catch below then skips the write rather than replacing every account's
            // entry with this one.
            var file = Read(path, forSave: true);
            file.Accounts ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Copying the keys keeps later changes to the caller's list out of what gets written.
            // Null keys are stored as an empty list.
            file.Accounts[owner] = new List<string>(keys ?? new List<string>());

            var destination = string.IsNullOrWhiteSpace(path) ? FilePath : path;
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            JsonFileStore.WriteAtomic(destination, JsonSerializer.Serialize(file, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // 通知去重写不进去也不应阻断软件。
        }
    }

    private static SeenFile Read(string? path, bool forSave = false)
    {
        var source = string.IsNullOrWhiteSpace(path) ? FilePath : path;
        try
        {
            if (!File.Exists(source))
            {
                return new SeenFile();
            }

            var file = JsonSerializer.Deserialize<SeenFile>(File.ReadAllText(source), Options);
            if (file is null)
            {
                return new SeenFile();
            }
            // A file whose accounts value is null gets a fresh dictionary, so callers can index it
            // without checking.
            file.Accounts ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
            return file;
        }
        // 存的时候读不出来就不写，免得把别的账号的记录冲掉。
        catch (Exception ex) when (ex is JsonException || (!forSave && ex is IOException or UnauthorizedAccessException))
        {
            return new SeenFile();
        }
    }

    /// <summary>
    /// The camel-case naming policy serializes this as an "accounts" object. Case-insensitive
    /// reading also accepts "Accounts".
    /// </summary>
    private sealed class SeenFile
    {
        public Dictionary<string, List<string>> Accounts { get; set; }
            = new(StringComparer.Ordinal);
    }
}
