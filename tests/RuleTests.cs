/*
 * Unit-tests the app's logic outside the window. It covers symbol resolution, account and config
 * lines and their validation, and status, licence, log and history parsing. It also covers
 * terminal scanning and EA install, payload lookup, the file helpers, card texts and help text.
 * Most tests build input strings inline and join the results into strings or object arrays, so one
 * assert checks several fields at once. Files go under the test root that AppTest sets up, and
 * Status writes a status file that later parsing reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BELRINOR.Tests
{
    public class RuleTests : AppTest
    {
        /// <summary>
        /// Builds a slave symbol list from names. A leading ~ marks a hidden symbol and a leading !
        /// a non-tradable one, and the marker is stripped from the name.
        /// </summary>
        static List<SymInfo> Syms(params string[] names)
        {
            return names.Select(n => new SymInfo { Name = n.TrimStart('~', '!'), Visible = !n.StartsWith("~"), Tradable = !n.StartsWith("!") }).ToList();
        }

        /// <summary>
        /// Joins the resolved symbol and the rule that found it, so a miss reads "/".
        /// </summary>
        static string Resolve(string master, List<SymInfo> slave, string map = "", string prefix = "", string suffix = "")
        {
            string how;
            string target = SymbolMatcher.Resolve(master, slave, map, prefix, suffix, out how);
            return target + "/" + how;
        }

        [Fact]
        public void ResolveTriesMapExactPrefixSuffixBaseAliasInThatOrder()
        {
            var slave = Syms("EURUSD", "m.EURUSD.x", "GOLD.i", "XAUUSD.r", "~GBPUSD", "GBPUSD.sml", "!GBPUSDm", "DJ30", "USTEC");
            // Map keys match without regard to case, and the map wins over every other rule.
            Assert.Equal("GOLD.i/your map", Resolve("XAUUSD", slave, "xauusd=GOLD.i"));
            // A map target the slave does not have falls through to the automatic match on the
            // base name.
            Assert.Equal("XAUUSD.r/auto", Resolve("XAUUSD", slave, "XAUUSD=MISSING"));
            // An exact name match wins before the prefix and suffix are tried.
            Assert.Equal("EURUSD/exact", Resolve("EURUSD", slave, "", "m.", ".x"));
            // EURUSD.pro has no exact match. Its base EURUSD wrapped as m.EURUSD.x is found, and
            // the rule names both parts.
            Assert.Equal("m.EURUSD.x/prefix/suffix", Resolve("EURUSD.pro", slave, "", "m.", ".x"));
            // Same base: visible before hidden, tradable before disabled, then the shorter name.
            Assert.Equal("GBPUSD.sml/auto", Resolve("GBPUSD.pro", slave));
            // US30 maps to DJ30 and NAS100 to USTEC as aliases, once the base match has failed.
            Assert.Equal("DJ30/alias", Resolve("US30.cash", slave));
            Assert.Equal("USTEC/alias", Resolve("NAS100", slave));
            // When no rule finds a target, both the symbol and the rule are empty.
            Assert.Equal("/", Resolve("BTCUSD", slave));
            // An alias under four letters matches only as a whole name.
            Assert.Equal("/", Resolve("DJIA", Syms("DJ30")));
            // Base upper-cases, removes the slash and cuts the dotted tail. BABA shows that a name
            // with nothing to remove is kept whole.
            Assert.Equal("GBPUSD", SymbolMatcher.Base("gbp/usd.vx"));
            Assert.Equal("BABA", SymbolMatcher.Base("BABA"));
        }

        [Fact]
        public void ParseMapSkipsBrokenPairsAndKeepsTheFirstKey()
        {
            // Pairs split on ; and , and are trimmed. Pairs with an empty key, an empty value or
            // no = are dropped.
            var map = SymbolMatcher.ParseMap(" XAUUSD = GOLD ; =X; US30; XAUUSD=GOLD.i, us30=DJ30;NAS100=");
            // The repeated key XAUUSD keeps its first value, and lookups ignore case.
            Assert.Equal(new[] { "XAUUSD=GOLD", "us30=DJ30" }, map.Select(kv => kv.Key + "=" + kv.Value));
            Assert.Equal("GOLD", map["xauusd"]);
        }

        [Fact]
        public void AccountLinesRoundTripAndFallBackOnBadLotModes()
        {
            // Pipes in free text would break the |-separated line, so they come back as slashes
            // and the nickname is trimmed. The comma between map pairs comes back as ;.
            var a = new AccountCfg { Login = "7", Role = "slave", Master = "1", Shadow = true, Lot = LotMode.RiskPercent, LotValue = 0.5,
                Comment = "a|b", SymbolMap = "A=B,C=D", Nickname = " Prop | One ", DailyDD = 4.5, Trailing = true, DayResetHour = 22 };
            string line = a.ToLine();
            var b = AccountCfg.FromParts(line.Split('|'));
            // Writing the parsed account again gives the same line, so ToLine and FromParts agree.
            Assert.Equal(line, b.ToLine());
            Assert.Equal(new object[] { "a/b", "A=B;C=D", "Prop / One", LotMode.RiskPercent, true },
                         new object[] { b.Comment, b.SymbolMap, b.Nickname, b.Lot, b.Shadow });
            // 28 fields are the minimum: 28 parse and 27 give null. The nickname lies past field
            // 28, so with 28 fields it reads empty.
            var f = line.Split('|').Take(28).ToArray();
            // Field 6 is the lot mode, and 9 is no known mode, so it falls back to BalanceRatio.
            f[6] = "9";
            Assert.Equal(LotMode.BalanceRatio, AccountCfg.FromParts(f).Lot);
            Assert.Equal("", AccountCfg.FromParts(f).Nickname);
            Assert.Null(AccountCfg.FromParts(f.Take(27).ToArray()));
        }

        [Fact]
        public void ValidateNamesEveryProblemOfASlave()
        {
            // Each bad value adds one message, and the messages come in a fixed order.
            var a = new AccountCfg { Login = "7", Role = "slave", Master = "7", Lot = LotMode.RiskPercent, LotValue = 11,
                MaxDD = 100, DayResetHour = 24, Magic = 0 };
            Assert.Equal(new[] { "An account cannot copy itself.", "Risk per trade must be between 0.01% and 10%.",
                "Drawdown limits must be between 0 and 99%.", "Day reset hour must be 0-23.", "Magic number must be above 0." }, a.Validate());
            // With the master cleared and a zero fixed lot, only those two messages remain. Limits
            // of 0 and hour 0 pass.
            a.Master = ""; a.Lot = LotMode.FixedLot; a.LotValue = 0; a.MaxDD = 0; a.DayResetHour = 0; a.Magic = 1;
            Assert.Equal(new[] { "Choose a master account.", "Fixed lot must be above 0." }, a.Validate());
            a.Lot = LotMode.Multiplier;
            Assert.Equal("Multiplier must be above 0.", a.Validate()[1]);
            // The same values pass for a master, which skips these slave checks.
            a.Role = "master";
            Assert.Empty(a.Validate());
        }

        [Fact]
        public void ConfigParseKeepsTheFirstAccountAndReadsLicencesAndCommands()
        {
            // Mixes CRLF and LF line ends. The second acct line for login 1 is ignored, and the
            // cmd line with too few fields and the short acct line are skipped.
            var c = CopierConfig.Parse("# header\r\n" + Acct("1", "master", "") + "\r\n" + Acct("2", "slave", "1") + "\n" +
                Acct("1", "slave", "9") + "\nlic|1|KEY\nlic|2\ncmd|2|1700000000|close:all:copied\ncmd|3|x\nacct|short\n");
            Assert.Equal(new[] { "1:master", "2:slave" }, c.Accounts.Select(a => a.Login + ":" + a.Role));
            Assert.Equal("KEY", c.Licences.Single(kv => kv.Key == "1").Value);
            Assert.Equal("1700000000|close:all:copied", c.Commands.Single().Value);
            // One Serialize and Parse round trip gives the same text again.
            Assert.Equal(c.Serialize(), CopierConfig.Parse(c.Serialize()).Serialize());
            Assert.Equal("1", c.MasterLogin);
            // With no nickname, the label is the login after #.
            Assert.Equal("#2", c.Label("2"));
        }

        [Fact]
        public void SetMasterLeavesOneMasterAndSendCommandKeepsTheLatest()
        {
            var c = CopierConfig.Parse(Acct("1", "master", "") + "\n" + Acct("2", "slave", "1") + "\n" + Acct("3", "idle", ""));
            // Making 3 the master turns 1 idle and points slave 2 at 3.
            c.SetMaster("3");
            Assert.Equal(new[] { "idle", "slave", "master" }, c.Accounts.Select(a => a.Role));
            Assert.Equal("3", c.Get("2").Master);
            // Only the latest command per account is kept, stored as time|command.
            c.SendCommand("2", "reset");
            c.SendCommand("2", "close:loss:every");
            var cmd = c.Commands["2"].Split('|');
            Assert.Equal("close:loss:every", cmd[1]);
            // The time is the local Unix time when sent, so it lies at most five seconds before
            // the check.
            Assert.InRange(long.Parse(cmd[0]) - Util.LocalUnix(), -5, 0);
        }

        [Fact]
        public void StatusParsesItsFieldsAndDerivesOnlineOldEaAndDayPL()
        {
            // Index 4 is equity and 5 the day's starting value, so DayPL = 1050.5 - 1000 = 50.5.
            // Version 1.02 marks an old EA.
            Status("5", "slave", 4, "1050.5", 5, "1000", 20, "1.02", 25, "1", 23, "1");
            // A trailing CRLF does not break parsing.
            var s = AccountStatus.Parse(File.ReadAllText(Common("status_5.txt")) + "\r\n");
            Assert.Equal(new object[] { "5", "slave", 1050.5, 50.5, true, true, true, false, "Broker Ltd" },
                new object[] { s.Login, s.Role, s.Equity, s.DayPL, s.Online, s.OldEa, s.LockDay, s.LockHard, s.Title });
            // With no start value the day P/L is 0, a newer version clears OldEa, and with no
            // company the title falls back to the other name the status carries.
            s.DayStart = 0; s.Version = "1.10"; s.Company = "";
            Assert.Equal(new object[] { 0.0, false, "Srv-Demo" }, new object[] { s.DayPL, s.OldEa, s.Title });
            // A heartbeat 6000 behind the current tick is no longer online.
            s.Heartbeat = Util.TickNow() - 6000;
            Assert.False(s.Online);
            // Too few fields give null.
            Assert.Null(AccountStatus.Parse("5|slave|short"));
            // LoadAll leaves out this idle status for login 0 and returns only login 5.
            Status("0", "idle");
            Assert.Equal(new[] { "5" }, AccountStatus.LoadAll().Select(x => x.Login));
        }

        [Fact]
        public void LicenceParseExplainsEveryBadKey()
        {
            Assert.Equal("No key entered.", LicenceInfo.Parse("  ").Error);
            Assert.Equal("Key should look like BELRINOR-20271231-03-XXXXXXXXXXXXXXXX.", LicenceInfo.Parse("OTHER-20271231-03-0123456789ABCDEF").Error);
            Assert.Equal("Key date is not valid.", LicenceInfo.Parse("BELRINOR-20270230-03-0123456789ABCDEF").Error);
            // Case and outer spaces are ignored. Year 9999 means a lifetime key, and the
            // non-numeric slave count reads as 0 without an error.
            var ok = LicenceInfo.Parse(" belrinor-99991231-xx-0123456789abcdef ");
            Assert.Equal(new object[] { true, true, 0, "" }, new object[] { ok.WellFormed, ok.Lifetime, ok.Slaves, ok.Error });
        }

        [Fact]
        public void LogLinesSplitDetailAndPLByFieldCount()
        {
            // Fewer than nine fields is not a log line.
            Assert.Null(LogLine.Parse("t,1,OPEN,5,EURUSD,0.1,ok,3"));
            var nine = LogLine.Parse("t,1,OPEN,5,EURUSD,0.1,ok,3,copied");
            Assert.Equal(new object[] { "copied", "", false, false }, new object[] { nine.Detail, nine.PL, nine.HasPL, nine.IsClose });
            // A last field that reads as a number becomes the P/L, trimmed. Otherwise, as in the
            // next two lines, all text after field eight stays in the detail, commas included.
            var ten = LogLine.Parse("t,1,MASTER CLOSE,5,EURUSD,0.1,ok,3,closed, -12.5");
            Assert.Equal(new object[] { "closed", "-12.5", -12.5, true }, new object[] { ten.Detail, ten.PL, ten.PLValue, ten.IsClose });
            Assert.Equal("reason, with, commas", LogLine.Parse("t,1,SKIP,5,EURUSD,0.1,skipped,3,reason, with, commas").Detail);
            Assert.Equal("a,b", LogLine.Parse("t,1,SKIP,5,EURUSD,0.1,skipped,3,a,b").Detail);
            // PARTIAL counts as a close, as do CLOSE and MASTER CLOSE.
            Assert.True(LogLine.Parse("t,1,PARTIAL,5,EURUSD,0.1,ok,3,half").IsClose);
        }

        [Fact]
        public void HistoryKeepsTheTradesAfterTheLastHeader()
        {
            // Without an H header there is no history, even when trade lines exist.
            Assert.Null(AccountHistory.Parse(""));
            Assert.Null(AccountHistory.Parse("T|t|EURUSD|BUY|1|1|2|5"));
            // Only the last header and the trades after it count, and the short T line is skipped.
            // From the header, Count = 3 wins + 1 loss = 4 and WinRate = 3 / 4 = 75%.
            var h = AccountHistory.Parse("H|1|1|2|3|4|5|1|1|d1\nT|t|EURUSD|BUY|1|1|2|5\nH|1|10|20|30|40|50|3|1|d2\nT|t|XAUUSD|SELL|1|1|2|-5\nT|short\n");
            Assert.Equal(new object[] { 10.0, 50.0, "d2", 4, 75.0 }, new object[] { h.ClosedToday, h.Total, h.DayStart, h.Count, h.WinRate });
            Assert.Equal("XAUUSD", h.Trades.Single().Symbol);
            // An empty history gives a win rate of 0 rather than dividing by zero.
            Assert.Equal(0, new AccountHistory().WinRate);
        }

        [Fact]
        public void ScanFindsDataFoldersPortableAndNeverStartedTerminalsOnce()
        {
            // Builds three kinds of terminal. One has a data folder whose origin.txt points back
            // to its install, one is portable with its data beside the exe, and one has never run,
            // so it has no data folder.
            string extra = Temp(), install = Path.Combine(extra, "Installed");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "terminal.exe"), "");
            string data = Path.Combine(Paths.MQRoot, "HASH1");
            Directory.CreateDirectory(Path.Combine(data, "MQL4"));
            File.WriteAllText(Path.Combine(data, "origin.txt"), install);
            // Folders without an origin.txt, such as Community and NOTATERMINAL, are not taken as
            // terminals.
            Directory.CreateDirectory(Path.Combine(Paths.MQRoot, "Community", "MQL5"));
            Directory.CreateDirectory(Path.Combine(Paths.MQRoot, "NOTATERMINAL"));
            string portable = Path.Combine(extra, "Portable");
            Directory.CreateDirectory(Path.Combine(portable, "MQL5"));
            File.WriteAllText(Path.Combine(portable, "terminal64.exe"), "");
            string fresh = Path.Combine(extra, "Fresh");
            Directory.CreateDirectory(fresh);
            File.WriteAllText(Path.Combine(fresh, "terminal64.exe"), "");
            // The extra folder is listed twice and a missing one is added, yet each terminal must
            // appear once.
            TerminalScanner.ExtraFolders = new List<string> { extra, extra, Path.Combine(extra, "gone") };

            // The two arrays are the shipped EA files. Nothing is installed yet, so terminals with
            // data folders read Missing.
            var found = TerminalScanner.Scan(new byte[] { 5 }, new byte[] { 4 });
            // Fresh has no data folder, so it reads Run once with an empty DataDir. The installed
            // one reports its data folder, not the install folder.
            Assert.Equal(new[] { "MT5|Fresh|False|Run once|", "MT5|Portable|True|Missing|" + portable, "MT4|Installed|False|Missing|" + data },
                found.Select(t => t.Platform + "|" + t.Name + "|" + t.Portable + "|" + t.EaState + "|" + t.DataDir));
            // Exe still points into the install folder named by origin.txt.
            Assert.Equal(Path.Combine(install, "terminal.exe"), found[2].Exe);
        }

        [Fact]
        public void EaStateAndInstallEaFollowTheShippedFile()
        {
            var t = new TerminalInfo { Platform = "MT4", DataDir = Temp() };
            string err;
            // EaStateOf compares the file in the data folder with the shipped bytes: absent gives
            // Missing, equal gives Installed and different gives Update.
            Assert.Equal("Missing", TerminalScanner.EaStateOf(t, new byte[] { 1 }));
            // Null bytes mean there is nothing to install.
            Assert.False(TerminalScanner.InstallEa(t, null, out err));
            Assert.Equal("EA file not found next to the app.", err);
            Assert.True(TerminalScanner.InstallEa(t, new byte[] { 1 }, out err));
            Assert.EndsWith("MQL4/Experts/GALBENO Technical Solutions/GALBENO Trade Copier.ex4", t.EaFile);
            Assert.Equal("Installed", TerminalScanner.EaStateOf(t, new byte[] { 1 }));
            Assert.Equal("Update", TerminalScanner.EaStateOf(t, new byte[] { 2 }));
            // With no shipped bytes to compare, an existing file still reads Installed.
            Assert.Equal("Installed", TerminalScanner.EaStateOf(t, null));
            // A terminal with no data folder can neither report nor receive the EA.
            var never = new TerminalInfo();
            Assert.Equal("Run once", TerminalScanner.EaStateOf(never, null));
            Assert.False(TerminalScanner.InstallEa(never, new byte[] { 1 }, out err));
            Assert.Equal("Start this terminal once so it creates its data folder.", err);
        }

        [Fact]
        public void PayloadLooksBesideTheAppThenInItsEaFolder()
        {
            // Get prefers the copy beside the app over the one in its EA folder, and returns null
            // when neither exists.
            File.WriteAllText(Path.Combine(Bin, "payload-beside.txt"), "beside");
            File.WriteAllText(Path.Combine(Bin, "EA", "payload-beside.txt"), "ea");
            File.WriteAllText(Path.Combine(Bin, "EA", "payload-ea.txt"), "ea");
            try
            {
                Assert.Equal("beside", System.Text.Encoding.ASCII.GetString(Payload.Get("BELRINOR.none", "payload-beside.txt")));
                Assert.Equal("ea", System.Text.Encoding.ASCII.GetString(Payload.Get("BELRINOR.none", "payload-ea.txt")));
                Assert.Null(Payload.Get("BELRINOR.none", "payload-missing.txt"));
                // The shipped ex4 bytes must contain this version marker.
                Assert.Contains("version=1.03", System.Text.Encoding.ASCII.GetString(Payload.Ex4));
            }
            finally { foreach (var f in new[] { "payload-beside.txt", "EA/payload-beside.txt", "EA/payload-ea.txt" }) File.Delete(Path.Combine(Bin, f)); }
        }

        [Fact]
        public void WriteAtomicReplacesWholeFilesAndReadSharedReadsWhileOpen()
        {
            // The target folder does not exist yet, so WriteAtomic has to create it.
            string f = Path.Combine(Root, "new", "x.txt");
            Util.WriteAtomic(f, "one");
            // The non-ASCII character checks the encoding round trip, and no .app.tmp file may be
            // left behind.
            Util.WriteAtomic(f, "twö");
            Assert.False(File.Exists(f + ".app.tmp"));
            // ReadShared must read a file another handle holds open for writing.
            using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                Assert.Equal("twö", Util.ReadShared(f));
            // A file in a missing folder reads as null instead of throwing.
            Assert.Null(Util.ReadShared(Path.Combine(Root, "missing", "x.txt")));
        }

        [Fact]
        public void CardTextsFollowTheConfigAndStatus()
        {
            // A null config gives no lot text.
            Assert.Equal("", AccountCard.LotText(null));
            Assert.Equal("MASTER LOTS ×1.50 · MAX 2", AccountCard.LotText(new AccountCfg { Lot = LotMode.Multiplier, LotValue = 1.5, MaxLot = 2 }));
            Assert.Equal("RISK 0.50% PER TRADE", AccountCard.LotText(new AccountCfg { Lot = LotMode.RiskPercent, LotValue = 0.5 }));
            // A default config scales to balance at 1.00.
            Assert.Equal("SCALED TO BALANCE ×1.00", AccountCard.LotText(new AccountCfg()));
            // LOCKED wins over PAUSED, which wins over SHADOW. Shadow can come from the status or
            // the config, and with none of these the slave is COPYING.
            var s = new AccountStatus { LockHard = true, Shadow = true };
            var off = new AccountCfg { Enabled = false };
            Assert.Equal("LOCKED", AccountCard.SlaveState(s, off));
            s.LockHard = false;
            Assert.Equal("PAUSED", AccountCard.SlaveState(s, off));
            Assert.Equal("SHADOW", AccountCard.SlaveState(s, null));
            Assert.Equal("SHADOW", AccountCard.SlaveState(new AccountStatus(), new AccountCfg { Shadow = true }));
            Assert.Equal("COPYING", AccountCard.SlaveState(new AccountStatus(), null));
            Assert.Equal("", AccountCard.Sig(null, null, null));
            // Changing the config or adding a history must change the signature.
            string sig = AccountCard.Sig(s, off, null);
            Assert.NotEqual(sig, AccountCard.Sig(s, new AccountCfg(), null));
            Assert.NotEqual(sig, AccountCard.Sig(s, off, new AccountHistory()));
        }

        [Fact]
        public void HelpTextPrefersSettingsAndGivesEmptyForUnknown()
        {
            // For looks through the settings texts first, then the buttons, and gives empty for an
            // unknown label.
            Assert.StartsWith("A name you choose", HelpText.For("Nickname"));
            Assert.StartsWith("Shows a summary", HelpText.For("SAVE & APPLY"));
            Assert.Equal("", HelpText.For("NO SUCH LABEL"));
        }
    }
}
