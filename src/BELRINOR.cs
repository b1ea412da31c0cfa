/*
 * Holds the shared settings and status files that the app and the copier Expert Advisor inside
 * MetaTrader terminals both use, and finds those terminals on disk. Paths derives every location
 * from one app data root, and Util supplies invariant number parsing plus shared reads and atomic
 * writes of those files. CopierConfig.Load reads config.txt into AccountCfg entries, licence keys
 * and pending commands. Save serializes all of it and replaces the file in one rename.
 * AccountStatus.LoadAll parses the status_*.txt files in the same folder. TerminalScanner lists
 * terminals from their data folders and Program Files, marks running ones, and compares each
 * installed EA binary with the bytes the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BELRINOR
{
    /// <summary>
    /// Every path is rebuilt on each access, so a change to BELRINOR_ROOT or BELRINOR_LOCAL takes
    /// effect on the next read without a restart.
    /// </summary>
    public static class Paths
    {
        // App data root; BELRINOR_ROOT overrides it.
        public static string AppData
        {
            get
            {
                // An empty variable counts as unset and falls back to the roaming application data
                // folder.
                string env = Environment.GetEnvironmentVariable("BELRINOR_ROOT");
                return string.IsNullOrEmpty(env) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : env;
            }
        }
        /// <summary>
        /// Parent folder holding one data folder per terminal plus Common and Community; Scan walks
        /// its subfolders.
        /// </summary>
        public static string MQRoot { get { return Path.Combine(Path.Combine(AppData, "MetaQuotes"), "Terminal"); } }
        /// <summary>
        /// Shared folder under Common\Files where config.txt, the logs folder and the status_*.txt
        /// files live.
        /// </summary>
        public static string Common { get { return Path.Combine(Path.Combine(Path.Combine(MQRoot, "Common"), "Files"), "BHCopier"); } }
        public static string Config { get { return Path.Combine(Common, "config.txt"); } }
        public static string Logs { get { return Path.Combine(Common, "logs"); } }
        /// <summary>
        /// BELRINOR_LOCAL replaces only the local app data part; the Programs subfolder and the app
        /// folder are still appended to it.
        /// </summary>
        public static string LocalApp
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("BELRINOR_LOCAL");
                string local = string.IsNullOrEmpty(env) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : env;
                return Path.Combine(Path.Combine(local, "Programs"), "GALBENO Trade Copier");
            }
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so this is safe to call
        /// before every save.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(Common);
            Directory.CreateDirectory(Logs);
        }
    }

    public static class Util
    {
        /// <summary>
        /// Numbers are parsed and formatted with the invariant culture so the files read the same
        /// on systems that use a comma as decimal separator.
        /// </summary>
        public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// D and L return 0 for null, blank or unparsable text instead of throwing, so a bad field
        /// becomes 0; e.g. D(" 1.5 ") is 1.5, but D("1,5") is 0 because thousands separators are
        /// not allowed.
        /// </summary>
        public static double D(string s) { double v; return double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float, Inv, out v) ? v : 0; }
        public static long L(string s) { long v; return long.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Integer, Inv, out v) ? v : 0; }
        /// <summary>
        /// At most eight decimals with trailing zeros dropped: 0.1 gives "0.1", 2.0 gives "2", and
        /// anything below 0.000000005 becomes "0".
        /// </summary>
        public static string F(double v) { return v.ToString("0.########", Inv); }
        /// <summary>
        /// Removes the field separator and line breaks from free text so a value can neither split
        /// its line nor shift the fields after it.
        /// </summary>
        public static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }
        /// <summary>
        /// TickCount turns negative after about 24.9 days; the uint cast makes it one counter that
        /// instead wraps at 2^32 ms.
        /// </summary>
        public static uint TickNow() { return (uint)Environment.TickCount; }
        /// <summary>
        /// Seconds since the epoch counted on local wall-clock time, not UTC, truncated to whole
        /// seconds.
        /// </summary>
        public static long LocalUnix() { return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds; }

        // Read a file that an MT4/MT5 instance may be writing at the same
        // time; retries briefly while it is locked.
        public static string ReadShared(string path)
        {
            // Both specific catches come first because FileNotFoundException and
            // DirectoryNotFoundException derive from IOException; in the other order a missing
            // file would be retried. A sharing violation waits 5 ms, for up to five attempts.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // FileShare.ReadWrite | Delete lets the open succeed while another process has
                    // the file open for writing or renames over it; a byte order mark, if present,
                    // decides the encoding.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false), true))
                        return sr.ReadToEnd();
                }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (IOException) { System.Threading.Thread.Sleep(5); }
            }
            // Five locked attempts end in null, the same result as a missing file, so Load then
            // sees an empty config.
            return null;
        }

        // Replace the file's contents without a window where it is missing.
        // File.WriteAllText (truncate + write) leaves the file EMPTY if a
        // reader - the EA or the app - opens it between the two steps, and
        // an empty read parses as zero accounts. Writing a temp file and
        // renaming over it means a reader sees the old contents or the new
        // ones, never nothing.
        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits next to the target so the rename stays on the same volume.
            string tmp = path + ".app.tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    // File.Replace requires the destination to exist, hence Move for the first
                    // write. A reader holding the file makes either call throw, and it is retried
                    // up to 20 times, 10 ms apart.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) { System.Threading.Thread.Sleep(10); }
                catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(10); }
            }
            // Last resort once the rename keeps failing: copy over the target and remove the temp
            // file; an exception here reaches the caller.
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
    }

    /// <summary>
    /// One account's settings, stored as a single pipe-separated "acct" line whose field positions
    /// 0-28 are fixed by ToLine and FromParts.
    /// </summary>
    public class AccountCfg
    {
        public string Login = "";
        public string Role = "idle";        // master | slave | idle
        public string Master = "";
        public bool Enabled = true;

        // Slave sizing
        public LotMode Lot = LotMode.BalanceRatio;
        /// <summary>
        /// Its meaning depends on Lot: a fixed lot size, a risk percent or a multiplier, as the
        /// checks in Validate show.
        /// </summary>
        public double LotValue = 1.0;
        public bool Shadow;
        public double MaxLot;

        // Slave risk
        public double DailyDD;
        public double MaxDD;
        public bool Trailing;

        // Slave targets & schedule
        public double StartBalance;
        public double ProfitTarget;
        public int DayResetHour;     // 0-23
        public bool Reverse;

        // Slave trade handling
        public bool CopySL = true;
        public bool CopyTP = true;
        public double MaxDevPts;
        public bool CopyExisting;
        public bool UseMinLot = true;
        public string Comment = "BHC";
        public long Magic = 7770777;
        public long OnlyMagic;
        public string SymbolMap = "";
        public string SkipSymbols = "";
        public string Prefix = "";
        public string Suffix = "";
        public string Nickname = "";

        /// <summary>
        /// The field order here must match the indexes FromParts reads. Booleans become 1/0, Shadow
        /// becomes shadow/live, and Lot becomes its integer value. Commas in SymbolMap and
        /// SkipSymbols are written as semicolons.
        /// </summary>
        public string ToLine()
        {
            return string.Join("|", new string[] {
                "acct", Login, Role, Master, B(Enabled), Shadow ? "shadow" : "live",
                ((int)Lot).ToString(Util.Inv), Util.F(LotValue), Util.F(MaxLot),
                Util.F(DailyDD), Util.F(MaxDD), B(Trailing),
                Util.F(StartBalance), Util.F(ProfitTarget), DayResetHour.ToString(Util.Inv),
                B(Reverse), B(CopySL), B(CopyTP), Util.F(MaxDevPts), B(CopyExisting),
                B(UseMinLot), Util.Clean(Comment), Magic.ToString(Util.Inv),
                Util.Clean(SymbolMap).Replace(",", ";"), Util.Clean(SkipSymbols).Replace(",", ";"),
                Util.Clean(Prefix), Util.Clean(Suffix), OnlyMagic.ToString(Util.Inv),
                Util.Clean(Nickname).Trim()
            });
        }

        static string B(bool b) { return b ? "1" : "0"; }

        /// <summary>
        /// Needs at least 28 fields (indexes 0-27); Nickname at 28 is optional. A boolean is true
        /// only when its field is exactly "1", so a blank CopySL reads as off even though its
        /// default is on.
        /// </summary>
        public static AccountCfg FromParts(string[] f)
        {
            if (f.Length < 28 || f[0] != "acct") return null;
            AccountCfg a = new AccountCfg();
            a.Login = f[1]; a.Role = f[2]; a.Master = f[3]; a.Enabled = f[4] == "1";
            a.Shadow = f[5] == "shadow";
            int lot = (int)Util.L(f[6]);
            // Out-of-range lot mode numbers fall back to BalanceRatio instead of throwing, so a
            // hand-edited or newer line still loads.
            a.Lot = lot >= 0 && lot <= (int)LotMode.RiskPercent ? (LotMode)lot : LotMode.BalanceRatio;
            a.LotValue = Util.D(f[7]); a.MaxLot = Util.D(f[8]);
            a.DailyDD = Util.D(f[9]); a.MaxDD = Util.D(f[10]); a.Trailing = f[11] == "1";
            a.StartBalance = Util.D(f[12]); a.ProfitTarget = Util.D(f[13]);
            // Taken as written; the 0-23 range is enforced only by Validate.
            a.DayResetHour = (int)Util.L(f[14]);
            a.Reverse = f[15] == "1"; a.CopySL = f[16] == "1"; a.CopyTP = f[17] == "1";
            a.MaxDevPts = Util.D(f[18]); a.CopyExisting = f[19] == "1"; a.UseMinLot = f[20] == "1";
            a.Comment = f[21]; a.Magic = Util.L(f[22]);
            a.SymbolMap = f[23]; a.SkipSymbols = f[24]; a.Prefix = f[25]; a.Suffix = f[26];
            a.OnlyMagic = Util.L(f[27]);
            if (f.Length > 28) a.Nickname = f[28];
            return a;
        }

        /// <summary>
        /// Deep copy through a round trip over text, so the copy comes out cleaned: pipes become
        /// slashes, commas in SymbolMap and SkipSymbols become semicolons, and Nickname is trimmed.
        /// </summary>
        public AccountCfg Clone() { return AccountCfg.FromParts(ToLine().Split('|')); }

        /// <summary>
        /// Returns user-facing messages, empty when valid. Only slaves are checked, so master and
        /// idle accounts always pass. FixedLot, Multiplier and BalanceRatio just need LotValue
        /// above 0, while RiskPercent must lie in (0, 10].
        /// </summary>
        public List<string> Validate()
        {
            List<string> err = new List<string>();
            if (Role == "slave")
            {
                if (string.IsNullOrEmpty(Master)) err.Add("Choose a master account.");
                if (Master == Login) err.Add("An account cannot copy itself.");
                if (Lot == LotMode.FixedLot && LotValue <= 0) err.Add("Fixed lot must be above 0.");
                if (Lot == LotMode.RiskPercent && (LotValue <= 0 || LotValue > 10)) err.Add("Risk per trade must be between 0.01% and 10%.");
                if (Lot == LotMode.Multiplier && LotValue <= 0) err.Add("Multiplier must be above 0.");
                if (Lot == LotMode.BalanceRatio && LotValue <= 0) err.Add("Multiplier must be above 0.");
                // Both limits accept 0 and reject 100 or more; e.g. 99.5 passes, 100 fails.
                if (DailyDD < 0 || DailyDD >= 100 || MaxDD < 0 || MaxDD >= 100) err.Add("Drawdown limits must be between 0 and 99%.");
                if (DayResetHour < 0 || DayResetHour > 23) err.Add("Day reset hour must be 0-23.");
                if (Magic <= 0) err.Add("Magic number must be above 0.");
            }
            return err;
        }
    }

    /// <summary>
    /// In-memory form of config.txt: accounts in file order plus licence keys and pending commands
    /// keyed by login. Load or Parse fills it and Save writes all of it back.
    /// </summary>
    public class CopierConfig
    {
        public List<AccountCfg> Accounts = new List<AccountCfg>();
        public Dictionary<string, string> Licences = new Dictionary<string, string>();   // login -> key
        public Dictionary<string, string> Commands = new Dictionary<string, string>();   // login -> "time|action"

        public AccountCfg Get(string login)
        {
            // Linear, case-sensitive match on login. The first match wins, and Parse keeps logins
            // unique.
            foreach (AccountCfg a in Accounts) if (a.Login == login) return a;
            return null;
        }

        /// <summary>
        /// New accounts start with the AccountCfg defaults: idle, enabled, BalanceRatio with value
        /// 1.0.
        /// </summary>
        public AccountCfg GetOrAdd(string login)
        {
            AccountCfg a = Get(login);
            if (a == null) { a = new AccountCfg(); a.Login = login; Accounts.Add(a); }
            return a;
        }

        /// <summary>
        /// E.g. nickname "Main" and login 123 give "Main  #123" with two spaces; with no account or
        /// no nickname the result is "#123".
        /// </summary>
        public string Label(string login)
        {
            AccountCfg a = Get(login);
            if (a != null && !string.IsNullOrEmpty(a.Nickname)) return a.Nickname + "  #" + login;
            return "#" + login;
        }

        /// <summary>
        /// First account in list order whose role is master, or "" when none is.
        /// </summary>
        public string MasterLogin
        {
            get { foreach (AccountCfg a in Accounts) if (a.Role == "master") return a.Login; return ""; }
        }

        /// <summary>
        /// A missing or still-locked file yields an empty config rather than an error.
        /// </summary>
        public static CopierConfig Load() { return Parse(Util.ReadShared(Paths.Config) ?? ""); }

        public static CopierConfig Parse(string text)
        {
            CopierConfig c = new CopierConfig();
            // Trimming each piece after splitting on \n also strips \r, so CRLF files parse the
            // same; blank lines and lines starting with # are skipped.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('|');
                if (f[0] == "acct")
                {
                    AccountCfg a = AccountCfg.FromParts(f);
                    // A repeated login keeps its first acct line, and an acct line with fewer than
                    // 28 fields is dropped without notice.
                    if (a != null && c.Get(a.Login) == null) c.Accounts.Add(a);
                }
                else if (f[0] == "lic" && f.Length >= 3)
                {
                    // A later lic or cmd line for the same login overwrites the earlier one, and
                    // fields past those read are ignored.
                    c.Licences[f[1]] = f[2];
                }
                else if (f[0] == "cmd" && f.Length >= 4)
                {
                    // Fields 2 and 3 are rejoined into the "time|action" form SendCommand stores.
                    c.Commands[f[1]] = f[2] + "|" + f[3];
                }
            }
            return c;
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // Parse skips this # line, so a save-then-load round trip keeps only the data lines.
            sb.Append("# GALBENO Trade Copier settings - written by the app. Edit in the app, not here.\n");
            foreach (AccountCfg a in Accounts) sb.Append(a.ToLine()).Append('\n');
            foreach (KeyValuePair<string, string> kv in Licences)
                sb.Append("lic|").Append(kv.Key).Append('|').Append(Util.Clean(kv.Value.Trim())).Append('\n');
            foreach (KeyValuePair<string, string> kv in Commands)
                sb.Append("cmd|").Append(kv.Key).Append('|').Append(kv.Value).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Creates the folders first, then replaces the file atomically so a terminal reading at
        /// the same moment sees either old or new contents.
        /// </summary>
        public void Save()
        {
            Paths.Ensure();
            Util.WriteAtomic(Paths.Config, Serialize());
        }

        // Make exactly one account the master; every slave follows it.
        public void SetMaster(string login)
        {
            // E.g. with A master, B a slave of A and C idle, SetMaster("C") makes C master, A idle
            // and B's master C. The old master becomes idle, not a slave. A login that matches no
            // account leaves no master, yet slaves still point at it.
            foreach (AccountCfg a in Accounts)
            {
                if (a.Login == login) a.Role = "master";
                else if (a.Role == "master") a.Role = "idle";
                // The role check runs after the role change, so the new master is never given a
                // master of its own.
                if (a.Role == "slave") a.Master = login;
            }
        }

        /// <summary>
        /// Replaces any pending command for this login with local Unix seconds, a pipe and the
        /// action, e.g. time 1000 and action X give "1000|X". Nothing reaches the file until Save.
        /// </summary>
        public void SendCommand(string login, string action)
        {
            Commands[login] = Util.LocalUnix().ToString(Util.Inv) + "|" + action;
        }
    }

    /// <summary>
    /// One parsed line from a status_*.txt file in the shared folder: balances, drawdowns, copy
    /// counters and terminal details at fixed positions 0-27.
    /// </summary>
    public class AccountStatus
    {
        public string Login, Role, State;
        public double Balance, Equity, DayStart, Peak, StartBal, DayDD, MaxDD;
        public int OpenCopied, CopiedToday, LatencyMs;
        public string Platform, Server, Company, Name, Currency, DataPath, Licence, Version;
        public uint Heartbeat;
        public bool Demo, Netting, LockDay, LockHard, Shadow;
        public string Master;

        /// <summary>
        /// Unsigned subtraction keeps the gap small across the counter wrap: Heartbeat 4294967000
        /// with TickNow 200 gives 496, so the account counts as online. A heartbeat ahead of now
        /// gives a huge gap and reads as offline.
        /// </summary>
        public bool Online { get { return Util.TickNow() - Heartbeat < 5000u; } }
        /// <summary>
        /// Ordinal comparison goes character by character, so "1.10" counts as lower than "1.9"; an
        /// empty Version is never old.
        /// </summary>
        public bool OldEa { get { return !string.IsNullOrEmpty(Version) && string.CompareOrdinal(Version, Brand.Version) < 0; } }
        /// <summary>
        /// Stays 0 until DayStart is positive; e.g. DayStart 1000 and Equity 1040 give 40.
        /// </summary>
        public double DayPL { get { return DayStart > 0 ? Equity - DayStart : 0; } }
        /// <summary>
        /// Falls back to Server when Company is empty.
        /// </summary>
        public string Title { get { return string.IsNullOrEmpty(Company) ? Server : Company; } }

        /// <summary>
        /// Null input, which ReadShared returns for missing or locked files, gives null, as does a
        /// line with fewer than 28 fields; extra fields are ignored and bad numbers become 0.
        /// </summary>
        public static AccountStatus Parse(string line)
        {
            if (line == null) return null;
            string[] f = line.Trim().Split('|');
            if (f.Length < 28) return null;
            return new AccountStatus {
                Login = f[0], Role = f[1], State = f[2],
                Balance = Util.D(f[3]), Equity = Util.D(f[4]),
                DayStart = Util.D(f[5]), Peak = Util.D(f[6]), StartBal = Util.D(f[7]),
                DayDD = Util.D(f[8]), MaxDD = Util.D(f[9]),
                OpenCopied = (int)Util.L(f[10]), CopiedToday = (int)Util.L(f[11]), LatencyMs = (int)Util.L(f[12]),
                Platform = f[13], Server = f[14], Company = f[15], Name = f[16],
                Currency = f[17], DataPath = f[18], Licence = f[19], Version = f[20],
                Heartbeat = (uint)Util.L(f[21]), Master = f[22],
                Demo = f[23] == "1", Netting = f[24] == "1",
                LockDay = f[25] == "1", LockHard = f[26] == "1", Shadow = f[27] == "1"
            };
        }

        public static List<AccountStatus> LoadAll()
        {
            List<AccountStatus> list = new List<AccountStatus>();
            if (!Directory.Exists(Paths.Common)) return list;
            foreach (string fn in Directory.GetFiles(Paths.Common, "status_*.txt"))
            {
                AccountStatus s = Parse(Util.ReadShared(fn));
                // Unreadable or short files are skipped, as are entries whose login is exactly
                // "0".
                if (s != null && s.Login != "0") list.Add(s);
            }
            // Ordinal on the text, so login "10" sorts before "9".
            list.Sort(delegate(AccountStatus a, AccountStatus b) { return string.CompareOrdinal(a.Login, b.Login); });
            return list;
        }
    }

    // Offline key check:
    //   SHA-256 of "secret|LOGIN|SS|YYYYMMDD", first 8 bytes, uppercase hex.
    public class LicenceInfo
    {
        /// <summary>
        /// True once the four parts have the expected shape and the date parses.
        /// </summary>
        public bool WellFormed;
        public DateTime Expiry;
        public int Slaves;
        public string Error = "";
        /// <summary>
        /// Any expiry in year 9999 counts as lifetime.
        /// </summary>
        public bool Lifetime { get { return Expiry.Year >= 9999; } }

        /// <summary>
        /// Trims and uppercases, then splits on '-' into four parts: the literal BELRINOR, an
        /// 8-character yyyyMMdd date, a slave count, and a 16-character tail the length of Make's 8
        /// hash bytes in hex. An unparsable count becomes 0.
        /// </summary>
        public static LicenceInfo Parse(string key)
        {
            LicenceInfo r = new LicenceInfo();
            string k = (key ?? "").Trim().ToUpperInvariant();
            string[] f = k.Split('-');
            if (k.Length == 0) { r.Error = "No key entered."; return r; }
            if (f.Length != 4 || f[0] != "BELRINOR" || f[1].Length != 8 || f[3].Length != 16)
            { r.Error = "Key should look like BELRINOR-20271231-03-XXXXXXXXXXXXXXXX."; return r; }
            DateTime d;
            if (!DateTime.TryParseExact(f[1], "yyyyMMdd", Util.Inv, System.Globalization.DateTimeStyles.None, out d))
            { r.Error = "Key date is not valid."; return r; }
            r.Expiry = d;
            r.Slaves = (int)Util.L(f[2]);
            r.WellFormed = true;
            return r;
        }

        /// <summary>
        /// The count is zero-padded to two digits: 3 gives "03", while 100 stays "100". The same
        /// padded text goes into both the hash input and the key, and the date string is used as
        /// passed.
        /// </summary>
        public static string Make(string secret, string login, int slaves, string yyyymmdd)
        {
            string ss = slaves.ToString("00", Util.Inv);
            byte[] h;
            using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(secret + "|" + login + "|" + ss + "|" + yyyymmdd));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
            return "BELRINOR-" + yyyymmdd + "-" + ss + "-" + sb.ToString();
        }
    }

    /// <summary>
    /// One terminal found by Scan. Key identifies it by data folder, and the Experts paths derive
    /// from DataDir and Platform.
    /// </summary>
    public class TerminalInfo
    {
        public string Platform = "";        // MT4 | MT5
        public bool Portable = false;       // install folder holds its own MQL4/MQL5
        public string Name = "";            // install folder name
        public string InstallDir = "";      // where terminal.exe lives
        public string DataDir = "";         // %APPDATA%\MetaQuotes\Terminal\<hash>, "" when not yet run
        public string Exe = "";
        public string EaState = "";
        public bool Running;

        // Identity for comparing terminals; DataDir is unique per terminal.
        public string Key { get { return (DataDir ?? "").ToLowerInvariant(); } }
        /// <summary>
        /// Empty when DataDir is empty, which makes EaFile empty too. Any platform other than MT4
        /// maps to MQL5 and .ex5.
        /// </summary>
        public string ExpertsDir
        {
            get { return DataDir == "" ? "" : Path.Combine(Path.Combine(Path.Combine(DataDir, Platform == "MT4" ? "MQL4" : "MQL5"), "Experts"), "GALBENO Technical Solutions"); }
        }
        public string EaFile { get { return ExpertsDir == "" ? "" : Path.Combine(ExpertsDir, "GALBENO Trade Copier" + (Platform == "MT4" ? ".ex4" : ".ex5")); } }
    }

    public static class TerminalScanner
    {
        // Extra folders to search for portable terminals.
        public static List<string> ExtraFolders = new List<string>();

        // The copier is not its own executable: it is an Expert Advisor
        // loaded into a MetaTrader terminal. So managing "accounts" means
        // finding the terminals, and the EA has to be present in each one's
        // own data folder - the terminal loads its own copy.
        public static List<TerminalInfo> Scan(byte[] ex5, byte[] ex4)
        {
            // Holds the keys already added across both passes: the lowercased data folder, or
            // install:<path> for terminals never run.
            List<TerminalInfo> found = new List<TerminalInfo>();
            HashSet<string> seen = new HashSet<string>();

            // Terminals this user starts by hand: one data folder each.
            HashSet<string> seenInstalls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Pass 1: each subfolder of MQRoot except Common and Community counts as a data folder
            // when it holds MQL4 or MQL5.
            if (Directory.Exists(Paths.MQRoot))
                foreach (string dir in Directory.GetDirectories(Paths.MQRoot))
                {
                    string hash = Path.GetFileName(dir);
                    if (hash.Equals("Common", StringComparison.OrdinalIgnoreCase) ||
                        hash.Equals("Community", StringComparison.OrdinalIgnoreCase)) continue;
                    string platform = PlatformOf(dir);
                    if (platform == "") continue;

                    string install = "";
                    // When origin.txt is readable it names the install folder. Trailing NULs and
                    // backslashes are removed so it matches pass 2 paths. A read failure leaves
                    // install empty, and the folder name becomes the terminal name.
                    string origin = Path.Combine(dir, "origin.txt");
                    if (File.Exists(origin))
                    {
                        try { install = File.ReadAllText(origin).Trim().Trim('\0').TrimEnd('\\'); } catch { }
                    }

                    TerminalInfo t = new TerminalInfo();
                    t.Platform = platform;
                    t.DataDir = dir;
                    t.InstallDir = install;
                    t.Exe = ExeIn(install);
                    t.Name = install != "" ? Path.GetFileName(install) : hash;
                    // Recorded so pass 2 does not list the same install again as a terminal never
                    // started.
                    if (install != "") seenInstalls.Add(install);
                    if (seen.Add(t.Key)) found.Add(t);
                }

            // Terminals under Program Files (and the extra folders). A folder
            // that already holds MQL4/MQL5 is portable; a terminal folder
            // without one has never been started.
            List<string> roots = new List<string>();
            // Pass 2 roots are both Program Files folders without duplicates, then the extra
            // folders, which are not deduplicated here; seen still keeps each terminal once.
            foreach (Environment.SpecialFolder sf in new Environment.SpecialFolder[] {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                try { string p = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(p) && !roots.Contains(p)) roots.Add(p); } catch { }
            }
            foreach (string extra in ExtraFolders)
                if (Directory.Exists(extra)) roots.Add(extra);
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                // The root itself and its direct subfolders are checked, one level deep only.
                List<string> folders = new List<string> { root };
                try { folders.AddRange(Directory.GetDirectories(root)); } catch { }
                foreach (string dir in folders)
                {
                    string exe = ExeIn(dir);
                    if (exe == "") continue;
                    string platform = PlatformOf(dir);
                    TerminalInfo t = new TerminalInfo();
                    t.InstallDir = dir.TrimEnd('\\');
                    t.Exe = exe;
                    t.Name = Path.GetFileName(t.InstallDir);
                    // A portable terminal keeps its MQL folder inside the install folder, so that
                    // folder is also its data folder.
                    if (platform != "")
                    {
                        t.Platform = platform; t.DataDir = dir; t.Portable = true;
                    }
                    else
                    {
                        if (seenInstalls.Contains(t.InstallDir)) continue; // the same terminal, registered in a data folder above
                        // With no MQL folder the platform comes from the exe name: terminal64.exe
                        // means MT5, anything else MT4.
                        t.Platform = Path.GetFileName(exe).Equals("terminal64.exe", StringComparison.OrdinalIgnoreCase) ? "MT5" : "MT4";
                        t.DataDir = "";
                        t.EaState = "Run once";
                    }
                    // A terminal never run has no data folder, so its install path is the key that
                    // removes repeats across roots.
                    string key = t.DataDir != "" ? t.Key : "install:" + t.InstallDir.ToLowerInvariant();
                    if (seen.Add(key)) found.Add(t);
                }
            }

            // Terminals never run already carry "Run once" and keep it; every other one is
            // compared with the binary for its platform.
            MarkRunning(found);
            foreach (TerminalInfo t in found)
                if (t.EaState == "") t.EaState = EaStateOf(t, t.Platform == "MT4" ? ex4 : ex5);
            // Platform descending puts MT5 before MT4, then names in case-insensitive order.
            found.Sort(delegate(TerminalInfo a, TerminalInfo b) {
                int c = string.CompareOrdinal(a.Platform, b.Platform);
                return c != 0 ? -c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return found;
        }

        /// <summary>
        /// terminal64.exe is tried first, so a folder holding both reports the 64-bit one; an empty
        /// dir or no match gives "".
        /// </summary>
        static string ExeIn(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "";
            foreach (string name in new string[] { "terminal64.exe", "terminal.exe" })
            {
                string p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
            return "";
        }

        /// <summary>
        /// MQL5 wins when both folders exist.
        /// </summary>
        static string PlatformOf(string dir)
        {
            if (Directory.Exists(Path.Combine(dir, "MQL5"))) return "MT5";
            if (Directory.Exists(Path.Combine(dir, "MQL4"))) return "MT4";
            return "";
        }

        // Which terminals are actually open, so the list can say so instead
        // of them all looking alike.
        static void MarkRunning(List<TerminalInfo> list)
        {
            // Exe paths are matched case-insensitively. A process whose MainModule can't be read,
            // e.g. on access denied, is skipped, and each Process is disposed after use.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in new string[] { "terminal64", "terminal" })
            {
                Process[] ps;
                try { ps = Process.GetProcessesByName(n); } catch { continue; }
                foreach (Process p in ps)
                    using (p) { try { paths.Add(p.MainModule.FileName); } catch { } }
            }
            foreach (TerminalInfo t in list) t.Running = t.Exe != "" && paths.Contains(t.Exe);
        }

        // Whether the copier in this terminal's data folder is the app's
        // current build - compared against the binary the app ships.
        public static string EaStateOf(TerminalInfo t, byte[] ea)
        {
            // Results: "Run once" without a data folder, "Missing" without the file, and "Update"
            // when the bytes differ from ea. Otherwise the result is "Installed", which a null ea
            // or an unreadable file also gives.
            if (t.DataDir == "") return "Run once";
            if (!File.Exists(t.EaFile)) return "Missing";

            if (ea == null) return "Installed";
            try
            {
                byte[] cur = File.ReadAllBytes(t.EaFile);
                return cur.SequenceEqual(ea) ? "Installed" : "Update";
            }
            catch { return "Installed"; }
        }

        // Copies the copier into THIS terminal's own Experts folder.
        public static bool InstallEa(TerminalInfo t, byte[] ea, out string err)
        {
            err = "";
            // Overwrites any existing EA file with the whole binary. On success EaState becomes
            // Installed without re-reading the file, and on any exception its message comes back
            // in err.
            if (t.DataDir == "") { err = "Start this terminal once so it creates its data folder."; return false; }
            if (ea == null) { err = "EA file not found next to the app."; return false; }

            try
            {
                Directory.CreateDirectory(t.ExpertsDir);
                File.WriteAllBytes(t.EaFile, ea);
                t.EaState = "Installed";
                return true;
            }
            catch (Exception e) { err = e.Message; return false; }
        }
    }

    /// <summary>
    /// Plain data: a symbol name with visible and tradable flags and no logic of its own.
    /// </summary>
    public class SymInfo
    {
        public string Name;
        public bool Visible;
        public bool Tradable;
    }
}
