/*
 * Serves files from one folder over HTTP on loopback for the update tests. The constructor takes a
 * port the system hands out, starts an HttpListener on it and answers requests one at a time on a
 * background task until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace MelleVo.Tests.Start;

/// <summary>Serves the files of one folder on a free loopback port, as the update site's stand-in needs.</summary>
internal sealed class StaticFileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public StaticFileServer(string folder)
    {
        // Port 0 lets the system pick a free port; the probe is stopped at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // The URL path, less its leading slash, is taken relative to the folder, so
                // /manifest.json maps to folder/manifest.json; a missing file gets 404.
                string path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
