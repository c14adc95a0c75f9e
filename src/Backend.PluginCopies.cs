using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChestGUIEditorHost;

/// <summary>
/// The editor's rules in one place: which server is open, lists, update and backup.
/// </summary>
internal sealed partial class Backend
{
    private void SaveList(List<Server> list)
    {
        Directory.CreateDirectory(_programData);
        var arr = new JsonArray();
        foreach (var x in list) arr.Add(new JsonObject { ["path"] = x.Path, ["include"] = x.Include });
        AtomicWrite(ListFile, Encoding.UTF8.GetBytes(new JsonObject { ["servers"] = arr }.ToJsonString()));
    }

    private JsonArray ServersArray(List<Server> list)
    {
        // Lo que el panel pinta por cada server: la ruta y lo de la copia.
        var arr = new JsonArray();
        foreach (var s in list) arr.Add(Describe(s.Path, s.Include));
        return arr;
    }

    private static bool IsRoot(string d)
        => File.Exists(Path.Combine(d, @"ShooterGame\Binaries\Win64\ArkAscendedServer.exe"));

    private string? MainRoot()
    {
        // With no server open, the root of InstallSource is used instead.
        if (_plugin is null)
            return InstallSource is null ? null : RootOf(InstallSource);
        return RootOf(_plugin);
    }

    private static string? RootOf(string p)
    {
        int i = p.IndexOf(@"\ShooterGame\", StringComparison.OrdinalIgnoreCase);
        // Only the first "\ShooterGame\" counts, and i > 0 rejects a path that starts with it.
        // "D:\Ark\ShooterGame\Binaries" gives "D:\Ark".
        return i > 0 ? p[..i] : null;
    }

    // Lo que queda como último server abierto: el siguiente arranque abre este.
    private void SetHome(string p)
    {
        Directory.CreateDirectory(_programData);
        AtomicWrite(HomeFile, new UTF8Encoding(false).GetBytes(new JsonObject { ["home"] = p }.ToJsonString()));
        // _plugin changes only after the write succeeds.
        _plugin = p;
    }

    // La versión que dice el PluginInfo.json de un sitio del plugin, o vacío.
    internal static string PluginVersion(string dir)
    {
        try
        {
            // Trim('"') strips the quotes of a string value, and a number like 1.2 gives "1.2". No
            // Version, a missing file or bad JSON gives "".
            return JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "PluginInfo.json")))?["Version"]?.ToJsonString().Trim('"') ?? "";
        }
        catch { return ""; }
    }

    // La versión del ChestGUI.dll de un plugin, o "" si no está.
    internal static string ServerVersion(string pd)
        => File.Exists(Path.Combine(pd, "ChestGUI.dll")) ? DllVersion(Path.Combine(pd, "ChestGUI.dll")) : "";

    // Negativo si a es anterior a b, positivo si es posterior, 0 si iguales. Compara número a
    // número, así v12.2.2 va después de v12.2.0 y de v9.9.0; lo que no es número cuenta como 0.
    internal static int VersionCmp(string a, string b)
    {
        // Missing parts count as 0, so "1.2" equals "1.2.0". "12.2.2" is before "12.10.0" because
        // 2 < 10.
        int[] aParts = a.Split('.').Select(t => int.TryParse(t, out var n) ? n : 0).ToArray();
        int[] bParts = b.Split('.').Select(t => int.TryParse(t, out var n) ? n : 0).ToArray();
        for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            int c = (i < aParts.Length ? aParts[i] : 0).CompareTo(i < bParts.Length ? bParts[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    // Por qué no se puede tomar esta copia ahora, o null si se puede: la que espera arrancar
    // con una versión nueva (.ArkApi) y la apagada (.off).
    private static string? Waiting(string pd)
    {
        if (File.Exists(Path.Combine(pd, "ChestGUI.dll.ArkApi")))
            return "A new version is ready on this server and starts with it. Start the server once, then look again.";
        if (File.Exists(Path.Combine(pd, "ChestGUI.dll.off")))
            return "ChestGUI is turned off on this server. Turn it on first.";
        return null;
    }

    // Si esta copia de un server es más vieja que la de este editor: lo único que se debe
    // poder copiar desde aquí. No cuentan la misma carpeta del editor, las que esperan
    // (Waiting) ni las que no dicen su versión.
    private bool Outdated(string pd)
    {
        if (InstallSource is null || !IsPluginDir(pd)) return false;
        // The editor's own folder is never reported as outdated, whatever its version.
        if (string.Equals(Norm(pd), Norm(InstallSource), StringComparison.OrdinalIgnoreCase)) return false;
        if (Waiting(pd) is not null) return false;
        var have = ServerVersion(pd);
        // A copy whose version can't be read is never offered an update.
        if (have is null || have.Length == 0) return false;
        var offer = DllVersion(Path.Combine(InstallSource, "ChestGUI.dll"));
        return offer != null && offer.Length > 0 && VersionCmp(have, offer) < 0;
    }

    // Sirve para confirmar que una dirección que envía el JavaScript es realmente un
    // ChestGUI que el editor conoce, y no una ruta inventada para llegar a otra carpeta.
    private bool KnownRoot(string root)
        => new[] { _plugin }.Concat(LoadList().Select(x => x.Path))
        .Any(p => p != null && string.Equals(RootOf(p), root, StringComparison.OrdinalIgnoreCase));


    // El tramo de la ruta de un archivo, por debajo de root, que es un enlace (junction), o null.
    // Se mira desde el propio archivo hacia arriba.
    private static string? LinkOnPath(string root, string file)
    {
        string cur = file;
        // Stops at root's length, so root and the folders above it are never checked here. A file
        // not yet created is skipped and its existing parents are still checked.
        while (cur != null && cur.Length > root.Length)
        {
            FileSystemInfo? info = File.Exists(cur)
                ? new FileInfo(cur)
                : new DirectoryInfo(cur);
            if (info != null && info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return cur;
            cur = Path.GetDirectoryName(cur);
        }
        return null;
    }

    private static void SafeWrite(string to, byte[] bytes)
    {
        // Se escribe a un .new con FileShare.None y se mete de una vez con File.Replace.
        string tmp = to + ".new";
        // WriteThrough plus Flush(true) puts the bytes on disk before the swap. An existing ".new"
        // is overwritten.
        using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough);
        fs.Write(bytes);
        fs.Flush(true);
        // The stream is closed before Replace or Move, because the FileShare.None handle on tmp
        // would make them fail. The later using-dispose is a second, harmless call.
        fs.Dispose();
        if (File.Exists(to)) File.Replace(tmp, to, null, true);
        else File.Move(tmp, to);
    }

    // Actualiza el ChestGUI de otra carpeta copiándolo del de este editor. Si algo falla a
    // mitad, lo escrito se deja como estaba.
    private Resp UpdateChestGUI(string root, bool plan)
    {
        var dest = Path.Combine(root, ServerTail);
        // Una copia que espera arrancar o que está apagada no se toca.
        var busy = Waiting(dest);
        if (busy != null) return Resp.Text(400, busy);
        // Solo las copias por detrás: una igual o más nueva no se toca nunca.
        if (!Outdated(dest)) return Resp.Text(400, "ChestGUI on this server is not older than the one of this editor.");
        var src = InstallSource;
        var have = ServerVersion(dest);   // lo que va a quedar en la copia de seguridad

        var offer = DllVersion(Path.Combine(src!, "ChestGUI.dll"));
        // The editor exe is replaced only where both sides have it. It never appears in added, so
        // it is not put on a server that lacks it.
        var changed = ProgramFiles
            .Concat(new[] { "ChestGUI-Editor.exe" })
            .Where(n =>
                File.Exists(Path.Combine(src!, n))
                && File.Exists(Path.Combine(dest, n)))
            .ToList();
        var added = ProgramFiles.Where(n => File.Exists(Path.Combine(src!, n)) && !File.Exists(Path.Combine(dest, n))).ToList();

        // Los ejemplos que este editor trae nuevos (defaults/) se añaden, sin tocar los que tienes.
        if (HasDefaults(src!))
            foreach (var f in Directory.EnumerateFiles(Path.Combine(src!, "defaults"), "*.json", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src!, f);
                // rel keeps its "defaults\" prefix, so the file lands in the same relative place.
                if (!File.Exists(Path.Combine(dest, rel))) added.Add(rel);
            }

        // El ChestGUI.dll de este editor se compara con el firmado para su versión antes de copiarlo.
        string signed;
        // Only a hash mismatch stops the update. A version missing from the channel, or an
        // unreachable channel, only changes the text in "signed".
        try
        {
            var sg = SignedDll(offer);
            if (sg is null) signed = $"Version {offer} is not on the signed update channel: not compared.";
            else if (Sha(Path.Combine(src!, "ChestGUI.dll")) != sg.Value.Sha)
                return Resp.Text(400, $"This editor's own ChestGUI.dll is not the signed {offer} release file. Nothing is copied: download ChestGUI again.");
            else signed = $"This editor's ChestGUI.dll is the signed {offer} release file.";
        }
        catch (Exception sx) { signed = $"Not compared with the signed release ({sx.Message})."; }

        // The plan is answered before the running and link checks, so it can be shown for a
        // running server and reports "running" itself.
        if (plan)
            return Resp.Json(200,
                new JsonObject
                {
                    ["dest"] = dest, ["from"] = src, ["have"] = have, ["offer"] = offer, ["running"] = Runs(root),
                    ["keep"] = "ChestGUI.dll.previous", ["signed"] = signed,
                    ["replace"] = new JsonArray(changed.Select(n => (JsonNode?)n).ToArray()),
                    ["add"] = new JsonArray(added.Select(n => (JsonNode?)n).ToArray()),
                }.ToJsonString());

        if (Runs(root))
            return Resp.Text(400, "This server is running. Stop it first: Windows keeps ChestGUI.dll locked while the server runs.");

        var linked = LinkedFolder(root);
        if (linked != null) return Resp.Text(400, "This folder is a link to another place, so the editor does not copy into it: " + linked);

        // Los ficheros que esta copia va a escribir o guardar no pueden estar en un enlace a otro sitio.
        foreach (var f in changed.Concat(added).Append("ChestGUI.dll.previous").Append("update.json").Append("PluginInfo.json.previous")
            .Select(f => Path.Combine(dest, f)))
        {
            var lk = LinkOnPath(root, f);
            if (lk != null)
                return Resp.Text(400, "A file or folder there is a link to another place, so the editor does not copy into it: " + lk);
        }

        // Un fichero que otro programa tiene abierto no se puede reemplazar: se comprueba antes de tocar nada.
        foreach (var n in changed)
        {
            try
            {
                // The stream is opened and closed at once only to learn whether the file is
                // locked. A lock ends the update with 409 before anything is written.
                using (new FileStream(Path.Combine(dest, n), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            catch (IOException)
            {
                return Resp.Text(409, n + " is in use on that server (is an editor or the server running from there?). Close it, then try again. Nothing was changed.");
            }
        }

        // Eight random hex chars keep each run's backup folder apart.
        var bakTmp = Path.Combine(dest, ".update-" + Guid.NewGuid().ToString("N")[..8]);
        var addedPaths = new List<string>();          // los ficheros nuevos ya escritos
        var movedNames = new List<string>();          // los ya apartados en bakTmp
        var previous = Path.Combine(dest, "ChestGUI.dll.previous");
        // Old contents are read before the try so rollback can put them back. Null means the file
        // did not exist, and rollback deletes it.
        var oldPrev = File.Exists(previous) ? File.ReadAllBytes(previous) : null;

        var upd = Path.Combine(dest, "update.json");
        var oldUpd = File.Exists(upd) ? File.ReadAllBytes(upd) : null;

        var infoPrevious = Path.Combine(dest, "PluginInfo.json.previous");
        var oldInfoPrevious = File.Exists(infoPrevious) ? File.ReadAllBytes(infoPrevious) : null;

        try
        {
            Directory.CreateDirectory(bakTmp);
            // oldDll holds the server's current ChestGUI.dll, read before the loop below can
            // overwrite it. It becomes ChestGUI.dll.previous, and its hash is recorded as
            // prevSha256.
            var oldDll = File.ReadAllBytes(Path.Combine(dest, "ChestGUI.dll"));
            SafeWrite(previous, oldDll);
            var info = Path.Combine(dest, "PluginInfo.json");
            if (File.Exists(info))
            {
                var infoText = File.ReadAllText(info);
                // If PluginInfoWith gives null, the unchanged text is kept.
                SafeWrite(infoPrevious, Encoding.UTF8.GetBytes(PluginInfoWith(infoText, have) ?? infoText));
            }

            foreach (var f in changed)
            {
                // The old file is copied into bakTmp before its name goes into movedNames, and the
                // name goes in before the overwrite. So rollback restores any file whose write may
                // have started, and a failed copy leaves the file untouched.
                File.Copy(Path.Combine(dest, f), Path.Combine(bakTmp, f));
                movedNames.Add(f);
                SafeWrite(Path.Combine(dest, f), File.ReadAllBytes(Path.Combine(src!, f)));
            }
            foreach (var rel in added)
            {
                var target = Path.Combine(dest, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                SafeWrite(target, File.ReadAllBytes(Path.Combine(src!, rel)));
                addedPaths.Add(target);
            }

            // The hash is taken from dest after copying, so it describes what actually landed.
            var dllSha = Sha(Path.Combine(dest, "ChestGUI.dll"));
            SafeWrite(upd,
                Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["v"] = offer, ["sha256"] = dllSha, ["from"] = have,
                    ["prevSha256"] = Convert.ToHexString(SHA256.HashData(oldDll)).ToLowerInvariant(), ["by"] = "editor",
                }.ToJsonString()));
        }
        catch (Exception e)
        {
            // Lo que se había escrito se pone como estaba y se borra lo que no existía.
            foreach (var f in movedNames)
                try { File.Copy(Path.Combine(bakTmp, f), Path.Combine(dest, f), true); } catch {}
            // Each undo step has its own try, so one failure does not stop the rest.
            foreach (var p in addedPaths) try { File.Delete(p); } catch {}
            try { if (oldPrev != null) File.WriteAllBytes(previous, oldPrev); else File.Delete(previous); } catch {}
            try { if (oldUpd != null) File.WriteAllBytes(upd, oldUpd); else File.Delete(upd); } catch {}
            try { if (oldInfoPrevious != null) File.WriteAllBytes(infoPrevious, oldInfoPrevious); else File.Delete(infoPrevious); } catch {}
            try { Directory.Delete(bakTmp, true); } catch {}
            return Resp.Text(500, "Nothing was changed: " + e.Message);
        }

        // bakTmp is removed only after success, and a failed delete does not fail the update.
        try { Directory.Delete(bakTmp, true); } catch {}
        return Resp.Json(200, new JsonObject { ["server"] = RowOf(root), ["kept"] = "ChestGUI.dll.previous" }.ToJsonString());
    }

    // Los ficheros SUYOS de un plugin en disco (programas, config y ejemplos), para poder
    // comprobar que una copia es casi la otra.
    private static List<string> PluginFiles(string src)
    {
        if (src == null) return new List<string>();
        // With a defaults folder, config and examples come from there, while program files always
        // come from src. license.json is listed even when absent.
        var def = HasDefaults(src) ? Path.Combine(src, "defaults") : src;
        var f = ProgramFiles.Where(n => File.Exists(Path.Combine(src, n))).ToList();
        if (File.Exists(Path.Combine(def, "config.json"))) f.Add("config.json");
        var ex = Path.Combine(def, "examples");
        // Only top-level json files count, and they are always named under "examples\".
        if (Directory.Exists(ex)) f.AddRange(Directory.EnumerateFiles(ex, "*.json").Select(x => @"examples\" + Path.GetFileName(x)));
        f.Add("license.json");
        return f;
    }

    // Lo que el canal sirve para una versión y un fichero, o null si no lo tiene. Se prueban
    // los sitios del canal en orden; si ninguno responde, falla.
    private static byte[]? ChannelGet(string? v, string file)
    {
        if (ChannelTest is not null) return ChannelTest(v, file);
        foreach (var channel in Channel)
        {
            try
            {
                using var r = ChannelHttp.GetAsync(channel + "/v1/release/" + v + "/" + file).GetAwaiter().GetResult();
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return null;   // No hay esta copia en este canal: no recaer en el otro
                if (r.IsSuccessStatusCode) return r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            catch { }
        }
        throw new Exception("the update channel cannot be reached");
    }

    // Lo que promete la firma de una versión del plugin; una versión sin manifiesto firmado,
    // o el manifiesto de otra, es null, y la comparación con él no se hace.
    internal static (string Sha, long Size)? SignedDll(string? v)
    {
        var man = ChannelGet(v, "manifest.json");
        if (man is null) return null;
        var j = JsonNode.Parse(man);
        var body = (string?)j?["p"];
        var sig  = (string?)j?["s"];
        if (body is null || sig is null) return null;
        using var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            // La llave que va en el código: X es su primera mitad, Y, la segunda.
            Q = new ECPoint { X = ReleasePub[..32], Y = ReleasePub[32..] },
        });
        // The signature is checked over the exact UTF-8 bytes of the "p" string and must be raw
        // r||s (64 bytes for P-256). The body is parsed only after it verifies.
        if (!ec.VerifyData(Encoding.UTF8.GetBytes(body), Convert.FromBase64String(sig), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return null;
        var b = JsonNode.Parse(body);
        // A validly signed manifest that names another version is rejected, so a release's
        // manifest served under a different version path gives null.
        if ((string?)b?["v"] != v) return null;
        var sha = (string?)b?["sha256"];
        if (sha is null || sha.Length != 64) return null;
        // The hash is lowercased to match Sha(). A manifest without "size" gives -1.
        return (sha.ToLowerInvariant(), (long?)b?["size"] ?? -1);
    }

    // La versión que dice el propio fichero: un texto x.y.z entre ceros. Si salen varias
    // distintas, o ninguna, no se sabe ("").
    internal static string DllVersion(string file)
    {
        try
        {
            // Latin1 maps every byte to one char, so any binary decodes without error. The number
            // needs a NUL on both sides: "\0" + "12.2.2" + "\0" gives "12.2.2".
            var hits = Regex.Matches(Encoding.Latin1.GetString(File.ReadAllBytes(file)), @"\x00(\d+\.\d+\.\d+)\x00").Select(m => m.Groups[1].Value).Distinct().ToList();
            return hits.Count == 1 ? hits[0] : "";
        }
        catch { return ""; }
    }

    private static string Sha(string file)
    {
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // Lo mínimo para que el servidor no llegue a tumbarse al arrancar: un DLL de cabeza MZ y uno con datos, no puesto a 0 a medias.
    private static bool LooksLikeProgram(string file)
    {
        try
        {
            // An empty file is never a program. A non-empty file that isn't .dll or .exe passes
            // without the MZ check.
            if (new FileInfo(file).Length == 0) return false;
            if (!file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return true;
            using var fs = File.OpenRead(file);
            return fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A;
        }
        catch { return false; }
    }

    // Qué le pasa a un fichero de una copia: missing, empty, damaged u ok.
    private static string StateOf(string file)
        => !File.Exists(file) ? "missing" : new FileInfo(file).Length == 0 ? "empty" : LooksLikeProgram(file) ? "ok" : "damaged";

    // Las demás raíces de servers que el editor conoce (las encontradas, la abierta y las de
    // la lista), sin la propia: de dónde se compara o se copia cuando falta un fichero.
    private IEnumerable<string> PeerRoots(string root)
        => _found.Concat(new[] { _plugin }
                .Concat(LoadList().Select(x => x.Path))
                .Where(p => p != null)
                .Select(p => RootOf(p!))
                .Where(r => r != null)
                .Select(r => r!))
            .Where(r => !string.Equals(r, root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(r))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    // Compara los ficheros suyos de un server con las demás copias de la máquina y dice de
    // dónde se toma lo que falta o está mal: de una copia de la misma versión si la hay, si no
    // de la primera copia completa.
    private VPart CheckCopied(string id, string root, string[] files, string mainRel)
    {
        var pd = Path.Combine(root, Win64Tail);
        var dllPath = Path.Combine(pd, mainRel);
        // "" when the server's own dll is not ok, so no peer can count as the same version.
        var own = StateOf(dllPath) == "ok" ? Sha(dllPath) : "";   // lo que tiene esta copia (o no)
        string? source = null;
        var homeRoot = MainRoot();
        // Primero la raíz del server abierto, luego las demás por orden de nombre.
        foreach (var r in PeerRoots(root).OrderBy(r => !string.Equals(r, homeRoot, StringComparison.OrdinalIgnoreCase)).ThenBy(r => r, StringComparer.OrdinalIgnoreCase))
        {
            var s = Path.Combine(r, Win64Tail);
            // A peer with any file not ok is never used as the source.
            if (files.Any(x => StateOf(Path.Combine(s, x)) != "ok")) continue;
            // Una copia completa de la misma versión que esta gana a todas las demás.
            if (own.Length > 0 && Sha(Path.Combine(s, mainRel)) == own) { source = r; break; }
            // The first complete peer is kept, and is replaced only by one whose main dll hash
            // equals own.
            source ??= r;
        }
        bool same = source != null && own.Length > 0 && Sha(Path.Combine(source, Win64Tail, mainRel)) == own;
        // Shows SessionOf's value when it is non-empty, otherwise the root.
        string? hostPath = source != null ? SessionOf(source) is { Length: > 0 } host ? host : source : null;
        var checkedFiles = new List<VFile>();
        foreach (var x in files)
        {
            var st = StateOf(Path.Combine(pd, x));
            // "different" is given only against the same version, since another version's files
            // are expected to differ.
            if (st == "ok" && source != null && same && Sha(Path.Combine(pd, x)) != Sha(Path.Combine(source, Win64Tail, x))) st = "different";
            // A source path is given only for files that are not ok.
            checkedFiles.Add(new VFile(x, st, st == "ok" || source == null ? null : Path.Combine(source, Win64Tail, x), st == "ok" ? null : hostPath));
        }
        var detail = source == null
            ? "No other server on this PC has a good copy to compare with."
            : same ? "Compared with " + hostPath + " (the same version)."
            : own.Length == 0
                ? "Its own " + Path.GetFileName(mainRel) + " is missing or damaged, so its version is not known: the files come from " + hostPath + "."
                : "Compared with " + hostPath + " (another version: only missing or damaged files are offered).";
        return new VPart(id, "", detail, checkedFiles);
    }
}
