using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ChestGUIEditorHost.Tests;

// The fallback server, over real HTTP on 127.0.0.1.
public class LocalServerTests
{
    [Fact]
    public async Task Serves_the_api_to_its_own_origin_and_refuses_others()
    {
        using var lab = new Lab();
        // The backend has no linked folder here.
        var server = LocalServer.Start(new AssetStore(), lab.Backend(), _ => { })!;
        try
        {
            using var http = new HttpClient();
            using var hello = await http.GetAsync(server.Url + "/api/hello");
            Assert.Equal(200, (int)hello.StatusCode);
            Assert.True((bool)JsonNode.Parse(await hello.Content.ReadAsStringAsync())!["dashboard"]! is false);
            // Only the server's own address is allowed as an origin.
            Assert.Equal(server.Url, hello.Headers.GetValues("Access-Control-Allow-Origin").Single());

            var foreign = new HttpRequestMessage(HttpMethod.Get, server.Url + "/api/hello");
            // A foreign Origin header is refused with 403 and a plain-text reason.
            foreign.Headers.Add("Origin", "http://elsewhere.example");
            using var refused = await http.SendAsync(foreign);
            Assert.Equal(403, (int)refused.StatusCode);
            Assert.Equal("not from the editor", await refused.Content.ReadAsStringAsync());

            // the developer build has no page of its own
            Assert.Equal(404, (int)(await http.GetAsync(server.Url + "/index.html")).StatusCode);

            // a body over the limit is refused before it is read
            using var tcp = new TcpClient("127.0.0.1", new Uri(server.Url).Port);
            var s = tcp.GetStream();
            // Only the headers are sent, declaring one byte over MaxBody; 413 must come back
            // without any body being written.
            s.Write(Encoding.ASCII.GetBytes("POST /api/draft HTTP/1.1\r\nHost: x\r\nContent-Length: " + (Backend.MaxBody + 1) + "\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 413", new StreamReader(s).ReadLine());
        }
        finally { server.Stop(); }
    }
}
