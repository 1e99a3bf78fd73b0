/*
 * Reconciles a media library between a device and a server using last-writer-wins on timestamps.
 * SyncClock turns every timestamp into a UTC instant with millisecond precision, and
 * SyncUtcConverter sends every serialized DateTimeOffset through it. On the device, Merge pairs
 * local and remote rows by id, keeps the newer one, and hides rows that a tombstone covers by id,
 * info hash or source. It returns the rows to show, the rows and cache jobs to push, and which
 * local deletions to keep or resend. On the server, Apply checks a SyncPush against size and id
 * limits and folds it into the stored catalog per id, returning either the new catalog or a
 * rejection. Whenever a deletion and an edit carry the same instant, the deletion wins.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelnoZo.Core;

public static class SyncClock
{
    /// <summary>
    /// Only milliseconds are written, with a literal Z, so sub-millisecond ticks are lost. For
    /// example, 12:00:00.1234567+02:00 becomes "…T10:00:00.123Z", so timestamps compared after a
    /// round trip are equal only to the millisecond.
    /// </summary>
    public static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    public static DateTimeOffset Parse(string? text)
    {
        // Blank or unparseable text becomes MinValue instead of an error, so such a timestamp
        // loses every Newer test and is covered by any tombstone through the >= checks.
        if (string.IsNullOrWhiteSpace(text)) return DateTimeOffset.MinValue;
        return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var value)
            ? value.ToUniversalTime() : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Strictly greater, so equal instants are not newer. Callers that keep the current entry
    /// unless Newer is true therefore keep the first entry they saw on a tie.
    /// </summary>
    public static bool Newer(DateTimeOffset left, DateTimeOffset right) => left.ToUniversalTime() > right.ToUniversalTime();
}

public sealed class SyncUtcConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // String tokens go through Parse, so an empty or malformed string becomes MinValue. Any
        // other token reaches GetDateTimeOffset, which throws for tokens that are not strings.
        if (reader.TokenType == JsonTokenType.String) return SyncClock.Parse(reader.GetString());
        return reader.GetDateTimeOffset().ToUniversalTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(SyncClock.Format(value));
}

/// <summary>
/// Full catalog state, used as both inputs to Merge and as the stored catalog and output of Apply.
/// </summary>
public sealed class SyncCatalog
{
    [JsonPropertyName("items")] public List<SyncRow> Items { get; set; } = [];
    [JsonPropertyName("deleted")] public List<SyncTombstone> Deleted { get; set; } = [];
    [JsonPropertyName("cacheJobs")] public List<SyncCacheJob> CacheJobs { get; set; } = [];
}

/// <summary>
/// The deletion list is keyed "deletedIds" but holds whole tombstones with their times.
/// </summary>
public sealed class SyncPush
{
    [JsonPropertyName("items")] public List<SyncRow> Items { get; set; } = [];
    [JsonPropertyName("deletedIds")] public List<SyncTombstone> DeletedIds { get; set; } = [];
    [JsonPropertyName("cacheJobs")] public List<SyncCacheJob> CacheJobs { get; set; } = [];
}

public sealed class SyncRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// Stores a PlaybackSourceKind name as text. Apply checks it with Enum.TryParse, which also
    /// accepts numeric text.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = nameof(PlaybackSourceKind.LocalFile);
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("positionSeconds")] public double PositionSeconds { get; set; }
    [JsonPropertyName("durationSeconds")] public double DurationSeconds { get; set; }
    [JsonPropertyName("isFavorite")] public bool IsFavorite { get; set; }
    [JsonPropertyName("orderIndex")] public int OrderIndex { get; set; }
    /// <summary>
    /// Every row conflict on either side is decided by this timestamp.
    /// </summary>
    [JsonPropertyName("clientUpdatedUtc")] [JsonConverter(typeof(SyncUtcConverter))]
    public DateTimeOffset ClientUpdatedUtc { get; set; }
}

/// <summary>
/// Id may be a row id, an info hash or a trimmed source string (see DeletionKey), so one tombstone
/// can cover rows whose ids differ from it.
/// </summary>
public sealed class SyncTombstone
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("deletedUtc")] [JsonConverter(typeof(SyncUtcConverter))]
    public DateTimeOffset DeletedUtc { get; set; }
}

public sealed class SyncCacheJob
{
    [JsonPropertyName("itemId")] public string ItemId { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "None";
    [JsonPropertyName("bytesWritten")] public long BytesWritten { get; set; }
    [JsonPropertyName("prefixValid")] public bool PrefixValid { get; set; }
    /// <summary>
    /// Serialized under "clientUpdatedUtc" even though the property is UpdatedUtc.
    /// </summary>
    [JsonPropertyName("clientUpdatedUtc")] [JsonConverter(typeof(SyncUtcConverter))]
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// PendingDeletes is always a subset of KeptDeletes: the kept tombstones that the remote does not
/// yet list with an equal or newer time.
/// </summary>
public sealed class SyncMergeResult
{
    public List<SyncRow> Items { get; init; } = [];
    public List<SyncRow> PushItems { get; init; } = [];
    public List<SyncTombstone> PendingDeletes { get; init; } = [];
    public List<SyncTombstone> KeptDeletes { get; init; } = [];
    public List<SyncCacheJob> PushCacheJobs { get; init; } = [];
}

public sealed class SyncApplyResult
{
    /// <summary>
    /// TooMany separates a count-limit rejection from invalid content. Catalog has meaning only
    /// when Rejected is false.
    /// </summary>
    public bool Rejected { get; init; }
    public bool TooMany { get; init; }
    public SyncCatalog Catalog { get; init; } = new();
    public static SyncApplyResult Reject(bool tooMany = false) => new() { Rejected = true, TooMany = tooMany };
}

/// <summary>
/// Local deletion record filled by RememberDeleted, keyed the same way as tombstone ids.
/// </summary>
public sealed class DeletedItem
{
    public string Id { get; set; } = "";
    public DateTimeOffset DeletedUtc { get; set; }
}

public static class SyncMerge
{
    /// <summary>
    /// Limits each pushed list separately, and also the server's item count after a push is merged.
    /// </summary>
    public const int MaxItems = 500;
    public static readonly TimeSpan TombstoneLifetime = TimeSpan.FromDays(90);

    /// <summary>
    /// Only exactly 200 is accepted; other success codes such as 204 are not.
    /// </summary>
    public static bool AcceptsStatus(int statusCode) => statusCode == 200;

    public static SyncMergeResult Merge(SyncCatalog local, SyncCatalog remote)
    {
        // IndexRows drops rows with invalid ids and keeps the newest row per id, so duplicates
        // collapse before comparison.
        var remoteItems = IndexRows(remote.Items);
        var localItems = IndexRows(local.Items);
        var remoteTombs = IndexTombs(remote.Deleted);
        var localTombs = IndexTombs(local.Deleted);
        // Maps id to a copy of the winning row and whether local won, which means the row must be
        // pushed.
        var chosen = new Dictionary<string, (SyncRow Row, bool PushLocally)>(StringComparer.Ordinal);

        // A tombstone suppresses its SOURCE or INFO HASH, not just old opaque ids.
        foreach (var (id, remoteRow) in remoteItems)
        {
            // When both sides hold the id, local wins only if strictly newer: local 10:00:01 beats
            // remote 10:00:00 and is pushed, while a tie goes to remote. No tombstone is checked
            // here.
            if (localItems.TryGetValue(id, out var localRow))
            {
                if (SyncClock.Newer(localRow.ClientUpdatedUtc, remoteRow.ClientUpdatedUtc))
                    chosen[id] = (Clone(localRow), true);
                else
                    chosen[id] = (Clone(remoteRow), false);
                continue;
            }
            // A remote-only row is dropped when a local tombstone covering it is at least as new:
            // a tombstone at 10:00 hides a row at 10:00 but not one at 10:01.
            var covering = CoveringTombstone(remoteRow, localTombs);
            if (covering is not null && covering.DeletedUtc.ToUniversalTime() >= remoteRow.ClientUpdatedUtc.ToUniversalTime())
                continue;
            chosen[id] = (Clone(remoteRow), false);
        }
        foreach (var (id, localRow) in localItems)
        {
            if (chosen.ContainsKey(id)) continue;
            var hasTombstone = false;
            var tombUtc = DateTimeOffset.MinValue;
            // Takes the newest covering tombstone from either side; the local one replaces the
            // remote one only when strictly newer.
            if (CoveringTombstone(localRow, remoteTombs) is { } remoteTomb) { hasTombstone = true; tombUtc = remoteTomb.DeletedUtc; }
            if (CoveringTombstone(localRow, localTombs) is { } localTomb && (!hasTombstone || SyncClock.Newer(localTomb.DeletedUtc, tombUtc))) { hasTombstone = true; tombUtc = localTomb.DeletedUtc; }
            if (hasTombstone && tombUtc.ToUniversalTime() >= localRow.ClientUpdatedUtc.ToUniversalTime())
                continue;
            // Local-only rows that survive are marked for push.
            chosen[id] = (Clone(localRow), true);
        }

        var pendingDeletes = new List<SyncTombstone>();
        var keptDeletes = new List<SyncTombstone>();
        foreach (var (id, tomb) in localTombs)
        {
            // A tombstone is discarded entirely, neither kept nor pending, when any chosen row it
            // covers is strictly newer.
            if (ChosenRowIsNewer(tomb, chosen)) continue;
            // Matches the remote tombstone by exact id only, unlike Covers.
            var remoteStillListsHistory = remoteTombs.TryGetValue(id, out var remoteCovering)
                                          && remoteCovering.DeletedUtc.ToUniversalTime() >= tomb.DeletedUtc.ToUniversalTime();
            var cloudStillHasCoveredRow = CloudStillHasCoveredRow(tomb, remoteItems);
            // The server already has the deletion and holds no row it should still hide, so
            // nothing is kept locally.
            if (remoteStillListsHistory && !cloudStillHasCoveredRow) continue;
            keptDeletes.Add(Clone(tomb));
            // When the remote lists the tombstone but still holds a covered row, the tombstone is
            // kept but not resent.
            if (!remoteStillListsHistory) pendingDeletes.Add(Clone(tomb));
        }

        // Items holds the chosen rows themselves, while PushItems holds separate clones. Cache
        // jobs are compared independently of which rows won.
        return new SyncMergeResult
        {
            Items = chosen.Values.Select(entry => entry.Row).OrderBy(row => row.OrderIndex)
                .ThenBy(row => row.Id, StringComparer.Ordinal).ToList(),
            PushItems = chosen.Where(entry => entry.Value.PushLocally).Select(entry => Clone(entry.Value.Row)).ToList(),
            PendingDeletes = pendingDeletes,
            KeptDeletes = keptDeletes,
            PushCacheJobs = NewerCacheJobs(local.CacheJobs, remote.CacheJobs),
        };
    }

    /// <summary>
    /// Order of preference is id, then the info hash parsed from Source, then the trimmed Source.
    /// These match the three ways Covers compares.
    /// </summary>
    public static string? DeletionKey(MediaItem? item)
    {
        if (item is null) return null;
        if (!string.IsNullOrWhiteSpace(item.Id)) return item.Id;
        if (MediaSourceParser.TryInfoHash(item.Source, out var hash)) return hash;
        return string.IsNullOrWhiteSpace(item.Source) ? null : item.Source.Trim();
    }

    /// <summary>
    /// Mutates the list in place, so each key appears once with the latest time. Two items with the
    /// same key leave one entry. Returns true when at least one item produced a key.
    /// </summary>
    public static bool RememberDeleted(List<DeletedItem> deleted, IEnumerable<MediaItem>? items, DateTimeOffset now)
    {
        if (items is null) return false;
        var changed = false;
        foreach (var item in items)
        {
            var key = DeletionKey(item);
            if (string.IsNullOrWhiteSpace(key)) continue;
            deleted.RemoveAll(entry => string.Equals(entry.Id, key, StringComparison.Ordinal));
            deleted.Add(new DeletedItem { Id = key, DeletedUtc = now });
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Keeps only ids that IsItemId accepts, so Apply's id check does not reject the whole push.
    /// Source keys longer than 64 characters or containing whitespace are never pushed.
    /// </summary>
    public static List<SyncTombstone> PushableDeletes(IReadOnlyList<SyncTombstone>? deletes)
    {
        var pushable = new List<SyncTombstone>();
        if (deletes is null) return pushable;
        foreach (var item in deletes)
            if (IsItemId(item.Id)) pushable.Add(Clone(item));
        return pushable;
    }

    /// <summary>
    /// A local job is pushed when the remote lacks its item id or the local job is strictly newer.
    /// Remote-only jobs are ignored.
    /// </summary>
    public static List<SyncCacheJob> NewerCacheJobs(IReadOnlyList<SyncCacheJob>? local, IReadOnlyList<SyncCacheJob>? remote)
    {
        var remoteJobs = IndexJobs(remote);
        var result = new List<SyncCacheJob>();
        foreach (var (id, localJob) in IndexJobs(local))
            if (!remoteJobs.TryGetValue(id, out var remoteJob) || SyncClock.Newer(localJob.UpdatedUtc, remoteJob.UpdatedUtc))
                result.Add(Clone(localJob));
        return result;
    }

    public static List<SyncTombstone> Expire(IReadOnlyList<SyncTombstone>? tombstones, DateTimeOffset now)
    {
        // A tombstone dated exactly at the cutoff, 90 days before now, is kept. Tombstones with
        // blank ids or MinValue times are dropped.
        var cutoff = now.ToUniversalTime() - TombstoneLifetime;
        var result = new List<SyncTombstone>();
        if (tombstones is null) return result;
        foreach (var tomb in tombstones)
            if (!string.IsNullOrWhiteSpace(tomb.Id) && tomb.DeletedUtc.ToUniversalTime() >= cutoff)
                result.Add(Clone(tomb));
        return result;
    }

    public static SyncApplyResult Apply(SyncCatalog server, SyncPush push)
    {
        var pushedItems = push.Items ?? [];
        var pushedDeletes = push.DeletedIds ?? [];
        var pushedJobs = push.CacheJobs ?? [];
        // Each list is counted before any validation, so 501 entries in one list rejects the push
        // even if the others are empty.
        if (pushedItems.Count > MaxItems || pushedDeletes.Count > MaxItems || pushedJobs.Count > MaxItems)
            return SyncApplyResult.Reject(tooMany: true);

        // One bad row rejects the whole push: a failed id check, a Source over 8192 characters, or
        // a Kind that does not parse.
        foreach (var row in pushedItems)
            if (!IsItemId(row.Id) || (row.Source?.Length ?? 0) > 8192 || !Enum.TryParse<PlaybackSourceKind>(row.Kind, out _))
                return SyncApplyResult.Reject();
        foreach (var tomb in pushedDeletes)
            if (!IsItemId(tomb.Id)) return SyncApplyResult.Reject();

        var itemsById = new Dictionary<string, SyncRow>(StringComparer.Ordinal);
        // Stored rows with invalid ids are dropped silently. A later duplicate overwrites an
        // earlier one regardless of time, unlike the tombstone loop below.
        foreach (var row in server.Items ?? []) if (IsItemId(row.Id)) itemsById[row.Id] = Clone(row);
        var tombsById = new Dictionary<string, SyncTombstone>(StringComparer.Ordinal);
        foreach (var tomb in server.Deleted ?? []) if (IsItemId(tomb.Id))
        {
            if (!tombsById.TryGetValue(tomb.Id, out var current) || SyncClock.Newer(tomb.DeletedUtc, current.DeletedUtc)) tombsById[tomb.Id] = Clone(tomb);
        }
        var pushedById = new Dictionary<string, SyncRow>(StringComparer.Ordinal);
        foreach (var row in pushedItems)
        {
            // Among duplicate pushed rows the newest wins, and the first wins on a tie.
            if (!pushedById.TryGetValue(row.Id, out var current) || SyncClock.Newer(row.ClientUpdatedUtc, current.ClientUpdatedUtc)) pushedById[row.Id] = row;
        }
        var pushedTombs = new Dictionary<string, SyncTombstone>(StringComparer.Ordinal);
        foreach (var tomb in pushedDeletes)
        {
            if (!pushedTombs.TryGetValue(tomb.Id, out var current) || SyncClock.Newer(tomb.DeletedUtc, current.DeletedUtc)) pushedTombs[tomb.Id] = tomb;
        }

        // Each id from stored rows, stored tombstones, pushed rows and pushed tombstones is
        // resolved exactly once.
        var ids = new HashSet<string>(itemsById.Keys, StringComparer.Ordinal);
        ids.UnionWith(tombsById.Keys); ids.UnionWith(pushedById.Keys); ids.UnionWith(pushedTombs.Keys);
        foreach (var id in ids)
        {
            itemsById.TryGetValue(id, out var row); tombsById.TryGetValue(id, out var tomb);
            pushedById.TryGetValue(id, out var pushedRow); pushedTombs.TryGetValue(id, out var pushedTomb);
            var prepared = row is null ? null : Clone(row);
            // A pushed row replaces the stored one only when strictly newer, and it passes through
            // Prepare on the way.
            if (pushedRow is not null && (prepared is null || SyncClock.Newer(pushedRow.ClientUpdatedUtc, prepared.ClientUpdatedUtc))) prepared = Prepare(pushedRow);
            var deleted = tomb is null ? null : Clone(tomb);
            if (pushedTomb is not null && (deleted is null || SyncClock.Newer(pushedTomb.DeletedUtc, deleted.DeletedUtc))) deleted = Clone(pushedTomb);
            // Matching here is by exact id; Covers is not used. A tombstone at 10:00:00.000
            // deletes a row at the same instant, while a row at 10:00:00.001 survives and its
            // tombstone is removed.
            if (deleted is not null && (prepared is null || deleted.DeletedUtc.ToUniversalTime() >= prepared.ClientUpdatedUtc.ToUniversalTime()))
            { itemsById.Remove(id); tombsById[id] = deleted; }
            else if (prepared is not null) { itemsById[id] = prepared; tombsById.Remove(id); }
        }
        // Checked after merging, so a push whose parts each fit can still be rejected when the
        // stored total exceeds 500.
        if (itemsById.Count > MaxItems) return SyncApplyResult.Reject(tooMany: true);

        var jobsById = new Dictionary<string, SyncCacheJob>(StringComparer.Ordinal);
        foreach (var job in server.CacheJobs ?? []) if (IsItemId(job.ItemId)) jobsById[job.ItemId] = Clone(job);
        foreach (var job in pushedJobs)
        {
            // Invalid jobs are skipped rather than rejecting the push. State must be non-blank and
            // at most 32 characters.
            if (!IsItemId(job.ItemId) || string.IsNullOrWhiteSpace(job.State) || job.State.Length > 32) continue;
            if (!jobsById.TryGetValue(job.ItemId, out var current) || SyncClock.Newer(job.UpdatedUtc, current.UpdatedUtc)) jobsById[job.ItemId] = Clone(job);
        }
        // Jobs for ids that ended deleted are removed. Jobs with neither a row nor a tombstone
        // remain.
        foreach (var id in tombsById.Keys) if (!itemsById.ContainsKey(id)) jobsById.Remove(id);

        // Every list is sorted so identical inputs produce identical output order.
        return new SyncApplyResult
        {
            Catalog = new()
            {
                Items = itemsById.Values.OrderBy(row => row.OrderIndex).ThenBy(row => row.Id, StringComparer.Ordinal).ToList(),
                Deleted = tombsById.Values.OrderBy(tomb => tomb.Id, StringComparer.Ordinal).ToList(),
                CacheJobs = jobsById.Values.OrderBy(job => job.ItemId, StringComparer.Ordinal).ToList(),
            },
        };
    }

    /// <summary>
    /// Non-blank, at most 64 UTF-16 characters, with no whitespace anywhere.
    /// </summary>
    private static bool IsItemId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && id.All(ch => !char.IsWhiteSpace(ch));

    /// <summary>
    /// Normalizes null Source and DisplayName to empty, cuts DisplayName to 256 characters, and
    /// stores the timestamp as UTC. Kind is copied as already validated.
    /// </summary>
    private static SyncRow Prepare(SyncRow row) => new()
    {
        Id = row.Id,
        Kind = row.Kind,
        Source = row.Source ?? "",
        DisplayName = (row.DisplayName ?? "").Length > 256 ? (row.DisplayName ?? "")[..256] : row.DisplayName ?? "",
        PositionSeconds = row.PositionSeconds,
        DurationSeconds = row.DurationSeconds,
        IsFavorite = row.IsFavorite,
        OrderIndex = row.OrderIndex,
        ClientUpdatedUtc = row.ClientUpdatedUtc.ToUniversalTime(),
    };

    private static Dictionary<string, SyncRow> IndexRows(IReadOnlyList<SyncRow>? rows)
    {
        var result = new Dictionary<string, SyncRow>(StringComparer.Ordinal);
        if (rows is null) return result;
        foreach (var row in rows)
        {
            if (!IsItemId(row.Id)) continue;
            if (!result.TryGetValue(row.Id, out var current) || SyncClock.Newer(row.ClientUpdatedUtc, current.ClientUpdatedUtc))
                result[row.Id] = row;
        }
        return result;
    }

    /// <summary>
    /// Only blank ids are skipped, not IsItemId, so long source-key tombstones still take part in
    /// Merge.
    /// </summary>
    private static Dictionary<string, SyncTombstone> IndexTombs(IReadOnlyList<SyncTombstone>? tombstones)
    {
        var result = new Dictionary<string, SyncTombstone>(StringComparer.Ordinal);
        if (tombstones is null) return result;
        foreach (var tomb in tombstones)
        {
            if (string.IsNullOrWhiteSpace(tomb.Id)) continue;
            if (!result.TryGetValue(tomb.Id, out var current) || SyncClock.Newer(tomb.DeletedUtc, current.DeletedUtc))
                result[tomb.Id] = tomb;
        }
        return result;
    }

    /// <summary>
    /// Scans every tombstone and returns the newest one covering the row, or null.
    /// </summary>
    private static SyncTombstone? CoveringTombstone(SyncRow row, Dictionary<string, SyncTombstone> tombs)
    {
        SyncTombstone? covering = null;
        foreach (var tomb in tombs.Values)
            if (Covers(tomb, row) && (covering is null || SyncClock.Newer(tomb.DeletedUtc, covering.DeletedUtc))) covering = tomb;
        return covering;
    }

    /// <summary>
    /// Id matching is exact and case-sensitive, while hash and source matching ignore case, so a
    /// tombstone "ABC…" covers a row whose parsed hash is "abc…".
    /// </summary>
    private static bool Covers(SyncTombstone tombstone, SyncRow row)
    {
        if (string.IsNullOrWhiteSpace(tombstone.Id)) return false;
        if (string.Equals(tombstone.Id, row.Id, StringComparison.Ordinal)) return true;
        if (MediaSourceParser.TryInfoHash(row.Source, out var hash) &&
            string.Equals(tombstone.Id, hash, StringComparison.OrdinalIgnoreCase)) return true;
        return !string.IsNullOrWhiteSpace(row.Source) &&
               string.Equals(tombstone.Id, row.Source.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the remote still holds a covered row that is not newer than the tombstone, meaning
    /// the deletion has not taken effect there.
    /// </summary>
    private static bool CloudStillHasCoveredRow(SyncTombstone tombstone, Dictionary<string, SyncRow> remoteItems)
    {
        foreach (var row in remoteItems.Values)
            if (Covers(tombstone, row) && tombstone.DeletedUtc.ToUniversalTime() >= row.ClientUpdatedUtc.ToUniversalTime())
                return true;
        return false;
    }

    /// <summary>
    /// True when the merge chose a covered row strictly newer than the deletion.
    /// </summary>
    private static bool ChosenRowIsNewer(SyncTombstone tombstone, Dictionary<string, (SyncRow Row, bool PushLocally)> chosen)
    {
        foreach (var (row, _) in chosen.Values)
            if (Covers(tombstone, row) && SyncClock.Newer(row.ClientUpdatedUtc, tombstone.DeletedUtc)) return true;
        return false;
    }

    private static Dictionary<string, SyncCacheJob> IndexJobs(IReadOnlyList<SyncCacheJob>? jobs)
    {
        var result = new Dictionary<string, SyncCacheJob>(StringComparer.Ordinal);
        if (jobs is null) return result;
        foreach (var job in jobs)
        {
            if (!IsItemId(job.ItemId)) continue;
            if (!result.TryGetValue(job.ItemId, out var current) || SyncClock.Newer(job.UpdatedUtc, current.UpdatedUtc))
                result[job.ItemId] = job;
        }
        return result;
    }

    /// <summary>
    /// A plain field copy, without Prepare's trimming or null handling.
    /// </summary>
    private static SyncRow Clone(SyncRow row) => new()
    {
        Id = row.Id,
        Kind = row.Kind,
        Source = row.Source,
        DisplayName = row.DisplayName,
        PositionSeconds = row.PositionSeconds,
        DurationSeconds = row.DurationSeconds,
        IsFavorite = row.IsFavorite,
        OrderIndex = row.OrderIndex,
        ClientUpdatedUtc = row.ClientUpdatedUtc,
    };

    private static SyncTombstone Clone(SyncTombstone tombstone) => new() { Id = tombstone.Id, DeletedUtc = tombstone.DeletedUtc };

    /// <summary>
    /// A negative BytesWritten is clamped to 0, so -5 becomes 0 in every copy made by Apply and
    /// NewerCacheJobs.
    /// </summary>
    private static SyncCacheJob Clone(SyncCacheJob job) => new()
    {
        ItemId = job.ItemId,
        State = job.State,
        BytesWritten = job.BytesWritten < 0 ? 0 : job.BytesWritten,
        PrefixValid = job.PrefixValid,
        UpdatedUtc = job.UpdatedUtc,
    };
}
