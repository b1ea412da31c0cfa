/*
 * Draws two hand-painted controls for the dashboard: a sidebar navigation entry and an account
 * card. It also holds the lot-sizing enum and the brand constants they use. Both controls paint
 * everything themselves with double buffering, track hover locally and invalidate only what
 * changed. The card reads three public fields, S, C and H, which its owner sets; OnPaint lays the
 * content out top to bottom with a running y offset. The static helpers LotText, SlaveState and
 * Sig build the same strings without a card, so the owner can compare Sig output between refreshes
 * and repaint only the cards that changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BELRINOR
{
    // ------------------------------------------------------------------
    //  LotMode - lot sizing policy applied to a slave, per account
    // ------------------------------------------------------------------
    public enum LotMode { SameAsMaster, Multiplier, FixedLot, BalanceRatio, RiskPercent }

    // ------------------------------------------------------------------
    //  Brand - change these here to change them everywhere
    // ------------------------------------------------------------------
    public static class Brand
    {
        /// <summary>
        /// Logo's fallback mark reads Company from here. Constants are compiled into the code that
        /// uses them, so changing one means rebuilding every assembly that reads it.
        /// </summary>
        public const string Company = "GALBENO Software";
        public const string Product = "GALBENO Trade Copier";
        public const string Version = "1.03";
        public const string Website = "https://bh.example/";
        public const string EaName  = "GALBENO Trade Copier";
    }

    // ------------------------------------------------------------------
    //  NavItem - a sidebar entry with a hover band and a gold "you are
    //  here" bar - the whole selected state is one thing, not three
    // ------------------------------------------------------------------
    public class NavItem : Control
    {
        /// <summary>
        /// Glyph is drawn in its own font in a 28-pixel column at x 24. Selected is a plain field,
        /// so setting it does not repaint; the owner must call Invalidate after changing it.
        /// </summary>
        public string Glyph;
        public bool Selected;
        /// <summary>
        /// hot is set between OnMouseEnter and OnMouseLeave and only changes the band colour and
        /// the text ink.
        /// </summary>
        bool hot;

        public NavItem(string glyph, string text)
        {
            Glyph = glyph;
            this.Text = text;
            Height = 44;
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
            // ResizeRedraw repaints the whole control when the docked width changes, which matters
            // because the band and the label width both depend on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // OnPaint never fills the background, so BackColor is what shows outside the band.
            BackColor = Theme.Side;
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Selected wins over hover, so a selected item keeps its warm band under the pointer.
            // The band is inset 10 px at the sides and 4 px at top and bottom, so a 44-px item
            // gets a 36-px band.
            if (Selected || hot)
            {
                using (GraphicsPath p = Theme.Round(new RectangleF(10, 4, Width - 20, Height - 8), 8))
                using (SolidBrush b = new SolidBrush(Selected
                    ? Color.FromArgb(34, 30, 18) : Color.FromArgb(20, 24, 30)))
                    g.FillPath(b, p);
            }
            // The 3-px bar sits just inside the band's left edge and is Height - 24 tall, which is
            // 20 px on a 44-px item.
            if (Selected)
                using (SolidBrush b = new SolidBrush(Theme.Gold))
                    g.FillRectangle(b, 10, 12, 3, Height - 24);

            // Ink priority is selected, then hover, then dim.
            Color ink = Selected ? Theme.Gold : hot ? Theme.Text : Theme.Dim;
            TextRenderer.DrawText(g, Glyph, Theme.Named("Segoe MDL2 Assets", 12f, FontStyle.Regular),
                new Rectangle(24, 0, 28, Height), ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // NoPrefix stops an ampersand in the label from turning into a mnemonic underline.
            TextRenderer.DrawText(g, Text, Theme.F(10f, Selected ? FontStyle.Bold : FontStyle.Regular),
                new Rectangle(58, 0, Width - 60, Height), ink,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // ------------------------------------------------------------------
    //  AccountCard - one trading account, with its copier settings and
    //  a live risk readout. Both roles draw the same card; what it shows
    //  below the balance is role-specific.
    // ------------------------------------------------------------------
    public class AccountCard : Control
    {
        /// <summary>
        /// While S is null, OnPaint draws only the background. C and H may stay null, and each use
        /// below falls back: no lot badge, zero drawdown limits, and a dash for each period figure.
        /// </summary>
        public AccountStatus S;
        public AccountCfg C;
        public AccountHistory H;

        /// <summary>
        /// These flags only choose fill colours. Click handling is left to the owner, which can
        /// hit-test against TradesRect and MenuRect.
        /// </summary>
        bool hotTrades, hotMenu;

        /// <summary>
        /// Both rectangles are recomputed from the current size on every call, so hit tests and
        /// painting agree after a resize. TradesRect is a 28-px strip ending 6 px above the bottom
        /// edge, and MenuRect is a 30×26 area at the top right.
        /// </summary>
        public Rectangle TradesRect { get { return new Rectangle(8, Height - 34, Width - 16, 28); } }
        public Rectangle MenuRect   { get { return new Rectangle(Width - 38, 8, 30, 26); } }

        public AccountCard()
        {
            Width = 356; Height = 262;
            Margin = new Padding(0, 0, 16, 16);
            Cursor = Cursors.Hand;
            // Opaque skips background erasing, so OnPaint must fill the whole client area before
            // drawing anything else.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A hit area is invalidated only when its hover state flips, and only its own
            // rectangle, so moving the pointer across the card does not repaint the whole card.
            bool t = TradesRect.Contains(e.Location);
            if (t != hotTrades) { hotTrades = t; Invalidate(TradesRect); }
            bool m = MenuRect.Contains(e.Location);
            if (m != hotMenu) { hotMenu = m; Invalidate(MenuRect); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clears any hover that is still on when the pointer leaves without a final move
            // event.
            if (hotTrades) { hotTrades = false; Invalidate(TradesRect); }
            if (hotMenu)   { hotMenu = false;   Invalidate(MenuRect); }
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// A null config gives an empty string. Otherwise LotValue is shown to two decimals:
        /// Multiplier with 1.5 gives MASTER LOTS ×1.50, and a MaxLot of 2 appends · MAX 2.
        /// </summary>
        public static string LotText(AccountCfg c)
        {
            if (c == null) return "";  string v = c.LotValue.ToString("0.00", Util.Inv), s;
            // RiskPercent falls to the default branch, so any LotMode without its own case is
            // labelled as a risk percentage.
            switch (c.Lot)
            {
                case LotMode.SameAsMaster:   s = "SAME LOTS AS MASTER";            break;
                case LotMode.Multiplier:     s = "MASTER LOTS ×" + v;              break;
                case LotMode.FixedLot:       s = "FIXED " + v + " LOTS";           break;
                case LotMode.BalanceRatio:   s = "SCALED TO BALANCE ×" + v;        break;
                default:                     s = "RISK " + v + "% PER TRADE";      break;
            }
            if (c.MaxLot > 0) s += " · MAX " + c.MaxLot.ToString("0.##", Util.Inv);
            return s;
        }
        /// <summary>
        /// Precedence is lock, then pause, then shadow, so a locked account reads LOCKED even when
        /// it is disabled. A shadow flag on either S or C counts. S must not be null; C may be.
        /// </summary>
        public static string SlaveState(AccountStatus s, AccountCfg c)
        {
            if (s.LockDay || s.LockHard) return "LOCKED";
            if (c != null && !c.Enabled) return "PAUSED";
            if (s.Shadow || (c != null && c.Shadow)) return "SHADOW";
            return "COPYING";
        }

        /// <summary>Today's P/L - the closed-today total plus the open-position P/L
        /// (equity minus balance), so it isn't just the closed-today figure.</summary>
        public double TodayPL
        {
            // With H null this falls back to S.DayPL. Example: ClosedToday 120, Equity 10,050 and
            // Balance 10,000 give 170.
            get { return H == null ? S.DayPL : H.ClosedToday + (S.Equity - S.Balance); }
        }

        /// <summary>
        /// Zero and positive values get a plus sign; negative values already carry their minus from
        /// ToString.
        /// </summary>
        static string Signed(double v) { return (v >= 0 ? "+" : "") + v.ToString("#,##0.00", Util.Inv); }
        static string Money(double v, string ccy) { return v.ToString("#,##0.00", Util.Inv) + " " + (ccy ?? ""); }

        /// <summary>
        /// Draws the label at the left, the used/limit text right-aligned to x + w, then a 6-px
        /// track 18 px below with a coloured fill over it.
        /// </summary>
        void Bar(Graphics g, float x, float y, float w, string label, double used, double limit)
        {
            using (SolidBrush b = new SolidBrush(Theme.Dim)) g.DrawString(label, Theme.Small, b, x, y);
            string txt = limit > 0
                ? used.ToString("0.00", Util.Inv) + "% of " + limit.ToString("0.##", Util.Inv) + "%"
                : used.ToString("0.00", Util.Inv) + "%  (no limit)";
            SizeF ts = g.MeasureString(txt, Theme.Small);
            using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString(txt, Theme.Small, b, x + w - ts.Width, y);

            RectangleF track = new RectangleF(x, y + 18, w, 6);
            using (GraphicsPath tp = Theme.Round(track, 3)) using (SolidBrush b = new SolidBrush(Theme.Line)) g.FillPath(b, tp);

            // The fill fraction is used/limit, capped at 1. With no limit, 10% used fills the bar.
            // Example: 3 of 5 gives 0.6, drawn amber; 4.5 of 5 gives 0.9, drawn red.
            double frac = limit > 0 ? Math.Min(1, used / limit) : Math.Min(1, used / 10.0);
            // A fraction of 0.005 or less, including a negative one, draws no fill, so a near-zero
            // value shows an empty track rather than a sliver.
            if (frac > 0.005)
            {
                Color c = frac < 0.5 ? Theme.Green : frac < 0.8 ? Theme.Amber : Theme.Red;
                RectangleF fill = new RectangleF(x, y + 18, (float)(w * frac), 6);
                using (GraphicsPath fp = Theme.Round(fill, 3)) using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, fp);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The background is filled first because the control is Opaque and nothing else erases
            // it.
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
            if (S == null) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Role is matched against exact lower-case strings. Any other value is drawn as
            // UNASSIGNED with a blue accent.
            bool master = S.Role == "master";
            bool locked = S.LockDay || S.LockHard;
            string sstate = S.Role == "slave" ? SlaveState(S, C) : "";
            // Maps the slave state to a colour. For a non-slave, sstate is empty and stateColour
            // falls through to green, but the accent does not use it.
            Color stateColour = sstate == "LOCKED" ? Theme.Red : sstate == "PAUSED" ? Theme.Amber
                     : sstate == "SHADOW" ? Theme.Blue : Theme.Green;
            // Offline overrides role, so an offline master loses its gold border.
            Color accent = !S.Online ? Theme.Line : master ? Theme.Gold : S.Role == "slave" ? stateColour : Theme.Blue;

            // The card is inset by one pixel and shrunk by three so the 2-px master border stays
            // inside the client area.
            RectangleF card = new RectangleF(1, 1, Width - 3, Height - 3);
            using (GraphicsPath p = Theme.Round(card, 12))
            {
                using (SolidBrush b = new SolidBrush(Theme.Card)) g.FillPath(b, p);
                using (Pen pen = new Pen(accent, master ? 2f : 1.2f)) g.DrawPath(pen, p);
            }

            const float pad = 16;
            float y = 14;

            string rolePill = master ? "MASTER" : S.Role == "slave" ? "SLAVE · " + sstate : "UNASSIGNED";
            Theme.Pill(g, S.Platform, Theme.F(7.5f, FontStyle.Bold), Theme.Bg, Theme.Dim, pad, y);
            // The role pill starts 6 px after the measured width of the platform pill, so both fit
            // whatever the platform text is.
            float rpx = pad + Theme.PillWidth(g, S.Platform, Theme.F(7.5f, FontStyle.Bold)) + 6;
            // An offline card has the Line accent, which is too faint for pill text, so Dim is
            // used instead.
            Theme.Pill(g, rolePill, Theme.F(7.5f, FontStyle.Bold), Theme.Bg, accent == Theme.Line ? Theme.Dim : accent, rpx, y);

            string online = S.Online ? "● ONLINE" : "● OFFLINE";
            // The status text is right-aligned to end 42 px from the edge, which leaves room for
            // the menu button.
            SizeF os = g.MeasureString(online, Theme.F(8, FontStyle.Bold));
            using (SolidBrush b = new SolidBrush(S.Online ? Theme.Green : Theme.Dim))
                g.DrawString(online, Theme.F(8, FontStyle.Bold), b, Width - 42 - os.Width, y);

            Rectangle mb = MenuRect;
            if (hotMenu)
                using (GraphicsPath p = Theme.Round(new RectangleF(mb.X, mb.Y, mb.Width, mb.Height), 6))
                using (SolidBrush b = new SolidBrush(Theme.Card2)) g.FillPath(b, p);
            using (SolidBrush b = new SolidBrush(hotMenu ? Theme.Gold : Theme.Dim))
                for (int i = 0; i < 3; i++) g.FillEllipse(b, mb.X + mb.Width / 2 - 2, mb.Y + 6 + i * 6, 4, 4);

            y += 26;
            // When a nickname exists, it takes the title line in gold, and the title moves to the
            // subline in place of the server.
            bool named = C != null && !string.IsNullOrEmpty(C.Nickname);
            using (SolidBrush b = new SolidBrush(named ? Theme.Gold : Theme.Text))
                g.DrawString(Trunc(named ? C.Nickname : S.Title, 36),
                             Theme.F(10.5f, FontStyle.Bold), b, pad, y);

            y += 20;
            string sub = "#" + S.Login + "  ·  " + Trunc(named ? S.Title : S.Server, 30);
            using (SolidBrush b = new SolidBrush(Theme.Dim)) g.DrawString(sub, Theme.Small, b, pad, y);

            if (S.Role == "slave" && C != null)
            {
                string badge = LotText(C);
                Font bf = Theme.F(7.5f, FontStyle.Bold);
                float bw = Theme.PillWidth(g, badge, bf);
                // The lot badge is right-aligned on the title row; y - 21 lifts it back up from
                // the subline's y.
                Theme.Pill(g, badge, bf, Theme.Text, Theme.Card2, Width - pad - bw, y - 21);
            }
            y += 22;

            using (SolidBrush b = new SolidBrush(Theme.Text))
                g.DrawString(Money(S.Equity, S.Currency), Theme.Big, b, pad - 2, y);
            // TodayPL is read once so the text and its colour come from the same value.
            double today = TodayPL;
            string td = Signed(today) + " today";
            SizeF tds = g.MeasureString(td, Theme.F(9, FontStyle.Bold));
            using (SolidBrush b = new SolidBrush(today >= 0 ? Theme.Green : Theme.Red))
                g.DrawString(td, Theme.F(9, FontStyle.Bold), b, Width - pad - tds.Width, y + 10);
            y += 40;

            // Week and month include whatever is open on the account right now.
            float gw = Width - pad * 2;
            string[] pt = { "YESTERDAY", "THIS WEEK", "THIS MONTH", "ALL TIME" };
            // Current open P/L is added to the week and month figures; yesterday and all-time are
            // shown as stored.
            double openNow = S.Equity - S.Balance;
            // pv stays null without history, and each cell then shows a dash in Dim.
            double[] pv = H == null ? null : new double[] { H.Yesterday, H.Week + openNow, H.Month + openNow, H.Total };
            float cw = gw / 4;
            for (int i = 0; i < 4; i++)
            {
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString(pt[i], Theme.F(7, FontStyle.Bold), b, pad + i * cw, y);
                string v = pv == null ? "–" : Signed(pv[i]);
                // A value of exactly zero gets the neutral text colour rather than green or red.
                Color c = pv == null ? Theme.Dim : pv[i] > 0 ? Theme.Green : pv[i] < 0 ? Theme.Red : Theme.Text;
                using (SolidBrush b = new SolidBrush(c))
                    g.DrawString(v, Theme.F(9, FontStyle.Bold), b, pad + i * cw - 1, y + 13);
            }
            y += 40;

            // Without a config both limits are zero, so each bar shows "no limit" and uses 10% as
            // its full scale.
            double dd = C != null ? C.DailyDD : 0, mx = C != null ? C.MaxDD : 0;
            // The two bars share the inner width with a 16-px gap. At the default width of 356, gw
            // is 324 and each bar is 154 wide.
            float half = gw / 2 - 8;
            Bar(g, pad, y, half, "Daily DD", S.DayDD, dd);
            Bar(g, pad + half + 16, y, half, "Max DD", S.MaxDD, mx);
            y += 34;

            // Later assignments override earlier ones: the role text first, then the licence text
            // for an online master, and last the old-EA warning, which also turns the line red by
            // setting locked.
            string act = S.Online ? S.State : "EA not running - attach it to a chart in this terminal";
            if (S.Role == "slave" && S.Online)
                act = (sstate == "PAUSED" ? "Paused - not taking new trades · " : (locked ? "LOCKED · " : "")) +
                      S.OpenCopied + " open · " + S.CopiedToday + " copied today · " + S.LatencyMs + " ms";
            if (master && S.Online)
                act = S.Licence == "OK" ? "Licensed · sending trades"
                    : S.Licence == "NONE" ? "NO LICENCE - copying is off"
                    : "Licence " + S.Licence;
            if (S.Online && S.OldEa)
            {
                act = "OLD EA v" + S.Version + " - restart this terminal (Terminals page)";
                locked = true;
            }
            // At this point locked can come from a drawdown lock or from the old-EA flag; both are
            // drawn in red.
            using (SolidBrush b = new SolidBrush(locked ? Theme.Red : sstate == "PAUSED" ? Theme.Amber : Theme.Dim))
                g.DrawString(Trunc(act, 60), Theme.Small, b, pad, y);

            Rectangle tr = TradesRect;
            using (Pen pen = new Pen(Theme.Line))
                g.DrawLine(pen, pad, tr.Y - 2, Width - pad, tr.Y - 2);
            if (hotTrades)
                using (GraphicsPath p = Theme.Round(new RectangleF(tr.X, tr.Y + 1, tr.Width, tr.Height - 4), 6))
                using (SolidBrush b = new SolidBrush(Theme.Card2)) g.FillPath(b, p);
            using (SolidBrush b = new SolidBrush(Theme.Gold))
                g.DrawString("LAST 20 TRADES  ▾", Theme.F(8, FontStyle.Bold), b, pad, tr.Y + 7);
            // With H null, the note says history is loading only while the account is online. A
            // zero Count is checked before the win rate is used.
            string note = H == null ? (S.Online ? "history loading…" : "")
                        : H.Count == 0 ? "no closed trades yet"
                        : H.WinRate.ToString("0", Util.Inv) + "% win · " + H.Count + " trades";
            SizeF nsz = g.MeasureString(note, Theme.Small);
            using (SolidBrush nb = new SolidBrush(Theme.Dim))
                g.DrawString(note, Theme.Small, nb, Width - pad - nsz.Width, tr.Y + 7);
        }

        /// <summary>Signature of the fields the card shows, so a caller can compare it
        /// to last time and only repaint cards that actually changed.</summary>
        public static string Sig(AccountStatus s, AccountCfg c, AccountHistory h)
        {
            // Joins status values, config values and the lot text with "|", and folds the history
            // figures into one "/"-separated part, or "-" when H is null. A null status always
            // gives an empty string.
            if (s == null) return "";
            return string.Join("|",
                s.Login, s.Role, s.State, s.Online,
                s.Equity, s.Balance, s.DayPL, s.DayDD, s.MaxDD,
                s.OpenCopied, s.CopiedToday, s.LatencyMs,
                s.Licence, s.LockDay, s.LockHard, s.Shadow, s.Demo,
                s.Version, s.Platform, s.Server, s.Company, s.Currency,
                c == null ? "" : c.Nickname + c.Enabled + c.Shadow + LotText(c),
                c == null ? 0 : c.DailyDD, c == null ? 0 : c.MaxDD,
                h == null ? "-" : h.ClosedToday + "/" + h.Yesterday + "/" + h.Week + "/" + h.Month + "/" + h.Total + "/" + h.Count + "/" + h.WinRate);
        }

        static string Trunc(string s, int n)
        {
            s = s ?? "";
            // Cuts to n - 1 characters plus an ellipsis, so the result is n long. With n 36, a
            // 40-character name keeps 35 characters and the ellipsis. Null becomes empty.
            return s.Length > n ? s.Substring(0, n - 1) + "…" : s;
        }
    }
}
