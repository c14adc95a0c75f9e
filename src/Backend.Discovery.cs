using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChestGUIEditorHost;

internal sealed partial class Backend
{
    internal static bool DllBusy(string dll)
    {
        // A missing file is not busy; any failure to open an existing one, denied access included,
        // counts as busy.
        if (!File.Exists(dll)) return false;
        // An exclusive write open succeeds only when nothing else holds a handle on the file.
        try { using var fs = new FileStream(dll, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); return false; }
        catch { return true; }
    }
    private static JsonNode ReadSwitch(string p)
    {
        try
        {
            string f = Path.Combine(p, "passive.json");
            // Files of 64 KiB or more, missing files and unparsable JSON all give null.
            return File.Exists(f) && new FileInfo(f).Length < 65536 ? JsonNode.Parse(File.ReadAllText(f)) : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Roots this machine already knows by name:
    ///   1. exe paths of RUNNING ArkAscendedServer processes;
    ///   2. dir fields of *.json under ProgramData's servers folder.
    /// </summary>
    private List<string> NamedRoots()
    {
        var named = new List<string>();
        try
        {
            // Running processes are consulted only when no discovery starts are supplied.
            if (DiscoverStarts == null) foreach (string exe in RunningServerExes())
            {
                string r = RootOf(exe);
                if (r != null) named.Add(r);
            }
        }
        catch { }
        try
        {
            string d = Path.Combine(_programData, "servers");
            if (Directory.Exists(d)) foreach (string f in Directory.EnumerateFiles(d, "*.json"))
                try
                {
                    // Each registry file fails on its own; an unreadable or malformed one is
                    // skipped.
                    string r = RootOf(Norm((string)JsonNode.Parse(File.ReadAllText(f))?["dir"] ?? "") ?? "");
                    if (r != null) named.Add(r);
                }
                catch { }
        }
        catch { }
        return named;
    }
    private static List<string> FixedDrives()
    {
        var r = new List<string>();
        // A drive whose type or readiness cannot be read is skipped.
        foreach (DriveInfo d in DriveInfo.GetDrives()) try
        {
            if (d.DriveType == DriveType.Fixed && d.IsReady) r.Add(d.RootDirectory.FullName);
        }
        catch { }
        return r;
    }
    /// <summary>
    /// Library roots: the supplied discovery starts when there are any, otherwise the Steam
    /// library folders and every fixed drive's AMP instance folder.
    /// </summary>
    private IEnumerable<(string dir, int depth)> Libraries()
    {
        if (DiscoverStarts != null)
        {
            // Supplied starts are walked four levels deep.
            foreach (string d in DiscoverStarts()) yield return (d, 4);
        }
        else
        {
            string vdf = "";
            try
            {
                if (File.Exists(@"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf"))
                    vdf = File.ReadAllText(@"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf");
            }
            catch { }
            // The vdf doubles its backslashes, so "D:\\Lib" becomes D:\Lib\steamapps\common,
            // walked one level deep; a missing or unreadable file leaves vdf empty and yields
            // nothing.
            foreach (Match m in Regex.Matches(vdf, "\"path\"\\s+\"([^\"]+)\""))
                yield return (Path.Combine(m.Groups[1].Value.Replace(@"\\", @"\"), @"steamapps\common"), 1);
            foreach (string drive in FixedDrives())
            {
                string amp = Path.Combine(drive, @"AMPDatastore\Instances");
                if (Directory.Exists(amp)) yield return (amp, 4);
            }
        }
    }
    private IEnumerable<string> MachineStarts()
    {
        IEnumerable<string> known = NamedRoots().Concat(Libraries().Select(l => l.dir));
        // Whole fixed drives are added only when no discovery starts are supplied.
        IEnumerable<string> drives = DiscoverStarts != null ? Enumerable.Empty<string>() : FixedDrives();
        return known.Concat(drives);
    }
    private IEnumerable<(string dir, int depth)> NearStarts()
    {
        string exeDir = ExePath == null ? null : Path.GetDirectoryName(Norm(ExePath));
        string own = RootAbove(exeDir) ?? (_plugin == null ? null : RootOf(_plugin));
        var named = NamedRoots();
        // The exe's own root goes first among the named roots.
        if (own != null) named.Insert(0, own);
        // Named roots are checked first, before the libraries.
        foreach (string d in named) yield return (d, 0);
        // Neighbours of the own root, or of the exe folder when no root was found.
        foreach (var a in Around(own ?? exeDir)) yield return a;
        foreach (var l in Libraries()) yield return l;
        // Neighbours of every named root come last, after the libraries.
        foreach (string d in named) foreach (var a in Around(d)) yield return a;
    }
    private static IEnumerable<(string dir, int depth)> Around(string dir)
    {
        for (int up = 1; up <= 3; up++)
        {
            dir = string.IsNullOrEmpty(dir) ? null : Path.GetDirectoryName(dir);
            // The parent of a drive root is null, which ends the climb early.
            if (string.IsNullOrEmpty(dir)) yield break;
            // Depths are 2, 3, 3 for one, two and three levels up, and 2 at a drive root: from
            // C:\a\b\c this yields (C:\a\b,2), (C:\a,3), (C:\,2).
            yield return (dir, Path.GetPathRoot(dir) == dir ? 2 : Math.Min(up + 1, 3));
        }
    }
    private static void Walk(Hunt h, IEnumerable<(string dir, int depth)> starts)
    {
        var q = new Queue<(string dir, int depth)>();
        foreach (var s in starts) q.Enqueue(s);
        while (q.Count > 0)
        {
            // A spent budget STOPS everything and says so.
            if (h.Budget <= 0 || h.Clock.Elapsed.TotalSeconds >= h.Seconds) { h.Truncated = true; return; }
            var (d, depth) = q.Dequeue();
            // A directory is visited again only when it arrives with a larger depth than before,
            // so the largest remaining depth that reaches it wins.
            if (h.Seen.TryGetValue(d, out int prev) && prev >= depth) continue;
            h.Budget--;
            // A root is a leaf: what is under it is a plugin tree, never another server.
            if (IsRoot(d))
            {
                h.Roots.Add(d);
                // int.MaxValue outranks any depth, so a found root is never entered again.
                h.Seen[d] = int.MaxValue;
                continue;
            }
            h.Seen[d] = depth;
            // At depth 0 the directory is recorded and checked as a root, but its children are
            // never listed.
            if (depth <= 0) continue;
            try
            {
                foreach (var e in new DirectoryInfo(d).EnumerateDirectories())
                {
                    if (ScanSkip.Contains(e.Name)) continue;
                    // Reparse points are not followed, so junctions and symlinks cannot loop the
                    // walk or count a tree twice.
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    q.Enqueue((e.FullName, depth - 1));
                }
            }
            catch { }
        }
    }
    internal static List<string> RunningServerExes()
    {
        var exes = new List<string>();
        // QueryFullProcessImageName returns the full on-disk path of the exe with no module
        // enumeration at all.
        foreach (var p in Process.GetProcessesByName("ArkAscendedServer")) using (p)
        {
            // A process that cannot be opened or queried is left out, so this list can be shorter
            // than the process count.
            IntPtr h = OpenProcess(0x1000, false, p.Id);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) continue;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // On success size holds the characters written, without the terminator; paths
                // longer than 1024 characters fail and are skipped.
                if (QueryFullProcessImageName(h, 0, sb, ref size)) exes.Add(sb.ToString(0, size));
            }
            finally { CloseHandle(h); }
        }
        return exes;
    }
    private static bool IsPluginDir(string p) =>
        p != null && p.EndsWith(Tail, StringComparison.OrdinalIgnoreCase)
        && (File.Exists(Path.Combine(p, "ChestGUI.dll")) || File.Exists(Path.Combine(p, "ChestGUI.dll.off")) || File.Exists(Path.Combine(p, "config.json")));
    /// <summary>
    /// Tri-state liveness of one server: true when any running server exe lies under its root,
    /// false only when the exe paths account for every process, otherwise null (unknown).
    /// </summary>
    private static bool? ServerUpNow(string plugin)
    {
        List<string> exes;
        int count;
        lock (_procGate)
        {
            // The exe list and process count are cached for two seconds under _procGate and
            // replaced together, so callers never pair an old list with a new count.
            if (DateTime.UtcNow - _procs.At > TimeSpan.FromSeconds(2))
            {
                int n = 0;
                foreach (var p in Process.GetProcessesByName("ArkAscendedServer")) using (p) n++;
                _procs = (DateTime.UtcNow, RunningServerExes(), n);
            }
            exes = _procs.Exes;
            count = _procs.Count;
        }
        string root = RootOf(plugin);
        if (root == null) return null;
        // The trailing backslash keeps root C:\srv\A from matching an exe under C:\srv\AB.
        if (exes.Any(e => e.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))) return true;
        // False is claimed only when every counted process yielded an exe path; a process whose
        // path could not be read might be this server, so the answer stays null.
        if (exes.Count >= count) return false;
        return null;
    }
    private List<string> FindServers()
    {
        string own = _plugin;
        if (own == null) return new List<string>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var registries = new List<string> { Path.Combine(_programData, "servers") };
        int sg = own.IndexOf(@"\ShooterGame\", StringComparison.OrdinalIgnoreCase);
        // sg > 0 excludes a path that starts with \ShooterGame\, where no install root precedes
        // it.
        if (sg > 0) registries.Add(Path.Combine(own[..sg], @"ShooterGame\Saved\clusters\ChestGUI\servers"));
        try
        {
            string cluster = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(own, "status.json")))?["cluster"];
            if (!string.IsNullOrEmpty(cluster)) registries.Add(Path.Combine(cluster, "servers"));
        }
        catch { }
        foreach (string exe in RunningServerExes())
        {
            string bin = Path.GetDirectoryName(exe);
            string p = Norm(Path.Combine(bin, Tail));
            if (IsPluginDir(p)) found.Add(p);
            // The exe sits in <root>\ShooterGame\Binaries\Win64, so two levels above bin is
            // <root>\ShooterGame, the same registry place as above.
            string game = Path.GetDirectoryName(Path.GetDirectoryName(bin));
            if (game != null) registries.Add(Path.Combine(game, @"Saved\clusters\ChestGUI\servers"));
        }
        foreach (string reg in registries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(reg)) continue;
            foreach (string f in Directory.EnumerateFiles(reg, "*.json"))
                try
                {
                    string dir = Norm((string)JsonNode.Parse(File.ReadAllText(f))?["dir"] ?? "");
                    if (IsPluginDir(dir)) found.Add(dir);
                }
                catch { }
        }
        // Siblings: the same plugin subtree under each neighbour of the install, up to four levels up.
        if (sg > 0)
        {
            // Example: own D:\srv\A\ShooterGame\P first checks D:\srv\*\ShooterGame\P, then
            // D:\*\A\ShooterGame\P; each climbed folder name is carried into rel.
            string rel = own[(sg + 1)..];
            string below = own[..sg];
            for (int i = 0; i < 4; i++)
            {
                string parent = Path.GetDirectoryName(below);
                if (string.IsNullOrEmpty(parent)) break;
                try
                {
                    foreach (string sibling in Directory.EnumerateDirectories(parent))
                    {
                        string cand = Norm(Path.Combine(sibling, rel));
                        if (IsPluginDir(cand)) found.Add(cand);
                    }
                }
                catch { }
                rel = Path.GetFileName(below) + "\\" + rel;
                below = parent;
            }
        }
        // The set compares case-insensitively, so own is dropped whatever its casing.
        found.Remove(Norm(own));
        return found.ToList();
    }
    private string ClusterOfRoot(string root) => ClusterNameOf(root).ToLowerInvariant();
    private string ClusterNameOf(string root)
    {
        string plugin = Norm(Path.Combine(root, ServerTail));
        string reg = Path.Combine(_programData, "servers");
        if (Directory.Exists(reg))
            foreach (string f in Directory.EnumerateFiles(reg, "*.json"))
                try
                {
                    JsonNode n = JsonNode.Parse(File.ReadAllText(f));
                    string dir = Norm((string)n?["dir"] ?? "");
                    string cluster = (string)n?["cluster"];
                    // A registry record naming this plugin path with a cluster wins over any file
                    // scan.
                    if (dir != null && string.Equals(dir, plugin, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(cluster)) return cluster;
                }
                catch { }
        var files = new List<string> { Path.Combine(root, @"ShooterGame\Saved\Config\WindowsServer\GameUserSettings.ini") };
        string d = root;
        // Covers root and up to two parents, taking at most eight files under 256 KiB with the
        // listed extensions per folder.
        for (int i = 0; i < 3 && !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d), i++)
            try
            {
                files.AddRange(Directory.EnumerateFiles(d)
                    .Where(x => new[] { ".bat", ".cmd", ".kvp", ".conf", ".txt" }.Contains(Path.GetExtension(x).ToLowerInvariant()) && new FileInfo(x).Length < 262144)
                    .Take(8));
            }
            catch { }
        // Matches clusterid, cluster-id, cluster_id or cluster id with = or : and optional quotes;
        // -clusterid=abc12 and "clusterId": "abc12" both give abc12. The first file with a match
        // wins, the ini first.
        var rx = new Regex(@"(?i)cluster[-_ ]?id[""']?\s*[=:]\s*""?([A-Za-z0-9_-]{2,})");
        foreach (string f in files)
            try
            {
                if (!File.Exists(f)) continue;
                Match m = rx.Match(File.ReadAllText(f));
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
        // Empty when nothing is found, which makes sameCluster false.
        return "";
    }
    /// <summary>
    /// Other server installs near this one (up to three levels above its root), with whether
    /// they share this server's cluster, already carry the plugin, or are already added.
    /// </summary>
    private JsonArray ScanServers(List<Server> list)
    {
        var clock = Stopwatch.StartNew();
        var result = new JsonArray();
        string own = _plugin;
        if (own == null) return result;
        int sg = own.IndexOf(@"\ShooterGame\", StringComparison.OrdinalIgnoreCase);
        // Without a \ShooterGame\ boundary after the first character there is no own root, so the
        // list is empty.
        if (sg < 1) return result;
        string ownRoot = own[..sg];
        string ownCluster = "";
        try
        {
            ownCluster = ((string)JsonNode.Parse(File.ReadAllText(Path.Combine(own, "status.json")))?["thisCluster"] ?? "").ToLowerInvariant();
        }
        catch { }
        // thisCluster from status.json wins; the registry and file scan is only the fallback.
        if (ownCluster.Length == 0) ownCluster = ClusterOfRoot(ownRoot);
        var ups = new List<string>();
        string cur = ownRoot;
        for (int i = 0; i < 3; i++)
        {
            string parent = Path.GetDirectoryName(cur);
            if (string.IsNullOrEmpty(parent)) break;
            ups.Add(parent);
            cur = parent;
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<string>();
        var q = new Queue<(string dir, int depth)>();
        // The 600-directory budget, the 5-second limit and seen are shared across all ancestors,
        // so overlapping ancestors are not walked twice.
        int budget = 600;
        foreach (string start in ups)
        {
            q.Enqueue((start, 0));
            while (q.Count > 0 && budget > 0 && clock.Elapsed.TotalSeconds < 5)
            {
                var (d, depth) = q.Dequeue();
                if (!seen.Add(d)) continue;
                budget--;
                // An install is recognised by its server exe and is not descended into.
                if (File.Exists(Path.Combine(d, @"ShooterGame\Binaries\Win64\ArkAscendedServer.exe")))
                {
                    if (!string.Equals(d, ownRoot, StringComparison.OrdinalIgnoreCase)) roots.Add(d);
                }
                else if (depth < 5)
                {
                    try
                    {
                        foreach (var e in new DirectoryInfo(d).EnumerateDirectories())
                            if (!ScanSkip.Contains(e.Name) && (e.Attributes & FileAttributes.ReparsePoint) == 0)
                                q.Enqueue((e.FullName, depth + 1));
                    }
                    catch { }
                }
            }
        }
        var added = new HashSet<string>(list.Select(s => s.Path), StringComparer.OrdinalIgnoreCase);
        var rows = new List<JsonObject>();
        foreach (string root in roots)
        {
            string path = Norm(Path.Combine(root, ServerTail)) ?? "";
            string session = SessionOf(root);
            string map = MapOf(root);
            string cluster = ClusterOfRoot(root);
            rows.Add(new JsonObject
            {
                ["path"] = path, ["root"] = root, ["session"] = session, ["map"] = map, ["cluster"] = cluster,
                ["sameCluster"] = cluster.Length > 0 && ownCluster.Length > 0 && cluster == ownCluster,
                ["installed"] = IsPluginDir(path), ["added"] = added.Contains(path)
            });
        }
        // False sorts before true, so same-cluster rows lead, then rows are ordered by session
        // name.
        foreach (JsonObject row in rows.OrderBy(r => !(bool)r["sameCluster"]).ThenBy(r => (string)r["session"])) result.Add(row);
        return result;
    }
    private static string SessionOf(string root)
    {
        try
        {
            string ini = Path.Combine(root, @"ShooterGame\Saved\Config\WindowsServer\GameUserSettings.ini");
            if (File.Exists(ini))
            {
                // Multiline makes ^ and $ match per line; \s* absorbs trailing spaces and the \r
                // of CRLF lines. The first SessionName line wins.
                Match m = Regex.Match(File.ReadAllText(ini), @"^\s*SessionName\s*=\s*(.+?)\s*$", RegexOptions.Multiline);
                if (m.Success) return m.Groups[1].Value;
            }
        }
        catch { }
        return "";
    }
    private static string MapOf(string root)
    {
        try
        {
            string saves = Path.Combine(root, @"ShooterGame\Saved\SavedArks");
            // The map is the name of the most recently written folder under SavedArks, or empty
            // when there is none.
            if (Directory.Exists(saves))
                return new DirectoryInfo(saves).EnumerateDirectories().OrderByDescending(d => d.LastWriteTime).FirstOrDefault()?.Name ?? "";
        }
        catch { }
        return "";
    }
    private JsonObject Describe(string p, bool include)
    {
        // status.json is the plugin's own account of itself.
        JsonNode status = null;
        try
        {
            string sf = Path.Combine(p, "status.json");
            if (File.Exists(sf)) status = JsonNode.Parse(File.ReadAllText(sf));
        }
        catch { }
        // The instance name is the directory above the \ShooterGame\ boundary; fall back to
        // the path's own basename only if the layout could not be walked at all.
        string[] parts = p.Split('\\');
        int sh = Array.FindIndex(parts, x => string.Equals(x, "ShooterGame", StringComparison.OrdinalIgnoreCase));
        // If the folder above ShooterGame is all digits, the name comes from three levels up:
        // C:\g\MyServer\x\7\ShooterGame\... gives MyServer.
        string instanceName = sh >= 3 && parts[sh - 1].All(char.IsDigit) ? parts[sh - 3] : (sh >= 1 ? parts[sh - 1] : Path.GetFileName(p.TrimEnd('\\')));
        // Empty when there is no ShooterGame segment, which leaves map, cluster, session and ark
        // empty.
        string install = sh >= 1 ? string.Join('\\', parts[..sh]) : "";
        // A status map holding the text "null" counts as absent; off is true only when the .off
        // file exists without ChestGUI.dll.
        return new JsonObject
        {
            ["path"] = p, ["name"] = instanceName, ["include"] = include,
            ["version"] = ServerVersion(p), ["outdated"] = Outdated(p),
            ["previous"] = File.Exists(Path.Combine(p, "ChestGUI.dll.previous")),
            ["waiting"] = File.Exists(Path.Combine(p, "ChestGUI.dll.ArkApi")) ? DllVersion(Path.Combine(p, "ChestGUI.dll.ArkApi")) : "",
            ["exists"] = Directory.Exists(p), ["status"] = status,
            ["map"] = (string)status?["map"] is { Length: > 0 } mp && mp != "null" ? mp : (install.Length > 0 ? MapOf(install) : ""),
            // cluster = the cluster the plugin says it has joined, else the one found for the install.
            ["cluster"] = (string)status?["thisCluster"] is { Length: > 0 } c ? c.ToLowerInvariant()
                : (install.Length > 0 ? ClusterOfRoot(install) : ""),
            ["session"] = install.Length > 0 ? SessionOf(install) : "",
            ["ark"] = install.Length > 0 ? ArkOf(install) : "",
            ["off"] = !File.Exists(Path.Combine(p, "ChestGUI.dll")) && File.Exists(Path.Combine(p, "ChestGUI.dll.off")),
            ["switch"] = ReadSwitch(p),
            ["up"] = ServerUp(p)
        };
    }
    internal static string DraftDir { get; set; }
    /// <summary>
    /// Bounded in time AND size: bytes are counted as they arrive.
    /// </summary>
    private static byte[] Fetch(string url, long max, int seconds)
    {
        // RelErr passes through unchanged; any other failure, a timeout included, becomes a 502
        // carrying its message.
        try
        {
            // One token covers headers and the whole body, so the time limit applies to the
            // complete download.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            using HttpResponseMessage r = SharedHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
            if (!r.IsSuccessStatusCode) throw new RelErr(502, "the update server answered " + (int)r.StatusCode);
            // A missing Content-Length compares false and falls through to counting bytes.
            if (r.Content.Headers.ContentLength > max)
                throw new RelErr(502, "the download is larger than allowed");
            using var body = r.Content.ReadAsStream(cts.Token);
            using var ms = new MemoryStream();
            var buf = new byte[64 * 1024]; int n;
            while ((n = body.ReadAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult()) > 0)
            {
                ms.Write(buf, 0, n);
                // Checked after each chunk, so up to max plus 64 KiB is held before giving up.
                if (ms.Length > max) throw new RelErr(502, "the download is larger than allowed");
            }
            return ms.ToArray();
        }
        catch (RelErr) { throw; }
        catch (Exception e) { throw new RelErr(502, "could not download from the update server: " + e.Message); }
    }
    /// <summary>
    /// The base address of a download channel: a trailing "/update" is dropped, and only https
    /// (or http on a loopback host with an explicit port) is accepted.
    /// </summary>
    private static string ChannelBase(string url)
    {
        string u = url.TrimEnd('/');
        if (u.EndsWith("/update")) u = u[..^7].TrimEnd('/');
        var uri = Uri.TryCreate(u, UriKind.Absolute, out Uri parsed) ? parsed : null;
        if (uri == null || uri.UserInfo.Length > 0 || (uri.Scheme != "https" && !(uri.Scheme == "http"
            && (uri.Host == "127.0.0.1" || uri.Host == "localhost") && !uri.IsDefaultPort)))
            throw new RelErr(400, "the update address must be https://");
        // Returns the trimmed text, not the Uri's canonical form.
        return u;
    }
}
