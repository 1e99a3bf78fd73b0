/*
 * Keeps per-site usernames and passwords in one JSON file, where each entry holds a site id and
 * the text the injected protector returned for a serialized username/password pair. The
 * constructor loads the file once into an in-memory list. Save and Delete change that list and
 * then rewrite the whole file through Write, while TryLoad reads only from the list. A load
 * failure can set a blocked flag, after which Save and Delete throw instead of overwriting the
 * file on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace VelnoZo.Core;

/// <summary>
/// 保存可恢复的登录凭据。
/// </summary>
public sealed class FtpCredentialStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Set only by Load, and both paths that set it clear the list first. Once true it stays true
    /// for this instance: nothing can be loaded and every write throws.
    /// </summary>
    private bool _blocked;
    private readonly List<Entry> _entries = new();

    public FtpCredentialStore(string path, ISecretProtector protector)
    {
        _path = path ?? throw new System.ArgumentNullException(nameof(path));
        _protector = protector ?? throw new System.ArgumentNullException(nameof(protector));
        // Loading here means a corrupt or unreadable file is noticed before the first write rather
        // than during it.
        Load();
    }

    public void Save(string siteId, FtpProtocol protocol, FtpSecret secret)
    {
        if (!FtpIds.IsValid(siteId))
        {
            throw new System.ArgumentException("站点编号不正确。", nameof(siteId));
        }

        if (secret == null)
        {
            throw new System.ArgumentNullException(nameof(secret));
        }

        // Input is validated before the blocked check, so bad input is reported as an
        // ArgumentException even on a blocked store. The stored values are the trimmed user and
        // the untouched password that TrySecret returns.
        if (!FtpLocation.TrySecret(protocol, secret.Username, secret.Password, out
            var user, out var pass, out var error))
        {
            throw new System.ArgumentException(error);
        }
        if (_blocked)
        {
            throw new System.InvalidOperationException("凭据文件损坏，没有覆盖它。");
        }

        // An empty username together with an empty password acts as removal. For example, clearing
        // both fields for a site deletes its entry instead of storing an empty pair.
        if (user.Length == 0 && pass.Length == 0)
        {
            Delete(siteId);
            return;
        }

        var json = JsonSerializer.Serialize(new Payload { Username = user, Password = pass });
        var protectedText = _protector.Protect(json);
        // Replacing in place keeps one entry per id when an existing site is saved. If the file
        // held duplicates, only the first one is replaced.
        var index = _entries.FindIndex(item => item.Id == siteId);
        var entry = new Entry { Id = siteId, Protected = protectedText };
        if (index >= 0)
        {
            _entries[index] = entry;
        }
        else
        {
            _entries.Add(entry);
        }
        Write();
    }

    public bool TryLoad(string siteId, out FtpSecret secret)
    {
        // Every false return leaves secret as an empty pair, never null.
        secret = new FtpSecret();
        if (!FtpIds.IsValid(siteId))
        {
            return false;
        }
        var entry = _entries.Find(item => item.Id == siteId);
        if (entry == null || string.IsNullOrEmpty(entry.Protected))
        {
            return false;
        }
        try
        {
            var json = _protector.Unprotect(entry.Protected);
            var payload = JsonSerializer.Deserialize<Payload>(json);
            if (payload == null)
            {
                return false;
            }
            secret = new FtpSecret { Username = payload.Username ?? "", Password = payload.Password ?? "" };
            return true;
        }
        catch (System.Exception ex) when
            (ex is JsonException or System.InvalidOperationException or System.FormatException)
        {
            return false;
        }
    }

    public void Delete(string siteId)
    {
        if (!FtpIds.IsValid(siteId))
        {
            throw new System.ArgumentException("站点编号不正确。", nameof(siteId));
        }
        if (_blocked)
        {
            throw new System.InvalidOperationException("凭据文件损坏，没有覆盖它。");
        }
        // The file is rewritten even when no entry matched, as long as the file exists. Nothing is
        // written when neither condition holds.
        if (_entries.RemoveAll(item => item.Id == siteId) > 0 || File.Exists(_path))
        {
            Write();
        }
    }

    private void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path));
            if (model?.Entries == null)
            {
                return;
            }
            foreach (var item in model.Entries)
            {
                // Entries with a malformed id or no protected text are dropped here, so the next
                // Write leaves them out of the file.
                if (!FtpIds.IsValid(item.Id) || string.IsNullOrEmpty(item.Protected))
                {
                    continue;
                }
                _entries.Add(item);
            }
        }
        catch (JsonException)
        {
            // Broken JSON empties the store. The store is blocked only when TryQuarantine reports
            // failure; otherwise later writes proceed from the empty list.
            _entries.Clear();
            _blocked = !JsonFileStore.TryQuarantine(_path, System.DateTime.Now);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or
            System.UnauthorizedAccessException)
        {
            // An I/O or access error blocks the store without touching the file, so the
            // credentials already on disk are not replaced by an empty list.
            _entries.Clear();
            _blocked = true;
        }
    }

    private void Write()
    {
        if (_blocked)
        {
            throw new System.InvalidOperationException("凭据文件损坏，没有覆盖它。");
        }

        // FileModel wraps the live list, so the text written always mirrors _entries at the moment
        // of the call.
        var model = new FileModel { Entries = _entries };
        var text = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
        JsonFileStore.WriteAtomic(_path, text);
    }

    private sealed class FileModel
    {
        public List<Entry> Entries { get; set; } = new();
    }

    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Protected { get; set; } = "";
    }

    private sealed class Payload
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
