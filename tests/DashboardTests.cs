using System.Text.Json.Nodes;
using Xunit;
using static ChestGUIEditorHost.Tests.Lab;

namespace ChestGUIEditorHost.Tests;

// The dashboard actions (Backend.Dash), through Handle as LocalServer calls it.
public class DashboardTests
{
    [Fact]
    public void Discover_finds_the_roots_below_its_starts_and_only_those_are_taken()
    {
        using var lab = new Lab();
        var a = lab.Root(@"servers\A");
        var b = lab.Root(@"servers\deep\B", "1.0.0");
        var away = lab.Root(@"away\C");
        var be = lab.Backend();
        be.DiscoverStarts = () => [Path.Combine(lab.Dir, "servers")];
        // Before any discover no root has been taken, so verify refuses even a real server root
        // with 403.
        Assert.Equal(403, Post(be, "/api/verify", new JsonObject { ["root"] = a }).Status);

        var found = Ok(Post(be, "/api/discover", new JsonObject { ["everywhere"] = false }));

        Assert.False((bool)found["truncated"]!);
        var rows = found["servers"]!.AsArray();
        // B sits two levels below the start and is still found; A has no version, so it shows as
        // not installed.
        Assert.Equal([a, b], rows.Select(r => (string)r!["root"]!));
        Assert.Equal([false, true], rows.Select(r => (bool)r!["installed"]!));
        Assert.Equal(200, Post(be, "/api/verify", new JsonObject { ["root"] = a }).Status);
        // away lies outside every start, so discovery never takes it and verify keeps refusing it.
        Assert.Equal(403, Post(be, "/api/verify", new JsonObject { ["root"] = away }).Status);
    }

    [Fact]
    public void Link_takes_a_root_or_plugin_folder_and_the_next_start_opens_it()
    {
        using var lab = new Lab();
        var plugin = Path.Combine(lab.Root("A", "1.0.0"), ServerTail);
        var be = lab.Backend();
        // home answers 409 while no folder is linked.
        Assert.Equal(409, Post(be, "/api/home").Status);
        // lab.Dir holds no server root of its own, so link refuses it with 400.
        Assert.Equal(400, Post(be, "/api/link", new JsonObject { ["path"] = lab.Dir }).Status);

        // A server root is accepted and turned into its plugin folder, as the returned path shows.
        var linked = Ok(Post(be, "/api/link", new JsonObject { ["path"] = Path.Combine(lab.Dir, "A") }));

        Assert.Equal(plugin, (string)linked["path"]!);
        Assert.True((bool)Ok(Call(be, "GET", "/api/hello"))["linked"]!);
        // With no argument, Resolve now finds the linked folder and opens the dashboard on it.
        Assert.Equal(plugin, Backend.Resolve(null, lab.Dir, lab.ProgramData, out bool dashboard));
        Assert.True(dashboard);
    }

    [Fact]
    public void Home_records_the_linked_folder_for_the_next_start()
    {
        using var lab = new Lab();
        var plugin = Path.Combine(lab.Root("A", "1.0.0"), ServerTail);
        // No home is recorded yet and lab.Dir is no plugin folder, so Resolve finds nothing.
        Assert.Null(Backend.Resolve(null, lab.Dir, lab.ProgramData, out _));

        Assert.Equal(plugin, (string)Ok(Post(lab.Backend(plugin), "/api/home"))["home"]!);

        Assert.Equal(plugin, Backend.Resolve(null, lab.Dir, lab.ProgramData, out _));
    }

    // An install folder of ChestGUI 1.2.0, and a found server B that has AsaApi and Permissions.
    static (Backend, string Donor) Installer(Lab lab)
    {
        var source = Plugin(Path.Combine(lab.Dir, @"Bundle\Plugin\ChestGUI"), "1.2.0");
        Put(source, "README.md", "read me");
        // B has the same release as the source, 1.2.0, and is the only place AsaApi and
        // Permissions can come from.
        var donor = lab.Root(@"servers\B", "1.2.0");
        Put(donor, Win64 + @"\AsaApiLoader.exe", "MZ loader");
        Put(donor, Win64 + @"\ArkApi\AsaApi.dll", "MZ api");
        Put(donor, Win64 + @"\ArkApi\Plugins\Permissions\Permissions.dll", "MZ perms");
        var be = lab.Backend();
        be.InstallSource = source;
        be.DiscoverStarts = () => [Path.Combine(lab.Dir, "servers")];
        // Discover must run first so that B is a taken root and can be offered as a donor.
        Ok(Post(be, "/api/discover"));
        return (be, donor);
    }

    [Fact]
    public void Install_plans_then_copies_the_plugin_and_the_chosen_parts()
    {
        using var lab = new Lab();
        var root = lab.Root(@"servers\A");
        var (be, donor) = Installer(lab);

        // A plan only reports; the check below shows nothing was written.
        var plan = Ok(Post(be, "/api/install", new JsonObject { ["root"] = root, ["plan"] = true }));

        Assert.Equal(Path.Combine(root, ServerTail), (string)plan["dest"]!);
        Assert.Contains("ChestGUI.dll", plan["add"]!.AsArray().Select(x => (string)x!));
        Assert.Equal(["AsaApi", "Permissions"], plan["parts"]!.AsArray().Select(p => (string)p!["id"]!));
        Assert.Equal(donor, (string)plan["parts"]![0]!["from"]!);
        Assert.False(File.Exists(Path.Combine(root, ServerTail, "ChestGUI.dll")));

        // Only AsaApi is chosen, so Permissions must stay out.
        var done = Ok(Post(be, "/api/install", new JsonObject { ["root"] = root, ["parts"] = new JsonArray("AsaApi") }));

        // ChestGUI.dll, PluginInfo.json, README.md, config.json, a blank license.json and AsaApi's two files
        Assert.Equal(7, (int)done["made"]!);
        Assert.True((bool)done["server"]!["installed"]!);
        Assert.Equal("1.2.0", (string)done["server"]!["version"]!);
        Assert.True(File.Exists(Path.Combine(root, Win64, @"ArkApi\AsaApi.dll")));
        Assert.False(File.Exists(Path.Combine(root, Win64, @"ArkApi\Plugins\Permissions\Permissions.dll")));
    }

    [Fact]
    public void Install_refuses_a_running_server_and_undoes_a_failed_copy()
    {
        using var lab = new Lab();
        var root = lab.Root(@"servers\A");
        var (be, _) = Installer(lab);
        // a folder stands where Permissions' program file must go
        Directory.CreateDirectory(Path.Combine(root, Win64, @"ArkApi\Plugins\Permissions\Permissions.dll"));
        // With the server running, install is refused with 400 before anything is copied.
        be.RunningTest = _ => true;
        Assert.Equal(400, Post(be, "/api/install", new JsonObject { ["root"] = root }).Status);
        be.RunningTest = _ => false;

        // Copying Permissions hits the folder in its way; the files written before it must be
        // removed again.
        var failed = Post(be, "/api/install", new JsonObject { ["root"] = root });

        Assert.Equal(500, failed.Status);
        Assert.StartsWith("Nothing was changed: ", failed.Text);
        // The plugin folder is left behind but holds no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, ServerTail)));
    }

    [Fact]
    public void Install_on_an_older_copy_updates_it()
    {
        using var lab = new Lab();
        var root = lab.Root(@"servers\C", "1.0.0");
        var (be, _) = Installer(lab);

        var plan = Ok(Post(be, "/api/install", new JsonObject { ["root"] = root, ["plan"] = true }));

        // The plan names the version found and the one offered, and lists files to replace rather
        // than add.
        Assert.Equal(["1.0.0", "1.2.0"], new[] { (string)plan["have"]!, (string)plan["offer"]! });
        Assert.Contains("ChestGUI.dll", plan["replace"]!.AsArray().Select(x => (string)x!));

        var done = Ok(Post(be, "/api/install", new JsonObject { ["root"] = root }));

        Assert.Equal("1.2.0", (string)done["server"]!["version"]!);
        // The replaced program file is kept beside the new one as .previous, with its old content.
        Assert.Equal(Dll("1.0.0"), File.ReadAllText(Path.Combine(root, ServerTail, "ChestGUI.dll.previous")));
        // Once the versions match, a further install is refused with 400.
        Assert.Equal(400, Post(be, "/api/install", new JsonObject { ["root"] = root }).Status);
    }

    [Fact]
    public void Verify_finds_a_missing_file_and_restores_it_from_the_same_release()
    {
        using var lab = new Lab();
        var (be, donor) = Installer(lab);
        string readme = @"ArkApi\Plugins\ChestGUI\README.md";

        // The donor was laid out with no README, so verify reports it missing and offers the
        // editor's own folder of the same release.
        var check = Ok(Post(be, "/api/verify", new JsonObject { ["root"] = donor }));

        var files = check["server"]!["parts"]!.AsArray().Single(p => (string)p!["id"]! == "ChestGUI")!["files"]!.AsArray();
        var file = files.Single(f => (string)f!["rel"]! == readme)!;
        Assert.Equal("missing", (string)file["state"]!);
        Assert.Equal("this editor's folder (1.2.0)", (string)file["from"]!);
        // config.json is present, and asking to restore it is refused with 400.
        Assert.Equal(400, Post(be, "/api/verify", new JsonObject { ["root"] = donor, ["restore"] = new JsonArray(@"ArkApi\Plugins\ChestGUI\config.json") }).Status);

        var restored = Ok(Post(be, "/api/verify", new JsonObject { ["root"] = donor, ["restore"] = new JsonArray(readme) }));

        Assert.Equal([readme], restored["restored"]!.AsArray().Select(x => (string)x!));
        Assert.Equal("read me", File.ReadAllText(Path.Combine(donor, Win64, readme)));
    }

    [Fact]
    public void Old_copy_is_set_aside_under_its_version()
    {
        using var lab = new Lab();
        var root = lab.Root("R", "1.2.0");
        var old = Path.Combine(root, "ChestGUI-1.0");
        Put(old, @"Editor\ChestGUI-Editor.exe", "MZ");
        Put(old, @"Plugin\ChestGUI\ChestGUI.dll", Dll("1.0.0"));
        var be = lab.Backend(Path.Combine(root, ServerTail));
        be.InstallSource = Path.Combine(root, ServerTail);
        Assert.Equal(400, Post(be, "/api/old-copy", new JsonObject { ["path"] = root }).Status);

        var moved = Ok(Post(be, "/api/old-copy", new JsonObject { ["path"] = old }));

        // The folder is renamed after the version read from its ChestGUI.dll.
        Assert.Equal(old + " (old 1.0.0)", (string)moved["path"]!);
        Assert.True(Directory.Exists(old + " (old 1.0.0)"));
        Assert.Empty(moved["oldCopies"]!.AsArray());
    }

    [Fact]
    public void Fix_place_copies_a_misplaced_editor_to_its_place_and_the_moved_copy_cleans_up()
    {
        using var lab = new Lab();
        var root = lab.Root("R");
        // The copy sits under Plugins\Copy rather than in the server's ChestGUI plugin folder.
        var misplaced = Plugin(Path.Combine(root, Win64, @"ArkApi\Plugins\Copy\ChestGUI"), "1.2.0");
        Put(misplaced, @"defaults\config.json", "{}");
        var be = lab.Backend();
        be.ExePath = Put(misplaced, "ChestGUI-Editor.exe", "MZ editor");
        // Without a Relaunch hook, fix-place answers 501.
        Assert.Equal(501, Post(be, "/api/fix-place").Status);
        (string Exe, string From)? started = null;
        // Relaunch is static, so it is reset in finally to keep it from other tests.
        Backend.Relaunch = (exe, from) => started = (exe, from);
        try
        {
            var place = (string)Ok(Post(be, "/api/fix-place"))["path"]!;

            Assert.Equal(Path.Combine(root, ServerTail), place);
            // The copy in its place is started and told where the misplaced one was.
            Assert.Equal((Path.Combine(place, "ChestGUI-Editor.exe"), misplaced), started);
            Assert.True(File.Exists(Path.Combine(place, @"defaults\config.json")));
            // Once the place holds a copy, a further fix-place is refused with 409.
            Assert.Equal(409, Post(be, "/api/fix-place").Status);
            // the copy started in its place, with --moved-from
            Assert.True(Backend.MovedCleanup(misplaced, place));
            // Cleanup removes the Copy folder as well as the misplaced copy inside it.
            Assert.False(Directory.Exists(Path.GetDirectoryName(misplaced)));
        }
        finally { Backend.Relaunch = null; }
    }

    [Fact]
    public void Shortcut_is_made_by_the_host_when_it_can()
    {
        using var lab = new Lab();
        var be = lab.Backend();
        be.ExePath = @"C:\ChestGUI\ChestGUI-Editor.exe";
        // Without a ShortcutMaker, shortcut answers 501.
        Assert.Equal(501, Post(be, "/api/shortcut").Status);
        Backend.ShortcutMaker = exe => exe + ".lnk";
        try { Assert.Equal(be.ExePath + ".lnk", (string)Ok(Post(be, "/api/shortcut"))["path"]!); }
        finally { Backend.ShortcutMaker = null; }
    }

    [Fact]
    public void Vcredist_installs_once_at_a_time_and_only_when_missing()
    {
        using var lab = new Lab();
        var be = lab.Backend();
        bool there = false;
        int runs = 0, during = 0;
        be.VcTest = () => there;
        // no winget on this machine, and no stand-in for it
        Assert.Equal(409, Post(be, "/api/vcredist").Status);
        // The install hook calls vcredist again from inside itself; that nested call must see 409.
        be.VcInstallTest = () => { runs++; during = Post(be, "/api/vcredist").Status; there = true; return 0; };

        var done = Ok(Post(be, "/api/vcredist"));

        Assert.Equal(0, (int)done["exitCode"]!);
        Assert.True((bool)done["vcRuntime"]!);
        Assert.Equal(409, during);
        // With the runtime now present, the call answers without installing again, so runs stays
        // 1.
        Assert.True((bool)Ok(Post(be, "/api/vcredist"))["vcRuntime"]!);
        Assert.Equal(1, runs);
    }
}
