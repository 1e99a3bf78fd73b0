/*
 * Stands in for the web service on a loopback HttpListener. The constructor picks a free port,
 * starts listening, and runs a background loop that serves one request at a time. Each request is
 * logged as method, path with query, and body. A path found in Files gets those bytes with status
 * 200, and any other path gets the status and JSON text from the answer function.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelnoZo.Tests;

/// <summary>A few lines of HTTP on 127.0.0.1 standing for the product's web service.</summary>
public sealed class LoopbackService : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _answer;

    public LoopbackService(Func<HttpListenerRequest, string, (int Status, string Body)> answer)
    {
        _answer = answer;
        Root = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(Root + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Root { get; }

    public List<string> Requests { get; } = new();

    /// <summary>Paths answered with these bytes as a file instead of the answer function.</summary>
    public Dictionary<string, byte[]> Files { get; } = new();

    /// <summary>
    /// Binds port 0 so the OS assigns a free loopback port, reads that port, then stops the probe
    /// so HttpListener can bind it.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            // The add happens under a lock on the list because the loop runs on a pool thread.
            lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery + " " + body);
            var file = Files.GetValueOrDefault(context.Request.Url.AbsolutePath);
            var (status, text) = file is null ? _answer(context.Request, body) : (200, "");
            var bytes = file ?? Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = file is null ? "application/json; charset=utf-8" : "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
