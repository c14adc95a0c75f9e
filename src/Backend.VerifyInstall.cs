using System.IO.Compression;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ChestGUIEditorHost;

sealed partial class Backend
{
    // The server files next to the copy they were made from: found? damaged? something else?
    internal VServer Verify(string root)
    {
        var parts = new List<VPart>();
        var win64 = Path.Combine(root, Win64Tail);

        if (HasAsaApi(root)) parts.Add(CheckCopied("AsaApi", root, AsaApiFiles, @"ArkApi\AsaApi.dll"));
        // Permissions is checked only when its folder exists. A server without it reports no such
        // part.
        if (Directory.Exists(Path.Combine(win64, @"ArkApi\Plugins\Permissions")))
            parts.Add(CheckCopied("Permissions", root, PermissionsFiles, @"ArkApi\Plugins\Permissions\Permissions.dll"));

        var plugin = Path.Combine(root, ServerTail);
        if (IsPluginDir(plugin))
        {
            const string rel = @"ArkApi\Plugins\ChestGUI\";

            // what release is this server on? the dll names it; when it cannot (a test build), the update channel's own file; older releases carry their version in plugin-info
            var dll = Path.Combine(plugin, "ChestGUI.dll");
            // The version is read from the dll only when it is intact. A damaged dll falls back to
            // the files below.
            var version = StateOf(dll) == "ok" ? DllVersion(dll) : "";
            var fromWhere = "";
            if (version.Length == 0)
            {
                try
                {
                    // The update channel's file counts only when its "v" is three dot-separated
                    // numbers. Any other text is ignored, and so is a missing or broken file
                    // (caught below).
                    if (JsonNode.Parse(File.ReadAllText(Path.Combine(plugin, "update.json"))) is JsonObject uj
                        && uj["v"] is JsonValue uv && uv.TryGetValue<string>(out var v)
                        && Regex.IsMatch(v, @"^\d+\.\d+\.\d+$"))
                    {
                        version = v;
                        fromWhere = "update.json";
                    }
                }
                catch { }
                if (version.Length == 0)
                {
                    // Older releases keep their version in plugin-info as "0." plus two digits,
                    // which this spreads into three parts: "0.45" becomes "0.4.5". "0.123" or
                    // "1.45" does not match and leaves the version empty.
                    var m = Regex.Match(PluginVersion(plugin), @"^0\.(\d)(\d)$");
                    if (m.Success) { version = $"0.{m.Groups[1].Value}.{m.Groups[2].Value}"; fromWhere = "PluginInfo.json"; }
                }
            }

            // the editor's own install folder is a source for missing files only when it holds the same release
            var sameRelease = InstallSource != null && File.Exists(Path.Combine(InstallSource, "ChestGUI.dll")) && version.Length > 0
                && DllVersion(Path.Combine(InstallSource, "ChestGUI.dll")) == version;

            var files = new List<VFile>();
            var note = "";
            var state = StateOf(dll);
            // This note is set only when the version came from a fallback file, because the dll
            // itself could not be read.
            if (fromWhere.Length > 0 && state != "ok")
                note = "ChestGUI.dll is " + (state == "missing" ? "missing" : "damaged") + "; its version " + version + " is read from " + fromWhere + ".";

            // the release file itself: the channel's own file is the truth; a server that is complete and has none exists only on a test build
            if (state == "ok")
            {
                // An intact dll with no release version in it cannot be compared with anything, so
                // it is reported as damaged.
                if (version.Length == 0)
                {
                    state = "damaged";
                    note = "ChestGUI.dll has no release version in it (a test build, or damaged).";
                }
                else
                {
                    try
                    {
                        var f = SignedDll(version);
                        // A version the channel does not list leaves the dll "unchecked". The
                        // other files are still checked for being missing.
                        if (f == null) { state = "unchecked"; note = "Version " + version + " is not on the signed update channel (a test build?): checked for missing files only."; }
                        else if (Sha(dll) != f.Value.Sha) { state = "damaged"; note = "ChestGUI.dll is not the signed " + version + " release file."; }
                        else note = "ChestGUI.dll is the signed " + version + " release file.";
                    }
                    catch (Exception e) { state = "unchecked"; note = "Not compared with the signed release: " + e.Message + ". Missing files are still found."; }
                }
            }
            // The dll never gets a source file, because it always comes from the channel. It is
            // offered for restore only when it is missing, empty or damaged and its version is
            // known. An "unchecked" dll is never offered.
            files.Add(new VFile(rel + "ChestGUI.dll", state, null, state is "missing" or "empty" or "damaged" && version.Length > 0 ? "the signed update channel (" + version + ")" : null));
            // The first name in ChestGUIFiles is skipped because the dll entry was added above.
            // The list must keep the dll first.
            foreach (var name in ChestGUIFiles.Skip(1))
            {
                var s = StateOf(Path.Combine(plugin, name));
                // The install folder is offered as a source only when it holds the same release
                // (see sameRelease above).
                files.Add(new VFile(rel + name, s, s != "ok" && sameRelease ? Path.Combine(InstallSource, name) : null, s != "ok" && sameRelease ? "this editor's folder (" + version + ")" : null));
            }
            // The dll entry is skipped because it never comes from the install folder. Only the
            // other files need an editor of the same release.
            if (files.Skip(1).Any(x => x.State != "ok") && !sameRelease)
                note = note + (note.Length > 0 ? " " : "") + "Missing files can only come from an editor of the same version: update ChestGUI on this server and they come back.";
            parts.Add(new VPart("ChestGUI", version, note, files));
        }

        return new VServer(root, Runs(root), parts);
    }

    /// <summary>Brings the files the check turned up back to what they should be, next to a copy of the old ones. ChestGUI's dll is taken from the update channel, every other file from the copy the check names.</summary>
    Resp RestoreFiles(string root, List<string> want)
    {
        if (want.Count == 0) return Resp.Text(400, "Tick the files to restore.");
        if (Runs(root)) return Resp.Text(400, "This server is running. Stop it first: Windows keeps the program files locked while it runs.");
        var linked = LinkedFolder(root);
        if (linked != null) return Resp.Text(400, "This folder is a link to another place, so the editor does not copy into it: " + linked);

        // The ticked names are checked against a fresh Verify, not the earlier one. A file that
        // became fine, or lost its healthy copy, since the page last checked is refused.
        var v = Verify(root);
        var offer = v.Parts.SelectMany(p => p.Files.Where(x => x.State is not ("ok" or "unchecked") && x.FromName != null).Select(x => (Part: p, File: x)))
            .ToDictionary(t => t.File.Rel, StringComparer.OrdinalIgnoreCase);
        // Every name is checked before anything is written. One name that is not on offer refuses
        // the whole request.
        if (want.Any(x => !offer.ContainsKey(x))) return Resp.Text(400, "This file is not offered for restoring (it is fine now, or there is no healthy copy). Verify again.");
        var win64 = Path.Combine(root, Win64Tail);
        // A restore that includes the dll is refused with Waiting's text whenever Waiting returns
        // one for the plugin folder.
        if (want.Any(x => x.EndsWith("ChestGUI.dll", StringComparison.OrdinalIgnoreCase)) && Waiting(Path.Combine(root, ServerTail)) is { } pend) return Resp.Text(400, pend);
        foreach (var w in want)
        {
            // Every target path is checked for links before the first write, not only the top
            // folders covered by LinkedFolder.
            var blocked = LinkOnPath(root, Path.Combine(win64, w));
            if (blocked != null) return Resp.Text(400, "A file or folder there is a link to another place, so the editor does not copy into it: " + blocked);
        }

        // One stamp serves the whole batch, so every kept copy from one restore shares the same
        // suffix.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var done = new JsonArray(); var kept = new JsonArray();
        foreach (var name in want)
        {
            var (part, missing) = offer[name];
            var to = Path.Combine(win64, name);
            // the plugin's dll has no copy to take: it comes from the update channel
            byte[] bytes;
            // The dll is taken from the channel only when the check gave it no source file.
            if (part.Id == "ChestGUI" && name.EndsWith("ChestGUI.dll", StringComparison.OrdinalIgnoreCase) && missing.From == null)
            {
                // the release, from the channel: the check for it proves the bytes before anything is written, then the same check runs again against what is on disk
                var f = SignedDll(part.Version) ?? throw new Exception("the signed release " + part.Version + " is not on the update channel");
                bytes = ChannelGet(part.Version, "ChestGUI.dll") ?? throw new Exception("ChestGUI.dll " + part.Version + " is not on the update channel");
                // Both the length and the SHA-256 must match. The hash is lowercased before
                // comparing, so f.Sha must be lowercase hex for any download to pass.
                if (bytes.Length != f.Size || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != f.Sha)
                    return Resp.Text(502, "The downloaded ChestGUI.dll is not the signed " + part.Version + " release file. Nothing was written.");
            }
            else bytes = File.ReadAllBytes(missing.From);
            // The old file is kept beside the new one. File.Copy does not overwrite, so a second
            // restore of the same file within the same second throws here.
            if (File.Exists(to)) { var keep = to + ".before-restore-" + stamp; File.Copy(to, keep); kept.Add(Path.GetFileName(keep)); }
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            SafeWrite(to, bytes);
            done.Add(name);
        }
        // The fresh check is sent back so the page shows what is on disk after the writes.
        return Resp.Json(200, new JsonObject { ["restored"] = done, ["kept"] = kept, ["server"] = Verify(root).ToJson() }.ToJsonString());
    }

    ///<summary>The editor's program file in an install folder; null when it is not there.</summary>
    static string EditorOf(string src) => src is not null && File.Exists(Path.Combine(src, "ChestGUI-Editor.exe")) ? Path.Combine(src, "ChestGUI-Editor.exe") : null;

    /// <summary>
    /// Copies the plugin out of an install folder: the program files, the start config and examples (from the install's
    /// defaults/ folder when it has one), and an empty license.json if there is none. Never over something already there.
    /// The editor itself, with a defaults/ copy of the config and examples, joins only when withEditor.
    /// </summary>
    static void CopyPlugin(string src, string dst, bool withEditor, List<string> made)
    {
        void One(string from, string to)
        {
            // A missing source is skipped, and an existing target is never overwritten.
            if (!File.Exists(from) || File.Exists(to)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            made.Add(to);
            File.Copy(from, to);
        }
        // the config and the examples come from the install's defaults/ folder when it has one, else from the install itself
        var editor = EditorOf(src);
        var configFrom = HasDefaults(src) ? Path.Combine(src, "defaults") : src;
        Directory.CreateDirectory(dst);
        foreach (var n in ProgramFiles) One(Path.Combine(src, n), Path.Combine(dst, n));
        One(Path.Combine(configFrom, "config.json"), Path.Combine(dst, "config.json"));
        var ex = Path.Combine(configFrom, "examples");
        if (Directory.Exists(ex)) foreach (var f in Directory.EnumerateFiles(ex, "*.json")) One(f, Path.Combine(dst, "examples", Path.GetFileName(f)));
        var license = Path.Combine(dst, "license.json");
        // license.json is written only when absent, so a server's own license is never replaced.
        if (!File.Exists(license)) { made.Add(license); File.WriteAllText(license, "{\n  \"Key\": \"\"\n}\n"); }
        if (withEditor && editor != null)
        {
            One(editor, Path.Combine(dst, "ChestGUI-Editor.exe"));
            // The defaults copy is made only when the install had a defaults folder of its own.
            if (configFrom != src)
            {
                One(Path.Combine(configFrom, "config.json"), Path.Combine(dst, @"defaults\config.json"));
                if (Directory.Exists(ex)) foreach (var f in Directory.EnumerateFiles(ex, "*.json")) One(f, Path.Combine(dst, @"defaults\examples", Path.GetFileName(f)));
            }
        }
    }

    /// <summary>True when the Visual C++ 2015-2022 x64 runtime is there: the plugin's own files do not ship it.</summary>
    internal static bool HasVcRuntime()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            // The registry key counts only when Installed is 1 and Minor is at least 30.
            // Otherwise, or when the key cannot be read, the check falls through to the files
            // below.
            if (k?.GetValue("Installed") is int one && one == 1 && k.GetValue("Minor") is int minor && minor >= 30) return true;
        }
        catch { }
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Both runtime dlls must be in the system folder for the fallback to pass.
        return File.Exists(Path.Combine(dir, "vcruntime140.dll")) && File.Exists(Path.Combine(dir, "vcruntime140_1.dll"));
    }

    /// <summary>Where winget is for this Windows user; null when it is not installed.</summary>
    internal static string WingetPath()
    { var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe"); return File.Exists(p) ? p : null; }

    static int RunWinget()
    {
        var psi = new ProcessStartInfo(WingetPath()) { UseShellExecute = false, CreateNoWindow = true };
        // Each switch goes in as its own ArgumentList entry, so quoting is handled for it.
        foreach (var a in new[] { "install", "--id", "Microsoft.VCRedist.2015+.x64", "-e", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // The wait lasts at most 900000 ms, which is 15 minutes. After that it returns -1 and
        // winget is left running.
        return p.WaitForExit(900000) ? p.ExitCode : -1;
    }

    static bool HasPlugin(string root, string name) =>
        File.Exists(Path.Combine(root, Win64Tail, @"ArkApi\Plugins", name, name + ".dll"));

    bool Runs(string root)
    {
        // RunningTest, when set, replaces the process check.
        if (RunningTest is { } t) return t(root);
        // A failure to list processes counts as "not running".
        try { return RunningServerExes().Any(e => string.Equals(RootOf(e), root, StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }

    /// <summary>True when the server has AsaApi: its loader program or its ArkApi folder.</summary>
    static bool HasAsaApi(string root) =>
        File.Exists(Path.Combine(root, Win64Tail, "AsaApiLoader.exe")) || Directory.Exists(Path.Combine(root, Win64Tail, "ArkApi"));

    /// <summary>The size of the server's program file, as a mark of its build; 0 when unknown.</summary>
    static long Build(string root)
    { try { return new FileInfo(Path.Combine(root, Win64Tail, "ArkAscendedServer.exe")).Length; } catch { return 0; } }

    /// <summary>
    /// The parts a server lacks (AsaApi, Permissions, ArkShop), each with the files to take for it out of another server's folder.
    /// </summary>
    List<Part> PartsFor(string root)
    {
        var builder = new PartsBuilder();
        builder.root = root;
        builder.Owner = this;
        builder.res = new List<Part>();
        builder.Cluster = ClusterOfRoot(builder.root);
        builder.main = MainRoot();
        // OrderBy on a bool puts false first. The main server comes first, then servers of the
        // same cluster, then servers of the same build, then the rest in path order.
        builder.from = _found.Where(builder.IsOtherExistingRoot)
            .OrderBy(builder.IsNotMainRoot)
            .ThenBy(builder.IsOtherCluster)
            .ThenBy(builder.IsOtherBuild)
            .ThenBy(r => r, StringComparer.OrdinalIgnoreCase).ToList();

        // AsaApi and the supported plugins, each from another server that has them, with their settings blanked
        if (!HasAsaApi(builder.root))
            builder.AddFirstFound("AsaApi", r =>
            {
                var rd = Path.Combine(r, Win64Tail);
                var need = new[] { "AsaApiLoader.exe", @"ArkApi\AsaApi.dll" };
                var extra = new[] { "libcrypto-3-x64.dll", "libssl-3-x64.dll", "msdia140.dll", @"ArkApi\pdbignores.txt" };
                // Both the loader and AsaApi.dll must be there. Otherwise this server gives an
                // empty list. The extra files join only when present.
                if (need.Any(n => !File.Exists(Path.Combine(rd, n)))) return new();
                var parts = need.Concat(extra.Where(n => File.Exists(Path.Combine(rd, n)))).Select(n => new PartFile(n, Path.Combine(rd, n), null)).ToList();
                // The config is never copied as it is. It is rebuilt from AsaApi's own switches.
                if (ApiSettings(Path.Combine(rd, "config.json")) is { } settings) parts.Add(new PartFile("config.json", null, settings));
                return parts;
            });
        foreach (var name in new[] { "Permissions", "ArkShop" })
            if (!HasPlugin(builder.root, name))
                builder.AddFirstFound(name, r =>
                {
                    var dir = Path.Combine(r, Win64Tail, @"ArkApi\Plugins", name);
                    if (!File.Exists(Path.Combine(dir, name + ".dll"))) return new();
                    const string rel = @"ArkApi\Plugins\"; var here = rel + name + @"\";
                    // Only .dll files and PluginInfo.json are taken from the folder. The config
                    // comes as blanked text below.
                    var parts = Directory.EnumerateFiles(dir).Select(Path.GetFileName).Where(n => n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || n.Equals("PluginInfo.json", StringComparison.OrdinalIgnoreCase)).Select(n => new PartFile(here + n, Path.Combine(dir, n), null)).ToList();
                    if (BlankSettings(Path.Combine(dir, "config.json")) is { } settings) parts.Add(new PartFile(here + "config.json", null, settings));
                    return parts;
                });
        return builder.res;
    }

    /// <summary>AsaApi's own switches out of its config.json, their texts blanked, as the text of a new config.json; null when there are none or the file cannot be read.</summary>
    static string ApiSettings(string file)
    {
        try
        {
            // A config with no "settings" object gives no config.json at all.
            if (Json(file)?["settings"] is not JsonObject saved) return null;

            // AsaApi's own switches only
            var settings = new JsonObject();
            foreach (var key in new[] { "AutomaticPluginReloading", "AutomaticPluginReloadSeconds", "SaveWorldBeforePluginReload", "AttachToParent", "ExtendedDebug", "SuppressHttpErrors", "HooksDoNotThrow", "DeleteOldLogs", "AutomaticCacheDownload" })
                if (saved[key] is { } n) settings[key] = Blank(key, n, web: true);
            return new JsonObject { ["settings"] = settings }.ToJsonString(Indented);
        }
        catch { return null; }
    }

    /// <summary>A plugin's config.json with its texts blanked out (see Blank); null when it cannot be read.</summary>
    static string BlankSettings(string file)
    {
        // web is false, so every address and every list is emptied.
        try { return Json(file) is JsonObject keep ? Blank("", keep, web: false).ToJsonString(Indented) : null; }
        catch { return null; }
    }

    /// <summary>The file parsed as JSON, comments and trailing commas allowed; null when it is missing or 4 MB or bigger.</summary>
    static JsonNode Json(string file)
    {
        // The size is checked before reading. 4_194_304 bytes is 4 MB, and a file of exactly that
        // size is already refused.
        if (!File.Exists(file) || new FileInfo(file).Length >= 4_194_304) return null;
        return JsonNode.Parse(File.ReadAllText(file), default, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
    }

    ///<summary>A copy of a config with its texts blanked out: every key stays, numbers stay, true stays unless the key is about MySQL; per-server lists (Kits, ShopItems, SellItems) go empty; a text stays only where it is a kept address or a message without a link in it.</summary>
    static JsonNode Blank(string key, JsonNode n, bool web, bool words = false) => n switch
    {
        JsonObject o when key is "Kits" or "ShopItems" or "SellItems" => new JsonObject(),
        JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Blank(p.Key, p.Value, web, words || key == "Messages"))).ToList()),
        // in a list only the addresses pass, and only where addresses are kept
        JsonArray a => new JsonArray(web ? a.Where(x => x is JsonValue v && v.TryGetValue<string>(out var s) && IsChannelUrl(s)).Select(x => (JsonNode)JsonValue.Create((string)x)).ToArray() : Array.Empty<JsonNode>()),
        // a text stays when it is an address and addresses are kept, or when it is a message without a link in it
        JsonValue v when v.TryGetValue<string>(out var s) => web && IsChannelUrl(s) || words && !Regex.IsMatch(s, @"(?i)https?:|discord|www\.") ? s : "",
        JsonValue v when v.TryGetValue<bool>(out var b) => b && !Regex.IsMatch(key, @"(?i)mysql"),
        JsonValue v => v.DeepClone(),
        _ => null,
    };

    /// <summary>Copies one part file into place, from its source file or from its text; never over a file already there.</summary>
    static void CopyPart(PartFile f, string to, List<string> made)
    {
        if (File.Exists(to)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        made.Add(to);
        if (f.From != null) File.Copy(f.From, to);
        // UTF-8 without a byte order mark
        else File.WriteAllText(to, f.Text, new UTF8Encoding(false));
    }

    /// <summary>The first of the server's folders under root that is a link to another place (a reparse point); null when none is.</summary>
    static string LinkedFolder(string root)
    {
        // The folders are listed from the outside in, so the outermost link is the one reported.
        foreach (var rel in new[] { "ShooterGame", @"ShooterGame\Binaries", Win64Tail, @"ShooterGame\Binaries\Win64\ArkApi", @"ShooterGame\Binaries\Win64\ArkApi\Plugins", ServerTail,
            @"ShooterGame\Binaries\Win64\ArkApi\Plugins\ChestGUI\defaults", @"ShooterGame\Binaries\Win64\ArkApi\Plugins\ChestGUI\examples",
            @"ShooterGame\Binaries\Win64\ArkApi\Plugins\Permissions", @"ShooterGame\Binaries\Win64\ArkApi\Plugins\ArkShop" })
        {
            var d = new DirectoryInfo(Path.Combine(root, rel));
            // A link to a folder counts as an existing folder, so its ReparsePoint flag is what
            // catches it.
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint)) return d.FullName;
        }
        return null;
    }

    JsonObject RowOf(string root)
    {
        // When Norm gives null, the path is empty and every file check in the row fails.
        var pd = Norm(Path.Combine(root, ServerTail)) ?? "";
        return new()
        {
            ["version"] = ServerVersion(pd),
            ["outdated"] = Outdated(pd),
            ["previous"] = File.Exists(Path.Combine(pd, "ChestGUI.dll.previous")),
            ["waiting"] = File.Exists(Path.Combine(pd, "ChestGUI.dll.ArkApi")) ? DllVersion(Path.Combine(pd, "ChestGUI.dll.ArkApi")) : "",
            ["root"] = root,
            ["path"] = pd,
            ["session"] = SessionOf(root),
            ["map"] = MapOf(root),
            ["cluster"] = ClusterOfRoot(root),
            ["clusterName"] = ClusterNameOf(root),
            ["installed"] = IsPluginDir(pd),
            ["asaApi"] = HasAsaApi(root),
            ["apiSource"] = !HasAsaApi(root) && _found.Any(r => !string.Equals(r, root, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(r, Win64Tail, "AsaApiLoader.exe")) && File.Exists(Path.Combine(r, Win64Tail, @"ArkApi\AsaApi.dll"))),
            ["permissions"] = HasPlugin(root, "Permissions"),
            ["arkShop"] = HasPlugin(root, "ArkShop"),
            ["linked"] = string.Equals(pd, _plugin, StringComparison.OrdinalIgnoreCase) || LoadList().Any(s => string.Equals(s.Path, pd, StringComparison.OrdinalIgnoreCase)),
        };
    }

    /// <summary>The server root at the given path or up to seven folders above it; null when there is none.</summary>
    static string RootAbove(string p) { var d = Norm(p ?? ""); for (int u = 0; u <= 6 && d != null && !IsRoot(d); u++) d = Path.GetDirectoryName(d); return d != null && IsRoot(d) ? d : null; }
}
