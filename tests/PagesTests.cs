/*
 * Drives the opened main window through its licence, activity and help pages and its hover tips.
 * Each test first writes config, status or log files, then opens the form. It then reads labels,
 * grids and tooltips by their private field names. The AppTest helpers do the work: Config and
 * Status write the shared files, Open builds the form, Nav switches page, Press clicks a button by
 * its text and Pump advances the form between steps.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BELRINOR.Tests
{
    public class PagesTests : AppTest
    {
        const string WellFormed = "BELRINOR-20991231-03-0123456789ABCDEF";

        [Fact]
        public void LicenceShowsTheMasterAndSavesAWellFormedKeyUnderIt()
        {
            // Account 200 is a slave of 100, so the licence page names 100 as the master. No
            // status has been written yet, so the state reads offline.
            Config(Acct("100", "master", ""), Acct("200", "slave", "100"));
            Open(); Nav("lic");
            Assert.Equal("Master account #100", Field<Label>("licMaster").Text);
            Assert.Equal("Master EA offline - the key is checked when it runs", Field<Label>("licState").Text);

            var key = Field<TextBox>("licKey");
            // Month 13 keeps the key's shape but fails the date check, so the toast shows the
            // error and no licence is stored.
            key.Text = "BELRINOR-20991331-03-0123456789ABCDEF";
            Press("ACTIVATE");
            Assert.Contains("Key date is not valid.", Field<Label>("toast").Text);
            Assert.Empty(CopierConfig.Load().Licences);

            // Lower case is accepted and saved upper case, as a lic line keyed by the master
            // login.
            key.Text = WellFormed.ToLowerInvariant();
            Press("ACTIVATE");
            Assert.Contains("lic|100|" + WellFormed + "\n", File.ReadAllText(Paths.Config));
            Nav("lic");
            // The expiry comes from the key's date part and the slave count from its middle number
            // 03; reopening the page rereads both.
            Assert.Equal("Expires: 31 Dec 2099     Slave accounts: 3", Field<Label>("licInfo").Text);

            // Each entry pairs a licence result the master reports with the prefix the state label
            // must then show.
            foreach (var report in new[] { "OK:✔  LICENCE ACTIVE", "EXPIRED:LICENCE EXPIRED", "BAD:KEY NOT VALID FOR #100", "NONE:NO LICENCE" })
            {
                var kv = report.Split(':');
                // Status takes index and value pairs, so field 19 of the master's status carries
                // the licence result.
                Status("100", "master", 19, kv[0]);
                // Pump gives the form time to pick up the new status file before the page is
                // reopened.
                Pump(600); Nav("lic");
                Assert.StartsWith(kv[1], Field<Label>("licState").Text);
            }
        }

        [Fact]
        public void ActivityShowsRecentLinesNewestFirstWithFiltersAndPL()
        {
            Config(Acct("200", "slave", "100"));
            Directory.CreateDirectory(Paths.Logs);
            // One log file per account. The ten-field lines carry a P/L, while the nine-field OPEN
            // and SKIP lines do not.
            File.WriteAllText(Path.Combine(Paths.Logs, "200.csv"),
                "2026.12.18 10:00:00,200,OPEN,55,EURUSD,0.10,ok,12,copied\n" +
                "2026.12.18 11:00:00,200,CLOSE,55,EURUSD,0.10,ok,9,master closed,25.5\n" +
                "2026.12.18 12:00:00,200,CLOSE,56,XAUUSD,0.20,ok,9,daily limit,-10\n");
            File.WriteAllText(Path.Combine(Paths.Logs, "300.csv"), "2026.12.18 11:30:00,300,SKIP,57,BTCUSD,0.10,skipped,0,no matching symbol\n");
            Open(); Nav("log");
            var grid = Field<DataGridView>("logGrid");
            // Lines from both files merge and sort newest first. Substring(11) drops the date so
            // only time, account and action are compared.
            Assert.Equal(new[] { "12:00:00|#200|CLOSE", "11:30:00|#300|SKIP", "11:00:00|#200|CLOSE", "10:00:00|#200|OPEN" },
                Rows(grid).Select(r => string.Join("|", r.Substring(11).Split('|').Take(3))));
            // Only the two CLOSE lines count: 25.5 - 10 = +15.50, with one positive and one
            // negative result.
            Assert.Equal("2 closed in view   +15.50   ·   1 won / 1 lost", Field<Label>("logSum").Text);

            var account = Field<ComboBox>("logFilter");
            Assert.Equal(new[] { "All accounts", "#200", "#300" }, account.Items.Cast<string>());
            account.SelectedItem = "#300";
            // The SKIP line has no tenth field, so its P/L cell is empty.
            Assert.Equal("2026.12.18 11:30:00|#300|SKIP|BTCUSD|0.10|skipped||0|no matching symbol", Rows(grid).Single());
            account.SelectedIndex = 0;
            // Type index 1 keeps only closed lines. Column 6 is the P/L, signed with two decimals
            // and listed newest first.
            Field<ComboBox>("logType").SelectedIndex = 1;
            Assert.Equal(new[] { "-10.00", "+25.50" }, Rows(grid).Select(r => r.Split('|')[6]));
        }

        [Fact]
        public void HelpShowsEverySection()
        {
            Open(); Nav("help");
            // Collects every label on the help panel, reached through the form's private pages
            // dictionary.
            var texts = All<Label>(Field<System.Collections.Generic.Dictionary<string, Panel>>("pages")["help"]).Select(l => l.Text).ToList();
            Assert.Contains("1  ·  Install", texts);
            Assert.Contains("If something is wrong", texts);
            // 31 pins the exact label count, so adding or removing a help line breaks this assert.
            Assert.Equal(31, texts.Count);
            Assert.NotNull(Button("OPEN USER GUIDE (PDF)"));
        }

        [Fact]
        public void HoverHelpExplainsButtonsAndSettings()
        {
            Open();
            var tips = Field<ToolTip>("tips");
            // Each button whose text has an entry in HelpText.Buttons must show exactly that tip.
            foreach (var b in All<BButton>(Form).Where(b => HelpText.Buttons.ContainsKey(b.Text)))
                Assert.Equal(HelpText.Buttons[b.Text], tips.GetToolTip(b));
            // 15 buttons carry a tip in all, and there is one InfoDot per entry in
            // HelpText.Settings.
            Assert.Equal(15, All<BButton>(Form).Count(b => tips.GetToolTip(b) != ""));
            var dots = All<InfoDot>(Form).Select(d => tips.GetToolTip(d)).ToList();
            Assert.Equal(HelpText.Settings.Count, dots.Count);
            Assert.Contains(HelpText.Settings["Nickname"], dots);
        }
    }
}
