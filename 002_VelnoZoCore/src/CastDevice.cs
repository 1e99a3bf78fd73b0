/*
 * Holds one discovered cast receiver's display name, LAN address and port, defaulting to the
 * protocol's standard port.
 */
namespace VelnoZo.Core;

public sealed class CastDevice
{
    public string Name { get; init; } = "Chromecast";
    public string Host { get; init; } = "";
    public int Port { get; init; } = CastWire.DefaultPort;
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "Chromecast" : Name;
}
