using System.Text.Json.Nodes;
using Xunit;
using static ChestGUIEditorHost.Tests.Lab;

namespace ChestGUIEditorHost.Tests;

// Which folder a start opens (Program), and what a moved copy leaves behind.
public class HostTests
{
    [Fact]
    public void Resolve_takes_the_argument_then_the_exes_own_plugin_folder_then_the_home()
    {
        using var lab = new Lab();
        var site = Path.Combine(lab.Root("A", "1.0.0"), ServerTail);
        var home = Path.Combine(lab.Root("B", "1.0.0"), ServerTail);
        Put(lab.ProgramData, "editor-home.json", new JsonObject { ["home"] = home }.ToJsonString());

        // A given argument always wins and never opens the dashboard.
        Assert.Equal(@"Z:\given", Backend.Resolve(@"Z:\given", site, lab.ProgramData, out bool dashboard));
        Assert.False(dashboard);
        // The exe's own plugin folder comes next, still without the dashboard.
        Assert.Equal(site, Backend.Resolve(null, site, lab.ProgramData, out dashboard));
        Assert.False(dashboard);
        // lab.Dir is no plugin folder, so the recorded home is opened, with the dashboard.
        Assert.Equal(home, Backend.Resolve(null, lab.Dir, lab.ProgramData, out dashboard));
        Assert.True(dashboard);
        // a folder with defaults is an install source: the dashboard opens, on it rather than the home
        Put(site, @"defaults\config.json", "{}");
        Assert.Equal(site, Backend.Resolve(null, site, lab.ProgramData, out dashboard));
        Assert.True(dashboard);
        File.Delete(Path.Combine(lab.ProgramData, "editor-home.json"));
        // Without the home file, even an install source resolves to null.
        Assert.Null(Backend.Resolve(null, site, lab.ProgramData, out _));
    }

    [Fact]
    public void A_folder_with_defaults_and_no_config_is_seeded_and_never_overwritten()
    {
        using var lab = new Lab();
        var dir = Path.Combine(lab.Dir, "S", ServerTail);
        Put(dir, @"defaults\config.json", "{\"seed\":1}");
        Put(dir, @"defaults\examples\shop.json", "{}");

        // Building a Backend on the folder is enough to seed it.
        _ = lab.Backend(dir);

        Assert.Equal("{\"seed\":1}", File.ReadAllText(Path.Combine(dir, "config.json")));
        Assert.True(File.Exists(Path.Combine(dir, @"examples\shop.json")));
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"mine\":1}");
        File.Delete(Path.Combine(dir, @"examples\shop.json"));
        // config.json exists, so seeding does nothing and returns false, and the deleted example
        // stays gone.
        Assert.False(Backend.SeedFromDefaults(dir));
        Assert.Equal("{\"mine\":1}", File.ReadAllText(Path.Combine(dir, "config.json")));
        Assert.False(File.Exists(Path.Combine(dir, @"examples\shop.json")));
    }

    [Fact]
    public void Moved_cleanup_keeps_the_old_copy_unless_all_of_it_arrived_in_its_place()
    {
        using var lab = new Lab();
        var old = Path.Combine(lab.Root("R"), Win64, @"ArkApi\Plugins\Copy\ChestGUI");
        var place = Path.Combine(lab.Dir, "R", ServerTail);
        Put(old, "ChestGUI.dll", "MZ 12345");
        Put(place, "ChestGUI.dll", "MZ 123");
        Put(lab.Dir, @"elsewhere\ChestGUI\ChestGUI.dll", "MZ 12345");

        // The file in the place is shorter than the old one, so not all of it arrived.
        Assert.False(Backend.MovedCleanup(old, place));
        // A folder with matching content that is not its place keeps the old copy as well.
        Assert.False(Backend.MovedCleanup(old, Path.Combine(lab.Dir, @"elsewhere\ChestGUI")));
        Assert.True(Directory.Exists(old));
    }
}
