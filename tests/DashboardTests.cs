using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BELRINOR.Tests
{
    public class DashboardTests : AppTest
    {
        public DashboardTests()
        {
            Config(Acct("100", "master", ""), Acct("200", "slave", "100"), Acct("300", "slave", "100"));
            Status("100", "master", 19, "NONE");
            Status("200", "slave", 4, "10250", 11, 7);
            File.WriteAllText(Common("hist_200.txt"), "H|200|120|-30|400|900|2500|7|3|2026.12.18\n" +
                "T|2026.12.18 09:00|EURUSD|BUY|0.10|1.1000|1.1050|50\nT|2026.12.18 10:00|XAUUSD|SELL|0.20|2000|2010|-20\n");
        }

        AccountCard[] Cards() { return All<AccountCard>(Form).ToArray(); }

        static void Paints(Control c) { using (var b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height))) c.DrawToBitmap(b, c.ClientRectangle); }

        [Fact]
        public void DashboardShowsACardPerAccountAndFollowsTheStatusFiles()
        {
            Open();
            var cards = Cards();
            // 300 is configured but has never reported, so it has no card.
            Assert.Equal(new[] { "100", "200" }, cards.Select(c => c.S.Login));
            Assert.True(cards.All(c => c.S.Online));
            Assert.Equal(120, cards[1].H.ClosedToday);
            Assert.Equal("slave", cards[1].C.Role);
            Assert.Equal(370, cards[1].TodayPL);
            Assert.Equal("1 copying   ·   0 paused", Field<Label>("slaveSummary").Text);
            foreach (var c in cards.Cast<Control>().Concat(new Control[] { Field<Panel>("kpis"), Field<Panel>("header") })) Paints(c);

            Status("200", "slave", 4, "10300", 25, 1);
            Pump(700);
            Assert.Equal(10300, Cards()[1].S.Equity);
            Assert.Equal("0 copying   ·   0 paused   ·   1 locked", Field<Label>("slaveSummary").Text);
            // An older EA alone changes what the card shows, so the card is drawn again.
            bool redrawn = false;
            Cards()[1].Invalidated += (s, e) => redrawn = true;
            Status("200", "slave", 4, "10300", 25, 1, 20, "1.02");
            Pump(700);
            Assert.True(redrawn);
            // Back from another page, a card shows the account as it is now, not as it was.
            Status("100", "master", 19, "NONE", 21, Environment.TickCount - 4000);
            Pump(700);
            Nav("log");
            Pump(1500);
            Status("100", "master", 19, "NONE");
            Pump(600);
            Nav("dash");
            Assert.True(Cards()[0].S.Online);

            Status("200", "slave", 21, Environment.TickCount - 20000);
            Pump(700);
            Assert.False(Cards()[1].S.Online);
            Paints(Cards()[1]);
        }

        [Fact]
        public void LastTwentyTradesOpensTheTradeList()
        {
            Open();
            var card = Cards()[1];
            MouseUp(card, new Point(card.TradesRect.X + 20, card.TradesRect.Y + 10));
            var popup = Popup();
            var grid = All<DataGridView>(((ToolStripControlHost)popup.Items[0]).Control).Single();
            Assert.Equal(new[] { "2026.12.18 09:00|EURUSD|BUY|0.10|1.1000|1.1050|+50.00", "2026.12.18 10:00|XAUUSD|SELL|0.20|2000|2010|-20.00" }, Rows(grid));
            popup.Close();
        }

        [Fact]
        public void PauseAndResumeAreSavedAndLogged()
        {
            Open();
            Press("PAUSE ALL");
            var cfg = CopierConfig.Load();
            Assert.False(cfg.Get("200").Enabled || cfg.Get("300").Enabled);
            Assert.Contains(",200,APP,0,,0,paused,0,Paused from the Dashboard - open copies still follow the master,", Settings());
            Assert.Contains("All slaves paused", Field<Label>("toast").Text);

            Press("RESUME ALL");
            Assert.True(CopierConfig.Load().Get("300").Enabled);

            var card = Cards()[1];
            MouseUp(card, new Point(card.MenuRect.X + 5, card.MenuRect.Y + 5));
            Menu("Pause this slave");
            Assert.False(CopierConfig.Load().Get("200").Enabled);
            Assert.True(CopierConfig.Load().Get("300").Enabled);
            Assert.Contains("#200 is paused", Field<Label>("toast").Text);
        }

        [Fact]
        public void CloseTradesAsksThenQueuesACommand()
        {
            Open();
            Press("CLOSE TRADES ▾");
            Answers.Enqueue(DialogResult.No);
            Menu("Close EVERY trade on EVERY account");
            Assert.Contains("The master's trades close too", Asked.Last());
            Assert.Empty(CopierConfig.Load().Commands);

            Press("CLOSE TRADES ▾");
            Answers.Enqueue(DialogResult.Yes);
            Menu("Close ALL copied trades");
            var cmds = CopierConfig.Load().Commands;
            Assert.Equal(new[] { "200", "300" }, cmds.Keys.OrderBy(k => k));
            Assert.EndsWith("|close:all:copied", cmds["300"]);
            Assert.Contains("cmd|200|", File.ReadAllText(Paths.Config));

            Press("CLOSE TRADES ▾");
            Answers.Enqueue(DialogResult.Yes);
            Menu("#100", "Close every losing trade");
            Assert.EndsWith("|close:loss:every", CopierConfig.Load().Commands["100"]);

            var card = Cards()[1];
            MouseUp(card, new Point(card.MenuRect.X + 5, card.MenuRect.Y + 5));
            Answers.Enqueue(DialogResult.Yes);
            Menu("Close copied trades in profit");
            Assert.EndsWith("|close:profit:copied", CopierConfig.Load().Commands["200"]);
            Assert.Contains(",200,APP,0,,0,sent,0,Close copied trades in profit,", Settings());

            Nav("setup");
            Press("CLOSE TRADES ▾");
            Answers.Enqueue(DialogResult.Yes);
            Menu("Close EVERY trade on this account");
            Assert.EndsWith("|close:all:every", CopierConfig.Load().Commands["100"]);
        }
    }
}
