/*
 * STAND-IN for a MetaTrader 4/5 terminal with the GALBENO Trade Copier EA on one chart. Not the
 * real terminal or EA: it does not trade, act on commands, or write history or activity logs.
 * Its launcher is copied into a terminal folder as terminal64.exe (MT5) or terminal.exe (MT4).
 * On start it makes its data folder as a terminal does on its first run (its own folder with
 * /portable, else MetaQuotes/Terminal/<hash> with origin.txt under BELRINOR_ROOT or the user's
 * application data). Once the app has put the EA into its Experts folder it loads it, keeps the
 * file's version until restarted, and every 500 ms reports the account from account.txt beside
 * it: status_, symbols_ and (for a master) master_<login>.txt in the shared folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

static class Terminal
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main(string[] args)
    {
        string exe = Environment.ProcessPath;
        string dir = Path.GetDirectoryName(exe);
        string mql = Path.GetFileName(exe).Equals("terminal.exe", StringComparison.OrdinalIgnoreCase) ? "MQL4" : "MQL5";
        string platform = mql == "MQL4" ? "MT4" : "MT5";
        string root = Environment.GetEnvironmentVariable("BELRINOR_ROOT");
        if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string terminals = Path.Combine(root, "MetaQuotes", "Terminal");

        string data = dir;
        if (!args.Contains("/portable"))
        {
            string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(dir.ToUpperInvariant())));
            data = Path.Combine(terminals, hash);
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "origin.txt"), dir);
        }
        Directory.CreateDirectory(Path.Combine(data, mql));
        string ea = Path.Combine(data, mql, "Experts", "GALBENO Technical Solutions", "GALBENO Trade Copier." + (mql == "MQL4" ? "ex4" : "ex5"));
        string common = Path.Combine(terminals, "Common", "Files", "BHCopier");
        Console.WriteLine(platform + " terminal stand-in in " + dir + ", data folder " + data);

        string version = null;
        double start = 0, peak = 0;
        while (true)
        {
            Thread.Sleep(500);
            // The EA is loaded once; a newer file needs a restart, as in a real terminal.
            if (version == null && File.Exists(ea))
            {
                version = File.ReadAllLines(ea).Select(l => l.Trim()).Where(l => l.StartsWith("version=")).Select(l => l.Substring(8)).FirstOrDefault() ?? "";
                Console.WriteLine("EA loaded, version " + version);
            }
            if (version == null) continue;
            try { Report(dir, data, common, platform, version, ref start, ref peak); }
            catch (IOException e) { Console.WriteLine(e.Message); }
        }
    }

    static void Report(string dir, string data, string common, string platform, string version, ref double start, ref double peak)
    {
        var acc = new Dictionary<string, string>();
        foreach (string ln in File.ReadAllLines(Path.Combine(dir, "account.txt")))
        {
            int eq = ln.IndexOf('=');
            if (eq > 0) acc[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
        }
        string Get(string k) => acc.TryGetValue(k, out string v) ? v : "";
        double Num(string s) => double.TryParse(s, NumberStyles.Float, Inv, out double v) ? v : 0;
        string login = Get("login");
        double balance = Num(Get("balance")), equity = Num(Get("equity"));
        // The balance at the first report starts both the day and the account; it never trades.
        if (start == 0) start = balance;
        peak = Math.Max(peak, equity);

        // This account's line and the master's licence in config.txt, if any.
        string[] cfg = null; string lic = null;
        string cfgFile = Path.Combine(common, "config.txt");
        if (File.Exists(cfgFile))
            foreach (string ln in File.ReadAllLines(cfgFile))
            {
                string[] f = ln.Trim().Split('|');
                if (f.Length >= 28 && f[0] == "acct" && f[1] == login && cfg == null) cfg = f;
                if (f.Length >= 3 && f[0] == "lic" && f[1] == login) lic = f[2];
            }
        string role = cfg?[2] ?? "idle", master = role == "slave" ? cfg[3] : "";
        bool shadow = cfg != null && cfg[5] == "shadow";
        double dailyLimit = cfg == null ? 0 : Num(cfg[9]), maxLimit = cfg == null ? 0 : Num(cfg[10]);
        double from = cfg != null && Num(cfg[12]) > 0 ? Num(cfg[12]) : start;
        double dayDD = start > 0 ? Math.Max(0, (start - equity) / start * 100) : 0;
        double maxDD = from > 0 ? Math.Max(0, (from - equity) / from * 100) : 0;
        bool lockDay = dailyLimit > 0 && dayDD >= dailyLimit, lockHard = maxLimit > 0 && maxDD >= maxLimit;

        string licence = "";
        if (role == "master")
        {
            // It cannot check a key's signature, so a key in date is reported as not valid.
            string[] k = (lic ?? "").Split('-');
            licence = lic == null ? "NONE"
                : k.Length == 4 && DateTime.TryParseExact(k[1], "yyyyMMdd", Inv, DateTimeStyles.None, out DateTime exp) && exp < DateTime.Today ? "EXPIRED"
                : "BAD";
        }
        string state = lockDay || lockHard ? "Locked - drawdown limit reached"
                     : role == "master" ? "Master - sending trades"
                     : role == "slave" ? "Copying #" + master
                     : "Not used - choose a role in Copy Setup";

        string F(double v) => v.ToString("0.##", Inv);
        string B(bool b) => b ? "1" : "0";
        string status = string.Join("|", login, role, state, F(balance), F(equity), F(start), F(peak), F(from),
            F(dayDD), F(maxDD), "0", "0", "0", platform, Get("server"), Get("company"), Get("name"), Get("currency"),
            data, licence, version, Environment.TickCount.ToString(Inv), master, Get("demo") == "1" ? "1" : "0",
            Get("netting") == "1" ? "1" : "0", B(lockDay), B(lockHard), B(shadow));
        Directory.CreateDirectory(common);
        Write(Path.Combine(common, "status_" + login + ".txt"), status);
        Write(Path.Combine(common, "symbols_" + login + ".txt"),
            string.Concat(Get("symbols").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim() + "|1|1\n")));
        if (role == "master")
            Write(Path.Combine(common, "master_" + login + ".txt"),
                string.Concat(Get("open").Split(';', StringSplitOptions.RemoveEmptyEntries).Select((s, i) => "P|" + (1001 + i) + "|" + s.Trim() + "\n")));
    }

    // Readers see the old file or the new one, never a half-written one.
    static void Write(string path, string text)
    {
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }
}
