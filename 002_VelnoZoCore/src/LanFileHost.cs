/*
 * Serves one local file over plain HTTP to other devices on the network. The constructor binds a
 * listener and starts AcceptLoop, which hands each connection to Serve on its own task. Serve
 * reads the request header and requires the path /c/{token}/... . It then answers with the whole
 * file or with the byte range resolved by ByteRanges.TrySlice. PublicUrl and ProbeUrl build links
 * in that shape, and Dispose cancels and stops the listener to end the loop.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VelnoZo.Core;

/// <summary>
/// Serves the current local video file over HTTP on the LAN so a TV or phone
/// can play it with a plain URL — no cloud, no account. One random token is
/// minted per host instance, so every new host gets a new URL.
///
/// The token only hides the URL; it does NOT turn the bytes into ciphertext.
/// What travels is the raw file, with byte-range support for seeking.
/// </summary>
public sealed class LanFileHost : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _path;
    private readonly string _token;
    private readonly string _fileName;
    private readonly Task _accept;
    private readonly CancellationTokenSource _cancel = new();

    private LanFileHost(string path)
    {
        _path = path;
        // 16 random bytes in lower-case hex give a 32-character token, which Serve compares
        // exactly against the second path segment.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _fileName = SafeName(Path.GetFileName(path));

        // Port 0 lets the OS pick a free port, which is read back into Port. Binding IPAddress.Any
        // makes the file reachable on every interface, not just the advertised one.
        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Accepting starts inside the constructor, so a host is live as soon as TryStart returns
        // it.
        _accept = Task.Run(AcceptLoop);
    }

    public int Port { get; }

    /// <summary>Minted per host instance, so a new host invalidates old URLs.</summary>
    public string Token => _token;

    /// <summary>Address advertised to other devices, or null when no usable LAN address is found.</summary>
    public string? PublicUrl
    {
        get
        {
            // This is re-evaluated on every read, so the URL follows whichever address
            // PreferredIpv4 ranks best at that moment.
            IPAddress? ip = LanAddresses.PreferredIpv4();
            if (ip == null)
            {
                return null;
            }
            return Advertise(ip, Port, _token, _fileName);
        }
    }

    /// <summary>Loopback URL for the same file.</summary>
    public string ProbeUrl => Format(IPAddress.Loopback, Port, _token, _fileName);

    /// <summary>Starts a host for the file, or returns null when it is missing or cannot be served.</summary>
    public static LanFileHost? TryStart(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // Failures while the constructor starts the listener are caught here and become null, like
        // a missing file.
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new LanFileHost(path);
        }
        catch (Exception ex) when (ex is IOException or SocketException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for an address CanAdvertise rejects, a non-positive port or a blank token.
    /// </summary>
    public static string? Advertise(IPAddress host, int port, string token, string fileName)
    {
        if (!LanAddresses.CanAdvertise(host) || port <= 0 || string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        return Format(host, port, token, SafeName(fileName));
    }

    public void Dispose()
    {
        try
        {
            // Cancelling first makes AcceptLoop's pending accept fail with cancellation requested,
            // so it leaves through its first catch.
            _cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        try
        {
            _listener.Stop();
        }
        catch (SocketException)
        {
        }
        try
        {
            // Waits at most two seconds for AcceptLoop to end. Connections already handed to Serve
            // are not awaited.
            _accept.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is AggregateException or ObjectDisposedException)
        {
        }
    }

    private async Task AcceptLoop()
    {
        while (!_cancel.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cancel.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_cancel.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }
            // Each client is served on its own thread-pool task without awaiting it, so one long
            // download does not hold up the next accept.
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // These timeouts cover reading the request. They are replaced by stream timeouts
                // once the body starts.
                LanStreamSockets.ApplyRequestTimeouts(client);
                using NetworkStream stream = client.GetStream();
                // An empty result means the peer closed the connection or sent no header end
                // within the buffer, so the connection is dropped without a reply.
                string header = ReadHeader(stream);
                if (header.Length == 0)
                {
                    return;
                }
                string[] lines = header.Split("\r\n");
                string[] start = lines[0].Split(' ');
                if (start.Length < 2)
                {
                    return;
                }
                string method = start[0];
                bool head = method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
                if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase) && !head)
                {
                    WriteStatus(stream, 405, "不允许这个请求。");
                    return;
                }
                string target = start[1];
                int q = target.IndexOf('?');
                if (q >= 0)
                {
                    target = target.Substring(0, q);
                }
                // Only the first two segments are checked, so /c/{token}/any-name serves the file
                // whatever name follows. The query string has already been cut off.
                string[] seg = target.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (seg.Length < 2 || !seg[0].Equals("c", StringComparison.Ordinal) ||
                    !string.Equals(seg[1], _token, StringComparison.Ordinal))
                {
                    WriteStatus(stream, 404, "找不到。");
                    return;
                }
                long size = new FileInfo(_path).Length;
                string? rangeHeader = null;
                // A later Range line overwrites an earlier one.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                    {
                        rangeHeader = lines[i].Substring("Range:".Length).Trim();
                    }
                }
                if (!ByteRanges.TrySlice(rangeHeader, size, out long rangeStart, out long rangeEnd, out bool partial))
                {
                    string bad = "HTTP/1.1 416 Range Not Satisfiable\r\n" +
                                 "Accept-Ranges: bytes\r\nContent-Range: bytes */" + size.ToString(CultureInfo.InvariantCulture) +
                                 "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(bad));
                    return;
                }
                // rangeEnd is inclusive. For a 1000-byte file and range 0–499, length is 500 and
                // Content-Range reads bytes 0-499/1000. An empty file always gives length 0.
                long length = size == 0 ? 0 : (rangeEnd - rangeStart + 1);
                int status = partial ? 206 : 200;
                string extra = partial
                    ? "Content-Range: bytes " + rangeStart.ToString(CultureInfo.InvariantCulture) + "-" +
                      rangeEnd.ToString(CultureInfo.InvariantCulture) + "/" + size.ToString(CultureInfo.InvariantCulture) + "\r\n"
                    : "";
                string mime = DlnaProtocol.Mime(_fileName);
                string resp = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) +
                              (partial ? " Partial Content" : " OK") +
                              "\r\nContent-Type: " + mime +
                              "\r\nAccept-Ranges: bytes\r\n" + extra +
                              "Content-Length: " + length.ToString(CultureInfo.InvariantCulture) +
                              "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(resp));
                // HEAD gets the same headers as GET, including Content-Length, but no body.
                if (head || length == 0)
                {
                    return;
                }
                LanStreamSockets.ApplyStreamTimeouts(client);
                using FileStream fs = new(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The file is opened with FileShare.ReadWrite, so another process may keep writing
                // it. Copying starts at the range start.
                fs.Seek(rangeStart, SeekOrigin.Begin);
                byte[] chunk = new byte[65536];
                long left = length;
                while (left > 0)
                {
                    // Copies in 64 KiB chunks and stops early if the file returns no more bytes
                    // before length is reached.
                    int want = (int)Math.Min(chunk.Length, left);
                    int got = fs.Read(chunk, 0, want);
                    if (got <= 0)
                    {
                        break;
                    }
                    stream.Write(chunk, 0, got);
                    left -= got;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is consumed. It stops at CR LF CR
    /// LF, at 8192 bytes, or when the peer closes, and returns "" in the last two cases.
    /// </summary>
    private static string ReadHeader(NetworkStream stream)
    {
        byte[] buf = new byte[8192];
        int n = 0;
        while (n < buf.Length)
        {
            int r = stream.Read(buf, n, 1);
            if (r <= 0)
            {
                break;
            }
            n += r;
            if (n >= 4 && buf[n - 4] == 13 && buf[n - 3] == 10 && buf[n - 2] == 13 && buf[n - 1] == 10)
            {
                return Encoding.ASCII.GetString(buf, 0, n);
            }
        }
        return "";
    }

    private static void WriteStatus(NetworkStream stream, int status, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        // The status line has no reason phrase. Content-Length counts the UTF-8 bytes of the body,
        // not its characters.
        string resp = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) +
                      " \r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " +
                      body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(resp));
        stream.Write(body);
    }

    private static string Format(IPAddress? host, int port, string token, string fileName)
    {
        // The name is cleaned again and percent-escaped, so a space becomes %20.
        return "http://" + host + ":" + port.ToString(CultureInfo.InvariantCulture) +
               "/c/" + token + "/" + Uri.EscapeDataString(SafeName(fileName));
    }

    /// <summary>
    /// Blank names become "video". Slashes and backslashes become underscores so the name stays one
    /// path segment, and the name is cut to 80 characters.
    /// </summary>
    private static string SafeName(string name)
    {
        string n = string.IsNullOrWhiteSpace(name) ? "video" : name.Trim();
        n = n.Replace('\\', '_').Replace('/', '_');
        if (n.Length > 80)
        {
            n = n.Substring(0, 80);
        }
        return n.Length == 0 ? "video" : n;
    }
}
