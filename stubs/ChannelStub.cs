// A STAND-IN for the ChestGUI release channel, which can't be had here. It serves, over http on
// 127.0.0.1 at a given port, the releases laid out in a folder, one subfolder per version:
//   FOLDER/V/manifest.json, ChestGUI.dll, ChestGUI-V.zip   served as they are, at GET /v1/release/V/FILE
//   FOLDER/V/latest.json   the rest of POST /v1/latest's "latest" for the newest V: editor, notes, editorNotes, urgent
//   FOLDER/bad.json        the withdrawn list {"p", "s"}, when there is one
// It has no release key and signs nothing: the editor refuses its manifests, as it must.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ChestGUIEditorHost.Stubs;

public sealed class ChannelStub
{
    readonly TcpListener _listener;
    readonly string _folder;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    // Port 0 takes a free one.
    public ChannelStub(string folder, int port)
    {
        _folder = folder;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(Accept);
    }

    public void Stop() => _listener.Stop();

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
            try
            {
                var net = client.GetStream();
                var reader = new StreamReader(net, Encoding.ASCII);
                string[] first = reader.ReadLine()!.Split(' ');
                int length = 0;
                while (reader.ReadLine() is { Length: > 0 } header)
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header[15..].Trim());
                // The request body is read off the wire but not needed.
                reader.ReadBlock(new char[length], 0, length);
                var (status, body) = Answer(first[0], first[1]);
                net.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                net.Write(body);
            }
            catch { }
    }

    (int, byte[]) Answer(string method, string path)
    {
        if (method == "POST" && path == "/v1/latest") return (200, Encoding.UTF8.GetBytes(Latest().ToJsonString()));
        if (method == "GET" && path.Split('/') is ["", "v1", "release", var v, var file] && !v.Contains("..") && !file.Contains(".."))
        {
            var f = Path.Combine(_folder, v, file);
            if (File.Exists(f)) return (200, File.ReadAllBytes(f));
        }
        return (404, Encoding.UTF8.GetBytes("not found"));
    }

    // The newest version folder, with its latest.json, and the withdrawn list.
    JsonObject Latest()
    {
        var answer = new JsonObject();
        var newest = Directory.GetDirectories(_folder).Select(Path.GetFileName).Where(v => Version.TryParse(v, out _)).MaxBy(v => Version.Parse(v!));
        if (newest is not null)
        {
            var more = Path.Combine(_folder, newest, "latest.json");
            var latest = File.Exists(more) ? JsonNode.Parse(File.ReadAllText(more))!.AsObject() : new JsonObject();
            latest["v"] = newest;
            answer["latest"] = latest;
        }
        var bad = Path.Combine(_folder, "bad.json");
        if (File.Exists(bad)) answer["bad"] = JsonNode.Parse(File.ReadAllText(bad));
        return answer;
    }
}
