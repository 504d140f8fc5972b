/*
 * Serves in-memory byte arrays over HttpListener on a loopback port. A background loop takes each
 * request, logs its path and Range header, and answers with 404, 416, a 206 tail or the whole
 * body. Tests read Requests to count downloads and check resume offsets.
 */
using System.Net;
using System.Net.Sockets;

namespace CalraDex.Tests;

/// <summary>
/// A static patch server on 127.0.0.1: serves Files under /patch/, answers Range requests and
/// records every request it gets.
/// </summary>
internal sealed class StaticServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public StaticServer()
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}/patch/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    public Dictionary<string, byte[]> Files { get; } = new();

    public List<(string Url, string? Range)> Requests { get; } = new();

    /// <summary>Answers every request with the whole file, as a server without Range support.</summary>
    public bool IgnoreRange { get; set; }

    public static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            try { Answer(context.Request, context.Response); } catch { }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var range = request.Headers["Range"];
        lock (Requests) Requests.Add((request.Url!.PathAndQuery, range));

        if (!Files.TryGetValue(request.Url.AbsolutePath["/patch/".Length..], out var body))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        var start = 0;
        if (range != null && !IgnoreRange)
        {
            // Only the open form bytes=N- is parsed: the trailing dash is trimmed, so bytes=40000-
            // gives a start of 40000.
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            if (start >= body.Length)
            {
                response.StatusCode = 416;
                response.Close();
                return;
            }

            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
        }

        response.ContentLength64 = body.Length - start;
        response.OutputStream.Write(body, start, body.Length - start);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
