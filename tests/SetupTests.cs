/*
 * Drives the Copy Setup page. The constructor writes a config with a master and one slave plus a
 * status for an account that is not in the config, then opens the window on setup. Tests pick an
 * account in the list, edit controls found by field name and answer dialogs through DialogResults
 * passed to Press or queued in Answers. They then check the saved config, the settings log, the
 * labels and the prompts recorded in Asked.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BELRINOR.Tests
{
    public class SetupTests : AppTest
    {
        public SetupTests()
        {
            Config(Acct("100", "master", ""), Acct("300", "slave", "100"));
            Status("100", "master");
            Status("200", "idle");
            Open();
            Nav("setup");
        }

        ListBox List { get { return Field<ListBox>("accList"); } }
        /// <summary>
        /// Selecting loads the editor, and Pump lets that finish before any control is read.
        /// </summary>
        void Select(string login) { List.SelectedItem = login; Pump(60); }
        T Ctl<T>(string name) { return Field<T>(name); }

        [Fact]
        public void EditorListsAccountsAndSaveAndApplySavesTheChanges()
        {
            // Configured accounts come first in config order, then 200, which is known only from
            // its status.
            Assert.Equal(new[] { "100", "300", "200" }, List.Items.Cast<string>());
            Select("200");
            // Three edits make three unsaved changes: nickname, role and daily limit.
            Ctl<TextBox>("tNick").Text = "Prop Ä";
            Ctl<ComboBox>("cbRole").SelectedIndex = 1;
            Ctl<NumericUpDown>("nDaily").Value = 4.5m;
            Assert.Equal("●  3 unsaved changes", Ctl<Label>("dirtyLbl").Text);

            // The Cancel answer keeps editing. The summary shows the role change, and nothing is
            // written.
            Press("SAVE & APPLY", DialogResult.Cancel);      // keep editing
            Assert.Contains("Save these changes to #200?", Asked.Last());
            Assert.Contains("Not used   →   Slave  - copies the master", Asked.Last());
            Assert.Null(CopierConfig.Load().Get("200"));

            // Yes saves, and the new slave gets the only master, 100.
            Press("SAVE & APPLY", DialogResult.Yes);
            var a = CopierConfig.Load().Get("200");
            Assert.Equal(new object[] { "slave", "100", "Prop Ä", 4.5 }, new object[] { a.Role, a.Master, a.Nickname, a.DailyDD });
            Assert.Equal("", Ctl<Label>("dirtyLbl").Text);
            // Each change is logged as a SETTINGS line with its old and new value.
            Assert.Contains(",200,SETTINGS,0,,0,saved,0,Daily drawdown limit %: 0 -> 4.5,", Settings());
            Assert.Contains("Saved 3 changes", Field<Label>("toast").Text);
        }

        [Fact]
        public void ValidationMessagesSaveNothing()
        {
            Select("300");
            // A risk of 20% is out of range. The second answer closes the error box that follows
            // the confirmation.
            Ctl<ComboBox>("cbLot").SelectedIndex = (int)LotMode.RiskPercent;
            Ctl<NumericUpDown>("nLot").Value = 20;
            Ctl<NumericUpDown>("nMagic").Value = 1;
            string before = File.ReadAllText(Paths.Config);
            Press("SAVE & APPLY", DialogResult.Yes, DialogResult.OK);
            Assert.Equal("Risk per trade must be between 0.01% and 10%.", Asked.Last());
            Assert.Equal(before, File.ReadAllText(Paths.Config));
            // The form's own config keeps the old lot mode, as the file does.
            Assert.Equal(LotMode.BalanceRatio, Field<CopierConfig>("cfg").Get("300").Lot);
        }

        [Fact]
        public void MakingAnotherAccountMasterDemotesTheOldOneAndRepointsTheSlaves()
        {
            Select("200");
            // Role index 0 is master.
            Ctl<ComboBox>("cbRole").SelectedIndex = 0;
            Press("SAVE & APPLY", DialogResult.Yes);
            var cfg = CopierConfig.Load();
            // The old master becomes idle, and slave 300 now follows 200.
            Assert.Equal(new[] { "idle", "slave", "master" }, cfg.Accounts.Select(a => a.Role));
            Assert.Equal("200", cfg.Get("300").Master);
            Select("300");
            Assert.True(Ctl<NumericUpDown>("nDaily").Enabled);
            // Index 2 is not a slave role, so the daily limit is disabled.
            Ctl<ComboBox>("cbRole").SelectedIndex = 2;
            Assert.False(Ctl<NumericUpDown>("nDaily").Enabled);
        }

        [Fact]
        public void UnsavedChangesAreAskedAboutWhenLeaving()
        {
            Select("300");
            Ctl<TextBox>("tNick").Text = "Changed";
            // Cancel on the unsaved-changes prompt keeps the page and the edit.
            Answers.Enqueue(DialogResult.Cancel);
            Nav("dash");
            Assert.Contains("Unsaved changes on #300?", Asked.Last());
            Assert.True(Field<System.Collections.Generic.Dictionary<string, Panel>>("pages")["setup"].Visible);
            Answers.Enqueue(DialogResult.Cancel);
            // Going to the setup page itself asks too, and Cancel leaves the edit in place.
            Nav("setup");
            Assert.Equal("Changed", Ctl<TextBox>("tNick").Text);

            Answers.Enqueue(DialogResult.Cancel);
            // Cancel also blocks changing the list selection.
            Select("100");
            Assert.Equal("300", List.SelectedItem);

            Answers.Enqueue(DialogResult.Cancel);
            // Cancel also blocks closing the window.
            Form.Close(); Pump(60);
            Assert.True(Form.Visible);

            // No drops the edit and moves on, so nothing was saved. This is the fifth prompt.
            Answers.Enqueue(DialogResult.No);
            Select("100");
            Assert.Equal("", CopierConfig.Load().Get("300").Nickname);
            Assert.Equal("#100", Ctl<Label>("edTitle").Text.Split(' ')[0]);
            Assert.Equal(5, Asked.Count);
        }

        [Fact]
        public void QuickPresetFillsTheLimitsButSavesNothing()
        {
            Select("300");
            // Preset 2 fills 3.5 daily and 5.5 max and sets drawdown type 1, in the editor only.
            Ctl<ComboBox>("cbPreset").SelectedIndex = 2;
            Assert.Equal(new[] { 3.5m, 5.5m }, new[] { Ctl<NumericUpDown>("nDaily").Value, Ctl<NumericUpDown>("nMax").Value });
            Assert.Equal(1, Ctl<ComboBox>("cbDDType").SelectedIndex);
            Assert.Equal(0, CopierConfig.Load().Get("300").DailyDD);
            Press("SAVE & APPLY", DialogResult.Yes);
            Assert.Equal(5.5, CopierConfig.Load().Get("300").MaxDD);
        }

        [Fact]
        public void ResetLimitsSendsAResetCommand()
        {
            Select("300");
            Press("RESET LIMITS");
            // The command is stored as time|reset.
            Assert.EndsWith("|reset", CopierConfig.Load().Commands["300"]);
            // The reset is also logged as an APP line.
            Assert.Contains(",300,APP,0,,0,sent,0,Reset limits,", Settings());
        }

        [Fact]
        public void CheckSymbolMatchesResolvesTheMasterSymbols()
        {
            // Master 100 holds US30 and EURUSD, listed first, and its symbol list adds the rest.
            // NAS100, whose second field is 0, is left out.
            File.WriteAllText(Common("master_100.txt"), "P|1|US30\nP|2|EURUSD\n");
            File.WriteAllText(Common("symbols_100.txt"), "EURUSD|1|1\nXAUUSD|1|1\nNAS100|0|1\nBTCUSD|1|1\nGBPJPY|1|1\n");
            File.WriteAllText(Common("symbols_300.txt"), "m.EURUSD.x|1|1\nGOLD|1|1\nDJ30|1|1\nUSTEC|1|1\n");
            Select("300");
            Ctl<TextBox>("tPrefix").Text = "m.";
            Ctl<TextBox>("tSuffix").Text = ".x";
            Ctl<TextBox>("tMap").Text = "BTCUSD=GOLD";
            Press("CHECK SYMBOL MATCHES");
            // GBPJPY has no rule to match, so the row asks for a map entry.
            Assert.Equal(new[] { "US30|DJ30|alias", "EURUSD|m.EURUSD.x|prefix/suffix", "XAUUSD|GOLD|alias", "BTCUSD|GOLD|your map", "GBPJPY|NOT FOUND - add to the map|" },
                Rows(Ctl<DataGridView>("symGrid")));
        }
    }
}
