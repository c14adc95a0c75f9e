using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static ChestGUIEditorHost.Tests.Lab;

namespace ChestGUIEditorHost.Tests;

// The editor's API (Backend.Handle) on a linked plugin folder, as LocalServer calls it.
public class ApiTests
{
    /// <summary>
    /// The header that marks a request as coming from the page, for calls made straight to Handle.
    /// </summary>
    static readonly Dictionary<string, string> Page = new() { ["x-chestgui"] = "1" };

    /// <summary>
    /// A plugin folder under server root A, whose version is 1.0.0.
    /// </summary>
    static (Backend, string Plugin) Linked(Lab lab)
    {
        var plugin = Path.Combine(lab.Root("A", "1.0.0"), ServerTail);
        return (lab.Backend(plugin), plugin);
    }

    // A cluster folder that ClusterOk takes, named in the server's status.json.
    static string Cluster(Lab lab, string plugin, bool shared = false)
    {
        var dir = Path.Combine(lab.Dir, "cluster");
        Directory.CreateDirectory(Path.Combine(dir, "servers"));
        File.WriteAllText(Path.Combine(plugin, "status.json"), new JsonObject { ["cluster"] = dir, ["sharedConfig"] = shared }.ToJsonString());
        return dir;
    }

    /// <summary>
    /// The same hello call answers both an editor linked to a plugin folder and one on the
    /// dashboard; profiles need a link, so the dashboard gets 409.
    /// </summary>
    [Fact]
    public void Hello_tells_the_page_its_state_linked_or_on_the_dashboard()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var dash = lab.Backend();
        dash.Dashboard = true;

        var linked = Ok(Call(be, "GET", "/api/hello", null, []));
        var board = Ok(Call(dash, "GET", "/api/hello", null, []));

        Assert.Equal(["ChestGUI", plugin], new[] { (string)linked["folder"]!, (string)linked["path"]! });
        Assert.True((bool)linked["linked"]! && !(bool)linked["dashboard"]!);
        Assert.True(!(bool)board["linked"]! && (bool)board["dashboard"]!);
        Assert.Equal("1.0.0", (string)board["editorVersion"]!);
        Assert.Equal(409, Post(dash, "/api/profiles").Status);
    }

    [Fact]
    public void Files_of_the_folder_are_listed_read_tail_read_and_written()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        Put(plugin, "log.txt", "0123456789");
        Put(plugin, @"examples\a.json", "{}");

        Assert.Contains("a.json", Ok(Call(be, "GET", "/fs/examples/"))["files"]!.AsArray().Select(x => (string)x!));
        Assert.Equal((200, "{}"), Call(be, "GET", "/fs/config.json"));
        // From byte 4 of a 10-byte file the answer is 206 with the last 6 bytes, and the full size
        // is given in the content type.
        var tail = be.Handle("GET", "/fs/log.txt", new Dictionary<string, string>(Page) { ["x-from"] = "4" }, []);
        Assert.Equal((206, "application/octet-stream; size=10", "456789"), (tail.Status, tail.ContentType, Encoding.UTF8.GetString(tail.Body)));
        // An offset past the end gives an empty body, not an error.
        Assert.Empty(be.Handle("GET", "/fs/log.txt", new Dictionary<string, string>(Page) { ["x-from"] = "12" }, []).Body);
        // The encoded slash in the name makes the file land in the examples subfolder.
        Assert.Equal(204, Call(be, "PUT", "/fs/examples%2Fb.json", new JsonObject { ["a"] = 1 }).Status);
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(plugin, @"examples\b.json")));
    }

    [Fact]
    public void Files_outside_secret_owned_or_not_json_are_refused()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        Put(plugin, "storage.secret", "{}");
        var cluster = Cluster(lab, plugin);
        var json = new JsonObject { ["a"] = 1 };

        // The same read is refused when sent with no headers, while hello above answers without
        // them.
        Assert.Equal(403, Call(be, "GET", "/fs/config.json", null, []).Status);
        Assert.Equal((403, "outside the folder"), Call(be, "GET", "/fs/..%2F..%2FA.json"));
        // A device name and a drive path are refused as outside the folder, just like a climb out
        // of it.
        Assert.Equal((403, "outside the folder"), Call(be, "GET", "/fs/CON"));
        Assert.Equal((403, "outside the folder"), Call(be, "GET", "/fs/C:%5Cx.json"));
        Assert.Equal((403, "storage.secret is not for the page"), Call(be, "GET", "/fs/storage.secret"));
        Assert.Equal((403, "this file is written by the plugin, not the page"), Call(be, "PUT", "/fs/status.json", json));
        Assert.Equal((403, "this file is written by the plugin, not the page"), Call(be, "PUT", "/fs/market%2Fa.json", json));
        Assert.Equal((403, "only .json files can be written"), Call(be, "PUT", "/fs/notes.txt", json));
        Assert.Equal(204, Call(be, "PUT", "/cluster/config.json", json).Status);
        Assert.True(File.Exists(Path.Combine(cluster, "config.json")));
        Assert.Equal((403, "only config.json can be written in the cluster folder"), Call(be, "PUT", "/cluster/other.json", json));
    }

    [Fact]
    public void Pick_folder_answers_the_chosen_folder_a_cancel_or_no_window()
    {
        using var lab = new Lab();
        var be = lab.Backend();
        // With no FolderPicker set the answer is 501; a cancelled pick (null) gives 204.
        Assert.Equal(501, Post(be, "/api/pick-folder").Status);
        string? asked = null, answer = @"D:\Cluster";
        // FolderPicker is static, so it is reset in finally to keep other tests from seeing it.
        Backend.FolderPicker = start => { asked = start; return answer; };
        try
        {
            Assert.Equal(@"D:\Cluster", (string)Ok(Post(be, "/api/pick-folder", new JsonObject { ["start"] = @"C:\" }))["path"]!);
            Assert.Equal(@"C:\", asked);
            answer = null;
            Assert.Equal(204, Post(be, "/api/pick-folder").Status);
        }
        finally { Backend.FolderPicker = null; }
    }

    [Fact]
    public void Storage_secret_is_kept_for_this_machine_and_cleared()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var file = Path.Combine(plugin, "storage.secret");

        Assert.Equal(204, Post(be, "/api/storage-secret", new JsonObject { ["password"] = "s3cret" }).Status);

        var cipher = Convert.FromBase64String((string)JsonNode.Parse(File.ReadAllText(file))!["dpapi"]!);
        // The password is kept under DPAPI for the whole machine, with the fixed entropy shown
        // here.
        var plain = ProtectedData.Unprotect(cipher, Encoding.UTF8.GetBytes("ChestGUI-storage"), DataProtectionScope.LocalMachine);
        Assert.Equal("s3cret", Encoding.UTF8.GetString(plain));
        // 513 characters is over the limit and is refused.
        Assert.Equal(400, Post(be, "/api/storage-secret", new JsonObject { ["password"] = new string('x', 513) }).Status);
        Assert.Equal(204, Post(be, "/api/storage-secret", new JsonObject { ["password"] = "" }).Status);
        // An empty password is stored in plain text rather than encrypted.
        Assert.Equal("{\"password\":\"\"}", File.ReadAllText(file));
    }

    [Fact]
    public void Profiles_are_read_and_stored()
    {
        using var lab = new Lab();
        var (be, _) = Linked(lab);
        Assert.Equal("{\"profiles\":{},\"assign\":{}}", Call(be, "GET", "/api/profiles").Text);
        // An assign that is not an object is refused.
        Assert.Equal(400, Post(be, "/api/profiles", new JsonObject { ["assign"] = 1 }).Status);

        Assert.Equal(204, Post(be, "/api/profiles", new JsonObject { ["profiles"] = new JsonObject { ["pvp"] = 1 } }).Status);

        // A stored object replaces the whole file, so the earlier assign is gone.
        Assert.Equal("{\"profiles\":{\"pvp\":1}}", Call(be, "GET", "/api/profiles").Text);
    }

    [Fact]
    public void Servers_are_added_set_and_removed()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var other = Path.Combine(lab.Root("B", "1.0.0"), ServerTail);
        // Refused: the lab folder is not a server, and this editor's own plugin folder cannot be
        // added.
        Assert.Equal(400, Post(be, "/api/servers/add", new JsonObject { ["path"] = lab.Dir }).Status);
        Assert.Equal(400, Post(be, "/api/servers/add", new JsonObject { ["path"] = plugin }).Status);

        // Adding the server root stores the plugin folder under it, with include on.
        var added = Ok(Post(be, "/api/servers/add", new JsonObject { ["path"] = Path.Combine(lab.Dir, "B") }));

        Assert.Equal([other], added["servers"]!.AsArray().Select(s => (string)s!["path"]!));
        Assert.True((bool)added["servers"]![0]!["include"]!);
        var listed = Ok(Call(be, "GET", "/api/servers"));
        Assert.Equal(plugin, (string)listed["here"]!["path"]!);
        Assert.Equal("B", (string)listed["servers"]![0]!["name"]!);
        Assert.False((bool)Ok(Post(be, "/api/servers/set", new JsonObject { ["path"] = other }))["servers"]![0]!["include"]!);
        Assert.Empty(Ok(Post(be, "/api/servers/set", new JsonObject { ["path"] = other, ["remove"] = true }))["servers"]!.AsArray());
    }

    [Fact]
    public void Find_and_scan_see_the_servers_beside_this_one()
    {
        using var lab = new Lab();
        var (be, _) = Linked(lab);
        var other = Path.Combine(lab.Root("B", "1.0.0"), ServerTail);
        var bare = lab.Root("C");

        // Scan lists the other roots and whether ChestGUI is installed there, whether or not they
        // are listed.
        var candidates = Ok(Post(be, "/api/servers/scan"))["candidates"]!.AsArray();
        Assert.Equal([(Path.Combine(lab.Dir, "B"), true), (bare, false)],
            candidates.Select(c => ((string)c!["root"]!, (bool)c["installed"]!)).Order());
        Assert.Equal([other], Ok(Post(be, "/api/servers/find", new JsonObject { ["look"] = true }))["found"]!.AsArray().Select(s => (string)s!["path"]!));
        // A root without the plugin cannot be added.
        Assert.Equal(400, Post(be, "/api/servers/find", new JsonObject { ["paths"] = new JsonArray(bare) }).Status);

        // With neither look nor paths, find adds what it finds: here only B.
        Assert.Equal(1, (int)Ok(Post(be, "/api/servers/find"))["added"]!);

        // Once B is listed it is no longer reported as found, and adding it again counts 0.
        Assert.Empty(Ok(Post(be, "/api/servers/find", new JsonObject { ["look"] = true }))["found"]!.AsArray());
        Assert.Equal(0, (int)Ok(Post(be, "/api/servers/find", new JsonObject { ["paths"] = new JsonArray(other) }))["added"]!);
    }

    [Fact]
    public void Read_and_roster_show_a_listed_servers_files()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var cluster = Cluster(lab, plugin);
        Put(cluster, @"roster\island.json", "{\"map\":\"TheIsland\"}");
        Put(cluster, @"roster\broken.json", "{");
        Put(plugin, "permissions.json", "{\"groups\":[]}");

        Assert.Equal("{}", (string)Ok(Post(be, "/api/servers/read", new JsonObject { ["path"] = plugin }))["config"]!);
        Assert.Equal("{\"groups\":[]}", (string)Ok(Post(be, "/api/servers/read", new JsonObject { ["path"] = plugin, ["file"] = "permissions.json" }))["config"]!);
        Assert.Equal(403, Post(be, "/api/servers/read", new JsonObject { ["path"] = lab.Dir }).Status);

        var roster = Ok(Post(be, "/api/servers/roster"));

        Assert.Equal("TheIsland", (string)roster["maps"]![0]!["map"]!);
        Assert.Equal("broken.json: not readable", (string)roster["problems"]![0]!);
    }

    [Fact]
    public void Command_passes_only_the_fixed_set_and_waits_ten_seconds_for_the_server_to_read()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var control = Path.Combine(plugin, "control.json");
        JsonObject Command(string c) => new() { ["path"] = plugin, ["command"] = c };
        // Only commands of the fixed form pass: a 4-character id is refused where 32 characters
        // are accepted, and a newline cannot carry a second command.
        Assert.Equal(400, Post(be, "/api/servers/command", Command("perms add 0123 admin")).Status);
        Assert.Equal(400, Post(be, "/api/servers/command", Command("update install\nreload")).Status);

        var id = (string)Ok(Post(be, "/api/servers/command", Command("perms add " + new string('a', 32) + " admin")))["id"]!;

        Assert.Equal("perms add " + new string('a', 32) + " admin", (string)JsonNode.Parse(File.ReadAllText(control))!["command"]!);
        Assert.Equal(id, (string)JsonNode.Parse(File.ReadAllText(control))!["id"]!);
        // While control.json is less than 10 s old the server may not have read it, so a new
        // command gets 409; backdating it by 11 s lets one through.
        Assert.Equal(409, Post(be, "/api/servers/command", Command("passive off")).Status);
        File.SetLastWriteTimeUtc(control, DateTime.UtcNow.AddSeconds(-11));
        Assert.Equal(200, Post(be, "/api/servers/command", Command("passive off")).Status);
    }

    [Fact]
    public void Power_switches_the_plugin_off_and_on_and_keeps_its_switch()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var dll = Path.Combine(plugin, "ChestGUI.dll");
        // A staged .ArkApi copy must be switched along with the dll.
        var staged = Put(plugin, "ChestGUI.dll.ArkApi", Dll("1.2.0"));
        JsonObject Power(string key, bool on = false) => new() { ["path"] = plugin, [key] = on };
        // The switch cannot be kept before the plugin has been turned off.
        Assert.Equal(409, Post(be, "/api/servers/power", Power("keep", true)).Status);

        Assert.True((bool)Ok(Post(be, "/api/servers/power", Power("on")))["server"]!["off"]!);

        Assert.Equal([false, true, true], new[] { File.Exists(dll), File.Exists(dll + ".off"), File.Exists(staged + ".off") });
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(Path.Combine(plugin, "passive.json")))!["ack"]!);
        File.WriteAllText(Path.Combine(plugin, "passive.json"), "{\"why\":\"crash\"}");
        Assert.True((bool)Ok(Post(be, "/api/servers/power", Power("keep", true)))["server"]!["switch"]!["ack"]!);
        File.WriteAllText(dll, "MZ");
        // A dll that reappeared while off blocks turning on.
        Assert.Equal(409, Post(be, "/api/servers/power", Power("on", true)).Status);
        File.Delete(dll);

        Assert.False((bool)Ok(Post(be, "/api/servers/power", Power("on", true)))["server"]!["off"]!);

        // Turning on restores both files and removes passive.json.
        Assert.Equal([true, true, false], new[] { File.Exists(dll), File.Exists(staged), File.Exists(Path.Combine(plugin, "passive.json")) });
    }

    [Fact]
    public void Publish_writes_a_shared_config_once_backs_up_once_in_twelve_hours_and_asks_for_reloads()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var other = Path.Combine(lab.Root("B", "1.0.0"), ServerTail);
        var cluster = Cluster(lab, plugin, shared: true);
        File.Copy(Path.Combine(plugin, "status.json"), Path.Combine(other, "status.json"));
        File.WriteAllText(Path.Combine(cluster, "config.json"), "{\"old\":1}");
        Ok(Post(be, "/api/servers/add", new JsonObject { ["path"] = other }));
        // A config that is not a JSON object is refused.
        Assert.Equal(400, Post(be, "/api/publish", new JsonObject { ["config"] = "[]" }).Status);
        JsonObject Publish(string config) => new() { ["config"] = config, ["paths"] = new JsonArray(plugin, other), ["reload"] = true };

        var results = Ok(Post(be, "/api/publish", Publish("{\"new\":1}")))["results"]!.AsArray();

        Assert.All(results, r => Assert.Equal(Path.Combine(cluster, "config.json"), (string)r!["target"]!));
        Assert.All(results, r => Assert.StartsWith("editor-reload-", (string)r!["reloadId"]!));
        Assert.Equal("{\"new\":1}", File.ReadAllText(Path.Combine(cluster, "config.json")));
        var backup = Assert.Single(Directory.GetFiles(cluster, "config.backup-*.json"));
        Assert.Equal("{\"old\":1}", File.ReadAllText(backup));
        // With a shared config, publish writes the cluster file and leaves the plugin's own config
        // as it was.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(plugin, "config.json")));

        results = Ok(Post(be, "/api/publish", Publish("{\"newer\":1}")))["results"]!.AsArray();

        // A second publish soon after finds the reload still pending and makes no new backup
        // within twelve hours.
        Assert.All(results, r => Assert.True((bool)r!["waits"]!));
        Assert.Single(Directory.GetFiles(cluster, "config.backup-*.json"));
    }

    [Fact]
    public void License_remove_lists_first_then_empties_the_key_and_deletes_the_rest()
    {
        using var lab = new Lab();
        var (be, plugin) = Linked(lab);
        var cluster = Cluster(lab, plugin);
        var files = new[] { Put(plugin, "license.json", "{\"Key\":\"K\"}"), Put(plugin, "license.last", "x"),
            Put(cluster, "license.json", "{}"), Put(lab.ProgramData, "license.json", "{}") };

        // The dry run lists all four files, in this order, and changes nothing.
        var dry = Ok(Post(be, "/api/license/remove", new JsonObject { ["dryRun"] = true }));

        Assert.Equal(files, dry["files"]!.AsArray().Select(f => (string)f!));
        Assert.All(files, f => Assert.True(File.Exists(f)));

        Ok(Post(be, "/api/license/remove"));

        // license.json is kept with an emptied object; the other files are deleted and the plugin
        // is asked to run the license command.
        Assert.Equal("{}\n", File.ReadAllText(files[0]));
        Assert.All(files.Skip(1), f => Assert.False(File.Exists(f)));
        Assert.Equal("license", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(plugin, "control.json")))!["command"]!);
    }
}
