/*
 * Decides at startup whether to run a self-test, uninstall, offer installation or open the main
 * window, based on the first argument and on whether the exe already sits in the install folder.
 * When it is not installed, the install window either installs and starts the installed copy or
 * relaunches this exe with /portable, so the main window always opens from a fresh process. Error
 * handlers are registered before any window so that failures anywhere are appended to one log
 * file. A named mutex held across the main window's run keeps a second copy from opening.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BELRINOR
{
    // Entry point. Offers to install the single .exe into a folder of its own
    // and add shortcuts before the main window is shown.
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Answered before any window opens.
            if (args.Length > 0 && args[0] == "/selftest") {
                return SelfTest.Run();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, where the app reports
            // them and keeps running. Errors on other threads reach UnhandledException, which
            // reports them as fatal.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException       += (s, e) => Crash.Report(e.Exception, false);
            // ExceptionObject need not be an Exception, so the cast can yield null; Report copes
            // by writing an empty message.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash.Report(e.ExceptionObject as Exception, true);

            // Checked after the handlers are attached, so a failure during removal is still
            // logged.
            if (args.Length > 0 && args[0] == "/uninstall") { Installer.Uninstall(); return 0; }

            // Install prompt. Skipped when running from the install folder
            // (already installed) or when /portable is passed.
            string here     = Path.GetDirectoryName(Application.ExecutablePath).TrimEnd('\\');
            // Both sides drop a trailing backslash and compare without case, so "C:\X\" matches
            // "c:\x".
            bool   inInstall = string.Equals(here, Paths.LocalApp.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            bool   portable  = args.Length > 0 && args[0] == "/portable";
            if (!inInstall && !portable) {
                // This process ends once the install window closes; the copy it launches takes the
                // inInstall or portable path on its next start.
                Application.Run(new InstallForm());
                return 0;
            }

            // Single instance.
            bool first;
            // With initiallyOwned true, first is false when another process already holds the
            // name. The using block spans Application.Run, so the mutex stays held until the main
            // window closes.
            using (var guard = new System.Threading.Mutex(true, "BHTradeCopier.App", out first)) {
                if (!first) { MessageBox.Show("GALBENO Trade Copier is already open.", "GALBENO Trade Copier"); return 0; }

                Application.Run(new MainForm());
            }
            return 0;
        }
    }

    /// <summary>Writes any unhandled error to a file the operator can send.</summary>
    public static class Crash
    {
        /// <summary>
        /// Rebuilt on every read, so it follows whatever Paths.Common returns at that moment.
        /// </summary>
        public static string File => Path.Combine(Paths.Common, "app_errors.txt");
        /// <summary>
        /// Counts Report calls across threads; only the first one shows a dialog.
        /// </summary>
        static int shown;

        /// <summary>
        /// Logging happens for every error, even after the dialog limit is reached. Both steps
        /// swallow their own exceptions so that reporting can never throw back into the handler.
        /// </summary>
        public static void Report(Exception ex, bool fatal)
        {
            try {
                // Creates the log folder first so the append does not fail on a fresh machine.
                Paths.Ensure();
                System.IO.File.AppendAllText(File,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v" + Brand.Version
                    + (fatal ? "  FATAL" : "") + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            } catch { }
            // A burst of errors from a repeating cause would otherwise stack one dialog per error.
            if (System.Threading.Interlocked.Increment(ref shown) > 1) return;   // one dialogue, not a storm
            try {
                MessageBox.Show("GALBENO Trade Copier hit an error" + (fatal ? " and has to close" : " but is still running")
                    + ".\n\n" + (ex == null ? "" : ex.Message) + "\n\nDetails were saved to:\n" + File
                    + "\nPlease send that file to GALBENO Technical Solutions.",
                    "GALBENO Trade Copier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch { }
        }
    }

    /// <summary>Copies the app to its own folder and registers it as a normal installed program.</summary>
    public static class Installer
    {
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BHTradeCopier";

        public static string ExePath => Path.Combine(Paths.LocalApp, "GALBENO Trade Copier.exe");

        static string StartMenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GALBENO Technical Solutions");
        static string DesktopLnk   => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALBENO Trade Copier.lnk");
        static string StartLnk     => Path.Combine(StartMenuDir, "GALBENO Trade Copier.lnk");

        public static void Install(bool desktop)
        {
            string src = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(src);
            Directory.CreateDirectory(Paths.LocalApp);

            // Close any running copy of the installed exe so it can be overwritten.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExePath))) {
                // MainModule can throw for processes it cannot inspect; those are skipped. A
                // matching copy gets at most three seconds to close. If it is still running, the
                // copy below can fail, and the install window shows that error.
                try { if (string.Equals(p.MainModule.FileName, ExePath, StringComparison.OrdinalIgnoreCase)) { p.CloseMainWindow(); p.WaitForExit(3000); } } catch { }
            }

            // Overwrites any earlier installed exe, so reinstalling updates in place.
            File.Copy(src, ExePath, true);

            // Each companion file is looked for beside the exe first, then in an EA subfolder. The
            // first match is copied and the rest are skipped. A missing file is silently left out.
            foreach (var f in new[] { "GALBENO Trade Copier - User Guide.pdf", "logo.png", "GALBENO Trade Copier.ex5", "GALBENO Trade Copier.ex4" }) {
                foreach (var p in new[] { Path.Combine(dir, f), Path.Combine(dir, "EA", f) })
                    if (File.Exists(p)) { File.Copy(p, Path.Combine(Paths.LocalApp, f), true); break; }
            }

            Directory.CreateDirectory(StartMenuDir);
            Shortcut(StartLnk, ExePath);
            if (desktop) Shortcut(DesktopLnk, ExePath);

            // Written under the current user, so no elevation is needed and only this user's
            // program list shows the entry.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstKey)) {
                k.SetValue("DisplayName",     "GALBENO Trade Copier");
                k.SetValue("DisplayVersion",  Brand.Version);
                k.SetValue("Publisher",       "GALBENO Technical Solutions");
                k.SetValue("DisplayIcon",     ExePath);
                k.SetValue("InstallLocation", Paths.LocalApp);
                k.SetValue("URLInfoAbout",    "https://vendor.example/");
                // Quoting keeps the space-containing path intact when Windows runs the uninstall
                // command.
                k.SetValue("UninstallString", "\"" + ExePath + "\" /uninstall");
                // Integer values are stored as DWORDs; 1 hides the Modify and Repair options.
                k.SetValue("NoModify", 1); k.SetValue("NoRepair", 1);
            }
        }

        /// <summary>
        /// Creates a .lnk through the Windows Script Host COM object using late binding. Any
        /// failure is swallowed, so install continues without that shortcut.
        /// </summary>
        static void Shortcut(string lnk, string target)
        {
            try {
                var t  = Type.GetTypeFromProgID("WScript.Shell");
                var sh = Activator.CreateInstance(t);
                var sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var ct = sc.GetType();
                ct.InvokeMember("TargetPath",       System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                ct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
                // ",0" selects the first icon embedded in the target exe.
                ct.InvokeMember("IconLocation",     System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                ct.InvokeMember("Description",      System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "GALBENO Trade Copier by GALBENO Technical Solutions" });
                ct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            } catch { }
        }

        public static void Uninstall()
        {
            // Any answer except Yes leaves everything untouched.
            if (MessageBox.Show("Remove GALBENO Trade Copier from this PC?\n\nThe EA stays in your terminals until you remove it from the charts.",
                "GALBENO Trade Copier", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { File.Delete(DesktopLnk); } catch { }
            // The Start Menu folder is removed only when the shortcut was its last entry, so other
            // items placed there survive.
            try { File.Delete(StartLnk);   if (Directory.GetFileSystemEntries(StartMenuDir).Length == 0) Directory.Delete(StartMenuDir); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(UninstKey, false); } catch { }
            MessageBox.Show("GALBENO Trade Copier has been removed.", "GALBENO Trade Copier");
            // Cannot delete our own folder while running, so hand that to a moment-later cleanup,
            // started once the dialog is closed and the app is about to exit.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Paths.LocalApp + "\"")
                    { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, CreateNoWindow = true }); } catch { }
        }
    }

    /// <summary>Shown when the single .exe is run from anywhere other than its install folder.</summary>
    public class InstallForm : Form
    {
        CheckBox desk;
        Label msg;

        public InstallForm()
        {
            Text = "Install GALBENO Trade Copier";
            Size = new System.Drawing.Size(640, 420);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Body;
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var lg = new Logo { Dock = DockStyle.Top, BackColor = Theme.Bg, Height = 86 };
            var lb = Payload.Logo;
            // A missing or undecodable image leaves the logo area empty instead of blocking
            // installation.
            if (lb != null) { try { lg.Img = System.Drawing.Image.FromStream(new MemoryStream(lb)); } catch { } }

            var h = Theme.Lbl("Install GALBENO Trade Copier", Theme.H1, Theme.Text);         h.Location = new System.Drawing.Point(28, 100);
            var s = Theme.Lbl("Copies trades between your MT4 and MT5 accounts in milliseconds,\nwith lot sizing and drawdown limits for every account.\n\nInstalls to:  " + Paths.LocalApp, Theme.Body, Theme.Dim);
            s.Location = new System.Drawing.Point(30, 146);

            desk = new CheckBox { Text = "Add a desktop shortcut", Checked = true, AutoSize = true, ForeColor = Theme.Text, Location = new System.Drawing.Point(30, 246), FlatStyle = FlatStyle.Flat };
            msg  = Theme.Lbl("", Theme.Small, Theme.Gold); msg.Location = new System.Drawing.Point(30, 330);

            var go = BButton.Primary("INSTALL", 160); go.Location = new System.Drawing.Point(30, 280);
            go.Click += (s2, e2) => {
                // Refresh repaints the status text before the install blocks the UI thread. After
                // success, the installed exe is started and this window closes.
                try { msg.Text = "Installing…"; Refresh(); Installer.Install(desk.Checked);
                    System.Diagnostics.Process.Start(Installer.ExePath); Close();
                } catch (Exception ex) { msg.ForeColor = Theme.Red; msg.Text = "Install failed: " + ex.Message; }
            };
            var skip = new BButton("RUN WITHOUT INSTALLING", 230); skip.Location = new System.Drawing.Point(204, 280);
            // This window closes even if the relaunch fails, in which case nothing opens.
            skip.Click += (s2, e2) => { try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/portable"); } catch { } Close(); };

            Controls.AddRange(new Control[] { h, s, desk, go, skip, msg, lg });
        }
    }
}
