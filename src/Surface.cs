/*
 * Defines custom-painted controls that draw rounded, themed shapes through Theme helpers instead
 * of relying on native WinForms visuals. Surface turns on user painting, double buffering and a
 * transparent background, and Btn builds on it, tracking hover and pressed state so each Kind can
 * shade itself, while laying out an optional icon from Icons beside its text. Btn also implements
 * IButtonControl, which lets a form use it as an accept or cancel button, and pushes its
 * DialogResult to the owning form when clicked. CardPanel is a Panel that paints a rounded card,
 * either gradient or solid, inside its padding, with an optional shadow and a decoration callback
 * clipped to the card shape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace CalroZo
{
    public class Surface : Control
    {
        public Surface()
        {
            // AllPaintingInWmPaint together with OptimizedDoubleBuffer paints off-screen in a
            // single pass, and ResizeRedraw repaints the whole control on every size change
            // instead of only the newly exposed area.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
    }

    /// <summary>Web: solid / white / ghost / link — hepsi yuvarlatılmış ve hover'da derinleşen.</summary>
    public class Btn : Surface, IButtonControl
    {
        /// <summary>
        /// Chooses the fill, border and text colors in OnPaint; values with no case of their own
        /// are painted like Link.
        /// </summary>
        public BtnKind Kind;
        /// <summary>
        /// Icon name passed to Icons.Draw; null or empty means no icon and no space reserved for
        /// one.
        /// </summary>
        public string Icon;
        public bool IconRight;
        /// <summary>
        /// Reduces horizontal padding in PreferredWidth from 40 to 26.
        /// </summary>
        public bool Compact;
        public int Radius = 10;
        /// <summary>
        /// Set and cleared only by the mouse handlers below; leaving the control clears both so a
        /// drag-out does not stay pressed.
        /// </summary>
        private bool hover, down;
        public Btn() { Cursor = Cursors.Hand; Height = 44; Font = Theme.S(10f); TabStop = true; }
        public Btn(string text, BtnKind kind, string icon = null) : this() { Text = text; Kind = kind; Icon = icon; }

        public DialogResult DialogResult { get; set; }
        public void NotifyDefault(bool value) { }
        /// <summary>
        /// Does nothing while disabled, so keyboard activation and programmatic clicks obey
        /// Enabled.
        /// </summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A non-None DialogResult is copied to the containing form, if there is one.
            if (DialogResult != DialogResult.None)
            {
                Form f = FindForm();
                if (f != null) f.DialogResult = DialogResult;
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Return both go through PerformClick and so respect Enabled.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) PerformClick();
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        public int PreferredWidth()
        {
            using (Graphics g = CreateGraphics())
            {
                float w = Theme.Measure(g, Text, Font).Width;
                // Text width plus 26 for an icon and 40 of padding (26 when Compact): 60 pixels of
                // text with an icon gives 126.
                return (int)(w + (string.IsNullOrEmpty(Icon) ? 0 : 26) + (Compact ? 26 : 40));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Hq(g);
            // Inset by half a pixel and shrunk so outlines fit inside the control bounds; Link
            // uses a tighter box that leaves 3 pixels at the bottom.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (Kind == BtnKind.Link)
                r = new RectangleF(1f, 1f, Width - 2, Height - 4);
            Color fg;
            switch (Kind)
            {
                case BtnKind.Primary:
                    if (Enabled)
                    {
                        // Shadow grows stronger on hover (alpha 70 against 46).
                        Theme.Shadow(g, r, Radius, 6, hover ? 70 : 46, 2.5f, Theme.AccentDark); // ikili-gölge (web primary)
                        using (GraphicsPath gp = Theme.Round(r, Radius))
                        using (LinearGradientBrush br = Theme.BrandBrush(r, 0f))
                        { g.FillPath(br, gp); }
                        if (hover || down)
                            Theme.FillRound(g, r, Radius, Color.FromArgb(down ? 40 : 22, down ? Color.Black : Color.White));
                        // Faint white tint over the top half of the button.
                        using (GraphicsPath gp = Theme.Round(new RectangleF(r.X, r.Y, r.Width, r.Height / 2f), Radius))
                        using (SolidBrush hl = new SolidBrush(Color.FromArgb(18, Color.White)))
                        { g.FillPath(hl, gp); }
                        fg = Color.White;
                    }
                    else { Theme.FillRound(g, r, Radius, Theme.Line); fg = Theme.Subtle; }
                    break;
                case BtnKind.Danger:
                    // Pressed mixes 15 percent black into Danger, hover mixes 7 percent, and a
                    // disabled button uses the Line color.
                    Theme.FillRound(g, r, Radius, !Enabled ? Theme.Line : (down ? Theme.Mix(Theme.Danger, Color.Black, 0.15f) : (hover ? Theme.Mix(Theme.Danger, Color.Black, .07f) : Theme.Danger)));
                    fg = Enabled ? Color.White : Theme.Subtle;
                    break;
                case BtnKind.Secondary:
                    Theme.FillRound(g, r, Radius, hover ? Theme.Field : Theme.Card);
                    Theme.StrokeRound(g, r, Radius, hover ? Theme.LineStrong : Theme.Line, 1.2f);
                    fg = Enabled ? Theme.Text : Theme.Subtle;
                    break;
                case BtnKind.Soft:
                    Theme.FillRound(g, r, Radius, hover ? Theme.Mix(Theme.AccentSoft, Theme.Accent, .08f) : Theme.AccentSoft);
                    fg = Enabled ? Theme.AccentDark : Theme.Subtle;
                    break;
                case BtnKind.Ghost:
                    if (hover) Theme.FillRound(g, r, Radius, Theme.A(Theme.Accent, 18));
                    fg = Enabled ? Theme.Accent : Theme.Subtle;
                    break;
                case BtnKind.DangerGhost:
                    if (hover) Theme.FillRound(g, r, Radius, Theme.DangerSoft);
                    fg = Enabled ? Theme.Danger : Theme.Subtle;
                    break;
                case BtnKind.Glass:
                    Theme.FillRound(g, r, Radius, Color.FromArgb(hover ? 64 : 40, Color.White));
                    Theme.StrokeRound(g, r, Radius, Color.FromArgb(80, Color.White), 1f);
                    fg = Color.White;
                    break;
                default: // Link
                    Theme.FillRound(g, r, Radius, hover ? Theme.Mix(Theme.Ink2, Color.White, .08f) : Theme.Ink2);
                    Theme.StrokeRound(g, r, Radius, Theme.InkLine, 1f);
                    fg = Theme.SideText;
                    break;
            }
            // Focus ring is drawn only when Windows reports focus cues, so mouse clicks alone may
            // not show it.
            if (Focused && ShowFocusCues) // odak halkası
            {
                Theme.StrokeRound(g, new RectangleF(r.X - 0.5f, r.Y - 0.5f, r.Width + 1f, r.Height + 1f), Radius + 1, Theme.A(Theme.Blue, 120), 1.6f);
            }
            string label = Text ?? string.Empty;
            SizeF tsz = Theme.Measure(g, label, Font);
            bool hasIcon = !string.IsNullOrEmpty(Icon);
            // Icon size is 42 percent of the height, capped at 18: a 44 pixel button gives 18.48,
            // so 18.
            float isz = Math.Min(18, Height * .42f);
            // The icon and an 8 pixel gap (only when there is text) are centered together with the
            // text: text 50 plus icon 18 plus 8 gives 76, so a 120 wide button starts at x = 22
            // and the text at 48.
            float totalW = tsz.Width + (hasIcon ? isz + (label.Length > 0 ? 8 : 0) : 0);
            float x = (Width - totalW) / 2f;
            float cy = r.Y + r.Height / 2f;
            if (hasIcon && !IconRight)
            {
                Icons.Draw(g, Icon, new RectangleF(x, cy - isz / 2, isz, isz), fg, 2f);
                x += isz + (label.Length > 0 ? 8 : 0);
            }
            Theme.Text0(g, label, Font, fg, x, cy - tsz.Height / 2 - .5f);
            if (hasIcon && IconRight)
                Icons.Draw(g, Icon, new RectangleF(x + tsz.Width + 8, cy - isz / 2, isz, isz), fg, 2f);
        }
    }

    /// <summary>Web .card: gradient (primary) / glass (elevated white) varyantlarıyla.</summary>
    public class CardPanel : Panel
    {
        public bool Gradient;
        /// <summary>
        /// Called during paint with the card rectangle while clipping is limited to the card's
        /// rounded outline.
        /// </summary>
        public Action<Graphics, RectangleF> Decor;
        public int Radius = 16;
        public int Pad = 10;
        public bool Elevated = true;
        public Color Fill = Theme.Card;
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        /// <summary>
        /// Card area inside the padding, 2 pixels higher than a symmetric inset: Pad 10 on a 200 by
        /// 100 panel gives (10, 8, 180, 80), which leaves 12 pixels below the card.
        /// </summary>
        public RectangleF Body { get { return new RectangleF(Pad, Pad - 2, Width - Pad * 2, Height - Pad * 2); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Hq(g);
            RectangleF r = Body;
            // Gradient cards get a stronger shadow tinted with AccentDark; other cards pass null
            // for the tint.
            if (Elevated) Theme.Shadow(g, r, Radius, Pad, Gradient ? 70 : 30, 4f, Gradient ? Theme.AccentDark : (Color?)null);
            using (GraphicsPath gp = Theme.Round(r, Radius))
            {
                if (Gradient) { using (LinearGradientBrush br = Theme.BrandBrush(r, 125f)) g.FillPath(br, gp); }
                else { using (SolidBrush br = new SolidBrush(Fill)) g.FillPath(br, gp); }
                // Only solid cards get a Line border; gradient cards have none.
                if (!Gradient) { using (Pen pn = new Pen(Theme.Line)) g.DrawPath(pn, gp); }
                if (Decor != null)
                {
                    // Saving and restoring the state keeps the clip set for Decor from affecting
                    // later painting.
                    GraphicsState st = g.Save();
                    g.SetClip(gp);
                    Decor(g, r);
                    g.Restore(st);
                }
            }
        }
    }
}
