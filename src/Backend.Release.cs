using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace ChestGUIEditorHost;

internal sealed partial class Backend
{
    // url must be a configured channel; v picks out exactly one release folder of that server.
    static (string, JsonObject) Manifest(JsonNode req)
    {
        string url = (string)req?["url"];
        string v = (string)req?["v"];
        if (string.IsNullOrEmpty(url) || v == null || !Regex.IsMatch(v, @"^[0-9A-Za-z.\-]{1,32}$"))
            throw new RelErr(400, "url and v are needed");
        var b = ChannelBase(url);
        JsonObject m;
        try
        {
            var doc = JsonNode.Parse(Encoding.UTF8.GetString(Fetch(b + "/v1/release/" + v + "/manifest.json", 65536, 20)));
            var p = (string)doc["p"];
            var s = (string)doc["s"];
            // Only the release key may mint a manifest. https is not enough: a hostile server's own
            // certificate would make every later updating check pass for any file.
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = ReleasePub[..32], Y = ReleasePub[32..] } });
            // The signature covers the exact UTF-8 bytes of p, which is parsed only after it
            // verifies, so the checked text and the parsed manifest are the same.
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(p), Convert.FromBase64String(s), HashAlgorithmName.SHA256))
                throw new RelErr(502, "the manifest is NOT signed by the ChestGUI release key");
            m = JsonNode.Parse(p) as JsonObject;
        }
        catch (RelErr) { throw; }
        catch { throw new RelErr(502, "the update manifest is not readable"); }
        // The signed v must equal the requested one, so a genuine manifest of another release
        // cannot be served under this release's path.
        if (m == null || (string)m["name"] != "ChestGUI" || (string)m["v"] != v || (string)m["sha256"] is not { Length: 64 } sha
            || !Regex.IsMatch(sha, @"^[0-9a-fA-F]{64}$"))
            throw new RelErr(502, "the signed manifest is for another file or version");
        if (Withdrawn(b, v))
            throw new RelErr(409, "ChestGUI " + v + " was withdrawn by its maker: it is not installed");
        return (b, m);
    }

    // The newest release of a channel and the notes accompanying it. A caller that names a url asks
    // that channel only; without one the first answering channel is used and carries its own address.
    // The editor's version never falls behind the plugin's.
    static JsonObject Latest(string url)
    {
        foreach (var b in string.IsNullOrEmpty(url) ? Channel : [ChannelBase(url)])
        {
            JsonNode doc;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var res = SharedHttpClient.PostAsync(b + "/v1/latest", new StringContent("{}", Encoding.UTF8, "application/json"), cts.Token).GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode) continue;
                doc = JsonNode.Parse(res.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult());
            }
            catch { continue; }
            var l = doc?["latest"] as JsonObject;
            var version = (l?["v"] as JsonValue)?.TryGetValue<string>(out var lv) == true ? lv : null;
            var editor = (l?["editor"] as JsonValue)?.TryGetValue<string>(out var ln) == true ? ln : null;
            // Without a usable version only the url is returned, so the caller sees no release.
            if (!IsVersionText(version)) return new JsonObject { ["url"] = b };
            // A missing, malformed or older editor version is raised to the plugin's.
            if (!IsVersionText(editor) || NewerVersion(version, editor)) editor = version;
            var r = new JsonObject
            {
                ["url"] = b,
                ["v"] = version,
                ["editor"] = editor,
                ["notes"] = ReadSafeText(l["notes"]),
                ["editorNotes"] = editor == version ? "" : ReadSafeText(l["editorNotes"])
            };
            // Only a JSON true counts; the string "true" or a missing field gives false.
            r["urgent"] = (l["urgent"] as JsonValue)?.TryGetValue<bool>(out var ug) == true && ug;
            return r;
        }
        throw new RelErr(502, "the update server cannot be reached");
    }

    // Dotted versions, anything after '+' ignored; missing or non-numeric parts are 0.
    internal static bool NewerVersion(string a, string b)
    {
        // E.g. "1.10" against "1.9" is newer (10 > 9); "1.2" against "1.2.0" is not (equal); "1.x"
        // counts as "1.0".
        static int[] P(string s) => s.Split('+')[0].Split('.').Select(x => int.TryParse(x, out var m) ? m : 0).ToArray();
        var (pa, pb) = (P(a), P(b));
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer, so the same version is never re-installed.
        return false;
    }

    // Is the exact version v revoked in this channel? Only a list signed by the release key counts;
    // a channel that cannot be asked counts as not having revoked it.
    static bool Withdrawn(string b, string v)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The status code is not checked; a body that does not parse lands in the catch and
            // gives false.
            using var res = SharedHttpClient.PostAsync(b + "/v1/latest", new StringContent("{}", Encoding.UTF8, "application/json"), cts.Token).GetAwaiter().GetResult();
            var doc = JsonNode.Parse(res.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult());
            var bad = doc?["bad"];
            if (bad == null) return false;
            var p = (string)bad["p"];
            var s = (string)bad["s"];
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = ReleasePub[..32], Y = ReleasePub[32..] } });
            // A list that fails the signature counts the same as no list.
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(p), Convert.FromBase64String(s), HashAlgorithmName.SHA256)) return false;
            var l = JsonNode.Parse(p);
            // Exact string match: revoking "1.2" does not revoke "1.2.0".
            return (string)l?["kind"] == "badlist" && l?["bad"] is JsonArray a && a.Any(x => (string)x == v);
        }
        catch { return false; }
    }

    static string Sha256Hex(byte[] x) => Convert.ToHexString(SHA256.HashData(x)).ToLowerInvariant();

    Resp Update(string method, string path, byte[] body)
    {
        try
        {
            if (path == "/api/draft")
            {
                // Resolved once so reading, writing and clearing agree on where the draft is.
                var dir = DraftDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChestGUI");
                var draftFile = Path.Combine(dir, "editor-draft.json");
                if (method == "GET")
                {
                    JsonObject d = null;
                    // A missing, unreadable or non-object draft is answered as a null draft.
                    try { if (File.Exists(draftFile)) d = JsonNode.Parse(File.ReadAllText(draftFile)) as JsonObject; } catch { }
                    return Resp.Json(200, new JsonObject { ["draft"] = d }.ToJsonString());
                }
                var draftReq = JsonNode.Parse(Encoding.UTF8.GetString(body));
                // Clearing is handled before the shape check, so it needs no doc, path or nonce.
                if ((bool?)draftReq?["clear"] == true)
                {
                    if (File.Exists(draftFile)) File.Delete(draftFile);
                    return Resp.Json(200, "{}");
                }
                if (draftReq is not JsonObject draft || draft["doc"] == null || draft["path"] == null || draft["nonce"] == null)
                    return Resp.Text(400, "not a draft");
                // The time is stamped here and replaces any "at" the editor sent.
                draft["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Directory.CreateDirectory(dir);
                AtomicWrite(draftFile, Encoding.UTF8.GetBytes(draft.ToJsonString()));
                return Resp.Json(200, "{}");
            }
            // Only the draft accepts GET; every route below is POST.
            if (method != "POST") return Resp.Text(405, "POST only");
            if (path == "/api/editor/ok")
            {
                // The new editor reports here once it runs; only then does the trial end.
                if (ExePath != null && File.Exists(ExePath + ".trial"))
                {
                    // Each file is deleted on its own, so one that cannot be removed does not keep
                    // the others.
                    foreach (var x in new[] { ".trial", ".old", ".bad" }) { try { File.Delete(ExePath + x); } catch { } }
                }
                return Resp.Json(200, "{}");
            }
            var req = JsonNode.Parse(Encoding.UTF8.GetString(body));
            if (path == "/api/release")
                return Resp.Json(200, new JsonObject { ["p"] = Manifest(req).Item2 }.ToJsonString());
            if (path == "/api/latest")
            {
                return Resp.Json(200, Latest((string)req?["url"]).ToJsonString());
            }
            if (ExePath == null || Relaunch == null || !string.Equals(Path.GetFileName(ExePath), "ChestGUI-Editor.exe", StringComparison.OrdinalIgnoreCase))
                return Resp.Text(400, "the editor can update itself only as ChestGUI-Editor.exe");
            var (b, m) = Manifest(req);
            var v = (string)m["v"];
            // An equal version is refused too.
            if (!NewerVersion(v, EditorVersion)) return Resp.Text(409, "the editor already runs " + EditorVersion + ": " + v + " is not newer");
            if ((string)m["zip"] is not { } zipSha || !Regex.IsMatch(zipSha, @"^[0-9a-fA-F]{64}$") || m["zipSize"] == null)
                return Resp.Text(409, "this release cannot update the editor; download the zip");
            var zipSize = (long)m["zipSize"];
            // 200 MiB matches the cap given to Fetch below.
            if (zipSize < 1 || zipSize > 200 * 1024 * 1024) return Resp.Text(502, "the signed manifest has a wrong zip size");
            var zip = Fetch(b + "/v1/release/" + v + "/ChestGUI-" + v + ".zip", 200 * 1024 * 1024, 600);
            if (zip.LongLength != zipSize || !Sha256Hex(zip).Equals(zipSha, StringComparison.OrdinalIgnoreCase))
                return Resp.Text(502, "the downloaded zip does not match the signed manifest; nothing was changed");
            var into = ExePath + ".new";
            var keep = ExePath + ".old";
            try
            {
                byte[] exeBytes;
                using (var za = new ZipArchive(new MemoryStream(zip)))
                {
                    // The exe may sit in a ChestGUI folder or at the zip's root.
                    var entry = za.GetEntry("ChestGUI/ChestGUI-Editor.exe") ?? za.GetEntry("ChestGUI-Editor.exe");
                    if (entry == null || entry.Length < 1024 || entry.Length > 300 * 1024 * 1024)
                        throw new IOException("the zip has no ChestGUI-Editor.exe");
                    using var ms = new MemoryStream();
                    using (var es = entry.Open()) es.CopyTo(ms);
                    exeBytes = ms.ToArray();
                }
                // The 1024-byte minimum above guarantees both bytes exist.
                if (exeBytes[0] != 'M' || exeBytes[1] != 'Z')
                    throw new IOException("ChestGUI-Editor.exe in the zip is not a program");
                // A leftover .new would make CreateNew fail; .old must be free for the move below.
                foreach (var leftover in new[] { into, keep })
                    if (File.Exists(leftover) || Directory.Exists(leftover)) File.Delete(leftover);
                // Written complete and flushed through to the disk before the apphost is ever touched,
                // and only with a second process about to relaunch it: a half-written apphost can never
                // be left at the editor's path.
                var was = ExePath;
                var start = Relaunch;
                // FileShare.Delete is needed because the file is moved to ExePath below while this
                // handle is still open, and Windows refuses to rename an open file whose handle
                // does not share deletion.
                using (var dest = new FileStream(into, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete, 1 << 16, FileOptions.WriteThrough))
                {
                    dest.Write(exeBytes);
                    dest.Flush(true);
                    dest.Position = 0;
                    // Reread from disk and compared with the in-memory hash of the same bytes.
                    if (!SHA256.HashData(dest).AsSpan().SequenceEqual(SHA256.HashData(exeBytes)))
                        throw new IOException("the new editor changed on the disk while it was written");
                    WarmStart();
                    // The new version must prove itself before it is trusted as the editor: an apphost
                    // the Windows loader refuses to start would otherwise stick, with no fallback.
                    File.WriteAllText(ExePath + ".trial", "0");
                    File.Move(ExePath, keep);
                    try { File.Move(into, ExePath); }
                    catch { File.Move(keep, ExePath); File.Delete(ExePath + ".trial"); throw; }
                }
                try { start(was, ""); }
                catch (Exception e)
                {
                    // A relaunch that throws undoes the swap in reverse: the new apphost goes back
                    // to .new, the old one back to the editor's path, then the marker and the new
                    // file are removed.
                    File.Move(was, into, overwrite: true);
                    File.Move(keep, was);
                    File.Delete(was + ".trial");
                    File.Delete(into);
                    try { File.WriteAllText(was + ".update-error.txt", e.ToString()); } catch { }
                    return Resp.Text(500, "the editor was not updated: the new version could not be started, the old one stays (" + e.Message + ")");
                }
                // Success is answered only after the relaunch call has returned without throwing.
                return Resp.Json(200, "{\"restarting\":true}");
            }
            catch (Exception x)
            {
                try { File.Delete(into); File.WriteAllText(ExePath + ".update-error.txt", x.ToString()); } catch { }
                return Resp.Text(500, "the editor was not updated: " + x.Message);
            }
        }
        catch (RelErr x) { return Resp.Text(x.Code, x.Message); }
    }

    // Brings only the plugin's own PluginInfo.json version to v, wherever it stands; the files around
    // it are the server's and stay as they are. Null when there is nothing to do.
    internal static string PluginInfoWith(string text, string v)
    {
        var seg = v.Split('.');
        // Three parts fold into two, e.g. "1.2.3" gives "1.23" and "2.10.5" gives "2.105"; two
        // parts stay as given; any other count gives "", which the next check turns into null.
        var folded = seg.Length == 3 ? seg[0] + "." + seg[1] + seg[2] : seg.Length == 2 ? v : "";
        if (!Regex.IsMatch(folded, @"^\d+\.\d+$")) return null;
        var p = new Regex("(\"Version\"\\s*:\\s*)\"?[0-9.]+\"?");
        if (!p.IsMatch(text)) return null;
        // Only the first "Version" is replaced, and the value is written without quotes, e.g.
        // "Version": "1.0" becomes "Version": 1.23.
        return p.Replace(text, m => m.Groups[1].Value + folded, 1);
    }

    // Moves the version in the folder's PluginInfo.json to v and keeps the text before it, at the
    // version ran, as PluginInfo.json.previous. Both are written atomically; a file that cannot be
    // read or written is left alone.
    internal static void KeepPluginInfo(string dir, string ran, string v)
    {
        var f = Path.Combine(dir, "PluginInfo.json");
        try
        {
            var text = File.ReadAllText(f);
            var up = PluginInfoWith(text, v);
            if (up == null) return;
            // With ran "unknown" or any other text PluginInfoWith cannot use, the unchanged text
            // is kept as the previous copy.
            AtomicWrite(f + ".previous", Encoding.UTF8.GetBytes(PluginInfoWith(text, ran) ?? text));
            AtomicWrite(f, Encoding.UTF8.GetBytes(up));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    Resp Stage(string p, JsonNode req)
    {
        var dll = Path.Combine(p, "ChestGUI.dll");
        var stage = dll + ".ArkApi";
        if (File.Exists(dll + ".off")) return Resp.Text(409, "ChestGUI is switched off on this server: switch it on first");
        if (!File.Exists(dll)) return Resp.Text(409, "there is no ChestGUI.dll in this folder");
        // Checked again just before the dll is staged; this early check only avoids a pointless
        // download.
        if (DllBusy(dll)) return Resp.Text(409, "ChestGUI is loaded by the running server: use the plugin's own update");
        // Nothing is written through a folder link on the way to the game folder.
        if (p.EndsWith(ServerTail, StringComparison.OrdinalIgnoreCase)
            && LinkedFolder(p[..^ServerTail.Length].TrimEnd('\\')) is { } trail)
            return Resp.Text(409, "a folder on the way is a link to another place: nothing is written through it (" + trail + ")");
        // Nor through a file link at any of the names written below.
        foreach (var file in new[] { dll, dll + ".previous", stage, dll + ".download", Path.Combine(p, "update.json"),
                     Path.Combine(p, "PluginInfo.json"), Path.Combine(p, "PluginInfo.json.previous") })
            if (File.Exists(file) && new FileInfo(file).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return Resp.Text(409, Path.GetFileName(file) + " is a link to another place: nothing is written through it");

        try
        {
            var (b, m) = Manifest(req);
            var v = (string)m["v"];
            // Lowered because Sha256Hex yields lowercase and the comparisons below are ordinal.
            var sha = ((string)m["sha256"]).ToLowerInvariant();
            // A missing size becomes 0, which the bounds check below rejects.
            var size = m["size"] == null ? 0L : (long)m["size"];
            // Only a version newer than the one the server reports is staged.
            try
            {
                var at = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(p, "status.json")))?["version"];
                // An unreadable status.json or empty version skips this check.
                if (at is { Length: > 0 } && !NewerVersion(v, at)) return Resp.Text(409, "this server runs " + at + ": " + v + " is not newer");
            }
            catch { }
            if (File.Exists(stage))
            {
                // A stage already holding this release's bytes is reported as staged without
                // downloading again.
                if (Sha256Hex(File.ReadAllBytes(stage)) == sha)
                    return Resp.Json(200, new JsonObject { ["staged"] = true, ["v"] = v }.ToJsonString());
                File.Delete(stage);
                // A stale stage goes together with update-skip.txt.
                File.Delete(Path.Combine(p, "update-skip.txt"));
            }
            // A plugin dll must be between 4 KiB and 64 MiB.
            if (size < 4096 || size > 64 * 1024 * 1024) return Resp.Text(502, "the signed manifest has a wrong size");
            var bytes = Fetch(b + "/v1/release/" + v + "/ChestGUI.dll", 64 * 1024 * 1024, 600);
            if (bytes.Length != size || Sha256Hex(bytes) != sha || bytes[0] != 'M' || bytes[1] != 'Z')
                return Resp.Text(502, "the downloaded ChestGUI.dll does not match the signed manifest; nothing was staged");
            var old = File.ReadAllBytes(dll);
            // The version and the switched-off features of the dll being replaced.
            var from = "unknown";
            var prevOff = new JsonArray();
            try
            {
                var status = JsonNode.Parse(File.ReadAllText(Path.Combine(p, "status.json")));
                // With no readable version, "unknown" leaves PluginInfo.json.previous as the
                // current text.
                from = (string)status?["version"] ?? "unknown";
                // featuresOff is read as an object's keys or as an array; an unreadable status only
                // means nothing is carried over.
                if (status?["featuresOff"] is JsonObject offs) foreach (var kv in offs) prevOff.Add(kv.Key);
                else if (status?["featuresOff"] is JsonArray offAr) foreach (var o in offAr) prevOff.Add((string)o);
            }
            catch { }
            // The previous dll and update.json are in their final place before the new dll is staged.
            AtomicWrite(dll + ".previous", old);
            var update = new JsonObject { ["v"] = v, ["sha256"] = sha, ["from"] = from, ["prevSha256"] = Sha256Hex(old), ["prevOff"] = prevOff };
            AtomicWrite(Path.Combine(p, "update.json"), Encoding.UTF8.GetBytes(update.ToJsonString()));
            // The gate before the point of no return: a server that started while the dll was being
            // fetched must not have its dll given way to under its own feet.
            if (DllBusy(dll)) return Resp.Text(409, "the server started meanwhile: update it through ChestGUI itself");

            var download = dll + ".download";
            // The bytes go under a temporary name first, so the stage name only ever appears by a
            // rename of a complete file.
            WriteDurable(download, bytes);
            // Without overwrite this move throws if the stage name is taken; an older stage was
            // deleted above.
            File.Move(download, stage);
            // PluginInfo.json follows the staged version.
            KeepPluginInfo(p, from, v);
            return Resp.Json(200, new JsonObject { ["staged"] = true, ["v"] = v }.ToJsonString());
        }
        catch (RelErr x) { return Resp.Text(x.Code, x.Message); }
    }

    // The ARK version the server runs now (its own log says so); empty when unknown.
    static string ArkOf(string root)
    {
        try
        {
            // The running server keeps this log open: opening it for reading must not be refused.
            using var fs = new FileStream(Path.Combine(root, @"ShooterGame\Saved\Logs\ShooterGame.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[256 * 1024];
            var n = fs.Read(buf, 0, buf.Length);
            // Only the first read of at most 256 KiB is searched, and the first match wins.
            var mt = Regex.Match(Encoding.UTF8.GetString(buf, 0, n), @"ARK Version: ([0-9.]+)");
            return mt is { Success: true } ? mt.Groups[1].Value : "";
        }
        catch { return ""; }
    }

    // This editor's own version, from the build's informational version without its '+' suffix.
    internal static string EditorVersion =>
        (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as AssemblyInformationalVersionAttribute)?.InformationalVersion.Split('+')[0] ?? "";

    // The full path with no trailing separator; null when empty or not a valid path.
    static string Norm(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        try { return Path.GetFullPath(p).TrimEnd('\\'); }
        catch { return null; }
    }

    // The cluster folder this editor works in, or null. Kept in the plugin's status.json; anything that
    // fails the ClusterOk probe counts as not set.
    string ClusterDir()
    {
        if (_plugin == null) return null;
        try
        {
            var dir = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(_plugin, "status.json")))?["cluster"];
            return ClusterOk(dir) ? dir : null;
        }
        catch { return null; }
    }

    // Whether a file under root is the plugin's own: a known name, anything inside a known folder,
    // or a secret.
    internal static bool PluginOwned(string root, string file)
    {
        var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
        var dir = rel.Split('/')[0];
        // OwnedNames matches a file name at any depth, OwnedDirs only the first folder below root,
        // and a file directly in root has no folder part.
        return OwnedNames.Contains(Path.GetFileName(rel))
            || (rel.Contains('/') && OwnedDirs.Contains(dir))
            || Secret(file);
    }

    // Only config.json or a config backup, directly in the cluster folder, may be written.
    internal static bool ClusterWritable(string name, string rel) =>
        !rel.Replace('\\', '/').TrimStart('/').Contains('/')
        && (name.Equals("config.json", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(name, @"^config\.backup-[\w.-]{1,40}\.json$", RegexOptions.IgnoreCase));

    internal static bool Secret(string file)
    {
        var name = Path.GetFileName(file);
        // Prefix match, so any name starting with these, such as "storage.secret.bak", counts as a
        // secret.
        return name.StartsWith("storage.secret", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("storage-journal", StringComparison.OrdinalIgnoreCase);
    }

    // Only a folder that really is a cluster root is accepted: a set of server folders, or the single
    // shared settings file of a non-cluster installation.
    internal static bool ClusterOk(string dir) =>
        !string.IsNullOrEmpty(dir) && Directory.Exists(dir)
        && (Directory.Exists(Path.Combine(dir, "servers")) || File.Exists(Path.Combine(dir, "shared.json")));
}
