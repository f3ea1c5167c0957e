/*
 * Runs the quick-support host window: it shows this computer's relay address, the support firm's
 * branding, an administrator-rights card and a support-request card, all painted in OnPaint, while
 * UpdateUi keeps the real controls' visibility in step with the relay's support state. RelayClient
 * and Updater events arrive off the UI thread and are posted back with BeginInvoke, where handlers
 * refresh the controls and repaint. Each incoming connection runs a HostSession on its own
 * background thread; once it reports "bagli" it joins the locked sessions list, which feeds the
 * status badge, the update gate and the close confirmation. Elevate writes the live sessions to a
 * handoff file for an elevated installer on a background thread, then exits if the service agent
 * answers, or carries on in this window if it does not. With agent set, closing only hides the
 * window to the tray.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using CalroZo.Modern;

namespace CalroZo
{
    // Hızlı Destek ana penceresi.
    public class QsForm : ModernForm
    {
        /// <summary>
        /// Fixed client size and height of the brand band painted at the top; the window buttons
        /// are positioned from W, and the footer and card rectangles are laid out to fit inside H.
        /// </summary>
        private const int W = 440;
        private const int H = 694;
        private const int HEAD = 236;

        private readonly Settings cfg;
        private readonly RelayClient relay;
        /// <summary>
        /// True when running as the installed service agent; it decides taskbar presence,
        /// hide-on-close, the updater mode, per-session settings reload, the locked-desktop consent
        /// rule and whether remote elevation requests are offered.
        /// </summary>
        private readonly bool agent;
        public QsForm(Settings cfg, RelayClient relay, bool agent)
        {
            // CARD, ADMIN and SUP are static readonly, so they are initialised before this
            // constructor runs and can be used to position the controls below.
            this.cfg = cfg; this.relay = relay; this.agent = agent;
            Text = "CalroZo — Hızlı Destek";
            Minimizable = true;
            ClientSize = new Size(W, H);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            MakeDraggable(this);
            toast = new Toaster(this);

            // Only agent mode forces a taskbar button; otherwise ModernForm's default applies.
            if (agent) ShowInTaskbar = true;

            // Pencere düğmeleri
            bClose = new WinBtn("close", true) { OnDark = true, Location = new Point(W - 46, 8) };
            bClose.Click += (s, e) => Close();
            bMin = new WinBtn("min", false) { OnDark = true, Location = new Point(W - 88, 8) };
            bMin.Click += (s, e) => WindowState = FormWindowState.Minimized;
            // The three title buttons step left from the right edge: close at x = 440 − 46 = 394,
            // minimise at 352, settings at 308, all 8 px from the top.
            bSet = new ToolIcon { Icon = "settings", Bounds = new Rectangle(W - 132, 8, 36, 36) };
            bSet.Click += (s, e) => OpenSettings();
            Controls.Add(bClose); Controls.Add(bMin); Controls.Add(bSet);

            // Kart üzerindeki eylemler
            btnCopy = new Btn("Kopyala", BtnKind.Secondary, "copy")
            { Bounds = new Rectangle(CARD.Right - 22 - 124, CARD.Y + 94, 124, 40) };
            // The Copy button sits at x = 420 − 22 − 124 = 274, y = 188 + 94 = 282, inside the
            // address card; OnPaint clips the status badge so it ends before this x.
            btnCopy.Click += (s, e) => CopyId();
            Controls.Add(btnCopy);

            // Elevate(null) means no remote requester needs an answer; UpdateUi hides this button
            // once Admin is true or while an elevation is running.
            btnAdmin = new Btn("Etkinleştir", BtnKind.Soft, "shield")
            { Bounds = new Rectangle(ADMIN.Right - 14 - 128, ADMIN.Y + 12, 128, 38), Font = Theme.S(9f) };
            btnAdmin.Click += (s, e) => Elevate(null);
            Controls.Add(btnAdmin);

            inNote = new Field { Placeholder = "Sorununuzu kısaca yazın (isteğe bağlı)", Icon = "chat" };
            inNote.Bounds = new Rectangle(SUP.X + 18, SUP.Y + 58, SUP.Width - 36, 46);
            // Caps the optional note that RequestSupport sends to the relay at 400 characters.
            inNote.Box.MaxLength = 400;
            // Enter submits only when the support button is both enabled and visible, so it does
            // nothing while a request is being sent (disabled) or is live (hidden);
            // SuppressKeyPress stops the key reaching the text box.
            inNote.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (btnSupport.Enabled && btnSupport.Visible) RequestSupport(); } };
            Controls.Add(inNote);
            btnSupport = new Btn("Destek iste", BtnKind.Primary, "send")
            { Bounds = new Rectangle(SUP.X + 18, SUP.Y + 114, SUP.Width - 36, 44) };
            btnSupport.Click += (s, e) => RequestSupport();
            Controls.Add(btnSupport);
            // Shares the support button's bounds; UpdateUi never shows both, and in the "session"
            // state it shows neither.
            btnCancelReq = new Btn("Talebi iptal et", BtnKind.Secondary, "close")
            { Bounds = new Rectangle(SUP.X + 18, SUP.Y + 114, SUP.Width - 36, 44), Visible = false };
            // Only asks the relay to cancel; the outcome comes back through SupportState and
            // StateChanged, which refresh the UI.
            btnCancelReq.Click += (s, e) => relay.CancelSupport();
            Controls.Add(btnCancelReq);

            // Relay callbacks may run on the relay's own thread, so each is posted to the UI
            // thread; BeginInvoke throws when the window has no handle, and the empty catch keeps
            // a late event from failing inside the relay.
            relay.StateChanged += () => { try { BeginInvoke((Action)OnRelayState); } catch { } };
            relay.Incoming += (sid, token, fromId, fromName) =>
            { try { BeginInvoke((Action)(() => HandleIncoming(sid, token, fromId, fromName))); } catch { } };
            relay.FirmChanged += () => { try { BeginInvoke((Action)OnFirm); } catch { } };
            Updater.Status += st => { try { BeginInvoke((Action)(() => toast.Show(st, "download"))); } catch { } };
            // Runs before the updater ends the process: hides the tray icon so no stale icon
            // remains, then stops the relay; each step has its own try so a failure in the first
            // does not skip the second.
            Updater.BeforeExit = () =>
            {
                try { if (tray != null) tray.Visible = false; } catch { }
                try { relay.Stop(); } catch { }
            };
            relay.SupportState += (st, by, reason) =>
            { try { BeginInvoke((Action)(() => OnSupportState(st, by, reason))); } catch { } };

            // linkRect is only set during OnPaint, so before the first paint it is empty and the
            // hover cursor and click do nothing.
            MouseMove += (s, e) => Cursor = linkRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            MouseClick += (s, e) => { if (linkRect.Contains(e.Location)) N.OpenUrl("https://yardim.example/"); };
            // Adres kartına çift tıklamak adresi kopyalar.
            MouseDoubleClick += (s, e) => { if (CARD.Contains(e.Location)) CopyId(); };

            // Sets the initial visibility and labels before the window is first shown.
            UpdateUi();
        }

        // --- bileşenler -------------------------------------------------------------------------
        private readonly Btn btnCopy, btnSupport, btnCancelReq, btnAdmin;
        private readonly Field inNote;
        private readonly WinBtn bMin, bClose;
        private readonly ToolIcon bSet;
        private readonly Toaster toast;
        /// <summary>
        /// Stays null unless BuildTray is called; every use checks for null first.
        /// </summary>
        private NotifyIcon tray;
        // Birden fazla uzman eş zamanlı bağlanabilir; her uzmanın kendi oturumu vardır.
        private readonly System.Collections.Generic.List<HostSession> sessions =
            new System.Collections.Generic.List<HostSession>();
        /// <summary>
        /// Display name of the most recently connected expert, shown in the status badge; cleared
        /// whenever the sessions list becomes empty.
        /// </summary>
        private string sessionWho;
        /// <summary>
        /// Makes the manual-download toast appear at most once for this window.
        /// </summary>
        private bool updateShown;
        /// <summary>
        /// Re-evaluated on every read, so it reflects elevation of the current process as well as
        /// agent mode.
        /// </summary>
        private bool Admin { get { return agent || N.IsElevated(); } }

        /// <summary>
        /// Uses the executable's own icon, falling back to the generic application icon if
        /// extraction throws; the tooltip text set here is later overwritten by UpdateUi with the
        /// current address.
        /// </summary>
        public void BuildTray()
        {
            tray = new NotifyIcon();
            try { tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { tray.Icon = SystemIcons.Application; }
            tray.Text = "CalroZo Hızlı Destek";
            var menu = Menus.Create();
            Menus.Add(menu, "Hızlı Destek'i aç", "monitor", () => ShowMain(), false);
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowMain();
            tray.Visible = true;
        }
        /// <summary>
        /// Show is needed after OnFormClosing hid the window in agent mode; RestoreWindow and
        /// Activate then bring a minimised or background window to the front.
        /// </summary>
        public void ShowMain()
        {
            if (!Visible) Show();
            RestoreWindow();
            Activate();
        }
        private void CopyId()
        {
            // Before the relay has assigned an id there is nothing to copy, so the user gets a
            // wait message instead.
            if (string.IsNullOrEmpty(relay.Id)) { toast.Show("Adres henüz alınmadı, lütfen bekleyin.", "clock"); return; }
            // Clipboard.SetText throws when another process holds the clipboard; that case ends in
            // the warning toast.
            try { Clipboard.SetText(K.FormatId(relay.Id)); toast.Show("Adres panoya kopyalandı.", "check"); }
            catch { toast.Show("Panoya kopyalanamadı.", "warn"); }
        }

        /// <summary>
        /// Called on every relay state change; update handling only starts once the relay is online
        /// and announces a version.
        /// </summary>
        private void OnRelayState()
        {
            UpdateUi(); Invalidate();
            if (relay.Online && !string.IsNullOrEmpty(relay.UpdateVersion))
            {
                // With a hash, Updater.Check receives a predicate that is true only while no
                // session is connected and no elevation is in progress, read under the sessions
                // lock; without a hash the user is only told once to download it manually.
                if (!string.IsNullOrEmpty(relay.UpdateSha))
                    Updater.Check(relay, agent ? Updater.Mode.QsAgent : Updater.Mode.QsPortable,
                        () => { lock (sessions) return sessions.Count == 0 && !elevating; });
                else if (!updateShown) { updateShown = true; toast.Show("Yeni sürüm " + relay.UpdateVersion + " yayında — sitemizden indirebilirsiniz.", "download"); }
            }
        }
        /// <summary>
        /// Reloads the firm logo only when the announced hash differs from the one last loaded,
        /// then always refreshes layout and paint because the firm name or code may have changed
        /// too.
        /// </summary>
        private void OnFirm()
        {
            var h = relay.FirmLogoHash;
            if (h != logoHash)
            {
                var path = relay.LogoPath;
                // A new non-empty hash with no file yet leaves logo and logoHash untouched, so a
                // later FirmChanged with a path retries; for example hash "a" → "b" with path null
                // keeps "a", and the next event with a path loads "b". An empty hash clears the
                // logo.
                if (path != null || string.IsNullOrEmpty(h))
                {
                    var old = logo; logo = null;
                    logoHash = string.IsNullOrEmpty(h) ? null : h;
                    if (path != null)
                        try { using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path))) using (var img = Image.FromStream(ms)) logo = new Bitmap(img); }
                        catch (Exception ex) { Log.E("", ex); }
                    // The previous image is disposed only after logo has been replaced, so
                    // painting never sees a disposed bitmap.
                    if (old != null) old.Dispose();
                }
            }
            UpdateUi(); Invalidate();
        }

        private Image logo;
        private string logoHash;

        // Destek talebi — kullanıcının adı ve isteğe bağlı not, firmanın destek ekibine gönderilir.
        private void RequestSupport()
        {
            // Without a firm code the request cannot be routed, so settings are opened instead;
            // offline requests are refused rather than queued.
            if (string.IsNullOrEmpty(relay.FirmActiveCode)) { toast.Show("Önce Ayarlar'dan destek firmanızın kodunu girin.", "key"); OpenSettings(); return; }
            if (!relay.Online) { toast.Show("Sunucuya bağlanılıyor, lütfen biraz sonra deneyin.", "clock"); return; }
            relay.SendSupport(UserName(), (inNote.Box.Text ?? "").Trim());
            // The button stays disabled until OnSupportState re-enables it after the relay
            // answers.
            btnSupport.Enabled = false; btnSupport.Text = "Gönderiliyor…";
        }

        /// <summary>
        /// Returns the name of the person at the machine, or an empty string if anything fails.
        /// </summary>
        private static string UserName()
        {
            try
            {
                // Under the SYSTEM account Environment.UserName would give the service identity,
                // so the console session's user is used; "DOMAIN\name" becomes "name", and a name
                // without a backslash is returned as is.
                if (N.IsSystem())
                {
                    // Hizmet kimliğiyle çalışırken ad, etkin konsol oturumundaki kullanıcıdan alınır.
                    string su = N.SessionUser(N.WTSGetActiveConsoleSessionId());
                    if (su != null) { int b0 = su.IndexOf('\\'); return b0 >= 0 ? su.Substring(b0 + 1) : su; }
                    return string.Empty;
                }
                return Environment.UserName;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Re-enables the support button for every answer, then UpdateUi hides it again if the new
        /// state is live; "rate" is the only error reason with its own message.
        /// </summary>
        private void OnSupportState(string st, string by, string reason)
        {
            btnSupport.Enabled = true; btnSupport.Text = "Destek iste";
            if (st == "error") toast.Show(reason == "rate" ? "Çok fazla talep gönderildi, lütfen biraz bekleyin." : "Firma kodu geçersiz ya da firmanın lisansı etkin değil.", "warn");
            else if (st == "taken") toast.Show((string.IsNullOrEmpty(by) ? "Destek ekibi" : by) + " talebinizle ilgileniyor.", "user");
            else if (st == "closed") toast.Show("Destek talebiniz kapatıldı.", "info");
            else if (st == "done") { toast.Show("Destek talebiniz tamamlandı.", "check"); inNote.Box.Text = string.Empty; }
            UpdateUi(); Invalidate();
        }
        /// <summary>
        /// A null state counts as "none". For "waiting" or "taken" the note and support button are
        /// hidden and the cancel button shown; for "session" all three are hidden and OnPaint draws
        /// a note box in their place.
        /// </summary>
        private void UpdateUi()
        {
            bool hasFirm = !string.IsNullOrEmpty(relay.FirmActiveCode);
            string ss = relay.QsSupportState ?? "none";
            bool live = (ss == "waiting" || ss == "taken" || ss == "session");

            btnSupport.Visible = !live;
            btnCancelReq.Visible = live && ss != "session"; // oturumdayken iptal düğmesi gösterilmez
            inNote.Visible = !live;
            // Hidden while elevating so a second elevation cannot be started from the card.
            btnAdmin.Visible = !Admin && !elevating;
            btnSupport.Text = hasFirm ? "Destek iste" : "Firma kodunu gir";
            btnSupport.Icon = hasFirm ? "send" : "key";

            // Keeps the tray tooltip in step with the current address, or "bağlanıyor" before an
            // id exists.
            if (tray != null) tray.Text = "Hızlı Destek · " + (string.IsNullOrEmpty(relay.Id) ? "bağlanıyor" : K.FormatId(relay.Id));
        }

        /// <summary>
        /// Shows the settings dialog modally; afterwards the UI is refreshed because the firm code
        /// or unattended setting it changes are read by UpdateUi and OnPaint.
        /// </summary>
        private void OpenSettings()
        {
            using (var dlg = new QsSettingsDialog(cfg, agent, relay))
            {
                // The dialog is closed first and Elevate is posted, so elevation starts only after
                // ShowDialog has returned and the dialog has been disposed.
                dlg.OnElevate = () => { dlg.Close(); BeginInvoke((Action)(() => Elevate(null))); };
                dlg.OnUninstall = () =>
                {
                    // Kaldırıcıyı ayrı bir süreç olarak başlatır.
                    try
                    {
                        // The uninstaller is this same executable started with --qs-uninstall,
                        // without a shell and without a console window.
                        var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--qs-uninstall")
                        { UseShellExecute = false, CreateNoWindow = true };
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception ex) { Log.E("", ex); }
                };
                dlg.ShowDialog(this);
            }
            UpdateUi(); Invalidate();
        }

        // "Yönetici izinlerini etkinleştir" — hizmet UAC onayıyla kurulur; mevcut oturumlar devir
        // dosyasıyla yükseltilmiş sürece taşınır. Hizmet başlatılamazsa bu pencerede devam edilir.
        private bool elevating;
        /// <summary>
        /// Runs on the UI thread; requester is the remote session that asked, or null for a local
        /// click. An already elevated process only answers the requester, and a second call during
        /// an elevation is ignored.
        /// </summary>
        private void Elevate(HostSession requester)
        {
            if (Admin) { if (requester != null) requester.SendElevateState("ok", "already"); return; }
            if (elevating) return;
            elevating = true;
            UpdateUi(); Invalidate();
            System.Collections.Generic.List<HostSession> live;
            // The session list is copied under the lock so the background thread works on a fixed
            // set even if sessions join or end meanwhile.
            lock (sessions) live = new System.Collections.Generic.List<HostSession>(sessions);
            new Thread(() =>
            {
                // Any exception while writing the handoff or launching the installer becomes rc =
                // −2, which ends in the "failed"/"install" reply.
                int rc; string hoPath = null;
                try
                {
                    hoPath = Elevation.WriteHandoff(cfg, live);
                    // Waits for the elevated install with a 120000 ms (two-minute) limit; rc 0
                    // counts as success and −1 as a declined UAC prompt.
                    rc = Elevation.RunElevated(Application.ExecutablePath,
                        "--qs-install --handoff \"" + hoPath + "\"", 120000);
                }
                catch (Exception ex) { Log.E("", ex); rc = -2; }
                // Success path order: each expert is told to reconnect, 400 ms passes, the
                // sessions are halted, and the relay is stopped before the agent is signalled with
                // a 25000 ms limit.
                if (rc == 0)
                {
                    Log.W("yönetici iznine geçildi — oturumlar hizmete devrediliyor");
                    foreach (var hs in live) hs.SendReconnect(6000);
                    Thread.Sleep(400);
                    foreach (var hs in live) try { hs.Halt(); } catch { }
                    try { relay.Stop(); } catch { }
                    if (QsApp.SignalAgent(25000))
                    {
                        // elevating stays true from here, so the update predicate keeps refusing
                        // and OnFormClosing skips the confirmation as the process exits.
                        try { BeginInvoke((Action)(() => { Visible = false; Application.Exit(); })); } catch { }
                        return;
                    }
                    // Hizmet başlatılamadı: sorun bildirilir ve bu pencerede çalışmaya devam edilir.
                    Log.W("hizmet ajanı açılmadı — taşınabilir kipte devam");
                    // Reports the failure with the service's running state and the three
                    // machine-level log files.
                    Diag.Event(
                        "qs-ajan-acilmadi",
                        "hizmet çalışıyor=" + Sh.ServiceRunning(QsInstall.SVC),
                        new string[]
                        {
                            System.IO.Path.Combine(Paths.MachineDir, "hizmet.log"),
                            System.IO.Path.Combine(Paths.MachineDir, "ajan.log"),
                            System.IO.Path.Combine(Paths.MachineDir, "kurulum.log")
                        });
                    // The relay is restarted so new connections can reach this window; the halted
                    // sessions are not resumed here.
                    try { relay.Start(); } catch { }
                    try { BeginInvoke((Action)(() => { elevating = false; UpdateUi(); Invalidate();
                        Confirm.Info(this, "Yönetici izinleri etkinleştirilemedi", "Hızlı Destek hizmeti kuruldu ancak başlatılamadı. Sorun bildirildi; destek ekibi inceleyecek. Hızlı Destek bu pencerede çalışmaya devam ediyor.", true); })); } catch { }
                    return;
                }
                // The handoff file is deleted only on this failure path; on success it is left for
                // the elevated process.
                if (hoPath != null) try { System.IO.File.Delete(hoPath); } catch { } // başarısız — devir dosyası silinir
                // Every session in the snapshot is told the result, not just the requester: rc −1
                // gives "denied"/"uac", any other failure "failed"/"install".
                foreach (var hs in live) hs.SendElevateState(rc == -1 ? "denied" : "failed", rc == -1 ? "uac" : "install");
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        elevating = false; UpdateUi(); Invalidate();
                        toast.Show(rc == -1 ? "Yönetici onayı verilmedi." : "Yönetici izinleri etkinleştirilemedi.", "warn");
                    }));
                }
                catch { }
            })
            { IsBackground = true, Name = "yukselt" }.Start();
        }

        /// <summary>
        /// True only when the current input desktop is named "Default"; the lock, sign-in and UAC
        /// screens use other desktops, and any failure to open or read it also gives false.
        /// </summary>
        private static bool DesktopVisible()
        {
            try
            {
                IntPtr d = N.OpenInputDesktop(0, false, 1u);
                if (d == IntPtr.Zero) return false;
                bool def = string.Equals(N.DesktopName(d), "Default", StringComparison.OrdinalIgnoreCase);
                N.CloseDesktop(d); return def;
            }
            catch { return false; }
        }

        /// <summary>
        /// Each incoming connection gets its own background thread, which blocks in hs.Run until
        /// the session ends and then cleans up in finally.
        /// </summary>
        private void HandleIncoming(string sid, string token, string fromId, string fromName)
        {
            new Thread(() =>
            {
                System.Net.Sockets.TcpClient tc = null; HostSession hs = null;
                try
                {
                    var stream = Net.JoinSession(sid, token, out tc);
                    // In agent mode settings are read afresh for each session; otherwise the
                    // window's own instance is shared.
                    var live = agent ? Settings.Reload(cfg) : cfg;
                    hs = new HostSession(stream, live, fromId, fromName) { ServiceMode = agent };
                    // mine is the session the closures below refer to.
                    var mine = hs;
                    // Called on the session thread; Invoke blocks it until the user answers, so no
                    // control is granted before consent. An exception while showing the dialog
                    // counts as a refusal.
                    hs.ConsentPrompt = (who, unatt) =>
                    {
                        // The agent cannot show a dialog over the lock, sign-in or UAC screen, so
                        // it refuses with reason "locked" for the expert to see.
                        if (agent && !DesktopVisible())
                        {
                            // Kilit/giriş/UAC ekranında onay göstermek mümkün değil — uzmana
                            // sebebi bildir.
                            Log.W("onay istenemedi: kilit/giriş/UAC ekranı (" + who + ")");
                            mine.ConsentDenyReason = "locked";
                            return false;
                        }
                        bool ok = false;
                        try
                        {
                            Invoke((Action)(() =>
                            {
                                using (var dlg = new ConsentForm(who, true))
                                {
                                    // A hidden window cannot own the dialog, so it is shown
                                    // unowned when the agent window is in the tray.
                                    ok = (Visible ? dlg.ShowDialog(this) : dlg.ShowDialog()) == DialogResult.OK;
                                    mine.AllowControl = dlg.AllowControl;
                                }
                            }));
                        }
                        catch (Exception ex) { Log.E("", ex); }
                        return ok;
                    };
                    // Yönetici iznini müşteri kendi onaylar; "Evet" Windows'un kendi yükseltme
                    // onayına (UAC) gider, red uzmana bildirilir.
                    hs.OnElevateRequest = agent ? null : (Action<HostSession>)(h =>
                    {
                        bool yes = false;
                        try
                        {
                            Invoke((Action)(() =>
                            {
                                ShowMain();
                                yes = Confirm.Ask(this, "Yönetici izni isteniyor",
                                    (fromName ?? "Destek uzmanı") + ", kurulum programlarında ve "
                                    + "Windows onay ekranlarında işlem yapabilmek için yönetici "
                                    + "izni istiyor. Bağlantı birkaç saniye kopup kendiliğinden "
                                    + "geri gelir. Çıkacak Windows onayında \"Evet\"i seçin.",
                                    "İzin ver", false);
                            }));
                        }
                        catch { }
                        if (!yes) { h.SendElevateState("denied", "user"); return; }
                        try { BeginInvoke((Action)(() => Elevate(h))); } catch { }
                    });
                    SessionBar bar = null;
                    // The session bar is created through Invoke so it belongs to the UI thread and
                    // exists before any chat or status callback can use it.
                    Invoke((Action)(() =>
                    {
                        bar = new SessionBar(fromName ?? K.FormatId(fromId));
                        bar.OnEnd = () => mine.Stop();
                        bar.OnSend = t => mine.SendChat(t);
                    }));
                    hs.OnChat = t =>
                    {
                        try
                        {
                            BeginInvoke((Action)(() =>
                            {
                                // The bar may already be closed by the time a late chat message is
                                // posted.
                                if (bar != null && !bar.IsDisposed) bar.AddIncoming(t);
                            }));
                        }
                        catch { }
                    };
                    hs.OnLeaveMessage = t =>
                    {
                        try { BeginInvoke((Action)(() => new LeftMessageForm(fromName ?? K.FormatId(fromId), t).Show())); } catch { }
                    };
                    // Only the "bagli" status adds the session to the list, so sessions waiting
                    // for consent do not count as connected for the badge, update gate or close
                    // prompt.
                    hs.OnStatus = (st, det) =>
                    {
                        Log.W("oturum " + st + " " + det);
                        if (st != "bagli") return;
                        try
                        {
                            BeginInvoke((Action)(() =>
                            {
                                lock (sessions) sessions.Add(mine);
                                sessionWho = fromName ?? K.FormatId(fromId);
                                Invalidate(); bar.ShowBar();
                            }));
                        }
                        catch { }
                    };
                    // Removes the session and closes its bar; finally below repeats the removal,
                    // which is harmless because List.Remove of an absent item does nothing.
                    hs.OnEnded = () =>
                    {
                        try
                        {
                            BeginInvoke((Action)(() =>
                            {
                                lock (sessions) sessions.Remove(mine);
                                if (sessions.Count == 0) sessionWho = null;
                                Invalidate();
                                if (bar != null && !bar.IsDisposed) bar.Close();
                            }));
                        }
                        catch { }
                    };
                    hs.Run();      // oturum bitene kadar burada çalışır
                }
                catch (Exception ex) { Log.E("", ex); }
                finally
                {
                    // Also runs when joining or the session throws, so a session that never raised
                    // OnEnded is still taken off the list.
                    try { if (tc != null) tc.Close(); } catch { }
                    if (hs != null) try
                    {
                        BeginInvoke((Action)(() =>
                        {
                            lock (sessions) sessions.Remove(hs);
                            if (sessions.Count == 0) sessionWho = null;
                            Invalidate();
                        }));
                    }
                    catch { }
                }
            })
            { IsBackground = true, Name = "oturum" }.Start();
        }

        /// <summary>
        /// In agent mode a user close only hides the window and leaves the relay listening; other
        /// close reasons, such as Application.Exit, fall through to a real close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (agent && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; Hide();   // arka planda kalır; bağlantı bekler
                if (tray != null) tray.ShowBalloonTip(3000, "Hızlı Destek çalışıyor", "Bağlantı almaya arka planda devam ediyor. Açmak için simgeye çift tıklayın.", ToolTipIcon.Info);
                return;
            }
            int pc; lock (sessions) pc = sessions.Count;
            // The confirmation appears only for a user close with connected sessions and no
            // elevation running; declining keeps the window open.
            if (pc > 0 && e.CloseReason == CloseReason.UserClosing && !elevating
                && !Confirm.Ask(this, "Oturum sürüyor", "Uzak destek oturumu devam ediyor. Kapatırsanız bağlantı sonlanır.", "Kapat ve bitir", true))
            { e.Cancel = true; return; }
            // Stop is called on a copied array so session callbacks that change the list cannot
            // disturb the loop.
            HostSession[] all; lock (sessions) all = sessions.ToArray();
            foreach (var hs in all) { try { hs.Stop(); } catch { } }
            if (tray != null) tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Vertical layout: the address card spans y 188–338 and so overlaps the 236 px brand band,
        /// the admin card 352–414, the support card 428–600, and the footer rule is drawn at 612.
        /// </summary>
        private static readonly Rectangle CARD = new Rectangle(20, 188, 400, 150);
        private static readonly Rectangle ADMIN = new Rectangle(20, 352, 400, 62);
        private static readonly Rectangle SUP = new Rectangle(20, 428, 400, 172);
        private Rectangle linkRect;

        /// <summary>
        /// Paints the whole window from relay, settings and session state, and records linkRect for
        /// the mouse handlers.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Hq(g);
            // Marka bantı
            var hero = new RectangleF(0, 0, W, HEAD);
            using (var hb = Theme.BrandBrush(hero, 125)) g.FillRectangle(hb, hero);
            using (var sb = new SolidBrush(Color.FromArgb(22, Color.White)))
            { g.FillEllipse(sb, 270, -90, 280, 280); g.FillEllipse(sb, -90, 130, 200, 200); }
            Theme.DrawLogo(g, new RectangleF(20, 13, 28, 28));
            Theme.DrawWordmark(g, 56, 17, Color.White, 11.5f, Color.FromArgb(215, Color.White));

            bool hasFirm = !string.IsNullOrEmpty(relay.FirmActiveCode);
            if (hasFirm)
            {
                // Firma logosu + destek sağlayıcı başlığı.
                float lh = 44, lw = 44;
                // The logo is scaled to 44 px high with width in proportion, capped at 200 px; for
                // example 300×100 gives 132×44, while 600×100 would be 264 wide and becomes
                // 200×33.3.
                if (logo != null) { lw = logo.Width * (lh / logo.Height); if (lw > 200) { lw = 200; lh = logo.Height * (lw / logo.Width); } }
                var pill = new RectangleF(20, 54, lw + 20, 64);
                Theme.Shadow(g, pill, 14, 8, 40, 3);
                Theme.FillRound(g, pill, 14, Color.White);
                if (logo != null) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(logo, pill.X + 10, pill.Y + (pill.Height - lh) / 2, lw, lh); }
                else Icons.Draw(g, "user", new RectangleF(pill.X + (pill.Width - 28) / 2, pill.Y + 18, 28, 28), Theme.Accent, 2f);
                // The firm name fills the space right of the pill; with a 132 px logo the pill
                // ends at x 172, so tx = 186 and tw = 440 − 186 − 20 = 234, which keeps the larger
                // 12.5 pt font.
                float tx = pill.Right + 14, tw = W - tx - 20;
                Theme.Text0(g, "DESTEK SAĞLAYICINIZ", Theme.S(7.8f), Color.FromArgb(210, Color.White), tx, pill.Y + 6);
                Theme.TextWrap(g, relay.FirmName ?? "", Theme.S(tw < 150 ? 11f : 12.5f), Color.White, new RectangleF(tx, pill.Y + 22, tw, 44));
                Theme.TextIn(g, "Adresinizi paylaşın ya da aşağıdan destek isteyin.",
                    Theme.F(9.2f, FontStyle.Regular), Color.FromArgb(225, Color.White),
                    new RectangleF(20, 130, W - 40, 40), StringAlignment.Near, StringAlignment.Center, true);
            }
            else
            {
                Theme.Pill(g, 20, 60, "ÜCRETSİZ HIZLI DESTEK", Color.White, Color.FromArgb(46, Color.White), false, 24);
                Theme.TextIn(g, "Destek almak için adresinizi paylaşın",
                    Theme.F(15.5f, FontStyle.Bold), Color.White, new RectangleF(20, 94, W - 40, 32),
                    StringAlignment.Near, StringAlignment.Center, true);
                Theme.TextWrap(g, "Destek uzmanınız bu adresle bilgisayarınıza bağlantı isteği gönderir.",
                    Theme.F(9.6f, FontStyle.Regular), Color.FromArgb(225, Color.White), new RectangleF(20, 130, W - 40, 40));
            }

            // ---- Adres kartı ----
            Theme.Shadow(g, CARD, 16, 14, 34, 6);
            Theme.FillRound(g, CARD, 16, Theme.Card);
            Theme.Text0(g, "BU BİLGİSAYARIN ADRESİ", Theme.S(8.2f), Theme.Muted, CARD.X + 22, CARD.Y + 18);
            if (cfg.UnattendedEnabled)
                Theme.Pill(g, CARD.Right - 22 - 108, CARD.Y + 12, "Parola tanımlı", Theme.AccentDark, Theme.AccentSoft, false, 22);
            // A dash placeholder in the muted colour is shown until the relay assigns an id.
            string code = string.IsNullOrEmpty(relay.Id) ? "— — —" : K.FormatId(relay.Id);
            Theme.TextIn(g, code, Theme.Mono(25f, FontStyle.Bold), string.IsNullOrEmpty(relay.Id) ? Theme.Subtle : Theme.Text,
                new RectangleF(CARD.X + 18, CARD.Y + 36, CARD.Width - 36, 50), StringAlignment.Near, StringAlignment.Center);
            string status; Color sc, sf;
            int sessionCount; lock (sessions) sessionCount = sessions.Count;
            // Badge priority: connected expert, then online, then a recorded connection error,
            // then connecting.
            if (sessionCount > 0) { status = (sessionWho ?? "Uzman") + " bağlı"; sc = Theme.AccentDark; sf = Theme.AccentSoft; }
            else if (relay.Online) { status = "Hazır · bağlantı bekleniyor"; sc = Theme.Online; sf = Theme.OnlineSoft; }
            else if (!string.IsNullOrEmpty(relay.LastError)) { status = "Bağlanılamadı · deneniyor"; sc = Theme.Danger; sf = Theme.DangerSoft; }
            else { status = "Bağlanıyor…"; sc = Theme.Warn; sf = Theme.WarnSoft; }
            // Durum rozeti, Kopyala düğmesinin alanına taşmasın diye kırpılır.
            int actW = CARD.Width - 44 - 134;
            // The badge may be at most 400 − 44 − 134 = 222 px wide, from x 42 to 264, which stops
            // 10 px short of the Copy button at 274.
            using (var clip = new Region(new RectangleF(CARD.X + 22, CARD.Y + 96, actW, 40)))
            {
                var prev = g.Clip; g.Clip = clip;
                Theme.Pill(g, CARD.X + 22, CARD.Y + 102, status, sc, sf, true, 26);
                // Graphics.Clip returns a copy, so the saved region is put back and then disposed.
                g.Clip = prev; prev.Dispose();
            }

            // Yönetici kartı
            Theme.FillRound(g, ADMIN, 14, Theme.Card);
            Theme.StrokeRound(g, ADMIN, 14, Theme.Line);
            bool admin = Admin;
            var la = new RectangleF(ADMIN.X + 14, ADMIN.Y + 14, 34, 34);
            Theme.FillRound(g, la, 10, admin ? Theme.OnlineSoft : Theme.WarnSoft);
            Icons.Draw(g, "shield", new RectangleF(la.X + 7, la.Y + 7, 20, 20), admin ? Theme.Online : Theme.Warn, 1.9f);
            // Text width leaves room for the button when it is visible: 400 − 62 − 140 = 198 px,
            // or 324 px without it.
            float actw = ADMIN.Width - 62 - (btnAdmin.Visible ? 140 : 14);
            Theme.TextIn(g, admin ? "Yönetici izinleri etkin" : (elevating ? "Yönetici onayı bekleniyor…" : "Yönetici izinleri kapalı"),
                Theme.S(9.8f), Theme.Text, new RectangleF(ADMIN.X + 58, ADMIN.Y + 10, actw, 22), StringAlignment.Near, StringAlignment.Center, true);
            Theme.TextIn(g, admin ? (agent ? (QsInstall.AutoStart ? "Bilgisayar açılınca hazır · UAC ekranları yönetilebilir" : "UAC ekranları ve kurulumlar yönetilebilir") : "UAC ekranları ve kurulumlar yönetilebilir") : "Kurulum ve onay ekranları uzaktan yönetilemez",
                Theme.F(8.6f, FontStyle.Regular), Theme.Muted, new RectangleF(ADMIN.X + 58, ADMIN.Y + 31, actw, 20), StringAlignment.Near, StringAlignment.Center, true);

            // ---- Destek talebi kartı ----
            Theme.Shadow(g, SUP, 16, 10, 22, 4);
            Theme.FillRound(g, SUP, 16, Theme.Card);
            Theme.Text0(g, "DESTEK TALEBİ", Theme.S(8.2f), Theme.Muted, SUP.X + 18, SUP.Y + 16);
            string ss = relay.QsSupportState ?? "none";
            string sLine = ss == "waiting" ? "Talebiniz iletildi · destek ekibi bekleniyor"
                         : ss == "taken" ? ((string.IsNullOrEmpty(relay.QsSupportBy) ? "Destek ekibi" : relay.QsSupportBy) + " ilgileniyor")
                         : ss == "session" ? "Destek oturumu sürüyor"
                         : (hasFirm ? (relay.FirmName + " destek ekibinden yardım isteyin") : "Ayarlar'dan destek firmanızın kodunu girin");
            Theme.TextIn(g, sLine, Theme.S(9.6f),
                ss == "none" || ss == "done" || ss == "closed" || ss == "error" ? Theme.Text2 : Theme.AccentDark,
                new RectangleF(SUP.X + 18, SUP.Y + 30, SUP.Width - 36, 22), StringAlignment.Near, StringAlignment.Center, true);
            // In live states the painted box takes the hidden note field's exact bounds and shows
            // the submitted note in quotes, or a hint when no note was given.
            if (ss == "waiting" || ss == "taken" || ss == "session")
            {
                var note = new RectangleF(SUP.X + 18, SUP.Y + 58, SUP.Width - 36, 46);
                Theme.FillRound(g, note, 12, Theme.AccentSoft);
                Icons.Draw(g, ss == "session" ? "monitor" : "clock",
                    new RectangleF(note.X + 14, note.Y + 13, 20, 20), Theme.AccentDark, 1.9f);
                Theme.TextIn(g, string.IsNullOrEmpty(inNote.Box.Text)
                        ? "Bilgisayarınızı açık tutun; uzman bağlanınca onay penceresi çıkar."
                        : "“" + inNote.Box.Text + "”",
                    Theme.F(9f, FontStyle.Regular), Theme.AccentDark,
                    new RectangleF(note.X + 44, note.Y, note.Width - 54, note.Height),
                    StringAlignment.Near, StringAlignment.Center, true);
            }

            // ---- Alt bilgi ----
            float fy = 612;
            using (var p = new Pen(Theme.Line)) g.DrawLine(p, 20, fy, W - 20, fy);
            Icons.Draw(g, "lock", new RectangleF(20, fy + 16, 18, 18), Theme.Accent, 1.8f);
            Theme.TextIn(g, cfg.UnattendedEnabled ? "Parola ya da onayınız olmadan kimse bağlanamaz." : "Onayınız olmadan kimse bağlanamaz.",
                Theme.F(8.6f, FontStyle.Regular), Theme.Muted, new RectangleF(46, fy + 12, W - 66, 26), StringAlignment.Near, StringAlignment.Center, true);
            var fl = Theme.S(8.8f); string link = "Başka bilgisayarlara bağlanmak için CalroZo  →";
            var lm = Theme.Measure(g, link, fl);
            // The link's hit area is its measured width plus 4 px and 22 px high, rebuilt on every
            // paint.
            linkRect = new Rectangle(46, (int)fy + 40, (int)lm.Width + 4, 22);
            Theme.Text0(g, link, fl, Theme.Accent, 46, fy + 43);
            Theme.TextIn(g, "v" + K.VERSION, Theme.F(8f, FontStyle.Regular), Theme.Subtle, new RectangleF(W - 80, fy + 43, 60, 18), StringAlignment.Far, StringAlignment.Center, true);

            // A one-pixel border drawn inside the client area, ending at W − 1 and H − 1.
            using (var p = new Pen(Theme.LineStrong)) g.DrawRectangle(p, 0, 0, W - 1, H - 1);
        }
    }
}
