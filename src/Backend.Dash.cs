using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace ChestGUIEditorHost;

internal sealed partial class Backend
{
	/// <summary>
	/// The dashboard's actions: find servers, link one, install or update ChestGUI there, check and
	/// restore its files, and tidy this editor's own copies.
	/// </summary>
	private Resp Dash(string path, byte[] body)
	{
		// An empty body leaves doc null, so every doc?[...] read below falls back to its default.
		var doc = body.Length == 0 ? null : JsonNode.Parse(Encoding.UTF8.GetString(body));
		// A root sent by the page must be a server this editor found or already knows.
		var root = Norm((string)doc?["root"] ?? "");
		if (path is "/api/install" or "/api/verify" && (root is null || !IsRoot(root) || IsUnclaimed(root)))
			return Resp.Text(403, "not a server the editor found");
		if (path == "/api/discover")
		{
			bool everywhere = (bool?)doc?["everywhere"] == true;
			var hunt = new Hunt { Budget = everywhere ? 100000 : 20000, Seconds = everywhere ? 120 : 20 };
			Walk(hunt, NearStarts());
			if (everywhere) Walk(hunt, MachineStarts().Select(s => (s, 4)));
			lock (_gate) _found.UnionWith(hunt.Roots);
			var rows = hunt.Roots.Order(StringComparer.OrdinalIgnoreCase).Select(r => (JsonNode)RowOf(r));
			return Resp.Json(200, new JsonObject { ["servers"] = new JsonArray([.. rows]), ["truncated"] = hunt.Truncated }.ToJsonString());
		}
		if (path == "/api/link")
		{
			var picked = Norm((string)doc?["path"] ?? "");
			// The plugin folder itself, or the server root it lies under, as /api/servers/add takes it.
			var p = new[] { "", ServerTail, "Binaries\\Win64\\ArkApi\\Plugins\\ChestGUI" }.Select(step => Norm(Path.Combine(picked ?? "", step))).FirstOrDefault(IsPluginDir);
			if (p is null) return Resp.Text(400, NotPluginDir);
			SetHome(p);
			return Resp.Json(200, new JsonObject { ["path"] = p }.ToJsonString());
		}
		if (path == "/api/home")
		{
			SetHome(_plugin!);
			return Resp.Json(200, new JsonObject { ["home"] = _plugin }.ToJsonString());
		}
		if (path == "/api/install")
		{
			if (InstallSource is null) return Resp.Text(409, "This editor has no ChestGUI of its own to install.");
			bool plan = (bool?)doc?["plan"] == true;
			var dest = Path.Combine(root!, ServerTail);
			if (IsPluginDir(dest)) return UpdateChestGUI(root!, plan);
			var parts = PartsFor(root!);
			if (doc?["parts"] is JsonArray ids) parts = parts.Where(p => ids.Any(x => (string)x == p.Id)).ToList();
			if (plan)
				return Resp.Json(200, new JsonObject
				{
					["dest"] = dest, ["from"] = InstallSource, ["running"] = Runs(root!),
					["add"] = new JsonArray([.. PluginFiles(InstallSource).Select(n => (JsonNode)n)]),
					["parts"] = new JsonArray([.. parts.Select(p => (JsonNode)new JsonObject
					{
						["id"] = p.Id, ["from"] = p.From, ["files"] = new JsonArray([.. p.Files.Select(f => (JsonNode)f.Rel)]),
					})]),
				}.ToJsonString());
			if (Runs(root!))
				return Resp.Text(400, "This server is running. Stop it first: Windows keeps ChestGUI.dll locked while the server runs.");
			var linked = LinkedFolder(root!);
			if (linked != null) return Resp.Text(400, "This folder is a link to another place, so the editor does not copy into it: " + linked);
			var made = new List<string>();
			try
			{
				CopyPlugin(InstallSource, dest, (bool?)doc?["editor"] == true, made);
				foreach (var part in parts)
					foreach (var f in part.Files) CopyPart(f, Path.Combine(root!, Win64Tail, f.Rel), made);
			}
			catch (Exception e) { return Undo(made, e); }
			return Resp.Json(200, new JsonObject { ["server"] = RowOf(root!), ["made"] = made.Count }.ToJsonString());
		}
		if (path == "/api/verify")
		{
			if (doc?["restore"] is JsonArray restore) return RestoreFiles(root!, restore.Select(x => (string)x!).ToList());
			return Resp.Json(200, new JsonObject { ["server"] = VerifyAsJson(root!) }.ToJsonString());
		}
		if (path == "/api/old-copy")
		{
			var asked = Norm((string)doc?["path"] ?? "");
			var copy = OldCopies().FirstOrDefault(x => string.Equals(x.folder, asked, StringComparison.OrdinalIgnoreCase));
			if (copy.folder is null) return Resp.Text(400, "This is not an older copy of the editor.");
			// The marker OldCopies skips; a copy of unknown version is marked with today's date.
			var moved = copy.folder + " (old " + (copy.version.Length > 0 ? copy.version : DateTime.Now.ToString("yyyy-MM-dd")) + ")";
			Directory.Move(copy.folder, moved);
			return Resp.Json(200, new JsonObject
			{
				["path"] = moved,
				["oldCopies"] = new JsonArray(OldCopies().Select(x => (JsonNode?)new JsonObject { ["path"] = x.folder, ["version"] = x.version }).ToArray()),
			}.ToJsonString());
		}
		if (path == "/api/fix-place")
		{
			var misplaced = Misplaced();
			if (misplaced is null) return Resp.Text(409, "This editor is already in its place.");
			var place = PlaceFor(misplaced);
			if (IsPluginDir(place)) return Resp.Text(409, "There is a ChestGUI in its place already: " + place);
			if (Relaunch is null || ExePath is null) return Resp.Text(501, "this editor cannot restart itself here");
			var made = new List<string>();
			try { CopyTree(misplaced, place, made); }
			catch (Exception e) { return Undo(made, e); }
			// The copy in its place starts with --moved-from and removes this one (MovedCleanup).
			Relaunch(Path.Combine(place, Path.GetFileName(ExePath)), misplaced);
			return Resp.Json(200, new JsonObject { ["restarting"] = true, ["path"] = place }.ToJsonString());
		}
		if (path == "/api/shortcut")
		{
			if (ShortcutMaker is null || ExePath is null) return Resp.Text(501, "no shortcut can be made here");
			return Resp.Json(200, new JsonObject { ["path"] = ShortcutMaker(ExePath) }.ToJsonString());
		}
		if (path == "/api/vcredist")
		{
			if (VcTest?.Invoke() ?? HasVcRuntime()) return Resp.Json(200, new JsonObject { ["vcRuntime"] = true }.ToJsonString());
			if (VcInstallTest is null && WingetPath() is null)
				return Resp.Text(409, "winget is not on this PC: install the Microsoft Visual C++ x64 runtime by hand.");
			// One install at a time.
			if (Interlocked.Exchange(ref _vcBusy, 1) == 1) return Resp.Text(409, "the runtime is being installed already");
			try
			{
				int code = VcInstallTest?.Invoke() ?? RunWinget();
				return Resp.Json(200, new JsonObject { ["exitCode"] = code, ["vcRuntime"] = VcTest?.Invoke() ?? HasVcRuntime() }.ToJsonString());
			}
			finally { Interlocked.Exchange(ref _vcBusy, 0); }
		}
		return Resp.Text(404, "not found");
	}

	// A copy that failed part way: every file it made goes again.
	private static Resp Undo(List<string> made, Exception e)
	{
		foreach (var f in made) try { File.Delete(f); } catch { }
		return Resp.Text(500, "Nothing was changed: " + e.Message);
	}

	// One walk for server roots, bounded in folders and in time.
	private sealed class Hunt
	{
		public int Budget;
		public readonly Stopwatch Clock = Stopwatch.StartNew();
		public double Seconds;
		public bool Truncated;
		public readonly Dictionary<string, int> Seen = new(StringComparer.OrdinalIgnoreCase);
		public readonly List<string> Roots = new();
	}

	// One part a server lacks, the server root it is taken from, and its files.
	private sealed record Part(string Id, string From, List<PartFile> Files);

	// What PartsFor orders the other servers by, and where it collects the parts.
	private sealed class PartsBuilder
	{
		public string root, main, Cluster;
		public Backend Owner;
		public List<Part> res;
		public List<string> from;

		public bool IsOtherExistingRoot(string r) => !string.Equals(r, root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(r);
		public bool IsNotMainRoot(string r) => !string.Equals(r, main, StringComparison.OrdinalIgnoreCase);
		public bool IsOtherCluster(string r) => Owner.ClusterOfRoot(r) != Cluster;
		public bool IsOtherBuild(string r) => Build(r) != Build(root);

		// The first server that has the part gives it; none gives nothing.
		public void AddFirstFound(string id, Func<string, List<PartFile>> files)
		{
			foreach (var r in from)
				if (files(r) is { Count: > 0 } list) { res.Add(new Part(id, r, list)); return; }
		}
	}

	// A refusal with the status the page gets.
	private sealed class RelErr(int code, string message) : Exception(message)
	{
		public int Code { get; } = code;
	}
}
