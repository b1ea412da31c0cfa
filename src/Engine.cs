/*
 * Turns the text files written by the MetaTrader copier EAs into data for the app: slave symbol
 * lists, the master's open symbols, per-account trade history and activity CSV lines.
 * SymbolMatcher resolves a master symbol to a slave's symbol by trying these in order: the user's
 * map, the exact name, the broker prefix/suffix, the same currency-pair base, and then alias
 * groups. When several slave symbols fit, it ranks them with a score. LogLine and AccountHistory
 * parse comma- and pipe-separated records read through Util.ReadShared. Payload loads embedded
 * resources and falls back to files on disk, and HelpText maps UI labels to popup text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BELRINOR
{
    /// Symbol matching. Works from the master and the slave's symbol lists alone, so every slave
    /// resolves to its own native name. Also reused to learn symbols a slave never copied to,
    /// for "Close all" and duplicate-blocking.
    public static class SymbolMatcher
    {
        /// <summary>
        /// Codes are wrapped in pipes so that Base, by searching for "|" + code + "|", only matches
        /// a whole three-letter entry.
        /// </summary>
        static readonly string Ccy = "|USD|EUR|GBP|JPY|CHF|CAD|AUD|NZD|XAU|XAG|XPT|XPD|BTC|ETH|LTC|XRP|SEK|NOK|DKK|SGD|HKD|ZAR|MXN|TRY|PLN|CNH|HUF|CZK|";

        /// <summary>
        /// Each entry is one comma-separated alias set that Resolve treats as equivalent names.
        /// Two-letter aliases such as "DJ" and "CL" can only match a symbol exactly, because
        /// AliasHit needs four characters for a prefix match.
        /// </summary>
        public static readonly string[] Groups = {
            "XAUUSD,GOLD", "XAGUSD,SILVER", "US30,DJ30,WS30,DOW30,USA30,DJI30,DJ",
            "NAS100,USTEC,NDX100,US100,NQ100,NASDAQ,USTECH", "SPX500,US500,SP500,USA500,SPX",
            "GER40,DE40,GER30,DE30,DAX40,DAX", "UK100,FTSE100,FTSE", "USOIL,WTI,XTIUSD,USOUSD,OILUSD,CL",
            "UKOIL,BRENT,XBRUSD,UKOUSD", "BTCUSD,BITCOIN,BTCUSDT", "ETHUSD,ETHEREUM,ETHUSDT",
            "JP225,JPN225,NIKKEI,NI225", "HK50,HSI50,HK33", "AUS200,AU200,ASX200",
            "FRA40,FR40,CAC40", "EU50,STOXX50,EUSTX50", "NATGAS,XNGUSD,NGAS"
        };

        /// Strip everything but letters and digits: "XAU/USD.m" → "XAUUSD".
        public static string Norm(string s)
        {
            var sb = new System.Text.StringBuilder();
            // A null input becomes empty, and text is uppercased before filtering, so lowercase
            // letters survive. The broker suffix is kept too: "XAU/USD.m" gives "XAUUSDM", which
            // is why Base cuts currency pairs to six characters.
            foreach (char c in (s ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        /// The currency pair part of a symbol. Only the first six characters count when they are
        /// two real currencies - so "GBPUSD.vx" is GBPUSD, but a stock like "BABA" is "BABA".
        public static string Base(string s)
        {
            string n = Norm(s);
            // Example: "GBPUSD.vx" normalises to "GBPUSDVX", and GBP and USD are both listed, so
            // the result is "GBPUSD". "US30.cash" gives "US30CASH", but "US3" is not listed, so
            // the whole string is returned. "GER40" is shorter than six and is returned as is.
            if (n.Length >= 6 && Ccy.Contains("|" + n.Substring(0, 3) + "|") && Ccy.Contains("|" + n.Substring(3, 3) + "|"))
                return n.Substring(0, 6);
            return n;
        }

        // An alias must match as a whole (XBRUSD = BRENT) or match a real CFD name from its start
        // (GERMANY40 starts with GER40). The minimum length rule stops "GOLD" matching "GOLDMINE".
        static bool AliasHit(string norm, string alias)
        {
            // Both arguments are already uppercase letters and digits, so an ordinal comparison is
            // enough. Example: "GER40CASH" hits alias "GER40" by prefix, while "CL" only hits a
            // symbol that is exactly "CL".
            return norm == alias || (alias.Length >= 4 && norm.StartsWith(alias, StringComparison.Ordinal));
        }

        // Rank candidates: visible before hidden, tradable before trade-disabled, then shortest name.
        static int Score(SymInfo s) { return s.Name.Length + (s.Visible ? 0 : 100) + (s.Tradable ? 0 : 1000); }

        /// <summary>
        /// Entries are split on ';' or ','. Keys are looked up case-insensitively, and values keep
        /// their case. Example: "XAUUSD=GOLD.i; US30=DJ30" gives XAUUSD→GOLD.i and US30→DJ30.
        /// </summary>
        public static Dictionary<string, string> ParseMap(string map)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (map ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // Skips entries that have no '=' or that start with '=', since they have no key.
                if (eq <= 0) continue;
                string k = pair.Substring(0, eq).Trim(), v = pair.Substring(eq + 1).Trim();
                // When a key repeats, the first value is kept.
                if (k != "" && v != "" && !d.ContainsKey(k)) d[k] = v;
            }
            return d;
        }

        /// The slave symbol to trade for a master symbol, and how it was found (empty when none).
        public static string Resolve(string master, List<SymInfo> slave, string map, string prefix, string suffix, out string how)
        {
            how = "";
            // This set uses the default case-sensitive comparer, so a mapped target or an exact
            // match must be spelled exactly as the slave lists it.
            var names = new HashSet<string>(slave.Select(x => x.Name));
            var custom = ParseMap(map);
            // If the mapped name is not on the slave, the later steps still run instead of
            // returning empty.
            string mapped; if (custom.TryGetValue(master, out mapped) && names.Contains(mapped)) { how = "your map"; return mapped; }
            if (names.Contains(master)) { how = "exact"; return master; }

            // The slave has its own broker prefix or suffix: try "<prefix>EURUSD<suffix>".
            string pfx = prefix ?? "", sfx = suffix ?? "";
            // The full master name is tried before its base. With prefix "m." and master
            // "EURUSD.x", this tries "m.EURUSD.x" and then "m.EURUSD".
            if (pfx != "" || sfx != "")
            { if (names.Contains(pfx + master + sfx)) { how = "prefix/suffix"; return pfx + master + sfx; }
              if (names.Contains(pfx + Base(master) + sfx)) { how = "prefix/suffix"; return pfx + Base(master) + sfx; } }

            // mb drives the base comparison and alias group selection, and mn drives the alias
            // prefix test.
            string mb = Base(master), mn = Norm(master);

            // 1) Same base, suffix differs ("EURUSD" -> "EURUSD.r", "EURUSD.sml").
            SymInfo best = null;
            // Only a strictly lower score replaces best, so on a tie the earlier symbol in the
            // slave list wins.
            foreach (var s in slave)
                if (Base(s.Name) == mb && (best == null || Score(s) < Score(best))) best = s;
            if (best != null) { how = "auto"; return best.Name; }

            // 2) Recognised synonyms ("GERMANY40" -> "GER40.gst"). Alias sets are disjoint, so the
            //    first one that mentions the master symbol is the right group.
            foreach (string g in Groups)
            {
                var aliases = g.Split(',');
                // Example: master "GOLD.pro" gives mn "GOLDPRO", which starts with the four-letter
                // alias "GOLD", so the XAUUSD group is chosen.
                if (!aliases.Any(a => mb == a || AliasHit(mn, a))) continue;
                foreach (var s in slave)
                {
                    string sn = Norm(s.Name);
                    // A slave symbol qualifies if its base equals any alias in the group or its
                    // normalised name hits one. For example, "XAUUSD.m" qualifies through base
                    // "XAUUSD".
                    if (aliases.Any(a => Base(s.Name) == a || AliasHit(sn, a)))
                        if (best == null || Score(s) < Score(best)) best = s;
                }
                // If a group mentions the master but no slave symbol fits, the loop moves on to
                // later groups.
                if (best != null) { how = "alias"; return best.Name; }
            }
            // No candidate was found by any step, so the caller gets an empty name and an empty
            // how.
            return "";
        }

        /// Symbols a terminal has ever heard of. Needed to close a slave's copies once the master
        /// has removed a symbol, and to check whether a symbol is already traded by someone else.
        public static List<SymInfo> LoadSymbols(string login)
        {
            var list = new List<SymInfo>();
            // If the file cannot be read, an empty list is returned.
            string txt = Util.ReadShared(Path.Combine(Paths.Common, "symbols_" + login + ".txt"));
            if (txt == null) return list;
            foreach (string ln in txt.Split('\n'))
            {
                var f = ln.Trim().Split('|');
                // The expected line is name|visible|tradable, and a flag is true only when its
                // text is "1". Lines with fewer than three fields or an empty name are skipped,
                // and extra fields are ignored.
                if (f.Length >= 3 && f[0] != "")
                    list.Add(new SymInfo { Name = f[0], Visible = f[1] == "1", Tradable = f[2] == "1" });
            }
            return list;
        }

        /// Symbols the master has open - used to refuse a slave copying a symbol twice.
        public static List<string> MasterOpenSymbols(string master)
        {
            var list = new List<string>();
            string txt = Util.ReadShared(Path.Combine(Paths.Common, "master_" + master + ".txt"));
            if (txt == null) return list;
            foreach (string ln in txt.Split('\n'))
            {
                var f = ln.Trim().Split('|');
                // Only "P" records are counted, and their third field is the symbol. Repeated
                // symbols are listed once, in order of first appearance.
                if (f.Length >= 3 && f[0] == "P" && !list.Contains(f[2])) list.Add(f[2]);
            }
            return list;
        }
    }

    /// One line of a slave's activity CSV: Time,Login,Action,MasterId,Symbol,Lots,Result,Latency[,Detail][,PL]
    /// PL (realised profit/loss) is the last field on close lines and empty everywhere else.
    public class LogLine
    {
        /// <summary>
        /// PL starts as "", so HasPL stays false unless Parse fills it in.
        /// </summary>
        public string Time, Login, Action, MasterId, Symbol, Lots, Result, Latency, PL = "", Detail;
        public bool HasPL { get { return PL != ""; } }
        public double PLValue { get { return Util.D(PL); } }
        /// Lines that carry a profit/loss figure, or that closed a position.
        public bool IsClose { get { return HasPL || Action.Contains("CLOSE") || Action.Contains("PARTIAL"); } }

        /// <summary>
        /// Returns null for fewer than nine fields. With exactly ten fields, where the last is
        /// empty or numeric, field 8 becomes Detail and field 9 becomes PL. Otherwise everything
        /// from field 8 onward is rejoined with commas into Detail. So with eleven fields, or ten
        /// ending in text, a comma inside the detail is kept.
        /// </summary>
        public static LogLine Parse(string ln)
        {
            var f = ln.Split(',');
            if (f.Length < 9) return null;
            var r = new LogLine { Time = f[0], Login = f[1], Action = f[2], MasterId = f[3], Symbol = f[4], Lots = f[5], Result = f[6], Latency = f[7] };
            if (f.Length == 10 && (f[9] == "" || IsNum(f[9]))) { r.Detail = f[8]; r.PL = f[9].Trim(); }
            else r.Detail = string.Join(",", f, 8, f.Length - 8);
            return r;
        }
        /// <summary>
        /// Parsed with Util.Inv and NumberStyles.Float, which accept a sign, a decimal point and an
        /// exponent, but not thousands separators.
        /// </summary>
        static bool IsNum(string s) { double d; return double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, Util.Inv, out d); }

        /// <summary>
        /// Reads each CSV in Paths.Logs and keeps only its tail. Example: with perAccount 50 and
        /// 200 split lines, indexes 149 to 199 are parsed. A trailing empty element from a final
        /// newline fails Parse and is dropped.
        /// </summary>
        public static List<LogLine> LoadRecent(int perAccount)
        {
            var all = new List<LogLine>();
            if (!Directory.Exists(Paths.Logs)) return all;
            foreach (var f in Directory.GetFiles(Paths.Logs, "*.csv"))
            {
                var txt = Util.ReadShared(f);
                if (txt == null) continue;
                var lines = txt.Split('\n');
                for (int i = Math.Max(0, lines.Length - perAccount - 1); i < lines.Length; i++)
                {
                    var p = Parse(lines[i].Trim());
                    if (p != null) all.Add(p);
                }
            }
            // Sorts in descending ordinal order of the Time text, which gives newest first when
            // timestamps are fixed-width and year-first.
            all.Sort((a, b) => string.CompareOrdinal(b.Time, a.Time));
            return all;
        }
    }

    /// <summary>
    /// One "T" record from a history file. Every value stays as text except PL, which is parsed.
    /// </summary>
    public class TradeRow
    {
        public string Time, Symbol, Side, Lots, Open, Close;
        public double PL;
    }

    /// Per-account history (hist_<login>.txt) written by the master EA. ClosedToday resets at the
    /// prop firm's trading day; Yesterday is the closed day before it.
    public class AccountHistory
    {
        /// <summary>
        /// These fields are filled from fields 2 to 6 of the "H" record, with Wins in field 7,
        /// Losses in field 8 and DayStart in field 9. Field 1 is not read.
        /// </summary>
        public double ClosedToday, Yesterday, Week, Month, Total;
        public int Wins, Losses;
        public string DayStart = "";
        public List<TradeRow> Trades = new List<TradeRow>();

        public int Count { get { return Wins + Losses; } }
        /// <summary>
        /// Example: 3 wins and 1 loss give 75. With no trades the result is 0, which avoids
        /// dividing by zero.
        /// </summary>
        public double WinRate { get { return Count == 0 ? 0 : 100.0 * Wins / Count; } }

        /// Parse the hist_<login>.txt format. Records are "H|..." then one "T|..." per closed trade.
        public static AccountHistory Parse(string text)
        {
            // Returns null for empty text, and also when no valid "H" line appears.
            if (string.IsNullOrEmpty(text)) return null;
            AccountHistory h = null;
            foreach (var ln in text.Split('\n'))
            {
                var f = ln.Trim().Split('|');
                // An "H" line needs at least ten fields. A later "H" line replaces the object, so
                // trades gathered before it are lost. A "T" line needs eight fields and is ignored
                // until an "H" line has been seen.
                if (f[0] == "H" && f.Length >= 10)
                {
                    h = new AccountHistory
                    {
                        ClosedToday = Util.D(f[2]), Yesterday = Util.D(f[3]), Week = Util.D(f[4]),
                        Month = Util.D(f[5]), Total = Util.D(f[6]), Wins = (int)Util.L(f[7]), Losses = (int)Util.L(f[8]),
                        DayStart = f[9]
                    };
                }
                else if (f[0] == "T" && f.Length >= 8 && h != null)
                    h.Trades.Add(new TradeRow { Time = f[1], Symbol = f[2], Side = f[3], Lots = f[4], Open = f[5], Close = f[6], PL = Util.D(f[7]) });
            }
            return h;
        }
        /// <summary>
        /// Returns null when the file is unreadable or has no header.
        /// </summary>
        public static AccountHistory Load(string login) { return Parse(Util.ReadShared(Path.Combine(Paths.Common, "hist_" + login + ".txt"))); }
        public static Dictionary<string, AccountHistory> LoadAll(IEnumerable<string> logins)
        {
            var d = new Dictionary<string, AccountHistory>();
            // Accounts without a usable history are left out of the dictionary, and a repeated
            // login overwrites its earlier entry.
            foreach (var l in logins) { var h = Load(l); if (h != null) d[l] = h; }
            return d;
        }
    }

    /// The embedded accessory files (PDF guide, EA binaries).
    public static class Payload
    {
        /// <summary>
        /// First tries the embedded manifest resource. Any exception there is swallowed, and the
        /// method then looks for fileName next to the executable and then in its "EA" subfolder.
        /// Returns null if nothing is found or readable.
        /// </summary>
        public static byte[] Get(string resName, string fileName)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(resName))
                    if (s != null) { var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }
            }
            catch { }
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            foreach (string c in new[] { Path.Combine(dir, fileName), Path.Combine(Path.Combine(dir, "EA"), fileName) })
                if (File.Exists(c)) { try { return File.ReadAllBytes(c); } catch { } }
            return null;
        }
        /// <summary>
        /// Every access to these properties calls Get again and loads the bytes afresh.
        /// </summary>
        public static byte[] Ex5 { get { return Get("BELRINOR.ex5", "GALBENO Trade Copier.ex5"); } }
        public static byte[] Ex4 { get { return Get("BELRINOR.ex4", "GALBENO Trade Copier.ex4"); } }
        public static byte[] Guide { get { return Get("BELRINOR.guide.pdf", "GALBENO Trade Copier - User Guide.pdf"); } }
        public static byte[] Logo { get { return Get("BELRINOR.logo.png", "logo.png"); } }
    }

    /// Plain-English descriptions shown in a hover popup next to buttons and settings.
    /// Written for traders, not MetaTrader developers — no jargon where a simpler word works.
    public static class HelpText
    {
        /// <summary>
        /// Settings are searched before Buttons, so a label present in both gets the settings text.
        /// Both dictionaries compare keys case-sensitively, so labels must match exactly, including
        /// the "▾" and "…" characters. An unknown label yields "".
        /// </summary>
        public static string For(string label)
        {
            string t;
            if (Settings.TryGetValue(label, out t)) return t;
            if (Buttons.TryGetValue(label, out t)) return t;
            return "";
        }

        /// <summary>
        /// Keys are the on-screen setting labels. A repeated key in this initializer would throw
        /// when the class is first used.
        /// </summary>
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            { "Nickname", "A name you choose for this account, e.g. \"FTMO 100k Phase 1\". Shown on the Dashboard, the account list and the Activity log. Does not change any trading." },
            { "This account is", "Master = the account whose trades are copied. Slave = copies the master. Not used = the copier ignores this account. Only one account can be the master." },
            { "Copying", "Ticked = this slave copies new master trades. Unticked = PAUSED: no new trades are copied, but copies already open still follow the master's closes and SL/TP moves." },
            { "Mode", "Live places real trades. Shadow only writes to the Activity log what it would have done - use it to test a new account safely." },
            { "Lot sizing", "How big each copied trade is: the same lots as the master, a multiple of them, a fixed lot, scaled to this account's size, or a % of equity risked to the master's stop loss." },
            { "Value", "The number used by the lot sizing above: a multiplier (×), a fixed lot size, or a risk % - see the hint next to it." },
            { "Max lot per trade", "No copied trade will ever be bigger than this. 0 = no cap." },
            { "If the lot is below minimum", "When the worked-out lot is smaller than the broker allows: open the broker minimum (usually 0.01) or skip that trade." },
            { "Quick preset", "Fills the drawdown limits with safe values for common prop-firm types. You can still change them before saving." },
            { "Daily drawdown limit %", "Loss allowed in one trading day, from the day's starting balance/equity. When reached, every copied trade on this account is closed and copying pauses until the next day. 0 = off." },
            { "Max drawdown limit %", "Total loss allowed. When reached, copied trades are closed and the account stays locked until you press Reset limits. 0 = off." },
            { "Max drawdown type", "Static = measured from the start balance (most 2-step challenges). Trailing = measured from the highest equity reached (many 1-step and instant-funding accounts)." },
            { "Start balance", "The account size your limits are measured from, e.g. 100000 for a 100k challenge. 0 = the balance when copying first started." },
            { "Profit target %", "When equity reaches start balance + this %, copied trades are closed and copying stops - locks in a passed challenge. 0 = off." },
            { "Day resets at (server hour)", "The broker-server hour your prop firm starts a new trading day. Most use 0 (server midnight)." },
            { "Stop loss", "Copy the master's stop loss and follow every change to it (break-even, trailing)." },
            { "Take profit", "Copy the master's take profit and follow every change to it." },
            { "Reverse", "Opposite trades: a master buy becomes a sell, and the stop loss and take profit swap." },
            { "When copying starts", "Off = only trades the master opens from now on are copied. On = trades already open on the master are copied too." },
            { "Max price difference (points)", "Skip a copy if the price on this account has already moved more than this many points from the master's entry. 0 = always copy." },
            { "Trade comment", "Comment put on copied trades (e.g. BRIBENEX#123). Leave blank for no comment." },
            { "Magic number", "ID the copier uses for its trades on this account. Change it only if another EA here uses the same number (7770777)." },
            { "Only copy master magic", "Copy only the master trades of one EA (its magic number). 0 = copy every master trade." },
            { "Symbol map", "Only for unusual names: master=this account, separated by ; e.g. XAUUSD=GOLD.i; US30=DJ30. Normal suffixes are matched automatically." },
            { "Never copy", "Symbols that are never copied to this account, separated by ;  e.g. BTCUSD; US30" },
            { "Broker prefix", "Text this broker puts before every symbol name, e.g. \"m.\". Usually blank." },
            { "Broker suffix", "Text this broker puts after every symbol name, e.g. \".r\" or \"m\". Usually blank - suffixes are found automatically." },
        };

        /// <summary>
        /// Keys are the exact button captions that For looks up.
        /// </summary>
        public static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
        {
            { "SAVE & APPLY", "Shows a summary of what you changed, then saves it. The account picks it up within half a second." },
            { "RESET LIMITS", "Unlocks this account after a drawdown or profit-target lock and starts measuring again from today's equity." },
            { "CLOSE TRADES ▾", "Close trades in profit, losing trades or all trades - copied trades only, or every trade on the account." },
            { "PAUSE ALL", "Stops every slave taking new trades. Copies already open keep following the master's closes and SL/TP." },
            { "RESUME ALL", "Every paused slave starts copying new master trades again." },
            { "CHECK SYMBOL MATCHES", "Shows which symbol on this account each master symbol will be copied to." },
            { "INSTALL EA IN ALL", "Copies the copier EA into every MT4/MT5 terminal found on this PC." },
            { "RESCAN", "Looks for MetaTrader terminals again." },
            { "START TERMINAL", "Starts the selected terminal." },
            { "OPEN DATA FOLDER", "Opens the selected terminal's data folder." },
            { "ADD FOLDER…", "Add a folder with portable MetaTrader installs so the copier can find them." },
            { "RESTART FOR UPDATE", "Closes and reopens terminals still running an older copier EA so they load the new one. Open trades stay at the broker." },
            { "ACTIVATE", "Saves your licence key. The master EA checks it within 5 seconds." },
            { "OPEN LOG FOLDER", "Opens the folder with the activity CSV files." },
        };
    }
}
