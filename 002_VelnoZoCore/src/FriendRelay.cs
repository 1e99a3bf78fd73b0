/*
 * Listens for TCP connections and starts a separate AdmitAsync task for each one. ReadLineAsync
 * reads a short first line byte by byte, and TryHello splits it into a meet id, a from/to role and
 * a 64-character ticket. Links not yet matched sit in _waiting under _gate, each with a Ready
 * completion source, and PumpAsync copies bytes one way between two streams. Instances come only
 * from Start; DisposeAsync cancels the loop, stops the listener and disposes the links still in
 * _waiting.
 */
namespace VelnoZo.Core;

using System.Net;
using System.Net.Sockets;
using System.Text;

// 已连接好友之间只把 TCP 字节流原样转发。

public sealed partial class FriendRelay : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly string _secret;
    private int _live;
    private readonly CancellationTokenSource _cancel = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Waiting> _waiting = new();

    private FriendRelay(TcpListener listener, string secret)
    {
        _listener = listener;
        _secret = secret;
    }

    public int Port { get; private set; }

    /// <summary>
    /// Listening starts before Start returns, so Port holds the bound port, which matters when port
    /// is 0 and the system picks one. The accept loop runs in the background and is not awaited.
    /// </summary>
    public static FriendRelay Start(IPAddress address, int port, string secret)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        var relay = new FriendRelay(listener, secret)
        {
            Port = ((IPEndPoint)listener.LocalEndpoint).Port
        };
        _ = Task.Run(relay.AcceptLoop);
        return relay;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop condition fail. Stop then makes a pending accept throw,
        // and the loop's exception filter turns that into a break.
        _cancel.Cancel();
        _listener.Stop();
        List<Waiting> stranded;
        lock (_gate)
        {
            // Only a snapshot is taken under the lock; the links are disposed after the lock is
            // released.
            stranded = _waiting.Values.ToList();
        }
        foreach (var item in stranded)
        {
            item.Link.Dispose();
        }
        // 已经在转发的两路会持续到任一方断开；这里不等它们。
        await Task.CompletedTask;
    }

    private async Task AcceptLoop()
    {
        while (!_cancel.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cancel.Token);
            }
            catch (Exception exception)
                when (exception is ObjectDisposedException or SocketException or OperationCanceledException)
            {
                break;
            }
            // 单独放任务，不让坏连接卡住后面的人。
            _ = Task.Run(() => AdmitAsync(client));
        }
    }

    /// <summary>
    /// Needs exactly four fields split on single spaces after trimming, so a double space produces
    /// an empty field and fails the count. On any failure every out value is an empty string.
    /// </summary>
    private bool TryHello(string line, out string meetId, out string role, out string ticket)
    {
        meetId = "";
        role = "";
        ticket = "";
        var parts = line.Trim().Split(' ');
        if (parts.Length != 4 || parts[0] != "KKRELAY1")
        {
            return false;
        }
        if (!LanProtocol.IsMeetId(parts[1]) || parts[2] is not "from" and not "to" || parts[3].Length != 64)
        {
            return false;
        }
        meetId = parts[1];
        role = parts[2];
        ticket = parts[3];
        return true;
    }


    private sealed class Waiting
    {
        public RelayLink Link { get; }

        public Waiting(RelayLink link)
        {
            Link = link;
        }

        public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Runs one direction until a read returns 0. It swallows I/O and disposal errors, so a dropped
    /// side simply ends the pump, and it neither flushes nor closes the target.
    /// </summary>
    private static async Task PumpAsync(Stream from, Stream to)
    {
        try
        {
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var read = await from.ReadAsync(buffer);
                if (read <= 0)
                {
                    break;
                }
                await to.WriteAsync(buffer.AsMemory(0, read));
            }
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException or SocketException)
        {
        }
    }

    private static async Task<string?> ReadLineAsync(NetworkStream stream, CancellationToken cancellation)
    {
        // 协议只允许固定短首行；逐字节读，绝不把转发后的数据提前吞掉。
        var buf = new List<byte>(80);
        var one = new byte[1];
        // CR bytes are dropped and don't count toward the 180-byte cap, and LF ends the line. End
        // of stream, or 180 kept bytes with no LF, yields null. Non-ASCII bytes decode as '?'.
        while (buf.Count < 180)
        {
            if (await stream.ReadAsync(one, cancellation) <= 0)
            {
                return null;
            }
            if (one[0] == 10)
            {
                return Encoding.ASCII.GetString(buf.ToArray());
            }
            if (one[0] != 13)
            {
                buf.Add(one[0]);
            }
        }
        return null;
    }
}
