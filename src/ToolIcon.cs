using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    /// <summary>A clickable square icon for tool rows and title bars; light on dark bars.</summary>
    public class ToolIcon : Surface
    {
        public string Icon;
        private bool hover;

        public ToolIcon() { Cursor = Cursors.Hand; Size = new Size(36, 36); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Hq(g);
            var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            if (hover) Theme.FillRound(g, r, 9, Color.FromArgb(34, Color.White));
            float s = Math.Min(Width, Height) * 0.5f;
            Icons.Draw(g, Icon, new RectangleF((Width - s) / 2, (Height - s) / 2, s, s),
                Enabled ? Color.White : Color.FromArgb(110, Color.White), 1.9f);
        }
    }
}
