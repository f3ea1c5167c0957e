/*
 * A borderless Form that supplies its own window behavior. It asks for a drop shadow and optional
 * extra styles, rounds the corners on Windows, answers hit tests near the edges so the window can
 * be resized, and lets any control drag or maximize the window. Because the form draws all of its
 * own chrome, it forces full repaints through RedrawWindow when it is shown, activated, restored
 * or resized. WinBtn is the hover-highlighted caption button, and Toaster shows one short-lived
 * message panel at a time at the bottom of a host control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo {

public class ModernForm : Form {
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr rgn, uint flags);
  /// <summary>
  /// CreateParams reads these when the handle is created, so they must be set before the form is
  /// first shown to affect the window styles.
  /// </summary>
  public bool Resizable, Minimizable;
  /// <summary>
  /// lastState detects state transitions in OnResize; lastShown keeps the last non-minimized state
  /// so RestoreWindow can bring a window minimized from maximized back maximized.
  /// </summary>
  FormWindowState lastState = FormWindowState.Normal, lastShown = FormWindowState.Normal;
  /// <summary>Pencere tekrar gösterilir (önceki durumu geri yüklenir).</summary>
  public void RestoreWindow() {
    if (!Visible) Show();
    if (WindowState == FormWindowState.Minimized) WindowState = lastShown;
    Activate(); BringToFront(); RepaintAll();
  }

  protected override CreateParams CreateParams {
    get {
      CreateParams p = base.CreateParams;
      p.ClassStyle |= 0x00020000; // CS_DROPSHADOW
      if (Minimizable) p.Style |= 0x000A0000 | (Resizable ? 0x00010000 : 0);
      p.Style |= 0x02000000; // WS_CLIPCHILDREN — yeniden çizimde parlama yok
      return p;
    }
  }

  public ModernForm() {
    // With no border, moving and resizing come from MakeDraggable and the WndProc hit test.
    FormBorderStyle = FormBorderStyle.None;
    DoubleBuffered = true; // WinForms flicker-free: double-buffer on client surfaces
    BackColor = Theme.Bg;
    Font = Theme.F(10f);
    // If icon extraction fails, the form keeps its default icon.
    try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
  }

  protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (Theme.IsWindows) Theme.RoundCorners(Handle); }

  public void RepaintAll() {
    // Without a handle there is nothing to redraw; if the native call throws, it falls back to
    // invalidating all children and painting at once.
    if (!IsHandleCreated) return;
    try { RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100 | 0x0400); } catch { Invalidate(true); Update(); }
  }

  protected override void OnResize(EventArgs e) {
    // While not maximized, MaximizedBounds tracks the working area of the window's current screen,
    // so a later maximize fills that screen without covering the taskbar.
    if (WindowState != FormWindowState.Maximized && IsHandleCreated) {
      try { MaximizedBounds = Screen.FromHandle(Handle).WorkingArea; } catch { }
    }
    base.OnResize(e);
    FormWindowState s = WindowState;
    // On each real change to Normal or Maximized, the form lays out and then repaints three times:
    // at once, after queued messages via BeginInvoke, and after 120 ms through a one-shot timer
    // that disposes itself.
    if (lastState != s && s != FormWindowState.Minimized) {
      PerformLayout();
      RepaintAll();
      try { BeginInvoke(new Action(RepaintAll)); } catch { }
      Timer t = new Timer { Interval = 120 };
      t.Tick += delegate { t.Stop(); t.Dispose(); RepaintAll(); };
      t.Start();
    }
    lastState = s;
    if (s != FormWindowState.Minimized) lastShown = s;
  }
  protected override void OnResizeEnd(EventArgs e) { base.OnResizeEnd(e); RepaintAll(); }
  protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) { try { BeginInvoke(new Action(RepaintAll)); } catch { } } }
  protected override void OnActivated(EventArgs e) { base.OnActivated(e); if (WindowState != FormWindowState.Minimized) RepaintAll(); }
  protected override void OnShown(EventArgs e) { base.OnShown(e); RepaintAll(); }

  protected override void WndProc(ref Message m) {
    // The base handler runs first, so m.Result already holds the default hit result and is
    // replaced only inside the edge bands.
    base.WndProc(ref m);
    const int WM_NCHITTEST = 0x0084;
    if (m.Msg == WM_NCHITTEST && Resizable && WindowState == FormWindowState.Normal) {
      // LParam packs screen x in the low and y in the high 16 bits; the short casts keep negative
      // coordinates on monitors left of or above the primary one.
      Point p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)(m.LParam.ToInt64() >> 16 & 0xffff)));
      bool l = p.X < 7, r = p.X >= Width - 7, t = p.Y < 7, bt = p.Y >= Height - 7;
      // Corners are tested before edges, so a point inside both bands gets the corner result; this
      // only applies in the Normal state.
      if (t && l) m.Result = new IntPtr(13); else if (t && r) m.Result = new IntPtr(14);
      else if (bt && l) m.Result = new IntPtr(16); else if (bt && r) m.Result = new IntPtr(17);
      else if (l) m.Result = new IntPtr(10); else if (r) m.Result = new IntPtr(11);
      else if (t) m.Result = new IntPtr(12); else if (bt) m.Result = new IntPtr(15);
    }
  }

  /// <summary>Pencereyi bir kontrol üzerinden sürüklenebilir yapar.</summary>
  public void MakeDraggable(Control c) {
    // A left double-click toggles maximize when Resizable; any other left press releases the
    // capture the control took and passes the press to the form through SendMessage.
    c.MouseDown += delegate(object s, MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) {
        if (e.Clicks == 2 && Resizable) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        else { try { ReleaseCapture(); SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero); } catch { } }
      }
    };
  }
}

/// <summary>Pencere kontrol düğmesi (küçült/kapat).</summary>
public class WinBtn : Surface {
  public string Icon;
  public bool IsClose, OnDark;
  bool hover;
  public WinBtn(string icon, bool close = false) { Icon = icon; IsClose = close; Size = new Size(40, 34); Cursor = Cursors.Hand; }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; Theme.Hq(g);
    RectangleF r = new RectangleF(2, 2, Width - 4, Height - 4);
    // On hover the background is Danger for close, faint white on dark backgrounds, and a faint
    // Text tint otherwise.
    if (hover) Theme.FillRound(g, r, 8, IsClose ? Theme.Danger : (OnDark ? Color.FromArgb(30, Color.White) : Theme.A(Theme.Text, 14)));
    // The icon turns white only on a hovered close button.
    Color ic = (hover && IsClose) ? Color.White : (OnDark ? Theme.SideText : Theme.Muted);
    Icons.Draw(g, Icon, new RectangleF(Width / 2f - 8, Height / 2f - 8, 16, 16), ic, 1.6f);
  }
}

/// <summary>Zarif alt kenarlık bildirimi (toast).</summary>
public class Toaster {
  readonly Control host;
  public Toaster(Control host) { this.host = host; }
  /// <summary>
  /// cur is the toast on screen and tm is its timer; only one toast exists at a time.
  /// </summary>
  Panel cur; Timer tm;
  public void Show(string msg, string icon = "info") {
    if (host.IsDisposed) return;
    // A new message replaces the current one at once, stopping its timer and disposing its panel.
    if (cur != null) { tm.Stop(); host.Controls.Remove(cur); cur.Dispose(); }
    Font f = Theme.F(10f); int w;
    using (Graphics g = host.CreateGraphics()) w = (int)Theme.Measure(g, msg, f).Width + 66;
    // Width is the text width plus 66, held between 220 and the larger of 240 and the host width
    // minus 60; with a 500-wide host, 100-pixel text gives 220 and 600-pixel text gives 440.
    w = Math.Min(Math.Max(220, w), Math.Max(240, host.ClientSize.Width - 60));
    Panel p = new Panel { Size = new Size(w, 46), BackColor = Theme.Ink };
    // Centered horizontally, with its top 74 pixels above the host's bottom edge, which leaves 28
    // pixels below the 46-pixel panel.
    p.Location = new Point((host.ClientSize.Width - w) / 2, host.ClientSize.Height - 74);
    // Clips the panel to a rounded shape; if that fails, it stays rectangular.
    try { using (GraphicsPath gp = Theme.Round(new Rectangle(0, 0, w, 46), 14)) p.Region = new Region(gp); } catch { }
    p.Paint += delegate(object s, PaintEventArgs e) {
      Graphics g = e.Graphics; Theme.Hq(g);
      using (LinearGradientBrush b = Theme.Gradient(new RectangleF(0, 0, w, 46), Theme.Ink2, Theme.Ink, 90))
        g.FillRectangle(b, 0, 0, w, 46);
      RectangleF rr = new RectangleF(14, 11, 24, 24);
      using (GraphicsPath gi = Theme.Round(rr, 8))
      using (LinearGradientBrush bi = Theme.BrandBrush(rr, 135))
        g.FillPath(bi, gi);
      Icons.Draw(g, icon, new RectangleF(rr.X + 4, rr.Y + 4, 16, 16), Color.White, 2.0f);
      Theme.TextIn(g, msg, f, Color.White, new RectangleF(48, 0, w - 60, 46), StringAlignment.Near, StringAlignment.Center, true);
    };
    host.Controls.Add(p); p.BringToFront(); cur = p;
    tm = new Timer { Interval = 3400 };
    // After 3.4 seconds the panel removes itself, but only if it is still the current toast.
    tm.Tick += delegate { tm.Stop(); if (cur == p) { host.Controls.Remove(p); p.Dispose(); cur = null; } };
    tm.Start();
  }
}
}
