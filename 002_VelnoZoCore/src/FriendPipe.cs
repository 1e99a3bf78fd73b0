/*
 * Moves one file between two paired peers, either over a byte stream (TCP or a relay link) or over
 * a bare UDP socket, and helps set up that path by parsing address text and asking STUN servers
 * for the socket's public address. Both transports start with the same handshake: the sender sends
 * a meet id and the proof from LanProtocol.FriendMeetProof, and the receiver hands them to its
 * admit callback, which must return a 32-byte key. Every piece of the file is then sealed with
 * AES-GCM under that key, and the piece's index is used as both the nonce counter and the
 * associated data. The stream path frames the pieces with 4-byte lengths and ends with a zero
 * length. The UDP path numbers its packets, with packet 0 carrying the FILE header, and uses a
 * sliding window, cumulative acks and resends. On receipt, ChunkStream or a temporary file feeds
 * LanTransfer.SaveAsync.
 */
namespace VelnoZo.Core;

using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// 直连通道：STUN 读出公网地址用的 UDP 收发，还有直连接通后在两端之间来回的文件传输。
public static class FriendPipe
{
    // TCP 一次读写块。
    public const int TcpChunk = 16384;

    // UDP 一个数据包带的数据量。
    public const int UdpPlain = 1000;

    // 发送方同时在外面的数据包上限。
    public const int UdpWindow = 32;

    // STUN（RFC 5389）固定的 magic cookie。
    private static readonly byte[] StunMagic = { 0x21, 0x12, 0xA4, 0x42 };

    // 把候选地址格式化成唯一形式；不是有效地址返回 ""。
    public static string NormalizeCandidate(string raw)
    {
        return TryParseCandidate(raw, out var end) ? Format(end) : "";
    }

    // 从一条文字里读出 IP 数字和端口；读不出就返回 false。
    public static bool TryParseCandidate(string raw, out IPEndPoint end)
    {
        // A placeholder is assigned first because an out parameter must be set on every return
        // path, including each false one.
        end = new IPEndPoint(IPAddress.None, 0);
        var t = (raw ?? "").Trim();
        // The 64-character cap applies after trimming; empty or whitespace-only input fails here.
        if (t.Length > 64 || t.Length == 0)
        {
            return false;
        }

        string hostPart;
        string portPart;
        if (t.StartsWith('['))
        {
            // Bracketed form "[host]:port": close is the index of "]:", so close <= 1 rejects both
            // a missing "]:" (-1) and an empty host in "[]:80" (1).
            var close = t.IndexOf("]:", StringComparison.Ordinal);
            if (close <= 1)
            {
                return false;
            }

            hostPart = t[1..close];
            portPart = t[(close + 2)..];
        }
        else
        {
            // Without brackets the split is at the last colon, so unbracketed "::1:80" reads as
            // host "::1" and port 80; a leading colon or a trailing colon with no port fails.
            var colon = t.LastIndexOf(':');
            if (colon <= 0 || colon == t.Length - 1)
            {
                return false;
            }

            hostPart = t[..colon];
            portPart = t[(colon + 1)..];
        }

        if (!IPAddress.TryParse(hostPart, out var address))
        {
            return false;
        }

        // NumberStyles.None accepts plain decimal digits only, so signs, spaces and hex are
        // rejected before the 1–65535 range check.
        if (!int.TryParse(portPart, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
        {
            return false;
        }

        // IPv4-mapped IPv6 addresses are turned back into IPv4, so one host yields one canonical
        // form.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        end = new IPEndPoint(address, port);
        return true;
    }

    // 把写成 主机:端口 的一段读出来。主机是 IP 数字，或一个名字。
    public static bool TryParseEndpoint(string raw, out string host, out int port)
    {
        host = "";
        port = 0;
        // Unlike TryParseCandidate, this allows up to 200 characters and a host name, but rejects
        // any inner space.
        var t = (raw ?? "").Trim();
        if (t.Length > 200 || t.Length == 0 || t.Contains(' '))
        {
            return false;
        }

        int portStart;
        if (t.StartsWith('['))
        {
            var close = t.IndexOf("]:", StringComparison.Ordinal);
            if (close <= 1)
            {
                return false;
            }

            // For the bracketed form, host keeps its brackets ("[::1]:9000" gives host "[::1]")
            // and portStart is the colon right after ']'.
            host = t[..(close + 1)];
            portStart = close + 1;
        }
        else
        {
            // Otherwise the last colon splits host and port; a trailing colon leaves empty port
            // text, which int.TryParse rejects.
            portStart = t.LastIndexOf(':');
            if (portStart <= 0)
            {
                return false;
            }

            host = t[..portStart];
        }

        if (!int.TryParse(t[(portStart + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port))
        {
            return false;
        }

        // The host is not resolved or checked here; only non-emptiness and the port range decide
        // the result.
        return host.Length > 0 && port is >= 1 and <= 65535;
    }

    // 读出对上这次请求的 STUN 成功回应里的映射地址（只认 IPv4）。
    public static bool TryParseStun(ReadOnlySpan<byte> message, ReadOnlySpan<byte> transactionId, out IPEndPoint mapped)
    {
        mapped = new IPEndPoint(IPAddress.None, 0);
        // A STUN header is 20 bytes: type, length, magic cookie and a 12-byte transaction id,
        // which must equal the one this socket sent.
        if (message.Length < 20 || transactionId.Length != 12)
        {
            return false;
        }

        // 0x0101 is a Binding Success Response; requests and error responses are rejected.
        if (message[0] != 0x01 || message[1] != 0x01)
        {
            return false;
        }

        if (!message.Slice(4, 4).SequenceEqual(StunMagic) || !message.Slice(8, 12).SequenceEqual(transactionId))
        {
            return false;
        }

        // The header's length field bounds the attribute walk, clipped to the bytes actually
        // received so that an oversized length cannot run past the buffer.
        var length = BinaryPrimitives.ReadUInt16BigEndian(message.Slice(2, 2));
        var p = 20;
        var end = Math.Min(message.Length, 20 + length);
        while (p + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(message.Slice(p, 2));
            var len = BinaryPrimitives.ReadUInt16BigEndian(message.Slice(p + 2, 2));
            var body = p + 4;
            // An attribute whose value would run past the end invalidates the whole message rather
            // than being skipped.
            if (body + len > end)
            {
                return false;
            }

            // 0x0001 is MAPPED-ADDRESS and 0x0020 is XOR-MAPPED-ADDRESS; both need at least 8
            // value bytes: reserved, family, port and a 4-byte IPv4 address.
            if ((type == 0x0001 || type == 0x0020) && len >= 8)
            {
                var family = message[body + 1];
                var port = BinaryPrimitives.ReadUInt16BigEndian(message.Slice(body + 2, 2));
                if (type == 0x0020)
                {
                    // In XOR-MAPPED-ADDRESS the port is XORed with the top 16 bits of the magic
                    // cookie.
                    port ^= BinaryPrimitives.ReadUInt16BigEndian(StunMagic);
                }

                // Family 0x01 is IPv4; any other family is passed over and the walk continues, so
                // a later IPv4 attribute can still match.
                if (family == 0x01 && len >= 8)
                {
                    var raw = new byte[4];
                    message.Slice(body + 4, 4).CopyTo(raw);
                    // For the XOR form, each of the 4 address bytes is XORed with the matching
                    // cookie byte.
                    if (type == 0x0020)
                    {
                        raw[0] ^= StunMagic[0];
                        raw[1] ^= StunMagic[1];
                        raw[2] ^= StunMagic[2];
                        raw[3] ^= StunMagic[3];
                    }

                    mapped = new IPEndPoint(new IPAddress(raw), port);
                    // The first IPv4 address attribute decides the result; a port of 0 makes it
                    // fail even though mapped has already been set.
                    return port is >= 1 and <= 65535;
                }
            }

            // Attribute values are padded to a multiple of 4: a length of 5 advances the walk by
            // 8, and a length of 8 also by 8.
            p = body + ((len + 3) & ~3);
        }

        return false;
    }

    // 依次向每台 STUN 服务器发一份询问，拿到第一份回应里的公网地址就停；都没有回应返回 null。
    public static async Task<IPEndPoint?> MapAsync(UdpClient client, CancellationToken cancellation)
    {
        // The servers are tried in order, each with its own 2-second limit, all through the
        // caller's socket, so the reported address belongs to that socket's binding.
        string[] hosts = { "stun.l.google.com", "stun.cloudflare.com" };
        int[] ports = { 19302, 3478 };
        for (var i = 0; i < hosts.Length; i++)
        {
            var mapped = await MapOneAsync(client, hosts[i], ports[i], cancellation);
            if (mapped != null)
            {
                return mapped;
            }
        }

        return null;
    }

    private static async Task<IPEndPoint?> MapOneAsync(UdpClient client, string host, int port, CancellationToken cancellation)
    {
        try
        {
            // A fresh random transaction id ties the reply to this query; TryParseStun rejects
            // replies that carry any other id.
            var id = new byte[12];
            RandomNumberGenerator.Fill(id);
            // The query is a 20-byte Binding Request (type 0x0001) with no attributes, so its
            // length bytes 2–3 stay 0.
            var query = new byte[20];
            query[0] = 0x00;
            query[1] = 0x01;
            StunMagic.CopyTo(query, 4);
            id.CopyTo(query, 8);

            IPAddress? address = null;
            // Only an address of the socket's own family can be reached from it, so the first
            // matching DNS result is used; if none matches, this server is skipped.
            foreach (var candidate in Dns.GetHostAddresses(host))
            {
                if (candidate.AddressFamily == client.Client.AddressFamily)
                {
                    address = candidate;
                    break;
                }
            }
            if (address is null)
            {
                return null;
            }

            // One linked source caps both the send and the receive wait at about 2 seconds while
            // still honoring the caller's token.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            wait.CancelAfter(TimeSpan.FromSeconds(2));
            await client.SendAsync(query, new IPEndPoint(address, port), wait.Token);

            var deadline = DateTimeOffset.UtcNow.AddSeconds(2);
            // Unrelated datagrams arriving on the same socket are read and dropped until a
            // matching reply comes or the deadline passes.
            while (DateTimeOffset.UtcNow < deadline)
            {
                var hit = await WaitPacketAsync(client, wait.Token, deadline);
                if (!hit.Ok)
                {
                    break;
                }

                if (hit.Packet is not null && TryParseStun(hit.Packet, id, out var mapped))
                {
                    return mapped;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException || (ex is OperationCanceledException && !cancellation.IsCancellationRequested))
        {
        }

        // Socket or IO errors and this method's own timeout end in null so that the next server
        // can be tried; cancellation through the caller's token is not caught and propagates.
        return null;
    }

    // 从这台电脑上发一份文件，传完要等对方回 SAVED 的确认。
    public static async Task<LanSendResult> SendStreamAsync(
        Stream stream,
        string pass,
        string meetId,
        string filePath,
        string fromName,
        CancellationToken cancellation,
        Action<long, long>? progress = null)
    {
        // Prepare rejects a missing, empty, oversized or disallowed file before any network
        // traffic.
        var ready = Prepare(filePath, out var fileName, out var length);
        if (!ready.Ok)
        {
            return new LanSendResult { Message = ready.Message };
        }

        // proof is sent for the receiver's admit check; key is never written to the stream and
        // only seals the chunks.
        var proof = LanProtocol.FriendMeetProof(pass, meetId);
        var key = LanProtocol.FriendMeetSeal(pass, meetId);
        // A proof other than 64 characters or a key other than 32 bytes stops the send before
        // anything is written.
        if (proof.Length != 64 || key.Length != HMACSHA256.HashSizeInBytes)
        {
            return new LanSendResult { Message = "配对没有通过" };
        }

        // The meet line is the first thing on the stream; the receiver answers "OK" or "NO", which
        // is read here with a 16-byte line limit.
        await WriteAscii(stream, "KKMEET1 " + meetId.Trim().ToLowerInvariant() + " " + proof + "\n", cancellation);
        if (!string.Equals(await ReadLineAsync(stream, 16, cancellation), "OK", StringComparison.Ordinal))
        {
            return new LanSendResult { Message = "没有接通" };
        }

        var remoteName = LanProtocol.PublishFrom(fromName);
        // Header fields are separated by single spaces, so both names are Base64-encoded to keep
        // spaces and non-ASCII text out of the line; the receiver requires exactly four fields.
        var header = "FILE " + Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)) + " " +
                     length.ToString(CultureInfo.InvariantCulture) + " " +
                     Convert.ToBase64String(Encoding.UTF8.GetBytes(remoteName)) + "\n";
        await WriteAscii(stream, header, cancellation);

        var sent = 0L;
        var counter = 0L;
        await using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Each chunk holds at most TcpChunk plain bytes, which become TcpChunk + 16 bytes with
            // the tag, the largest frame ChunkStream accepts.
            var plain = new byte[TcpChunk];
            while (sent < length)
            {
                var want = (int)Math.Min(plain.Length, length - sent);
                // A short read is sent as a smaller chunk rather than refilled; a 0 read before
                // length bytes are sent means the file shrank, and the send stops.
                var read = await file.ReadAsync(plain.AsMemory(0, want), cancellation);
                if (read <= 0)
                {
                    return new LanSendResult { Message = "没有发出去" };
                }

                // counter starts at 0 and rises by one per chunk, in step with ChunkStream's
                // counter on the receiving side; a dropped or reordered frame fails decryption
                // there.
                var packed = Encrypt(key, counter, plain.AsSpan(0, read));
                var prefix = new byte[4];
                // Each frame is a 4-byte big-endian length of the sealed bytes, followed by those
                // bytes.
                BinaryPrimitives.WriteInt32BigEndian(prefix, packed.Length);
                await stream.WriteAsync(prefix, cancellation);
                await stream.WriteAsync(packed, cancellation);
                sent += read;
                counter++;
                // progress gets the bytes sent so far and the total, e.g. (16384, 40000) after the
                // first chunk of a 40000-byte file.
                progress?.Invoke(sent, length);
            }
        }

        // A zero length prefix marks the end of the frames for ChunkStream.
        await stream.WriteAsync(new byte[4], cancellation);
        // Success is reported only after the receiver confirms with "SAVED"; "FAIL" or a closed
        // stream both lead to the failure result.
        if (string.Equals(await ReadLineAsync(stream, 80, cancellation), "SAVED", StringComparison.Ordinal))
        {
            return new LanSendResult { Ok = true, Message = "已发送" };
        }

        return new LanSendResult { Message = "没有接通" };
    }

    // 先核对配对，再把这条连接上的文件收下来，写进 directory。
    public static async Task<LanSaveResult> ReceiveStreamAsync(
        Stream stream,
        Func<string, string, CancellationToken, Task<byte[]?>> admit,
        string directory,
        CancellationToken cancellation)
    {
        // The 120-byte limit covers "KKMEET1 ", the meet id and a 64-character proof; a longer
        // line reads as null and is refused.
        var meetLine = await ReadLineAsync(stream, 120, cancellation);
        if (meetLine is null || !meetLine.StartsWith("KKMEET1 ", StringComparison.Ordinal))
        {
            await WriteAscii(stream, "NO\n", cancellation);
            return Fail("没有接通");
        }

        // Exactly three space-separated fields are required: the tag, an id that
        // LanProtocol.IsMeetId accepts, and a 64-character proof.
        var fields = meetLine.Split(' ');
        if (fields.Length != 3 || !LanProtocol.IsMeetId(fields[1]) || fields[2].Length != 64)
        {
            await WriteAscii(stream, "NO\n", cancellation);
            return Fail("没有接通");
        }

        // admit gets the id and the lower-cased proof and must return a 32-byte key; null or any
        // other size counts as a failed pairing and is answered with "NO".
        var key = await admit(fields[1], fields[2].ToLowerInvariant(), cancellation);
        if (key is null || key.Length != HMACSHA256.HashSizeInBytes)
        {
            await WriteAscii(stream, "NO\n", cancellation);
            return Fail("配对没有通过");
        }

        await WriteAscii(stream, "OK\n", cancellation);

        // The FILE line may be up to 600 bytes because both names arrive Base64-encoded.
        var fileLine = await ReadLineAsync(stream, 600, cancellation);
        if (fileLine is null || !fileLine.StartsWith("FILE ", StringComparison.Ordinal))
        {
            await WriteAscii(stream, "FAIL\n", cancellation);
            return Fail("没有接通");
        }

        var parts = fileLine.Split(' ');
        // The length field must be plain decimal digits, and the count of four fields mirrors the
        // sender's header.
        if (parts.Length != 4 ||
            !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            await WriteAscii(stream, "FAIL\n", cancellation);
            return Fail("没有发出去");
        }

        string fileName;
        string fromName;
        try
        {
            fileName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
            fromName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
        }
        catch (FormatException)
        {
            await WriteAscii(stream, "FAIL\n", cancellation);
            return Fail("这个文件名不能发送。");
        }

        // ClassifyName checks the decoded name and also gives back stored, the name that is passed
        // on to SaveAsync.
        var nameProblem = LanTransfer.ClassifyName(fileName, out var stored);
        if (nameProblem != LanNameProblem.Ok)
        {
            var message = nameProblem == LanNameProblem.Extension
                ? "只发送视频、音频和字幕"
                : "这个文件名不能发送。";
            await WriteAscii(stream, "FAIL\n", cancellation);
            return Fail(message);
        }

        // ChunkStream decrypts frames as SaveAsync reads them, so authentication and frame order
        // are checked while the file is being written, not before.
        var source = new ChunkStream(stream, key, length);
        var saved = await LanTransfer.SaveAsync(
            directory,
            stored,
            source,
            length,
            ReadOnlyMemory<byte>.Empty,
            cancellation,
            null);
        // ChunkStream reports framing or authentication failures as a 0-byte read, so Failed is
        // checked even when SaveAsync reports success.
        if (!saved.Ok || source.Failed)
        {
            await WriteAscii(stream, "FAIL\n", cancellation);
            // A SaveAsync failure is returned as it is; a save that succeeded on a failed stream
            // becomes an incomplete-file failure.
            return saved.Ok ? Fail("文件没有收完。") : saved;
        }

        // "SAVED" is the line SendStreamAsync waits for, and it is written only after the file is
        // stored.
        await WriteAscii(stream, "SAVED\n", cancellation);
        return new LanSaveResult
        {
            Ok = true,
            Status = 201,
            Message = LanProtocol.PublishFrom(fromName),
            Path = saved.Path,
        };
    }

    // 在 UDP 上把一份文件发到已定好的对方：先在 helloWait 内反复发 hello 等对方接受，
    // 再按窗口逐包发送、等确认、补发，最后发结束包等对方确认收完。
    public static async Task<LanSendResult> SendUdpAsync(
        UdpClient client,
        IPEndPoint remote,
        string pass,
        string meetId,
        string filePath,
        string fromName,
        TimeSpan helloWait,
        CancellationToken cancellation,
        Action<long, long>? progress = null)
    {
        // These are the same checks as on the stream path, plus a meet id check, because the
        // receiver reads the id from fixed offsets in the hello packets.
        var ready = Prepare(filePath, out var fileName, out var length);
        if (!ready.Ok)
        {
            return new LanSendResult { Message = ready.Message };
        }

        var proof = LanProtocol.FriendMeetProof(pass, meetId);
        var key = LanProtocol.FriendMeetSeal(pass, meetId);
        var id = meetId.Trim().ToLowerInvariant();
        if (proof.Length != 64 || key.Length != HMACSHA256.HashSizeInBytes || !LanProtocol.IsMeetId(id))
        {
            return new LanSendResult { Message = "配对没有通过" };
        }

        // Two hellos go out together: 0x01 carries the id alone for punching, and 0x02 carries the
        // id plus the proof for the receiver's admit check.
        var hello = Packet(0x01, Encoding.ASCII.GetBytes(id));
        var helloProof = Packet(0x02, Encoding.ASCII.GetBytes(id + proof));
        var helloUntil = DateTimeOffset.UtcNow.Add(helloWait);
        var accepted = false;
        // Every 200 ms both hellos are resent until a 0x03 accept arrives or helloWait runs out;
        // any other packet type, including 0x04, is ignored here.
        while (DateTimeOffset.UtcNow < helloUntil && !accepted)
        {
            await client.SendAsync(hello, remote, cancellation);
            await client.SendAsync(helloProof, remote, cancellation);
            var round = DateTimeOffset.UtcNow.AddMilliseconds(200);
            while (DateTimeOffset.UtcNow < round && !accepted)
            {
                var hit = await WaitPacketAsync(client, cancellation, round);
                if (!hit.Ok)
                {
                    break;
                }

                if (hit.Packet is not null && hit.Packet.Length != 0 && hit.Packet[0] == 0x03)
                {
                    accepted = true;
                }
            }
        }

        if (!accepted)
        {
            return new LanSendResult { Message = "没有接通" };
        }

        var remoteName = LanProtocol.PublishFrom(fromName);
        var header = "FILE " + Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)) + " " +
                     length.ToString(CultureInfo.InvariantCulture) + " " +
                     Convert.ToBase64String(Encoding.UTF8.GetBytes(remoteName));
        // Data packets hold UdpPlain bytes each, rounded up: a 2500-byte file gives (2500 + 999) /
        // 1000 = 3 data packets, so total is 4.
        var chunks = (length + UdpPlain - 1) / UdpPlain;
        // The int bound keeps packet indexes, which travel as 4-byte signed integers, from
        // overflowing.
        if (chunks >= int.MaxValue)
        {
            return new LanSendResult { Message = "文件太大" };
        }

        // 第 0 包是文件头，之后每包一段数据。
        var total = (int)chunks + 1;
        // inFlight keeps each sealed packet from its first send until it is acked, so every resend
        // reuses the same bytes and counter.
        var inFlight = new Dictionary<int, byte[]>();
        // next is the index of the next packet to build; acked is the receiver's cumulative count,
        // meaning every index below it has arrived.
        var next = 0;
        var acked = 0;
        // The transfer gives up after 20 seconds without ack progress; each advance of acked
        // pushes this deadline back.
        var idle = DateTimeOffset.UtcNow.AddSeconds(20);
        await using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var plain = new byte[UdpPlain];
            while (acked < total)
            {
                if (DateTimeOffset.UtcNow > idle)
                {
                    return new LanSendResult { Message = "没有接通" };
                }

                // At most UdpWindow packets are outstanding: with acked = 10, indexes up to 41 may
                // be sent.
                while (next < total && next < acked + UdpWindow)
                {
                    byte[] packet;
                    if (next == 0)
                    {
                        // Packet 0 is the header, sealed with counter 0; data packet n uses
                        // counter n, so within one transfer no two packets share a counter.
                        packet = DataPacket(key, 0, Encoding.UTF8.GetBytes(header));
                    }
                    else
                    {
                        // Data packet n starts at file byte (n - 1) * 1000; in the 2500-byte
                        // example, packet 3 starts at 2000 and wants min(1000, 500) = 500 bytes.
                        // The file is read sequentially, which matches because packets are built
                        // in index order.
                        var offset = (next - 1) * (long)UdpPlain;
                        var want = (int)Math.Min(UdpPlain, length - offset);
                        var got = 0;
                        // Short reads are refilled here, so each data packet except the last
                        // carries exactly UdpPlain bytes and the offset formula stays true.
                        while (got < want)
                        {
                            var read = await file.ReadAsync(plain.AsMemory(got, want - got), cancellation);
                            if (read <= 0)
                            {
                                return new LanSendResult { Message = "没有发出去" };
                            }

                            got += read;
                        }

                        packet = DataPacket(key, next, plain.AsSpan(0, got).ToArray());
                    }

                    inFlight[next] = packet;
                    await client.SendAsync(packet, remote, cancellation);
                    next++;
                }

                // Acks are gathered for up to 200 ms; each 0x06 carries the receiver's next
                // expected index.
                var round = DateTimeOffset.UtcNow.AddMilliseconds(200);
                while (DateTimeOffset.UtcNow < round)
                {
                    var hit = await WaitPacketAsync(client, cancellation, round);
                    if (!hit.Ok)
                    {
                        break;
                    }

                    var reply = hit.Packet;
                    if (reply is not null && reply.Length >= 5 && reply[0] == 0x06)
                    {
                        var upTo = BinaryPrimitives.ReadInt32BigEndian(reply.AsSpan(1, 4));
                        // Only acks that move forward and stay within what has been sent count;
                        // stale or duplicate acks are ignored.
                        if (upTo > acked && upTo <= next)
                        {
                            for (var i = acked; i < upTo; i++)
                            {
                                inFlight.Remove(i);
                            }

                            acked = upTo;
                            idle = DateTimeOffset.UtcNow.AddSeconds(20);
                            // Progress counts acked data packets without the header: acked = 3
                            // reports 2 * 1000 = 2000 bytes, capped at length.
                            progress?.Invoke(Math.Min(length, Math.Max(0, acked - 1) * (long)UdpPlain), length);
                        }
                    }
                }

                // After each round, every unacked packet still in inFlight is sent again, so a
                // lost packet is retried roughly every 200 ms.
                for (var i = acked; i < next; i++)
                {
                    if (inFlight.TryGetValue(i, out var again))
                    {
                        await client.SendAsync(again, remote, cancellation);
                    }
                }
            }
        }

        // The end packet 0x07 carries total, header included, so the receiver can check that it
        // has every index.
        var count = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(count, total);
        var done = Packet(0x07, count);
        // 0x07 is repeated every 200 ms for up to 8 seconds until the receiver answers 0x08.
        var until = DateTimeOffset.UtcNow.AddSeconds(8);
        while (DateTimeOffset.UtcNow < until)
        {
            await client.SendAsync(done, remote, cancellation);
            var hit = await WaitPacketAsync(client, cancellation, DateTimeOffset.UtcNow.AddMilliseconds(200));
            if (hit.Ok && hit.Packet is not null && hit.Packet.Length != 0 && hit.Packet[0] == 0x08)
            {
                progress?.Invoke(length, length);
                return new LanSendResult { Ok = true, Message = "已发送" };
            }
        }

        return new LanSendResult { Message = "没有接通" };
    }

    // 在 UDP 上等对方打洞并通过配对，再把文件收下来，写进 directory。
    public static async Task<LanSaveResult> ReceiveUdpAsync(
        UdpClient client,
        string meetId,
        Func<string, string, CancellationToken, Task<byte[]?>> admit,
        string directory,
        TimeSpan wait,
        CancellationToken cancellation,
        IReadOnlyList<IPEndPoint>? punch = null)
    {
        // The id is trimmed and lower-cased the same way the sender does it, because hellos are
        // matched with an ordinal comparison.
        var id = meetId.Trim().ToLowerInvariant();
        if (!LanProtocol.IsMeetId(id))
        {
            return Fail("没有接通");
        }

        byte[]? key = null;
        IPEndPoint? remote = null;
        // Each endpoint in punch gets a 0x01 hello every round, so packets also leave this side
        // toward the expected sender.
        var punchPacket = Packet(0x01, Encoding.ASCII.GetBytes(id));
        var until = DateTimeOffset.UtcNow.Add(wait);
        while (DateTimeOffset.UtcNow < until && key is null)
        {
            if (punch != null)
            {
                foreach (var target in punch)
                {
                    // A send error toward one punch target is ignored so that the remaining
                    // targets are still tried.
                    try
                    {
                        await client.SendAsync(punchPacket, target, cancellation);
                    }
                    catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
                    {
                    }
                }
            }

            // Each round waits at most 200 ms, never past the overall deadline, and then punches
            // again.
            var packetUntil = DateTimeOffset.UtcNow.AddMilliseconds(200);
            if (packetUntil > until)
            {
                packetUntil = until;
            }

            var hit = await WaitPacketAsync(client, cancellation, packetUntil);
            if (!hit.Ok)
            {
                // A timeout just starts the next round; the loop condition checks the overall
                // deadline.
                continue;
            }

            var packet = hit.Packet;
            var from = hit.Remote;
            if (packet is null || from is null || packet.Length < 1)
            {
                continue;
            }

            // A 33-byte 0x01 hello (type byte plus 32 id characters) that matches this id records
            // the sender and is echoed back to it.
            if (packet[0] == 0x01 && packet.Length == 33 && Encoding.ASCII.GetString(packet, 1, 32) == id)
            {
                remote = from;
                await client.SendAsync(Packet(0x01, Encoding.ASCII.GetBytes(id)), from, cancellation);
            }

            // A 0x02 must be 97 bytes: the type byte, 32 id characters and 64 proof characters.
            if (packet[0] != 0x02 || packet.Length != 97)
            {
                continue;
            }

            var requestedId = Encoding.ASCII.GetString(packet, 1, 32);
            var proof = Encoding.ASCII.GetString(packet, 33, 64).ToLowerInvariant();
            if (!string.Equals(requestedId, id, StringComparison.Ordinal))
            {
                continue;
            }

            // admit judges the proof; a refusal is answered with 0x04 and ends the wait at once.
            var candidateKey = await admit(requestedId, proof, cancellation);
            if (candidateKey is null || candidateKey.Length != HMACSHA256.HashSizeInBytes)
            {
                await client.SendAsync(Packet(0x04, Array.Empty<byte>()), from, cancellation);
                return Fail("配对没有通过");
            }

            key = candidateKey;
            remote = from;
            // 0x03 tells the sender to start, and setting key ends the loop; if this 0x03 is lost,
            // the body loop answers the sender's repeated 0x02 with another 0x03.
            await client.SendAsync(Packet(0x03, Array.Empty<byte>()), from, cancellation);
        }

        if (key is null || remote is null)
        {
            return Fail("没有接通");
        }

        // 先写进临时文件，收完或失败都删掉。
        Directory.CreateDirectory(directory);
        // The staging name is random, and CreateNew throws instead of overwriting if such a file
        // already exists.
        var stagingFile = Path.Combine(directory, ".fenverel-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await using var plain = new FileStream(stagingFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // The `await using` scope ends with the try block, so the stream is closed before the
            // finally block tries to delete the file.
            return await ReceiveUdpBodyAsync(client, key, remote, directory, plain, cancellation);
        }
        finally
        {
            try
            {
                if (File.Exists(stagingFile))
                {
                    File.Delete(stagingFile);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    // 连到中转，写下 KKRELAY1 这一行；连不上返回 null。
    public static async Task<RelayLink?> OpenRelayAsync(
        string endpoint,
        string meetId,
        string role,
        string ticket,
        CancellationToken cancellation)
    {
        // Invalid endpoint text or an invalid meet id returns null without connecting.
        if (!TryParseEndpoint(endpoint, out var host, out var port) || !LanProtocol.IsMeetId(meetId))
        {
            return null;
        }

        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, cancellation);
            var stream = tcp.GetStream();
            // All three fields are trimmed and lower-cased; nothing is read back here, so any
            // answer from the relay stays on the stream for the caller.
            var line = "KKRELAY1 " + meetId.Trim().ToLowerInvariant() + " " + role.Trim().ToLowerInvariant() + " " + ticket.Trim().ToLowerInvariant() + "\n";
            await WriteAscii(stream, line, cancellation);
            // On success the client and its stream are handed to RelayLink; on failure the client
            // is disposed here.
            return new RelayLink(tcp, stream);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            tcp.Dispose();
            return null;
        }
    }

    // AES-GCM 加密：nonce 和附加数据都由计数得出，密文后接 16 字节认证码。
    public static byte[] Encrypt(byte[] key, long counter, ReadOnlySpan<byte> plain)
    {
        // The nonce is 4 zero bytes followed by the counter as 8 big-endian bytes, so counter 5
        // gives eleven zero bytes and then 05.
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        // The same counter bytes are the associated data, so a chunk decrypts only under the
        // counter it was sealed with.
        var counterBytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counterBytes, counter);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // The tag size is fixed at 16 bytes, and Decrypt splits its input on that same size.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, cipher, tag, counterBytes);
        // The output is the ciphertext followed by the tag, so it is always 16 bytes longer than
        // plain.
        var packed = new byte[cipher.Length + tag.Length];
        cipher.CopyTo(packed, 0);
        tag.CopyTo(packed, cipher.Length);
        return packed;
    }

    // 和上面的 Encrypt 用同一个形式；认证码对不上返回 null。
    public static byte[]? Decrypt(byte[] key, long counter, ReadOnlySpan<byte> packed)
    {
        // Input shorter than a tag cannot be valid; exactly 16 bytes decrypts to an empty array if
        // the tag checks out.
        if (packed.Length < 16)
        {
            return null;
        }

        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        var counterBytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counterBytes, counter);
        var bodyLength = packed.Length - 16;
        var cipher = packed[..bodyLength];
        var tag = packed[bodyLength..];
        var plain = new byte[bodyLength];
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(nonce, cipher, tag, plain, counterBytes);
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong key, a wrong counter or any changed byte shows up as a tag mismatch and
            // becomes null; other exceptions are not caught.
            return null;
        }
    }

    /// <summary>
    /// Checks the file to send and fills in its name and size; Ok is set only when every check
    /// passes, and the out values are meaningful only then.
    /// </summary>
    private static LanSendResult Prepare(string filePath, out string fileName, out long length)
    {
        fileName = "";
        length = 0;
        if (!File.Exists(filePath))
        {
            return new LanSendResult { Message = "没有这个文件" };
        }

        fileName = Path.GetFileName(filePath);
        // The sender applies the same name rule the receiver does, so a disallowed name is refused
        // before any connection is made.
        var problem = LanTransfer.ClassifyName(fileName, out _);
        if (problem != LanNameProblem.Ok)
        {
            return new LanSendResult { Message = problem == LanNameProblem.Extension ? "只发送视频、音频和字幕" : "这个文件名不能发送。" };
        }

        length = new FileInfo(filePath).Length;
        // A zero-byte file is refused, which also means the UDP path never sends a header with no
        // data packets.
        if (length <= 0)
        {
            return new LanSendResult { Message = "读不到文件大小，没有发送" };
        }

        if (length > LanTransfer.MaxBytes)
        {
            return new LanSendResult { Message = "文件太大" };
        }

        return new LanSendResult { Ok = true };
    }

    /// <summary>
    /// Waits for one datagram until the absolute time until; Ok is false when that time passes or
    /// had already passed, while cancellation of the caller's token still throws.
    /// </summary>
    private static async Task<UdpHit> WaitPacketAsync(UdpClient client, CancellationToken cancellation, DateTimeOffset until)
    {
        var remaining = until - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return default;
        }

        // The linked source lets the catch filter tell the deadline timeout apart from the
        // caller's cancellation.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            wait.CancelAfter(remaining);
            var packet = await client.ReceiveAsync(wait.Token);
            // The sender's endpoint is returned too, so callers can drop packets from anyone but
            // the paired peer.
            return new UdpHit(true, packet.Buffer, packet.RemoteEndPoint);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return default;
        }
    }

    /// <summary>
    /// Every UDP message is one type byte followed by its body.
    /// </summary>
    private static byte[] Packet(byte type, byte[] body)
    {
        var packet = new byte[1 + body.Length];
        packet[0] = type;
        body.CopyTo(packet, 1);
        return packet;
    }

    /// <summary>
    /// IPv6 is bracketed so that the port colon is unambiguous, which is the form TryParseCandidate
    /// reads back.
    /// </summary>
    private static string Format(IPEndPoint end)
    {
        return end.Address.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + end.Address + "]:" + end.Port.ToString(CultureInfo.InvariantCulture)
            : end.Address + ":" + end.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used only for protocol lines; Encoding.ASCII turns non-ASCII characters into '?', which is
    /// why names are Base64-encoded first.
    /// </summary>
    private static async Task WriteAscii(Stream stream, string text, CancellationToken cancellation)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text), cancellation);
    }

    // 读一行 ASCII，去掉 \r；超过 max 字节返回 null，连接一开头就结束也返回 null。
    private static async Task<string?> ReadLineAsync(Stream stream, int max, CancellationToken cancellation)
    {
        // Bytes are read one at a time so nothing past the '\n' is consumed, leaving the encrypted
        // frames that follow on the same stream intact.
        var buf = new List<byte>(64);
        var one = new byte[1];
        while (buf.Count < max)
        {
            if (await stream.ReadAsync(one, cancellation) == 0)
            {
                // If the stream ends mid-line, the partial text is returned rather than null.
                return buf.Count == 0 ? null : Encoding.ASCII.GetString(buf.ToArray());
            }

            if (one[0] == (byte)'\n')
            {
                return Encoding.ASCII.GetString(buf.ToArray());
            }

            // A '\r' is dropped wherever it appears and does not count toward max.
            if (one[0] != (byte)'\r')
            {
                buf.Add(one[0]);
            }
        }

        // Reaching max bytes without a newline returns null; e.g. a 20-byte reply read with max
        // 16.
        return null;
    }

    /// <summary>
    /// Every failure from the receive paths carries status 400, and success uses 201.
    /// </summary>
    private static LanSaveResult Fail(string message) => new() { Status = 400, Message = message };

    // 收下对方按窗口发来的数据包，按序写进 plain，收完再存进 directory。
    private static async Task<LanSaveResult> ReceiveUdpBodyAsync(
        UdpClient client,
        byte[] key,
        IPEndPoint remote,
        string directory,
        FileStream plain,
        CancellationToken cancellation)
    {
        // pending holds decrypted packets that arrived ahead of expected, sorted by index, until
        // the gap before them is filled.
        var pending = new SortedDictionary<int, byte[]>();
        var expected = 0;
        // total stays -1 until a 0x07 end packet arrives; in that case the final check skips the
        // count comparison.
        var total = -1;
        var headerReady = false;
        var fileName = "";
        var fromName = "";
        long length = 0;

        // 20 秒没有新进展就放弃。
        var idle = DateTimeOffset.UtcNow.AddSeconds(20);
        // idle is both the loop deadline and the wait deadline; each in-order packet pushes it 20
        // seconds ahead.
        while (DateTimeOffset.UtcNow < idle)
        {
            var hit = await WaitPacketAsync(client, cancellation, idle);
            if (!hit.Ok)
            {
                break;
            }

            var packet = hit.Packet;
            var from = hit.Remote;
            // Anything not from the admitted peer endpoint is dropped.
            if (packet is null || from is null || !from.Equals(remote))
            {
                continue;
            }

            // A repeated 0x02 means the sender never got the accept, so 0x03 is sent again.
            if (packet.Length != 0 && packet[0] == 0x02)
            {
                await client.SendAsync(Packet(0x03, Array.Empty<byte>()), remote, cancellation);
                continue;
            }

            if (packet.Length >= 5 && packet[0] == 0x05)
            {
                var index = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(1, 4));
                // Only new indexes inside the window [expected, expected + 32) are decrypted;
                // duplicates and packets too far ahead are dropped but still acknowledged below.
                if (index >= expected && index < expected + UdpWindow && !pending.ContainsKey(index))
                {
                    // The index doubles as the decryption counter, so a packet relabeled with
                    // another index fails authentication.
                    var clear = Decrypt(key, index, packet.AsSpan(5));
                    // A failed tag or a plaintext longer than UdpPlain aborts the whole transfer
                    // rather than waiting for a resend.
                    if (clear is null || clear.Length > UdpPlain)
                    {
                        return Fail("没有接通");
                    }

                    pending[index] = clear;
                }

                // Contiguous packets are drained in order: with expected = 4 and pending holding
                // 4, 5 and 7, packets 4 and 5 are used and expected becomes 6.
                while (pending.Remove(expected, out var clear))
                {
                    // The first packet drained is index 0, the header, which must parse before any
                    // data is written.
                    if (!headerReady)
                    {
                        var text = Encoding.UTF8.GetString(clear);
                        if (!text.StartsWith("FILE ", StringComparison.Ordinal))
                        {
                            return Fail("没有接通");
                        }

                        var parts = text.Split(' ');
                        if (parts.Length != 4 || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out length))
                        {
                            return Fail("没有发出去");
                        }

                        // The announced length is checked before any data arrives, because every
                        // later write is measured against it.
                        if (length <= 0 || length > LanTransfer.MaxBytes)
                        {
                            return Fail(length > LanTransfer.MaxBytes ? "文件太大" : "读不到文件大小，没有发送");
                        }

                        try
                        {
                            fileName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                            fromName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
                        }
                        catch (FormatException)
                        {
                            return Fail("这个文件名不能发送。");
                        }

                        headerReady = true;
                    }
                    else
                    {
                        // A write that would pass the announced length ends the transfer.
                        if (plain.Length + clear.Length > length)
                        {
                            return Fail("没有接通");
                        }

                        plain.Write(clear);
                    }

                    expected++;
                    idle = DateTimeOffset.UtcNow.AddSeconds(20);
                }

                // The ack is cumulative and is sent after every data packet, even a dropped
                // duplicate, so a lost ack is replaced by the next one.
                var ack = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(ack, expected);
                await client.SendAsync(Packet(0x06, ack), remote, cancellation);
                continue;
            }

            if (packet.Length == 5 && packet[0] == 0x07)
            {
                // The end packet is answered only when every index is in and the byte count
                // matches; otherwise it is ignored and the sender keeps resending.
                total = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(1, 4));
                if (!headerReady || expected != total || plain.Length != length)
                {
                    continue;
                }

                // 确认包可能丢：再等一会儿，对方重发的 0x07 照样回，不再来了才收尾。
                await client.SendAsync(Packet(0x08, Array.Empty<byte>()), remote, cancellation);
                idle = DateTimeOffset.UtcNow.AddSeconds(1);
            }
        }

        // Leaving the loop by timeout is the normal ending after the 1-second grace period, so
        // completeness is checked here rather than inside the loop.
        if (!headerReady || plain.Length != length || (total >= 0 && expected != total))
        {
            return Fail("文件没有收完。");
        }

        // The decoded name is checked here and gives stored, the name used for saving.
        var nameProblem = LanTransfer.ClassifyName(fileName, out var stored);
        if (nameProblem != LanNameProblem.Ok)
        {
            return Fail(nameProblem == LanNameProblem.Extension
                ? "只发送视频、音频和字幕"
                : "这个文件名不能发送。");
        }

        // The writes left plain positioned at its end, so it is rewound before SaveAsync reads it.
        plain.Position = 0;
        var saved = await LanTransfer.SaveAsync(
            directory,
            stored,
            plain,
            length,
            ReadOnlyMemory<byte>.Empty,
            cancellation,
            null);
        if (!saved.Ok)
        {
            return saved;
        }

        return new LanSaveResult
        {
            Ok = true,
            Status = 201,
            Message = LanProtocol.PublishFrom(fromName),
            Path = saved.Path,
        };
    }

    /// <summary>
    /// Layout: type 0x05, the index as 4 big-endian bytes, then the ciphertext and tag; the index
    /// is the sealing counter cast to int.
    /// </summary>
    private static byte[] DataPacket(byte[] key, long counter, byte[] plain)
    {
        var packed = Encrypt(key, counter, plain);
        var body = new byte[4 + packed.Length];
        BinaryPrimitives.WriteInt32BigEndian(body, (int)counter);
        packed.CopyTo(body, 4);
        return Packet(0x05, body);
    }

    /// <summary>
    /// The default value (Ok false, both fields null) is what WaitPacketAsync returns when no
    /// packet came before the deadline.
    /// </summary>
    private readonly record struct UdpHit(bool Ok, byte[]? Packet, IPEndPoint? Remote);

    // 逐块解密、核对认证码的读取流。块的计数从 0 起；读到长度为 0 的前缀或读满长度之后，再读出的是 0。
    private sealed class ChunkStream : Stream
    {
        private readonly Stream _inner;
        private readonly byte[] _key;
        private readonly long _length;
        /// <summary>
        /// _pending buffers the current decrypted chunk, and reads are served from it until it is
        /// used up.
        /// </summary>
        private readonly MemoryStream _pending = new();
        /// <summary>
        /// _counter must track the sender's chunk count, _produced counts bytes handed out, and
        /// _ended is set by the zero prefix.
        /// </summary>
        private long _counter;
        private long _produced;
        private bool _ended;

        public ChunkStream(Stream inner, byte[] key, long length)
        {
            _inner = inner;
            _key = key;
            _length = length;
        }

        /// <summary>
        /// Failed becomes true on a short inner read, a bad frame size or a tag mismatch; after
        /// that every read returns 0.
        /// </summary>
        public bool Failed { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position
        {
            get => _produced;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// The synchronous Read blocks on ReadAsync, so both paths share one decoding routine.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Failed)
            {
                return 0;
            }

            // A new frame is fetched only when the buffer is empty, fewer than _length bytes have
            // been produced, and no end marker has been seen.
            while (_pending.Length - _pending.Position == 0 && _produced < _length && !_ended)
            {
                var lengthPrefix = await ReadExact(_inner, 4, cancellationToken);
                if (lengthPrefix is null)
                {
                    Failed = true;
                    return 0;
                }

                // The prefix is read as signed, so a negative value is caught by the range check
                // below.
                var chunk = BinaryPrimitives.ReadInt32BigEndian(lengthPrefix);
                if (chunk == 0)
                {
                    _ended = true;
                    break;
                }

                // A sealed frame is at least the 16-byte tag and at most TcpChunk + 16 bytes, the
                // sender's largest chunk.
                if (chunk is < 16 or > TcpChunk + 16)
                {
                    Failed = true;
                    return 0;
                }

                var packed = await ReadExact(_inner, chunk, cancellationToken);
                if (packed is null)
                {
                    Failed = true;
                    return 0;
                }

                var plain = Decrypt(_key, _counter, packed);
                // _counter advances once per frame, in the same order the sender's counter did.
                _counter++;
                if (plain is null)
                {
                    Failed = true;
                    return 0;
                }

                // The buffer is cleared, refilled with the new plaintext and rewound for reading.
                _pending.SetLength(0);
                _pending.Write(plain);
                _pending.Position = 0;
            }

            var available = (int)(_pending.Length - _pending.Position);
            if (available <= 0)
            {
                // Zero comes back after the end marker, or once _length bytes have been produced
                // and the buffer is empty.
                return 0;
            }

            // One call returns at most what remains of the current frame, even if buffer is
            // larger.
            var take = Math.Min(buffer.Length, available);
            var read = _pending.Read(buffer.Span[..take]);
            _produced += read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Returns exactly count bytes, or null if the inner stream ends first.
        /// </summary>
        private static async Task<byte[]?> ReadExact(Stream stream, int count, CancellationToken cancellation)
        {
            var buf = new byte[count];
            var got = 0;
            while (got < count)
            {
                var read = await stream.ReadAsync(buf.AsMemory(got, count - got), cancellation);
                if (read <= 0)
                {
                    return null;
                }

                got += read;
            }

            return buf;
        }
    }
}
