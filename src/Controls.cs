/*
 * Owner-drawn input controls built on Surface. Each one paints itself in OnPaint and calls
 * Invalidate whenever its state changes. Field wraps a borderless TextBox and lays a Label over it
 * to show the placeholder; its focus and hover flags pick the colors of the painted border.
 * Toggle, Check and Segmented each keep a private value whose setter ignores an unchanged value,
 * otherwise repaints and raises an event, and a click flips or picks that value. Txt paints its
 * text either wrapped with DrawString or as a single line through Theme.TextIn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo {
/// <summary>Yuvarlak köşeli, yumuşak arka planlı metin alanı (ikonlu).</summary>
public class Field : Surface {
  /// <summary>
  /// Box holds the typed text, and ph covers it to show the placeholder while the box is empty;
  /// placeholder starts empty so SyncPh can read its Length before the setter ever runs.
  /// </summary>
  public readonly TextBox Box = new TextBox(); readonly Label ph = new Label(); string placeholder = string.Empty;
  /// <summary>
  /// A non-empty Icon moves the text start from 16 to 46 pixels to leave room for the painted
  /// glyph; Radius is used for both the fill and the border.
  /// </summary>
  public string Icon; public bool Big; public int Radius = 11; bool focus, hover;
  public Field() {
    Height = 48; Cursor = Cursors.IBeam;
    Box.BorderStyle = BorderStyle.None; Box.Font = Theme.F(11.5f); Box.BackColor = Theme.Field; Box.ForeColor = Theme.Text;
    // On focus the box background switches between Card and Field to match the fill painted behind
    // it, and Invalidate repaints the border and the glow.
    Box.GotFocus += delegate { focus = true; Box.BackColor = Theme.Card; Invalidate(); };
    Box.LostFocus += delegate { focus = false; Box.BackColor = Theme.Field; Invalidate(); };
    // Every text change re-evaluates the placeholder, so it disappears on the first typed
    // character and returns when the box is cleared.
    Box.TextChanged += delegate { SyncPh(); Invalidate(); };

    // The label's background follows the box through the focus handlers below, so the overlay
    // never shows a color different from the box it covers; UseMnemonic false shows an ampersand
    // in the placeholder literally.
    ph.AutoSize = false; ph.ForeColor = Theme.Subtle; ph.BackColor = Theme.Field; ph.Cursor = Cursors.IBeam;
    ph.TextAlign = ContentAlignment.MiddleLeft; ph.UseMnemonic = false;
    // The label sits on top of the box and would swallow clicks, so a click on it forwards focus
    // to the box.
    ph.Click += delegate { Box.Focus(); };
    Box.GotFocus += delegate { ph.BackColor = Theme.Card; };
    Box.LostFocus += delegate { ph.BackColor = Theme.Field; };
    Controls.Add(ph);

    // Hover is also set from the inner box, so the hover border shows while the pointer is over
    // the text and not only over the padding.
    Box.MouseEnter += delegate { hover = true; Invalidate(); };
    Box.MouseLeave += delegate { hover = false; Invalidate(); };
    Controls.Add(Box);
    // A click on the padding around the box also focuses it.
    Click += delegate { Box.Focus(); };
  }
  public string Placeholder {
    get { return placeholder; }
    // Null is stored as empty so SyncPh can rely on Length.
    set { placeholder = value ?? string.Empty; ph.Text = placeholder; SyncPh(); }
  }
  /// <summary>
  /// The placeholder shows only when it has text and the box is empty.
  /// </summary>
  void SyncPh() { ph.Visible = placeholder.Length > 0 && Box.Text.Length == 0; }
  public bool Password { get { return Box.UseSystemPasswordChar; } set { Box.UseSystemPasswordChar = value; } }
  /// <summary>
  /// Text is forwarded to the box, so setting it raises the box's TextChanged, which updates the
  /// placeholder.
  /// </summary>
  public override string Text { get { return Box.Text; } set { Box.Text = value; } }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    // Example: with an icon and Width 300, x is 46 and the box width is 300 - 46 - 16 = 238;
    // Math.Max keeps at least 10 pixels on very narrow fields.
    int x = string.IsNullOrEmpty(Icon) ? 16 : 46;
    // Centers the box vertically and lifts it 2 pixels; if PreferredHeight were 24 at Height 48,
    // the top would be (48 - 24) / 2 - 2 = 10.
    Box.Location = new Point(x, (Height - Box.PreferredHeight) / 2 - 2);
    Box.Width = Math.Max(10, Width - x - 16);
    ph.Font = Box.Font;
    // The label extends 2 pixels left and above the box and 4 pixels taller, so it fully hides the
    // box edge, and BringToFront keeps it above the box.
    ph.Bounds = new Rectangle(x - 2, Box.Top - 2, Box.Width, Box.Height + 4);
    ph.BringToFront();
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    // The 1.5-pixel inset keeps the stroke, up to 1.6 wide, inside the control bounds.
    RectangleF r = new RectangleF(1.5f, 1.5f, Width - 3, Height - 3);
    // When focused, a larger translucent accent shape is drawn first, and the fill on top leaves
    // only a soft rim visible as a glow.
    if (focus) Theme.FillRound(g, new RectangleF(-0.5f, -0.5f, Width + 1, Height + 1), Radius + 2, Theme.A(Theme.Accent, 30));
    Theme.FillRound(g, r, Radius, focus ? Theme.Card : Theme.Field);
    // The border color follows focus, then hover, then normal, and it is drawn thicker when
    // focused.
    Theme.StrokeRound(g, r, Radius, focus ? Theme.Accent : hover ? Theme.LineStrong : Theme.Line, focus ? 1.6f : 1.1f);
    // The 20-pixel icon sits at x 15, vertically centered, and is accent-colored while focused.
    if (!string.IsNullOrEmpty(Icon)) Icons.Draw(g, Icon, new RectangleF(15, Height / 2f - 10, 20, 20), focus ? Theme.Accent : Theme.Subtle, 1.9f);
  }
  protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); }
}

/// <summary>Anahtar.</summary>
public class Toggle : Surface {
  bool on;
  public event EventHandler CheckedChanged;
  public bool Checked {
    get { return on; }
    set {
      // An unchanged value returns at once, so assigning the current state neither repaints nor
      // raises CheckedChanged.
      if (on == value) return; on = value; Invalidate();
      if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
    }
  }
  public Toggle() { Size = new Size(46, 26); Cursor = Cursors.Hand; }
  /// <summary>
  /// The click goes through the property, so it repaints and raises CheckedChanged.
  /// </summary>
  protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    RectangleF r = new RectangleF(1, 1, Width - 2, Height - 2);
    if (on) {
      // The radius is half the height, so the track ends are semicircles; on uses the brand
      // gradient and off a flat LineStrong fill.
      using (GraphicsPath p = Theme.Round(r, r.Height / 2)) using (LinearGradientBrush b = Theme.BrandBrush(r, 0)) g.FillPath(b, p);
    } else Theme.FillRound(g, r, r.Height / 2, Theme.LineStrong);
    // Example at the default 46x26: r.Height is 24, so the knob is 18 wide, at x 45 - 18 - 3 = 24
    // when on and at 4 when off.
    float d = r.Height - 6;
    float x = on ? r.Right - d - 3 : r.X + 3;
    // The shadow is drawn before the white knob so it stays beneath it.
    Theme.Shadow(g, new RectangleF(x, r.Y + 3, d, d), d / 2, 3, 40);
    using (SolidBrush w = new SolidBrush(Color.White)) g.FillEllipse(w, x, r.Y + 3, d, d);
  }
}

/// <summary>Onay kutusu.</summary>
public class Check : Surface {
  bool on;
  public event EventHandler CheckedChanged;
  public bool Checked {
    get { return on; }
    set {
      // As with Toggle, the event fires only on a real change, after the repaint request.
      if (on == value) return; on = value; Invalidate();
      if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
    }
  }
  /// <summary>
  /// Fore is a field, so changing it does not repaint by itself; the new color shows on the next
  /// paint.
  /// </summary>
  public Color Fore = Theme.Text;
  public Check() { Height = 26; Cursor = Cursors.Hand; Font = Theme.F(10); }
  protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
  /// <summary>
  /// The caption is painted by hand, so a text change needs a repaint.
  /// </summary>
  protected override void OnTextChanged(EventArgs e) {
    base.OnTextChanged(e);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    // A 20-pixel box centered vertically; at Height 26 its top is at 3.
    RectangleF b = new RectangleF(1, (Height - 20) / 2f, 20, 20);
    if (on) {
      using (GraphicsPath p = Theme.Round(b, 6)) using (LinearGradientBrush br = Theme.BrandBrush(b, 45)) g.FillPath(br, p);
      Icons.Draw(g, "check", new RectangleF(b.X + 2, b.Y + 2, 16, 16), Color.White, 2.6f);
    } else {
      Theme.FillRound(g, b, 6, Theme.Card);
      Theme.StrokeRound(g, b, 6, Theme.LineStrong, 1.4f);
    }
    // The caption starts at x 30, just right of the 20-pixel box plus a gap.
    Theme.TextIn(g, Text, Font, Fore, new RectangleF(30, 0, Width - 30, Height), StringAlignment.Near, StringAlignment.Center, true);
  }
}

/// <summary>Sürgülü seçim (iki-üç seçenek).</summary>
public class Segmented : Surface {
  /// <summary>
  /// Items defaults to an empty array so the Length checks never see null; IconNames is optional
  /// and may be shorter than Items or hold nulls.
  /// </summary>
  public string[] Items = new string[0];
  public string[] IconNames;
  int sel;
  public bool Dark;
  public event EventHandler Changed;
  public int SelectedIndex {
    get { return sel; }
    set {
      // Changed is raised only when the index actually changes, after the repaint request.
      if (sel == value) return; sel = value; Invalidate();
      if (Changed != null) Changed(this, EventArgs.Empty);
    }
  }
  public Segmented() { Height = 42; Cursor = Cursors.Hand; }
  protected override void OnMouseClick(MouseEventArgs e) {
    if (Items.Length == 0) return;
    // Maps the click position to a segment: with Width 300 and 3 items, x 250 gives 250 * 3 / 300
    // = 2; clamping keeps edge clicks in range, and Math.Max(1, Width) avoids dividing by zero.
    int i = Math.Max(0, Math.Min(Items.Length - 1, e.X * Items.Length / Math.Max(1, Width)));
    SelectedIndex = i; base.OnMouseClick(e);
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
    Theme.FillRound(g, r, 11, Dark ? Theme.Ink2 : Theme.Field);
    Theme.StrokeRound(g, r, 11, Dark ? Theme.InkLine : Theme.Line, 1);
    if (Items.Length == 0) return;
    // Segments share the width left inside a 4-pixel inset; Width 300 with 3 items gives 292 / 3,
    // about 97.3 pixels each.
    float seg = (Width - 8f) / Items.Length;
    for (int i = 0; i < Items.Length; i++) {
      RectangleF sr = new RectangleF(4 + i * seg, 4, seg, Height - 8);
      bool s = i == sel;
      if (s) {
        // The selected segment is highlighted: on dark with Ink2 lightened by 12%, on light with a
        // shadow under a Card fill.
        if (Dark) Theme.FillRound(g, sr, 8, Theme.Mix(Theme.Ink2, Color.White, 0.12f));
        else { Theme.Shadow(g, sr, 8, 4, 30, 1.5f); Theme.FillRound(g, sr, 8, Theme.Card); }
      }
      Color tc = s ? (Dark ? Color.White : Theme.Text) : (Dark ? Theme.SideMuted : Theme.Muted);
      Font f = s ? Theme.S(9.5f) : Theme.F(9.5f);
      SizeF ts = Theme.Measure(g, Items[i], f);
      // An icon is drawn only when IconNames exists, reaches this index and has a non-null entry.
      bool hasIcon = IconNames != null && i < IconNames.Length && IconNames[i] != null;
      float iw = ts.Width + (hasIcon ? 24 : 0);
      // The content (text plus 24 pixels for a 17-pixel icon and its gap) is centered horizontally
      // in the segment.
      float x0 = sr.X + (sr.Width - iw) / 2;
      if (hasIcon) {
        Icons.Draw(g, IconNames[i], new RectangleF(x0, sr.Y + sr.Height / 2 - 8.5f, 17, 17), (s ? (Dark ? Color.White : Theme.Accent) : tc), 1.9f);
        x0 += 24;
      }
      Theme.Text0(g, Items[i], f, tc, x0, sr.Y + (sr.Height - ts.Height) / 2 - 0.5f);
    }
  }
}

/// <summary>Sade yazı etiketi.</summary>
public class Txt : Surface {
  /// <summary>
  /// Wrap selects DrawString over the whole bounds using Align horizontally; otherwise Theme.TextIn
  /// draws a single line centered vertically.
  /// </summary>
  public bool Wrap;
  public Color Fore = Theme.Text;
  public StringAlignment Align = StringAlignment.Near;
  public Txt() { Font = Theme.F(10f); }
  /// <summary>
  /// Chains to the default constructor first, so the given font replaces the default one.
  /// </summary>
  public Txt(string text, Font f, Color c, bool wrap = false) : this() { this.Text = text; this.Font = f; this.Fore = c; this.Wrap = wrap; }
  /// <summary>
  /// Text is painted by hand, so a change must trigger a repaint.
  /// </summary>
  protected override void OnTextChanged(EventArgs e) {
    base.OnTextChanged(e);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    if (Wrap) {
      using (SolidBrush b = new SolidBrush(Fore))
      using (StringFormat sf = new StringFormat { Alignment = Align })
        g.DrawString(Text ?? string.Empty, Font, b, new RectangleF(0, 0, Width, Height), sf);
    } else Theme.TextIn(g, Text, Font, Fore, new RectangleF(0, 0, Width, Height), Align, StringAlignment.Center, true);
  }
}
}
