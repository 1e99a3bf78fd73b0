/*
 * Keeps the list of saved WebDAV locations in memory and stores it as one indented JSON file. Load
 * builds the catalog and reads the file once, dropping records with a bad id or URL and
 * normalizing URL, name and role on the rest. Upsert and Remove change the in-memory list and then
 * rewrite the whole file through JsonFileStore.WriteAtomic. If the file cannot be read, or is not
 * valid JSON and cannot be quarantined, the catalog is marked blocked. From then on, every change
 * throws, so the existing file is never overwritten.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VelnoZo.Core;

public sealed class WebDavLocationRecord
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Role { get; set; } = "";

    /// <summary>
    /// Uses the same canonical form as the catalog, with an empty second argument, so a record can
    /// be checked before it is passed to Upsert.
    /// </summary>
    public bool TryCanonical([NotNullWhen(true)] out string? canonical, out string error)
        => WebDavLocation.TryCanonical(BaseUrl, "", out canonical, out error);
}

public sealed class WebDavCatalog
{
    private readonly string _path;
    private readonly List<WebDavLocationRecord> _locations = [];
    /// <summary>
    /// Set only by Read. Once true it stays true for the life of the instance, and Upsert, Remove
    /// and Write all refuse to change anything.
    /// </summary>
    private bool _blocked;

    /// <summary>
    /// Private, so the only way to get a catalog is Load, which always runs Read before handing it
    /// out.
    /// </summary>
    private WebDavCatalog(string path)
    {
        _path = path;
    }

    public IReadOnlyList<WebDavLocationRecord> Locations => _locations;

    public static WebDavCatalog Load(string path)
    {
        var catalog = new WebDavCatalog(path);
        catalog.Read();
        return catalog;
    }

    /// <summary>
    /// Checks the id, then the URL, then the blocked flag, so argument errors are reported even
    /// when the file is locked. It stores a sanitized copy rather than the caller's object, and
    /// replacing an existing id keeps its position in the list.
    /// </summary>
    public void Upsert(WebDavLocationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!WebDavIds.IsValid(record.Id))
            throw new ArgumentException("站点编号不正确。", nameof(record));
        if (!WebDavLocation.TryCanonical(record.BaseUrl, "", out var baseUrl, out var error))
            throw new ArgumentException(error);
        if (_blocked) throw new InvalidOperationException("站点列表损坏，没有覆盖它。");

        var sanitized = new WebDavLocationRecord
        {
            Id = record.Id,
            BaseUrl = baseUrl,
            DisplayName = WebDavLocation.CleanDisplayName(record.DisplayName, baseUrl),
            Role = WebDavLocation.NormalizeRole(record.Role)
        };
        var index = _locations.FindIndex(item => item.Id == sanitized.Id);
        if (index >= 0) _locations[index] = sanitized;
        else _locations.Add(sanitized);
        Write();
    }

    /// <summary>
    /// Also rewrites the file when nothing matched but the file exists, which saves the list as
    /// Read cleaned it, without the records it dropped.
    /// </summary>
    public bool Remove(string id)
    {
        if (!WebDavIds.IsValid(id))
            throw new ArgumentException("站点编号不正确。", nameof(id));
        if (_blocked) throw new InvalidOperationException("站点列表损坏，没有覆盖它。");
        var removed = _locations.RemoveAll(item => item.Id == id) > 0;
        if (removed || File.Exists(_path)) Write();
        return removed;
    }

    /// <summary>
    /// Returns null for a malformed id rather than throwing, unlike Upsert and Remove.
    /// </summary>
    public WebDavLocationRecord? Find(string id)
        => WebDavIds.IsValid(id) ? _locations.Find(item => item.Id == id) : null;

    /// <summary>
    /// Compares canonical URLs ignoring case. A null role matches any role. The first matching
    /// record in list order wins, and a URL that cannot be made canonical returns null.
    /// </summary>
    public WebDavLocationRecord? FindSamePlace(string baseUrl, string? role = null)
    {
        if (!WebDavLocation.TryCanonical(baseUrl, "", out var canonical, out _)) return null;
        var normalizedRole = role is null ? null : WebDavLocation.NormalizeRole(role);
        foreach (var location in _locations)
        {
            if (!string.Equals(location.BaseUrl, canonical, StringComparison.OrdinalIgnoreCase)) continue;
            if (normalizedRole is not null &&
                WebDavLocation.NormalizeRole(location.Role) != normalizedRole) continue;
            return location;
        }
        return null;
    }

    private void Read()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path), JsonOptions());
            if (model?.Locations is null) return;
            foreach (var item in model.Locations)
            {
                // Skips bad records silently. Duplicate ids are not merged, so both are kept and
                // Find returns the first one.
                if (item is null ||
                    !WebDavIds.IsValid(item.Id) ||
                    !WebDavLocation.TryCanonical(item.BaseUrl, "", out var canonical, out _))
                    continue;
                item.BaseUrl = canonical;
                item.DisplayName = WebDavLocation.CleanDisplayName(item.DisplayName, canonical);
                item.Role = WebDavLocation.NormalizeRole(item.Role);
                _locations.Add(item);
            }
        }
        catch (JsonException)
        {
            _locations.Clear();
            // The catalog is blocked only if moving the bad file aside fails; otherwise it starts
            // empty and the next write creates a fresh file.
            _blocked = !JsonFileStore.TryQuarantine(_path, DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _locations.Clear();
            // Read or access errors always block, because the file may still hold good data.
            _blocked = true;
        }
    }

    private void Write()
    {
        if (_blocked) throw new InvalidOperationException("站点列表损坏，没有覆盖它。");
        var model = new FileModel { Locations = _locations };
        var json = JsonSerializer.Serialize(model, JsonOptions());
        JsonFileStore.WriteAtomic(_path, json);
    }

    private static JsonSerializerOptions JsonOptions()
        => new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed class FileModel
    {
        public List<WebDavLocationRecord> Locations { get; set; } = [];
    }
}
