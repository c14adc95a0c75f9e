using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChestGUIEditorHost;

// The fallback when the browser engine cannot start: the same editor and API served over http on
// 127.0.0.1 at a free port, for the default browser. Built on TcpListener, as HttpListener cannot
// answer under every host. The rules are OnResource's, with this server's own origin.
internal sealed class LocalServer
{
    readonly TcpListener _listener;
    readonly AssetStore _assets;
    readonly Backend _backend;
    readonly Action<string> _log;

    public string Url { get; }

    LocalServer(TcpListener listener, AssetStore assets, Backend backend, Action<string> log)
    {
        _listener = listener;
        _assets = assets;
        _backend = backend;
        _log = log;
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // Null when no port could be opened.
    public static LocalServer? Start(AssetStore assets, Backend backend, Action<string> log)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = new LocalServer(listener, assets, backend, log);
            _ = Task.Run(server.Accept);
            return server;
        }
        catch (Exception e)
        {
            log("the local server could not start: " + e);
            return null;
        }
    }

    public void Stop()
    {
        try { _listener.Stop(); } catch { }
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            // Stop ends the wait with an exception, and so the loop.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            // Requests run side by side; Handle serialises what must be.
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
            try
            {
                var net = client.GetStream();
                net.ReadTimeout = 30_000;
                // The request head ends at the first blank line; what was read past it starts the body.
                var got = new MemoryStream();
                var buf = new byte[64 * 1024];
                int end;
                while ((end = IndexOfBlankLine(got.GetBuffer(), (int)got.Length)) < 0)
                {
                    int n = net.Read(buf, 0, buf.Length);
                    if (n <= 0 || got.Length > 64 * 1024) return;
                    got.Write(buf, 0, n);
                }
                string[] lines = Encoding.ASCII.GetString(got.GetBuffer(), 0, end).Split("\r\n");
                string[] first = lines[0].Split(' ');
                if (first.Length < 2) return;
                string method = first[0];
                string path = new Uri(Url + first[1]).AbsolutePath;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keys are lowercased as in OnResource; a later duplicate overwrites an earlier one.
                foreach (string h in lines.Skip(1))
                    if (h.IndexOf(':') is > 0 and var colon)
                        headers[h[..colon].Trim().ToLowerInvariant()] = h[(colon + 1)..].Trim();

                if (!(path.StartsWith("/api/") || path.StartsWith("/fs/") || path.StartsWith("/cluster/")))
                {
                    if (_assets.TryGet(path, out var bytes, out var mime)) Send(net, 200, mime, bytes);
                    else Send(net, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found"));
                    return;
                }
                // A missing or empty Origin passes; only another origin is refused.
                if (headers.TryGetValue("origin", out var po) && po.Length > 0
                    && !string.Equals(po, Url, StringComparison.OrdinalIgnoreCase))
                { Send(net, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not from the editor")); return; }
                long length = headers.TryGetValue("content-length", out var cl) && long.TryParse(cl, out var l) ? l : 0;
                if (length > Backend.MaxBody || length < 0)
                { Send(net, 413, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("request body too large")); return; }
                var body = new byte[length];
                int have = Math.Min((int)length, (int)got.Length - (end + 4));
                Array.Copy(got.GetBuffer(), end + 4, body, 0, have);
                while (have < length)
                {
                    int n = net.Read(body, have, (int)length - have);
                    if (n <= 0) return;
                    have += n;
                }
                Backend.Resp r = _backend.Handle(method, path, headers, body);
                Send(net, r.Status, r.ContentType, r.Body);
            }
            catch (Exception e) { _log("the local server dropped a request: " + e.Message); }
    }

    static int IndexOfBlankLine(byte[] b, int count)
    {
        for (int i = 0; i + 3 < count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    // Never cached; readable only from this server's own origin.
    void Send(NetworkStream net, int status, string contentType, byte[] body)
    {
        string head = "HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\n"
            + "Content-Type: " + contentType + "\r\n"
            + "Cache-Control: no-store\r\n"
            + "Access-Control-Allow-Origin: " + Url + "\r\n"
            + "Content-Length: " + body.Length + "\r\n"
            + "Connection: close\r\n\r\n";
        net.Write(Encoding.ASCII.GetBytes(head));
        net.Write(body);
    }
}
