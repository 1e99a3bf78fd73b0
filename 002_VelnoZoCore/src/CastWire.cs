/*
 * Chromecast client for one session: it connects over TLS to a private LAN address, launches the
 * receiver app `AppId`, loads a media URL into it, and then sends pause and stop commands. A
 * background reader thread splits incoming length-prefixed protobuf frames and answers receiver
 * PINGs. It queues every other JSON payload for `WaitFor`, which `Push` uses to wait for the
 * launch reply and then the load reply. A heartbeat thread sends a PING every five seconds.
 * `_generation` is bumped by every `Close`, and each thread, send and wait carries the generation
 * it started under, so work from an older `Push` stops touching the stream once a newer one
 * begins.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace VelnoZo.Core;

/// <summary>Small Chromecast default-media-receiver client.</summary>
public sealed class CastWire : IDisposable
{
    /// <summary>
    /// Receiver application id sent in LAUNCH; `Push` and `TransportId` also search the receiver's
    /// replies for it to find the launched session.
    /// </summary>
    public const string AppId = "CC1AD845";
    public const int DefaultPort = 8009;

    /// <summary>
    /// Channel names written into field 4 of each frame: connection for CONNECT, heartbeat for
    /// PING/PONG, receiver for LAUNCH, and media for LOAD, PAUSE and STOP.
    /// </summary>
    private const string ConnectionNamespace = "urn:x-cast:com.google.cast.tp.connection";
    private const string HeartbeatNamespace = "urn:x-cast:com.google.cast.tp.heartbeat";
    private const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
    private const string MediaNamespace = "urn:x-cast:com.google.cast.media";

    /// <summary>
    /// Serialises frame writes, which come from the `Push` caller, the heartbeat thread and the
    /// reader thread's PONG replies.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Monitor that guards `_incoming`; `Drain` and `Close` pulse it and `WaitFor` waits on it.
    /// </summary>
    private readonly object _incomingLock = new();
    /// <summary>
    /// JSON payloads from the receiver that are neither PING nor PONG, kept in arrival order until
    /// a `WaitFor` call takes the one it matches.
    /// </summary>
    private readonly Queue<string> _incoming = [];
    private TcpClient? _tcp;
    /// <summary>
    /// Volatile because the reader, heartbeat and caller threads all read it, and `Close` sets it
    /// to null while they may be running.
    /// </summary>
    private volatile SslStream? _stream;
    private volatile bool _closed = true;
    /// <summary>
    /// Incremented only by `Close`. Threads and calls compare the value they captured against it,
    /// so any difference means their session has ended.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Empty until a launch reply yields a transport id; `Pause` and `StopPlayback` treat empty as
    /// not connected.
    /// </summary>
    private string _transportId = "";
    private int _mediaSessionId;
    /// <summary>
    /// Starts at 1 and is pre-incremented, so the first request id is 2. `Close` never resets it,
    /// so ids keep rising across sessions.
    /// </summary>
    private int _requestId = 1;

    /// <summary>
    /// Returns `CastOffer.CastOk` only after the receiver has answered the LOAD with MEDIA_STATUS.
    /// Any failed step closes the session (via `Fail`) and returns `CastOffer.CastFailed`. Each of
    /// the two waits can take up to 8 seconds, on top of up to 8 seconds for the TCP connect and 8
    /// more for TLS.
    /// </summary>
    public string Push(string host, int port, string url, string mime, string title)
    {
        // Ends any earlier session and advances the generation before it is captured, so the old
        // reader and heartbeat threads exit.
        Close();
        var generation = _generation;
        _closed = false;
        // Ports outside 1–65535 fall back to 8009; for example, a port of 0 or 70000 connects on
        // 8009.
        var resolvedPort = port is > 0 and <= 65535 ? port : DefaultPort;
        if (!Connect(host, resolvedPort, generation))
            return Fail(CastOffer.CastFailed, generation);
        var current = _stream;
        if (current is null)
            return Fail(CastOffer.CastFailed, generation);
        // Both threads capture this stream and generation, so they stop on their own once `Close`
        // replaces either one.
        var worker = new Thread(() => ReadLoop(current, generation))
        {
            IsBackground = true,
            Name = "fenverel-cast-read",
        };
        var heart = new Thread(() => Heartbeat(generation));
        heart.IsBackground = true;
        heart.Name = "fenverel-cast-ping";
        worker.Start();
        heart.Start();
        // Opens a virtual connection to the platform receiver and asks it to launch the app. The
        // app's reply is recognised only by containing both `AppId` and the text transportId.
        Send(generation, "sender-0", "receiver-0", ConnectionNamespace, """{"type":"CONNECT","origin":{}}""");
        Send(generation, "sender-0", "receiver-0", ReceiverNamespace, LaunchJson(NextId()));
        var launchJson = WaitFor(
            generation,
            text => text.Contains(AppId, StringComparison.Ordinal) && text.Contains("transportId", StringComparison.Ordinal),
            8000);
        if (launchJson is null) return Fail(CastOffer.CastFailed, generation);
        // A reply can pass the text match and still fail JSON parsing here, and that counts as a
        // failed launch.
        var transport = TransportId(launchJson);
        if (string.IsNullOrEmpty(transport)) return Fail(CastOffer.CastFailed, generation);
        // Later CONNECT, LOAD, PAUSE and STOP messages are addressed to this transport id instead
        // of receiver-0.
        _transportId = transport;
        Send(generation, "sender-0", transport, ConnectionNamespace, """{"type":"CONNECT","origin":{}}""");
        Send(generation, "sender-0", transport, MediaNamespace, LoadJson(NextId(), url, mime, title));
        var loadJson = WaitFor(
            generation,
            text => text.Contains("MEDIA_STATUS", StringComparison.Ordinal) || text.Contains("LOAD_FAILED", StringComparison.Ordinal),
            8000);
        if (loadJson is null || loadJson.Contains("LOAD_FAILED", StringComparison.Ordinal))
            return Fail(CastOffer.CastFailed, generation);
        // A MEDIA_STATUS without a readable session id leaves 0 here, which makes `Pause` refuse
        // and `StopPlayback` use session 1.
        _mediaSessionId = MediaSessionId(loadJson);
        return CastOffer.CastOk;
    }

    /// <summary>
    /// Needs both a transport id and a media session id. It returns its confirmation text as soon
    /// as the frame is handed to `Send`, without waiting for a reply.
    /// </summary>
    public string Pause()
    {
        if (_transportId.Length == 0 || _mediaSessionId <= 0)
            return CastOffer.CastNotConnected;
        Send(
            _generation,
            "sender-0",
            _transportId,
            MediaNamespace,
            $$"""{"type":"PAUSE","requestId":{{NextId().ToString(CultureInfo.InvariantCulture)}},"mediaSessionId":{{_mediaSessionId.ToString(CultureInfo.InvariantCulture)}}}""");
        return "已暂停。";
    }

    public string StopPlayback()
    {
        if (_transportId.Length == 0)
            return CastOffer.CastNotConnected;
        // Only a transport id is needed to stop; when no session id was parsed, session 1 is sent
        // instead.
        var session = _mediaSessionId > 0 ? _mediaSessionId : 1;
        Send(
            _generation,
            "sender-0",
            _transportId,
            MediaNamespace,
            $$"""{"type":"STOP","requestId":{{NextId().ToString(CultureInfo.InvariantCulture)}},"mediaSessionId":{{session.ToString(CultureInfo.InvariantCulture)}}}""");
        return "已让 Chromecast 停止。";
    }

    /// <summary>
    /// Called at the start of every `Push`, on failure via `Fail`, and by `Dispose`; it can run
    /// while the reader and heartbeat threads are active.
    /// </summary>
    public void Close()
    {
        // The generation is advanced before the stream is cleared, so a `Send` or `Drain` racing
        // with `Close` sees the change and does nothing.
        _generation++;
        _closed = true;
        var current = _stream;
        var tcp = _tcp;
        _stream = null;
        _tcp = null;
        _transportId = "";
        _mediaSessionId = 0;
        // Disposing the stream unblocks the reader thread's pending `Read`, which then throws and
        // ends `ReadLoop`.
        try { current?.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
        try { tcp?.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
        // Dropping queued replies and waking any waiter makes a blocked `WaitFor` return null
        // right away instead of waiting out its timeout.
        lock (_incomingLock)
        {
            _incoming.Clear();
            Monitor.PulseAll(_incomingLock);
        }
    }

    public static string LaunchJson(int requestId)
        => $$"""{"type":"LAUNCH","appId":"{{AppId}}","requestId":{{requestId.ToString(CultureInfo.InvariantCulture)}}}""";

    /// <summary>
    /// A blank title becomes a fixed default heading and a blank MIME type becomes video/mp4. URL,
    /// type and title pass through `JsonString`, so quotes and control characters are escaped. The
    /// four-dollar raw string keeps the literal JSON braces single, and only `{{{{…}}}}`
    /// interpolates.
    /// </summary>
    public static string LoadJson(int requestId, string url, string mime, string title)
    {
        var heading = string.IsNullOrWhiteSpace(title) ? "看看播放器" : title;
        return
            $$$$"""{"type":"LOAD","requestId":{{{{requestId.ToString(CultureInfo.InvariantCulture)}}}},"autoplay":true,"media":{"contentId":{{{{JsonString(url)}}}},"contentType":{{{{JsonString(string.IsNullOrWhiteSpace(mime) ? "video/mp4" : mime)}}}},"streamType":"BUFFERED","metadata":{"metadataType":1,"title":{{{{JsonString(heading)}}}}}}}""";
    }

    /// <summary>
    /// Returns the first non-empty transportId among entries of status.applications whose appId
    /// equals `AppId`. It returns null for blank or malformed JSON, or when status or an
    /// applications array is missing.
    /// </summary>
    public static string? TransportId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("status", out var status)) return null;
            if (!status.TryGetProperty("applications", out var apps) || apps.ValueKind != JsonValueKind.Array)
                return null;
            foreach (var app in apps.EnumerateArray())
            {
                if (app.TryGetProperty("appId", out var id)
                    && id.GetString() == AppId
                    && app.TryGetProperty("transportId", out var transport))
                {
                    var found = transport.GetString();
                    if (!string.IsNullOrEmpty(found)) return found;
                }
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Reads the status array of a MEDIA_STATUS message and returns the first entry's
    /// mediaSessionId that fits in an int. It returns 0 when the JSON is blank or malformed, when
    /// status is not an array, or when no entry carries an id.
    /// </summary>
    public static int MediaSessionId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("status", out var status)
                || status.ValueKind != JsonValueKind.Array) return 0;
            foreach (var entry in status.EnumerateArray())
            {
                if (entry.TryGetProperty("mediaSessionId", out var id) && id.TryGetInt32(out var session))
                    return session;
            }
        }
        catch (JsonException) { }
        return 0;
    }

    /// <summary>
    /// Builds one Cast frame: a protobuf message with fields 1 and 5 as zero varints, fields 2–4
    /// holding source, destination and namespace, and field 6 holding the UTF-8 JSON payload. The
    /// message is prefixed with its byte length as a 4-byte big-endian integer.
    /// </summary>
    public static byte[] Frame(string source, string destination, string ns, string payload)
    {
        using var message = new MemoryStream();
        WriteVarint(message, 1, 0);
        WriteString(message, 2, source);
        WriteString(message, 3, destination);
        WriteString(message, 4, ns);
        WriteVarint(message, 5, 0);
        WriteString(message, 6, payload);
        var protobuf = message.ToArray();
        var frame = new byte[4 + protobuf.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), protobuf.Length);
        Buffer.BlockCopy(protobuf, 0, frame, 4, protobuf.Length);
        return frame;
    }

    /// <summary>
    /// Reads the frame starting at `offset` up to `end` (or the array's end when `end` is negative)
    /// and returns field 6 as text. It returns empty when the frame is shorter than 4 bytes, when a
    /// length runs past the limit, on an unknown wire type, or when no field 6 is present.
    /// </summary>
    public static string Payload(byte[] frame, int offset = 0, int end = -1)
    {
        if (frame is null || frame.Length < 4) return "";
        var limit = end < 0 ? frame.Length : Math.Min(end, frame.Length);
        // Skips the 4-byte length prefix; `Drain` supplies `end` from that prefix instead.
        var position = offset + 4;
        // Each tag is read as a single byte, which covers the field numbers 1 to 6 that `Frame`
        // writes.
        while (position + 1 < limit)
        {
            var tag = frame[position++] & 0xff;
            var fieldNumber = tag >> 3;
            var wireType = tag & 7;
            // For a varint field, the code skips bytes with the high bit set, then one more for
            // the final byte.
            if (wireType == 0)
            {
                while (position < limit && (frame[position] & 0x80) != 0) position++;
                position++;
            }
            else if (wireType == 2)
            {
                var size = 0;
                var shift = 0;
                while (position < limit)
                {
                    var b = frame[position++] & 0xff;
                    size |= (b & 0x7f) << shift;
                    if ((b & 0x80) == 0) break;
                    shift += 7;
                    // More than five 7-bit groups would not fit a 32-bit length, so such a frame
                    // is treated as unreadable.
                    if (shift > 28) return "";
                }
                if (size < 0 || position + size > limit) return "";
                if (fieldNumber == 6)
                    return Encoding.UTF8.GetString(frame, position, size);
                position += size;
            }
            else
                return "";
        }
        return "";
    }

    /// <summary>
    /// Closes only if the session that failed is still the current one, so a slow failure from an
    /// older `Push` cannot tear down a newer one.
    /// </summary>
    private string Fail(string message, int generation)
    {
        if (generation == _generation) Close();
        return message;
    }

    /// <summary>
    /// Succeeds only for a literal private-LAN IP. The TCP connect and the TLS handshake each get 8
    /// seconds. The stream and client are stored only if `Close` did not run in the meantime;
    /// otherwise both are disposed.
    /// </summary>
    private bool Connect(string host, int port, int generation)
    {
        // Hostnames fail `IPAddress.TryParse` inside `SelectedLanHost`, so no DNS lookup ever
        // happens here.
        if (!SelectedLanHost(host)) return false;
        TcpClient? tcp = null;
        SslStream? ssl = null;
        try
        {
            tcp = new TcpClient();
            tcp.SendTimeout = 8000;
            tcp.ReceiveTimeout = 8000;
            var connected = tcp.ConnectAsync(host, port);
            Observe(connected);
            // The connect task keeps running after a timeout; `Observe` keeps its later failure
            // from going unobserved.
            if (!connected.Wait(TimeSpan.FromSeconds(8)) || connected.IsFaulted)
            {
                tcp.Dispose();
                return false;
            }
            // The same validation method is passed both to the constructor and in the options
            // below.
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, AcceptSelectedDevice);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // Cast provisioning does not depend on public PKI for a private IP.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = AcceptSelectedDevice,
            };
            // `AuthenticateAsClient` runs on a pool thread so that the 8-second `Wait` can give up
            // on a receiver that stalls the handshake.
            var authenticated = Task.Run(() => ssl.AuthenticateAsClient(options));
            Observe(authenticated);
            // The generation check catches a `Close` that ran during the handshake; the new stream
            // is then discarded instead of being published.
            if (!authenticated.Wait(TimeSpan.FromSeconds(8)) || authenticated.IsFaulted || generation != _generation)
            {
                ssl.Dispose();
                tcp.Dispose();
                return false;
            }
            _tcp = tcp;
            _stream = ssl;
            return true;
        }
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException or ObjectDisposedException or AggregateException or InvalidOperationException)
        {
            try { ssl?.Dispose(); } catch (ObjectDisposedException) { }
            try { tcp?.Dispose(); } catch (ObjectDisposedException) { }
            return false;
        }
    }

    /// <summary>
    /// Attaches a continuation that runs only when the task faults and reads its `Exception`. An
    /// abandoned task's error then counts as observed and is not raised as an unobserved task
    /// exception.
    /// </summary>
    private static void Observe(Task task)
    {
        _ = task.ContinueWith(
            static finished => _ = finished.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Used by `Connect` as the TLS certificate callback; it accepts any certificate regardless of
    /// errors.
    /// </summary>
    private static bool AcceptSelectedDevice(
        object? sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
        // Cast receivers use ephemeral self-signed certificates; LAN scope is the gate.
        => true;

    /// <summary>
    /// Accepts only strings that parse as an IP address and that `LanAddresses.IsPrivateLan`
    /// approves.
    /// </summary>
    private static bool SelectedLanHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || !IPAddress.TryParse(host, out var address)) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return LanAddresses.IsPrivateLan(address);
    }

    /// <summary>
    /// Sends a PING to receiver-0 every 5 seconds until the generation changes, the client closes
    /// or the stream is cleared.
    /// </summary>
    private void Heartbeat(int generation)
    {
        while (generation == _generation && !_closed && _stream is not null)
        {
            try { Thread.Sleep(5000); }
            catch (ThreadInterruptedException) { break; }
            // Checked again after the sleep so that no PING goes out on the stream of a session
            // that closed during the wait.
            if (generation != _generation || _closed) return;
            Send(generation, "sender-0", "receiver-0", HeartbeatNamespace, """{"type":"PING"}""");
        }
    }

    /// <summary>
    /// Blocks on reads from this one stream and passes the bytes to `Drain` until a read fails, the
    /// stream ends (a count of 0), or the session or stream changes.
    /// </summary>
    private void ReadLoop(SslStream current, int generation)
    {
        using var pending = new MemoryStream();
        var buffer = new byte[4096];
        while (generation == _generation && !_closed && ReferenceEquals(_stream, current))
        {
            int count;
            try { count = current.Read(buffer, 0, buffer.Length); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or AuthenticationException) { break; }
            if (count <= 0) break;
            pending.Write(buffer, 0, count);
            Drain(pending, generation);
        }
    }

    /// <summary>
    /// Splits `pending` into complete frames. Partial bytes stay in `pending` for the next read.
    /// For example, with 10 buffered bytes where the first frame declares a 4-byte body, 8 bytes
    /// are consumed and the last 2 are written back.
    /// </summary>
    private void Drain(MemoryStream pending, int generation)
    {
        var buffer = pending.ToArray();
        var offset = 0;
        while (buffer.Length - offset >= 4)
        {
            // Reassembles the big-endian length. A first byte of 0x80 or higher gives a negative
            // value, which the next check rejects.
            var size =
                (buffer[offset] << 24)
                | (buffer[offset + 1] << 16)
                | (buffer[offset + 2] << 8)
                | buffer[offset + 3];
            // A negative length or one over 1,000,000 bytes leaves no frame boundary to resync on,
            // so all buffered bytes are dropped.
            if (size < 0 || size > 1_000_000)
            {
                pending.SetLength(0);
                return;
            }
            // The frame's body has not fully arrived, so the loop stops here.
            if (buffer.Length - offset < 4 + size) break;
            var text = Payload(buffer, offset, offset + 4 + size);
            offset += 4 + size;
            // Unreadable frames and PONG replies to the heartbeat are dropped instead of being
            // queued.
            if (text.Length == 0 || text.Contains(@"""PONG""", StringComparison.Ordinal)) continue;
            // The receiver's own PINGs are answered with a PONG on this reader thread and never
            // reach `WaitFor`.
            if (text.Contains(@"""type"":""PING""", StringComparison.Ordinal))
            {
                Send(generation, "sender-0", "receiver-0", HeartbeatNamespace, """{"type":"PONG"}""");
                continue;
            }
            // Enqueueing and pulsing under the monitor wakes `WaitFor`. The generation check stops
            // a stale reader from adding replies to a newer session's queue.
            lock (_incomingLock)
            {
                if (generation != _generation) return;
                _incoming.Enqueue(text);
                Monitor.PulseAll(_incomingLock);
            }
        }
        // Rewrites only the leftover bytes of an unfinished frame, so `pending` never grows past
        // one partial frame.
        pending.SetLength(0);
        if (offset < buffer.Length)
            pending.Write(buffer, offset, buffer.Length - offset);
    }

    /// <summary>
    /// Returns the first queued payload that `match` accepts and removes it from the queue. It
    /// returns null after `timeoutMs`, on `Close`, or when the generation changes. Non-matching
    /// payloads stay queued in order for later waits.
    /// </summary>
    private string? WaitFor(int generation, Func<string, bool> match, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_incomingLock)
        {
            while (true)
            {
                var count = _incoming.Count;
                // Checks exactly the items present at the start of this pass, so items put back in
                // the queue are not re-checked in the same pass.
                for (var i = 0; i < count; i++)
                {
                    var candidate = _incoming.Dequeue();
                    if (generation == _generation && match(candidate))
                        return candidate;
                    // Once the generation has moved on, items are dropped instead of put back,
                    // which empties the queue left by an older session.
                    if (generation == _generation)
                        _incoming.Enqueue(candidate);
                }
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0 || _closed || generation != _generation) return null;
                // `Monitor.Wait` returns false when no pulse arrives before the remaining time
                // runs out.
                if (!Monitor.Wait(_incomingLock, TimeSpan.FromMilliseconds(remaining))) return null;
            }
        }
    }

    /// <summary>
    /// Builds the frame outside the lock and writes it under `_writeLock`. It does nothing for a
    /// stale generation, a closed client or a null stream. Write errors are swallowed, and the
    /// reader thread's loop ending is what shows that the connection is gone.
    /// </summary>
    private void Send(int generation, string source, string destination, string ns, string payload)
    {
        var current = _stream;
        if (current is null || generation != _generation || _closed) return;
        var frame = Frame(source, destination, ns, payload);
        lock (_writeLock)
        {
            // Rechecked under the lock because `Close` may have replaced the stream after the
            // first check; a frame never goes to a stream other than the one captured.
            if (generation != _generation || _closed || !ReferenceEquals(_stream, current)) return;
            try
            {
                current.Write(frame, 0, frame.Length);
                current.Flush();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Atomic because the caller's thread and any other caller can both ask for ids.
    /// </summary>
    private int NextId() => Interlocked.Increment(ref _requestId);

    /// <summary>
    /// Writes the tag byte and then the value as a single 7-bit byte; both callers pass 0.
    /// </summary>
    private static void WriteVarint(Stream output, int field, int value)
    {
        output.WriteByte((byte)((field << 3) | 0));
        // Only the low 7 bits of `value` are kept.
        output.WriteByte((byte)(value & 0x7f));
    }

    /// <summary>
    /// Writes the tag with wire type 2, the UTF-8 byte length as a base-128 varint with the low
    /// group first, and then the bytes. For example, a length of 300 is written as 0xAC 0x02.
    /// </summary>
    private static void WriteString(Stream output, int field, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        output.WriteByte((byte)((field << 3) | 2));
        var size = bytes.Length;
        while (size >= 0x80)
        {
            output.WriteByte((byte)((size & 0x7f) | 0x80));
            size >>= 7;
        }
        output.WriteByte((byte)size);
        output.Write(bytes, 0, bytes.Length);
    }

    private static string JsonString(string value)
    {
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': builder.Append(@"\\"); break;
                case '"': builder.Append(@"\"""); break;
                case '\n': builder.Append(@"\n"); break;
                case '\r': builder.Append(@"\r"); break;
                default:
                    if (ch < ' ')
                        builder.Append(@"\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        builder.Append(ch);
                    break;
            }
        }
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// `Dispose` does exactly what `Close` does, so it leaves no session or threads behind.
    /// </summary>
    public void Dispose() => Close();
}
