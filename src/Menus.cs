/*
 * Builds themed right-click menus: Create returns a ContextMenuStrip with a custom renderer and
 * color table, and Add appends items to it. Each item gets an 18-pixel icon bitmap drawn once,
 * when the item is added. The renderer paints only the hovered item, the separators and the
 * border, and leaves the image margin blank. The color table gives the rest of the base renderer's
 * painting Card, AccentSoft and Line colors so it matches.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo {
// Yuvarlak köşeli, ikonlu açık tema sağ-tık menüsü.
public static class Menus {
  public static ContextMenuStrip Create() {
    ContextMenuStrip m = new ContextMenuStrip();
    m.Renderer = new MenuRenderer();
    m.Font = Theme.F(10f);
    m.ShowImageMargin = true; m.BackColor = Theme.Card; m.Padding = new Padding(6);
    return m;
  }
  /// <summary>
  /// danger colors both the text and the icon with Theme.Danger; the Action runs on click, so a
  /// null one would throw when clicked.
  /// </summary>
  public static void Add(ContextMenuStrip m, string text, string icon, Action a, bool danger = false) {
    ToolStripMenuItem it = new ToolStripMenuItem(text);
    it.Padding = new Padding(6, 7, 14, 7);
    it.ForeColor = danger ? Theme.Danger : Theme.Text;
    // The icon is rendered into a bitmap once, when the item is added, and the item shows that
    // bitmap as its Image.
    Bitmap bmp = new Bitmap(18, 18);
    using (Graphics g = Graphics.FromImage(bmp)) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Icons.Draw(g, icon, new RectangleF(0, 0, 18, 18), danger ? Theme.Danger : Theme.Muted, 1.9f);
    }
    it.Image = bmp;
    it.Click += delegate { a(); };
    m.Items.Add(it);
  }
  class MenuRenderer : ToolStripProfessionalRenderer {
    public MenuRenderer() : base(new MenuColors()) { RoundedEdges = true; }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
      // Unselected items draw nothing, so the dropdown background shows through; the selected item
      // gets a rounded AccentSoft shape inset 3 pixels.
      if (!e.Item.Selected) return;
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      Theme.FillRound(g, new RectangleF(3, 1, e.Item.Width - 6, e.Item.Height - 2), 8, Theme.AccentSoft);
    }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
      // The separator is a single line at mid height, inset 10 pixels from both sides.
      using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 10, e.Item.Height / 2, e.Item.Width - 10, e.Item.Height / 2);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
      using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
    }
    /// <summary>
    /// Left empty so no separate image-margin band is painted and icons sit on the card background.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
  }
  class MenuColors : ProfessionalColorTable {
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color MenuItemSelected { get { return Theme.AccentSoft; } }
    public override Color MenuItemBorder { get { return Theme.AccentSoft; } }
    public override Color MenuBorder { get { return Theme.Line; } }
  }
}
}
