using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ChestGUIEditorHost;

internal sealed partial class Backend
{
	/// <summary>
	/// Routes every server, profile, licence and publish request by path. An unknown path falls
	/// through to 404.
	/// </summary>
	private Resp Servers(string method, string path, byte[] body)
	{
		var saved = LoadList();
		if (path == "/api/profiles")
		{
			// With no profile store yet, an empty store is returned, so the page always gets both
			// keys.
			if (method == "GET") return Resp.Json(200, File.Exists(ProfilesFile) ? File.ReadAllText(ProfilesFile) : "{\"profiles\":{},\"assign\":{}}");
			if (body.Length > ProfilesMax) return Resp.Text(413, "the profiles are larger than 8 MB");
			JsonNode node; try { node = JsonNode.Parse(Encoding.UTF8.GetString(body)); } catch { node = null; }
			// Only an object with a "profiles" key is stored. The raw body is written unchanged,
			// not the parsed node.
			if (node is not JsonObject o || !o.ContainsKey("profiles")) return Resp.Text(400, "not a profile store");
			Directory.CreateDirectory(_programData); AtomicWrite(ProfilesFile, body);
			return new Resp(204, "text/plain; charset=utf-8", []);
		}
		if (path == "/api/servers" && method == "GET")
			return Resp.Json(200, new JsonObject
			{
				["here"] = Describe(_plugin, true), ["servers"] = ServersArray(saved), ["editor"] = EditorVersion,
			}.ToJsonString());
		// An empty body leaves doc null, so every doc?[...] read below falls back to its default.
		var doc = body.Length == 0 ? null : JsonNode.Parse(Encoding.UTF8.GetString(body));
		if (path == "/api/servers/find")
		{
			if (doc?["paths"] is JsonArray given)
			{
				var picked = given.Select(x => Norm((string)x ?? "")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				return picked.Count == 0 || picked.Any(p => !IsPluginDir(p)) ? Resp.Text(400, NotPluginDir) : AddFound(picked);
			}
			// Folders found on disk and listed servers that scan as installed are merged, with
			// duplicates differing only in case dropped.
			var found = FindServers().Concat(ScanServers(saved).Where(r => (bool)r["installed"]).Select(r => (string)r["path"])).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if ((bool?)doc?["look"] != true) return AddFound(found); // Asked again: find what is actually there, without the servers already kept
			var listed = new HashSet<string>(LoadList().Select(s => s.Path), StringComparer.OrdinalIgnoreCase);
			return Resp.Json(200, new JsonObject { ["found"] = new JsonArray([.. found.Where(p => !listed.Contains(p)).Select(p => Describe(p, false))]) }.ToJsonString());
		}
		if (path == "/api/servers/scan") return Resp.Json(200, new JsonObject { ["candidates"] = ScanServers(saved), ["truncated"] = false }.ToJsonString());
		if (path == "/api/servers/add")
		{
			var picked = Norm((string)doc?["path"] ?? "");
			string name = null;
			// The first of these three that is a plugin folder wins: the folder itself, then the
			// server tail, then the full plugin path under a server root.
			foreach (var step in new[] { "", ServerTail, "Binaries\\Win64\\ArkApi\\Plugins\\ChestGUI" }) // A default install is handed to "Select your ARK server folder", which is the root
			{
				var asked = step.Length == 0 ? picked : Norm(Path.Combine(picked ?? "", step));
				if (IsPluginDir(asked))
				{
					name = asked;
					break;
				}
			}
			if (!IsPluginDir(name)) return Resp.Text(400, NotPluginDir);
			if (string.Equals(name, _plugin, StringComparison.OrdinalIgnoreCase)) return Resp.Text(400, "This is the server the editor is already open on.");
			// Adding a server already on the list changes nothing and still answers with the list.
			if (!saved.Any(s => string.Equals(s.Path, name, StringComparison.OrdinalIgnoreCase))) { saved.Add(new Server(name, true)); SaveList(saved); }
			return Resp.Json(200, new JsonObject { ["servers"] = ServersArray(saved) }.ToJsonString());
		}
		if (path == "/api/servers/set")
		{
			var name = Norm((string)doc?["path"] ?? "");
			bool remove = (bool?)doc?["remove"] == true, include = (bool?)doc?["include"] == true;
			var kept = new List<Server>();
			// With remove, the matching entry is dropped. Otherwise only its include flag changes.
			// A path that is not listed leaves the list as it was.
			foreach (var s in saved) { bool same = string.Equals(s.Path, name, StringComparison.OrdinalIgnoreCase); if (!(remove && same)) kept.Add(same ? s with { Include = include } : s); }
			SaveList(kept);
			return Resp.Json(200, new JsonObject { ["servers"] = ServersArray(kept) }.ToJsonString());
		}
		// The editor's own folder is never stored in the list, but it is added here so read,
		// command, stage and power can reach it.
		var known = new HashSet<string>(saved.Select(s => s.Path).Append(_plugin), StringComparer.OrdinalIgnoreCase);
		if (path == "/api/license/remove")
		{
			var files = new List<string>();
			var removable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var p in known)
			{
				foreach (var f in new[] { "license.json", "license.last" })
				{
					var asked = Path.Combine(p, f);
					if (File.Exists(asked))
					{
						files.Add(asked);
						// The other licence files, including cluster and shared ones, are deleted.
						if (f == "license.json") removable.Add(asked); // This one is emptied rather than deleted
					}
				}
				try
				{
					var status = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(p, "status.json")))?["cluster"];
					if (status is { Length: > 0 } && ClusterOk(status))
					{
						var f = Path.Combine(status, "license.json");
						// Servers sharing a cluster point at the same file, so it is listed once.
						if (File.Exists(f) && !files.Contains(f, StringComparer.OrdinalIgnoreCase)) files.Add(f);
					}
				} catch { }
			}
			// Cluster sharing can keep it above every listed server
			var shared = Path.Combine(_programData, "license.json");
			if (File.Exists(shared)) files.Add(shared);
			// A dry run returns the same file list without touching anything.
			if ((bool?)doc?["dryRun"] != true)
			{
				foreach (var f in files)
					try { if (removable.Contains(f)) File.WriteAllText(f, "{}\n"); else File.Delete(f); }
					catch { }
				// Every server with a status file is asked to check its license again
				foreach (var p in known)
					try { if (File.Exists(Path.Combine(p, "status.json"))) File.WriteAllText(Path.Combine(p, "control.json"), "{\"id\":\"editor-license-" + DateTime.UtcNow.Ticks + "\",\"command\":\"license\"}"); }
					catch { }
			}
			return Resp.Json(200, new JsonObject { ["files"] = new JsonArray([.. files.Select(f => (JsonNode)f)]) }.ToJsonString());
		}
		if (path == "/api/servers/read")
		{
			var name = Norm((string)doc?["path"] ?? "");
			if (name is null || !known.Contains(name)) return Resp.Text(403, "not a server of the list");
			// Any file value other than permissions.json reads the config, which may be the shared
			// cluster copy.
			var target = (string)doc?["file"] == "permissions.json" ? Path.Combine(name, "permissions.json") : ConfigTarget(name);
			return Resp.Json(200, new JsonObject { ["path"] = name, ["target"] = target, ["config"] = File.Exists(target) ? File.ReadAllText(target) : "" }.ToJsonString());
		}
		if (path == "/api/servers/roster")
		{
			// Every cluster behind a plugin folder on the list
			var rosters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var p in known)
				try
				{
					var cluster = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(p, "status.json")))?["cluster"];
					if (cluster is { Length: > 0 })
					{
						var r = Norm(Path.Combine(cluster, "roster"));
						if (r is not null) rosters.Add(r);
					}
				}
				catch { }
			var files = new JsonArray();
			var problems = new JsonArray();
			// At most 64 files are read per roster folder. Files over 16 MB are reported, not
			// parsed.
			foreach (var roster in rosters.Where(Directory.Exists))
				foreach (var f in Directory.EnumerateFiles(roster, "*.json").Take(64))
					if (new FileInfo(f).Length > 16 * 1024 * 1024) problems.Add(Path.GetFileName(f) + ": too large");
					else
						try { files.Add(JsonNode.Parse(File.ReadAllText(f))); }
						catch { problems.Add(Path.GetFileName(f) + ": not readable"); }
			return Resp.Json(200, new JsonObject { ["maps"] = files, ["problems"] = problems }.ToJsonString());
		}
		if (path == "/api/servers/command")
		{
			var name = Norm((string)doc?["path"] ?? "");
			var command = (string)doc?["command"] ?? "";
			if (name is null || !known.Contains(name)) return Resp.Text(403, "not a server of the list");
			// Only a fixed set of commands is passed on
			if (!Regex.IsMatch(command,
					@"^(perms ((add|remove) [0-9a-f]{32} [A-Za-z0-9_.-]{1,64}|list)|update (check|install|rollback)|passive (on|off|keep))\z"))
				return Resp.Text(400, "only a group change of one player, an update or the on/off switch");
			// A command written less than 10 seconds ago is taken as not yet read, so it is not
			// overwritten.
			if (Unread(name)) return Resp.Text(409, "this server still reads the command before");
			var id = "editor-" + DateTime.UtcNow.Ticks;
			NoLink(Path.Combine(name, "control.json")); // The server reads the file itself; a path pointing away of this folder is not that file
			File.WriteAllText(Path.Combine(name, "control.json"), new JsonObject { ["id"] = id, ["command"] = command }.ToJsonString(), new UTF8Encoding(false));
			return Resp.Json(200, new JsonObject { ["id"] = id }.ToJsonString());
		}
		if (path == "/api/servers/stage")
		{
			var name = Norm((string)doc?["path"] ?? "");
			if (name is null || !known.Contains(name)) return Resp.Text(403, "not a server of the list");
			return Stage(name, doc);
		}
		if (path == "/api/servers/power")
		{
			var name = Norm((string)doc?["path"] ?? "");
			if (name is null || !known.Contains(name)) return Resp.Text(403, "not a server of the list");
			var dll = Path.Combine(name, "ChestGUI.dll");
			var off = dll + ".off";
			var staged = dll + ".ArkApi";
			var stagedOff = staged + ".off";
			var switchFile = Path.Combine(name, "passive.json");
			NoLink(switchFile); // The switch is part of the same disable, so it must not resolve away of the folder either
			// Keeping the switch only marks it acknowledged
			if ((bool?)doc?["keep"] == true)
			{
				if (ReadSwitch(name) is not JsonObject kept) return Resp.Text(409, "there is no switch to keep");
				kept["ack"] = true;
				AtomicWrite(switchFile, Encoding.UTF8.GetBytes(kept.ToJsonString()));
				return Resp.Json(200, new JsonObject { ["server"] = Describe(name, false) }.ToJsonString());
			}
			var on = (bool?)doc?["on"] == true;
			// Nothing is renamed while the module is loaded.
			if (DllBusy(dll))
				return Resp.Text(409, "ChestGUI is loaded by the running server: it is switched through ChestGUI itself while it runs");
			// Two module files at once: refuse rather than pick a winner
			if (File.Exists(dll) && File.Exists(off))
				return Resp.Text(409, "both ChestGUI.dll and ChestGUI.dll.off are in the folder: remove the older one by hand, then try again");
			try
			{
				if (!on)
				{
					// Bring the whole module down: dll, dll.ArkApi, and the switch file marked acknowledged
					if (File.Exists(staged)) File.Move(staged, stagedOff, true);
					// No overwrite is needed: the check above ensures ChestGUI.dll.off is absent.
					if (File.Exists(dll)) File.Move(dll, off);
					AtomicWrite(switchFile, Encoding.UTF8.GetBytes(new JsonObject { ["why"] = "admin", ["version"] = "", ["note"] = "turned off in the editor", ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["ack"] = true }.ToJsonString()));
				}
				else
				{
					// Put it back: dll.off to dll, dll.ArkApi.off to dll.ArkApi, and the switch file taken away
					if (File.Exists(off)) File.Move(off, dll);
					// An existing dll.ArkApi is kept; the .off copy is restored only into an empty
					// place.
					if (File.Exists(stagedOff) && !File.Exists(staged)) File.Move(stagedOff, staged);
					if (File.Exists(switchFile)) File.Delete(switchFile);
				}
			}
			catch (Exception e) { return Resp.Text(500, "could not switch ChestGUI " + (on ? "on" : "off") + ": " + e.Message); }
			return Resp.Json(200, new JsonObject { ["server"] = Describe(name, false) }.ToJsonString());
		}
		if (path == "/api/publish")
		{
			var config = (string)doc?["config"] ?? "";
			// A config is written only when it starts with '{' after whitespace. A reload alone
			// needs no config.
			var fill = config.TrimStart().StartsWith('{');
			var nudge = (bool?)doc?["reload"] == true;
			if (!fill && !nudge) return Resp.Text(400, "not a config");
			var asked = doc?["paths"] as JsonArray;
			// Without explicit paths, only included servers are used. Paths outside the known set
			// are dropped without an error.
			var names = (asked is null ? saved.Where(s => s.Include).Select(s => s.Path) : asked.Select(x => Norm((string)x ?? ""))).Where(x => x is not null && known.Contains(x)).ToList();
			var results = new JsonArray();
			// With two servers sharing one cluster config, Add returns false for the second, so
			// there is one backup and one write.
			var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // A shared config is written once, not once per server
			foreach (var name in names)
			{
				try
				{
					if (!IsPluginDir(name)) throw new Exception("the folder is gone");
					var target = ConfigTarget(name);
					NoLink(target); // A symlink dressed as a config is followed by the write, so a path pointing away of this folder is not that file
					NoLink(Path.Combine(name, "control.json"));
					if (fill && written.Add(target))
					{
						BackupOnce(Path.GetDirectoryName(target), target);
						AtomicWrite(target, Encoding.UTF8.GetBytes(config));
					}
					// The config is still written. Only the reload request is held back, and the
					// result reports waits.
					var waits = nudge && Unread(name); // One still reading a command is not asked again
					var reload = "";
					if (nudge && !waits)
					{
						reload = "editor-reload-" + DateTime.UtcNow.Ticks; // Different on every send, so one that is read again enters the queue again
						File.WriteAllText(Path.Combine(name, "control.json"), "{\"id\":\"" + reload + "\",\"command\":\"reload\"}");
					}
					results.Add(new JsonObject { ["path"] = name, ["ok"] = true, ["error"] = "", ["target"] = target, ["waits"] = waits, ["reloadId"] = reload });
				}
				catch (Exception e) { results.Add(new JsonObject { ["path"] = name, ["ok"] = false, ["error"] = e.Message, ["target"] = "" }); }
			}
			return Resp.Json(200, new JsonObject { ["results"] = results }.ToJsonString());
		}
		return Resp.Text(404, "not found");
	}

	private static bool Unread(string plugin)
	{
		var control = new FileInfo(Path.Combine(plugin, "control.json"));
		// For example, a file written 7 seconds ago counts as unread, and one written 11 seconds
		// ago does not.
		return control.Exists && DateTime.UtcNow - control.LastWriteTimeUtc < TimeSpan.FromSeconds(10);
	}

	private Resp AddFound(List<string> paths)
	{
		// Load, add and save stay together under the gate so two finds cannot overwrite each
		// other's additions.
		lock (_gate)
		{
			var saved = LoadList();
			var add = paths.Where(p => !string.Equals(p, _plugin, StringComparison.OrdinalIgnoreCase) && !saved.Any(s => string.Equals(s.Path, p, StringComparison.OrdinalIgnoreCase))).ToList();
			var cluster = (string)Describe(_plugin, true)["cluster"] ?? "";
			// A new server starts included only when the editor's own server has a cluster and the
			// new one reports the same cluster.
			foreach (var p in add) saved.Add(new Server(p, cluster.Length > 0 && string.Equals((string)Describe(p, false)["cluster"], cluster, StringComparison.OrdinalIgnoreCase)));
			SaveList(saved);
			return Resp.Json(200, new JsonObject { ["added"] = add.Count, ["servers"] = ServersArray(saved) }.ToJsonString());
		}
	}

	private string ListFile => Path.Combine(_programData, "editor-servers.json");
	private string ProfilesFile => Path.Combine(_programData, "profiles.json");

	// A config shared in the cluster folder replaces the server's copy, so that is the file the editor writes.
	private static string ConfigTarget(string p)
	{
		try
		{
			var status = JsonNode.Parse(File.ReadAllText(Path.Combine(p, "status.json")));
			var cluster = (string)status?["cluster"];
			// The shared copy is used only when the status asks for it and the cluster path passes
			// ClusterOk. Any read or parse failure falls back to the local config.
			if ((bool?)status?["sharedConfig"] is true && ClusterOk(cluster)) return Path.Combine(cluster, "config.json");
		}
		catch { }
		return Path.Combine(p, "config.json");
	}

	private static List<Server> ReadList(string programData)
	{
		var list = new List<Server>();
		try
		{
			var file = Path.Combine(programData, "editor-servers.json");
			if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["servers"] is JsonArray a)
				foreach (var item in a)
				{
					var p = Norm((string)item?["path"] ?? "");
					// Entries whose path does not normalize are skipped. A missing include means
					// excluded.
					if (p is not null) list.Add(new Server(p, (bool?)item?["include"] == true));
				}
		}
		catch { }
		return list;
	}

	private List<Server> LoadList()
	{
		var mine = Norm(_plugin ?? "");
		// The editor's own folder is removed even if it was stored.
		var list = ReadList(_programData).Where(s => !string.Equals(s.Path, mine, StringComparison.OrdinalIgnoreCase)).ToList();
		string home = null;
		try { home = Norm((string)JsonNode.Parse(File.ReadAllText(HomeFile))?["home"] ?? ""); } catch { }
		// The home server goes first, excluded by default, and only when it is a plugin folder
		// that is neither the editor's own nor already listed.
		if (home is not null && IsPluginDir(home) && !string.Equals(home, mine, StringComparison.OrdinalIgnoreCase) && !list.Any(s => string.Equals(s.Path, home, StringComparison.OrdinalIgnoreCase))) list.Insert(0, new Server(home, false));
		return list;
	}
}
