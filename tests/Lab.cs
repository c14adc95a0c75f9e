using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ChestGUIEditorHost.Tests;

// Folders a test lays out in a temp folder of its own, and the calls the page makes.
sealed class Lab : IDisposable
{
    public const string ServerTail = @"ShooterGame\Binaries\Win64\ArkApi\Plugins\ChestGUI";
    public const string Win64 = @"ShooterGame\Binaries\Win64";

    public readonly string Dir = Directory.CreateTempSubdirectory("chestgui-").FullName;
    public string ProgramData => Path.Combine(Dir, "ProgramData");

    // No update channel is reached from a test unless it names one: this one has no release.
    [ModuleInitializer]
    internal static void NoChannel() => ChestGUIEditorHost.Backend.ChannelTest = (v, file) => null;

    // A server root as IsRoot knows it; with a version, ChestGUI is installed there.
    public string Root(string name, string? version = null)
    {
        var root = Path.Combine(Dir, name);
        Put(root, Win64 + @"\ArkAscendedServer.exe", "MZ");
        if (version != null) Plugin(Path.Combine(root, ServerTail), version);
        return root;
    }

    public static string Plugin(string dir, string version)
    {
        Put(dir, "ChestGUI.dll", Dll(version));
        Put(dir, "PluginInfo.json", "{\"Version\": 1.0}");
        Put(dir, "config.json", "{}");
        return dir;
    }

    // A program file whose version DllVersion reads.
    public static string Dll(string version) => "MZ\0" + version + "\0";

    public static string Put(string dir, string rel, string text)
    {
        var p = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public Backend Backend(string? plugin = null) => new(plugin, ProgramData) { RunningTest = _ => false };

    public static (int Status, string Text) Call(Backend b, string method, string path, JsonNode? body = null, Dictionary<string, string>? headers = null)
    {
        var h = headers ?? new() { ["x-chestgui"] = "1" };
        var r = b.Handle(method, path, h, body is null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString()));
        return (r.Status, Encoding.UTF8.GetString(r.Body));
    }

    public static (int Status, string Text) Post(Backend b, string path, JsonNode? body = null) => Call(b, "POST", path, body);

    // The answer of a call that must succeed, as JSON.
    public static JsonNode Ok((int Status, string Text) r)
    {
        Assert.True(r.Status == 200, r.Status + " " + r.Text);
        return JsonNode.Parse(r.Text)!;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }
}
