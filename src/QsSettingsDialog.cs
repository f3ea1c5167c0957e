/*
 * A settings dialog with three sections: a connection password, a support-firm code and
 * start-at-boot. Buttons and fields are real controls, while headings, help text and the
 * verified-firm card are drawn in OnPaint at coordinates that match the row constants. Saving a
 * firm code hands it to the relay and waits; the relay's FirmChanged event is marshalled back to
 * the UI thread, where OnFirmResult locks the section or shows an error. The event subscription is
 * removed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    public class QsSettingsDialog : ModernDialog
    {
        private readonly Settings cfg;
        private readonly bool agent;
        private readonly RelayClient relay;
        /// <summary>
        /// Callbacks supplied by the owner; each is invoked only when non-null.
        /// </summary>
        public Action OnElevate, OnUninstall;

        private readonly Btn bPw, bPwOff;
        private readonly Btn bFirm, bFirmChange;
        /// <summary>
        /// When true, the input and Save button are hidden and OnPaint draws a card with the
        /// verified firm name and code instead.
        /// </summary>
        private bool firmLocked;
        private readonly Field inFirm;
        private readonly Toggle tgBoot;
        /// <summary>
        /// Top y of each section; OnPaint draws the matching headings at the same y values as
        /// literals, so a change here must be mirrored there.
        /// </summary>
        private const int RowPw = 112, RowFirm = 240, RowBoot = 392;
        /// <summary>
        /// Status line state for the firm section: firmBad paints it in the danger colour,
        /// waitingFirm in the muted colour, and otherwise the online colour.
        /// </summary>
        private string firmMsg; private bool firmBad; private bool waitingFirm;
        /// <summary>
        /// Kept in a field so the same delegate instance can be unsubscribed in FormClosed.
        /// </summary>
        private Action firmHandler;

        public QsSettingsDialog(Settings cfg, bool agent, RelayClient relay) : base(480, 588)
        {
            this.cfg = cfg; this.agent = agent; this.relay = relay;
            Text = Heading = "Ayarlar";
            Sub = "Hızlı Destek · v" + K.VERSION;
            HeadIcon = "settings";
            int w = ClientSize.Width - PadX * 2;

            bPw = new Btn("", BtnKind.Secondary, "lock") { Bounds = new Rectangle(PadX, RowPw + 68, 180, 40) };
            bPw.Click += delegate { SetPw(); };
            bPwOff = new Btn("Parolayı kaldır", BtnKind.DangerGhost, "power") { Bounds = new Rectangle(PadX + 192, RowPw + 68, 160, 40) };
            bPwOff.Click += delegate
            {
                try { cfg.SetUnattended(null); } catch (Exception ex) { Log.E("parola", ex); }
                SyncPwUi();
            };
            Controls.Add(bPw); Controls.Add(bPwOff);

            inFirm = new Field { Placeholder = "6 haneli firma kodu", Icon = "key", Bounds = new Rectangle(PadX, RowFirm + 64, w - 132, 46) };
            // Seven characters fits a six-character code plus the space FmtFirm inserts, e.g. "123
            // 456".
            inFirm.Box.MaxLength = 7;
            inFirm.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SaveFirm(); } };
            bFirm = new Btn("Kaydet", BtnKind.Primary, "check") { Bounds = new Rectangle(PadX + w - 120, RowFirm + 64, 120, 46) };
            bFirm.Click += delegate { SaveFirm(); };
            bFirmChange = new Btn("Değiştir", BtnKind.Secondary) { Bounds = new Rectangle(PadX + w - 120, RowFirm + 64, 120, 46) };
            bFirmChange.Click += delegate { firmLocked = false; firmMsg = null; inFirm.Box.Text = ""; SyncFirmUi(); inFirm.Box.Focus(); };
            Controls.Add(inFirm); Controls.Add(bFirm); Controls.Add(bFirmChange);
            // Starts locked if the relay already has an active code; otherwise the input is
            // prefilled from the saved setting.
            firmLocked = !string.IsNullOrEmpty(relay.FirmActiveCode);
            if (!firmLocked) inFirm.Box.Text = FmtFirm(cfg.Firm);
            // BeginInvoke queues OnFirmResult on the dialog's UI thread; any exception it throws,
            // for example once the window handle is gone, is swallowed.
            firmHandler = () => { try { BeginInvoke((Action)OnFirmResult); } catch { } };
            relay.FirmChanged += firmHandler;
            FormClosed += delegate { relay.FirmChanged -= firmHandler; };

            tgBoot = new Toggle { Location = new Point(ClientSize.Width - PadX - 46, RowBoot) };
            // Shown as on only when running as the agent and auto-start is already set.
            tgBoot.Checked = agent && QsInstall.AutoStart;
            tgBoot.CheckedChanged += delegate
            {
                // As the agent the switch writes the setting directly; otherwise only switching it
                // on does anything, asking the owner to elevate, and switching it off changes
                // nothing.
                if (agent) QsInstall.SetAutoStart(tgBoot.Checked);
                else if (tgBoot.Checked && OnElevate != null) OnElevate();
            };
            Controls.Add(tgBoot);

            Btn un = new Btn("Kaldır", BtnKind.DangerGhost, "trash");
            un.Click += delegate { if (OnUninstall != null) OnUninstall(); };
            // Placed at the left of the footer, apart from the Close button added through Buttons.
            un.Height = 44; un.Width = un.PreferredWidth(); un.Location = new Point(PadX - 8, 16);
            footer.Controls.Add(un);
            Btn ok = new Btn("Kapat", BtnKind.Primary);
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Buttons(ok);
            // Initial sync so button captions and visibility match the stored state before first
            // paint.
            SyncPwUi(); SyncFirmUi();
        }

        private void SyncFirmUi()
        {
            inFirm.Visible = bFirm.Visible = !firmLocked;
            bFirmChange.Visible = firmLocked; if (firmLocked) inFirm.Box.Text = FmtFirm(relay.FirmActiveCode);
            Invalidate();
        }
        /// <summary>
        /// Cleans the code and splits a six-character result as "123 456"; any other length is
        /// returned cleaned but unsplit.
        /// </summary>
        private static string FmtFirm(string c) { c = K.CleanId(c); return c.Length == 6 ? c.Substring(0, 3) + " " + c.Substring(3) : c; }
        private void SaveFirm()
        {
            string v = K.CleanId(inFirm.Box.Text);
            // An empty value is allowed and means remove; any other length than six stops here
            // with an error message.
            if (v.Length != 0 && v.Length != 6) { firmMsg = "Firma kodu 6 haneli olmalı."; firmBad = true; Invalidate(); return; }
            // A failure to persist is shown and nothing goes to the relay.
            try { cfg.Firm = v; } catch (Exception ex) { Log.E("firma kaydet", ex); firmMsg = "Firma kodu kaydedilemedi: " + ex.Message; firmBad = true; Invalidate(); return; }
            relay.SetFirm(v);
            // Removing needs no server check, so an earlier save stops waiting.
            if (v.Length == 0) { firmMsg = "Firma kodu kaldırıldı."; firmBad = false; waitingFirm = false; Invalidate(); return; }
            // waitingFirm stays true until OnFirmResult runs; the message only differs by whether
            // the relay is currently online.
            waitingFirm = true; firmMsg = relay.Online ? "Doğrulanıyor…" : "Kaydedildi; sunucuya bağlanınca doğrulanacak.";
            firmBad = false; inFirm.Box.Text = FmtFirm(v); Invalidate();
        }
        private void OnFirmResult()
        {
            // The call was queued with BeginInvoke, so it can arrive after the dialog has been
            // closed and disposed.
            if (IsDisposed) return;
            // An error wins over an active code; if neither is set, only the waiting flag is
            // cleared and the current message stays.
            if (relay.FirmError != null) { firmMsg = "Bu firma kodu bulunamadı. Kodu destek firmanızdan öğrenebilirsiniz."; firmBad = true; }
            else if (!string.IsNullOrEmpty(relay.FirmActiveCode))
            {
                firmMsg = null; firmBad = false; firmLocked = true;   // sunucu doğruladı
            }
            waitingFirm = false;
            SyncFirmUi(); Invalidate();
        }

        private void SetPw()
        {
            // The password dialog is told whether a password already exists, which it can use to
            // offer removal.
            using (var d = new PasswordDialog(cfg.UnattendedEnabled))
            {
                d.Text = "Bağlantı parolası";
                if (d.ShowDialog(this) != DialogResult.OK) return;   // parola değişmedi/iptal
                // Choosing remove in the dialog has the same effect as the separate remove button:
                // SetUnattended(null).
                try { cfg.SetUnattended(d.Remove ? null : d.Password); }
                catch (Exception ex) { Log.E("parola", ex); Confirm.Info(this, "Kaydedilemedi", "Parola kaydedilemedi: " + ex.Message, true); }
            }
            SyncPwUi();
        }
        /// <summary>
        /// The remove button is shown only while a password is set.
        /// </summary>
        private void SyncPwUi() { bPw.Text = cfg.UnattendedEnabled ? "Parolayı değiştir" : "Parola belirle"; bPwOff.Visible = cfg.UnattendedEnabled; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Theme.Hq(g);
            // Text width is the client width minus 28 pixels of margin on each side, matching the
            // x of 28 used below.
            int w = ClientSize.Width - 56;

            Theme.TextIn(g, "Bağlantı parolası", Theme.S(10.5f), Theme.Text, new RectangleF(28, 112, w, 24), StringAlignment.Near, StringAlignment.Center, true);
            Theme.TextWrap(g, cfg.UnattendedEnabled
                ? "Parola tanımlı: destek uzmanı parolayı bilerek onayınızı beklemeden bağlanabilir. Parola bu bilgisayarda yalnız türetilmiş anahtar olarak saklanır."
                : "Parola belirlerseniz destek uzmanı (örneğin siz bilgisayar başında değilken) onay beklemeden parolayla bağlanabilir.",
                Theme.F(9), Theme.Muted, new RectangleF(28, 136, w, 40));

            using (var p = new Pen(Theme.Line)) g.DrawLine(p, 28, 226, ClientSize.Width - 28, 226);

            Theme.TextIn(g, "Destek firması kodu", Theme.S(10.5f), Theme.Text, new RectangleF(28, 240, w, 24), StringAlignment.Near, StringAlignment.Center, true);
            Theme.TextWrap(g, "Destek aldığınız firmanın 6 haneli kodu. Kaydedince firmanın logosu görünür ve \"Destek iste\" talebiniz o firmaya gider.",
                Theme.F(9), Theme.Muted, new RectangleF(28, 264, w, 38));
            // The status message is drawn only while unlocked, since the locked card occupies that
            // area.
            if (firmLocked)
            {
                var firmBox = new RectangleF(28, 304, w - 132, 46);
                Theme.FillRound(g, firmBox, 12, Theme.OnlineSoft);
                Theme.StrokeRound(g, firmBox, 12, Theme.Mix(Theme.Online, Color.White, 0.6f), 1f);
                Icons.Draw(g, "check", new RectangleF(firmBox.X + 14, firmBox.Y + 13, 20, 20), Theme.Online, 2.2f);
                Theme.TextIn(g, relay.FirmName ?? "", Theme.S(10.5f), Theme.Text, new RectangleF(firmBox.X + 44, firmBox.Y + 4, firmBox.Width - 54, 22), StringAlignment.Near, StringAlignment.Center, true);
                Theme.TextIn(g, "Firma kodu " + FmtFirm(relay.FirmActiveCode), Theme.F(8.6f), Theme.Muted, new RectangleF(firmBox.X + 44, firmBox.Y + 24, firmBox.Width - 54, 18), StringAlignment.Near, StringAlignment.Center, true);
            }
            else if (!string.IsNullOrEmpty(firmMsg))
                Theme.TextIn(g, firmMsg, Theme.S(9), firmBad ? Theme.Danger : (waitingFirm ? Theme.Muted : Theme.Online), new RectangleF(28, 354, w, 20), StringAlignment.Near, StringAlignment.Center, true);

            using (var p = new Pen(Theme.Line)) g.DrawLine(p, 28, 378, ClientSize.Width - 28, 378);

            Theme.TextIn(g, "Bilgisayar açılışında çalıştır", Theme.S(10.5f), Theme.Text, new RectangleF(28, 392, w - 60, 24), StringAlignment.Near, StringAlignment.Center, true);
            Theme.TextWrap(g, agent
                ? "Hızlı Destek hizmet olarak kurulu: yönetici izinleri etkin (UAC onay ekranı ve kurulum sihirbazları uzaktan yönetilebilir). Kapatırsanız bilgisayar açılınca kendiliğinden başlamaz."
                : "Hızlı Destek hizmet olarak kurulur: bilgisayar açılınca hazır olur ve yönetici izinleri etkinleşir (UAC onay ekranı, kurulum sihirbazları). Bir kez Windows yönetici onayı istenir.",
                Theme.F(9), Theme.Muted, new RectangleF(28, 420, w, 76));
        }
    }
}
