/*
 * A small HTTP/1.1 server on a raw TCP listener, plus a UDP responder that answers discovery
 * probes with this host's announce. Start binds both and runs each accepted connection on its own
 * task. That task reads one request, routes it, writes one response and closes. Pairing routes and
 * the browser upload routes need no token. Every other route needs a share token checked against
 * `_tokens`. The pairing code, its challenges, failure counts and tokens change only under
 * `_pairGate`. Saves into the inbox are serialized by `_inboxLock`, and the status text shown to
 * the user sits behind `_lineGate`.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelnoZo.Core;

/// <summary>Serves the LAN share over TCP: a readable list, byte ranges, and receiving into the inbox.</summary>
public sealed partial class LanShareServer : IDisposable
{
    /// <summary>
    /// Called again on every library or file request, so responses reflect the share list as it is
    /// at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<LanShareItem>> _items;
    private readonly string? _inbox;
    private readonly Action<string>? _received;
    private Action<string, string>? _receivedFrom;
    private Func<string, CancellationToken, Task<bool>>? _admitPass;
    private readonly SemaphoreSlim _inboxLock = new(1, 1);
    private readonly CancellationTokenSource _cancel = new();
    private readonly object _pairGate = new();
    /// <summary>
    /// Maps each issued nonce to its expiry. Entries are capped at 32 and dropped whenever the code
    /// is replaced.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by `AddressKey`: the miss count for that address and the end of its 10-minute window.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset Until)> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Share token to deadline. `ShareTokenActive` removes expired tokens only when they are
    /// presented.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// `_code` and `_codeUntil` are read and written only under `_pairGate`.
    /// </summary>
    private string _code;
    private DateTimeOffset _codeUntil;
    /// <summary>
    /// Volatile because connection tasks read it while a caller may set it from another thread.
    /// </summary>
    private volatile bool _paused;
    private TcpListener? _listener;
    private UdpClient? _discovery;
    private int _port;
    private int _discoveryPort;
    private volatile bool _browserUpload;
    private string _userId = "";
    private string _lanKey = "";
    private string _kind = "";
    private string _displayName = "";
    private string _deviceTag = "";
    private string _receiveLine = "还没有打开接收";
    private readonly object _lineGate = new();
    private readonly object _idGate = new();

    public LanShareServer(Func<IReadOnlyList<LanShareItem>> items, string? inboxDirectory = null, Action<string>? received = null)
    {
        _items = items;
        _inbox = string.IsNullOrWhiteSpace(inboxDirectory) ? null : inboxDirectory;
        _received = received;
        // The first code is valid for 10 minutes. After that, reads through `PairCode` or
        // `MatchesCode` rotate it lazily, since no timer runs.
        _code = NewCode();
        _codeUntil = DateTimeOffset.UtcNow.AddMinutes(10);
    }

    /// <summary>The six-digit code. Expires and rotates.</summary>
    public string PairCode
    {
        get
        {
            lock (_pairGate)
            {
                // Checking expiry before returning means a caller never sees a code that has
                // already lapsed.
                RefreshCode();
                return _code;
            }
        }
    }

    /// <summary>Rotate now and forget the failed attempts.</summary>
    public void RotateCode()
    {
        lock (_pairGate)
        {
            ReplaceCode();
            // Wiping the failure counts gives every address a fresh five attempts against the new
            // code.
            _failures.Clear();
        }
    }

    public int Port => _port;
    public int DiscoveryPort => _discoveryPort;

    /// <summary>Let a browser upload into the inbox.</summary>
    public bool BrowserUpload { get => _browserUpload; set => _browserUpload = value; }

    /// <summary>Stop accepting new uploads without closing the library reader.</summary>
    public bool ReceivePaused { get => _paused; set => _paused = value; }

    public string Fingerprint { get { lock (_idGate) return LanProtocol.Fingerprint(_userId); } }

    public void WhenReceived(Action<string, string>? received) => _receivedFrom = received;
    public void WhenFriendPass(Func<string, CancellationToken, Task<bool>>? admit) => _admitPass = admit;

    /// <summary>Who this host is.</summary>
    public void SetIdentity(string userId, string kind, string name, string deviceId, string? lanKey = null)
    {
        lock (_idGate)
        {
            // Invalid values are stored as empty strings instead of throwing; ids and keys are
            // trimmed and lowercased.
            _userId = LanProtocol.IsUserId(userId) ? userId.Trim().ToLowerInvariant() : "";
            _lanKey = LanProtocol.IsLanKey(lanKey) ? lanKey!.Trim().ToLowerInvariant() : "";
            _kind = LanProtocol.NormalizeKind(kind);
            _displayName = LanProtocol.PublishName(_kind, name);
            _deviceTag = LanProtocol.DeviceTag(deviceId);
        }
    }

    private string CurrentAnnounce()
    {
        string user, kind, name, tag;
        lock (_idGate) { user = _userId; kind = _kind; name = _displayName; tag = _deviceTag; }
        // All four identity fields are copied in one lock, so an announce never mixes an old name
        // with a new user. An announce sent before `SetIdentity` carries empty values.
        return LanProtocol.HostAnnounce(_port, LanProtocol.Fingerprint(user), kind, name, tag);
    }

    public string ReceiveLine { get { lock (_lineGate) return _receiveLine; } }

    public bool MatchesCode(string raw)
    {
        var code = LanProtocol.NormalizeCode(raw);
        // An input that normalizes to empty is rejected before taking the lock, so it can never
        // match.
        if (code.Length == 0) return false;
        lock (_pairGate)
        {
            RefreshCode();
            return string.Equals(code, _code, StringComparison.Ordinal);
        }
    }

    /// <summary>Bind the stream and start answering discovery.</summary>
    public void Start(int streamPort = 47651, int discoveryPort = 47650)
    {
        // The listener binds all interfaces. Port 0 would get an OS-chosen port, which is why the
        // real port is read back from the endpoint.
        _listener = new TcpListener(IPAddress.Any, streamPort);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);

        // Discovery is optional. If the UDP port cannot be bound, the share still serves over TCP
        // and `DiscoveryPort` stays 0.
        try
        {
            _discovery = new UdpClient(discoveryPort) { EnableBroadcast = true };
            _discoveryPort = ((IPEndPoint)_discovery.Client.LocalEndPoint!).Port;
            _ = Task.Run(DiscoverLoop);
        }
        catch (SocketException)
        {
            _discovery?.Dispose();
            _discovery = null;
        }
    }

    public void Dispose()
    {
        // Cancelling first makes both loops stop at their next check. Stopping the listener makes
        // a pending accept throw, which ends `AcceptLoop`.
        _cancel.Cancel();
        try { _listener?.Stop(); } catch { /* closing */ }
        try { _discovery?.Dispose(); } catch { /* closing */ }
    }

    private async Task AcceptLoop()
    {
        if (_listener is null) return;
        while (!_cancel.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cancel.Token); }
            catch { return; }
            // Each connection gets its own task and no limit is placed on how many run at once.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task DiscoverLoop()
    {
        if (_discovery is null) return;
        while (!_cancel.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try { packet = await _discovery.ReceiveAsync(_cancel.Token); }
            catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { return; }

            // Packets that are not discovery probes get no reply.
            if (!LanProtocol.IsDiscover(Encoding.UTF8.GetString(packet.Buffer))) continue;
            var reply = Encoding.UTF8.GetBytes(CurrentAnnounce());
            try { await _discovery.SendAsync(reply, reply.Length, packet.RemoteEndPoint); }
            catch { /* one unreachable phone does not stop the rest */ }
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            // The bounded 8-second timeouts apply while the request is read. File streaming and
            // receiving lift them later.
            LanStreamSockets.ApplyRequestTimeouts(client);
            try
            {
                await using var stream = client.GetStream();
                var (header, rest) = await ReadHeaders(stream);
                // An empty header means the peer closed, or sent 8 KB without a blank line; the
                // connection is closed without a reply.
                if (header.Length == 0) return;

                var lineEnd = header.IndexOf("\r\n", StringComparison.Ordinal);
                if (lineEnd < 0) { await WriteStatus(stream, 400, "没有发出去"); return; }

                // Example: "GET /v1/file/abc?x=1 HTTP/1.1" splits into "GET", "/v1/file/abc?x=1"
                // and "HTTP/1.1". The query is then cut off into `query`.
                var parts = header[..lineEnd].Split(' ');
                var isGet = parts.Length >= 2 && string.Equals(parts[0], "GET", StringComparison.Ordinal);
                var isPost = parts.Length >= 2 && string.Equals(parts[0], "POST", StringComparison.Ordinal);
                if (!isGet && !isPost) { await WriteStatus(stream, 405, "只接受读取或接收"); return; }

                var path = parts[1];
                var query = "";
                var cut = path.IndexOf('?');
                if (cut >= 0) { query = path[(cut + 1)..]; path = path[..cut]; }
                // Backslashes and ".." anywhere in the raw path are refused before any route is
                // matched.
                if (path.Contains('\\') || path.Contains("..", StringComparison.Ordinal))
                { await WriteStatus(stream, 404, "没有这个文件"); return; }

                // Pairing routes come before the token check because they are how a client obtains
                // a token.
                if (isPost && string.Equals(path, "/v1/pair/challenge", StringComparison.Ordinal))
                { await WriteChallenge(stream); return; }
                if (isPost && string.Equals(path, "/v1/pair", StringComparison.Ordinal))
                { await CompletePair(stream, header, RemoteAddress(client)); return; }

                // `&&` binds tighter than `||`, so this reads as GET of "/" or "/upload", or POST
                // of "/upload".
                if (isGet && (string.Equals(path, "/", StringComparison.Ordinal)
                              || string.Equals(path, "/upload", StringComparison.Ordinal))
                    || isPost && string.Equals(path, "/upload", StringComparison.Ordinal))
                {
                    if (!_browserUpload || string.IsNullOrEmpty(_inbox))
                    { await WriteStatus(stream, 404, "现在没有在接收文件。"); return; }
                    if (isGet)
                    {
                        var html = Encoding.UTF8.GetBytes(WifiReceive.PageHtml());
                        await WriteBytes(stream, 200, "text/html; charset=utf-8", html, null, html.Length);
                        return;
                    }
                    await ReceiveUpload(stream, header, query, rest, RemoteAddress(client));
                    return;
                }

                // Everything else carries the token issued at pairing.
                var auth = ReadHeader(header, "Authorization");
                // The scheme is "Lan " in any case, and the whole header value may be at most 84
                // characters.
                if (auth is null || !auth.StartsWith("Lan ", StringComparison.OrdinalIgnoreCase)
                    || auth.Length > "Lan ".Length + 80)
                { await WriteStatus(stream, 401, "要先配对"); return; }
                var token = auth["Lan ".Length..].Trim();
                // The cheap format check runs first; the lookup also drops the token if it has
                // expired.
                if (!LanProtocol.IsShareToken(token) || !ShareTokenActive(token))
                { await WriteStatus(stream, 403, "配对已经过期"); return; }

                if (isGet && string.Equals(path, "/v1/library", StringComparison.Ordinal))
                {
                    var json = Encoding.UTF8.GetBytes(LanProtocol.LibraryJson(_items()));
                    await WriteBytes(stream, 200, "application/json; charset=utf-8", json, null, json.Length);
                    return;
                }

                if (isPost && string.Equals(path, "/v1/inbox", StringComparison.Ordinal))
                { await ReceiveInbox(stream, header, query, rest); return; }

                // Any POST to a path not matched above ends here.
                if (!isGet) { await WriteStatus(stream, 404, "没有这个文件"); return; }
                if (!path.StartsWith("/v1/file/", StringComparison.Ordinal))
                { await WriteStatus(stream, 404, "没有这个文件"); return; }

                var encoded = path["/v1/file/".Length..];
                // The id is percent-decoded, then both sides are normalized the same way and
                // compared ordinally with a linear scan of the current list.
                var wanted = LanFileKeys.NormalizeId(Uri.UnescapeDataString(encoded));
                var item = wanted.Length == 0 ? null
                    : _items().FirstOrDefault(candidate => string.Equals(LanFileKeys.NormalizeId(candidate.Id), wanted, StringComparison.Ordinal));
                // An item that is listed but whose file is gone from disk also gets 404.
                if (item is null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path))
                { await WriteStatus(stream, 404, "没有这个文件"); return; }

                // Timeouts are lifted only now that the request is fully read, as
                // `ApplyStreamTimeouts` requires, so a long download is not cut off.
                LanStreamSockets.ApplyStreamTimeouts(client);
                await WriteFile(stream, item.Path, ReadHeader(header, "Range"));
            }
            catch { /* one bad connection does not stop the host */ }
        }
    }

    private async Task WriteChallenge(NetworkStream stream)
    {
        // Sixteen random bytes give 32 lowercase hex characters, the form `IsNonce` accepts.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_pairGate)
        {
            RefreshCode();
            // Expired nonces are dropped first, so the cap of 32 counts only live ones.
            DropChallenges(DateTimeOffset.UtcNow);
            // Each phone holds one; far more than a room of them is abuse.
            if (_challenges.Count >= 32) _challenges.Clear();
            // A nonce lasts 2 minutes, or less if the code is replaced, because `ReplaceCode`
            // clears all challenges.
            _challenges[nonce] = DateTimeOffset.UtcNow.AddMinutes(2);
        }
        var body = Encoding.UTF8.GetBytes("{\"nonce\":\"" + nonce + "\"}");
        await WriteBytes(stream, 200, "application/json; charset=utf-8", body, null, body.Length);
    }

    private void NoteFailure(IPAddress? remote)
    {
        if (remote is null) return;
        lock (_pairGate)
        {
            var key = AddressKey(remote);
            var now = DateTimeOffset.UtcNow;
            var count = 1;
            // An earlier record counts only while its window is open. Each miss pushes the window
            // 10 minutes past that miss. Example: misses 1 to 4 stored, and the fifth rotates the
            // code.
            if (_failures.TryGetValue(key, out var prior) && prior.Until > now) count = prior.Count + 1;
            if (count >= 5)
            {
                // Five misses from one address are not a mistyped digit.
                ReplaceCode();
                // Rotation clears every address's count, not only the one that hit five.
                _failures.Clear();
                return;
            }
            _failures[key] = (count, now.AddMinutes(10));
        }
    }

    private bool ShareTokenActive(string token)
    {
        lock (_pairGate)
        {
            if (!_tokens.TryGetValue(token, out var deadline)) return false;
            if (deadline <= DateTimeOffset.UtcNow) { _tokens.Remove(token); return false; }
            return true;
        }
    }

    /// <summary>Holds _pairGate.</summary>
    private void RefreshCode()
    {
        // The code is replaced only once its deadline has passed; callers must already hold
        // `_pairGate`.
        if (DateTimeOffset.UtcNow < _codeUntil) return;
        ReplaceCode();
    }

    /// <summary>Holds _pairGate.</summary>
    private void ReplaceCode()
    {
        _code = NewCode();
        _codeUntil = DateTimeOffset.UtcNow.AddMinutes(10);
        // Clearing challenges ties each nonce to the code that was current when it was issued.
        _challenges.Clear();
    }

    /// <summary>Holds _pairGate.</summary>
    private void DropChallenges(DateTimeOffset now)
    {
        List<string>? gone = null;
        // Expired keys are collected first because a `Dictionary` cannot be modified while it is
        // being enumerated.
        foreach (var (nonce, deadline) in _challenges)
            if (deadline <= now) (gone ??= new()).Add(nonce);
        if (gone is null) return;
        foreach (var nonce in gone) _challenges.Remove(nonce);
    }

    private static string NewCode()
        => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Thirty-two lowercase hex characters encode 16 bytes; `IsMac` requires 64.
    /// </summary>
    private static bool IsNonce(string? text) => IsLowerHex(text, 32);
    private static bool IsMac(string? text) => IsLowerHex(text, 64);

    private static bool IsLowerHex(string? text, int length)
    {
        if (string.IsNullOrEmpty(text) || text.Length != length) return false;
        foreach (var c in text)
            if (!(c is >= '0' and <= '9' || c is >= 'a' and <= 'f')) return false;
        return true;
    }

    private static IPAddress? RemoteAddress(TcpClient client)
        => client.Client.RemoteEndPoint is IPEndPoint endpoint ? endpoint.Address : null;

    private static string AddressKey(IPAddress address)
        => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();

    private async Task ReceiveInbox(NetworkStream stream, string header, string query, byte[] rest)
    {
        // Requests are refused in this order: paused, no inbox, bad name, bad length, too large.
        // All of these are checked before any body bytes are read.
        if (_paused) { await WriteStatus(stream, 404, "已经暂停"); return; }
        if (string.IsNullOrEmpty(_inbox))
        { await WriteStatus(stream, 404, "这台电脑现在不接收文件。"); return; }

        // `ClassifyName` also yields the cleaned name in `safe`, which is the name that gets saved
        // and displayed.
        var classified = LanTransfer.ClassifyName(LanTransfer.QueryValue(query, "name"), out var safe);
        if (classified is LanNameProblem.Empty or LanNameProblem.Traversal)
        { await WriteStatus(stream, 400, "这个文件名不能发送。"); return; }
        if (classified == LanNameProblem.Extension)
        { await WriteStatus(stream, 400, "只发送视频、音频和字幕"); return; }

        var declared = ReadHeader(header, "Content-Length");
        // `NumberStyles.None` accepts digits only, so "+5", " 5" and "-1" fail to parse. A length
        // of 0 is refused too.
        if (!long.TryParse(declared, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length <= 0)
        { await WriteStatus(stream, 400, "读不到文件大小，没有发送"); return; }
        if (length > LanTransfer.MaxBytes) { await WriteStatus(stream, 413, "文件太大"); return; }

        // A long send should not die at the generic request timeout.
        stream.ReadTimeout = Timeout.Infinite;
        stream.WriteTimeout = Timeout.Infinite;

        var expect = ReadHeader(header, "Expect");
        // A client waiting on "Expect: 100-continue" gets the interim response so it starts
        // sending the body.
        if (expect is not null && expect.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            var accepted = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            await stream.WriteAsync(accepted);
        }

        // Only one save runs at a time across both receive paths. A cancelled wait throws, and
        // `Serve` swallows that.
        await _inboxLock.WaitAsync(_cancel.Token);
        LanSaveResult result;
        try
        {
            SetLine("正在接收 " + safe);
            // `rest` holds body bytes that arrived together with the headers, so it is passed
            // along with the stream.
            result = await LanTransfer.SaveAsync(_inbox, safe, stream, length, rest, _cancel.Token,
                (got, total) => SetLine("正在接收 " + safe + "（" + got.ToString(CultureInfo.InvariantCulture)
                                        + "/" + total.ToString(CultureInfo.InvariantCulture) + "）"));
        }
        finally { _inboxLock.Release(); }

        if (result.Ok)
        {
            var from = LanProtocol.PublishFrom(LanTransfer.QueryValue(query, "from"));
            SetLine(from.Length == 0 ? "已接收 " + safe : SidebarCopy.ReceivedFrom(from));
            // Each callback has its own guard, so a throwing handler does not stop the other
            // handler or the response.
            try { _received?.Invoke(result.Path!); } catch { /* the written file stands on its own */ }
            try { _receivedFrom?.Invoke(result.Path!, from); } catch { }
        }
        else
        {
            SetLine(result.Message);
        }
        // The HTTP status and body text come from the save result, whether it succeeded or failed.
        await WriteStatus(stream, result.Status, result.Message);
    }

    private async Task ReceiveUpload(NetworkStream stream, string header, string query, byte[] rest, IPAddress? remote)
    {
        if (_paused) { await WriteStatus(stream, 404, "已经暂停"); return; }
        if (string.IsNullOrEmpty(_inbox))
        { await WriteStatus(stream, 404, "现在没有在接收文件。"); return; }

        // A code in the query is checked up front, and a miss counts toward rotation. When there
        // is none, the upload handler can check a code through the callback below.
        var code = LanTransfer.QueryValue(query, "code");
        var codeAlreadyOk = false;
        if (!string.IsNullOrEmpty(code))
        {
            if (!MatchesCode(code)) { NoteFailure(remote); SetLine("配对码不对"); await WriteStatus(stream, 403, "配对码不对"); return; }
            codeAlreadyOk = true;
        }

        var declared = ReadHeader(header, "Content-Length");
        if (!long.TryParse(declared, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length <= 0)
        { SetLine("读不到文件大小，没有发送"); await WriteStatus(stream, 400, "读不到文件大小，没有发送"); return; }
        // The limit here is 1 MiB (1,048,576 bytes) above `LanTransfer.MaxBytes`, unlike the inbox
        // route.
        if (length > LanTransfer.MaxBytes + 1024 * 1024)
        { SetLine("文件太大"); await WriteStatus(stream, 413, "文件太大"); return; }

        stream.ReadTimeout = Timeout.Infinite;
        stream.WriteTimeout = Timeout.Infinite;

        var expect = ReadHeader(header, "Expect");
        if (expect is not null && expect.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            var accepted = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            await stream.WriteAsync(accepted);
        }

        LanSaveResult result;
        await _inboxLock.WaitAsync(_cancel.Token);
        try
        {
            result = await WifiReceive.AcceptAsync(
                ReadHeader(header, "Content-Type"), stream, rest, length, _inbox,
                raw =>
                {
                    // A wrong code checked through this callback counts against the same address,
                    // just like a wrong query code.
                    if (MatchesCode(raw)) return true;
                    NoteFailure(remote);
                    return false;
                },
                codeAlreadyOk, SetLine, _cancel.Token);
        }
        finally { _inboxLock.Release(); }

        if (result.Ok)
        {
            // The announce callback has already set the line.
            try { _received?.Invoke(result.Path!); } catch { /* the file stands on its own */ }
        }
        else if (string.IsNullOrEmpty(ReceiveLine) || ReceiveLine.StartsWith("正在接收", StringComparison.Ordinal))
        {
            SetLine(result.Message);
        }
        else if (!result.Ok)
        {
            SetLine(result.Message);
        }

        await WriteStatus(stream, result.Status, result.Message);
    }

    private void SetLine(string text) { lock (_lineGate) _receiveLine = text; }

    /// <summary>
    /// Range-aware and allocation-flat: a seek does not reread the file, and a
    /// large file does not land in memory.
    /// </summary>
    private static async Task WriteFile(NetworkStream stream, string path, string? rangeHeader)
    {
        // `FileShare.ReadWrite` lets the file stay open for writing elsewhere while it is served.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var window = LanProtocol.ParseRange(rangeHeader, file.Length);
        // An unsatisfiable range gets 416 before any headers for the file are written.
        if (!window.Valid) { await WriteStatus(stream, 416, "范围不正确"); return; }

        // Example: "bytes=0-99" on a 1000-byte file gives Start 0 and End 99, so the count is 100
        // and Content-Range is "bytes 0-99/1000". An empty file always sends 0 bytes.
        var count = file.Length == 0 ? 0 : window.End - window.Start + 1;
        var range = window.Partial
            ? $"bytes {window.Start}-{window.End}/{file.Length}"
            : null;

        var head = new StringBuilder();
        head.Append(window.Partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        head.Append("Content-Type: application/octet-stream\r\n");
        head.Append("Accept-Ranges: bytes\r\n");
        head.Append("Content-Length: ").Append(count).Append("\r\n");
        if (range is not null) head.Append("Content-Range: ").Append(range).Append("\r\n");
        head.Append("Connection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));

        if (count == 0) return;
        // Seeking to Start reads only the requested window, without rereading what precedes it.
        file.Position = window.Start;
        var buffer = new byte[64 * 1024];
        long sent = 0;
        while (sent < count)
        {
            // Example: with count 100000, the first read asks for 65536 bytes and the second for
            // 34464.
            var want = (int)Math.Min(buffer.Length, count - sent);
            var read = await file.ReadAsync(buffer.AsMemory(0, want));
            if (read <= 0) return;   // the file shrank under us; the phone keeps what arrived
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
        }
    }

    /// <summary>Read the request line and headers, keeping any body bytes that came with them.</summary>
    private static async Task<(string header, byte[] bodyStart)> ReadHeaders(NetworkStream stream)
    {
        // Headers must fit in 8 KB. A longer header leaves the loop without a terminator and
        // returns empty.
        var data = new byte[8 * 1024];
        var used = 0;
        while (used < data.Length)
        {
            var read = await stream.ReadAsync(data.AsMemory(used, data.Length - used));
            if (read <= 0) break;
            used += read;
            if (used < 4) continue;
            // After each read the scan restarts from the beginning, so a terminator split across
            // two reads is still found.
            for (var index = 0; index <= used - 4; index++)
            {
                if (data[index] != '\r' || data[index + 1] != '\n' || data[index + 2] != '\r' || data[index + 3] != '\n') continue;
                var bodyAt = index + 4;
                // Bytes after the blank line are the start of the body and are returned so they
                // are not lost.
                var spill = used > bodyAt ? data[bodyAt..used] : Array.Empty<byte>();
                // The header is decoded as ASCII, so any non-ASCII byte turns into '?'.
                return (Encoding.ASCII.GetString(data, 0, bodyAt), spill);
            }
        }
        return ("", Array.Empty<byte>());
    }

    /// <summary>
    /// Returns the trimmed value of the first line whose name matches case-insensitively, or null
    /// when no line matches.
    /// </summary>
    private static string? ReadHeader(string header, string name)
    {
        var prefix = name + ":";
        foreach (var line in header.Split("\r\n", StringSplitOptions.None))
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return line[prefix.Length..].Trim();
        return null;
    }

    private static async Task WriteStatus(NetworkStream stream, int status, string message, string? extraHeaders = null)
    {
        var body = Encoding.UTF8.GetBytes(message);
        await WriteBytes(stream, status, "text/plain; charset=utf-8", body, null, body.Length, extraHeaders);
    }

    private static async Task WriteBytes(NetworkStream stream, int status, string type, byte[] body,
        string? contentRange, long length, string? extraHeaders = null)
    {
        // Any status code not listed here is sent with the phrase "Error".
        var phrase = status switch
        {
            200 => "OK",
            201 => "Created",
            206 => "Partial Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            413 => "Payload Too Large",
            416 => "Range Not Satisfiable",
            _ => "Error",
        };
        var head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(phrase).Append("\r\n");
        head.Append("Content-Type: ").Append(type).Append("\r\n");
        // `Content-Length` is written from `length` as given; every caller here passes
        // `body.Length`.
        head.Append("Content-Length: ").Append(length).Append("\r\n");
        head.Append("Accept-Ranges: bytes\r\n");
        if (contentRange is not null) head.Append("Content-Range: ").Append(contentRange).Append("\r\n");
        if (!string.IsNullOrEmpty(extraHeaders)) head.Append(extraHeaders);
        head.Append("Connection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
        // An empty body writes nothing after the headers.
        if (body.Length > 0) await stream.WriteAsync(body);
    }
}
