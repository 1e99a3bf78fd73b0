/*
 * Plain data records passed between LAN discovery and sending: a peer seen on the network with its
 * endpoint and identifying strings, a sighting that groups peers with a blocked flag, and the
 * outcome of a send.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VelnoZo.Core;

/// <summary>Someone running this app on the same network.</summary>
public sealed class LanPeer
{
    public required IPAddress Address { get; init; }
    public required int Port { get; init; }
    /// <summary>
    /// Optional strings default to empty rather than null, so readers can compare them without null
    /// checks.
    /// </summary>
    public string Fingerprint { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tag { get; init; } = "";
}

/// <summary>What discovery saw on this network.</summary>
public sealed class LanSight
{
    public bool Blocked { get; init; }
    public IReadOnlyList<LanPeer> Peers { get; init; } = Array.Empty<LanPeer>();
}

public sealed class LanSendResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
}
