/*
 * Saves remembered network places for WebDAV, FTP and SMB. Each Keep opens that kind's JSON
 * catalog and credential store under the application-data folder. It reuses the id of a catalog
 * entry for the same place, upserts the record, then saves or deletes the sealed login. WebDAV and
 * FTP logins that were typed in are also held in memory through the session-secret classes, so
 * later listing and playback can use them even when they were not remembered. SMB logins are never
 * held there, so only a saved SMB login outlives the call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>The program's settings folder, where remembered places and their sealed passwords live.</summary>
static class PlaceFolder
{
    /// <summary>
    /// Every store file sits in a VelnoZo subfolder of the roaming application-data folder, with
    /// the name joined as given, e.g. "ftp-sites.json".
    /// </summary>
    public static string PathOf(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoZo", name);

    /// <summary>
    /// One shared protector seals the passwords for all three credential stores.
    /// </summary>
    public static readonly ISecretProtector Protector = new DpapiSecretProtector();
}

public static class WebDavStores
{
    public static WebDavCatalog OpenCatalog() => WebDavCatalog.Load(PlaceFolder.PathOf("webdav-places.json"));

    public static WebDavCredentialStore OpenCredentials() =>
        new(PlaceFolder.PathOf("webdav-secrets.json"), PlaceFolder.Protector);

    /// <summary>Saves a place (the same place keeps its id) and, when remembered, its login; a login typed either way is held for this run.</summary>
    public static WebDavLocationRecord Keep(string? existingId, string canonical, string role, string display, WebDavSecret secret, bool remember)
    {
        var catalog = OpenCatalog();
        var credentials = OpenCredentials();
        var same = catalog.FindSamePlace(canonical, role);
        // When the place being saved already exists under a different id than the one being
        // edited, the edited entry is dropped together with its saved and session logins. This
        // keeps the catalog from holding two records for one place.
        if (same is not null && WebDavIds.IsValid(existingId) && same.Id != existingId) {
            catalog.Remove(existingId!);
            credentials.Delete(existingId!);
            WebDavSessionSecrets.Forget(existingId!);
        }
        // The id is chosen in order: the matching place's id, else the edited id if valid, else a
        // new one. Example: editing entry A to a URL already stored as B removes A and saves under
        // B.
        var id = same?.Id ?? (WebDavIds.IsValid(existingId) ? existingId! : WebDavIds.New());
        catalog.Upsert(new WebDavLocationRecord { Id = id, BaseUrl = canonical, DisplayName = display, Role = role });
        // A login counts as entered when either field is non-empty; a blank pair clears both the
        // saved copy and the session copy.
        var entered = secret.Username.Length > 0 || secret.Password.Length > 0;
        // The sealed copy is written only when remember is set. Otherwise any earlier saved login
        // for this id is deleted, so unticking remember forgets it on disk.
        if (remember && entered) {
            credentials.Save(id, secret);
        }
        else {
            credentials.Delete(id);
        }
        if (entered) {
            WebDavSessionSecrets.Keep(id, secret);
        }
        else {
            WebDavSessionSecrets.Forget(id);
        }
        // The record is read back as the catalog holds it after Upsert.
        return catalog.Find(id)!;
    }
}

public static class FtpStores
{
    public static FtpSiteCatalog OpenCatalog() => FtpSiteCatalog.Load(PlaceFolder.PathOf("ftp-sites.json"));

    public static FtpCredentialStore OpenCredentials() =>
        new(PlaceFolder.PathOf("ftp-secrets.json"), PlaceFolder.Protector);

    /// <summary>Saves a site with the host key the user trusted (the same place keeps its id) and, when remembered, its login.</summary>
    public static FtpSiteRecord Keep(string? existingId, FtpEndpoint endpoint, string fingerprint, string display, FtpSecret secret, bool remember)
    {
        var catalog = OpenCatalog();
        var credentials = OpenCredentials();
        // Same-place matching uses the whole endpoint. The fingerprint passed in is stored on the
        // record as the host key the user trusted.
        var same = catalog.FindSamePlace(endpoint);
        if (same is not null && FtpIds.IsValid(existingId!) && same.Id != existingId) {
            catalog.Remove(existingId!);
            credentials.Delete(existingId!);
            FtpSessionSecrets.Forget(existingId!);
        }
        var id = same?.Id ?? (FtpIds.IsValid(existingId!) ? existingId! : FtpIds.New());
        catalog.Upsert(new FtpSiteRecord {
            Id = id,
            Protocol = FtpLocation.ProtocolName(endpoint.Protocol),
            Host = endpoint.Host,
            Port = endpoint.Port,
            StartPath = endpoint.StartPath,
            Ftps = endpoint.Ftps,
            HostFingerprint = fingerprint,
            DisplayName = display
        });
        var entered = secret.Username.Length > 0 || secret.Password.Length > 0;
        if (remember && entered) {
            // Unlike WebDAV, the FTP credential store also records the protocol next to the login.
            credentials.Save(id, endpoint.Protocol, secret);
        }
        else {
            credentials.Delete(id);
        }
        if (entered) {
            FtpSessionSecrets.Keep(id, secret);
        }
        else {
            FtpSessionSecrets.Forget(id);
        }
        return catalog.Find(id)!;
    }
}

public static class SmbStores
{
    public static SmbShareCatalog OpenCatalog() => SmbShareCatalog.Load(PlaceFolder.PathOf("smb-shares.json"));

    public static SmbCredentialStore OpenCredentials() =>
        new(PlaceFolder.PathOf("smb-secrets.json"), PlaceFolder.Protector);

    /// <summary>Saves a share (the same place keeps its id) and, when remembered, its login.</summary>
    public static SmbShareRecord Keep(string? existingId, SmbTarget target, string display, SmbSecret secret, bool remember)
    {
        var catalog = OpenCatalog();
        var credentials = OpenCredentials();
        // SMB matches on the target. No session copy is kept, so a login typed without remember is
        // gone after this call; only a saved one is used by the reconnect code in
        // WindowsSmbSession.
        var same = catalog.FindSamePlace(target);
        if (same is not null && WebDavIds.IsValid(existingId) && same.Id != existingId) {
            catalog.Remove(existingId!);
            credentials.Delete(existingId!);
        }
        var id = same?.Id ?? (WebDavIds.IsValid(existingId) ? existingId! : WebDavIds.New());
        catalog.Upsert(new SmbShareRecord { Id = id, Host = target.Host, Share = target.Share, Folder = target.RelativePath, DisplayName = display });
        if (remember && (secret.Username.Length > 0 || secret.Password.Length > 0)) {
            credentials.Save(id, secret);
        }
        else {
            credentials.Delete(id);
        }
        return catalog.Find(id)!;
    }
}

/// <summary>Logins typed without "remember": kept for this run only, never written down.</summary>
public static class WebDavSessionSecrets
{
    /// <summary>
    /// Keys are compared ordinally, so ids match exactly, case included. The concurrent dictionary
    /// lets calls from several threads touch it without locking.
    /// </summary>
    static readonly ConcurrentDictionary<string, WebDavSecret> Held = new(StringComparer.Ordinal);

    /// <summary>
    /// Keep overwrites any earlier login held for the same id.
    /// </summary>
    public static void Keep(string id, WebDavSecret secret) => Held[id] = secret;

    /// <summary>
    /// Forgetting an id that is not held does nothing.
    /// </summary>
    public static void Forget(string id) => Held.TryRemove(id, out _);

    public static bool TryGet(string id, out WebDavSecret secret) => Held.TryGetValue(id, out secret!);
}

/// <summary>Logins typed without "remember": kept for this run only, never written down.</summary>
public static class FtpSessionSecrets
{
    /// <summary>
    /// Same scheme as the WebDAV holder, typed for FTP logins.
    /// </summary>
    static readonly ConcurrentDictionary<string, FtpSecret> Held = new(StringComparer.Ordinal);

    public static void Keep(string id, FtpSecret secret) => Held[id] = secret;

    public static void Forget(string id) => Held.TryRemove(id, out _);

    public static bool TryGet(string id, out FtpSecret secret) => Held.TryGetValue(id, out secret!);
}
