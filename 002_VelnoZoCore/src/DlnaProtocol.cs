/*
 * Builds and parses the text side of DLNA casting: the SSDP M-SEARCH for media renderers, checks
 * on its replies, reading a device description for the AVTransport control URL, and the SOAP
 * envelopes for SetAVTransportURI, Play, Pause and Stop. Discovery runs TryParseAnnouncement to
 * get the LOCATION, then TryReadRenderer on the fetched description. A renderer is accepted only
 * when its control host passes IsControlHost. That check admits IPv4 or IPv4-mapped addresses
 * judged private LAN, or loopback when allowed, and resolves names through DNS. Explain turns an
 * HTTP status and SOAP fault body into a user message; the class holds no state.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace VelnoZo.Core;

/// <summary>DLNA DMR + SOAP for AVTransport (no auth; LAN only).</summary>
public static class DlnaProtocol
{
    public const string MediaRenderer = "urn:schemas-upnp-org:device:MediaRenderer:1";
    public const string AvTransport = "urn:schemas-upnp-org:service:AVTransport:1";
    public const string MulticastAddress = "239.255.255.250";
    public const int MulticastPort = 1900;

    public static string MSearch(int mxSeconds = 2)
    {
        // MX is clamped to 1..5 seconds, so 0 becomes 1 and 9 becomes 5.
        var mx = mxSeconds < 1 ? 1 : mxSeconds > 5 ? 5 : mxSeconds;
        // Lines end with CRLF and the request ends with an empty line; ST asks only for
        // MediaRenderer devices.
        return
            $"M-SEARCH * HTTP/1.1\r\nHOST: {MulticastAddress}:{MulticastPort.ToString(CultureInfo.InvariantCulture)}\r\n"
            + "MAN: \"ssdp:discover\"\r\n"
            + $"MX: {mx.ToString(CultureInfo.InvariantCulture)}\r\n"
            + "ST: " + MediaRenderer + "\r\n\r\n";
    }

    /// <summary>True when the SSDP text is a MediaRenderer notify/search reply with a LOCATION.</summary>
    public static bool TryParseAnnouncement(string text, out string location, out string id)
    {
        location = "";
        id = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Search replies carry ST and NOTIFY messages carry NT, so NT is the fallback when ST is
        // absent.
        var st = Header(text, "ST");
        if (st.Length == 0) st = Header(text, "NT");
        if (st.IndexOf("MediaRenderer", StringComparison.OrdinalIgnoreCase) < 0) return false;
        // LOCATION must be an absolute http or https URL; on a false return location may still
        // hold the raw header text, while id stays empty.
        location = Header(text, "LOCATION").Trim();
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri)) return false;
        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            return false;
        id = Header(text, "USN").Trim();
        // Without a USN the location doubles as the id, so a renderer still gets a key.
        if (id.Length == 0) id = location;
        return true;
    }

    public static bool TryReadRenderer(string? xml, Uri descriptionLocation, out DlnaRenderer renderer)
    {
        renderer = new DlnaRenderer();
        if (string.IsNullOrWhiteSpace(xml) || descriptionLocation is null) return false;
        XDocument document;
        try
        {
            // Only malformed XML, signalled by XmlException, is turned into false here.
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
        // The first AVTransport service found wins; its host is then checked with loopback never
        // allowed, so a loopback control URL fails here even when DescribeAsync was called with
        // allowLoopback.
        if (!TryDevice(document.Root, descriptionLocation, out renderer) || renderer.Control is null) return false;
        return IsControlHost(renderer.Control.Host, allowLoopback: false);
    }

    /// <summary>SOAP control must stay on the LAN — never loopback / public / link-local.</summary>
    public static bool IsControlHost(string? host, bool allowLoopback)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var s = host.Trim();
        // The name "localhost" is decided by allowLoopback alone, without DNS.
        if (s.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return allowLoopback;
        if (IPAddress.TryParse(s, out var literal)) return HostAddressOk(literal, allowLoopback);
        try
        {
            // A blocking DNS lookup; every returned address must pass, so a name resolving to one
            // private and one public address is rejected.
            var resolved = Dns.GetHostAddresses(s);
            if (resolved.Length == 0) return false;
            foreach (var address in resolved)
                if (!HostAddressOk(address, allowLoopback)) return false;
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// action and inner are inserted unescaped, so callers pass ready XML; the u: prefix binds the
    /// action element to the AVTransport namespace.
    /// </summary>
    public static string Soap(string action, string inner) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
        + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
        + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
        + "<s:Body><u:" + action + " xmlns:u=\"" + AvTransport + "\">"
        + inner + "</u:" + action + "></s:Body></s:Envelope>";

    public static string SetUri(string uri, string title, string mime)
    {
        var safeUri = Xml(uri);
        var safeTitle = Xml(string.IsNullOrWhiteSpace(title) ? "看看播放器" : title);
        var safeMime = Xml(string.IsNullOrWhiteSpace(mime) ? "video/mp4" : mime);
        // Title, MIME type and URL are escaped once for the DIDL-Lite document.
        var metadata =
            "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" "
            + "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" "
            + "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">"
            + "<item id=\"0\" parentID=\"-1\" restricted=\"1\"><dc:title>" + safeTitle + "</dc:title>"
            + "<upnp:class>object.item.videoItem</upnp:class>"
            + "<res protocolInfo=\"http-get:*:" + safeMime + ":DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000\">"
            + safeUri + "</res></item></DIDL-Lite>";
        // The whole DIDL-Lite is escaped again because it travels as text inside
        // CurrentURIMetaData: an & in the URL becomes &amp; in the DIDL and &amp;amp; on the wire,
        // which the renderer's XML parser turns back into the DIDL's &amp;.
        var inner =
            "<InstanceID>0</InstanceID><CurrentURI>" + safeUri + "</CurrentURI>"
            + "<CurrentURIMetaData>" + Xml(metadata) + "</CurrentURIMetaData>";
        return Soap("SetAVTransportURI", inner);
    }

    /// <summary>
    /// InstanceID 0 and Speed 1 ask for normal playback on the default transport instance.
    /// </summary>
    public static string Play() => Soap("Play", "<InstanceID>0</InstanceID><Speed>1</Speed>");

    public static string Pause() => Soap("Pause", "<InstanceID>0</InstanceID>");

    public static string Stop() => Soap("Stop", "<InstanceID>0</InstanceID>");

    /// <summary>
    /// The SOAPACTION value is the service type and action joined by '#', wrapped in double quotes.
    /// </summary>
    public static string SoapAction(string action) =>
        "\"" + AvTransport + "#" + action + "\"";

    public static string Mime(string nameOrUrl)
    {
        var s = nameOrUrl ?? "";
        // The query is cut first, so "movie.MKV?x=1" yields ".MKV", which lowercases to ".mkv" and
        // maps to video/x-matroska.
        var query = s.IndexOf('?');
        if (query >= 0) s = s[..query];
        var ext = Path.GetExtension(s);
        if (ext.Length == 0)
        {
            var slash = s.LastIndexOf('/');
            if (slash >= 0) ext = Path.GetExtension(s[(slash + 1)..]);
        }
        // Unknown or missing extensions fall back to application/octet-stream.
        return ext.ToLowerInvariant() switch
        {
            ".mp4" or ".m4v" => "video/mp4",
            ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo",
            ".mov" => "video/quicktime",
            ".flv" => "video/x-flv",
            ".webm" => "video/webm",
            ".m2ts" or ".ts" => "video/mp2t",
            ".m3u8" => "application/vnd.apple.mpegurl",
            ".mp3" => "audio/mpeg",
            ".flac" => "audio/flac",
            ".aac" => "audio/aac",
            ".m4a" => "audio/mp4",
            ".wav" => "audio/wav",
            _ => "application/octet-stream",
        };
    }

    public static string Explain(int status, string? body)
    {
        // Status 0 is what DlnaTransport reports when no HTTP response arrived.
        if (status == 0) return CastOffer.Unreachable;
        var fault = FaultText(body);
        // Fault text containing "701" or "Transition" maps to the NoPause message before any
        // generic handling.
        if (fault.Contains("701", StringComparison.Ordinal)
            || fault.Contains("Transition", StringComparison.OrdinalIgnoreCase))
            return CastOffer.NoPause;
        if (fault.Length == 0) return CastOffer.PushFailed;
        // Other fault text is cut to 60 characters and shown inside the refusal message.
        if (fault.Length > 60) fault = fault[..60];
        return "电视拒绝了这次投屏（" + fault + "）。请确认它开着、支持 DLNA，并且在同一个网。";
    }

    public static string Xml(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // & is replaced first so the entities produced by later replacements are not escaped
        // again; only these four characters are touched.
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    private static bool TryDevice(XElement? node, Uri location, out DlnaRenderer renderer)
    {
        renderer = new DlnaRenderer();
        if (node is null) return false;
        // Elements are matched by local name only, so descriptions with or without a namespace
        // both work; the root and all nested devices are searched in document order.
        foreach (var device in node.DescendantsAndSelf().Where(element => element.Name.LocalName == "device"))
        {
            var services = Child(device, "serviceList");
            if (services is null) continue;
            foreach (var service in services.Elements().Where(element => element.Name.LocalName == "service"))
            {
                var type = Child(service, "serviceType")?.Value ?? "";
                if (type.IndexOf("AVTransport", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var control = (Child(service, "controlURL")?.Value ?? "").Trim();
                if (control.Length == 0 || !Uri.TryCreate(location, control, out var url)) continue;
                var name = (Child(device, "friendlyName")?.Value ?? "").Trim();
                // Without a friendlyName the control host is shown, and names are capped at 80
                // characters.
                if (name.Length == 0) name = url.Host;
                if (name.Length > 80) name = name[..80];
                renderer = new DlnaRenderer { Name = name, Control = url, Location = location.AbsoluteUri };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks only at direct children and ignores namespaces.
    /// </summary>
    private static XElement? Child(XElement parent, string local)
        => parent.Elements().FirstOrDefault(element => element.Name.LocalName == local);

    private static bool HostAddressOk(IPAddress address, bool allowLoopback)
    {
        // IPv6 is accepted only as an IPv4-mapped address, which is unwrapped first; any other
        // IPv6 address, ::1 included, fails even when loopback is allowed.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            else return false;
        }
        // Loopback is decided before the private-LAN test.
        if (IPAddress.IsLoopback(address)) return allowLoopback;
        return LanAddresses.IsPrivateLan(address);
    }

    public static string Header(string text, string name)
    {
        // Takes the first line starting with the name and a colon, case-insensitively, so "ST"
        // matches "st: x" but not "ST : x".
        var prefix = name + ":";
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on \n and trimming \r handles both CRLF and bare LF messages.
            var clean = raw.TrimEnd('\r');
            if (clean.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return clean[prefix.Length..].Trim();
        }
        return "";
    }

    private static string FaultText(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        // Prefers errorDescription, then errorCode together with faultstring, then faultstring
        // alone; an errorCode with no faultstring yields "".
        var description = Between(body, "errorDescription");
        if (description.Length > 0) return description.Trim();
        var code = Between(body, "errorCode");
        var fault = Between(body, "faultstring");
        if (code.Length > 0 && fault.Length > 0) return (code + " " + fault).Trim();
        return fault.Trim();
    }

    /// <summary>
    /// A text scan, not XML parsing: finds the first case-insensitive occurrence of the name and
    /// returns what lies between the next '&gt;' and the following '&lt;', so
    /// "&lt;errorCode&gt;701&lt;/errorCode&gt;" gives "701"; a missing '&gt;' or '&lt;' gives "".
    /// </summary>
    private static string Between(string xml, string local)
    {
        var start = xml.IndexOf(local, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        var gt = xml.IndexOf('>', start);
        if (gt < 0) return "";
        var lt = xml.IndexOf('<', gt + 1);
        if (lt < 0) return "";
        return xml[(gt + 1)..lt];
    }
}

/// <summary>One media-capable DLNA renderer found on the LAN.</summary>
public sealed class DlnaRenderer
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Set by TryDevice to the resolved control URL; Location holds the description URL in absolute
    /// form.
    /// </summary>
    public Uri? Control { get; init; }
    public string Location { get; init; } = "";

    /// <summary>
    /// Falls back to a fixed label when Name is blank.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Name)) return Name;
        return "电视";
    }
}

/// <summary>
/// Result of one SOAP call; Status 0 means no HTTP response was received, and Message is empty on
/// success.
/// </summary>
public sealed class DlnaCall
{
    public bool Ok { get; init; }
    public int Status { get; init; }
    public string Body { get; init; } = "";
    public string Message { get; init; } = "";
}
