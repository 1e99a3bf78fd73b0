/*
 * Builds the device roster by folding cloud-account rows and LAN discovery rows onto a fixed first
 * row for this machine. Merge creates that local row first. It then adds one row per accepted
 * account device; the row flagged Current is folded into the local row instead of being added.
 * Each LAN answer is either attached to an existing row, matched by tag or as a self echo, or
 * added as a new row. CollapseSelf runs last: it drops later rows judged to be this machine and
 * moves their LAN endpoint onto the first row. Rows are always replaced by new RosterDevice values
 * rather than edited in place.
 */
using System.Globalization;

namespace VelnoZo.Core;

/// <summary>Merged device list: this PC, same-account cloud rows, LAN-only extras. The cloud row
/// wins title when both know it.</summary>
public static class DeviceRoster
{
    public const string CallerHeader = "X-Fenverel-Device";

    /// <summary>Merge auth + LAN lists into one roster. Local row is always first.</summary>
    /// <param name="auth">Devices from <c>/v1/auth/devices</c>; may be null.</param>
    /// <param name="lan">Devices from <c>/v1/lan/devices</c> filtered to this account; may be null.</param>
    /// <param name="localKind">Kind token of this PC, e.g. "windows" or "macos".</param>
    /// <param name="localName">Published name of this PC; empty for default.</param>
    /// <param name="selfFingerprint">Pairing fingerprint of this machine's LAN responder.</param>
    public static IReadOnlyList<RosterDevice> Merge(
        IReadOnlyList<AuthDeviceSnap>? auth,
        IReadOnlyList<LanDeviceSnap>? lan,
        string? localKind = null,
        string? localName = null,
        string? selfFingerprint = null)
    {
        // An empty normalized kind gives the local row a fixed fallback title instead of a
        // published name.
        var local = LanProtocol.NormalizeKind(localKind);
        var list = new List<RosterDevice>
        {
            new RosterDevice
            {
                Key = "local",
                Title = local.Length == 0 ? "这台" : LanProtocol.PublishName(local, localName),
                Kind = local,
                ThisDevice = true,
                SameAccount = true,
                Online = true,
                Note = "在线",
            },
        };
        // seenLan dedupes LAN answers by their "lan:host:port" key and seenTag dedupes account
        // rows by tag, both case-insensitively.
        var seenLan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenTag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (auth is not null)
        {
            foreach (var row in auth)
            {
                if (row is null) continue;
                // When Platform normalizes to nothing, the kind is derived from name and platform
                // through CloudFace and normalized again, so the filter below sees the same token
                // form.
                var face = LanProtocol.NormalizeKind(row.Platform);
                if (face.Length == 0)
                {
                    (_, face) = LanProtocol.CloudFace(row.Name, row.Platform);
                    face = LanProtocol.NormalizeKind(face);
                }
                // Rows whose kind is not a player platform are dropped before their tag is
                // recorded, so they never block a later row with the same tag.
                if (!DevicePresence.IsPlayerPlatform(face)) continue;
                var tag = (row.Tag ?? "").Trim();
                // The Current row is this machine as the cloud sees it: it claims its tag and is
                // folded into index 0 instead of being appended.
                if (row.Current)
                {
                    if (tag.Length > 0) seenTag.Add(tag);
                    list[0] = WithLocal(list[0], row, face);
                    continue;
                }
                // Only the first row per non-empty tag is kept; rows without a tag are never
                // deduplicated.
                if (tag.Length > 0 && !seenTag.Add(tag)) continue;
                // A cloud row counts as on the LAN only when its kind may advertise endpoints, at
                // least one filtered address survives and the sanitized port is positive; the
                // first filtered address becomes the host.
                IReadOnlyList<string> addrs = DevicePresence.CanAdvertiseEndpoints(face)
                    ? DevicePresence.FilterAddresses(row.Addresses)
                    : Array.Empty<string>();
                var port = DevicePresence.SanitizePort(face, row.Port);
                var host = addrs.Count > 0 && port > 0 ? addrs[0] : "";
                var onLan = host.Length > 0;
                // Untagged rows are keyed by kind plus the index they are about to take, which
                // keeps keys unique; with the local row and one account row already present, a
                // "windows" row gets "account:windows:2".
                var key = tag.Length > 0
                    ? "account:" + tag
                    : "account:" + face + ":" + list.Count.ToString(CultureInfo.InvariantCulture);
                list.Add(new RosterDevice
                {
                    Key = key,
                    Title = DevicePresence.DisplayName(face, row.Name),
                    Kind = face,
                    Note = row.Online ? "在线" : "离线",
                    Online = row.Online,
                    OnLan = onLan,
                    SameAccount = true,
                    LanHost = host,
                    LanPort = onLan ? port : 0,
                    Tag = tag,
                    Addresses = addrs,
                });
            }
        }

        if (lan is not null)
        {
            foreach (var row in lan)
            {
                if (row is null) continue;
                var host = (row.Host ?? "").Trim();
                // The port must be 1 to 65535, and hosts that are blank or contain '@' or a space
                // are skipped.
                if (host.Length == 0 || row.Port is <= 0 or > 65535 || host.Contains('@') || host.Contains(' '))
                    continue;
                var lanKey = "lan:" + host + ":" + row.Port.ToString(CultureInfo.InvariantCulture);
                // Only the first answer for a given host and port is used, with the host compared
                // case-insensitively.
                if (!seenLan.Add(lanKey)) continue;
                var kind = LanProtocol.NormalizeKind(row.Kind);
                var fp = row.Fingerprint ?? "";
                // A LAN row counts as same-account only when it carries a fingerprint exactly
                // equal to this machine's; an empty fingerprint never matches.
                var same = fp.Length > 0 && string.Equals(fp, selfFingerprint ?? "", StringComparison.Ordinal);
                var tag = (row.Tag ?? "").Trim();
                // A tag match wins; only when no row shares the tag is the answer tested against
                // the local row as a self echo and then merged into index 0.
                var idx = FindMerge(list, tag);
                if (idx < 0 && FriendHome.IsSelfEcho(list[0].Title, list[0].Kind, LanProtocol.PublishName(kind, row.Name), kind, same))
                    idx = 0;
                if (idx >= 0)
                    list[idx] = AttachLan(list[idx], host, row.Port, fp, kind);
                else
                    list.Add(new RosterDevice
                    {
                        Key = lanKey,
                        Title = LanProtocol.PublishName(kind, row.Name),
                        Kind = kind,
                        OnLan = true,
                        Online = true,
                        Note = "在线",
                        SameAccount = same,
                        LanHost = host,
                        LanPort = row.Port,
                        Fingerprint = fp,
                        Tag = tag,
                    });
            }
        }

        return CollapseSelf(list);
    }

    /// <summary>
    /// Keeps the local row's key, title and LAN fields and takes the tag and endpoint-filtered
    /// addresses from the cloud Current row; the cloud kind is used only when the local kind is
    /// empty.
    /// </summary>
    private static RosterDevice WithLocal(RosterDevice local, AuthDeviceSnap row, string faceKind)
    {
        IReadOnlyList<string> addrs = DevicePresence.CanAdvertiseEndpoints(faceKind)
            ? DevicePresence.FilterAddresses(row.Addresses)
            : Array.Empty<string>();
        return new RosterDevice
        {
            Key = local.Key,
            Title = local.Title,
            Kind = local.Kind.Length > 0 ? local.Kind : faceKind,
            Note = "在线",
            ThisDevice = true,
            OnLan = local.OnLan,
            SameAccount = true,
            Online = true,
            LanHost = local.LanHost,
            LanPort = local.LanPort,
            Fingerprint = local.Fingerprint,
            Tag = (row.Tag ?? "").Trim(),
            Addresses = addrs,
        };
    }

    /// <summary>
    /// Returns the first row whose tag equals the given one case-insensitively, or -1 for an empty
    /// tag, so untagged answers never merge by tag.
    /// </summary>
    private static int FindMerge(IReadOnlyList<RosterDevice> list, string tag)
    {
        if (tag.Length == 0) return -1;
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i].Tag, tag, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Puts the LAN host first in Addresses unless already present (compared case-insensitively)
    /// and forces the row online, on the LAN and same-account; a new fingerprint replaces the old
    /// only when non-empty, and kind is filled in only when the row had none.
    /// </summary>
    private static RosterDevice AttachLan(
        RosterDevice row,
        string host,
        int port,
        string fingerprint,
        string kind)
    {
        var addrs = new List<string>(row.Addresses ?? Array.Empty<string>());
        if (host.Length > 0 && !addrs.Contains(host, StringComparer.OrdinalIgnoreCase))
            addrs.Insert(0, host);
        return new RosterDevice
        {
            Key = row.Key,
            Title = row.Title,
            Kind = row.Kind.Length > 0 ? row.Kind : kind,
            Note = "在线",
            ThisDevice = row.ThisDevice,
            OnLan = true,
            SameAccount = true,
            Online = true,
            LanHost = host,
            LanPort = port,
            Fingerprint = fingerprint.Length > 0 ? fingerprint : row.Fingerprint,
            Tag = row.Tag,
            Addresses = addrs,
        };
    }

    /// <summary>
    /// Keeps row 0 and every later row unless it is flagged ThisDevice or IsSelfEcho matches it to
    /// row 0; a dropped row with a full LAN endpoint is attached to the kept first row, so with
    /// several echoes the last one's host and port remain while their addresses accumulate.
    /// </summary>
    private static List<RosterDevice> CollapseSelf(List<RosterDevice> list)
    {
        // Lists of zero or one row are returned as the same instance.
        if (list.Count <= 1) return list;
        var result = new List<RosterDevice> { list[0] };
        for (var i = 1; i < list.Count; i++)
        {
            var row = list[i];
            if (row.ThisDevice || FriendHome.IsSelfEcho(list[0].Title, list[0].Kind, row.Title, row.Kind, row.SameAccount))
            {
                if (row.OnLan && row.LanPort > 0 && row.LanHost.Length > 0)
                    result[0] = AttachLan(result[0], row.LanHost, row.LanPort, row.Fingerprint, row.Kind);
                continue;
            }
            result.Add(row);
        }
        return result;
    }
}
