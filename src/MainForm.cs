/*
 * Runs the copier's single desktop window. A left navigation bar switches between six pages:
 * dashboard, copy setup, terminals, licence, activity and help. The constructor builds every page
 * once, and Show only changes which one is visible. A 500 ms timer reloads account status and
 * repaints a view only when a signature string built from its data differs from the one last
 * drawn. On Copy Setup, edits are compared with a snapshot taken when the account was loaded, and
 * leaving the page, switching account or closing the window asks to save or discard them first.
 * Pause, close and reset actions go into the shared CopierConfig and are saved, and the app's own
 * actions are appended to a CSV log that the Activity page reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace BELRINOR
{
    /// <summary>
    /// All UI state lives in fields on this form, and each page is a Panel registered in pages.
    /// Methods talk to each other through these fields rather than through parameters, so the order
    /// in which fields are set matters in several places below.
    /// </summary>
    public class MainForm : Form
    {
        // ---------------------------------------------------------------- state
        CopierConfig cfg;
        /// <summary>
        /// Replaced as a whole list on every tick, not updated in place. The paint handlers and
        /// lambdas therefore always read whichever list OnTick stored last.
        /// </summary>
        List<AccountStatus> status = new List<AccountStatus>();
        /// <summary>
        /// Holds the terminals found by the last successful scan. A scan that throws returns early
        /// and leaves the previous list in place.
        /// </summary>
        List<TerminalInfo> terms = new List<TerminalInfo>();
        /// <summary>
        /// Copier EA files for the two platforms, taken from Payload once at start. They are passed
        /// unchanged to TerminalScanner.Scan and to InstallEa, which gets ex4 for terminals whose
        /// Platform is "MT4" and ex5 for all others.
        /// </summary>
        byte[] ex5, ex4;

        Panel content, header;
        Label title, subtitle, toast;
        /// <summary>
        /// Maps a page key ("dash", "setup", "term", "lic", "log", "help") to its panel. The same
        /// keys are stored in the nav items' Tag and passed to Show.
        /// </summary>
        readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        readonly List<NavItem> nav = new List<NavItem>();
        System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// Counts timer ticks since start. OnTick takes it modulo 4 for work done every 2 seconds
        /// and modulo 30 for a rescan every 15 seconds.
        /// </summary>
        int tickCount;
        /// <summary>
        /// Key of the visible page. It starts empty, so the first Show call never runs the
        /// unsaved-changes check that applies when leaving "setup".
        /// </summary>
        string page = "";
        /// <summary>
        /// The last signature drawn for the header pills, the KPI tiles and the activity table.
        /// Setting one back to "" forces the next refresh to redraw, because no real signature is
        /// empty.
        /// </summary>
        string headerSig = "", kpiSig = "", logSig = "";
        /// <summary>
        /// The tooltip is owner-drawn, so StyleTips must supply both the Popup size and the Draw
        /// painting. A tip stays up for 30 seconds and appears after a quarter of a second.
        /// </summary>
        readonly ToolTip tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 250, ReshowDelay = 100, OwnerDraw = true };
        /// <summary>
        /// Holds each editable setting as its row label and control, in form order. Snap, Changes
        /// and the edit handlers all walk this list. The label text is used as the dictionary key
        /// and as the HelpText lookup, so two rows must not share a label.
        /// </summary>
        readonly List<Tuple<string, Control>> fields = new List<Tuple<string, Control>>();
        Dictionary<string, string> loadedSnap;       // the editor as last loaded or saved
        /// <summary>
        /// Shows the unsaved-change count above the Save button. It is null until BuildSetup
        /// creates it, and UpdateDirty checks for that.
        /// </summary>
        Label dirtyLbl;
        protected override CreateParams CreateParams
        { get { var p = base.CreateParams; p.ExStyle |= 0x02000000; return p; } }   // WS_EX_COMPOSITED: no overdraw flicker
        /// <summary>
        /// Stays null until BuildDashboard runs, which is why UpdateSlaveSummary returns early when
        /// it is missing.
        /// </summary>
        Label slaveSummary;

        /// <summary>
        /// DoubleBuffered is protected on Control, so it is set through reflection on controls this
        /// form does not subclass. If that fails, the control just paints without buffering and no
        /// error reaches the caller.
        /// </summary>
        static void DoubleBuffer(Control c)
        {
            try
            {
                typeof(Control).GetProperty("DoubleBuffered",
                   System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(c, true, null);
            }
            catch { }
        }
        /// <summary>
        /// True only while the account list's selection is being put back in code. The
        /// SelectedIndexChanged handler ignores the selection change it causes instead of treating
        /// it as a new pick.
        /// </summary>
        bool switching;
        /// <summary>
        /// Trade history per login. It is reloaded every fourth tick for the logins in the current
        /// status, and the dashboard cards and the trades popup read from it.
        /// </summary>
        Dictionary<string, AccountHistory> hist = new Dictionary<string, AccountHistory>();

        // ----------------------------------------------------------------
        public MainForm()
        {
            // The config must exist before any page is built, because the builders, the first Show
            // and the first tick all read cfg.
            cfg = CopierConfig.Load();
            ex5 = Payload.Ex5; ex4 = Payload.Ex4;

            Text = "GALBENO Trade Copier  ·  GALBENO Software";
            Size = new Size(1320, 860); MinimumSize = new Size(1120, 720);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Body;
            DoubleBuffered = true;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Called before the page builders run, since BuildTerminals reads a file under
            // Paths.Common while the form is being constructed.
            Paths.Ensure();
            // The shell has to come first: it creates the content panel that NewPage adds every
            // page to, and the title labels that Show writes to.
            BuildShell();
            BuildDashboard();
            BuildSetup();
            BuildTerminals();
            BuildLicence();
            BuildActivity();
            BuildHelp();
            // Tooltip styling is attached once here. The per-button tooltips below and the per-row
            // tooltips from BuildSetup all share the same ToolTip instance.
            StyleTips();

            // Every button with help text gets a tooltip
            foreach (BButton b in AllControls(this).OfType<BButton>())
            {
                // Help text is looked up by the button's caption. An empty result means that
                // button gets no tooltip at all.
                string t = HelpText.For(b.Text);
                if (t != "") tips.SetToolTip(b, t);
            }

            // Closing the window uses the same save, discard or stay dialog as leaving Copy Setup,
            // but only when that page is visible and has unsaved edits. If the save fails
            // validation, DoSave returns false and the window stays open.
            FormClosing += (s, e) =>
            {
                if (page != "setup" || !Dirty) return;
                var r = AskChanges(false);           // Yes = save, No = discard, Cancel = stay
                if (r == DialogResult.Cancel || (r == DialogResult.Yes && !DoSave())) e.Cancel = true;
            };

            // At this point page is still empty, so this first Show skips ConfirmLeave and simply
            // selects the dashboard.
            Show("dash");

            // This is a Windows Forms timer, so OnTick runs on the UI thread every 500 ms and can
            // touch controls directly.
            tick.Interval = 500; tick.Tick += (s, e) => OnTick(); tick.Start();

            Shown += (s, e) =>
            {
                // Once the window is visible, a quiet scan runs, which also installs the EA where
                // it is missing or outdated. One tick is then forced so the dashboard has data
                // without waiting for the first interval.
                RescanTerminals(true);
                OnTick();
                // Screenshot hook: BELRINOR_PAGE=dash|setup|term|lic|log|help
                var initPage = Environment.GetEnvironmentVariable("BELRINOR_PAGE");
                if (!string.IsNullOrEmpty(initPage) && pages.ContainsKey(initPage)) Show(initPage);
            };
        }

        /// <summary>
        /// Walks the control tree depth first and yields each control before its children. This
        /// reaches buttons nested inside page panels and action bars, which root.Controls alone
        /// would miss.
        /// </summary>
        static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var x in AllControls(c)) yield return x;
            }
        }

        void StyleTips()
        {
            // The same font object is captured by both handlers, so the size Popup measures
            // matches the text Draw renders.
            var f = Theme.F(9f, FontStyle.Regular);
            // Sizes each tip before it opens. The text is measured with wrapping at 360 px, then
            // 24 px of width and 18 px of height are added, with the width capped at 384. A text
            // measuring 300×40 gives a 324×58 tip.
            tips.Popup += (s, e) =>
            {
                string t = tips.GetToolTip(e.AssociatedControl);
                var sz = TextRenderer.MeasureText(t, f, new Size(360, 1000), TextFormatFlags.WordBreak);
                e.ToolTipSize = new Size(Math.Min(384, sz.Width + 24), sz.Height + 18);
            };
            tips.Draw += (s, e) =>
            {
                // Paints the background, then a border one pixel inside the bounds so the right
                // and bottom edges are not clipped.
                using (var b = new SolidBrush(Theme.Card2)) e.Graphics.FillRectangle(b, e.Bounds);
                using (var p = new Pen(Theme.GoldDim)) e.Graphics.DrawRectangle(p, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                // The text rectangle is inset 12 px left and 9 px top. It loses 24 px of width and
                // 14 px of height, which matches the padding Popup added around the measured text.
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, f,
                    new Rectangle(12, 9, e.Bounds.Width - 24, e.Bounds.Height - 14), Theme.Text,
                    TextFormatFlags.WordBreak);
            };
        }

        // ============================================================== Shell
        void BuildShell()
        {
            // Sidebar that holds the version footer, the nav items, a spacer and the logo.
            var side = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = Theme.Side };
            var foot = new Label { Dock = DockStyle.Bottom, Height = 54, ForeColor = Theme.Dim, Font = Theme.Small,
                Padding = new Padding(22, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
                Text = "v" + Brand.Version + "  ·  vendor.example", Cursor = Cursors.Hand };
            foot.Click += (s, e) => OpenUrl("https://vendor.example/");
            side.Controls.Add(foot);

            // Each entry holds a page key, an icon-font glyph passed to NavItem, and a caption.
            // The key goes into Tag, and the click handler hands it to Show.
            var items = new[]
            {
                new[] {"help","\uE897","Help & Guide"}, new[] {"log","\uE9D9","Activity"},
                new[] {"lic","\uE8D7","Licence"}, new[] {"term","\uE7F4","Terminals"},
                new[] {"setup","\uE713","Copy Setup"}, new[] {"dash","\uE80F","Dashboard"}
            };
            foreach (var it in items)
            {
                var n = new NavItem(it[1], it[2]); n.Tag = it[0];
                n.Click += (s, e) => Show((string)((Control)s).Tag);
                // Each item is added both to the sidebar and to nav. Show walks nav to move the
                // selection highlight.
                side.Controls.Add(n); nav.Add(n);
            }
            // A 14 px strip in the sidebar colour, added between the nav items and the logo.
            side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 14, BackColor = Theme.Side });

            var logo = new Logo();
            var logoBytes = Payload.Logo;
            // If the logo is missing or cannot be read, the Logo control is left without an image
            // instead of stopping start-up.
            if (logoBytes != null) try { logo.Img = Image.FromStream(new MemoryStream(logoBytes)); } catch { }
            side.Controls.Add(logo);

            // The header holds the page title and subtitle on the left. Its status pills are
            // painted on the right rather than built from controls.
            header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.Bg, Padding = new Padding(32, 0, 32, 0) };
            title = Theme.Lbl("", Theme.H1, Theme.Text); title.Location = new Point(32, 18);
            subtitle = Theme.Lbl("", Theme.Body, Theme.Dim); subtitle.Location = new Point(34, 52);
            header.Controls.Add(title); header.Controls.Add(subtitle);
            // Because the pills are painted, a status change only needs header.Invalidate, which
            // OnTick issues when headerSig changes.
            header.Paint += (s, e) => PaintHeaderPills(e.Graphics);

            // One-line status bar along the bottom. Toast overwrites its text and colour, and it
            // keeps that text until the next Toast call.
            toast = new Label { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Side,
                ForeColor = Theme.Dim, Font = Theme.Small, Padding = new Padding(32, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft };

            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(32, 4, 32, 20) };

            // The order of adding matters for docking. WinForms lays docked controls out from the
            // last added to the first, so side takes the full left edge, header and toast then
            // take the top and bottom of what remains, and content, added first, fills the rest.
            Controls.Add(content);
            Controls.Add(toast);
            Controls.Add(header);
            Controls.Add(side);
        }

        void PaintHeaderPills(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Only the first status row with role "master" is used. The slave total counts
            // configured slaves, whether or not they are online.
            var master = status.FirstOrDefault(st => st.Role == "master");
            int slOnline = status.Count(st => st.Role == "slave" && st.Online);
            int slTotal = cfg.Accounts.Count(a => a.Role == "slave");
            // With no master row this reads "No master". Licence "OK" gives "Licensed", "NONE"
            // gives "No licence", and any other value such as "EXPIRED" becomes "Licence EXPIRED".
            string licText = master == null ? "No master" : master.Licence == "OK" ? "Licensed" :
                             master.Licence == "NONE" ? "No licence" : "Licence " + master.Licence;

            var pills = new List<Tuple<string, Color>>();
            pills.Add(Tuple.Create(master != null && master.Online ? "MASTER ONLINE" : "MASTER OFFLINE",
                                   master != null && master.Online ? Theme.Gold : Theme.Dim));
            pills.Add(Tuple.Create("SLAVES " + slOnline + "/" + slTotal, slOnline > 0 ? Theme.Green : Theme.Dim));
            // The licence pill is green only for an OK licence and red in every other case,
            // including when no master is present.
            pills.Add(Tuple.Create(licText.ToUpperInvariant(), master != null && master.Licence == "OK" ? Theme.Green : Theme.Red));
            // A stale terminal is an online account still running an older EA. One gives "1
            // TERMINAL NEED RESTART" and three gives "3 TERMINALS NEED RESTART".
            int stale = status.Count(st => st.Online && st.OldEa);
            if (stale > 0) pills.Add(Tuple.Create(stale + " TERMINAL" + (stale > 1 ? "S" : "") + " NEED RESTART", Theme.Red));

            // Right-aligned, measured - fits every window width
            float x = header.Width - 32;
            var f = Theme.F(8f, FontStyle.Bold);
            // Pills are laid out from right to left, so the first one added (the master pill) sits
            // at the right edge. With a header 1000 px wide, x starts at 968; a 110 px pill is
            // drawn at 858, and the next pill must end 8 px further left, at 850.
            foreach (var p in pills)
            {
                float w = Theme.PillWidth(g, p.Item1, f);
                x -= w;
                Theme.Pill(g, p.Item1, f, Theme.Bg, p.Item2, x, 32);
                x -= 8;
            }
        }

        // ============================================================== pages
        void Show(string key)
        {
            // Leaving Copy Setup, or clicking it again while it is open, first settles unsaved
            // edits. If the user chooses to keep editing, the nav highlight goes back to setup and
            // the page does not change.
            if (page == "setup" && !ConfirmLeave())
            {
                foreach (var n in nav) { n.Selected = (string)n.Tag == "setup"; n.Invalidate(); }
                return;
            }
            // page is updated before the refresh calls below, because those refreshes and OnTick
            // decide what to do from it.
            page = key;
            foreach (var n in nav) { n.Selected = (string)n.Tag == key; n.Invalidate(); }
            // Exactly one registered page panel ends up visible, and all the others are hidden.
            foreach (var kv in pages) kv.Value.Visible = kv.Key == key;

            var info = new Dictionary<string, string[]>
            {
                {"dash",  new[]{"Dashboard","Every account the copier can see, live."}},
                {"setup", new[]{"Copy Setup","Pick the master, tick the slaves, set lot size and drawdown limits per account."}},
                {"term",  new[]{"Terminals","Every MT4 and MT5 terminal on this PC. The EA is installed into each one for you."}},
                {"lic",   new[]{"Licence","One key per master account. Nothing is copied without a valid licence."}},
                {"log",   new[]{"Activity","Every copy, close, skip and limit, with the time it took."}},
                {"help",  new[]{"Help & Guide","Everything the copier does, in one place. Hover any ⓘ in the app for help on that setting."}},
            };
            // key must be one of the six keys in info. Any other value throws on this lookup.
            title.Text = info[key][0]; subtitle.Text = info[key][1];

            // The editor is reloaded from cfg every time the page is entered. Unsaved edits were
            // either saved or discarded by ConfirmLeave before leaving or re-entering, so nothing
            // is lost here.
            if (key == "setup") { RefreshAccountList(); if (selLogin != "") LoadEditor(selLogin); }
            // Entering Terminals runs a non-quiet scan. A failure shows a toast, and the automatic
            // install that only quiet scans trigger does not run from here.
            if (key == "term") RescanTerminals(false);
            if (key == "log") RefreshLog();
            if (key == "lic") RefreshLicence();
            // The cards keep the status they last showed, and online is judged when they paint.
            if (key == "dash") RefreshDashboard();
        }

        /// <summary>
        /// Creates a hidden panel that fills content and registers it under key. Show later makes
        /// it the only visible page.
        /// </summary>
        Panel NewPage(string key)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            content.Controls.Add(p); pages[key] = p; return p;
        }

        /// <summary>
        /// Each message is prefixed with the local time as HH:mm:ss and coloured red when bad is
        /// true, gold otherwise. Only the latest message is kept.
        /// </summary>
        void Toast(string msg, bool bad) { toast.Text = DateTime.Now.ToString("HH:mm:ss") + "   " + msg; toast.ForeColor = bad ? Theme.Red : Theme.Gold; }
        /// <summary>
        /// Hands the address to Process.Start. Any failure to open it is ignored without a message.
        /// </summary>
        static void OpenUrl(string u) { try { Process.Start(u); } catch { } }

        // ============================================================== 500 ms refresh
        void OnTick()
        {
            tickCount++;
            // Status is reloaded on every tick, and everything below in this method reads the
            // fresh list.
            status = AccountStatus.LoadAll();
            // History loads run on ticks 1, 5, 9 and so on, which is every 2 seconds. They also
            // run whenever the dictionary is empty, so the very first tick fills it.
            if (tickCount % 4 == 1 || hist.Count == 0)
                hist = AccountHistory.LoadAll(status.Select(st => st.Login));

            var master = status.FirstOrDefault(st => st.Role == "master");
            // headerNow packs exactly what the pills display: the stale count, master online state
            // plus licence, online slaves and configured slaves, for example "0|TrueOK|2|3". Only
            // when this string changes is the header repainted.
            string headerNow = status.Count(st => st.Online && st.OldEa) + "|" +
                               (master == null ? "-" : master.Online.ToString() + master.Licence) + "|" +
                               status.Count(st => st.Role == "slave" && st.Online) + "|" +
                               cfg.Accounts.Count(a => a.Role == "slave");
            if (headerNow != headerSig) { headerSig = headerNow; header.Invalidate(); }

            // The dashboard refreshes on every tick because its own signatures already prevent
            // repaints when nothing changed.
            if (page == "dash") RefreshDashboard();
            // Setup, log and licence refresh every fourth tick, which is every 2 seconds. Setup
            // only repaints the list and the live line, so fields being edited are left alone.
            if (page == "setup" && tickCount % 4 == 0) { accList.Invalidate(); RefreshSelectedLive(); }
            if (page == "log" && tickCount % 4 == 0) RefreshLog();
            if (page == "lic" && tickCount % 4 == 0) RefreshLicence();
            // Every 30th tick, which is every 15 seconds, a quiet scan runs whatever page is
            // showing, so new terminals get the EA installed automatically.
            if (tickCount % 30 == 0) RescanTerminals(true);
        }

        // ============================================================== DASHBOARD
        void BuildDashboard()
        {
            // The dashboard has three parts: a bottom action bar, a top panel with four painted
            // KPI tiles, and a scrolling flow of account cards filling the middle.
            var p = NewPage("dash");
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Bg };
            var closeAll = BButton.Danger("CLOSE TRADES ▾", 190); closeAll.Location = new Point(0, 14);
            // The close menu is built fresh on each click and opens just below the button, so it
            // always lists the current accounts.
            closeAll.Click += (s, e) => GlobalCloseMenu().Show(closeAll, new Point(0, closeAll.Height + 2));
            var pause = new BButton("PAUSE ALL", 140); pause.Location = new Point(202, 14);
            pause.Click += (s, e) => SetAllEnabled(false);
            var resume = BButton.Primary("RESUME ALL", 150); resume.Location = new Point(354, 14);
            resume.Click += (s, e) => SetAllEnabled(true);
            // Text and colour are set by UpdateSlaveSummary on every dashboard refresh.
            slaveSummary = Theme.Lbl("", Theme.F(10f, FontStyle.Bold), Theme.Dim);
            slaveSummary.Location = new Point(522, 22);
            actions.Controls.Add(closeAll); actions.Controls.Add(pause); actions.Controls.Add(resume);
            actions.Controls.Add(slaveSummary);

            kpis = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.Bg };
            kpis.Paint += (s, e) => PaintKpis(e.Graphics);
            // The tile widths depend on the panel width, so every resize repaints them.
            kpis.Resize += (s, e) => kpis.Invalidate();

            cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg,
                Padding = new Padding(0, 6, 0, 0) };
            DoubleBuffer(cards);
            DoubleBuffer(kpis);
            // The hint label sits inside cards. RefreshDashboard only removes AccountCard
            // controls, so this label stays in place and is just shown or hidden.
            emptyDash = Theme.Lbl(
                "No accounts yet.\n\n" +
                "1.  Open Terminals - the EA is already installed in each terminal.\n" +
                "2.  In each MT4/MT5 terminal drag \"GALBENO Trade Copier\" (Navigator > Expert Advisors > GALBENO Software)\n" +
                "     onto any one chart and switch Algo Trading on.\n" +
                "3.  Accounts appear here within a second. Then open Copy Setup.", Theme.F(11f), Theme.Dim);
            emptyDash.Location = new Point(4, 20);
            cards.Controls.Add(emptyDash);

            // As in the shell, the fill control is added first so the top and bottom bars claim
            // their space before it.
            p.Controls.Add(cards);
            p.Controls.Add(kpis);
            p.Controls.Add(actions);
        }

        Panel kpis;
        FlowLayoutPanel cards;
        Label emptyDash;

        // Four KPI tiles, all drawn on one owner-drawn panel
        void PaintKpis(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Only an online master counts here. An offline master reads "Not running", just as a
            // missing one does.
            var master = status.FirstOrDefault(x => x.Role == "master" && x.Online);
            var slaves = status.Where(x => x.Role == "slave" && x.Online).ToList();
            // Copies counted today are summed over online slaves only.
            int copiedToday = slaves.Sum(x => x.CopiedToday);
            // Latencies of zero or below are treated as "no measurement" and dropped. The tile
            // shows the smallest of the remaining values.
            var latencies = slaves.Where(x => x.LatencyMs > 0).Select(x => x.LatencyMs).ToList();

            // A 4×3 table with one row per tile: a small gold label, a large value, and a dim
            // sub-line.
            var tiles = new[,]
            {
                { "MASTER", master == null ? "Not running" : cfg.Label(master.Login),
                            master == null ? "choose one in Copy Setup" : master.Title },
                { "SLAVES COPYING",
                            slaves.Count(x => AccountCard.SlaveState(x, cfg.Get(x.Login)) == "COPYING") + " / " +
                            cfg.Accounts.Count(a => a.Role == "slave"),
                            cfg.Accounts.Count(a => a.Role == "slave" && !a.Enabled) + " paused · " +
                            slaves.Count(x => x.LockDay || x.LockHard) + " locked · " +
                            slaves.Count(x => x.Shadow) + " shadow" },
                { "COPIED TODAY", copiedToday.ToString(),
                            slaves.Sum(x => x.OpenCopied) + " copies open now" },
                { "LAST COPY SPEED", latencies.Count == 0 ? "–" : latencies.Min() + " ms",
                            "master fill → slave fill" },
            };
            // Four tiles share the width minus three 16 px gaps (48 px). At 1000 px each tile is
            // 238 wide and starts at 0, 254, 508 and 762, so the last one ends exactly at 1000.
            float w = (kpis.Width - 48) / 4f;
            for (int i = 0; i < 4; i++)
            {
                var r = new RectangleF(i * (w + 16), 4, w, 88);
                using (var path = Theme.Round(r, 12))
                using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, path);
                using (var gold = new SolidBrush(Theme.Gold))
                    g.DrawString(tiles[i, 0], Theme.F(8f, FontStyle.Bold), gold, r.X + 16, r.Y + 12);
                using (var big = new SolidBrush(Theme.Text))
                    g.DrawString(tiles[i, 1], Theme.F(16f, FontStyle.Bold), big, r.X + 14, r.Y + 30);
                using (var dim = new SolidBrush(Theme.Dim))
                    g.DrawString(tiles[i, 2], Theme.Small, dim, r.X + 16, r.Y + 64);
            }
        }

        void RefreshDashboard()
        {
            var master = status.FirstOrDefault(x => x.Role == "master" && x.Online);
            var slaves = status.Where(x => x.Role == "slave" && x.Online).ToList();
            // The summary line is updated on every dashboard refresh, whether or not anything else
            // changed.
            UpdateSlaveSummary();
            // kpiSnap joins everything the tiles display, plus each account's enabled flag.
            // Pausing or resuming a slave therefore repaints the tiles even when the online
            // numbers are unchanged.
            string kpiSnap = string.Join(",", cfg.Accounts.Select(a => a.Enabled ? "1" : "0")) +
                (master == null ? "" : cfg.Label(master.Login)) + "|" +
                slaves.Count + "|" + slaves.Sum(x => x.CopiedToday) + "|" +
                slaves.Sum(x => x.OpenCopied) + "|" +
                slaves.Count(x => x.LockDay || x.LockHard) + "|" +
                string.Join(",", slaves.Select(x => x.LatencyMs)) + "|" +
                cfg.Accounts.Count(a => a.Role == "slave");
            if (kpiSnap != kpiSig) { kpiSig = kpiSnap; kpis.Invalidate(); }

            // Cards are shown for online accounts and for configured accounts that are offline.
            // They are ordered master, then slave, then anything else, and within each group by
            // login string.
            var show = status.Where(s => s.Online || cfg.Get(s.Login) != null)
                             .OrderBy(s => s.Role == "master" ? 0 : s.Role == "slave" ? 1 : 2).ThenBy(s => s.Login).ToList();
            emptyDash.Visible = show.Count == 0;

            var existing = cards.Controls.OfType<AccountCard>().ToList();
            // same is true only when the existing cards hold the same logins in the same order.
            // The indexed Where compares position by position, so a reordering also triggers a
            // rebuild.
            bool same = existing.Count == show.Count &&
                        existing.Select(c => c.S.Login).Where((l, i) => l != show[i].Login).Count() == 0;
            if (!same)
            {
                cards.SuspendLayout();
                // Old cards are disposed as well as removed, because each one carries a MouseUp
                // handler and its own window handle.
                foreach (var c in existing) { cards.Controls.Remove(c); c.Dispose(); }
                foreach (var s in show)
                {
                    var c = new AccountCard();
                    // A left click over the card's menu area opens its ⋮ menu, a click over the
                    // trades area opens the trades popup, and anywhere else opens Copy Setup with
                    // that account selected.
                    c.MouseUp += (o, e) =>
                    {
                        var card = (AccountCard)o;
                        if (e.Button != MouseButtons.Left || card.S == null) return;
                        if (card.MenuRect.Contains(e.Location)) CardMenu(card.S.Login).Show(card, new Point(card.MenuRect.Right - 4, card.MenuRect.Bottom));
                        else if (card.TradesRect.Contains(e.Location)) ShowTrades(card);
                        else { Show("setup"); SelectAccount(card.S.Login); }
                    };
                    cards.Controls.Add(c);
                }
                cards.ResumeLayout();
                // The list is read again after a rebuild so that existing lines up one to one with
                // show.
                existing = cards.Controls.OfType<AccountCard>().ToList();
            }

            // Equity is fast-moving; everything else changes rarely - never redraw an unchanged card (no flicker)
            for (int i = 0; i < show.Count; i++)
            {
                // Here existing and show have the same length and order, so index i pairs a card
                // with its status row.
                var card = existing[i];
                var cfgNow = cfg.Get(show[i].Login);
                AccountHistory history;
                hist.TryGetValue(show[i].Login, out history);
                // Sig summarises what the card draws. S, C and H are always refreshed, but the
                // card is only invalidated when that summary differs from the one kept in Tag, so
                // unchanged cards are not redrawn.
                string snap = AccountCard.Sig(show[i], cfgNow, history);
                card.S = show[i]; card.C = cfgNow; card.H = history;
                if ((string)card.Tag != snap) { card.Tag = snap; card.Invalidate(); }
            }
        }

        // ============================================================== quick actions (shared)
        void UpdateSlaveSummary()
        {
            if (slaveSummary == null) return;
            // Paused is counted over configured slaves, while locked and copying only count slaves
            // that are online.
            var slaves = cfg.Accounts.Where(a => a.Role == "slave").ToList();
            int paused = slaves.Count(a => !a.Enabled);
            int locked = status.Count(x => x.Role == "slave" && x.Online && (x.LockDay || x.LockHard));
            int copying = status.Count(x => x.Role == "slave" && x.Online && AccountCard.SlaveState(x, cfg.Get(x.Login)) == "COPYING");
            // With three slaves, one paused and two copying, this reads "2 copying · 1 paused" in
            // amber. With no configured slaves the text is empty.
            slaveSummary.Text = slaves.Count == 0 ? "" :
                copying + " copying   ·   " + paused + " paused" + (locked > 0 ? "   ·   " + locked + " locked" : "");
            // The colour follows a fixed precedence: amber if anything is paused, otherwise red if
            // anything is locked, otherwise green.
            slaveSummary.ForeColor = paused > 0 ? Theme.Amber : locked > 0 ? Theme.Red : Theme.Green;
        }

        void SetAllEnabled(bool on)
        {
            var slaves = cfg.Accounts.Where(x => x.Role == "slave").ToList();
            if (slaves.Count == 0) { Toast("No slave accounts yet.", true); return; }
            // Only accounts whose state actually changes get a log line, but the config is saved
            // once either way.
            foreach (var a in slaves)
                if (a.Enabled != on)
                {
                    a.Enabled = on;
                    AppLog(a.Login, "APP", on ? "resumed" : "paused",
                           on ? "Copying resumed from the Dashboard" : "Paused from the Dashboard - open copies still follow the master");
                }
            SaveCfg(on ? "All slaves copying new trades." : "All slaves paused - open copies still follow the master's closes and SL/TP.");
            // Clearing kpiSig forces the tiles to repaint with the new paused count on the refresh
            // just below.
            kpiSig = "";
            RefreshDashboard();
        }

        void SetEnabled(string login, bool on)
        {
            // An unknown login is ignored: nothing is logged and the config is not saved.
            var a = cfg.Get(login); if (a == null) return;
            a.Enabled = on;
            AppLog(login, "APP", on ? "resumed" : "paused",
                on ? "Copying resumed" : "Paused - open copies still follow the master");
            SaveCfg(cfg.Label(login) + (on ? " is copying again." : " is paused - open copies still follow the master."));
            kpiSig = "";
            RefreshDashboard();
        }

        // mode ∈ profit|loss|all , scope ∈ copied|every. Asks first - prop-firm accounts demand care.
        static string CloseWhat(string mode, string scope)
        {
            // Example: mode "loss" with scope "copied" gives "copied losing trades".
            string what = mode == "profit" ? "trades in profit" : mode == "loss" ? "losing trades" : "all trades";
            // Example: "profit" with "every" turns "trades in profit" into "trade in profit" and
            // gives "EVERY trade in profit on the account …". For "all" with "every", "all trades"
            // becomes "all trade" and then just "trade".
            return scope == "every" ? "EVERY " + what.Replace("trades", "trade").Replace("all trade", "trade") + " on the account (other EAs and manual trades too)"
                                    : "copied " + what;
        }

        void SendClose(List<string> logins, string mode, string scope, bool ask)
        {
            if (logins.Count == 0) { Toast("No accounts to send to.", true); return; }
            // One login is named by its label; several are shown as a count, for example "4
            // accounts".
            string who = logins.Count == 1 ? cfg.Label(logins[0]) : logins.Count + " accounts";
            string what = CloseWhat(mode, scope);
            if (ask)
            {
                // An extra warning line is added only when the scope is "every" and the master is
                // among the targets, because closing master trades also closes the slave copies.
                var r = MessageBox.Show(this,
                    "Close " + what + " on " + who + "?\n\n" +
                    "This cannot be undone." + (scope == "every" && logins.Contains(cfg.MasterLogin)
                        ? "\n\nThe master's trades close too, and every slave copy follows them." : ""),
                    "GALBENO Trade Copier", MessageBoxButtons.YesNo,
                    scope == "every" ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
            }
            foreach (string l in logins)
            {
                // One command string is queued per login, for example "close:loss:copied". SaveCfg
                // then saves the config and shows the toast.
                cfg.SendCommand(l, "close:" + mode + ":" + scope);
                AppLog(l, "APP", "sent", "Close " + what);
            }
            SaveCfg("Sent: close " + what + " on " + who + ". Results appear in Activity.");
        }

        /// <summary>
        /// Shared look for every context menu here. Each menu disposes itself once it closes, so
        /// callers build a new one for each opening.
        /// </summary>
        ContextMenuStrip NewMenu()
        {
            var m = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = Theme.Card, ForeColor = Theme.Text,
                Font = Theme.F(9.5f), ShowImageMargin = false };
            // Disposal is posted with BeginInvoke so the menu is not disposed while its own Closed
            // event is still running.
            m.Closed += (s, e) => BeginInvoke((Action)(() => { try { m.Dispose(); } catch { } }));
            return m;
        }

        /// <summary>
        /// A null handler gives a disabled item. The Tag holds a marker ("danger", "head" or empty)
        /// that these methods set but never read themselves.
        /// </summary>
        static ToolStripMenuItem Item(string text, string tag, EventHandler click)
        {
            var it = new ToolStripMenuItem(text) { Tag = tag, Padding = new Padding(4, 3, 4, 3) };
            if (click != null) it.Click += click; else it.Enabled = false;
            return it;
        }

        /// <summary>
        /// Section headings are disabled items, so clicking them does nothing.
        /// </summary>
        static ToolStripMenuItem Head(string text)
        {
            var it = new ToolStripMenuItem(text) { Tag = "head", Enabled = false };
            it.Font = Theme.F(8.5f, FontStyle.Bold); return it;
        }

        /// <summary>
        /// Copied-only close items appear only for slaves, and the every-trade items appear for any
        /// account. Every item passes ask=true, so each one goes through a confirmation box.
        /// </summary>
        void AddAccountClose(ToolStripItemCollection items, string login)
        {
            var a = cfg.Get(login);
            var one = new List<string> { login };
            if (a != null && a.Role == "slave")
            {
                items.Add(Item("Close copied trades in profit", "", (s, e) => SendClose(one, "profit", "copied", true)));
                items.Add(Item("Close losing copied trades", "", (s, e) => SendClose(one, "loss", "copied", true)));
                items.Add(Item("Close ALL copied trades", "", (s, e) => SendClose(one, "all", "copied", true)));
                items.Add(new ToolStripSeparator());
            }
            // The note is added only when this account is configured as master, to warn that the
            // slaves follow its closes.
            string note = a != null && a.Role == "master" ? " (slaves follow)" : "";
            items.Add(Item("Close every trade in profit on this account" + note, "danger", (s, e) => SendClose(one, "profit", "every", true)));
            items.Add(Item("Close every losing trade on this account" + note, "danger", (s, e) => SendClose(one, "loss", "every", true)));
            items.Add(Item("Close EVERY trade on this account" + note, "danger", (s, e) => SendClose(one, "all", "every", true)));
        }

        ContextMenuStrip CardMenu(string login)
        {
            var m = NewMenu();
            var a = cfg.Get(login);
            m.Items.Add(Head(cfg.Label(login).ToUpperInvariant()));
            if (a != null && a.Role == "slave")
            {
                // Pause and resume are offered only for slaves, and only the one matching the
                // current state is shown.
                if (a.Enabled) m.Items.Add(Item("Pause this slave (keeps managing open copies)", "", (s, e) => SetEnabled(login, false)));
                else m.Items.Add(Item("Resume copying", "", (s, e) => SetEnabled(login, true)));
            }
            m.Items.Add(Item("Open settings", "", (s, e) => { Show("setup"); SelectAccount(login); }));
            m.Items.Add(new ToolStripSeparator());
            AddAccountClose(m.Items, login);
            return m;
        }

        /// <summary>
        /// The "all slaves" targets come from the config, not from status, so offline slaves also
        /// receive the command.
        /// </summary>
        ContextMenuStrip GlobalCloseMenu()
        {
            var m = NewMenu();
            var slaves = cfg.Accounts.Where(a => a.Role == "slave").Select(a => a.Login).ToList();
            m.Items.Add(Head("ALL SLAVES"));
            m.Items.Add(Item("Close copied trades in profit", "", (s, e) => SendClose(slaves, "profit", "copied", true)));
            m.Items.Add(Item("Close losing copied trades", "", (s, e) => SendClose(slaves, "loss", "copied", true)));
            m.Items.Add(Item("Close ALL copied trades", "", (s, e) => SendClose(slaves, "all", "copied", true)));
            m.Items.Add(new ToolStripSeparator());
            // The "every account" action targets every account that is not idle, which includes
            // the master.
            var all = cfg.Accounts.Where(a => a.Role != "idle").Select(a => a.Login).ToList();
            m.Items.Add(Item("Close EVERY trade on EVERY account (master too)", "danger", (s, e) => SendClose(all, "all", "every", true)));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Head("ONE ACCOUNT / BROKER"));
            // The master comes first. OrderBy keeps the config order among the others.
            foreach (var a in cfg.Accounts.Where(x => x.Role != "idle").OrderBy(x => x.Role == "master" ? 0 : 1))
            {
                var l = a.Login;
                var st = status.FirstOrDefault(x => x.Login == l);
                // The account's live title is appended only when it has a status row.
                var sub = new ToolStripMenuItem(cfg.Label(l) + (st != null ? "   ·   " + st.Title : "")) { Padding = new Padding(4, 3, 4, 3) };
                sub.DropDown.BackColor = Theme.Card; sub.DropDown.Renderer = new DarkMenuRenderer();
                ((ToolStripDropDownMenu)sub.DropDown).ShowImageMargin = false;
                AddAccountClose(sub.DropDownItems, l);
                m.Items.Add(sub);
            }
            return m;
        }

        // ============================================================== logging the app's own actions
        void AppLog(string login, string action, string result, string detail)
        {
            try
            {
                Paths.Ensure();
                // Builds a CSV row with ten fields: time, login, action, 0, an empty field, 0,
                // result, 0, detail, and an empty last field. Commas in detail become semicolons
                // so the field count does not change.
                string line = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss", Util.Inv) + "," + login + "," + action + ",0,,0," + result + ",0," + Util.Clean(detail).Replace(",", ";") + ",";
                // Entries are appended to settings.csv in the logs folder, and the Activity page
                // later reads them back together with the EA's own log lines.
                File.AppendAllText(Path.Combine(Paths.Logs, "settings.csv"), line + "\n");
                // Clearing logSig makes the next RefreshLog rebuild the table, so the new entry
                // shows up.
                logSig = "";
            }
            catch { }
        }

        void ShowTrades(AccountCard card)
        {
            // A fresh load from disk is used when it returns a value; otherwise the history the
            // card already holds is shown.
            var h = AccountHistory.Load(card.S.Login) ?? card.H;
            int shown = h == null ? 0 : h.Trades.Count;
            // Room is sized for between 3 and 20 rows of 28 px plus a header and footer. With no
            // trades the panel is 70+84+34 = 188 px high; with 50 trades it is 70+560+34 = 664.
            var panel = new Panel { Size = new Size(640, 70 + 28 * Math.Max(3, Math.Min(20, shown)) + 34),
                                    BackColor = Theme.Card, Padding = new Padding(14) };
            string who = cfg.Label(card.S.Login);
            var ttl = Theme.Lbl("LAST 20 TRADES  ·  " + who, Theme.F(9f, FontStyle.Bold), Theme.Gold);
            ttl.Location = new Point(14, 12);
            // With no history the subtitle explains why. Otherwise it shows win rate, closed count
            // and the all-time total with an explicit sign and the account currency.
            string sum = h == null ? "No history yet - the EA writes it every 5 seconds." :
                         "Win rate " + h.WinRate.ToString("0", Util.Inv) + "%  ·  " + h.Count + " closed trades  ·  all-time " +
                         (h.Total >= 0 ? "+" : "") + h.Total.ToString("#,##0.00", Util.Inv) + " " + card.S.Currency;
            var sub = Theme.Lbl(sum, Theme.Small, Theme.Dim); sub.Location = new Point(14, 34);
            // The grid fills the panel below the two labels. It is 72 px shorter than the panel so
            // it sits inside the padding.
            var grid = new DataGridView { Location = new Point(14, 58), Size = new Size(612, panel.Height - 72) };
            Theme.StyleGrid(grid); DoubleBuffer(grid);
            grid.ScrollBars = ScrollBars.Vertical;
            grid.RowTemplate.Height = 28;
            foreach (string k in new[] { "Closed", "Symbol", "Side", "Lots", "Open", "Close", "P/L" })
                grid.Columns.Add(k, k);
            // Only the relative fill weights of the date, side, lots and P/L columns are changed;
            // the other columns keep the default weight.
            grid.Columns[0].FillWeight = 130; grid.Columns[2].FillWeight = 55; grid.Columns[3].FillWeight = 50; grid.Columns[6].FillWeight = 85;
            grid.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (h != null) foreach (var t in h.Trades)
            {
                int r = grid.Rows.Add(t.Time, t.Symbol, t.Side, t.Lots, t.Open, t.Close, (t.PL >= 0 ? "+" : "") + t.PL.ToString("#,##0.00", Util.Inv));
                // P/L is green above zero, red below, and plain at exactly zero. BUY sides are
                // blue and every other side is amber.
                grid.Rows[r].Cells[6].Style.ForeColor = t.PL > 0 ? Theme.Green : t.PL < 0 ? Theme.Red : Theme.Text;
                grid.Rows[r].Cells[2].Style.ForeColor = t.Side == "BUY" ? Theme.Blue : Theme.Amber;
            }
            panel.Controls.Add(ttl); panel.Controls.Add(sub); panel.Controls.Add(grid);

            // The panel is wrapped in a ToolStripDropDown so it behaves like a popup: it closes
            // when the user clicks elsewhere. The 1 px padding in gold forms its border.
            var host = new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = panel.Size };
            var dd = new ToolStripDropDown { Padding = new Padding(1), BackColor = Theme.Gold, DropShadowEnabled = true };
            dd.Items.Add(host);
            // As with the menus, disposal is posted so that it runs after the Closed event has
            // finished.
            dd.Closed += (s, e) => BeginInvoke((Action)(() => { try { dd.Dispose(); } catch { } }));
            // The popup opens just under the card. If it would cross the bottom of the screen it
            // flips above the card, clamped to the top; if it would cross the right edge it is
            // pulled left to end 4 px inside.
            var pos = card.PointToScreen(new Point(0, card.Height - 4));
            var scr = Screen.FromControl(this).WorkingArea;
            if (pos.Y + panel.Height > scr.Bottom) pos.Y = Math.Max(scr.Top, card.PointToScreen(Point.Empty).Y - panel.Height);
            if (pos.X + panel.Width > scr.Right) pos.X = scr.Right - panel.Width - 4;
            dd.Show(pos);
        }

        // ============================================================== COPY SETUP
        ListBox accList;
        /// <summary>
        /// The scrolling editor panel. BuildSetup places every row in it at absolute positions.
        /// </summary>
        Panel editor;
        Label edTitle, edLive;
        ComboBox cbRole, cbMode, cbLot, cbPreset, cbDDType, cbMinLot;
        CheckBox chEnabled, chReverse, chSL, chTP, chExisting;
        NumericUpDown nLot, nMaxLot, nDaily, nMax, nStart, nTarget, nHour, nDev, nMagic, nOnlyMagic;
        TextBox tMap, tSkip, tPrefix, tSuffix, tComment, tNick;
        Label lotHint;
        DataGridView symGrid;
        /// <summary>
        /// Login currently in the editor. It stays empty until the first account is loaded, and
        /// several handlers return early while it is empty.
        /// </summary>
        string selLogin = "";
        /// <summary>
        /// True while LoadEditor is filling the controls. During that time edit events do not
        /// update the dirty count and presets are not applied.
        /// </summary>
        bool loading;

        /// <summary>
        /// The page is split into an account list on the left and an editor on the right, with the
        /// editor's action bar at the bottom.
        /// </summary>
        void BuildSetup()
        {
            var p = NewPage("setup");

            var left = new Panel { Dock = DockStyle.Left, Width = 330, BackColor = Theme.Bg, Padding = new Padding(0, 0, 16, 0) };
            var lab = Theme.Lbl("ACCOUNTS", Theme.F(9f, FontStyle.Bold), Theme.Gold);
            lab.Dock = DockStyle.Top; lab.AutoSize = false; lab.Height = 26;
            accList = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 64,
                IntegralHeight = false };
            accList.DrawItem += DrawAccountItem;
            // A new pick in the list is checked against unsaved edits before the editor switches
            // to it.
            accList.SelectedIndexChanged += (s, e) =>
            {
                if (switching || accList.SelectedItem == null) return;
                string login = (string)accList.SelectedItem;
                // Clicking the account already loaded does nothing once it has a baseline
                // snapshot.
                if (login == selLogin && loadedSnap != null) return;
                // If the user keeps editing, the old account is put back in the list under the
                // switching guard, so the handler does not run again for it.
                if (!ConfirmLeave()) { switching = true; accList.SelectedItem = selLogin; switching = false; return; }
                // A save in ConfirmLeave reselects the old account in the list, so the new one is
                // selected again once it is loaded.
                LoadEditor(login); accList.SelectedItem = login;
            };
            var hint = Theme.Lbl("Accounts appear when the EA is running in their terminal.", Theme.Small, Theme.Dim);
            hint.Dock = DockStyle.Bottom; hint.AutoSize = false; hint.Height = 30; hint.TextAlign = ContentAlignment.MiddleLeft;
            left.Controls.Add(accList); left.Controls.Add(lab); left.Controls.Add(hint);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = new Padding(26, 18, 26, 0) };
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = Theme.Card };
            var save = BButton.Primary("SAVE & APPLY", 170); save.Location = new Point(0, 28);
            save.Click += (s, e) => SaveEditor();
            dirtyLbl = Theme.Lbl("", Theme.F(9f, FontStyle.Bold), Theme.Amber); dirtyLbl.Location = new Point(2, 4);
            actions.Controls.Add(dirtyLbl);
            var reset = new BButton("RESET LIMITS", 150); reset.Location = new Point(182, 28);
            // Queues a "reset" command for the selected account, logs it and saves. Any unsaved
            // edits in the editor are not part of this.
            reset.Click += (s, e) => { if (selLogin == "") return; cfg.SendCommand(selLogin, "reset"); AppLog(selLogin, "APP", "sent", "Reset limits"); SaveCfg("Limits reset for " + cfg.Label(selLogin) + " - copying resumes from today's equity."); };
            var closeOne = BButton.Danger("CLOSE TRADES ▾", 170); closeOne.Location = new Point(344, 28);
            // The menu holds the same per-account close items as the dashboard cards, opened above
            // the button.
            closeOne.Click += (s, e) =>
            {
                if (selLogin == "") return;
                var m = NewMenu();
                m.Items.Add(Head(cfg.Label(selLogin).ToUpperInvariant()));
                AddAccountClose(m.Items, selLogin);
                // The negative y offset is the menu's preferred height plus 2 px, so the menu's
                // bottom edge sits just above the button.
                m.Show(closeOne, new Point(0, -m.PreferredSize.Height - 2));       // opens upward
            };
            actions.Controls.Add(save); actions.Controls.Add(reset); actions.Controls.Add(closeOne);

            editor = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Theme.Card };
            // The horizontal scroll settings are applied while AutoScroll is off, and AutoScroll
            // is turned on only afterwards.
            editor.HorizontalScroll.Maximum = 0; editor.HorizontalScroll.Visible = false;
            editor.AutoScroll = true;
            var head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Card };
            edTitle = Theme.Lbl("Select an account", Theme.H2, Theme.Text); edTitle.Location = new Point(0, 4);
            edLive = Theme.Lbl("", Theme.Small, Theme.Dim); edLive.Location = new Point(2, 32);
            head.Controls.Add(edTitle); head.Controls.Add(edLive);
            right.Controls.Add(editor); right.Controls.Add(head); right.Controls.Add(actions);

            p.Controls.Add(right); p.Controls.Add(left);

            // ---- editor fields
            int y = 0;
            // Places a section heading at the running y, 600 px wide, and moves y down by its
            // height plus 10.
            Func<string, string, int> section = (t, sub) => { var s = new Section(t, sub); s.Location = new Point(0, y); s.Width = 600; editor.Controls.Add(s); y += s.Height + 10; return y; };
            // Lays out one settings row at the running y: the label at x 0, the control at x 250,
            // an optional info dot, and a dim tip to the right of the control. Each row moves y
            // down by 38.
            Action<string, Control, string> row = (label, ctl, tip) =>
            {
                var l = Theme.Lbl(label, Theme.Body, Theme.Text);
                l.Location = new Point(0, y + 6);
                ctl.Location = new Point(250, y + 2);
                editor.Controls.Add(l); editor.Controls.Add(ctl);
                string ht = HelpText.For(label);
                if (ht != "")
                {
                    var dot = new InfoDot();
                    // The info dot sits 6 px after the label's text, so it follows labels of any
                    // length.
                    dot.Location = new Point(l.PreferredWidth + 6, y + 8);
                    editor.Controls.Add(dot);
                    tips.SetToolTip(dot, ht);
                    tips.SetToolTip(l, ht); tips.SetToolTip(ctl, ht);
                }
                // The preset picker is not part of fields, so choosing a preset never counts as a
                // change by itself. Only the values it sets do.
                if (label != "Quick preset") fields.Add(Tuple.Create(label, ctl));
                if (tip != "")
                {
                    var t = Theme.Lbl(tip, Theme.Small, Theme.Dim);
                    // The tip may be up to 328 px minus the control width, but never less than
                    // 120. A 110 px control gives 218 px of room; a 260 px control would give 68,
                    // so it gets 120.
                    t.MaximumSize = new Size(Math.Max(120, 328 - ctl.Width), 0);
                    // Tips longer than 34 characters probably wrap, so they start at the row's top
                    // edge. Shorter ones drop 7 px to line up with the label text.
                    t.Location = new Point(250 + ctl.Width + 12, y + (tip.Length > 34 ? 0 : 7));
                    editor.Controls.Add(t);
                }
                y += 38;
            };

            section("Name", "Shown on the Dashboard, the account list and the Activity log.");
            // Capped at 30 characters.
            tNick = Txt(260); tNick.MaxLength = 30;
            row("Nickname", tNick, "e.g. FTMO 100k Phase 1");

            section("Role", "One master sends trades. Every slave copies it.");
            // Index 0 means master, 1 slave and 2 idle. LoadEditor and DoSave both convert with
            // this same mapping.
            cbRole = Combo(new[] { "Master  - sends its trades", "Slave  - copies the master", "Not used" }, 260);
            row("This account is", cbRole, "");
            chEnabled = Check("Copying on");
            row("Copying", chEnabled, "untick to pause this slave");
            cbMode = Combo(new[] { "Live - places real trades", "Shadow - logs only, no trades" }, 260);
            row("Mode", cbMode, "");

            section("Lot size", "How big each copied trade is.");
            // The order must match the LotMode values, because LoadEditor and DoSave cast between
            // the index and LotMode directly.
            cbLot = Combo(new[] { "Same lots as master",
                                  "Multiply master lots",
                                  "Fixed lot every trade",
                                  "Scale by account size (recommended)",
                                  "Risk % of equity per trade" }, 260);
            row("Lot sizing", cbLot, "");
            // The arguments are minimum, maximum, decimal places, step and width. For example, the
            // lot value runs from 0.01 to 1000 in steps of 0.01.
            nLot = Num(0.01m, 1000, 2, 0.01m, 110);
            lotHint = Theme.Lbl("", Theme.Small, Theme.Dim);
            row("Value", nLot, "");
            // y has already moved past the Value row, so y − 31 is that row's y + 7. The x of 372
            // is 250 + 110 + 12, just right of the 110 px control.
            lotHint.Location = new Point(372, y - 31); editor.Controls.Add(lotHint);
            nMaxLot = Num(0, 1000, 2, 0.01m, 110);
            row("Max lot per trade", nMaxLot, "0 = no cap");
            cbMinLot = Combo(new[] { "Use the broker minimum", "Skip the trade" }, 260);
            row("If the lot is below minimum", cbMinLot, "");

            section("Protection", "Set your limits a little inside the prop firm's own rule.");
            // The item order must match the case numbers in ApplyPreset; index 0 is only a prompt.
            cbPreset = Combo(new[] { "Choose a preset…",
                                     "Prop 2-step  (5% daily / 10% static)",
                                     "Prop 1-step  (4% daily / 6% trailing)",
                                     "Instant funding  (3% daily / 6% trailing)",
                                     "Personal account  (no limits)" }, 300);
            row("Quick preset", cbPreset, "");
            nDaily = Num(0, 99, 2, 0.1m, 110);
            row("Daily drawdown limit %", nDaily, "0 = off · closes copies, pauses till tomorrow");
            nMax = Num(0, 99, 2, 0.1m, 110);
            row("Max drawdown limit %", nMax, "0 = off · closes copies, locks until reset");
            cbDDType = Combo(new[] { "Static - from the start balance", "Trailing - from the equity high" }, 260);
            row("Max drawdown type", cbDDType, "");
            nStart = Num(0, 100000000, 2, 100m, 140);
            row("Start balance", nStart, "0 = balance when copying started");
            nTarget = Num(0, 1000, 2, 0.5m, 110);
            row("Profit target %", nTarget, "0 = off · locks in a passed challenge");
            nHour = Num(0, 23, 0, 1m, 110);
            row("Day resets at (server hour)", nHour, "most prop firms: 0");

            section("Trade options", "");
            chSL = Check("Copy stop loss");    row("Stop loss", chSL, "");
            chTP = Check("Copy take profit");  row("Take profit", chTP, "");
            chReverse = Check("Reverse trades"); row("Reverse", chReverse, "buy becomes sell, SL and TP swap");
            chExisting = Check("Copy trades already open"); row("When copying starts", chExisting, "off = only new master trades");
            nDev = Num(0, 100000, 0, 10m, 110); row("Max price difference (points)", nDev, "0 = off · skip if price has moved further");
            tComment = Txt(140); row("Trade comment", tComment, "blank = no comment");
            // The magic number cannot be 0. The copy filter below can be, and 0 there means no
            // filter.
            nMagic = Num(1, 2000000000, 0, 1m, 140); row("Magic number", nMagic, "");
            nOnlyMagic = Num(0, 2000000000, 0, 1m, 140); row("Only copy master magic", nOnlyMagic, "0 = copy everything");

            section("Symbols", "Auto-match handles suffixes and names like GOLD / XAUUSD.r / XAUUSDm. Add a map only for odd names.");
            tMap = Txt(330); row("Symbol map", tMap, "XAUUSD=GOLD.i; US30=DJ30");
            tSkip = Txt(330); row("Never copy", tSkip, "BTCUSD; US30");
            tPrefix = Txt(80); row("Broker prefix", tPrefix, "");
            tSuffix = Txt(80); row("Broker suffix", tSuffix, "");
            var preview = new BButton("CHECK SYMBOL MATCHES", 220); preview.Location = new Point(250, y);
            preview.Click += (s, e) => PreviewSymbols();
            editor.Controls.Add(preview); y += 48;
            // Filled only by PreviewSymbols and cleared whenever an account is loaded.
            symGrid = new DataGridView(); Theme.StyleGrid(symGrid);
            symGrid.Columns.Add("m", "Master symbol"); symGrid.Columns.Add("s", "This account"); symGrid.Columns.Add("h", "Matched by");
            symGrid.Location = new Point(0, y); symGrid.Size = new Size(590, 220);
            editor.Controls.Add(symGrid);
            y += 240;
            // A small blank panel below the grid, which extends the scrollable area 20 px past the
            // last control.
            editor.Controls.Add(new Panel { Location = new Point(0, y), Size = new Size(10, 20), BackColor = Theme.Card });

            cbLot.SelectedIndexChanged += (s, e) => UpdateLotHint();
            cbRole.SelectedIndexChanged += (s, e) => UpdateEnables();
            cbPreset.SelectedIndexChanged += (s, e) => ApplyPreset();
            // One handler serves every field. It skips the dirty update while LoadEditor is
            // filling the fields, so loading never shows phantom changes.
            EventHandler onEdit = (s, e) => { if (!loading) UpdateDirty(); };
            // Each control type is wired to the event that fires when its value changes. Text
            // boxes fall through to TextChanged.
            foreach (var f in fields)
            {
                if (f.Item2 is ComboBox) ((ComboBox)f.Item2).SelectedIndexChanged += onEdit;
                else if (f.Item2 is NumericUpDown) ((NumericUpDown)f.Item2).ValueChanged += onEdit;
                else if (f.Item2 is CheckBox) ((CheckBox)f.Item2).CheckedChanged += onEdit;
                else f.Item2.TextChanged += onEdit;
            }

            // The form starts with no account loaded and Master selected, so only the role and
            // nickname stay enabled.
            UpdateEnables();
        }

        ComboBox Combo(string[] items, int w)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
                BackColor = Theme.Card2, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Font = Theme.Body };
            // Every combo starts on its first item, so an unloaded editor shows the first choice
            // everywhere.
            c.Items.AddRange(items); c.SelectedIndex = 0; return c;
        }
        CheckBox Check(string t) { return new CheckBox { Text = t, AutoSize = true, ForeColor = Theme.Text, Font = Theme.Body, FlatStyle = FlatStyle.Flat }; }
        NumericUpDown Num(decimal min, decimal max, int dp, decimal inc, int w)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = dp, Increment = inc, Width = w,
                BackColor = Theme.Card2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body,
                TextAlign = HorizontalAlignment.Right };
        }
        TextBox Txt(int w) { return new TextBox { Width = w, BackColor = Theme.Card2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body }; }

        /// <summary>
        /// Converts a stored double and clamps it into the control's range, so out-of-range config
        /// values never make assigning Value throw. For example, 150 for a limit whose maximum is
        /// 99 becomes 99.
        /// </summary>
        static decimal Dec(double v, NumericUpDown n)
        {
            decimal d = (decimal)v;
            if (d < n.Minimum) d = n.Minimum; if (d > n.Maximum) d = n.Maximum;
            return d;
        }

        void UpdateLotHint()
        {
            // Each hint matches the lot mode at the same index. For index 0 the value field is
            // explained as unused.
            string[] hints = { "× contract-size adjusted (value not used)", "× master lots", "lots on every trade",
                               "× (this equity ÷ master equity)", "% of equity risked to the master's SL" };
            // Math.Max guards against an index of −1 when nothing is selected.
            lotHint.Text = hints[Math.Max(0, cbLot.SelectedIndex)];
            // The lot value is editable only for a slave using a mode other than "Same lots".
            nLot.Enabled = cbLot.SelectedIndex != 0 && cbRole.SelectedIndex == 1;
        }

        void UpdateEnables()
        {
            bool slave = cbRole.SelectedIndex == 1;
            // Any role but slave disables every editor control except the role combo and the
            // nickname box. Labels and section headings keep their look.
            foreach (Control c in editor.Controls)
                if (c != cbRole && c != tNick && !(c is Label) && !(c is Section)) c.Enabled = slave;
            // The loop above has just enabled the lot value for a slave, so the lot-mode rule is
            // applied again.
            if (slave) UpdateLotHint();
        }

        void ApplyPreset()
        {
            // Setting cbPreset back to 0 during a load must not overwrite the values being loaded.
            if (loading) return;
            switch (cbPreset.SelectedIndex)
            {
                // Each preset sits 0.5% inside the rule in its caption. For example, "5% daily /
                // 10% static" sets 4.5 and 9.5 with the static type.
                case 1: nDaily.Value = 4.5m; nMax.Value = 9.5m; cbDDType.SelectedIndex = 0; break;
                case 2: nDaily.Value = 3.5m; nMax.Value = 5.5m; cbDDType.SelectedIndex = 1; break;
                case 3: nDaily.Value = 2.5m; nMax.Value = 5.5m; cbDDType.SelectedIndex = 1; break;
                // The personal preset turns off both limits and the profit target but leaves the
                // drawdown type alone.
                case 4: nDaily.Value = 0; nMax.Value = 0; nTarget.Value = 0; break;
            }
            // Presets only change the fields; nothing is saved until Save & Apply.
            if (cbPreset.SelectedIndex > 0) Toast("Preset applied - press Save & Apply to keep it.", false);
            UpdateDirty();
        }

        // ---------------------------------------------------------------- account list / editor
        List<string> AccountKeys()
        {
            // Starts with every login in status, then adds configured accounts that are not idle
            // and not already listed.
            var list = status.Select(s => s.Login).ToList();
            foreach (var a in cfg.Accounts) if (!list.Contains(a.Login) && a.Role != "idle") list.Add(a.Login);
            // Sorted master first, then slaves, then idle or unconfigured accounts, then by login
            // string. For example, "12" sorts before "5001" because the comparison is on strings.
            return list.OrderBy(k => { var a = cfg.Get(k); return a == null ? 2 : a.Role == "master" ? 0 : a.Role == "slave" ? 1 : 2; })
                       .ThenBy(k => k).ToList();
        }

        void RefreshAccountList()
        {
            var keys = AccountKeys();
            var current = accList.Items.Cast<string>().ToList();
            // Items are only rebuilt when the list actually differs, which keeps the selection and
            // scroll position steady on every refresh.
            if (!current.SequenceEqual(keys))
            {
                accList.BeginUpdate();
                accList.Items.Clear();
                foreach (var k in keys) accList.Items.Add(k);
                accList.EndUpdate();
            }
            // The current account stays selected while it is still listed. Otherwise the first one
            // is picked, which fires SelectedIndexChanged and loads it into the editor (after
            // ConfirmLeave).
            if (selLogin != "" && keys.Contains(selLogin))
            {
                if ((string)accList.SelectedItem != selLogin) accList.SelectedItem = selLogin;
            }
            else if (keys.Count > 0) accList.SelectedIndex = 0;
            accList.Invalidate();
        }

        /// <summary>
        /// The list is refreshed first, so an account that only just appeared can be selected.
        /// </summary>
        void SelectAccount(string login)
        {
            RefreshAccountList();
            if (accList.Items.Contains(login)) accList.SelectedItem = login;
        }

        void DrawAccountItem(object sender, DrawItemEventArgs e)
        {
            // Index −1 is passed when the list is empty, and nothing is drawn for it.
            if (e.Index < 0) return;
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            string login = (string)accList.Items[e.Index];
            var st = status.FirstOrDefault(x => x.Login == login);
            var cfgA = cfg.Get(login);
            var b = e.Bounds;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            // A selected row gets a darker background and a gold bar on its left edge.
            using (var bg = new SolidBrush(sel ? Color.FromArgb(34, 30, 18) : Theme.Card)) g.FillRectangle(bg, b);
            if (sel) { using (var a = new SolidBrush(Theme.Gold)) g.FillRectangle(a, b.X, b.Y + 10, 3, b.Height - 20); }

            bool online = st != null && st.Online;
            // The dot is green only when the account reports itself online.
            using (var dot = new SolidBrush(online ? Theme.Green : Theme.Line)) g.FillEllipse(dot, b.X + 16, b.Y + 16, 9, 9);

            // A nickname, when set, replaces the login on the first line and turns it gold. The
            // login then moves to the second line.
            bool named = cfgA != null && !string.IsNullOrEmpty(cfgA.Nickname);
            using (var f1 = new SolidBrush(named ? Theme.Gold : Theme.Text))
                g.DrawString((named ? cfgA.Nickname : "#" + login) + (st != null ? "  ·  " + st.Platform : ""),
                    Theme.F(10f, FontStyle.Bold), f1, b.X + 32, b.Y + 10);
            string sub = (named ? "#" + login + "  ·  " : "") + (st != null ? st.Title : "offline");
            using (var f2 = new SolidBrush(Theme.Dim))
                g.DrawString(sub.Length > 34 ? sub.Substring(0, 33) + "…" : sub, Theme.Small, f2, b.X + 32, b.Y + 34);

            // Idle or unconfigured accounts get no role pill.
            string role = cfgA == null || cfgA.Role == "idle" ? "" : cfgA.Role.ToUpperInvariant();
            if (role != "")
            {
                // The colour is picked before the text is changed, so a disabled slave shows
                // "PAUSED" in amber.
                var col = role == "MASTER" ? Theme.Gold : cfgA.Enabled ? Theme.Green : Theme.Amber;
                if (role == "SLAVE" && !cfgA.Enabled) role = "PAUSED";
                float w = Theme.PillWidth(g, role, Theme.F(7.5f, FontStyle.Bold));
                Theme.Pill(g, role, Theme.F(7.5f, FontStyle.Bold), Theme.Bg, col, b.Right - w - 14, b.Y + 11);
            }
            using (var line = new Pen(Theme.Line)) g.DrawLine(line, b.X + 14, b.Bottom - 1, b.Right - 14, b.Bottom - 1);
        }

        void LoadEditor(string login)
        {
            // loading stays true until every field is set, so none of the assignments below counts
            // as an edit.
            loading = true;
            selLogin = login;
            // An account with no config gets a default AccountCfg for display only. It is not
            // added to cfg unless it is saved.
            var a = cfg.Get(login) ?? new AccountCfg { Login = login };
            var st = status.FirstOrDefault(x => x.Login == login);
            edTitle.Text = (string.IsNullOrEmpty(a.Nickname) ? "#" + login : a.Nickname + "   #" + login) + (st != null ? "   " + st.Title : "");
            tNick.Text = a.Nickname;
            cbRole.SelectedIndex = a.Role == "master" ? 0 : a.Role == "slave" ? 1 : 2;
            chEnabled.Checked = a.Enabled;
            cbMode.SelectedIndex = a.Shadow ? 1 : 0;
            // The stored LotMode is cast straight to the combo index.
            cbLot.SelectedIndex = (int)a.Lot;
            nLot.Value = Dec(a.LotValue, nLot);
            nMaxLot.Value = Dec(a.MaxLot, nMaxLot);
            cbMinLot.SelectedIndex = a.UseMinLot ? 0 : 1;
            // The preset combo always goes back to its prompt on load.
            cbPreset.SelectedIndex = 0;
            nDaily.Value = Dec(a.DailyDD, nDaily);
            nMax.Value = Dec(a.MaxDD, nMax);
            cbDDType.SelectedIndex = a.Trailing ? 1 : 0;
            nStart.Value = Dec(a.StartBalance, nStart);
            nTarget.Value = Dec(a.ProfitTarget, nTarget);
            nHour.Value = Dec(a.DayResetHour, nHour);
            chSL.Checked = a.CopySL; chTP.Checked = a.CopyTP; chReverse.Checked = a.Reverse; chExisting.Checked = a.CopyExisting;
            nDev.Value = Dec(a.MaxDevPts, nDev);
            tComment.Text = a.Comment;
            nMagic.Value = Dec(a.Magic, nMagic); nOnlyMagic.Value = Dec(a.OnlyMagic, nOnlyMagic);
            // Symbol lists are stored with ";" and shown as "; " for readability. Changes ignores
            // spaces in these two fields, so this does not count as an edit.
            tMap.Text = a.SymbolMap.Replace(";", "; ");
            tSkip.Text = a.SkipSymbols.Replace(";", "; ");
            tPrefix.Text = a.Prefix;
            tSuffix.Text = a.Suffix;
            symGrid.Rows.Clear();
            // loading is cleared before the enables are refreshed. The baseline snapshot is taken
            // last, after every field and its enabled state are settled.
            loading = false;
            UpdateEnables();
            RefreshSelectedLive();
            loadedSnap = Snap();
            // The dirty count is recalculated against the new baseline, which clears the label.
            UpdateDirty();

        }

        // ---------------------------------------------------------------- unsaved-change tracking
        static string Val(Control c)
        {
            // Combos compare by item text, so a change reads as a readable before and after.
            if (c is ComboBox) return Convert.ToString(((ComboBox)c).SelectedItem).Trim();
            // Numbers are formatted invariantly with as many optional decimals as the control
            // shows. For example, 4.50 becomes "4.5", 0 becomes "0", and an integer field uses
            // "0.#".
            if (c is NumericUpDown) { var n = (NumericUpDown)c; return n.Value.ToString("0." + new string('#', Math.Max(1, n.DecimalPlaces)), Util.Inv); }
            // Checkboxes read as "On" or "Off" in the change list.
            if (c is CheckBox) return ((CheckBox)c).Checked ? "On" : "Off";
            string t = c.Text.Trim();
            // Blank text becomes "(blank)", so clearing a field shows up as a readable change.
            return t == "" ? "(blank)" : t;
        }

        Dictionary<string, string> Snap()
        {
            var d = new Dictionary<string, string>();
            // One entry per field label. The labels are the keys Changes uses to compare two
            // snapshots.
            foreach (var f in fields) d[f.Item1] = Val(f.Item2);
            return d;
        }

        // Triples of [field, saved, on screen] - only fields that actually differ
        List<string[]> Changes()
        {
            var diffs = new List<string[]>();
            // With no baseline yet, there are never any changes.
            if (loadedSnap == null) return diffs;
            var now = Snap();
            foreach (var f in fields)
            {
                string was, cur;
                // TryGetValue leaves a missing key as null.
                loadedSnap.TryGetValue(f.Item1, out was); now.TryGetValue(f.Item1, out cur);
                // Symbol layout is whitespace-insensitive (EURU=EURUSD ; GOLD=XAU):
                // tidying the spaces must not ask to "save changes"
                if (f.Item1 == "Symbol map" || f.Item1 == "Never copy")
                {
                    // Spaces are removed only for comparison. For example, "A=B;C=D" and "A=B;
                    // C=D" count as equal.
                    was = (was ?? "").Replace(" ", "");
                    cur = (cur ?? "").Replace(" ", "");
                }
                // The saved and current values are shown exactly as they read, with their spaces
                // intact.
                if (was != cur) diffs.Add(new[] { f.Item1, loadedSnap[f.Item1], now[f.Item1] });
            }
            return diffs;
        }

        /// <summary>
        /// With no account loaded, the editor is never dirty, even if its controls were changed.
        /// </summary>
        bool Dirty { get { return selLogin != "" && Changes().Count > 0; } }

        void UpdateDirty()
        {
            if (dirtyLbl == null) return;
            int n = Changes().Count;
            // For example, two changes give "●  2 unsaved changes", and none gives an empty label.
            dirtyLbl.Text = n == 0 ? "" : "●  " + n + " unsaved change" + (n > 1 ? "s" : "");
        }

        // Called before leaving Copy Setup or switching account. true = OK to discard or no changes.
        bool ConfirmLeave()
        {
            // Returns true to go ahead. Cancel keeps the user in the editor, Yes returns whatever
            // the save returns, and No reloads the saved values.
            if (!Dirty) return true;
            var r = AskChanges(false);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) return DoSave();
            // Discarding reloads the account from cfg, which resets the controls and the baseline
            // together.
            LoadEditor(selLogin);
            Toast("Changes discarded.", false);
            return true;
        }

        // Yes = Save & Apply, No = Discard, Cancel = Keep editing
        DialogResult AskChanges(bool fromSave)
        {
            // Builds the dialog every time, listing each changed field with its old and new value
            // and its help text.
            var diffs = Changes();
            var f = new Form { Text = "GALBENO Trade Copier", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.Body, ClientSize = new Size(640, 470) };
            // fromSave only changes the wording, from "Save these changes to" to "Unsaved changes
            // on".
            var ttl = Theme.Lbl((fromSave ? "Save these changes to " : "Unsaved changes on ") + cfg.Label(selLogin) + "?", Theme.H2, Theme.Text);
            ttl.Location = new Point(24, 18);
            var sub = Theme.Lbl(fromSave ? "Check what will change. The account uses the new settings within half a second of saving."
                                         : "You changed settings but did not save them. Save them now, or discard them?", Theme.Small, Theme.Dim);
            sub.Location = new Point(26, 50);
            var list = new FlowLayoutPanel { Location = new Point(24, 80), Size = new Size(592, 310),
                AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Bg,
                Padding = new Padding(12) };
            // Each change takes three labels: the field name, "old → new", and the HelpText for
            // that field.
            foreach (var d in diffs)
            {
                var name = Theme.Lbl(d[0], Theme.F(9.5f, FontStyle.Bold), Theme.Gold); name.Margin = new Padding(0, 6, 0, 0);
                var chg = Theme.Lbl(d[1] + "   →   " + d[2], Theme.F(9.5f, FontStyle.Bold), Theme.Text); chg.MaximumSize = new Size(550, 0);
                var why = Theme.Lbl(HelpText.For(d[0]), Theme.Small, Theme.Dim); why.MaximumSize = new Size(550, 0); why.Margin = new Padding(0, 2, 0, 8);
                list.Controls.Add(name); list.Controls.Add(chg); list.Controls.Add(why);
            }
            var save = BButton.Primary("SAVE & APPLY", 170); save.Location = new Point(24, 408);
            // The buttons close the dialog by setting DialogResult. Yes, No and Cancel mean save,
            // discard and keep editing.
            save.Click += (s, e) => f.DialogResult = DialogResult.Yes;
            var discard = BButton.Danger("DISCARD CHANGES", 180); discard.Location = new Point(206, 408);
            discard.Click += (s, e) => f.DialogResult = DialogResult.No;
            var keep = new BButton("KEEP EDITING", 150); keep.Location = new Point(398, 408);
            keep.Click += (s, e) => f.DialogResult = DialogResult.Cancel;
            f.Controls.AddRange(new Control[] { ttl, sub, list, save, discard, keep });
            // With no cancel button set, the Escape key is not tied to any of the three buttons.
            f.CancelButton = null;
            var r = f.ShowDialog(this); f.Dispose();
            // Any other way of closing, such as the title-bar close box, is treated as keep
            // editing.
            return r == DialogResult.Yes || r == DialogResult.No ? r : DialogResult.Cancel;
        }

        void RefreshSelectedLive()
        {
            // With no account loaded, the live line is left as it is.
            if (selLogin == "") return;
            var st = status.FirstOrDefault(x => x.Login == selLogin);
            // For an offline account with a status row, the line starts with "OFFLINE · ". A
            // netting account gets a warning added.
            edLive.Text = st == null ? "Offline - start its terminal with the EA attached."
                : (st.Online ? "" : "OFFLINE · ") + st.State + "   ·   equity " + st.Equity.ToString("#,##0.00", Util.Inv) + " " + st.Currency
                + (st.Netting ? "   ·   NETTING ACCOUNT - copying needs a hedging account" : "");
            // The line turns red when the account is locked by a limit or is a netting account.
            edLive.ForeColor = st != null && (st.LockDay || st.LockHard || st.Netting) ? Theme.Red : Theme.Dim;
        }

        void SaveEditor()
        {
            if (selLogin == "") return;
            // With nothing to save, only a toast is shown and no dialog appears.
            if (Changes().Count == 0) { Toast("Nothing has changed - no need to save.", false); return; }
            var r = AskChanges(true);
            if (r == DialogResult.Yes) { DoSave(); return; }
            // Cancel (keep editing) leaves the fields untouched.
            if (r == DialogResult.No) { LoadEditor(selLogin); Toast("Changes discarded.", false); }
        }

        bool DoSave()
        {
            if (selLogin == "") return false;
            // The diffs are taken before anything is written, so the log and toast describe the
            // change from the saved values to the new ones.
            var diffs = Changes();
            var a = cfg.GetOrAdd(selLogin);
            // A copy taken before anything is written, which lets a failed validation put the
            // entry back.
            var backup = a.Clone();
            var role = cbRole.SelectedIndex == 0 ? "master" : cbRole.SelectedIndex == 1 ? "slave" : "idle";
            a.Enabled = chEnabled.Checked;
            a.Shadow = cbMode.SelectedIndex == 1;
            a.Lot = (LotMode)cbLot.SelectedIndex;
            a.LotValue = (double)nLot.Value;
            a.MaxLot = (double)nMaxLot.Value;
            a.UseMinLot = cbMinLot.SelectedIndex == 0;
            a.DailyDD = (double)nDaily.Value;
            a.MaxDD = (double)nMax.Value;
            a.Trailing = cbDDType.SelectedIndex == 1;
            a.StartBalance = (double)nStart.Value;
            a.ProfitTarget = (double)nTarget.Value;
            a.DayResetHour = (int)nHour.Value;
            a.CopySL = chSL.Checked; a.CopyTP = chTP.Checked; a.Reverse = chReverse.Checked; a.CopyExisting = chExisting.Checked;
            a.MaxDevPts = (double)nDev.Value;
            a.Comment = tComment.Text.Trim();
            a.Magic = (long)nMagic.Value; a.OnlyMagic = (long)nOnlyMagic.Value;
            // The map text is parsed and written back in a normal form, "KEY=VALUE" pairs joined
            // by ";".
            a.SymbolMap = string.Join(";", SymbolMatcher.ParseMap(tMap.Text).Select(kv => kv.Key + "=" + kv.Value));
            // Semicolons, commas and spaces all separate skip entries. For example, "BTCUSD, US30"
            // is stored as "BTCUSD;US30".
            a.SkipSymbols = string.Join(";", tSkip.Text.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            a.Prefix = tPrefix.Text.Trim();
            a.Suffix = tSuffix.Text.Trim();
            a.Nickname = tNick.Text.Replace("|", "/").Trim();          // the field separator must never appear inside

            // Choosing master goes through cfg.SetMaster. Any other role is set on this entry
            // directly, and a slave is linked to the current master login.
            if (role == "master") cfg.SetMaster(selLogin);
            else { a.Role = role; a.Master = role == "slave" ? cfg.MasterLogin : ""; }

            var problems = a.Validate();
            // A slave saved while no master exists gets this problem listed first.
            if (role == "slave" && cfg.MasterLogin == "") problems.Insert(0, "Set one account as Master first.");
            if (problems.Count > 0)
            {
                // On any problem the entry is replaced by its backup, and for a master the whole
                // cfg is reloaded with CopierConfig.Load. Nothing is written and the editor keeps
                // the user's edits.
                int i = cfg.Accounts.IndexOf(a); cfg.Accounts[i] = backup;
                if (role == "master") cfg = CopierConfig.Load();
                MessageBox.Show(this, string.Join("\n", problems), "GALBENO Trade Copier", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Only a successful validation reaches the save, the toast and one log line per
            // change.
            SaveCfg("Saved " + diffs.Count + " change" + (diffs.Count == 1 ? "" : "s") + ". " + cfg.Label(selLogin) + " picks them up within half a second.");
            foreach (var d in diffs) AppLog(selLogin, "SETTINGS", "saved", d[0] + ": " + d[1] + " -> " + d[2]);
            edTitle.Text = string.IsNullOrEmpty(a.Nickname) ? "#" + selLogin : a.Nickname + "   #" + selLogin;
            // The current screen becomes the new baseline, so the dirty count drops to zero.
            loadedSnap = Snap(); UpdateDirty();
            RefreshAccountList();
            return true;
        }

        void SaveCfg(string msg)
        {
            // Save errors are shown in the status bar instead of thrown, so callers carry on as if
            // the save happened.
            try { cfg.Save(); Toast(msg, false); }
            catch (Exception e) { Toast("Could not save settings: " + e.Message, true); }
        }

        void PreviewSymbols()
        {
            // The grid is cleared first, so a failed check leaves it empty rather than showing
            // stale results.
            symGrid.Rows.Clear();
            string masterLogin = cfg.MasterLogin;
            if (masterLogin == "" || selLogin == "") { Toast("Choose a master first.", true); return; }
            // This account's symbol list is required first, because every master symbol is
            // resolved against it.
            var mine = SymbolMatcher.LoadSymbols(selLogin);
            if (mine.Count == 0) { Toast("This account's symbol list is not available yet - make sure its EA is running.", true); return; }

            // Open master symbols come first, followed by the master's visible symbols that are
            // not already in the list.
            var src = SymbolMatcher.MasterOpenSymbols(masterLogin);
            foreach (var m in SymbolMatcher.LoadSymbols(masterLogin).Where(x => x.Visible))
                if (!src.Contains(m.Name)) src.Add(m.Name);
            if (src.Count == 0) { Toast("Master symbol list not available yet - is the master EA running?", true); return; }
            // At most 200 master symbols are shown. The toast still reports the full count.
            foreach (var m in src.Take(200))
            {
                string how;
                // Resolve is given the unsaved map, prefix and suffix text, so the check shows
                // what the on-screen settings would do before they are saved.
                string target = SymbolMatcher.Resolve(m, mine, tMap.Text, tPrefix.Text.Trim(), tSuffix.Text.Trim(), out how);
                int r = symGrid.Rows.Add(m, target == "" ? "NOT FOUND - add to the map" : target, how);
                if (target == "") symGrid.Rows[r].DefaultCellStyle.ForeColor = Theme.Red;
            }
            Toast("Symbol check done: " + src.Count + " master symbols.", false);
        }

        // ============================================================== TERMINALS
        DataGridView termGrid;

        /// <summary>
        /// The Terminals page is an action bar above a grid with one row per terminal. Each row's
        /// Tag holds its TerminalInfo, which SelTerm reads.
        /// </summary>
        void BuildTerminals()
        {
            var p = NewPage("term");
            var actions = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            var install = BButton.Primary("INSTALL EA IN ALL", 190); install.Location = new Point(0, 4);
            install.Click += (s, e) => InstallAll(false);
            var rescan = new BButton("RESCAN", 120); rescan.Location = new Point(202, 4);
            rescan.Click += (s, e) => { RescanTerminals(false); Toast("Found " + terms.Count + " terminal(s).", false); };
            var start = new BButton("START TERMINAL", 160); start.Location = new Point(334, 4);
            // Starts the selected terminal's program. It does nothing when no row is selected or
            // the terminal has no known program path.
            start.Click += (s, e) => { var t = SelTerm(); if (t != null && t.Exe != "") { try { Process.Start(t.Exe); Toast("Starting " + t.Name + "…", false); } catch (Exception x) { Toast(x.Message, true); } } };
            var open = new BButton("OPEN DATA FOLDER", 170); open.Location = new Point(506, 4);
            // Opens the data folder in Explorer. The path is quoted so that folders with spaces
            // work.
            open.Click += (s, e) => { var t = SelTerm(); if (t != null && t.DataDir != "") try { Process.Start("explorer.exe", "\"" + t.DataDir + "\""); } catch { } };
            var restart = BButton.Danger("RESTART FOR UPDATE", 190); restart.Location = new Point(840, 4);
            restart.Click += (s, e) => RestartOutdated();
            var add = new BButton("ADD FOLDER…", 140); add.Location = new Point(688, 4);
            add.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { Description = "Choose a folder that contains MetaTrader terminals (portable installs)" })
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        // Extra folders persist between runs through app_folders.txt. A rescan
                        // then picks up terminals found in them.
                        TerminalScanner.ExtraFolders.Add(d.SelectedPath);
                        SaveExtraFolders();
                        RescanTerminals(false);
                    }
            };
            actions.Controls.Add(install); actions.Controls.Add(rescan); actions.Controls.Add(start); actions.Controls.Add(open); actions.Controls.Add(add); actions.Controls.Add(restart);

            termGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.StyleGrid(termGrid); DoubleBuffer(termGrid);
            termGrid.Columns.Add("p", "Platform"); termGrid.Columns.Add("n", "Terminal"); termGrid.Columns.Add("r", "Running");
            termGrid.Columns.Add("e", "Copier EA"); termGrid.Columns.Add("a", "Accounts online"); termGrid.Columns.Add("d", "Data folder");
            // Only four columns get custom weights; the data-folder column gets the most room.
            termGrid.Columns[0].FillWeight = 40; termGrid.Columns[2].FillWeight = 45; termGrid.Columns[3].FillWeight = 55; termGrid.Columns[5].FillWeight = 190;

            var foot = Theme.Lbl("After installing, open the terminal's Navigator and right-click Expert Advisors > Refresh (or restart it). Then drag GALBENO Trade Copier onto one chart.",
                Theme.Small, Theme.Dim);
            foot.Dock = DockStyle.Bottom; foot.AutoSize = false; foot.Height = 34; foot.TextAlign = ContentAlignment.MiddleLeft;

            p.Controls.Add(termGrid); p.Controls.Add(actions); p.Controls.Add(foot);
            // Saved extra folders are loaded while the page is being built, so the first scan at
            // Shown already searches them.
            LoadExtraFolders();
        }

        TerminalInfo SelTerm() { return termGrid.CurrentRow == null ? null : termGrid.CurrentRow.Tag as TerminalInfo; }
        string ExtraFile { get { return Path.Combine(Paths.Common, "app_folders.txt"); } }

        void LoadExtraFolders()
        {
            // Blank lines are dropped. A read error leaves the scanner's existing list unchanged.
            try { if (File.Exists(ExtraFile)) TerminalScanner.ExtraFolders = File.ReadAllLines(ExtraFile).Where(x => x.Trim() != "").ToList(); }
            catch { }
        }
        void SaveExtraFolders() { try { File.WriteAllLines(ExtraFile, TerminalScanner.ExtraFolders.ToArray()); } catch { } }

        void RescanTerminals(bool quiet)
        {
            // On failure the old terms list is kept, and only a non-quiet scan reports the error.
            try { terms = TerminalScanner.Scan(ex5, ex4); }
            catch (Exception e) { if (!quiet) Toast("Scan failed: " + e.Message, true); return; }

            // A quiet scan installs the EA where it is missing or outdated
            if (quiet && terms.Any(t => t.EaState == "Missing" || t.EaState == "Update")) InstallAll(true);
            // The terms list is updated even when the grid does not exist yet; only the drawing is
            // skipped.
            if (termGrid == null) return;
            // The selected row index is kept and restored after the rebuild, clamped to the new
            // row count.
            int keep = termGrid.CurrentRow == null ? 0 : termGrid.CurrentRow.Index;
            termGrid.Rows.Clear();
            foreach (var t in terms)
            {
                // Lists online accounts whose data path matches this terminal's data folder, for
                // example "#5001, #5002".
                var logins = OnlineIn(t).Select(s => "#" + s.Login);
                // Name the terminal by its broker - the folder hash means nothing to a trader
                string who = t.Name;
                // A terminal with no install folder is named after the title of an account running
                // from its data folder. If none matches, it gets a short name such as "MT5
                // terminal  (abcdefgh…)" built from its first 8 characters.
                if (t.InstallDir == "")
                {
                    var st = status.FirstOrDefault(s => !string.IsNullOrEmpty(s.DataPath) &&
                        string.Equals(s.DataPath.TrimEnd('\\'), t.DataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    who = st != null ? st.Title : t.Platform + " terminal  (" + (t.Name.Length > 8 ? t.Name.Substring(0, 8) : t.Name) + "…)";
                }
                // A terminal needs a restart when any account online in it reports an old EA. That
                // state replaces the scanner's EA state in the row.
                bool restart = OnlineIn(t).Any(s => s.OldEa);
                string state = restart ? "Restart to load v" + Brand.Version : t.EaState;
                int r = termGrid.Rows.Add(t.Platform, who + (t.Portable ? "  (portable)" : ""),
                    t.Running ? "Yes" : "No", state, string.Join(", ", logins),
                    t.DataDir == "" ? t.InstallDir : t.DataDir);
                termGrid.Rows[r].Tag = t;
                // The EA cell is red when a restart is needed, green when the EA is installed, and
                // amber otherwise.
                termGrid.Rows[r].Cells[3].Style.ForeColor = restart ? Theme.Red : t.EaState == "Installed" ? Theme.Green : Theme.Amber;
                termGrid.Rows[r].Cells[2].Style.ForeColor = t.Running ? Theme.Green : Theme.Dim;
            }
            // The current cell is set only when rows exist, which keeps SelTerm pointing at a real
            // row.
            if (termGrid.Rows.Count > 0) termGrid.CurrentCell = termGrid.Rows[Math.Min(keep, termGrid.Rows.Count - 1)].Cells[0];
        }

        IEnumerable<AccountStatus> OnlineIn(TerminalInfo t)
        {
            // Paths match case-insensitively and ignore trailing backslashes, so "C:\X\" and
            // "c:\x" are the same folder. Empty paths on either side never match.
            return status.Where(s => s.Online && !string.IsNullOrEmpty(s.DataPath) && t.DataDir != "" &&
                string.Equals(s.DataPath.TrimEnd('\\'), t.DataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        }

        // Close each running terminal politely (it saves its state and settings), then start it again
        void RestartOutdated()
        {
            // Only running terminals with a known program path that host an account with an old EA
            // are restarted.
            var need = terms.Where(t => t.Exe != "" && t.Running &&
                OnlineIn(t).Any(s => s.OldEa)).ToList();
            // If nothing needs a restart, only a toast is shown and no dialog appears.
            if (need.Count == 0) { Toast("Every terminal is running the current EA.", false); return; }
            var answer = MessageBox.Show(this, "Restart " + need.Count + " terminal(s) to load the new copier EA?\n\n" +
                string.Join("\n", need.Select(t => "  " + t.Name)) + "\n\nOpen trades stay open at the broker. Copying pauses for about 20 seconds.",
                "GALBENO Trade Copier", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            // err keeps only the most recent error, and done counts the terminals relaunched.
            int done = 0; string err = "";
            foreach (var t in need)
            {
                try
                {
                    // Both process names are checked, and a process is picked by comparing its
                    // full program path with this terminal's, so other terminals are left running.
                    foreach (string pname in new[] { "terminal64", "terminal" })
                        foreach (var p in Process.GetProcessesByName(pname))
                        using (p)
                        {
                            string path = "";
                            // Processes whose path cannot be read get an empty path and are
                            // skipped.
                            try { path = p.MainModule.FileName; } catch { }
                            if (!string.Equals(path, t.Exe, StringComparison.OrdinalIgnoreCase)) continue;
                            // The terminal is asked to close its main window rather than being
                            // killed, then given up to 20 seconds to exit.
                            p.CloseMainWindow();
                            // A terminal that does not exit in time is noted in err, but the
                            // relaunch below still runs.
                            if (!p.WaitForExit(20000)) err = t.Name + " did not close - close it yourself and start it again";
                        }

                    // A short pause between the old process exiting and the new one starting.
                    System.Threading.Thread.Sleep(800);
                    // Portable terminals are relaunched with the /portable switch, and the working
                    // directory is set to the install folder.
                    using (Process.Start(new ProcessStartInfo(t.Exe, t.Portable ? "/portable" : "") { WorkingDirectory = t.InstallDir })) { }
                    done++;
                }
                catch (Exception e) { err = t.Name + ": " + e.Message; }
            }
            // The toast is red whenever any error was recorded, and it reports how many restarted.
            Toast(err == "" ? "Restarted " + done + " terminal(s) - accounts come back online in a few seconds."
                            : done + " restarted. " + err, err != "");
            // A quiet rescan follows, which also installs the EA anywhere it is still missing.
            RescanTerminals(true);
        }

        void InstallAll(bool quiet)
        {
            // ok and fail count the results, and lastErr keeps only the most recent error message.
            int ok = 0, fail = 0; string lastErr = "";
            foreach (var t in terms)
            {
                // Terminals with no data folder have nowhere to install, so they are skipped
                // without counting as failures.
                if (t.DataDir == "") continue;
                // Quiet runs only touch terminals that do not already show "Installed". A manual
                // run reinstalls everywhere.
                if (quiet && t.EaState == "Installed") continue;
                string err;
                if (TerminalScanner.InstallEa(t, t.Platform == "MT4" ? ex4 : ex5, out err)) ok++;
                else { fail++; lastErr = err; }
            }
            // In quiet mode, with either EA file missing and nothing installed, no toast is shown.
            if (quiet && (ex5 == null || ex4 == null)) { if (ok == 0) return; }
            // A quiet run stays silent when it did nothing; a manual run always reports.
            if (!quiet || ok > 0 || fail > 0)
                Toast(fail == 0 ? "Copier EA installed in " + ok + " terminal(s)." : ok + " installed, " + fail + " failed: " + lastErr, fail > 0);
            // Only a manual install rescans afterwards. Quiet installs are called from inside
            // RescanTerminals, so that call already owns the scan.
            if (!quiet) RescanTerminals(true);
        }

        // ============================================================== LICENCE
        Label licMaster, licState, licInfo;
        /// <summary>
        /// Upper-case entry box. RefreshLicence fills it from the saved key unless it has focus.
        /// </summary>
        TextBox licKey;

        /// <summary>
        /// The Licence page is one fixed-size card holding the master line, the key box with its
        /// Activate button, the status lines and a short explanation.
        /// </summary>
        void BuildLicence()
        {
            var p = NewPage("lic");
            var card = new Panel { Location = new Point(0, 0), Size = new Size(760, 380), BackColor = Theme.Card, Padding = new Padding(28) };
            card.Paint += (s, e) => { e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; };
            licMaster = Theme.Lbl("", Theme.H2, Theme.Text); licMaster.Location = new Point(28, 26);
            var l2 = Theme.Lbl("Licence key", Theme.Body, Theme.Dim); l2.Location = new Point(28, 74);
            licKey = new TextBox { Location = new Point(28, 98), Width = 520, BackColor = Theme.Card2, ForeColor = Theme.Gold,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 13f), CharacterCasing = CharacterCasing.Upper };
            var act = BButton.Primary("ACTIVATE", 150); act.Location = new Point(566, 96);
            act.Click += (s, e) => ActivateLicence();
            licState = Theme.Lbl("", Theme.F(11f, FontStyle.Bold), Theme.Dim); licState.Location = new Point(28, 150);
            licInfo = Theme.Lbl("", Theme.Body, Theme.Dim); licInfo.Location = new Point(28, 182);

            var bot = Theme.Lbl("A licence is needed for any copying - live or demo accounts.\nThe key is tied to your master account number and sets how many slave accounts can copy it.",
                Theme.Body, Theme.Dim); bot.Location = new Point(28, 250);
            var get = new BButton("GET A LICENCE", 170); get.Location = new Point(28, 312);
            get.Click += (s, e) => OpenUrl("https://vendor.example/");

            card.Controls.AddRange(new Control[] { licMaster, l2, licKey, act, licState, licInfo, bot, get });
            p.Controls.Add(card);
        }

        void RefreshLicence()
        {
            string masterLogin = cfg.MasterLogin;
            licMaster.Text = masterLogin == "" ? "Set a master account in Copy Setup first" : "Master account #" + masterLogin;
            string saved;
            // The saved key is put back on every refresh unless the box has focus, so typing is
            // never overwritten. A master with no saved key keeps whatever the box holds.
            if (masterLogin != "" && !licKey.Focused && cfg.Licences.TryGetValue(masterLogin, out saved)) licKey.Text = saved;
            var st = status.FirstOrDefault(x => x.Login == masterLogin && x.Role == "master");
            // Expiry and slave count come from parsing the text in the box, which may be unsaved.
            var info = LicenceInfo.Parse(licKey.Text);

            // The status comes from the master EA's own report. With the master offline, no
            // verdict is shown, only a note that the key is checked when the EA runs.
            if (st == null || !st.Online) { licState.Text = "Master EA offline - the key is checked when it runs"; licState.ForeColor = Theme.Dim; }
            else if (st.Licence == "OK") { licState.Text = "✔  LICENCE ACTIVE"; licState.ForeColor = Theme.Green; }
            else if (st.Licence == "EXPIRED") { licState.Text = "LICENCE EXPIRED - renew to keep copying to live accounts"; licState.ForeColor = Theme.Red; }
            else if (st.Licence == "BAD") { licState.Text = "KEY NOT VALID FOR #" + masterLogin; licState.ForeColor = Theme.Red; }
            else { licState.Text = "NO LICENCE - copying is off"; licState.ForeColor = Theme.Red; }

            // A well-formed key shows its expiry ("never" for lifetime) and slave count, with 0
            // meaning unlimited. A malformed non-empty key shows the parse error, and an empty box
            // shows nothing.
            licInfo.Text = info.WellFormed
                ? "Expires: " + (info.Lifetime ? "never (lifetime)" : info.Expiry.ToString("dd MMM yyyy")) + "     Slave accounts: " + (info.Slaves == 0 ? "unlimited" : info.Slaves.ToString())
                : (licKey.Text.Trim() == "" ? "" : info.Error);
        }

        void ActivateLicence()
        {
            string masterLogin = cfg.MasterLogin;
            if (masterLogin == "") { Toast("Set a master account first.", true); return; }
            var info = LicenceInfo.Parse(licKey.Text);
            if (!info.WellFormed) { Toast(info.Error, true); return; }
            // Keys are stored per master login, trimmed and upper-cased. Switching master
            // therefore keeps each master's own key.
            cfg.Licences[masterLogin] = licKey.Text.Trim().ToUpperInvariant();
            SaveCfg("Key saved - the master EA checks it within 5 seconds.");
        }

        // ============================================================== ACTIVITY
        DataGridView logGrid;
        /// <summary>
        /// Filter items are account labels, not logins. RefreshLog rebuilds the account list and
        /// matches each log line by its label.
        /// </summary>
        ComboBox logFilter, logType;
        Label logSum;

        /// <summary>
        /// The Activity page is a filter bar above a nine-column grid of log lines.
        /// </summary>
        void BuildActivity()
        {
            var p = NewPage("log");
            var bar = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Theme.Bg };
            var accountLbl = Theme.Lbl("Account", Theme.Small, Theme.Dim); accountLbl.Location = new Point(0, 12);
            // Starts with only "All accounts". RefreshLog adds the real accounts.
            logFilter = Combo(new[] { "All accounts" }, 260); logFilter.Location = new Point(56, 8);
            logFilter.SelectedIndexChanged += (s, e) => RefreshLog();
            var showLbl = Theme.Lbl("Show", Theme.Small, Theme.Dim); showLbl.Location = new Point(334, 12);
            logType = Combo(new[] { "Everything", "Closed trades (P/L)", "Opens", "Skips and errors", "Master trades only", "Settings, limits and commands" }, 190);
            logType.Location = new Point(374, 8);
            logType.SelectedIndexChanged += (s, e) => RefreshLog();
            var openLog = new BButton("OPEN LOG FOLDER", 170); openLog.Location = new Point(580, 4);
            openLog.Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + Paths.Logs + "\""); } catch { } };
            logSum = Theme.Lbl("", Theme.F(9.5f, FontStyle.Bold), Theme.Text); logSum.Location = new Point(0, 50);
            bar.Controls.AddRange(new Control[] { accountLbl, logFilter, showLbl, logType, openLog, logSum });

            logGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.StyleGrid(logGrid); DoubleBuffer(logGrid);
            foreach (string k in new[] { "Time", "Account", "Action", "Symbol", "Lots", "Result", "P/L", "ms", "Detail" })
                logGrid.Columns.Add(k, k);
            // The fill weights only set each column's relative width.
            logGrid.Columns[0].FillWeight = 112; logGrid.Columns[1].FillWeight = 125; logGrid.Columns[2].FillWeight = 92;
            logGrid.Columns[3].FillWeight = 70; logGrid.Columns[4].FillWeight = 36; logGrid.Columns[5].FillWeight = 55;
            logGrid.Columns[6].FillWeight = 60; logGrid.Columns[7].FillWeight = 30; logGrid.Columns[8].FillWeight = 190;
            logGrid.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            p.Controls.Add(logGrid); p.Controls.Add(bar);
        }

        // Only rebuild the table when something actually changed.
        void RefreshLog()
        {
            // Reads recent log lines through LogLine.LoadRecent.
            var lines = LogLine.LoadRecent(300);
            // The signature holds the line count, the first line's time, login, action and master
            // id, every nickname, and both filter positions. A new line, a rename or a filter
            // change rebuilds the table, and nothing else does.
            string snap = lines.Count + "|" + (lines.Count > 0 ? lines[0].Time + lines[0].Login + lines[0].Action + lines[0].MasterId : "")
                + "|" + string.Join(",", cfg.Accounts.Select(a => a.Nickname)) + "|" + logFilter.SelectedIndex + "|" + logType.SelectedIndex;
            if (snap == logSig) return;
            logSig = snap;

            // Accounts come from log lines, status and non-idle config entries. Logins are
            // de-duplicated, then turned into labels and sorted, with "All accounts" always first.
            var accts = new[] { "All accounts" }.Concat(lines.Select(l => l.Login)
                .Concat(status.Select(st => st.Login))
                .Concat(cfg.Accounts.Where(a => a.Role != "idle").Select(a => a.Login)).Distinct()
                .Select(l => cfg.Label(l)).OrderBy(x => x)).ToList();
            if (!logFilter.Items.Cast<string>().SequenceEqual(accts))
            {
                string was = (string)logFilter.SelectedItem;
                logFilter.Items.Clear(); logFilter.Items.AddRange(accts.ToArray());
                // The previous pick is kept when its label still exists; otherwise the filter
                // falls back to "All accounts".
                logFilter.SelectedItem = accts.Contains(was) ? was : "All accounts";
            }
            string pick = (string)logFilter.SelectedItem;
            int ty = logType.SelectedIndex;
            // Maps the Show index to a test: 1 for lines with P/L, 2 for actions containing
            // "OPEN", 3 for skips, failures and "waiting", 4 for master actions, 5 for locks,
            // commands, app and settings lines, and anything else shows every line.
            Func<LogLine, bool> typeOk = l =>
                ty == 1 ? l.HasPL : ty == 2 ? l.Action.Contains("OPEN") :
                ty == 3 ? (l.Action == "SKIP" || l.Result.StartsWith("FAILED") || l.Result == "waiting") :
                ty == 4 ? l.Action.StartsWith("MASTER") :
                ty == 5 ? (l.Action == "LOCK" || l.Action == "UNLOCK" || l.Action == "COMMAND" || l.Action == "APP" || l.Action == "SETTINGS") : true;

            // Lines are matched by account label. Two accounts with the same nickname would
            // therefore both pass a filter on that nickname.
            var shown = lines.Where(l => (pick == null || pick == "All accounts" || cfg.Label(l.Login) == pick) && typeOk(l)).Take(500).ToList();
            var closed = shown.Where(l => l.HasPL).ToList();
            double netPl = closed.Sum(l => l.PLValue);
            // For example, three closed lines of +10, −4 and 0 give "3 closed in view   +6.00   ·
            // 2 won / 1 lost". A zero result counts as won.
            logSum.Text = closed.Count == 0 ? "" :
                closed.Count + " closed in view   " + (netPl >= 0 ? "+" : "") + netPl.ToString("#,##0.00", Util.Inv) +
                "   ·   " + closed.Count(l => l.PLValue >= 0) + " won / " + closed.Count(l => l.PLValue < 0) + " lost";
            // The net P/L is green at zero or above and red below.
            logSum.ForeColor = netPl >= 0 ? Theme.Green : Theme.Red;

            // Rows are rebuilt while layout is suspended, and colours are set per cell as each row
            // is added.
            logGrid.SuspendLayout();
            logGrid.Rows.Clear();
            foreach (var l in shown)
            {
                string pl = l.HasPL ? (l.PLValue >= 0 ? "+" : "") + l.PLValue.ToString("#,##0.00", Util.Inv) : "";
                int r = logGrid.Rows.Add(l.Time, cfg.Label(l.Login), l.Action, l.Symbol, l.Lots, l.Result, pl, l.Latency, l.Detail);
                if (l.HasPL) logGrid.Rows[r].Cells[6].Style.ForeColor = l.PLValue > 0 ? Theme.Green : l.PLValue < 0 ? Theme.Red : Theme.Text;
                // Result colour precedence: red for failures and locks, green for "ok", blue for
                // shadow actions, amber for anything else.
                var c = l.Result.StartsWith("FAILED") || l.Action == "LOCK" ? Theme.Red : l.Result == "ok" ? Theme.Green : l.Action.StartsWith("SHADOW") ? Theme.Blue : Theme.Amber;
                logGrid.Rows[r].Cells[5].Style.ForeColor = c;
                logGrid.Rows[r].Cells[2].Style.ForeColor = l.Action == "LOCK" ? Theme.Red : l.Action.StartsWith("MASTER") ? Theme.Gold : Theme.Text;
            }
            logGrid.ResumeLayout();
        }

        // ============================================================== HELP
        static readonly string[][] HelpSections = new[]
        {
            new[] { "1  ·  Install", "Run GALBENO Trade Copier Setup.exe and press Install. The app finds every MT4 and MT5 terminal on this PC and puts the copier EA into each one (Terminals page)." },
            new[] { "2  ·  Attach the EA in every terminal", "In each terminal (master and slaves): Navigator > Expert Advisors > right-click Refresh > GALBENO Software > drag GALBENO Trade Copier onto ONE chart (any symbol). Tick Allow Algo Trading and switch the Algo Trading button on. The account appears on the Dashboard within a second." },
            new[] { "3  ·  Choose the master and the slaves", "Copy Setup: select an account and set This account is: Master. Select each other account, set Slave, pick its lot size and drawdown limits, then press Save & Apply. Hover any ⓘ for what a setting does." },
            new[] { "Nickname", "Copy Setup > Name > Nickname, e.g. \"FTMO 100k Phase 1\". It shows on the Dashboard cards, the account list and the Activity log instead of just the account number." },
            new[] { "Lot size", "Same lots as master · Multiply master lots (×) · Fixed lot every trade · Scale by account size (× this equity ÷ master equity - recommended) · Risk % of equity per trade (to the master's stop loss). Max lot caps every copy. Each slave's card shows its lot mode, e.g. RISK 0.50% PER TRADE." },
            new[] { "Drawdown limits", "Daily limit: when reached, that account's copied trades close and copying pauses until the next day. Max limit (static or trailing): copied trades close and the account locks until you press Reset limits. Profit target locks a passed challenge. Quick presets sit 0.5% inside common prop-firm rules." },
            new[] { "Saving changes", "Save & Apply shows a summary of every change with a short explanation - Save, Discard or Keep editing. If you leave Copy Setup or pick another account with unsaved changes you are asked the same, so nothing is lost or saved by accident. Every saved change is written to Activity (Show: Settings, limits and commands)." },
            new[] { "Paused, copying, shadow, locked", "Each slave card shows its state: COPYING (green), PAUSED (amber - no new trades, open copies still follow the master's closes and SL/TP), SHADOW (blue - logs only), LOCKED (red - a drawdown limit or profit target was hit). Pause or resume one slave from its ⋮ menu, or all of them with PAUSE ALL / RESUME ALL on the Dashboard. The line next to the buttons shows how many are copying and paused." },
            new[] { "Closing trades", "Dashboard > CLOSE TRADES: close copied trades in profit, losing copied trades or all copied trades on every slave, or EVERY trade on every account. Under One account / broker, or from a card's ⋮ menu, do the same for one account. \"Copied\" means only the copier's trades; \"every\" includes other EAs and manual trades. Closing on the master closes the slaves' copies too." },
            new[] { "Dashboard cards", "Equity, today's P/L, yesterday, this week, this month and all time - from the account's own trade history, so they stay right after restarts. Daily and max drawdown against your limits, win rate, and LAST 20 TRADES for the most recent closed trades." },
            new[] { "Activity", "Every open, close (with its P/L), partial close, SL/TP move, skip with the reason, limit lock, command and settings change. Trades the copier closes say Closed by copier and why (master closed, daily limit, app command). Filter by Account and by Show; the line above the table totals the P/L in view." },
            new[] { "Symbols", "Names are matched automatically: XAUUSD = XAUUSD.r = XAUUSDm = GOLD, US30 = DJ30, NAS100 = USTEC and more. For anything unusual add a Symbol map line, e.g. XAUUSD=GOLD.i. CHECK SYMBOL MATCHES shows the result before you go live." },
            new[] { "Updates", "After installing a new version, MT4/MT5 keep running the old EA until the terminal restarts. The app shows a red TERMINALS NEED RESTART pill - press Terminals > RESTART FOR UPDATE." },
            new[] { "Licence", "One key per master account; it sets how many slaves may copy. Nothing is copied without a valid key - live or demo. Licence page > paste the key > Activate. Licences: vendor.example" },
            new[] { "If something is wrong", "Account missing: the EA is not running in that terminal or Algo Trading is off. Waiting for master: open the master terminal. Skip - no matching symbol: add a symbol map line. MT4 card stats short: Account History tab > right-click > All History. App errors are saved to Common\\Files\\BHCopier\\app_errors.txt." },
        };

        /// <summary>
        /// The Help page is a button bar above a scrolling list, with one bold heading and one
        /// wrapped paragraph for each HelpSections entry.
        /// </summary>
        void BuildHelp()
        {
            var p = NewPage("help");
            var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            var guide = BButton.Primary("OPEN USER GUIDE (PDF)", 230); guide.Location = new Point(0, 4);
            guide.Click += (s, e) => OpenGuide();
            var site = new BButton("VENDOR.EXAMPLE", 270); site.Location = new Point(242, 4);
            site.Click += (s, e) => OpenUrl("https://vendor.example/");
            var openFiles = new BButton("OPEN COPIER FILES", 190); openFiles.Location = new Point(524, 4);
            openFiles.Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + Paths.Common + "\""); } catch { } };
            bar.Controls.AddRange(new Control[] { guide, site, openFiles });

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, BackColor = Theme.Bg, Padding = new Padding(0, 4, 0, 20) };
            DoubleBuffer(flow);
            // Each section is a title and body pair. Bodies wrap at 900 px.
            foreach (var sec in HelpSections)
            {
                var l = Theme.Lbl(sec[0], Theme.F(11f, FontStyle.Bold), Theme.Gold); l.Margin = new Padding(0, 10, 0, 2);
                var t = Theme.Lbl(sec[1], Theme.F(10f), Theme.Text); t.MaximumSize = new Size(900, 0); t.Margin = new Padding(0, 0, 0, 6);
                flow.Controls.Add(l); flow.Controls.Add(t);
            }
            var foot = Theme.Lbl("GALBENO Trade Copier v" + Brand.Version + "  ·  © " + DateTime.Now.Year + " GALBENO Software  ·  vendor.example\nTrading carries risk. Copied trades can fill at different prices to the master. Start with small lot sizes.",
                Theme.Small, Theme.Dim);
            foot.Margin = new Padding(0, 16, 0, 0); flow.Controls.Add(foot);

            p.Controls.Add(flow); p.Controls.Add(bar);
        }

        // Opens the user guide PDF saved next to the app (or the embedded copy if missing)
        void OpenGuide()
        {
            try
            {
                // The guide saved next to the program is preferred.
                string p = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GALBENO Trade Copier - User Guide.pdf");
                // If there is no guide next to the program, the embedded copy is written to the
                // temp folder under the same file name and opened from there. Each open writes it
                // again.
                if (!File.Exists(p))
                {
                    byte[] g = Payload.Guide;
                    // With no embedded copy either, the vendor site is opened instead.
                    if (g == null) { OpenUrl("https://vendor.example/"); return; }
                    p = Path.Combine(Path.GetTempPath(), "GALBENO Trade Copier - User Guide.pdf");
                    File.WriteAllBytes(p, g);
                }
                // The PDF opens in whatever program the system associates with it. Any error goes
                // to the status bar.
                Process.Start(p);
            }
            catch (Exception e) { Toast(e.Message, true); }
        }
    }
}
