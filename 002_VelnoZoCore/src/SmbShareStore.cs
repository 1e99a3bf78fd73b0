/*
 * Remembers SMB shares and their accounts on this PC. SmbShareCatalog keeps the records in a
 * PlaceFile, rebuilds each record from its parsed target before storing it, and rewrites the file
 * after each change that actually happens. SmbCredentialStore keeps each share's account under the
 * share id through WebDavCredentialStore, converting to and from WebDavSecret.
 */
namespace VelnoZo.Core;

public sealed class SmbSecret
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    /// <summary>
    /// Never includes the username or password, so printing a secret shows at most the word user.
    /// </summary>
    public override string ToString() => Username.Length == 0 ? "" : "user";
}

/// <summary>记住的共享文件夹。</summary>
public sealed class SmbShareCatalog
{
    private readonly PlaceFile<SmbShareRecord> _file;

    private SmbShareCatalog(string path)
    {
        // The rule handed to PlaceFile accepts a record only when its id passes WebDavIds.IsValid
        // and TryTarget parses it.
        _file = new PlaceFile<SmbShareRecord>(path, item => WebDavIds.IsValid(item.Id) && item.TryTarget(out _, out _));
    }

    public IReadOnlyList<SmbShareRecord> Shares => _file.Items;

    public static SmbShareCatalog Load(string path) => new(path);

    public SmbShareRecord? Find(string id) => _file.Items.Find(item => item.Id == id);

    /// <summary>
    /// Matches on the UNC form ignoring case, so \\NAS\Media and \\nas\media are the same place;
    /// records that fail TryTarget never match.
    /// </summary>
    public SmbShareRecord? FindSamePlace(SmbTarget target)
        => _file.Items.Find(item => item.TryTarget(out var other, out _)
            && string.Equals(other.ToUnc(), target.ToUnc(), StringComparison.OrdinalIgnoreCase));

    public void Upsert(SmbShareRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!WebDavIds.IsValid(record.Id))
            throw new ArgumentException("共享编号不正确。", nameof(record));
        if (!record.TryTarget(out var target, out var error))
            throw new ArgumentException(error);
        // Only the id, the parsed host, share and folder, and the cleaned display name are kept;
        // any other field of the incoming record is dropped.
        var sanitized = new SmbShareRecord
        {
            Id = record.Id,
            Host = target.Host,
            Share = target.Share,
            Folder = target.RelativePath,
            DisplayName = SmbLocation.CleanDisplayName(record.DisplayName ?? "", target.ToUnc())
        };
        // An existing id is replaced in its slot, keeping list order; a new id is appended.
        var index = _file.Items.FindIndex(item => item.Id == sanitized.Id);
        if (index >= 0) _file.Items[index] = sanitized;
        else _file.Items.Add(sanitized);
        _file.Write();
    }

    public bool Remove(string id)
    {
        var removed = _file.Items.RemoveAll(item => item.Id == id) > 0;
        if (removed) _file.Write();
        return removed;
    }
}

/// <summary>共享的账户，和网页盘的账户一样封好存在本机。</summary>
public sealed class SmbCredentialStore
{
    private readonly WebDavCredentialStore _store;

    public SmbCredentialStore(string path, ISecretProtector protector)
    {
        _store = new WebDavCredentialStore(path, protector);
    }

    public void Save(string shareId, SmbSecret secret)
        => _store.Save(shareId, new WebDavSecret { Username = secret.Username, Password = secret.Password });

    public bool TryLoad(string shareId, out SmbSecret secret)
    {
        var found = _store.TryLoad(shareId, out var saved);
        secret = new SmbSecret { Username = saved.Username, Password = saved.Password };
        return found;
    }

    public void Delete(string shareId) => _store.Delete(shareId);
}
