/*
 * A one-file HTTP server on the loopback interface. The constructor opens a listener on a free
 * port, makes a random URL path and starts an accept loop that hands each connection to its own
 * task. Each request gets one answer and then the connection closes. GET or HEAD for the exact
 * path gets 200 or 206 with byte ranges, a Range that can't be met gets 416, and anything else
 * gets 404. The body comes from the copy callback given to Start, called with the first byte, the
 * byte count and the network stream; CopyRange is a ready-made body for a seekable stream shared
 * by several requests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>
/// Serves one media stream to mpv over HTTP on 127.0.0.1, with byte ranges so the
/// player can seek. The bytes come from the caller's copy callback.
/// </summary>
public sealed class LoopbackFileRelay : IDisposable
{
    readonly TcpListener _listener;
    readonly long _length;
    readonly Func<long, long, Stream, bool> _copy;
    readonly CancellationTokenSource _cancel = new();
    readonly string _path;

    LoopbackFileRelay(long length, Func<long, long, Stream, bool> copy)
    {
        _length = length;
        _copy = copy;
        // Port 0 lets the OS pick a free port, which is read back below to build the URL.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // 12 random bytes give a 24-character hex path segment, so a request must carry the exact
        // Url to reach the media.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _path = "/" + token + "/media";
        Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + _path;
        // The accept loop runs in the background until Dispose cancels it.
        _ = Task.Run(AcceptLoop);
    }

    public string Url { get; }

    /// <summary>Null when no loopback port can be opened.</summary>
    public static LoopbackFileRelay? Start(long length, Func<long, long, Stream, bool> copy)
    {
        try {
            return new LoopbackFileRelay(length, copy);
        }
        catch (SocketException) {
            // If binding or starting the listener fails, the caller gets null instead of an
            // exception.
            return null;
        }
    }

    /// <summary>Copies count bytes from start; each chunk is positioned and read under the gate, so requests can share one stream.</summary>
    public static bool CopyRange(Stream media, object gate, Func<bool> disposed, long start, long count, Stream output)
    {
        var buffer = new byte[64 * 1024];
        var position = start;
        var left = count;
        try {
            while (left > 0) {
                // Checked before every chunk so a disposed source ends the copy within one buffer.
                if (disposed()) {
                    return false;
                }
                int got;
                // Seeks on every chunk because another request may have moved the shared position
                // in between; the write stays outside the lock so a slow reader doesn't hold up
                // the others.
                lock (gate) {
                    media.Seek(position, SeekOrigin.Begin);
                    got = media.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                }
                // The stream ended before count bytes were read.
                if (got <= 0) {
                    return false;
                }
                output.Write(buffer, 0, got);
                position += got;
                left -= got;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or NotSupportedException) {
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling ends the accept loop; stopping the listener also makes a pending accept
        // throw, which the loop treats as the end.
        try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
        try { _listener.Stop(); } catch (SocketException) { }
    }

    async Task AcceptLoop()
    {
        while (!_cancel.IsCancellationRequested) {
            TcpClient client;
            try {
                client = await _listener.AcceptTcpClientAsync(_cancel.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) {
                break;
            }
            // Each connection gets its own task, so a long body transfer doesn't block the next
            // request, such as a seek while the first range is still streaming.
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client) {
            try {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                // The request line is split on spaces, so "GET /path HTTP/1.1" gives method, path
                // and version in that order.
                var start = (reader.ReadLine() ?? "").Split(' ');
                string? range = null;
                // Headers are read up to the blank line; only the last Range header is kept.
                for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) {
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) {
                        range = line["Range:".Length..].Trim();
                    }
                }
                var head = start[0] == "HEAD";
                // The path must match exactly, any query included; HEAD passes the same test as
                // GET.
                if (start.Length < 2 || (start[0] != "GET" && !head) || start[1] != _path) {
                    Write(stream, "404 Not Found", "Content-Length: 0\r\n");
                    return;
                }
                var size = _length.ToString(CultureInfo.InvariantCulture);
                // TrySlice turns the Range value, or its absence, into an inclusive first and last
                // byte and says whether the reply is partial.
                if (!ByteRanges.TrySlice(range, _length, out var first, out var last, out var partial)) {
                    Write(stream, "416 Range Not Satisfiable", "Content-Range: bytes */" + size + "\r\nContent-Length: 0\r\n");
                    return;
                }
                // Both bounds are inclusive, so bytes 100 to 199 make 100 bytes.
                var count = last - first + 1;
                Write(stream, partial ? "206 Partial Content" : "200 OK",
                    "Content-Type: application/octet-stream\r\n"
                    + (partial ? "Content-Range: bytes " + first.ToString(CultureInfo.InvariantCulture) + "-" + last.ToString(CultureInfo.InvariantCulture) + "/" + size + "\r\n" : "")
                    + "Content-Length: " + count.ToString(CultureInfo.InvariantCulture) + "\r\n");
                // HEAD gets the same headers with no body.
                if (!head) {
                    _copy(first, count, stream);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) {
            }
        }
    }

    static void Write(Stream stream, string status, string headers)
    {
        // Every reply carries Connection: close, so each connection serves one request and the
        // player opens a new one for each range.
        var text = "HTTP/1.1 " + status + "\r\nAccept-Ranges: bytes\r\n" + headers + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(text));
    }
}
