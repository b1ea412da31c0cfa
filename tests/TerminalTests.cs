/*
 * Tests the terminals page of the app's form. Each test lays out terminal folders on disk: data
 * folders under Paths.MQRoot, and install or portable folders under a temporary folder registered
 * in app_folders.txt. It then opens the app, navigates to "term", presses buttons and checks the
 * grid rows (cells joined by "|") and the toast text. The constructor registers that temporary
 * folder, and Dispose kills every process whose command line mentions it. This stops terminals
 * started by a test from outliving it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BELRINOR.Tests
{
    public class TerminalTests : AppTest
    {
        /// <summary>
        /// Temporary folder written as the only line of app_folders.txt. Folder and StandIn place
        /// terminals here so the app's scan finds them, and Dispose uses it as the pkill pattern.
        /// </summary>
        readonly string extra;

        public TerminalTests()
        {
            extra = Temp();
            // WriteAllText overwrites the file, so every test starts with just this folder.
            // AddFolder expects it as the first line, before the added one.
            File.WriteAllText(Common("app_folders.txt"), extra + "\n");
        }

        public override void Dispose()
        {
            // pkill -f matches the full command line, so any terminal launched from a folder under
            // extra is killed. WaitForExit lets the kill finish before the base cleanup runs.
            Process.Start("pkill", "-f \"" + extra + "\"").WaitForExit();
            base.Dispose();
        }

        // A terminal's data folder as the terminal makes it on its first run.
        static string DataFolder(string hash, string mql, string origin)
        {
            // CreateDirectory also makes the hash folder, so the returned folder always exists.
            // With a null origin no origin.txt is written, and the grid then names the row by the
            // MQL kind and hash, such as "MT4 terminal  (BBB2…)".
            string d = Path.Combine(Paths.MQRoot, hash);
            Directory.CreateDirectory(Path.Combine(d, mql));
            // The origin path is followed by a backslash and a NUL character. For d1 the row is
            // then named after the install folder, "Broker One MT5".
            if (origin != null) File.WriteAllText(Path.Combine(d, "origin.txt"), origin + "\\\0");
            return d;
        }

        static string Folder(string parent, string name, string exe)
        {
            string d = Path.Combine(parent, name);
            Directory.CreateDirectory(d);
            // The executable is an empty file, so these tests depend only on its name. In the
            // expected rows, terminal64.exe gives MT5 and terminal.exe gives MT4.
            File.WriteAllText(Path.Combine(d, exe), "");
            return d;
        }

        // The terminal stand-in laid out in a folder, with its account.
        string StandIn(string name, string login)
        {
            string repo = Bin;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
            // Picks the most recently written Terminal.dll under any build output. First throws if
            // none exists.
            string build = Directory.GetFiles(Path.Combine(repo, "stubs", "Terminal", "bin"), "Terminal.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).Select(Path.GetDirectoryName).First();
            string d = Path.Combine(extra, name);
            Directory.CreateDirectory(d);
            // The apphost "Terminal" is copied as terminal64.exe, so the row shows MT5. The dll
            // and runtimeconfig are copied beside it so it can start.
            File.Copy(Path.Combine(build, "Terminal"), Path.Combine(d, "terminal64.exe"));
            foreach (var f in new[] { "Terminal.dll", "Terminal.runtimeconfig.json" }) File.Copy(Path.Combine(build, f), Path.Combine(d, f));
            // The login becomes the row's "#login" cell and the name of the status_<login>.txt
            // file that later tests wait for.
            File.WriteAllText(Path.Combine(d, "account.txt"), "login=" + login + "\nbalance=1000\nequity=1000\nsymbols=EURUSD\n");
            return d;
        }

        DataGridView Grid { get { return Field<DataGridView>("termGrid"); } }
        /// <summary>
        /// Single throws unless exactly one row contains the name.
        /// </summary>
        string Row(string name) { return Rows(Grid).Single(r => r.Contains(name)); }

        [Fact]
        public void TerminalsListShowsEveryTerminalFound()
        {
            string install = Folder(Temp(), "Broker One MT5", "terminal64.exe");
            string d1 = DataFolder("AAA1", "MQL5", install);
            string d2 = DataFolder("BBB2", "MQL4", null);
            string portable = Folder(extra, "Portable Four", "terminal.exe");
            Directory.CreateDirectory(Path.Combine(portable, "MQL4"));
            Folder(extra, "Fresh Five", "terminal64.exe");
            Status("100", "slave", 18, d1);
            Open(); Nav("term");
            // Fresh Five has no data folder, so its row reads "Run once" with an empty account
            // cell. Only d1 shows "#100", from the Status call.
            Assert.Equal(new[] {
                "MT5|Broker One MT5|No|Installed|#100|" + d1,
                "MT5|Fresh Five|No|Run once||" + Path.Combine(extra, "Fresh Five"),
                "MT4|MT4 terminal  (BBB2…)|No|Installed||" + d2,
                "MT4|Portable Four  (portable)|No|Installed||" + portable }, Rows(Grid));
        }

        [Fact]
        public void InstallEaInAllPutsTheShippedEaIntoEachTerminal()
        {
            string d = DataFolder("AAA1", "MQL5", null);
            string ea = Path.Combine(d, "MQL5", "Experts", "GALBENO Technical Solutions", "GALBENO Trade Copier.ex5");
            Open();
            // The first, quiet scan already installed it.
            Assert.Equal(Payload.Ex5, File.ReadAllBytes(ea));
            // Replacing the installed bytes with an older version text makes the row read "Update"
            // until the install rewrites Payload.Ex5.
            File.WriteAllText(ea, "version=1.02");
            Nav("term");
            Assert.Contains("|Update|", Row("AAA1"));
            Press("INSTALL EA IN ALL");
            Assert.Equal(Payload.Ex5, File.ReadAllBytes(ea));
            Assert.Contains("|Installed|", Row("AAA1"));
            Assert.Contains("Copier EA installed in 1 terminal(s).", Field<Label>("toast").Text);
        }

        [Fact]
        public void RescanFindsNewTerminals()
        {
            Open(); Nav("term");
            Assert.Empty(Rows(Grid));
            DataFolder("CCC3", "MQL5", null);
            Press("RESCAN");
            Assert.Single(Rows(Grid));
            Assert.Contains("Found 1 terminal(s).", Field<Label>("toast").Text);
        }

        [Fact]
        public void AddFolderKeepsTheFolderAndListsItsTerminals()
        {
            string more = Temp();
            Folder(more, "Sixth", "terminal.exe");
            Open(); Nav("term");
            PickedFolder = more;
            Press("ADD FOLDER…", DialogResult.OK);
            Assert.Equal(new[] { extra, more }, File.ReadAllLines(Common("app_folders.txt")));
            Assert.StartsWith("MT4|Sixth|No|Run once|", Row("Sixth"));
        }

        [Fact]
        public void StartTerminalStartsTheSelectedTerminal()
        {
            StandIn("Seventh", "700");
            Open(); Nav("term");
            Assert.Contains("|Run once|", Row("Seventh"));
            Press("START TERMINAL");
            // Waits until the started terminal has made a data folder other than Common.
            Until(() => Directory.Exists(Paths.MQRoot) && Directory.GetDirectories(Paths.MQRoot).Any(x => !x.EndsWith("Common")));
            Pump(300);
            Press("INSTALL EA IN ALL");
            // The status file appears once the EA reports for login 700.
            Until(() => File.Exists(Common("status_700.txt")));
            Pump(600);
            Press("RESCAN");
            Assert.Matches(@"^MT5\|Seventh\|Yes\|Installed\|#700\|", Row("Seventh"));
        }

        [Fact]
        public void RestartForUpdateBringsTheTerminalBackOnTheNewEa()
        {
            string dir = StandIn("Eighth", "800");
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "terminal64.exe")) { UseShellExecute = false, WorkingDirectory = dir });
            // Length > 1 because the Common folder is also there.
            Until(() => Directory.Exists(Paths.MQRoot) && Directory.GetDirectories(Paths.MQRoot).Length > 1);
            string data = Directory.GetDirectories(Paths.MQRoot).Single(x => !x.EndsWith("Common"));
            string ea = Path.Combine(data, "MQL5", "Experts", "GALBENO Technical Solutions", "GALBENO Trade Copier.ex5");
            Directory.CreateDirectory(Path.GetDirectoryName(ea));
            // An old EA version is planted before the terminal reports, so its status is flagged
            // OldEa.
            File.WriteAllText(ea, "version=1.02\n");
            Until(() => File.Exists(Common("status_800.txt")));
            Open(); Nav("term");
            Until(() => AccountStatus.LoadAll().Single().OldEa);
            Pump(600);
            Press("RESCAN");
            Assert.Contains("|Yes|Restart to load v1.03|#800|", Row("Eighth"));

            // The confirmation is answered Yes, and the asked text must name the terminal.
            Press("RESTART FOR UPDATE", DialogResult.Yes);
            Assert.Contains("Eighth", Asked.Last());
            // The restart is given up to 15 seconds to report version 1.03.
            Until(() => AccountStatus.LoadAll().Single().Version == "1.03", 15000);
            Assert.Contains("Restarted 1 terminal(s)", Field<Label>("toast").Text);
        }
    }
}
