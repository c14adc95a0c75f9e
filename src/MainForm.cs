using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ChestGUIEditorHost;

// The editor window: a locked-down WebView2 that serves the embedded editor and its
// API from a local origin. The CoreWebView2Settings (devtools off, context menus off,
// accelerator keys off, host objects off) govern what the editor can do there.
internal sealed class MainForm : Form
{
    const string Origin = "https://chestgui.local";

    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly AssetStore _assets;
    readonly Backend _backend;
    internal static bool ForceClose; // set when the window must close without asking the editor

    // Set once the editor agreed to close (or asked to), so the next close goes through.
    // Every close except a Windows shutdown asks the editor first via CUI.closeAsk.
    bool _closeOk;

    // True after a restart, so this run waits briefly for the previous instance to
    // release the WebView2 data folder.
    internal static bool AfterRestart;

    LocalServer? _server; // the built-in-browser fallback, local origin

    public MainForm(AssetStore assets, Backend backend, string version)
    {
        _assets = assets;
        _backend = backend;
        Text = "ChestGUI Editor " + version;
        try
        {
            using var s = typeof(MainForm).Assembly.GetManifestResourceStream("ChestGUI.ico");
            if (s != null) Icon = new Icon(s); // the embedded editor icon, on hosts that ship the ico
        }
        catch { }

        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);
        Size = new Size(1360, 860);
        BackColor = Color.FromArgb(15, 18, 24);
        Controls.Add(_web);
        // Startup waits for Shown so the fallback controls and the message box have a visible
        // window to belong to.
        Shown += async (_, _) => await StartAsync();
        FormClosing += OnClosing;
    }

    /// <summary>
    /// The handler must set e.Cancel before its first await, because FormClosing reads Cancel as
    /// soon as the handler returns at that await. The real close comes later through
    /// BeginInvoke(Close), which runs this handler again with _closeOk set.
    /// </summary>
    async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // With no engine or only the placeholder page, there is no editor to ask, so the window
        // closes at once. RuntimeMissing relies on this when it calls Close.
        if (ForceClose || _closeOk || e.CloseReason == CloseReason.WindowsShutDown
            || _web.CoreWebView2 == null || _assets.IsPlaceholder) return;
        e.Cancel = true; // held while the editor decides
        string r;
        try { r = await _web.CoreWebView2.ExecuteScriptAsync("window.CUI && CUI.closeAsk ? CUI.closeAsk() : 'close'"); }
        catch { r = "\"close\""; } // an unanswerable editor never traps the window
        // ExecuteScriptAsync returns JSON, so the reply 'close' arrives as "\"close\"". Any other
        // reply leaves the window open, and the editor can still close it later through
        // window.close().
        if (r.Contains("close")) { _closeOk = true; BeginInvoke(new Action(Close)); }
    }

    const string PlaceholderHtml =
        "<!doctype html><meta charset=utf-8>" +
        "<body style='margin:0;background:#0f1218;color:#dfe7ef;font:16px system-ui;display:flex;align-items:center;justify-content:center;height:100vh;text-align:center'>" +
        "<div><h2 style='color:#3cc6dc'>ChestGUI Editor (developer build)</h2>" +
        "<p>The web app was not embedded. Build the real editor with:<br>" +
        "<code>node tools/chestgui-release.mjs ...</code></p></div>";

    async Task StartAsync()
    {
        // The WebView2 data folder sits in the per-user application data location.
        // A folder that cannot be prepared simply means the runtime picks its own default.
        string? userDataFolder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ChestGUI", "WebView2");
        try { Directory.CreateDirectory(userDataFolder); }
        catch { userDataFolder = null; }
        // A null folder skips the lock probing and lets the runtime choose its default.
        if (userDataFolder != null) userDataFolder = FreeDataFolder(userDataFolder);

        CoreWebView2? core;
        try
        {
            // WebView2's CreateAsync can wedge forever on a broken installation instead
            // of throwing. The timeout turns a wedge into a prompt failure we can fall back from.
            if (Environment.GetEnvironmentVariable("CHESTGUI_FORCE_FALLBACK") == "1")
                throw new InvalidOperationException("forced by CHESTGUI_FORCE_FALLBACK (testing the fallback)");
            var engine = StartEngineAsync(userDataFolder);
            // If the timer wins, the engine task is not awaited and StartAsync goes to the
            // fallback.
            if (await Task.WhenAny(engine, Task.Delay(TimeSpan.FromSeconds(20))) != engine)
                throw new TimeoutException("the WebView2 browser engine did not start within 20 seconds");
            // Awaiting the finished task rethrows its failure into the catch below.
            await engine;
        }
        catch (Exception ex)
        {
            Fallback(ex);
            return;
        }
        core = _web.CoreWebView2;
        var st = core.Settings;
        st.AreDevToolsEnabled = false;
        st.AreDefaultContextMenusEnabled = false;
        st.AreBrowserAcceleratorKeysEnabled = false;
        st.IsStatusBarEnabled = false;
        st.IsSwipeNavigationEnabled = false;
        st.IsPasswordAutosaveEnabled = false;
        st.IsGeneralAutofillEnabled = false;
        st.AreHostObjectsAllowed = false;
        // The editor and API are served entirely here.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResource;
        core.NewWindowRequested += OnNewWindow;
        core.NavigationStarting += OnNavigating;
        core.DocumentTitleChanged += (_, _) => { }; // title is set by the editor itself
        // A window.close() from the page counts as the editor's consent, so OnClosing does not ask
        // a second time.
        core.WindowCloseRequested += (_, _) => { _closeOk = true; BeginInvoke(new Action(Close)); };
        if (_assets.IsPlaceholder)
        {
            core.NavigateToString(PlaceholderHtml);
            return;
        }
        core.Navigate(Origin + "/index.html");
    }

    // Copies a directory tree (files and subfolders) without touching the source.
    internal static void CopyTree(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            if (!Path.GetFileName(f).Equals("LOCK", StringComparison.OrdinalIgnoreCase))
                // ReadWrite|Delete sharing: a browser engine that closed by force can leave
                // a data file still held by the OS, and a plain read fails on exactly those.
                using (var src = new FileStream(f, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var dst = File.Create(Path.Combine(to, Path.GetFileName(f)))) src.CopyTo(dst);
        // Subfolders are copied recursively under the same rules, so LOCK files are skipped at
        // every depth.
        foreach (var d in Directory.GetDirectories(from))
            CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // Returns a WebView2 data folder this run can use: the given one when it is free,
    // otherwise a private per-process folder inside it.
    static string FreeDataFolder(string udf)
    {
        // True when some live process still has the folder's lock file open
        // (read-write and exclusive, the way the engine takes it).
        bool Locked(string dir)
        {
            string lf = Path.Combine(dir, "EBWebView", "lockfile");
            if (!File.Exists(lf)) return false;
            try
            {
                // The lock file is opened read-write with no sharing, as the engine takes it. Only
                // an IOException (a sharing violation) counts as locked; any other failure counts
                // as free.
                using var s = new FileStream(lf, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        try
        {
            // Earlier runs' private folders are deleted once no process holds them. Failures are
            // ignored, so a folder that is still busy is tried again on a later start.
            foreach (var old in Directory.GetDirectories(udf, "run-*"))
                if (!Locked(old)) { try { Directory.Delete(old, true); } catch { } }

            // After a restart, wait briefly for the previous instance to finish closing.
            for (int i = 0; AfterRestart && i < 60 && Locked(udf); i++) Thread.Sleep(250);
            if (!Locked(udf)) return udf;

            // Something else still has the original folder open (an editor that was
            // closed by force). This run takes a private copy of the local storage so it
            // can start; private run folders are removed on a later start once unlocked.
            string mine = Path.Combine(udf, "run-" + Environment.ProcessId);
            Directory.CreateDirectory(mine);
            try
            {
                CopyTree(Path.Combine(udf, "EBWebView", "Default", "Local Storage"),
                         Path.Combine(mine, "EBWebView", "Default", "Local Storage"));
            }
            catch { }
            Log("the WebView2 data folder is in use (an editor that was closed by force?); " +
                "this run uses " + mine);
            return mine;
        }
        catch { return udf; }
    }

    async Task StartEngineAsync(string? udf)
    {
        var opts = new CoreWebView2EnvironmentOptions
        {
            // SmartScreen lookups are turned off: no page is ever loaded from outside
            // the editor's own origin.
            AdditionalBrowserArguments = "--disable-features=msSmartScreenProtection",
        };
        var env = await CoreWebView2Environment.CreateAsync(null, udf, opts);
        await _web.EnsureCoreWebView2Async(env);
    }

    async void OnResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);
        // Leaving Response unset lets the engine load the request normally.
        if (!string.Equals(uri.Host, "chestgui.local", StringComparison.OrdinalIgnoreCase)) return;
        string path = uri.AbsolutePath;
        if (path.StartsWith("/api/") || path.StartsWith("/fs/") || path.StartsWith("/cluster/"))
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are lowercased so the "origin" lookup matches whatever case the request used. A
            // later duplicate header overwrites an earlier one.
            foreach (var h in e.Request.Headers) headers[h.Key.ToLowerInvariant()] = h.Value;
            // A missing or empty Origin header passes. Only a different origin is refused.
            if (headers.TryGetValue("origin", out var po) && po.Length > 0
                && !string.Equals(po, Origin, StringComparison.OrdinalIgnoreCase))
            { e.Response = Make(403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not from the editor")); return; }
            byte[]? body = Backend.ReadLimited(e.Request.Content, -1);
            // A null from ReadLimited means the body was over the limit.
            if (body == null) { e.Response = Make(413, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("request body too large")); return; }
            if (Backend.Slow(path))
            {
                // Runs off the window thread under a deferral; the engine keeps pumping
                // its events until the response is finished.
                string method = e.Request.Method; var deferral = e.GetDeferral();
                try
                {
                    Backend.Resp r = await Task.Run(() => _backend.Handle(method, path, headers, body));
                    // The await resumes on the window thread. If the window closed during the
                    // work, no response is set and only the deferral completes.
                    if (!IsDisposed) e.Response = Make(r.Status, r.ContentType, r.Body);
                }
                catch { }
                finally { try { deferral.Complete(); } catch { } }
                return;
            }
            // Requests that are not slow run synchronously on the window thread.
            var res = _backend.Handle(e.Request.Method, path, headers, body);
            e.Response = Make(res.Status, res.ContentType, res.Body);
            return;
        }
        if (_assets.TryGet(path, out var bytes, out var mime))
        { e.Response = Make(200, mime, bytes); return; }
        e.Response = Make(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found"));
    }

    /// <summary>
    /// Statuses missing from the switch still go out with their own code and carry the phrase "OK".
    /// </summary>
    CoreWebView2WebResourceResponse Make(int status, string contentType, byte[] body)
    {
        // CreateWebResourceResponse needs a status phrase (it is never sent on the
        // wire, but the parameter must be valid).
        string phrase = status switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            413 => "Payload Too Large",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            500 => "Server Error",
            _ => "OK",
        };
        // Never cached; readable only from the editor's own origin.
        var headers = "Content-Type: " + contentType + "\r\n"
            + "Cache-Control: no-store\r\n"
            + "Access-Control-Allow-Origin: " + Origin;
        return _web.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(body), status, phrase, headers);
    }

    static byte[] ReadContent(Stream? content)
    {
        if (content == null) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        content.CopyTo(ms);
        return ms.ToArray();
    }

    void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true; // the editor never gets more windows; real links go to the browser
        OpenExternal(e.Uri);
    }

    void OnNavigating(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only the editor's own origin (and data:/about: pages) loads in the window;
        // any other address opens in the default browser instead.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, new Uri(Origin).Host, StringComparison.OrdinalIgnoreCase)
            && u.IsDefaultPort)
            return;
        if (e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:")) return;
        e.Cancel = true;
        // Schemes other than http and https are dropped silently by OpenExternal.
        OpenExternal(e.Uri);
    }

    // Opens a link in the person's own default browser. Only plain web links are
    // allowed through.
    static void OpenExternal(string url)
    {
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // The editor's own status/trouble log, written next to the running copy or, failing
    // that, in the same per-user folder as the WebView2 profile. Try-everything: logging
    // must never break the editor.
    internal static string LogPath()
    {
        foreach (var dir in new[] { AppContext.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChestGUI") })
            try { Directory.CreateDirectory(dir); string p = Path.Combine(dir, "ChestGUI-Editor.log");
                  // Opening for append proves the folder is writable before the path is returned.
                  // If both folders fail, the result is "", and Log writes nothing.
                  using (File.AppendText(p)) { } return p; }
            catch { }
        return "";
    }

    internal static void Log(string text)
    {
        try
        {
            string p = LogPath();
            if (p.Length > 0)
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    "  " + text + Environment.NewLine);
        }
        catch { }
    }

    // The embedded engine could not start (broken or missing Microsoft Edge WebView2
    // Runtime). Rather than leaving a dead window, serve the identical editor on the
    // local origin and open it in the user's default browser; the window stays as the
    // server's keep-alive plus a plain message.
    void Fallback(Exception e)
    {
        // The HResult is shown as eight hex digits, e.g. -1 prints as FFFFFFFF.
        string why = e.GetType().Name + ": " + e.Message + " (HRESULT 0x" + e.HResult.ToString("X8") + ")";
        Log("WebView2 could not start: " + e);
        _server = LocalServer.Start(_assets, _backend, Log);
        // A null server means the editor could not be served locally either, so only the message
        // box remains.
        if (_server == null) { RuntimeMissing(e); return; }
        Log("fallback: serving the editor on " + _server.Url);
        OpenExternal(_server.Url);

        var l = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(223, 231, 239),
            BackColor = Color.FromArgb(15, 18, 24),
            Padding = new Padding(24),
            Font = new Font("Segoe UI", 11),
            Text =
                "The built-in editor window could not start on this computer, so the " +
                "editor was opened in your default browser instead.\n\n" +
                "    " + _server.Url + "\n\n" +
                "Keep this window open while you edit. Close it to stop the editor.\n\n" +
                "Why the window could not start:\n" + why + "\n\n" +
                "Details are in " + LogPath()
        };
        var open = new Button { Text = "Open the editor again", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8), BackColor = SystemColors.Control, ForeColor = SystemColors.ControlText, UseVisualStyleBackColor = false };
        open.Click += (_, _) => OpenExternal(_server.Url);
        var fix = new Button { Text = "Get the WebView2 Runtime (free, from Microsoft) for the built-in window", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8), BackColor = SystemColors.Control, ForeColor = SystemColors.ControlText, UseVisualStyleBackColor = false };
        fix.Click += (_, _) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");

        // The Fill label is added first so the two Top-docked buttons take their strips before it
        // fills the rest.
        Controls.Remove(_web);
        Controls.Add(l);
        Controls.Add(open);
        Controls.Add(fix);
        // The local server lives exactly as long as this window.
        FormClosed += (_, _) => _server?.Stop();
    }

    void RuntimeMissing(Exception e)
    {
        string msg =
            "ChestGUI Editor could not start its window (" + e.GetType().Name + ": " +
            e.Message + "), and it could not open the editor in your browser either.\n\n" +
            "The Microsoft Edge WebView2 Runtime may be missing or damaged. It is " +
            "already on Windows 11 and most up-to-date Windows 10 machines. To install " +
            "it once (free, from Microsoft):\n\n" +
            "    https://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
            "Download the \"Evergreen Standalone Installer\", run it, then start " +
            "ChestGUI Editor again.\n\n" +
            "Details are in " + LogPath();
        Log("RuntimeMissing: " + e);
        if (MessageBox.Show(this, msg + "\n\nOpen the download page now?", "ChestGUI Editor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
        Close();
    }
}
