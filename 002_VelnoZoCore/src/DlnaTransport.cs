/*
 * Sends DLNA HTTP requests over one shared HttpClient with an 8-second timeout. DescribeAsync
 * checks the location's scheme and host, fetches the description, parses it through DlnaProtocol
 * and re-checks the control host. PostAsync checks the control host before SendAsync posts a SOAP
 * envelope. Network errors, timeouts and cancellation become a null renderer or a failed DlnaCall
 * with status 0 rather than exceptions.
 */
using System.Net.Http;
using System.Text;

namespace VelnoZo.Core;

/// <summary>Small HTTP SOAP client for DLNA — LAN only unless the caller allows loopback.</summary>
public static class DlnaTransport
{
    /// <summary>
    /// Shared by every call; a request passing 8 seconds surfaces as TaskCanceledException, which
    /// both request paths catch.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    public static async Task<DlnaRenderer?> DescribeAsync(string location, CancellationToken cancellation, bool allowLoopback = false)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri)) return null;
        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            return null;
        // The host is vetted before any request goes out.
        if (!DlnaProtocol.IsControlHost(uri.Host, allowLoopback)) return null;
        try
        {
            using var response = await Http.GetAsync(uri, cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var xml = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
            // The body is already fully read; the cut only bounds parsing to 1,048,576 characters,
            // and a cut document normally fails XML parsing.
            if (xml.Length > 1_048_576) xml = xml[..1_048_576];
            if (!DlnaProtocol.TryReadRenderer(xml, uri, out var renderer)) return null;
            // The control URL comes from the device's XML and can name a different host than the
            // description, so it is checked again with the caller's loopback setting.
            if (renderer.Control is null || !DlnaProtocol.IsControlHost(renderer.Control.Host, allowLoopback))
                return null;
            return renderer;
        }
        catch (Exception exception) when (exception is HttpRequestException
                                         or TaskCanceledException
                                         or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a completed failed call without network use when the control URL is null or its host
    /// is rejected.
    /// </summary>
    public static Task<DlnaCall> PostAsync(Uri control, string action, string envelope, CancellationToken cancellation, bool allowLoopback = false)
    {
        if (control is null || !DlnaProtocol.IsControlHost(control.Host, allowLoopback))
            return Task.FromResult(Fail(0, CastOffer.Unreachable));
        return SendAsync(control, action, envelope, cancellation);
    }

    private static async Task<DlnaCall> SendAsync(Uri control, string action, string envelope, CancellationToken cancellation)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, control);
            request.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            // Replaces the content type so the charset is sent quoted.
            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                "text/xml; charset=\"utf-8\"");
            // Added without validation so the quoted value is sent exactly as built.
            request.Headers.TryAddWithoutValidation("SOAPACTION", DlnaProtocol.SoapAction(action));
            using var response = await Http.SendAsync(request, cancellation).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // Any 2xx is success; other statuses keep the body and take their message from
            // Explain, which reads the SOAP fault.
            if (status >= 200 && status < 300)
                return new DlnaCall { Ok = true, Status = status, Body = body, Message = "" };
            return new DlnaCall
            {
                Ok = false,
                Status = status,
                Body = body,
                Message = DlnaProtocol.Explain(status, body),
            };
        }
        catch (Exception exception) when (exception is HttpRequestException
                                         or TaskCanceledException
                                         or IOException)
        {
            // Caller cancellation also lands here and is reported as unreachable.
            return Fail(0, CastOffer.Unreachable);
        }
    }

    /// <summary>
    /// Body is left empty on these failures.
    /// </summary>
    private static DlnaCall Fail(int status, string message)
        => new()
        {
            Ok = false,
            Status = status,
            Message = message,
        };
}
