/*
 * Discovers cast receivers over multicast DNS. Query builds one PTR question for the cast service;
 * CastRoster parses each response packet under a lock and builds per-instance slots from PTR, SRV
 * and TXT records, plus a name-to-address map from A records. Devices then joins slots to
 * addresses, keeps only private-LAN hosts and removes duplicates by host and port. Since related
 * records can arrive in separate packets, Devices reflects everything received so far.
 */
using System.Globalization;

namespace VelnoZo.Core;

public static class CastDiscovery
{
    public const string ServiceName = "_googlecast._tcp.local";
    public const string MulticastAddress = "224.0.0.251";
    public const int MulticastPort = 5353;

    /// <summary>
    /// The header is twelve zero bytes except a question count of 1 in bytes 4-5; the question is
    /// the encoded name, type 12 (PTR) and class IN with the top bit set, which in mDNS asks for a
    /// unicast reply.
    /// </summary>
    public static byte[] Query()
    {
        var question = new List<byte>();
        WriteName(question, ServiceName);
        // WriteName has already ended the name, so this zero is the high byte of the query type.
        question.Add(0);
        question.Add(12);
        question.Add(0x80);
        question.Add(1);
        var packet = new byte[12 + question.Count];
        packet[5] = 1;
        for (var i = 0; i < question.Count; i++)
            packet[12 + i] = question[i];
        return packet;
    }

    /// <summary>
    /// Empty or over-63-byte labels are skipped rather than rejected, and a final zero byte ends
    /// the name.
    /// </summary>
    private static void WriteName(List<byte> dest, string name)
    {
        foreach (var label in name.Split('.'))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(label);
            if (bytes.Length == 0 || bytes.Length > 63)
                continue;
            dest.Add((byte)bytes.Length);
            dest.AddRange(bytes);
        }
        dest.Add(0);
    }
}

public sealed class CastRoster
{
    /// <summary>
    /// Per-instance state gathered from separate records: Target is the SRV host name and Friendly
    /// the TXT fn value.
    /// </summary>
    private sealed class Slot
    {
        public string Instance { get; init; } = "";
        public string Friendly { get; set; } = "";
        public int Port { get; set; }
        public string Target { get; set; } = "";
    }

    /// <summary>
    /// Add and Devices both lock this, so parsing never interleaves with reading the two
    /// dictionaries.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a lowercased owner name from A records to its IPv4 text; entries are overwritten but
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, string> _addresses = new(StringComparer.OrdinalIgnoreCase);

    public void Add(byte[] packet)
    {
        if (packet is null || packet.Length < 12)
            return;
        lock (_gate)
        {
            // A malformed packet is dropped silently, but records taken before the fault stay
            // applied.
            try
            {
                Parse(packet);
            }
            catch (Exception ex) when (
                ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException or FormatException)
            {
            }
        }
    }

    public IReadOnlyList<CastDevice> Devices()
    {
        lock (_gate)
        {
            var list = new List<CastDevice>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in _slots.Values)
            {
                if (!TryHost(slot, out var host))
                    continue;
                // A missing port (0, when only PTR or TXT was seen) or an out-of-range one falls
                // back to the default port.
                var port = slot.Port is > 0 and <= 65535 ? slot.Port : CastWire.DefaultPort;
                var uniqueKey = host + ":" + port.ToString(CultureInfo.InvariantCulture);
                if (!seen.Add(uniqueKey))
                    continue;
                list.Add(new CastDevice
                {
                    Name = Display(slot.Friendly, slot.Instance),
                    Host = host,
                    Port = port,
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Prefers the address of the SRV target host, then one recorded under the instance name; a
    /// slot with neither is skipped.
    /// </summary>
    private bool TryHost(Slot slot, out string host)
    {
        host = "";
        if (!string.IsNullOrEmpty(slot.Target) && _addresses.TryGetValue(Key(slot.Target), out var fromTarget))
            host = fromTarget;
        else if (_addresses.TryGetValue(Key(slot.Instance), out var fromService))
            host = fromService;
        if (!System.Net.IPAddress.TryParse(host, out var ip))
            return false;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        // Only private LAN addresses are offered, so a response naming a public address is
        // ignored.
        if (!LanAddresses.IsPrivateLan(ip))
            return false;
        host = ip.ToString();
        return true;
    }

    private void Parse(byte[] packet)
    {
        var qd = ReadU16(packet, 4);
        var an = ReadU16(packet, 6);
        var ns = ReadU16(packet, 8);
        var ar = ReadU16(packet, 10);
        // At most 16 questions and 128 answer, authority and additional records in total are
        // processed.
        if (qd > 16 || an < 0 || ns < 0 || ar < 0)
            return;
        var records = an + ns + ar;
        if (records < 0 || records > 128)
            return;
        var offset = 12;
        for (var i = 0; i < qd; i++)
        {
            // Each question is skipped as a name followed by 4 bytes of type and class.
            if (!SkipName(packet, ref offset) || offset + 4 > packet.Length)
                return;
            offset += 4;
        }
        for (var i = 0; i < records; i++)
        {
            if (!TryReadName(packet, offset, out var owner, out offset))
                return;
            if (offset + 10 > packet.Length)
                return;
            var type = ReadU16(packet, offset);
            // Masking clears the mDNS cache-flush bit so that class IN (1) is recognised.
            var klass = ReadU16(packet, offset + 2) & 0x7fff;
            var length = ReadU16(packet, offset + 8);
            offset += 10;
            // A record with another class or a length past the packet end stops parsing of the
            // rest of the packet.
            if (klass != 1 || length < 0 || offset + length > packet.Length)
                return;
            var dataStart = offset;
            offset += length;
            Take(packet, owner, type, dataStart, length);
        }
    }

    /// <summary>
    /// Types follow DNS: 12 PTR, 33 SRV, 16 TXT, 1 A. A PTR record only creates a slot for the
    /// instance it points to, provided either name mentions the cast service.
    /// </summary>
    private void Take(byte[] packet, string owner, int type, int start, int length)
    {
        if (type == 12)
        {
            if (!TryReadName(packet, start, out var targetName, out _))
                return;
            if (!IsCastName(owner) && !IsCastName(targetName))
                return;
            SlotFor(targetName);
            return;
        }
        // A records are accepted for any owner, since host names need not mention the service; the
        // other types need a cast owner.
        if (!IsCastName(owner) && type != 1)
            return;
        if (type == 33)
        {
            if (length < 7 || !IsCastName(owner))
                return;
            // SRV data is priority, weight, port and target, so the port is bytes 4-5 big-endian
            // and the target name starts at byte 6.
            var port = (packet[start + 4] << 8) | packet[start + 5];
            // The target may use compression pointers into any part of the packet, so the whole
            // packet is passed.
            if (!TryReadName(packet, start + 6, out var target, out _))
                return;
            var slot = SlotFor(owner);
            slot.Port = port;
            slot.Target = target;
            return;
        }
        if (type == 16 && IsCastName(owner))
        {
            var slot = SlotFor(owner);
            ReadTxt(packet, start, length, slot);
            return;
        }
        if (type == 1 && length == 4)
        {
            var ip = new System.Net.IPAddress(new[] { packet[start], packet[start + 1], packet[start + 2], packet[start + 3] });
            _addresses[Key(owner)] = ip.ToString();
        }
    }

    /// <summary>
    /// TXT data is a run of length-prefixed strings; only fn= is used, capped at 120 chars, and a
    /// zero-length or overrunning string ends the scan.
    /// </summary>
    private static void ReadTxt(byte[] packet, int start, int length, Slot slot)
    {
        var offset = start;
        var end = start + length;
        while (offset < end)
        {
            var count = packet[offset];
            offset++;
            if (count <= 0 || offset + count > end)
                break;
            var line = System.Text.Encoding.UTF8.GetString(packet, offset, count);
            offset += count;
            var split = line.IndexOf('=');
            if (split <= 0)
                continue;
            var keyName = line[..split];
            var value = line[(split + 1)..].Trim();
            if (keyName.Equals("fn", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                slot.Friendly = value.Length <= 120 ? value : value[..120];
        }
    }

    private Slot SlotFor(string instance)
    {
        var key = Key(instance);
        if (!_slots.TryGetValue(key, out var slot))
        {
            // The stored instance keeps its case for display, while lookups go through the
            // lowercased key.
            slot = new Slot { Instance = instance.Trim().TrimEnd('.') };
            _slots[key] = slot;
        }
        return slot;
    }

    private static bool IsCastName(string name) =>
        Key(name).Contains("_googlecast._tcp", StringComparison.Ordinal);

    /// <summary>
    /// Without an fn value, the first label of the instance is shown, so
    /// "Den._googlecast._tcp.local" gives "Den".
    /// </summary>
    private static string Display(string friendly, string instance)
    {
        if (!string.IsNullOrWhiteSpace(friendly))
            return friendly.Trim();
        var text = instance;
        var dot = text.IndexOf('.');
        if (dot > 0)
            text = text[..dot];
        text = text.Trim();
        return text.Length == 0 ? "Chromecast" : text;
    }

    private static string Key(string name) => name.Trim().TrimEnd('.').ToLowerInvariant();

    private static int ReadU16(byte[] packet, int offset) => (packet[offset] << 8) | packet[offset + 1];

    /// <summary>
    /// Moves past a name without decoding it; a compression pointer ends the name after its two
    /// bytes, and the guard caps the loop at 128 labels.
    /// </summary>
    private static bool SkipName(byte[] packet, ref int offset)
    {
        var guard = 0;
        while (offset < packet.Length && guard++ < 128)
        {
            var b = packet[offset];
            if (b == 0)
            {
                offset++;
                return true;
            }
            if ((b & 0xc0) == 0xc0)
            {
                if (offset + 1 >= packet.Length)
                    return false;
                offset += 2;
                return true;
            }
            if ((b & 0xc0) != 0 || offset + 1 + b > packet.Length)
                return false;
            offset += 1 + b;
        }
        return false;
    }

    /// <summary>
    /// Decodes a name that may be compressed. next is the offset just past the name in the record,
    /// fixed at the first pointer, while cursor may jump elsewhere; the jump counter and the
    /// self-pointer check stop loops, and more than 16 labels fails.
    /// </summary>
    private static bool TryReadName(byte[] packet, int offset, out string name, out int next)
    {
        name = "";
        next = offset;
        var labels = new List<string>();
        var jumps = 0;
        var jumped = false;
        var cursor = offset;
        while (cursor < packet.Length && jumps++ < 128)
        {
            var length = packet[cursor];
            if (length == 0)
            {
                if (!jumped)
                    next = cursor + 1;
                name = string.Join('.', labels);
                // A root-only name has no labels and counts as failure.
                return labels.Count > 0;
            }
            if ((length & 0xc0) == 0xc0)
            {
                if (cursor + 1 >= packet.Length)
                    return false;
                if (!jumped)
                    next = cursor + 2;
                // The pointer is the low 14 bits of the two bytes, an absolute offset into the
                // packet.
                var pointer = ((length & 0x3f) << 8) | packet[cursor + 1];
                if (pointer < 0 || pointer >= packet.Length || pointer == cursor)
                    return false;
                cursor = pointer;
                jumped = true;
                continue;
            }
            if ((length & 0xc0) != 0 || cursor + 1 + length > packet.Length)
                return false;
            labels.Add(System.Text.Encoding.UTF8.GetString(packet, cursor + 1, length));
            cursor += 1 + length;
            if (!jumped)
                next = cursor;
            if (labels.Count > 16)
                return false;
        }
        return false;
    }
}
