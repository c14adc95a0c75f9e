using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChestGUIEditorHost;

internal sealed partial class Backend
{
    // A value aimed outside the picked server is refused: not an ancestor, and not one that
    // a junction or a symlink hops through.
    internal static string? Inside(string root, string rel)
    {
        try
        {
            // Path.Combine returns a rooted value such as C:\x as it stands, and a colon can also
            // name a stream of a file, so any colon is refused.
            if (rel.Contains(':')) return null;
            if (rel.Split('/', '\\').Any(seg => DeviceName.IsMatch(seg))) return null; // a device name opens a device, which blocks forever
            string full = Path.GetFullPath(Path.Combine(root, rel));
            // The trailing backslash keeps a sibling out: with a root of C:\srv, the path
            // C:\srv2\x does not start with C:\srv\ and is refused.
            string core = Path.GetFullPath(root).TrimEnd('\\') + '\\';
            if (!full.StartsWith(core, StringComparison.OrdinalIgnoreCase)) return null;
            string at = core.TrimEnd('\\');
            foreach (string part in full[core.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                at += '\\' + part;
                // Each existing level from the root down is checked for a reparse point; levels
                // not yet on disk are passed over, so a new file can still be named.
                if ((File.Exists(at) || Directory.Exists(at)) && File.GetAttributes(at).HasFlag(FileAttributes.ReparsePoint)) return null;
            }
            return full;
        }
        catch { return null; }
    }

    // A file of unknown size reads to memory in full; past the ceiling it is refused rather
    // than grown.
    internal static byte[]? ReadLimited(Stream? s, long declared)
    {
        // A missing stream counts as empty, not as refused.
        if (s is null) return Array.Empty<byte>();
        // A declared size over the ceiling is refused before anything is read.
        if (declared > MaxBody) return null;
        using var mem = new MemoryStream();
        var buf = new byte[64 * 1024];
        int got;
        while ((got = s.Read(buf, 0, buf.Length)) > 0)
        {
            mem.Write(buf, 0, got);
            // This is checked after each write, so at most one 64 KiB buffer past the 16 MiB
            // ceiling is held before refusal.
            if (mem.Length > MaxBody) return null;
        }
        return mem.ToArray();
    }

    // A link to another place must not be followed.
    private static void NoLink(string file)
    {
        // The part before this folder is passed as the root whose links are checked; a path
        // without it, or starting with it, is not checked here.
        int at = file.IndexOf(@"\ShooterGame\Binaries\", StringComparison.OrdinalIgnoreCase);
        if (at > 0)
        {
            string? hop = LinkOnPath(file[..at], file);
            if (hop is not null) throw new IOException("A file or folder on the way is a link to another place, so the editor does not write there: " + hop);
        }
    }

    // Write the bytes out whole to a file nobody else touches and move it over the old one,
    // so a failure part way leaves that one as it was and never a half of the new one.
    private static void AtomicWrite(string file, byte[] bytes)
    {
        NoLink(file);
        string tmp = file + ".editor-tmp";
        // This clears a temp file left by an earlier failed write; CreateNew then throws if one
        // appears again before the open.
        File.Delete(tmp);
        using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
        {
            s.Write(bytes);
            // The flush reaches the disk before the move, so the rename never publishes bytes
            // still held in cache.
            s.Flush(true);
        }
        File.Move(tmp, file, overwrite: true);
    }

    // One file whole out, synced, no rename.
    private static void WriteDurable(string file, byte[] bytes)
    {
        // FileMode.Create truncates first, so a failure part way leaves this file cut short.
        using var s = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough);
        s.Write(bytes);
        s.Flush(true);
    }

    private static void BackupOnce(string dir, string target)
    {
        if (!File.Exists(target)) return;
        // At most one backup is made per 12 hours; any backup written since then skips this one.
        if (Directory.EnumerateFiles(dir, "config.backup-*.json").Any(f => File.GetLastWriteTime(f) > DateTime.Now.AddHours(-12))) return;
        // The time uses hyphens because a colon is not allowed in a file name.
        string stamp = DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss");
        File.Copy(target, Path.Combine(dir, "config.backup-" + stamp + ".json"));
    }

    internal static readonly string[] AsaApiFiles = { "AsaApiLoader.exe", @"ArkApi\AsaApi.dll", "msdia140.dll", @"ArkApi\pdbignores.txt" };
    internal static readonly string[] PermissionsFiles = { @"ArkApi\Plugins\Permissions\Permissions.dll", @"ArkApi\Plugins\Permissions\PluginInfo.json" };

    internal static readonly string[] ChestGUIFiles =
        { "ChestGUI.dll", "PluginInfo.json", "libmariadb.dll", "LGPL-2.1.txt", "README.md", "LICENSE.txt", "THIRD-PARTY-NOTICES.txt", "AI-DISCLOSURE.txt" };

    internal static readonly string[] Channel = { "https://channel-a.example", "https://channel-b.example" };
    private static readonly HttpClient ChannelHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string[] ProgramFiles =
        { "ChestGUI.dll", "PluginInfo.json", "libmariadb.dll", "LGPL-2.1.txt", "README.md", "LICENSE.txt", "THIRD-PARTY-NOTICES.txt", "AI-DISCLOSURE.txt" };
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private static (DateTime At, List<string> Exes, int Count) _procs = (DateTime.MinValue, new(), 0);
    private static readonly object _procGate = new();
    internal static Func<string, bool?> ServerUp = ServerUpNow;

    private static readonly HashSet<string> ScanSkip = new(StringComparer.OrdinalIgnoreCase)
    { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information",
      "node_modules", ".git", "AppData", "Saved", "Content", "Binaries", "Engine", "Plugins", "backups" };

    internal static byte[] ReleasePub { get; set; } = Convert.FromHexString(
        "8aa8eade38c7f78f46337bcc14200774b4a78dbcb14ab5d59e0acda31180d27ca7b0c27a7fbf4f0bd2d28b0a4971cce8135cd533b6927872251c36260011ab41");
    // No redirects: with the default handler a reply could name another host and the
    // bytes would arrive anyway.
    private static readonly HttpClient SharedHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false });

    private static readonly HashSet<string> OwnedNames = new(StringComparer.OrdinalIgnoreCase)
    { "status.json", "db.json", "shared.json", "config.lastgood.json", "catalog.json", "update.json",
      "permissions.json", "PluginInfo.json", "PluginInfo.json.previous", "passive.json", "boot.json" };
    private static readonly HashSet<string> OwnedDirs = new(StringComparer.OrdinalIgnoreCase)
    { "market", "wallets", "payouts", "stray", "servers", "roster", "log" };
    // Windows gives these names to devices, so a name that is one opens a device instead of
    // the file.
    private static readonly Regex DeviceName = new(@"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])([. ].*)?$", RegexOptions.IgnoreCase);
    private bool IsUnclaimed(string r) => !_found.Contains(r) && !KnownRoot(r);
    private JsonNode VerifyAsJson(string r) => Verify(r).ToJson();

    /// <summary>
    /// Only https with a bare host is accepted, so no port, user, query or fragment can appear.
    /// </summary>
    internal static bool IsChannelUrl(string s) => Regex.IsMatch(s, @"^https://[A-Za-z0-9.-]+(/[A-Za-z0-9./_-]*)?$");
    /// <summary>
    /// This allows one to four dot-separated numbers of up to five digits each: "1.20.3" passes,
    /// and "1.2.3.4.5" fails.
    /// </summary>
    internal static bool IsVersionText(string? x) => x is not null && Regex.IsMatch(x, @"^\d{1,5}(\.\d{1,5}){0,3}$");
    internal static string ReadSafeText(JsonNode? n)
    {
        // A null or non-string node reads as empty text.
        string t = n is JsonValue v && v.TryGetValue(out string? s) ? s! : "";
        t = Regex.Replace(t, "[^\\x20-\\x7E]", ""); // only printable ASCII is kept
        // The cap of 300 characters applies after filtering.
        return t.Length <= 300 ? t : t[..300];
    }

    internal readonly record struct Resp(int Status, string ContentType, byte[] Body)
    {
        public static Resp Text(int status, string text) => new(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        public static Resp Json(int status, string json) => new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        public static Resp Bytes(byte[] b) => new(200, "application/octet-stream", b);
    }

    private readonly record struct Server(string Path, bool Include);
    internal sealed record VFile(string Rel, string State, string From, string FromName);
    internal sealed record VPart(string Id, string Version, string Note, List<VFile> Files);

    internal sealed record VServer(string Root, bool Running, List<VPart> Parts)
    {
        public JsonObject ToJson() => new()
        {
            ["root"] = Root,
            ["session"] = SessionOf(Root),
            ["running"] = Running,
            ["parts"] = new JsonArray(Parts.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id,
                ["version"] = p.Version,
                ["note"] = p.Note,
                ["files"] = new JsonArray(p.Files.Select(x => (JsonNode)new JsonObject
                {
                    ["rel"] = x.Rel,
                    ["state"] = x.State,
                    ["from"] = x.FromName ?? "",
                }).ToArray()),
            }).ToArray()),
        };
    }

    private sealed partial record PartFile(string Rel, string From, string Text);
}
