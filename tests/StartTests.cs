/*
 * Runs the app end to end. The self-test and the install window run as child processes, driven by
 * xdotool clicks. Uninstall, the single-instance check and crash reporting go in process through
 * Program.Main and Crash. In-process dialogs are answered from the Answers queue and recorded in
 * Asked. Windows started as processes are found by title and killed in finally blocks so they do
 * not outlive their test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BELRINOR.Tests
{
    public class StartTests : AppTest
    {
        /// <summary>
        /// The uninstall registry key under the current user, which install creates and uninstall
        /// removes.
        /// </summary>
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BHTradeCopier";

        [Fact]
        public void SelfTestPassesOnAFreshSharedFolderAndFailsWhereItCannotWrite()
        {
            // Only here is the output read: a copy that the app starts would die writing to a closed pipe.
            using (var p = Run("/selftest", psi => psi.RedirectStandardOutput = true))
            {
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                Assert.Contains("OK    EA files", output);
                Assert.Contains("Self-test passed", output);
            }
            // A plain file where the shared folder should be cannot hold subfolders, so the
            // self-test exits with 1.
            string blocker = Path.Combine(Root, "blocker");
            File.WriteAllText(blocker, "");
            using (var p = Run("/selftest", psi => { psi.RedirectStandardOutput = true; psi.EnvironmentVariables["BELRINOR_ROOT"] = blocker; }))
            {
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                Assert.Equal(1, p.ExitCode);
                Assert.Contains("FAIL  shared folder", output);
            }
        }

        static string X(string args)
        {
            // Runs an xdotool command capped at 30 seconds and returns the first output line, such
            // as a window id, or empty if nothing was found.
            var psi = new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim().Split('\n')[0]; }
        }

        [Fact]
        public void InstallWindowInstallsAndStartsTheInstalledCopy()
        {
            // A fresh HOME keeps the registry values.xml written by the install inside this test's
            // folder.
            string home = Temp();
            try
            {
                using (var p = Run("", psi => psi.EnvironmentVariables["HOME"] = home))
                {
                    string win = X("search --sync --name \"^Install GALBENO Trade Copier$\"");
                    Assert.NotEqual("", win);
                    // The click lands where the INSTALL button sits, so moving the button breaks
                    // this test.
                    X("mousemove --window " + win + " 110 300 click 1");   // INSTALL
                    Assert.True(p.WaitForExit(20000));
                }
                foreach (var f in new[] { "GALBENO Trade Copier.exe", "GALBENO Trade Copier.ex5", "GALBENO Trade Copier.ex4" })
                    Assert.True(File.Exists(Path.Combine(Paths.LocalApp, f)), f);
                // Exactly one values file is written, and it holds the uninstall command.
                var entry = Directory.GetFiles(home, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText).Single();
                Assert.Contains("/uninstall", entry);
                // The installed copy opens the main window.
                Assert.NotEqual("", X("search --sync --name \"GALBENO Software$\""));
            }
            finally { Process.Start("pkill", "-f \"" + Local + "\"").WaitForExit(); }
        }

        [Fact]
        public void RunWithoutInstallingStartsThisExeAgainPortable()
        {
            try
            {
                using (var p = Run(""))
                {
                    // The point 320,300 is the run-without-installing button.
                    X("mousemove --window " + X("search --sync --name \"^Install GALBENO Trade Copier$\"") + " 320 300 click 1");
                    Assert.True(p.WaitForExit(20000));
                }
                Assert.NotEqual("", X("search --sync --name \"GALBENO Software$\""));
                // Running portable installs nothing.
                Assert.False(Directory.Exists(Paths.LocalApp));
            }
            finally { Process.Start("pkill", "-f \"Trade Copier.exe /portable\"").WaitForExit(); }
        }

        [Fact]
        public void UninstallAsksThenRemovesTheUninstallEntry()
        {
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstKey).Dispose();
            Answers.Enqueue(DialogResult.No);
            // Answering No keeps the key.
            Assert.Equal(0, Program.Main(new[] { "/uninstall" }));
            Assert.NotNull(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstKey));
            // A cmd.exe stand-in notes when the folder cleanup starts: not while the last dialog
            // still keeps the app running.
            string bin = Temp(), started = Path.Combine(bin, "started"), path = Environment.GetEnvironmentVariable("PATH");
            // A shell script named cmd.exe, put first on PATH, touches a marker file when run.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\ntouch '" + started + "'\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "cmd.exe") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            bool early = false;
            // Asking runs at each dialog. After half a second it notes whether the cleanup has
            // already started.
            Asking = () => { System.Threading.Thread.Sleep(500); early |= File.Exists(started); };
            try
            {
                // Yes confirms the uninstall, and OK closes the final message.
                Answers.Enqueue(DialogResult.Yes); Answers.Enqueue(DialogResult.OK);
                Assert.Equal(0, Program.Main(new[] { "/uninstall" }));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstKey));
            Assert.Equal("GALBENO Trade Copier has been removed.", Asked.Last());
            // The cleanup must not start before the last dialog closes, and Until then waits for
            // it to start.
            Assert.False(early);
            Until(() => File.Exists(started));
        }

        [Fact]
        public void ASecondCopySaysTheAppIsAlreadyOpen()
        {
            bool first;
            // Holding the app's named mutex makes Main see a running copy, so it must say so and
            // open no main window.
            using (var held = new System.Threading.Mutex(true, "BHTradeCopier.App", out first))
            {
                Assert.Equal(0, Program.Main(new[] { "/portable" }));
                Assert.Equal("GALBENO Trade Copier is already open.", Asked.Single());
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MainForm);
            }
        }

        [Fact]
        public void ErrorsAreAppendedToOneFileWithOneDialog()
        {
            // Resets the private shown counter so that only this test's dialogs count.
            typeof(Crash).GetField("shown", Any).SetValue(null, 0);
            // Both errors are appended to one file, one of them marked FATAL, and only one dialog
            // shows.
            Crash.Report(new InvalidOperationException("first fault"), false);
            Crash.Report(new InvalidOperationException("second fault"), true);
            string log = File.ReadAllText(Crash.File);
            Assert.Contains("first fault", log);
            Assert.Contains("FATAL", log);
            Assert.Contains("second fault", log);
            Assert.Single(Asked);
        }

        [Fact]
        public void BelrinorPageOpensTheMainWindowOnThatPage()
        {
            // Each page key paired with the title its page shows.
            var titles = new[] { "dash:Dashboard", "setup:Copy Setup", "term:Terminals", "lic:Licence", "log:Activity", "help:Help & Guide" };
            foreach (var t in titles)
            {
                var kv = t.Split(':');
                // The variable picks the start page. Shut closes the window so the next Open
                // starts fresh.
                Environment.SetEnvironmentVariable("BELRINOR_PAGE", kv[0]);
                Open();
                Assert.Equal(kv[1], Field<Label>("title").Text);
                Assert.True(Field<System.Collections.Generic.Dictionary<string, Panel>>("pages")[kv[0]].Visible);
                Shut();
            }
        }
    }
}
