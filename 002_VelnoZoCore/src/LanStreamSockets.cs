using System.Net.Sockets;

namespace VelnoZo.Core;

/// <summary>
/// LAN API sockets are request/response (bounded timeouts). File bodies are open-ended and must not
/// share those SO_RCVTIMEO/SO_SNDTIMEO values.
/// </summary>
public static class LanStreamSockets
{
    public const int RequestTimeoutMs = 8000;
    /// <summary>
    /// Zero disables the socket timeout, so a slow file body never fails mid-transfer.
    /// </summary>
    public const int StreamTimeoutMs = 0; // infinite

    public static void ApplyRequestTimeouts(TcpClient client)
    {
        // Small request and response writes go out immediately instead of waiting for Nagle
        // batching.
        client.NoDelay = true;
        client.ReceiveTimeout = RequestTimeoutMs;
        client.SendTimeout = RequestTimeoutMs;
    }

    /// <summary>Call only after the request is fully read.</summary>
    public static void ApplyStreamTimeouts(TcpClient client)
    {
        client.NoDelay = true;
        client.ReceiveTimeout = StreamTimeoutMs;
        client.SendTimeout = StreamTimeoutMs;
    }
}
