using System.Text.Json.Nodes;
using ChestGUIEditorHost.Stubs;
using Xunit;
using static ChestGUIEditorHost.Tests.Lab;

namespace ChestGUIEditorHost.Tests;

// The update jobs (Backend.Update and Stage), against the release channel stand-in on 127.0.0.1.
public class UpdateTests
{
    /// <summary>
    /// A backend linked to the plugin folder of a server with 1.0.0 installed.
    /// </summary>
    static Backend Linked(Lab lab) => lab.Backend(Path.Combine(lab.Root("A", "1.0.0"), ServerTail));

    [Fact]
    public void Latest_gives_the_newest_release_with_the_editor_never_behind_and_notes_made_printable()
    {
        using var lab = new Lab();
        var channel = Path.Combine(lab.Dir, "channel");
        // 1.9.0 is present but 1.10.0 must win, so versions are compared as numbers, not as text.
        Directory.CreateDirectory(Path.Combine(channel, "1.9.0"));
        var notes = Put(channel, @"1.10.0\latest.json", "{\"editor\": \"1.0.0\", \"notes\": \"new\\u0001 chests \\u00e9\", \"editorNotes\": \"older\", \"urgent\": true}");
        var stub = new ChannelStub(channel, 0);
        try
        {
            var be = Linked(lab);
            var url = new JsonObject { ["url"] = "http://127.0.0.1:" + stub.Port };

            var latest = Ok(Post(be, "/api/latest", url));

            // The editor, behind the release, is raised to 1.10.0 and its older notes are dropped;
            // the control character and the é are stripped from the notes.
            Assert.Equal(["1.10.0", "1.10.0", "new chests ", ""], new[] { "v", "editor", "notes", "editorNotes" }.Select(k => (string)latest[k]!));
            Assert.True((bool)latest["urgent"]!);
            // urgent given as the string "true" is not taken as true.
            File.WriteAllText(notes, "{\"editor\": \"1.11.0\", \"editorNotes\": \"its own\", \"urgent\": \"true\"}");

            latest = Ok(Post(be, "/api/latest", url));

            Assert.Equal(["1.11.0", "its own"], new[] { "editor", "editorNotes" }.Select(k => (string)latest[k]!));
            Assert.False((bool)latest["urgent"]!);
        }
        finally { stub.Stop(); }
    }

    [Fact]
    public void Release_refuses_a_plain_http_address_and_a_manifest_that_does_not_verify()
    {
        using var lab = new Lab();
        var channel = Path.Combine(lab.Dir, "channel");
        Put(channel, @"1.2.0\manifest.json", new JsonObject
        {
            ["p"] = "{\"name\":\"ChestGUI\",\"v\":\"1.2.0\",\"sha256\":\"" + new string('0', 64) + "\"}",
            ["s"] = Convert.ToBase64String(new byte[64]),
        }.ToJsonString());
        var stub = new ChannelStub(channel, 0);
        try
        {
            var be = Linked(lab);
            Assert.Equal(400, Post(be, "/api/release", new JsonObject { ["url"] = "http://channel.example", ["v"] = "1.2.0" }).Status);
            Assert.Equal(502, Post(be, "/api/release", new JsonObject { ["url"] = "http://127.0.0.1:" + stub.Port, ["v"] = "1.2.0" }).Status);
        }
        finally { stub.Stop(); }
    }

    [Fact]
    public void Stage_refuses_a_switched_off_or_missing_plugin_before_any_download()
    {
        using var lab = new Lab();
        var be = Linked(lab);
        var dll = Path.Combine(be.PluginDir!, "ChestGUI.dll");
        // a channel that would answer 502 if it were asked
        var ask = new JsonObject { ["path"] = be.PluginDir, ["url"] = "http://127.0.0.1:1", ["v"] = "1.2.0" };
        // A .off copy beside the program file marks the plugin switched off, refused with 409
        // before the channel is asked.
        File.Copy(dll, dll + ".off");
        Assert.Equal((409, "ChestGUI is switched off on this server: switch it on first"), Post(be, "/api/servers/stage", ask));
        File.Delete(dll + ".off");
        File.Delete(dll);
        Assert.Equal((409, "there is no ChestGUI.dll in this folder"), Post(be, "/api/servers/stage", ask));
    }

    [Fact]
    public void Editor_update_is_only_for_an_exe_of_the_editor_name()
    {
        using var lab = new Lab();
        var be = Linked(lab);
        be.ExePath = Put(lab.Dir, "Renamed.exe", "MZ");
        // Relaunch is set so the refusal comes from the exe name alone.
        Backend.Relaunch = (_, _) => { };
        try { Assert.Equal(400, Post(be, "/api/editor/update", new JsonObject { ["url"] = "http://127.0.0.1:1", ["v"] = "9.0.0" }).Status); }
        finally { Backend.Relaunch = null; }
    }

    [Fact]
    public void Editor_ok_ends_the_trial()
    {
        using var lab = new Lab();
        var be = Linked(lab);
        be.ExePath = Put(lab.Dir, "ChestGUI-Editor.exe", "MZ");
        // Confirming the editor removes each of these marker files beside the exe.
        foreach (var end in new[] { ".trial", ".old", ".bad" }) File.WriteAllText(be.ExePath + end, "1");

        Ok(Post(be, "/api/editor/ok"));

        Assert.Equal(["ChestGUI-Editor.exe"], Directory.GetFiles(lab.Dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Draft_is_saved_read_and_cleared()
    {
        using var lab = new Lab();
        var be = Linked(lab);
        // DraftDir is static, so it is pointed into the lab and reset in finally.
        Backend.DraftDir = Path.Combine(lab.Dir, "drafts");
        try
        {
            // A doc without path and nonce is refused with 400.
            Assert.Equal(400, Post(be, "/api/draft", new JsonObject { ["doc"] = "{}" }).Status);
            Ok(Post(be, "/api/draft", new JsonObject { ["doc"] = "{\"menus\":[]}", ["path"] = "config.json", ["nonce"] = "n1" }));

            var draft = Ok(Call(be, "GET", "/api/draft"))["draft"]!;

            Assert.Equal("{\"menus\":[]}", (string)draft["doc"]!);
            Assert.True((long)draft["at"]! > 0);
            Ok(Post(be, "/api/draft", new JsonObject { ["clear"] = true }));
            Assert.Null(Ok(Call(be, "GET", "/api/draft"))["draft"]);
        }
        finally { Backend.DraftDir = null; }
    }
}
