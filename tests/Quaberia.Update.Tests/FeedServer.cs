/*
 * Serves a fixed map of URL paths to byte bodies over HTTP on loopback, and queues each requested
 * path in arrival order so tests can check which requests were made. The constructor finds a free
 * port, starts an HttpListener on it and starts the serving loop without awaiting it. The loop
 * keeps taking requests until Dispose closes the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Quaberia.Update.Tests;

/// <summary>Serves fixed files on a free loopback port and records the paths asked for.</summary>
internal sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files;

    public FeedServer(Dictionary<string, byte[]> files)
    {
        _files = files;
        // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind the
        // same port just after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseUri { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, this await throws and the loop returns quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string path = context.Request.Url!.AbsolutePath;
            Requests.Enqueue(path);
            // Lookup uses the exact absolute path; an unknown path gets a 404 with an empty body.
            if (_files.TryGetValue(path, out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Closing the response sends it to the client.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
