using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ChestGUIEditorHost;

static class Program
{
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);

    [STAThread]
    static void Main(string[] args)
    {
        string? pluginArg = null;
        string? movedFrom = null;
        // --after N: we're the copy taking over from process N
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] is "--plugin" or "-p") pluginArg = args[i + 1];
            if (args[i] == "--moved-from") movedFrom = args[i + 1];
            // The loop stops one short of the end, so a flag in last place, with no value after
            // it, is ignored. The wait gives up after 15 seconds.
            if (args[i] == "--after" && int.TryParse(args[i + 1], out int pid))
            {
                // we're the copy that's taking over; stay hidden until the old one is done, or
                // both of us end up standing in the way on the screen at the same time
                MainForm.AfterRestart = true;
                try { System.Diagnostics.Process.GetProcessById(pid).WaitForExit(15_000); } catch { }
            }
        }

        var exe = Environment.ProcessPath ?? "";
        // keyed to the exe path, so the same machine can run two different copies
        // side by side (e.g. a test locally and the installed one on the same server)
        string mkey = "Local\\ChestGUI-Editor-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(exe.ToLowerInvariant()))).Substring(0, 16);
        // Initially owned: first is false only when another process already holds this name.
        using var instance = new Mutex(true, mkey, out bool first);
        if (!first)
        {
            // this copy is already running: bring its window forward instead of opening a second one
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                try
                {
                    // MainModule can throw for processes of another user or elevation; the catch
                    // skips those. Command 9 restores a minimized window.
                    if (p.Id != Environment.ProcessId && string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)
                        && p.MainWindowHandle != nint.Zero)
                    { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); }
                }
                catch { }
            return;
        }
        // TRIAL: the new build gets to prove itself once. If the last attempt couldn't get past this
        // process opening, the next run takes the old file back and never asks again.
        string oldFile = exe + ".old", trialFile = exe + ".trial";
        if (File.Exists(trialFile) && File.Exists(oldFile))
        {
            // Unreadable or non-numeric trial content counts as 0. A count of 1 or more means an
            // earlier run already got this far with both files still in place.
            int triesBefore = int.TryParse(File.ReadAllText(trialFile).Trim(), out var tb) ? tb : 0;
            // On the first trial run, the else branch writes 1 and this build carries on.
            if (triesBefore >= 1)
            {
                var rb = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                foreach (string a in args) rb.ArgumentList.Add(a);
                rb.ArgumentList.Add("--after"); rb.ArgumentList.Add(Environment.ProcessId.ToString());
                Backend.WarmStart();
                bool swapped = false;
                try
                {
                    // A running exe can be renamed but not overwritten, so this copy is moved
                    // aside before the old one takes its name.
                    File.Move(exe, exe + ".bad", true);      // move aside: Windows will let us do this
                    try { File.Move(oldFile, exe); }         // and put the old one where the new one was
                    catch { File.Move(exe + ".bad", exe); throw; }      // can't find the old one? put this copy back
                    swapped = true;
                    File.Delete(trialFile);
                    // Released first so the started copy is not turned away as a second instance.
                    instance.ReleaseMutex();
                    System.Diagnostics.Process.Start(rb);
                    return;
                }
                catch (Exception ex)
                {
                    // leave a note of why going back to the old build failed
                    try { File.WriteAllText(exe + ".rollback-error.txt", ex.ToString()); } catch { }
                    // The exe on disk is already the old build, so this one must not carry on. If
                    // the swap itself failed, the trial file stays and this build runs normally.
                    if (swapped) return;
                }
            }
            else File.WriteAllText(trialFile, (triesBefore + 1).ToString());
        }
        var exeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var plugin = Backend.Resolve(pluginArg, exeDir, Backend.DefaultProgramData, out bool dashboard);
        // the version shown is the one of this build, in one place
        var asm = Assembly.GetExecutingAssembly();
        string ver = asm.GetName().Version is { } v ? v.ToString(3) : "";
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Must run before any window exists.
        try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); } catch { }
        var assets = new AssetStore();
        var backend = new Backend(plugin) { Dashboard = dashboard, ExePath = Environment.ProcessPath, InstallSource = Backend.InstallSourceOf(exeDir) };
        Backend.ShortcutMaker = exe =>
        {
            var path = Backend.ShortcutPath();
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(path);
            sc.TargetPath = exe;
            sc.WorkingDirectory = Path.GetDirectoryName(exe);
            sc.IconLocation = exe + ",0";
            sc.Description = "ChestGUI menu editor";
            sc.Save();
            return path;
        };
        // start the given copy, tell it to wait for this process, then close every window here
        Backend.Relaunch = (exe, from) =>
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // --moved-from and --plugin are never passed together; a move wins.
            if (from.Length > 0) { psi.ArgumentList.Add("--moved-from"); psi.ArgumentList.Add(from); }
            else if (pluginArg is not null) { psi.ArgumentList.Add("--plugin"); psi.ArgumentList.Add(pluginArg); }
            psi.ArgumentList.Add("--after"); psi.ArgumentList.Add(Environment.ProcessId.ToString());
            System.Diagnostics.Process.Start(psi);
            MainForm.ForceClose = true;                        // past the close-to-dock: really go now
            // The continuation runs off the UI thread, hence BeginInvoke. ToList copies OpenForms
            // because closing changes it.
            Task.Delay(1500).ContinueWith(_ => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.BeginInvoke(f.Close); });
        };
        try { File.Delete(Environment.ProcessPath + ".new"); } catch { } // swapped-out leftover from an earlier update
        // the editor was moved: clean up what is left in the folder it came from
        if (movedFrom is not null) { string folder = exeDir; _ = Task.Run(() => Backend.MovedCleanup(movedFrom, folder)); }
        // the folder every server of the cluster shares: a Windows folder browser, on its
        // own STA thread
        Backend.FolderPicker = start =>
        {
            string? picked = null;
            // FolderBrowserDialog needs an STA thread. Join blocks the caller until the dialog
            // closes.
            var t = new Thread(() =>
            {
                using var dlg = new FolderBrowserDialog();
                dlg.Description = "ChestGUI: the folder every server of the cluster shares";
                dlg.UseDescriptionForTitle = true;
                dlg.ShowNewFolderButton = true;
                // A missing start folder is ignored, not an error.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dlg.SelectedPath = start;
                // A topmost owner keeps the dialog above other windows.
                using var owner = new Form { TopMost = true, ShowInTaskbar = false };
                if (dlg.ShowDialog(owner) == DialogResult.OK) picked = dlg.SelectedPath;
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            return picked;
        };
        Application.Run(new MainForm(assets, backend, ver));
    }
}
