/*
 * Builds the app's modal dialogs and a floating session bar on top of ModernForm. ModernDialog
 * paints a gradient header with an icon badge or logo, a heading and a subtitle, owns a bottom
 * footer panel, and gives subclasses helpers that place labels, fields, error lines and
 * right-aligned footer buttons in one padded column. Each subclass builds its body in its
 * constructor, checks input in its own handler, and reports through DialogResult plus read-only
 * properties that the caller reads after ShowDialog returns. SessionBar stands apart: a top-most
 * window that opens without taking focus, sits at the bottom-right of the primary screen, and
 * grows upward into a chat panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo
{
    /// <summary>Koyu, logolu, renkli pencere çerçevesi üzerine kurulur. Sistem başlık çubuğu yoktur.</summary>
    public class ModernDialog : ModernForm
    {
        /// <summary>
        /// Bottom-docked and 76 pixels high; Buttons puts controls here and Confirm.Info searches
        /// these controls for the cancel button, so footer buttons belong in this panel rather than
        /// on the form.
        /// </summary>
        protected readonly Panel footer;
        private WinBtn close;
        protected int BodyTop = 104;
        protected const int PadX = 28;

        /// <summary>
        /// Heading, Sub, HeadIcon and DangerHead are only read in OnPaint, so changing them after
        /// construction still takes effect when the form is painted, which Confirm.Info relies on.
        /// </summary>
        public string Heading = "";
        public string Sub = "";
        public string HeadIcon;
        public bool DangerHead;

        public ModernDialog(int width, int height)
        {
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MaximizeBox = MinimizeBox = false;
            // Lets the form's KeyDown handler below see Escape even while a child text box has
            // focus.
            KeyPreview = true;
            ClientSize = new Size(width, height);
            BackColor = Theme.Card;
            // The footer paints a one-pixel line along its top edge to separate it from the body.
            footer = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = Theme.Field };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            Controls.Add(footer);
            // Placed 50 pixels in from the right of the requested width; like Escape and CancelBtn
            // it sets Cancel before closing, so ShowDialog reports Cancel for every dismissal
            // path.
            close = new WinBtn("close", true) { Location = new Point(width - 50, 10) };
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(close);
            MakeDraggable(this);
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // Header band covering the top 96 pixels, filled with a vertical gradient whose start
            // color switches to the danger color when DangerHead is set.
            RectangleF band = new RectangleF(0, 0, ClientSize.Width, 96);
            using (LinearGradientBrush b = Theme.Gradient(band, DangerHead ? Theme.A(Theme.Danger, 20) : Theme.A(Theme.G2, 22), Theme.A(Theme.Card, 0), 90)) g.FillRectangle(b, band);
            // A 46-pixel square at (28, 28); with a HeadIcon it becomes a rounded, shadowed badge
            // with a 22-pixel icon inset 12 pixels on each side so it is centered, otherwise the
            // logo is drawn there.
            RectangleF mark = new RectangleF(PadX, 28, 46, 46);
            if (!string.IsNullOrEmpty(HeadIcon))
            {
                Theme.Shadow(g, mark, 14, 6, 40, 3, DangerHead ? Theme.Danger : Theme.AccentDark);
                using (GraphicsPath path = Theme.Round(mark, 14))
                {
                    if (DangerHead) { using (LinearGradientBrush b = Theme.Gradient(mark, Theme.Mix(Theme.Danger, Color.White, 0.15f), Theme.Mix(Theme.Danger, Color.Black, 0.10f), 135)) g.FillPath(b, path); }
                    else using (LinearGradientBrush b = Theme.BrandBrush(mark, 135)) g.FillPath(b, path);
                }
                Icons.Draw(g, HeadIcon, new RectangleF(mark.X + 12, mark.Y + 12, 22, 22), Color.White, 2f);
            }
            else Theme.DrawLogo(g, mark);
            // Both text rows start 16 pixels right of the badge, at x = 90; on a 460-wide dialog
            // the heading is 306 wide and the subtitle, with 30 fewer pixels held back on the
            // right, is 336 wide.
            Theme.TextIn(g, Heading, Theme.S(13.5f), Theme.Text, new RectangleF(mark.Right + 16, 28, ClientSize.Width - mark.Right - 80, 26), StringAlignment.Near, StringAlignment.Center);
            Theme.TextIn(g, Sub, Theme.F(9.3f), Theme.Muted, new RectangleF(mark.Right + 16, 54, ClientSize.Width - mark.Right - 50, 20), StringAlignment.Near, StringAlignment.Center);
            // Width and height minus one keep the right and bottom edges of the outline inside the
            // client area.
            using (Pen p = new Pen(Theme.Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Labels span the padded column (full width minus 28 on each side) at a fixed 20-pixel
        /// height; bold labels use the stronger text color, plain ones the muted color.
        /// </summary>
        protected Txt Label(string text, int y, bool bold = true) { Txt l = new Txt(text, bold ? Theme.S(9.5f) : Theme.F(9f), bold ? Theme.Text2 : Theme.Muted) { Bounds = new Rectangle(PadX, y, ClientSize.Width - PadX * 2, 20) }; Controls.Add(l); return l; }
        /// <summary>
        /// Fields share the padded column and are 48 pixels high; callers may change Height
        /// afterwards, as ActivationForm does.
        /// </summary>
        protected Field AddField(int y, string placeholder, string icon, bool password = false) { Field f = new Field { Placeholder = placeholder, Icon = icon, Bounds = new Rectangle(PadX, y, ClientSize.Width - PadX * 2, 48) }; f.Password = password; Controls.Add(f); return f; }
        /// <summary>
        /// Lays out the given buttons right to left, so the last argument ends up rightmost.
        /// Example on a 460-wide footer with two buttons whose preferred widths are under 110:
        /// right starts at 432, the last button gets width 110 and x = 322, right drops to 312
        /// after the 10-pixel gap, and the first button lands at x = 202. Height 44 at y = 16
        /// leaves 16 pixels below in the 76-pixel footer, and the right anchor keeps the row
        /// aligned if the footer resizes.
        /// </summary>
        protected void Buttons(params Btn[] btns)
        {
            int right = footer.Width - PadX;
            for (int i = btns.Length - 1; i >= 0; i--)
            {
                Btn b = btns[i];
                b.Height = 44;
                b.Width = Math.Max(110, b.PreferredWidth());
                right -= b.Width;
                b.Location = new Point(right, 16);
                right -= 10;
                b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                footer.Controls.Add(b);
            }
        }
        /// <summary>
        /// Secondary kind matters: Confirm.Info hides footer buttons of this kind to turn a confirm
        /// dialog into a single-button message.
        /// </summary>
        protected Btn CancelBtn(string text = "Vazgeç") { Btn b = new Btn(text, BtnKind.Secondary); b.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; return b; }
        /// <summary>
        /// Starts with empty text so nothing shows until a validation step assigns a message.
        /// </summary>
        protected Txt ErrorLine(int y) { Txt e = new Txt("", Theme.S(9f), Theme.Danger) { Bounds = new Rectangle(PadX, y, ClientSize.Width - PadX * 2, 20) }; Controls.Add(e); return e; }
    }

    /// <summary>Oturumda kullanılacak gözetimsiz şifresi belirleme / temizleme.</summary>
    public class PasswordDialog : ModernDialog
    {
        private Field t1, t2;
        private Txt err;
        /// <summary>
        /// After OK, either Password holds the new value or Remove is true and Password stays
        /// unset, so callers check Remove first.
        /// </summary>
        public string Password { get; private set; }
        public bool Remove { get; private set; }

        public PasswordDialog(bool canRemove) : base(460, 420)
        {
            Text = Heading = "Gözetimsiz erişim şifresi";
            Sub = "Onay beklemeden bağlanmak için kalıcı şifre";
            HeadIcon = "shield";
            Txt info = new Txt("Şifre bu bilgisayarda yalnız türetilmiş anahtar olarak saklanır ve ağdan hiç gönderilmez. En az 6 karakter kullanın.", Theme.F(9.2f), Theme.Muted, true) { Bounds = new Rectangle(PadX, 104, ClientSize.Width - PadX * 2, 40) };
            Controls.Add(info);
            Label("Yeni şifre", 152);
            t1 = AddField(176, "Şifre", "lock", true);
            Label("Şifre (tekrar)", 234);
            t2 = AddField(258, "Şifreyi tekrar girin", "lock", true);
            // Enter in the repeat field submits; SuppressKeyPress keeps the key from also reaching
            // the text box.
            t2.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Save(); } };
            err = ErrorLine(312);
            Btn save = new Btn("Kaydet", BtnKind.Primary, "check"); save.Click += delegate { Save(); };
            if (canRemove)
            {
                Btn r = new Btn("Erişimi kapat", BtnKind.DangerGhost, "power");
                r.Click += delegate { Remove = true; DialogResult = DialogResult.OK; Close(); };
                // Added straight to the footer at its left edge (x = 20) instead of through
                // Buttons, so it sits apart from the right-aligned Cancel and Save pair.
                r.Height = 44; r.Width = r.PreferredWidth(); r.Location = new Point(PadX - 8, 16);
                footer.Controls.Add(r);
            }
            Buttons(CancelBtn("Vazgeç"), save);
            Shown += delegate { t1.Box.Focus(); };
        }
        private void Save()
        {
            // Checks run in order: fewer than 6 characters, then mismatch with the repeat field;
            // each failure only sets the error line and leaves the dialog open.
            if (t1.Text.Length < 6) { err.Text = "Şifre en az 6 karakter olmalı."; return; }
            if (t1.Text != t2.Text) { err.Text = "Şifreler eşleşmiyor."; return; }
            Password = t1.Text;
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>Bağlamadan önce uzak tarafın gözetimsiz şifresini soran pencere.</summary>
    public class AskPasswordDialog : ModernDialog
    {
        private Field t;
        private Check chk;
        public string Password { get; private set; }
        /// <summary>
        /// Reads the checkbox directly, so it still answers when the box was hidden because
        /// offerRemember was false.
        /// </summary>
        public bool Remember { get { return chk.Checked; } }

        public AskPasswordDialog(string who, bool offerRemember) : base(460, 330)
        {
            Text = Heading = "Şifre gerekli";
            // Falls back to a generic remote-computer subtitle when no name is given.
            Sub = string.IsNullOrEmpty(who) ? "Uzak bilgisayar" : who;
            HeadIcon = "lock";
            // TopMost together with Activate on Shown brings this prompt to the front even when it
            // was not opened from the active window.
            TopMost = true;
            Txt info = new Txt("Bu bilgisayarda gözetimsiz erişim şifresi tanımlı. Bağlanmak için şifreyi girin.", Theme.F(9.5f), Theme.Text2, true) { Bounds = new Rectangle(PadX, 104, ClientSize.Width - PadX * 2, 40) };
            Controls.Add(info);
            t = AddField(148, "Gözetimsiz erişim şifresi", "key", true);
            t.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Ok(); } };
            chk = new Check { Text = "Şifreyi hatırla (Cihazlarım'a kaydet)", Bounds = new Rectangle(PadX, 208, ClientSize.Width - PadX * 2, 26), Visible = offerRemember };
            Controls.Add(chk);
            Btn conn = new Btn("Bağlan", BtnKind.Primary, "arrow") { IconRight = true };
            conn.Click += delegate { Ok(); };
            Buttons(CancelBtn("Vazgeç"), conn);
            Shown += delegate { Activate(); t.Box.Focus(); };
        }
        private void Ok()
        {
            // An empty entry is ignored silently: no error text, and the dialog stays open.
            if (t.Text.Length == 0) return;
            Password = t.Text;
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>Cihaz ekleme/düzenleme.</summary>
    public partial class DeviceDialog : ModernDialog
    {
        private Field tName, tId, tPw;
        private Check chkClear;
        private Txt err;
        public string DevId { get; private set; }
        public string DevName { get; private set; }
        public string Pw { get; private set; }

        private void Save()
        {
            // The cleaned id must be exactly 9 characters; anything else shows the error and keeps
            // the dialog open without setting any result property.
            string id = K.CleanId(tId.Text);
            if (id.Length != 9) { err.Text = "Geçerli bir 9 haneli bağlantı adresi girin."; return; }
            DevId = id;
            DevName = tName.Text.Trim();
            // Pw has three outcomes: an empty string when the clear checkbox exists and is ticked,
            // the typed text when the field is non-empty, and null otherwise; chkClear may be
            // null, so it is checked before use.
            if (chkClear != null && chkClear.Checked) Pw = "";
            else Pw = tPw.Text.Length > 0 ? tPw.Text : null;
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>Evet/Hayır ve bilgi pencereleri.</summary>
    public class Confirm : ModernDialog
    {
        public Confirm(string title, string body, string okText, bool danger) : base(460, 270)
        {
            Text = Heading = title;
            Sub = "CalroZo";
            HeadIcon = danger ? "warn" : "info";
            DangerHead = danger;
            Txt msg = new Txt(body, Theme.F(10f), Theme.Text2, true) { Bounds = new Rectangle(PadX, 108, ClientSize.Width - PadX * 2, 70) };
            Controls.Add(msg);
            Btn ok = new Btn(okText, danger ? BtnKind.Danger : BtnKind.Primary);
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Buttons(CancelBtn("Vazgeç"), ok);
        }
        /// <summary>
        /// Returns true only for the OK button; Cancel, the close button and Escape all give Cancel
        /// and so false. The using block disposes the dialog once it closes.
        /// </summary>
        public static bool Ask(IWin32Window owner, string title, string body, string okText, bool danger)
        {
            using (Confirm f = new Confirm(title, body, okText, danger)) return f.ShowDialog(owner) == DialogResult.OK;
        }
        /// <summary>
        /// Reuses the confirm layout with a single button: the Secondary-kind cancel button is
        /// hidden, and HeadIcon and DangerHead are reset from warn because the constructor always
        /// received danger = false.
        /// </summary>
        public static void Info(IWin32Window owner, string title, string body, bool warn = false)
        {
            using (Confirm f = new Confirm(title, body, "Tamam", false))
            {
                f.HeadIcon = warn ? "warn" : "info";
                f.DangerHead = warn;
                foreach (Control c in f.footer.Controls) if (c is Btn && ((Btn)c).Kind == BtnKind.Secondary) c.Visible = false;
                // With no owner there is no parent to center on, so the dialog is centered on the
                // screen instead.
                if (owner == null) f.StartPosition = FormStartPosition.CenterScreen;
                f.ShowDialog(owner);
            }
        }
    }

    /// <summary>Lisans etkinleştirme. Form yalnız kodu gönderir ve sonucu relay.Licensed üzerinden bekler.</summary>
    public class ActivationForm : ModernDialog
    {
        private readonly RelayClient relay;
        private Field code;
        private Txt err;
        private Btn ok;
        private Timer poll;
        private bool waiting;

        public ActivationForm(RelayClient relay) : base(500, 380)
        {
            this.relay = relay;
            Text = Heading = "Lisans etkinleştirme";
            Sub = "Bu bilgisayar için aktivasyon kodunu girin";
            HeadIcon = "bolt";
            Txt info = new Txt("Kodunuz satın alma e-postanızda ya da QuanoLor müşteri portalındaki Lisanslarım bölümünde yer alır. Her kod tek bilgisayara tanımlanır.", Theme.F(9.2f), Theme.Muted, true) { Bounds = new Rectangle(PadX, 104, ClientSize.Width - PadX * 2, 40) };
            Controls.Add(info);
            Label("Aktivasyon kodu", 152);
            // Height, monospace bold font and forced upper case are applied after AddField,
            // replacing its defaults for the code entry.
            code = AddField(176, "PD-XXXX-XXXX-XXXX", "key");
            code.Height = 52;
            code.Box.Font = Theme.Mono(14f, FontStyle.Bold);
            code.Box.CharacterCasing = CharacterCasing.Upper;
            code.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); } };
            // At y = 238, just below the 52-pixel field that starts at 176.
            err = ErrorLine(238);
            ok = new Btn("Etkinleştir", BtnKind.Primary, "check");
            ok.Click += delegate { Submit(); };
            Buttons(CancelBtn("Kapat"), ok);
            // Polls every 400 ms instead of awaiting a call: success is seen through
            // relay.Licensed, failure through relay.LastError.
            poll = new Timer { Interval = 400 };
            poll.Tick += delegate
            {
                // Closes with OK as soon as the relay reports a license, including on the first
                // tick if it was already licensed when the form opened.
                if (relay.Licensed) { poll.Stop(); DialogResult = DialogResult.OK; Close(); return; }
                // Errors are shown only while a submission is pending; on one, the button is
                // restored and waiting cleared so the user can try again.
                if (waiting && !string.IsNullOrEmpty(relay.LastError))
                {
                    err.Text = relay.LastError;
                    ok.Enabled = true; ok.Text = "Etkinleştir";
                    waiting = false;
                }
            };
            poll.Start();
            Shown += delegate { code.Box.Focus(); };
        }

        private void Submit()
        {
            // Trims the entry and rejects anything under 6 characters locally; otherwise it
            // disables the button, shows a progress label and hands the code to relay.Reactivate,
            // leaving the result to the poll timer.
            string c = (code.Text ?? "").Trim();
            if (c.Length < 6) { err.Text = "Geçerli bir kod girin."; return; }
            err.Text = ""; ok.Enabled = false; ok.Text = "Doğrulanıyor…"; waiting = true;
            relay.Reactivate(c);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the poll timer on close so its handler no longer runs after the form is gone.
            poll.Stop();
            base.OnFormClosed(e);
        }
    }

    /// <summary>Oturum çubuğu: sağ altta küçük, her zaman üstte pencere.</summary>
    public class SessionBar : ModernForm
    {
        private readonly string who;
        /// <summary>
        /// Animation phase in [0, 1), advanced by 0.06 every 60 ms, so one pulse cycle takes about
        /// 17 ticks, roughly one second.
        /// </summary>
        private float pulse;
        private Timer anim;

        public Action OnEnd;
        public Action<string> OnSend;

        private const int BarH = 56;
        private const int ChatH = 360;
        private const int W = 380;

        private readonly Panel chat;
        private readonly ChatList list = new ChatList();
        private readonly Field inp;
        private readonly ToolIcon chatBtn;
        private readonly Btn end;
        private bool expanded;

        public SessionBar(string who)
        {
            this.who = who;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Theme.Ink;
            ClientSize = new Size(W, BarH);

            end = new Btn("Bitir", BtnKind.Danger, "power") { Size = new Size(92, 36), Font = Theme.S(9.5f), Radius = 9 };
            // OnEnd runs before Close, so the caller hears about the end while the bar still
            // exists.
            end.Click += delegate { if (OnEnd != null) OnEnd(); Close(); };
            Controls.Add(end);

            chatBtn = new ToolIcon { Icon = "chat", Size = new Size(42, 40) };
            chatBtn.Click += delegate { SetExpanded(!expanded, true); };
            new ToolTip().SetToolTip(chatBtn, "Sohbet");
            Controls.Add(chatBtn);

            // Genişletilmiş içerik (başlangıçta gizli; üst bölgeye yerleşir)
            chat = new Panel { BackColor = Theme.Card, Visible = false, Bounds = new Rectangle(0, 0, W, ChatH) };
            chat.Paint += PaintChatHeader;
            WinBtn min = new WinBtn("min", false) { Location = new Point(W - 46, 10) };
            min.Click += delegate { SetExpanded(false, false); };
            new ToolTip().SetToolTip(min, "Küçült");
            chat.Controls.Add(min);
            // The list fills y 54 to 294 (360 − 54 − 66 = 240 high), between the header line at 53
            // and the divider at 293; the input and send button sit at y 302, 46 pixels high.
            list.Bounds = new Rectangle(0, 54, W, ChatH - 54 - 66);
            chat.Controls.Add(list);
            inp = new Field { Placeholder = "Mesaj yazın…", Bounds = new Rectangle(12, ChatH - 58, W - 74, 46) };
            inp.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Send(); } };
            chat.Controls.Add(inp);
            Btn snd = new Btn("", BtnKind.Primary, "send") { Bounds = new Rectangle(W - 56, ChatH - 58, 44, 46) };
            snd.Click += delegate { Send(); };
            chat.Controls.Add(snd);
            Controls.Add(chat);

            MakeDraggable(this);
            anim = new Timer { Interval = 60 };
            // Only the pulse area is repainted: a 40-pixel square at (10, y0 + 10), which contains
            // the largest circle (diameter 26, centered at 28).
            anim.Tick += delegate { pulse = (pulse + 0.06f) % 1f; Invalidate(new Rectangle(10, Height - BarH + 10, 40, 40)); };
            anim.Start();
            Relayout();
            PlaceBottomRight();
        }

        private void PlaceBottomRight()
        {
            // Uses the primary screen's working area, so the bar keeps a 16-pixel gap from the
            // right and bottom edges and avoids the taskbar.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
        }

        private void Relayout()
        {
            // When expanded, the buttons shift down by ChatH so they stay on the bar row at the
            // bottom of the window.
            int top = expanded ? ChatH : 0;
            end.Location = new Point(W - 104, top + 10);
            chatBtn.Location = new Point(W - 152, top + 8);
            chat.Visible = expanded;
            Invalidate();
        }

        private void SetExpanded(bool on, bool focus)
        {
            if (on == expanded) return;
            // The bottom edge is recorded before resizing, and Top is then set from it, so the
            // window grows or shrinks upward. Example: expanding raises the client height from 56
            // to 416 while Bottom stays where it was.
            int fixedBottom = Bottom;
            expanded = on;
            ClientSize = new Size(W, BarH + (on ? ChatH : 0));
            Top = fixedBottom - Height;
            Relayout();
            if (on && focus)
            {
                // Yalnız kullanıcı bunu istediğinde odak iste; gelen mesajda
                // odağı çalmak yazılan metni karıştırabilir.
                try { Activate(); inp.Box.Focus(); } catch { }
            }
        }

        /// <summary>
        /// Blank or whitespace-only input is ignored; otherwise the message is added locally as the
        /// user's own line, the box is cleared, and any exception from OnSend is swallowed so the
        /// bar keeps working.
        /// </summary>
        private void Send()
        {
            string txt = (inp.Text ?? "").Trim();
            if (txt.Length == 0) return;
            list.Add("Siz", txt, true);
            inp.Text = "";
            if (OnSend != null) { try { OnSend(txt); } catch { } }
        }

        /// <summary>
        /// An incoming message expands the chat without focus, so typing elsewhere is not
        /// interrupted; the sound is attempted and failures ignored.
        /// </summary>
        public void AddIncoming(string text)
        {
            list.Add(who, text, false);
            if (!expanded) SetExpanded(true, false);
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        private void PaintChatHeader(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // Header strip 54 pixels high with a 30-pixel brand badge and a chat icon inset 6
            // pixels; the two lines drawn last frame the message list.
            RectangleF d = new RectangleF(0, 0, W, 54);
            using (LinearGradientBrush h = Theme.Gradient(d, Theme.A(Theme.G2, 26), Theme.Card, 90)) g.FillRectangle(h, d);
            RectangleF ic = new RectangleF(14, 12, 30, 30);
            using (GraphicsPath p = Theme.Round(ic, 9))
            using (LinearGradientBrush b = Theme.BrandBrush(ic, 135))
                g.FillPath(b, p);
            Icons.Draw(g, "chat", new RectangleF(ic.X + 6, ic.Y + 6, 18, 18), Color.White, 1.9f);
            Theme.TextIn(g, "Sohbet", Theme.S(10.5f), Theme.Text, new RectangleF(54, 9, W - 120, 20), StringAlignment.Near, StringAlignment.Center);
            Theme.TextIn(g, who, Theme.F(8.5f), Theme.Muted, new RectangleF(54, 28, W - 120, 18), StringAlignment.Near, StringAlignment.Center);
            using (Pen p = new Pen(Theme.Line)) { g.DrawLine(p, 0, 53, W, 53); g.DrawLine(p, 0, ChatH - 67, W, ChatH - 67); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // The bar is drawn in the bottom BarH pixels of the window, so it stays at the bottom
            // whether or not the chat panel is open above it.
            float y0 = Height - BarH;
            RectangleF band = new RectangleF(0, y0, ClientSize.Width, BarH);
            using (LinearGradientBrush b = Theme.Gradient(band, Theme.Ink2, Theme.Ink, 90)) g.FillRectangle(b, band);
            // Marka rengi en alt şerit
            using (LinearGradientBrush line = Theme.BrandBrush(new RectangleF(0, y0 + BarH - 3, band.Width, 3), 0)) g.FillRectangle(line, 0, y0 + BarH - 3, band.Width, 3);
            // Nabız çemberi + kırmızı nokta
            float a = 1 - pulse;
            // As pulse goes from 0 to 1, the circle grows from 10 to 26 pixels in diameter while
            // its alpha falls from 110 to 0, both centered on the fixed dot at (28, y0 + 28).
            using (SolidBrush w = new SolidBrush(Color.FromArgb((int)(110 * a), Theme.Danger))) { float d = 10 + 16 * pulse; g.FillEllipse(w, 28 - d / 2, y0 + 28 - d / 2, d, d); }
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(244, 63, 94))) g.FillEllipse(dot, 23, y0 + 23, 10, 10);
            Theme.TextIn(g, who, Theme.S(10), Color.White, new RectangleF(46, y0 + 9, 170, 20), StringAlignment.Near, StringAlignment.Center);
            Theme.TextIn(g, "ekranınızı görüyor · CalroZo", Theme.F(8.5f), Theme.SideMuted, new RectangleF(46, y0 + 28, 170, 18), StringAlignment.Near, StringAlignment.Center);
        }
        public void ShowBar() { try { Show(); } catch { } }
        /// <summary>
        /// The bar appears without taking focus from whatever the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void OnFormClosed(FormClosedEventArgs e) { anim.Stop(); base.OnFormClosed(e); }
    }

    /// <summary>Oturumu sonlandırırken karşı tarafa isteğe bağlı bir mesaj bırakma penceresi.</summary>
    public class LeaveMessageDialog : ModernDialog
    {
        private readonly TextBox box;
        /// <summary>
        /// Always trimmed; an empty text box yields an empty string, never null.
        /// </summary>
        public string Message { get { return (box.Text ?? "").Trim(); } }

        public LeaveMessageDialog(string who) : base(560, 382)
        {
            Text = Heading = "Mesaj bırak ve çık";
            Sub = who;
            HeadIcon = "chat";
            // A padded panel wraps a borderless multiline text box docked to fill it, so the
            // rounded outline painted by the panel frames the text with a 12-pixel margin.
            Panel frame = new Panel { Bounds = new Rectangle(PadX, 110, ClientSize.Width - PadX * 2, 160), BackColor = Theme.Field, Padding = new Padding(12) };
            frame.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.Hq(e.Graphics);
                Theme.StrokeRound(e.Graphics, new RectangleF(0.5f, 0.5f, frame.Width - 1, frame.Height - 1), 11, Theme.Line);
            };
            box = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = Theme.F(11f), BackColor = Theme.Field, ForeColor = Theme.Text, ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
            frame.Controls.Add(box);
            Controls.Add(frame);
            // At y = 276: 6 pixels below the 160-pixel frame that starts at 110.
            Txt err = ErrorLine(110 + 160 + 6);
            Btn send = new Btn("Gönder ve çık", BtnKind.Primary, "send");
            send.Click += delegate
            {
                // An empty trimmed message blocks sending: the error is shown and focus goes back
                // to the text box.
                if (Message.Length == 0) { err.Text = "Lütfen bir mesaj yazın."; box.Focus(); return; }
                DialogResult = DialogResult.OK; Close();
            };
            Buttons(CancelBtn("Vazgeç"), send);
            Shown += delegate { box.Focus(); };
        }
    }

    /// <summary>Oturum sonlandırma seçim penceresi.</summary>
    public class LeaveDialog : ModernDialog
    {
        public int Choice; // 0 vazgeç, 1 mesaj bırak ve çık, 2 çık
        public LeaveDialog(string who) : base(540, 262)
        {
            Text = Heading = "Bağlantı sonlandırılsın mı?";
            Sub = who;
            HeadIcon = "power";
            DangerHead = true;
            Txt msg = new Txt("İsterseniz karşı tarafa bir mesaj bırakabilirsiniz; mesaj, bağlantı kapandıktan sonra da onun ekranında açık kalır.", Theme.F(10f), Theme.Text2, true) { Bounds = new Rectangle(PadX, 108, ClientSize.Width - PadX * 2, 60) };
            Controls.Add(msg);
            Btn msgBtn = new Btn("Mesaj bırak ve çık", BtnKind.Secondary, "chat");
            msgBtn.Click += delegate { Choice = 1; DialogResult = DialogResult.OK; Close(); };
            Btn exit = new Btn("Çık", BtnKind.Danger, "power");
            exit.Click += delegate { Choice = 2; DialogResult = DialogResult.OK; Close(); };
            // CancelBtn's own handler was attached first, so it sets Cancel and closes before this
            // one sets Choice to 0.
            Btn cancel = CancelBtn("Vazgeç"); cancel.Click += delegate { Choice = 0; };
            // Order puts Cancel leftmost and the danger exit button at the far right.
            Buttons(cancel, msgBtn, exit);
        }
    }
}
