/*
 * Stores WebDAV usernames and passwords per location id in a JSON file. Each entry's credentials
 * are serialized to JSON and passed through the given ISecretProtector, so only the protected text
 * is written to disk. The constructor loads the file straight away. Save and Delete change the
 * in-memory list and then rewrite the whole file with JsonFileStore.WriteAtomic. If the file is
 * unreadable, or is not valid JSON and cannot be quarantined, the store is blocked and every
 * change throws instead of overwriting the file.
 */
using System.Text.Json;

namespace VelnoZo.Core;

public sealed class WebDavSecret
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    /// <summary>
    /// Never returns the username or password: it gives an empty string when there is no username
    /// and "user" otherwise.
    /// </summary>
    public override string ToString() => Username.Length == 0 ? "" : "user";
}

public sealed class WebDavCredentialStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Set only by Load, and it never clears, so every later Save and Delete on this instance
    /// throws.
    /// </summary>
    private bool _blocked;

    public WebDavCredentialStore(string path, ISecretProtector protector)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        Load();
    }

    /// <summary>
    /// TrySecret checks and normalizes both values first. If both come back empty, the entry is
    /// deleted instead of storing empty credentials. An existing entry is replaced in place.
    /// </summary>
    public void Save(string locationId, WebDavSecret secret)
    {
        if (!WebDavIds.IsValid(locationId))
            throw new ArgumentException("站点编号不正确。", nameof(locationId));
        ArgumentNullException.ThrowIfNull(secret);
        if (!WebDavLocation.TrySecret(secret.Username, secret.Password,
            out var username, out var password, out var error))
            throw new ArgumentException(error);
        if (_blocked) throw new InvalidOperationException("凭据文件损坏，没有覆盖它。");

        if (username.Length == 0 && password.Length == 0)
        {
            Delete(locationId);
            return;
        }
        var protectedText = _protector.Protect(
            JsonSerializer.Serialize(new Payload { Username = username, Password = password }));
        var index = _entries.FindIndex(item => item.Id == locationId);
        var entry = new Entry { Id = locationId, Protected = protectedText };
        if (index >= 0) _entries[index] = entry;
        else _entries.Add(entry);
        Write();
    }

    public bool TryLoad(string locationId, out WebDavSecret secret)
    {
        // The out value is set to an empty secret up front, so callers get a non-null object even
        // when the method returns false.
        secret = new WebDavSecret();
        if (!WebDavIds.IsValid(locationId)) return false;
        var entry = _entries.Find(item => item.Id == locationId);
        if (entry is null || string.IsNullOrEmpty(entry.Protected)) return false;
        try
        {
            // Decoding errors of the listed exception types give false instead of an exception;
            // null fields become empty strings.
            var payload = JsonSerializer.Deserialize<Payload>(_protector.Unprotect(entry.Protected));
            if (payload is null) return false;
            secret = new WebDavSecret { Username = payload.Username ?? "", Password = payload.Password ?? "" };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    public void Delete(string locationId)
    {
        if (!WebDavIds.IsValid(locationId))
            throw new ArgumentException("站点编号不正确。", nameof(locationId));
        if (_blocked) throw new InvalidOperationException("凭据文件损坏，没有覆盖它。");
        // Writes when an entry was removed, or when the file exists even though nothing matched,
        // so the file is resaved in its cleaned form.
        if (_entries.RemoveAll(item => item.Id == locationId) > 0 || File.Exists(_path))
            Write();
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path));
            if (model?.Entries is null) return;
            foreach (var entry in model.Entries)
                if (WebDavIds.IsValid(entry.Id) && !string.IsNullOrEmpty(entry.Protected))
                    _entries.Add(entry);
        }
        catch (JsonException)
        {
            _entries.Clear();
            // Blocked only if moving the bad file aside fails.
            _blocked = !JsonFileStore.TryQuarantine(_path, DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _entries.Clear();
            _blocked = true;
        }
    }

    private void Write()
    {
        if (_blocked) throw new InvalidOperationException("凭据文件损坏，没有覆盖它。");
        var json = JsonSerializer.Serialize(new FileModel { Entries = _entries }, JsonOptions());
        JsonFileStore.WriteAtomic(_path, json);
    }

    /// <summary>
    /// No custom encoder is set here, unlike the catalog, because the file holds only ids and
    /// protected text.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true };

    private sealed class FileModel
    {
        public List<Entry> Entries { get; set; } = [];
    }

    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Protected { get; set; } = "";
    }

    /// <summary>
    /// Serialized with default options, so the text that gets protected is compact JSON.
    /// </summary>
    private sealed class Payload
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
