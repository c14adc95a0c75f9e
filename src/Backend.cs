using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Win32;

namespace ChestGUIEditorHost;

// Everything the page reaches through /api/*, /fs/ and /cluster/ on the editor's loopback port.
internal sealed partial class Backend
{
    private string? _plugin;
    private readonly string _programData;
    private const string Tail = @"ArkApi\Plugins\ChestGUI";
    private const string ServerTail = @"ShooterGame\Binaries\Win64\ArkApi\Plugins\ChestGUI";

    public static Action<string, string>? Relaunch;
    public static Func<string, string?>? ShortcutMaker;
    public static Func<string?, string?>? FolderPicker;

    private const string NotPluginDir = "This is not a ChestGUI plugin folder. It must end in ArkApi\\Plugins\\ChestGUI and hold ChestGUI.dll or config.json.";
    private const int ProfilesMax = 8 * 1024 * 1024;

    internal static Func<string, string, byte[]>? ChannelTest;

    private const string Win64Tail = @"ShooterGame\Binaries\Win64";

    internal Func<string, bool>? RunningTest;
    /// <summary>
    /// When set, its answer replaces HasVcRuntime() in /api/hello.
    /// </summary>
    internal Func<bool>? VcTest;
    /// <summary>
    /// When set, /api/hello reports winget as available without looking for it.
    /// </summary>
    internal Func<int>? VcInstallTest;
    private static int _vcBusy;

    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes; larger bodies get 413.
    /// </summary>
    internal const int MaxBody = 16 * 1024 * 1024;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    // Where the launcher keeps its own state, such as the link to the folder it serves.
    internal static string DefaultProgramData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ChestGUI");

    public Backend(string? pluginDir) : this(pluginDir, DefaultProgramData) { }

    internal Backend(string? pluginDir, string programDataDir)
    {
        // When Norm cannot normalise the path, the raw string is kept rather than dropping the
        // link.
        _plugin = pluginDir is null ? null : Norm(pluginDir) ?? pluginDir;
        _programData = programDataDir;
        if (_plugin is not null) SeedFromDefaults(_plugin);
    }

    public string? PluginDir => _plugin;
    // The .exe the shell runs.
    public string? ExePath { get; set; }
    // What "install" copies from.
    public string? InstallSource { get; set; }

    public bool Dashboard { get; set; }

    internal Func<IEnumerable<string>>? DiscoverStarts { get; set; }

    // Decides which folder this launch serves. The argument wins outright. Otherwise a plugin folder next
    // to the exe that has no defaults folder is served; failing that, the dashboard opens on the folder
    // recorded in editor-home.json, or on the exe's own plugin folder when there is one.
    internal static string? Resolve(string? arg, string exeDir, string programData, out bool dashboard)
    {
        dashboard = false;
        // The argument is returned as given; normalising it is left to the constructor.
        if (!string.IsNullOrEmpty(arg)) return arg;
        string? site = Norm(exeDir!);
        // A folder holding defaults\config.json is a bundle source, so it is not served directly.
        if (IsPluginDir(site) && !HasDefaults(site)) return site;
        dashboard = true;
        try
        {
            JsonNode? home = JsonNode.Parse(File.ReadAllText(Path.Combine(programData, "editor-home.json")));
            string? path = Norm(home?["home"]?.GetValue<string>() ?? "");
            // The recorded home only gates the dashboard. When the exe's own folder is a plugin
            // folder, that wins over the home.
            if (path is not null && IsPluginDir(path)) return IsPluginDir(site) ? site : path;
        }
        catch
        {
        }
        // A missing, unreadable or malformed editor-home.json lands here: dashboard with no
        // folder.
        return null;
    }

    // The plugin folder the exe sits in, or else the bundle's Plugin\ChestGUI one level up. A folder only
    // counts when it holds both ChestGUI.dll and PluginInfo.json.
    internal static string? InstallSourceOf(string exeDir) =>
        PluginHere(exeDir) ?? Valid(Norm(Path.Combine(exeDir!, @"..\Plugin\ChestGUI")));

    private static string? Valid(string? d) =>
        d is null || !File.Exists(Path.Combine(d, "ChestGUI.dll")) || !File.Exists(Path.Combine(d, "PluginInfo.json"))
            ? null
            : d;

    // Seeds a folder that has neither config.json nor config.local.json from defaults\config.json, plus
    // any defaults\examples\*.json that are not there yet. Never overwrites.
    internal static bool SeedFromDefaults(string dir)
    {
        try
        {
            string src = Path.Combine(dir, "defaults");
            // Either existing config blocks seeding, so user settings are never replaced.
            if (File.Exists(Path.Combine(dir, "config.json")) || File.Exists(Path.Combine(dir, "config.local.json")) ||
                !File.Exists(Path.Combine(src, "config.json")))
                return false;
            File.Copy(Path.Combine(src, "config.json"), Path.Combine(dir, "config.json"));
            string examples = Path.Combine(src, "examples");
            if (Directory.Exists(examples))
                foreach (string ex in Directory.EnumerateFiles(examples, "*.json"))
                {
                    string dst = Path.Combine(dir, "examples", Path.GetFileName(ex));
                    // Existing examples are kept, including edited ones.
                    if (File.Exists(dst)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(ex, dst);
                }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Older editor bundles (an Editor\ChestGUI-Editor.exe beside a Plugin\ChestGUI) found at the server
    // roots, in ShooterGame and in Win64, whose plugin is not newer than the install source. Folders
    // already renamed to "(old ...)" are left out.
    internal List<(string folder, string version)> OldCopies()
    {
        var found = new List<(string folder, string version)>();
        // With no install source the compare value is empty, so every bundle found is listed.
        string? source = InstallSource is null ? "" : DllVersion(Path.Combine(InstallSource, "ChestGUI.dll"));
        // Roots come from both the linked folder and the exe; the same root twice, in any letter
        // case, is searched once.
        foreach (string root in new[] { _plugin is not null ? RootOf(_plugin) : null, ExeDir is not null ? RootOf(ExeDir) : null }
                     .Where(r => r is not null).Distinct(StringComparer.OrdinalIgnoreCase))
        foreach (string site in new[] { root!, Path.Combine(root!, "ShooterGame"), Path.Combine(root!, Win64Tail) })
        {
            // An unreachable folder is not an error here.
            string[] dirs;
            try { dirs = Directory.GetDirectories(site); } catch { continue; }
            foreach (string dir in dirs)
            {
                // The " (old " marker is how a bundle that was already set aside is recognised.
                if (Path.GetFileName(dir).Contains(" (old ")) continue;
                string exe = Path.Combine(dir, "Editor", "ChestGUI-Editor.exe");
                if (!File.Exists(exe)) continue;
                string version = DllVersion(Path.Combine(dir, "Plugin", "ChestGUI", "ChestGUI.dll"));
                // A bundle at or above the source version is skipped. When either version is
                // unknown (empty), the bundle is listed.
                if (version.Length > 0 && source.Length > 0 && VersionCmp(version, source) >= 0) continue;
                if (!found.Any(x => string.Equals(x.folder, dir, StringComparison.OrdinalIgnoreCase)))
                    found.Add((dir, version));
            }
        }
        return found;
    }

    // The exe's own plugin copy when it sits somewhere under ArkApi\Plugins\ without being a plugin folder.
    private string? Misplaced()
    {
        string? mine = PluginHere(ExeDir!);
        // PluginHere already requires ChestGUI.dll, PluginInfo.json and defaults\config.json; the
        // folder is misplaced when it also fails IsPluginDir.
        return mine is not null && !IsPluginDir(mine) && mine.Contains(@"\ArkApi\Plugins\", StringComparison.OrdinalIgnoreCase)
            ? mine
            : null;
    }

    // The ArkApi\Plugins\ChestGUI folder of the tree that holds a misplaced copy.
    internal static string PlaceFor(string misplaced)
    {
        int at = misplaced.IndexOf(@"\ArkApi\Plugins\", StringComparison.OrdinalIgnoreCase);
        // The caller must pass a path containing \ArkApi\Plugins\; IndexOf would otherwise be -1
        // and the slice would throw. For example, "D:\S\ArkApi\Plugins\Copy\ChestGUI" becomes
        // "D:\S\ArkApi\Plugins\ChestGUI".
        return misplaced[..at] + @"\ArkApi\Plugins\ChestGUI";
    }

    // Runs a do-nothing cmd.exe and waits up to five seconds for it.
    internal static void WarmStart()
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c exit")
        { UseShellExecute = false, CreateNoWindow = true };
        using Process? p = Process.Start(psi);
        // After five seconds it stops waiting; the process is not killed.
        p?.WaitForExit(5_000);
    }

    // Copies src into dst, recording each file it creates; reparse points are not followed.
    private static void CopyTree(string src, string dst, List<string> made)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.EnumerateFiles(src))
        {
            string to = Path.Combine(dst, Path.GetFileName(f));
            if (File.Exists(to)) continue;          // never replace what is already there
            // The path is recorded before the copy, so a copy that throws still leaves its path in
            // the list.
            made.Add(to);
            File.Copy(f, to);
        }
        foreach (string d in Directory.EnumerateDirectories(src))
            if (!new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.ReparsePoint))
                CopyTree(d, Path.Combine(dst, Path.GetFileName(d)), made);
    }

    // Deletes a misplaced copy `old` once it has been moved to `now`, its proper place: only when every
    // file of `old` exists inside `now` at the same size.
    internal static bool MovedCleanup(string old, string now)
    {
        try
        {
            // Preconditions: old exists and differs from now. It is not itself a plugin folder,
            // lies under ArkApi\Plugins\, and now is exactly its PlaceFor.
            old = Norm(old) ?? ""; now = Norm(now) ?? "";
            if (old.Length == 0 || !Directory.Exists(old) || string.Equals(old, now, StringComparison.OrdinalIgnoreCase) ||
                IsPluginDir(old) || !old.Contains(@"\ArkApi\Plugins\", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(PlaceFor(old), now, StringComparison.OrdinalIgnoreCase))
                return false;
            // Files are matched by relative path and size only; contents are not compared. Empty
            // folders in old do not need a counterpart.
            foreach (string f in Directory.EnumerateFiles(old, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(old, f);
                var cp = new FileInfo(Path.Combine(now, rel));
                if (!cp.Exists || cp.Length != new FileInfo(f).Length) return false;
            }
            // A file still held open may block the delete for a while; retry before giving up.
            for (int tries = 0; ; tries++)
            {
                try { Directory.Delete(old, true); break; }
                catch (Exception err) when ((err is IOException || err is UnauthorizedAccessException) && tries < 30)
                { Thread.Sleep(500); }
            }
            // The parent goes too when it is left empty, unless it is ArkApi\Plugins itself.
            string? parent = Path.GetDirectoryName(old);
            // Directory.Delete without recursion removes only an empty folder.
            if (parent is not null && !Directory.EnumerateFileSystemEntries(parent).Any() && !parent.EndsWith(@"\ArkApi\Plugins", StringComparison.OrdinalIgnoreCase))
                Directory.Delete(parent);
            return true;
        }
        catch { return false; }
    }

    private static bool HasDefaults(string? d)
        => d is not null && File.Exists(Path.Combine(d, @"defaults\config.json"));

    /// <summary>
    /// Stricter than Valid: the folder must also carry defaults\config.json.
    /// </summary>
    private static string? PluginHere(string exeDir)
        => Valid(Norm(exeDir ?? "")) is { } d && HasDefaults(d) ? d : null;

    private string? ExeDir => ExePath is null ? null : Path.GetDirectoryName(Norm(ExePath) ?? ExePath);

    // The desktop link that relaunches this exe.
    internal static string ShortcutPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ChestGUI Editor.lnk");

    // The link to the folder this launcher serves.
    private string HomeFile => Path.Combine(_programData, "editor-home.json");

    // One request at a time, except for the slow endpoints listed in Slow.
    private readonly HashSet<string> _found = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    public Resp Handle(string method, string path, IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        // Checked before the gate, so an oversized body is refused without waiting for another
        // request.
        if (body.Length > MaxBody) return Resp.Text(413, "request body too large");
        if (Slow(path)) return HandleOne(method, path, headers, body);
        lock (_gate) return HandleOne(method, path, headers, body);
    }

    // The endpoints that block on a long reply and so are not serialized behind the gate.
    internal static bool Slow(string path) =>
        path is "/api/discover" or "/api/vcredist" or "/api/servers/find" or "/api/servers/scan"
            or "/api/release" or "/api/latest" or "/api/verify" or "/api/servers/stage" or "/api/editor/update";

    private Resp HandleOne(string method, string path, IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        try
        {
            if (path == "/api/hello" && method == "GET")
            {
                // Answered without the x-chestgui check and before any link exists, so the page
                // can learn its state first.
                var info = new JsonObject
                {
                    ["launcher"] = true,
                    ["folder"] = _plugin is null ? "" : Path.GetFileName(_plugin.TrimEnd('\\')),
                    ["path"] = _plugin ?? "",
                    ["linked"] = _plugin is not null,
                    ["dashboard"] = Dashboard,
                    ["shortcut"] = ShortcutMaker is not null && ExePath is not null
                        ? (File.Exists(ShortcutPath()) ? "exists" : "missing")
                        : "",
                    ["installSource"] = InstallSource is not null,
                    ["sourceVersion"] = InstallSource is not null ? DllVersion(Path.Combine(InstallSource, "ChestGUI.dll")) : "",
                    ["editorVersion"] = EditorVersion,
                    ["own"] = PluginHere(ExeDir!) is { } here && IsPluginDir(here) ? here : "",
                    ["misplaced"] = Misplaced() ?? "",
                    ["oldCopies"] = new JsonArray(OldCopies().Select(x => (JsonNode?)new JsonObject
                    {
                        ["path"] = x.folder, ["version"] = x.version
                    }).ToArray()),
                    // Whether the Microsoft Visual C++ x64 runtime is installed, and whether winget can install it.
                    ["vcRuntime"] = VcTest?.Invoke() ?? HasVcRuntime(),
                    ["winget"] = VcInstallTest is not null || WingetPath() is not null
                };
                return Resp.Json(200, info.ToJsonString());
            }
            // Page calls must carry x-chestgui with exactly "1"; every endpoint except /api/hello
            // checks it.
            bool fromEditor = headers.TryGetValue("x-chestgui", out string? tag) && tag == "1";
            if (path is "/api/discover" or "/api/shortcut" or "/api/vcredist" or "/api/old-copy" or "/api/install" or "/api/link" or "/api/home" or "/api/verify" or "/api/fix-place")
            {
                // Dashboard actions change state, so only POST is accepted.
                if (!fromEditor || method != "POST") return Resp.Text(403, "not from the editor");
                // Only /api/home needs a linked folder; the other dashboard actions work before
                // one is linked.
                if (_plugin is null && path == "/api/home") return Resp.Text(409, "no server is linked yet");
                return Dash(path, body);
            }
            // From here on every endpoint needs a linked folder, except the folder picker.
            if (_plugin is null && path != "/api/pick-folder") return Resp.Text(409, "no server is linked yet");
            if (path is "/api/release" or "/api/latest" or "/api/editor/update" or "/api/draft" or "/api/editor/ok")
            {
                if (!fromEditor) return Resp.Text(403, "not from the editor");
                return Update(method, path, body);
            }
            // Registry, files, config writes and licenses: same editor-only rule as the downloads above.
            if (path.StartsWith("/api/servers") || path == "/api/publish" || path == "/api/profiles" || path == "/api/license/remove")
            {
                if (!fromEditor) return Resp.Text(403, "not from the editor");
                return Servers(method, path, body);
            }
            if (path == "/api/pick-folder")
            {
                if (!fromEditor || method != "POST") return Resp.Text(403, "not from the editor");
                return PickFolder(body);
            }
            if (path == "/api/storage-secret")
            {
                if (!fromEditor || method != "POST") return Resp.Text(403, "not from the editor");
                return StorageSecret(body);
            }
            if (path.StartsWith("/fs/") || path.StartsWith("/cluster/"))
            {
                if (!fromEditor) return Resp.Text(403, "not from the editor");
                bool cluster = path.StartsWith("/cluster/");
                string? root = cluster ? ClusterDir() : _plugin;
                if (root is null) return Resp.Text(404, "no cluster folder");
                // "/cluster/" is 9 characters and "/fs/" is 4, so the prefix is cut off before
                // unescaping: "/fs/examples%2Fa.json" gives "examples/a.json".
                string rel = Uri.UnescapeDataString(path[(cluster ? 9 : 4)..]);
                string? target = Inside(root, rel);
                if (target is null) return Resp.Text(403, "outside the folder");
                // Checked after Inside, so a path that leaves the folder gets "outside" rather
                // than this message.
                if (Secret(target)) return Resp.Text(403, "storage.secret is not for the page");
                if (method == "GET")
                {
                    // A trailing slash asks for a listing: top-level file names only, without
                    // subfolders.
                    if (rel.EndsWith('/'))
                    {
                        if (!Directory.Exists(target)) return Resp.Text(404, "not found");
                        var listing = new JsonArray(Directory.EnumerateFiles(target).Select(f => (JsonNode?)Path.GetFileName(f)).ToArray());
                        return Resp.Json(200, new JsonObject { ["files"] = listing }.ToJsonString());
                    }
                    if (!File.Exists(target)) return Resp.Text(404, "not found");
                    // A tail read for logs. Only a non-negative x-from is honoured; anything else
                    // falls through to a full read.
                    if (headers.TryGetValue("x-from", out string? skip) && long.TryParse(skip, out long from) && from >= 0)
                    {
                        // ReadWrite and Delete sharing lets this read a file another process still
                        // has open for writing or deletion.
                        using var f = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // Length is taken once, so bytes appended during the read are not
                        // returned. The header reports it as size= so the page can ask from there
                        // next time.
                        long size = f.Length;
                        // An offset past the end clamps to the end: with size 1000 and x-from 1200
                        // the body is empty. With x-from 400 it is 600 bytes.
                        f.Seek(Math.Min(from, size), SeekOrigin.Begin);
                        var rest = new byte[size - Math.Min(from, size)];
                        int at = 0;
                        while (at < rest.Length)
                        {
                            int n = f.Read(rest, at, rest.Length - at);
                            if (n <= 0) break;
                            at += n;
                        }
                        // A short read, such as a file truncated meanwhile, trims the body to what
                        // was actually read.
                        if (at < rest.Length) Array.Resize(ref rest, at);
                        return new Resp(206, "application/octet-stream; size=" + size, rest);
                    }
                    return Resp.Bytes(File.ReadAllBytes(target));
                }
                if (method == "PUT")
                {
                    // Checked in this order: .json extension, not plugin-owned, then the cluster
                    // rule. The first refusal wins.
                    if (!string.Equals(Path.GetExtension(target), ".json", StringComparison.OrdinalIgnoreCase))
                        return Resp.Text(403, "only .json files can be written");
                    if (PluginOwned(root, target))
                        return Resp.Text(403, "this file is written by the plugin, not the page");
                    if (cluster && !ClusterWritable(Path.GetFileName(target), rel))
                        return Resp.Text(403, "only config.json can be written in the cluster folder");
                    AtomicWrite(target, body);
                    return new Resp(204, "text/plain; charset=utf-8", Array.Empty<byte>());
                }
                return Resp.Text(405, "method");
            }
            return Resp.Text(404, "not found");
        }
        catch (Exception err)
        {
            // The exception message goes back to the page as the 500 body.
            return Resp.Text(500, err.Message);
        }
    }

    // A native folder dialog, when the host provides one; without it the endpoint answers 501.
    private static Resp PickFolder(byte[] body)
    {
        if (FolderPicker is null) return Resp.Text(501, "no folder window here");
        string? start = null;
        // Malformed JSON is ignored; the dialog then opens with no start folder.
        try { start = JsonNode.Parse(body.Length == 0 ? "{}" : Encoding.UTF8.GetString(body))?["start"]?.GetValue<string>(); } catch { }
        string? chosen = FolderPicker(start);
        // A cancelled dialog answers 204 with no body.
        return chosen is null
            ? new Resp(204, "text/plain; charset=utf-8", Array.Empty<byte>())
            : Resp.Json(200, new JsonObject { ["path"] = chosen }.ToJsonString());
    }

    // The SFTP password, stored as storage.secret in the plugin folder, DPAPI-protected for this machine.
    private Resp StorageSecret(byte[] body)
    {
        if (_plugin is null) return Resp.Text(409, "no server is linked yet");
        string? password = null;
        try { password = JsonNode.Parse(body.Length == 0 ? "{}" : Encoding.UTF8.GetString(body))?["password"]?.GetValue<string>(); } catch { }
        // A missing or non-string password, or one over 512 characters, is refused.
        if (password is null || password.Length > 512) return Resp.Text(400, "no password");
        string file = Path.Combine(_plugin, "storage.secret");
        // An empty password clears the stored one.
        if (password.Length == 0) { AtomicWrite(file, new UTF8Encoding(false).GetBytes("{\"password\":\"\"}")); return new Resp(204, "text/plain; charset=utf-8", Array.Empty<byte>()); }
        // LocalMachine scope lets any account on this machine unprotect it, but only with the same
        // "ChestGUI-storage" entropy bytes.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("ChestGUI-storage"), DataProtectionScope.LocalMachine);
        // Base64 has no quotes or backslashes, so the JSON can be built by concatenation. The file
        // is written without a BOM.
        AtomicWrite(file, new UTF8Encoding(false).GetBytes("{\"dpapi\":\"" + Convert.ToBase64String(cipher) + "\"}"));
        return new Resp(204, "text/plain; charset=utf-8", Array.Empty<byte>());
    }
}
