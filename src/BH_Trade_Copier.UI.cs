/*
 * Styles the dashboard's chrome. A professional-renderer subclass recolours context menus through
 * a nested colour table, and three small hand-drawn controls paint a help dot, a section heading
 * and the sidebar logo. Each control sets UserPaint with double buffering and draws only with
 * Theme colours and fonts, keeping no state beyond its own fields. Menu text colour is chosen from
 * each item's Tag string, which callers set to mark danger or heading entries.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BELRINOR
{
    // ------------------------------------------------------------------
    //  DarkMenuRenderer - the right-click menu as a dark panel with gold
    //  hairlines, not the default light Windows menu floating out of an
    //  otherwise consistent dark app
    // ------------------------------------------------------------------
    public class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The colour table supplies every surface colour. Turning RoundedEdges off keeps the menu
        /// corners square against the border.
        /// </summary>
        public DarkMenuRenderer() : base(new DarkColors())
        {
            this.RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are dimmed before the tag is checked. Otherwise a Tag of danger gives
            // red, head gives gold, and anything else, including a non-string Tag, gives normal
            // text.
            string tag = e.Item.Tag as string;
            e.TextColor = !e.Item.Enabled ? Theme.Dim :
                          tag == "danger" ? Theme.Red :
                          tag == "head"   ? Theme.Gold : Theme.Text;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Submenu arrows always take the gold accent, whatever the item's state.
            e.ArrowColor = Theme.Gold;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// The selected and pressed colours, including both ends of each gradient, all return
        /// Card2, so hover and press give a flat fill. The image margin matches the drop-down
        /// background, so it blends in.
        /// </summary>
        class DarkColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
            public override Color MenuBorder                  { get { return Theme.GoldDim; } }
            public override Color MenuItemBorder              { get { return Theme.Card2; } }
            public override Color MenuItemSelected            { get { return Theme.Card2; } }
            public override Color MenuItemSelectedGradientBegin { get { return Theme.Card2; } }
            public override Color MenuItemSelectedGradientEnd   { get { return Theme.Card2; } }
            public override Color MenuItemPressedGradientBegin  { get { return Theme.Card2; } }
            public override Color MenuItemPressedGradientEnd    { get { return Theme.Card2; } }
            public override Color ImageMarginGradientBegin    { get { return Theme.Card; } }
            public override Color ImageMarginGradientMiddle   { get { return Theme.Card; } }
            public override Color ImageMarginGradientEnd      { get { return Theme.Card; } }
            public override Color SeparatorDark               { get { return Theme.Line; } }
            public override Color SeparatorLight              { get { return Theme.Card; } }
        }
    }

    // ------------------------------------------------------------------
    //  InfoDot - a small circled "i" for a control's tooltip. Tooltip on
    //  a plain Panel/label alone is easy to miss; this gives an obvious
    //  affordance without adding any text clutter.
    // ------------------------------------------------------------------
    public class InfoDot : Control
    {
        /// <summary>
        /// hot switches the ring and glyph between GoldDim and Gold.
        /// </summary>
        bool hot;
        public InfoDot()
        {
            Size = new Size(16, 16);
            Cursor = Cursors.Help;
            // OnPaint fills BackColor itself, so it must match the panel the dot sits on; Card
            // fits dots placed on cards.
            BackColor = Theme.Card;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { hot = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            Color c = hot ? Theme.Gold : Theme.GoldDim;
            // A 13-px ring drawn at 1,1 inside the 16-px control leaves room for the 1.3-px pen at
            // the edges.
            using (Pen pen = new Pen(c, 1.3f)) g.DrawEllipse(pen, 1, 1, 13, 13);
            using (SolidBrush b = new SolidBrush(c))
            {
                g.FillEllipse(b, 6.6f, 3.6f, 2f, 2f);       // the dot above the stem
                g.FillRectangle(b, 6.8f, 6.6f, 1.6f, 5f);   // the stem
            }
        }
    }

    // ------------------------------------------------------------------
    //  Section - a page heading with a gold rule, so panels read as one
    //  family.
    // ------------------------------------------------------------------
    public class Section : Control
    {
        public string Sub;
        /// <summary>
        /// An empty sub gives a 34-px heading; any other value gives 50 px, which fits the second
        /// line drawn at y 28.
        /// </summary>
        public Section(string title, string sub)
        {
            this.Text = title; this.Sub = sub;
            Height = sub == "" ? 34 : 50;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Theme.Gold))
                g.DrawString(Text.ToUpperInvariant(), Theme.F(9, FontStyle.Bold), b, 0, 10);
            if (Sub != "")
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString(Sub, Theme.Small, b, 0, 28);
            // The rule is drawn two pixels above the bottom so it stays inside the control.
            using (Pen pen = new Pen(Theme.Line))
                g.DrawLine(pen, 0, Height - 2, Width, Height - 2);
        }
    }

    // ------------------------------------------------------------------
    //  Logo - the logo image at the top of the sidebar. Falls back to a
    //  plain text mark if no image is set.
    // ------------------------------------------------------------------
    public class Logo : Control
    {
        /// <summary>
        /// Img is a plain field, so set it before the first paint or call Invalidate afterwards.
        /// </summary>
        public Image Img;
        public Logo()
        {
            Height = 92; Dock = DockStyle.Top;
            BackColor = Theme.Side;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (Img != null)
            {
                // Fit inside the width, scaling by the height.
                float h = 46f;
                // Scales the image to 46 px high, keeping its aspect ratio. If that is wider than
                // Width - 36, it is scaled to that width instead. Example: a 400×100 image gives
                // 184 px wide; in a 200-px sidebar the limit is 164, so h becomes 41.
                float w = Img.Width * h / Img.Height;
                if (w > Width - 36) { w = Width - 36; h = Img.Height * w / Img.Width; }
                g.DrawImage(Img, 18, 14, w, h);
            }
            else
            {
                // Without an image, draws a 42-px gradient disc with a short mark on it and two
                // text lines beside it, the second taken from Brand.Company.
                RectangleF c = new RectangleF(18, 18, 42, 42);
                using (LinearGradientBrush b = new LinearGradientBrush(c, Color.FromArgb(240, 205, 90),
                                                                       Color.FromArgb(150, 115, 30), 45))
                    g.FillEllipse(b, c);
                using (SolidBrush tb = new SolidBrush(Theme.Side))
                    g.DrawString("GALBENO", Theme.F(12, FontStyle.Bold), tb, new PointF(23, 28));
                using (SolidBrush tb = new SolidBrush(Theme.Text))
                    g.DrawString("TRADE COPIER", Theme.F(11, FontStyle.Bold), tb, new PointF(68, 20));
                using (SolidBrush tb = new SolidBrush(Theme.Gold))
                    g.DrawString(Brand.Company, Theme.F(8), tb, new PointF(69, 40));
            }
            // The bottom rule is inset 18 px on each side to line up with the logo's left margin.
            using (Pen pen = new Pen(Theme.Line))
                g.DrawLine(pen, 18, Height - 1, Width - 18, Height - 1);
        }
    }
}
