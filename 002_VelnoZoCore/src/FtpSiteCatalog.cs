namespace VelnoZo.Core;

/// <summary>记住的 FTP/SFTP 站点，和 WebDavCatalog 一个做法。</summary>
public sealed class FtpSiteCatalog
{
    private readonly PlaceFile<FtpSiteRecord> _file;

    private FtpSiteCatalog(string path)
    {
        // Only records with a valid id and an endpoint that parses pass this check.
        _file = new PlaceFile<FtpSiteRecord>(path, item => FtpIds.IsValid(item.Id) && item.TryEndpoint(out _, out _));
    }

    public IReadOnlyList<FtpSiteRecord> Sites => _file.Items;

    public static FtpSiteCatalog Load(string path) => new(path);

    public FtpSiteRecord? Find(string id) => _file.Items.Find(item => item.Id == id);

    /// <summary>
    /// Ftps is compared on its own, so plain FTP and FTPS with the same formatted address count as
    /// different places.
    /// </summary>
    public FtpSiteRecord? FindSamePlace(FtpEndpoint endpoint)
        => _file.Items.Find(item => item.TryEndpoint(out var other, out _)
            && string.Equals(other.ToString(), endpoint.ToString(), StringComparison.OrdinalIgnoreCase)
            && other.Ftps == endpoint.Ftps);

    public void Upsert(FtpSiteRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!FtpIds.IsValid(record.Id))
            throw new ArgumentException("站点编号不正确。", nameof(record));
        if (!record.TryEndpoint(out var endpoint, out var error))
            throw new ArgumentException(error);
        // The stored record is rebuilt from the parsed endpoint, so host, port and path are saved
        // in normalised form. A fingerprint is kept only for SFTP, and then lowercased.
        var sanitized = new FtpSiteRecord
        {
            Id = record.Id,
            Protocol = FtpLocation.ProtocolName(endpoint.Protocol),
            Host = endpoint.Host,
            Port = endpoint.Port,
            StartPath = endpoint.StartPath,
            Ftps = endpoint.Ftps,
            HostFingerprint = endpoint.Protocol == FtpProtocol.Sftp && FtpLocation.IsFingerprint(record.HostFingerprint)
                ? record.HostFingerprint.ToLowerInvariant()
                : "",
            DisplayName = FtpLocation.CleanDisplayName(record.DisplayName, HomeShareLocation.FormatFtp(endpoint))
        };
        // A record with an existing Id is replaced where it stands, which keeps list order. Any
        // other record is appended.
        var index = _file.Items.FindIndex(item => item.Id == sanitized.Id);
        if (index >= 0) _file.Items[index] = sanitized;
        else _file.Items.Add(sanitized);
        _file.Write();
    }

    public bool Remove(string id)
    {
        var removed = _file.Items.RemoveAll(item => item.Id == id) > 0;
        // The file is written only when something was actually removed.
        if (removed) _file.Write();
        return removed;
    }
}
