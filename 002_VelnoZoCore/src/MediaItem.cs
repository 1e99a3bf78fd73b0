using System;

namespace VelnoZo.Core;

public sealed class MediaItem
{
    /// <summary>
    /// Each new instance gets a fresh id of 32 lowercase hex digits with no hyphens, from the "N"
    /// format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public PlaybackSourceKind Kind { get; set; }

    public string Source { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public double PositionSeconds { get; set; }

    public double DurationSeconds { get; set; }

    /// <summary>
    /// Defaults to the moment of construction, in UTC.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public bool IsFavorite { get; set; }

    public bool AllowsStreamRecord { get; set; }

    /// <summary>True when this row was added from a 看看 link Grant (remote file only).</summary>
    public bool FromGrant { get; set; }

    /// <summary>Preview Grant id, if any (local or remote).</summary>
    public string GrantId { get; set; } = "";

    /// <summary>active | revoked | expired | consumed for display only.</summary>
    public string ShareState { get; set; } = "";
}
