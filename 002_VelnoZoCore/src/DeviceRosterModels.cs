/*
 * Immutable snapshot types whose properties are set only at creation. Strings default to empty and
 * lists to empty arrays, so readers never see null unless a creator passes it. `RosterDevice`
 * carries fields matching both `AuthDeviceSnap` (Addresses, Online, Tag) and `LanDeviceSnap`
 * (host, port, fingerprint, here as LanHost, LanPort and Fingerprint).
 */
namespace VelnoZo.Core;

public sealed class AuthDeviceSnap
{
    public string Name { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Tag { get; init; } = "";
    public IReadOnlyList<string> Addresses { get; init; } = [];
    public bool Current { get; init; }
    public bool Online { get; init; }
    public int Port { get; init; }
}

public sealed class LanDeviceSnap
{
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Tag { get; init; } = "";
}

public sealed class RosterDevice
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Note { get; init; } = "";
    public IReadOnlyList<string> Addresses { get; init; } = [];
    /// <summary>
    /// `RosterDevice` flags are independent booleans that all default to false when not set.
    /// </summary>
    public bool OnLan { get; init; }
    public string LanHost { get; init; } = "";
    public int LanPort { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Tag { get; init; } = "";
    public bool ThisDevice { get; init; }
    public bool SameAccount { get; init; }
    public bool Online { get; init; }
}
