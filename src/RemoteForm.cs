/*
 * Shows one remote desktop session in a Windows Forms window: RemoteForm wraps a ViewerSession
 * with a toolbar, a chat box and a ScreenView, and ScreenView draws the session's current frame
 * and turns mouse actions into encoded input messages. Session events arrive off the UI thread, so
 * each handler posts its work with BeginInvoke, and bursts of frame updates collapse into one
 * pending repaint. Keys go from the form's KeyDown, KeyUp and KeyPress handlers to the session as
 * key or character events, while Alt+Enter toggles fullscreen locally. Closing runs through the
 * closing and connected flags: a user close while connected is cancelled and sent to a leave
 * dialog, and any close that passes that check stops the session and closes the file manager
 * window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo
{
    /// <summary>Uzaktan bağlantı penceresi: ekran + araç çubuğu + kapatma onayı.</summary>
    public class RemoteForm : Form
    {
        readonly ViewerSession vs;
        readonly string title;

        ScreenView view;
        Panel toolbar;
        Label lblInfo;
        /// <summary>
        /// Border, window state and bounds are saved on entering fullscreen and restored on
        /// leaving; they only hold meaningful values while fullscreen is true.
        /// </summary>
        bool fullscreen;
        FormBorderStyle prevBorder;
        FormWindowState prevState;
        Rectangle prevBounds;
        ChatBox chat;
        /// <summary>
        /// This is 1 while a repaint is posted to the UI thread and has not run yet. The
        /// FrameUpdated handler sets it atomically so that a burst of frames posts only one
        /// Invalidate.
        /// </summary>
        int repaintQueued;
        /// <summary>
        /// Holds the last remote cursor position from CursorMoved and stays -1 until the first
        /// report; the same values are forwarded to the view.
        /// </summary>
        int remoteCursorX = -1;
        int remoteCursorY = -1;

        /// <summary>
        /// Scale factor for pixel sizes, set once in the constructor and used by P.
        /// </summary>
        public readonly float D = 1f;

        public RemoteForm(ViewerSession vs, string title)
        {
            this.vs = vs;
            this.title = title;
            this.Text = "CalroZo — " + title;
            try
            {
                // Reading Handle here creates the window handle early. The result is clamped to
                // 1..4, so 1.5 stays 1.5, 0.8 becomes 1 and 6 becomes 4; if the call throws, D
                // stays 1.
                D = Math.Max(1f, Math.Min(4f, N.WindowScale(this.Handle)));
            }
            catch
            {
                D = 1f;
            }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The default window size is 1280x800 scaled by D, kept at least 40 scaled pixels
            // inside the working area. At D = 1.5 on a 1920x1040 working area this gives min(1920,
            // 1860) x min(1200, 980) = 1860x980.
            Size = new Size(Math.Min(P(1280), wa.Width - P(40)), Math.Min(P(800), wa.Height - P(40)));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Ink;
            // KeyPreview lets the form's key handlers see keys before whichever child has focus,
            // so typing reaches the remote side even when the view or the toolbar is focused.
            KeyPreview = true;
            try
            {
                // Any failure to extract the executable's icon leaves the default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            // The toolbar is built first and added before the view, and the view is then brought
            // to front. This way the Fill-docked view takes only the space left under the
            // Top-docked bar.
            BuildToolbar();

            view = new ScreenView(vs) { Dock = DockStyle.Fill };
            Controls.Add(toolbar);
            Controls.Add(view);
            view.BringToFront();

            // The chat box starts hidden and sends typed text through the session. It sits above
            // the view in z-order, and the Resize handler re-pins it to the top right under the
            // toolbar only while it is visible.
            chat = new ChatBox(t => vs.SendChat(t), D) { Visible = false };
            Controls.Add(chat);
            chat.BringToFront();
            Resize += delegate
            {
                if (chat.Visible)
                {
                    chat.Location = new Point(ClientSize.Width - chat.Width - P(24), toolbar.Height + P(12));
                }
            };

            // This handler runs on the session's thread. Interlocked.Exchange returns the old
            // flag, so only the first frame after a repaint posts a BeginInvoke; later frames are
            // skipped until the UI thread clears the flag, and the next paint shows the newest
            // frame. If posting throws, for example before a handle exists, the flag is cleared so
            // later frames can try again.
            vs.FrameUpdated += delegate
            {
                if (System.Threading.Interlocked.Exchange(ref repaintQueued, 1) == 1)
                {
                    return;
                }
                try
                {
                    view.BeginInvoke(new Action(delegate
                    {
                        // The flag is cleared before Invalidate so that a frame arriving during
                        // the paint queues another repaint.
                        repaintQueued = 0;
                        view.Invalidate();
                    }));
                }
                catch
                {
                    repaintQueued = 0;
                }
            };

            // This runs off the UI thread; SetRemoteCursor does its own marshalling for the
            // redraw.
            vs.CursorMoved += delegate(int x, int y)
            {
                remoteCursorX = x;
                remoteCursorY = y;
                view.SetRemoteCursor(x, y);
            };
            // On connect the form is marked connected, which turns on the close prompt in
            // OnFormClosing and lets OpenFiles proceed. The status then shows control or view-only
            // mode plus an admin tag, e.g. "Uzaktan yönetim · yönetici" when both flags are set.
            // The elevation tool is shown only if the host is neither admin nor Android, and any
            // reconnect overlay is cleared.
            vs.Connected += delegate
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        connected = true;
                        bar.Connected = true;
                        bar.Status = (vs.ControlGranted ? "Uzaktan yönetim" : "Yalnız izleme")
                            + (vs.HostAdmin ? " · yönetici" : string.Empty);
                        toolElev.Visible = !vs.HostAdmin && !vs.AndroidHost;
                        bar.PerformLayout();
                        if (view.Overlay != null)
                        {
                            view.Overlay = null;
                            view.Invalidate();
                        }
                        bar.Invalidate();
                    }));
                }
                catch
                {
                }
            };
            // When on is true, the view is covered by a reconnect overlay showing attempt n. When
            // on is false, only the overlay is removed, and the status text is left for Connected
            // to reset. Nothing happens once the form is closing.
            vs.Reconnecting += delegate(bool on, int n)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (closing)
                        {
                            return;
                        }
                        if (on)
                        {
                            bar.Connected = false;
                            bar.Status = "Bağlantı koptu — yeniden bağlanılıyor…";
                            view.Overlay = "Bağlantı koptu, yeniden bağlanılıyor…";
                            view.OverlaySub = "Deneme " + n + " · ekran ve oturum ayarları korunuyor";
                        }
                        else
                        {
                            view.Overlay = null;
                        }
                        view.Invalidate();
                        bar.Invalidate();
                    }));
                }
                catch
                {
                }
            };
            // Elevation progress arrives off the UI thread and is handled by OnElevateState on it.
            vs.ElevateState += delegate(string st, string reason)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        OnElevateState(st, reason);
                    }));
                }
                catch
                {
                }
            };
            // A refusal arrives off the UI thread; OnDenied shows the reason and closes the form.
            vs.Denied += delegate(string r)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        OnDenied(r);
                    }));
                }
                catch
                {
                }
            };
            // An incoming message is added under the peer's title, and the box is opened through
            // ToggleChat so that it is also positioned and focused.
            vs.ChatReceived += delegate(string m)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        chat.Add(title, m);
                        if (!chat.Visible)
                        {
                            ToggleChat();
                        }
                    }));
                }
                catch
                {
                }
            };
            // Setting closing before Close makes OnFormClosing skip the leave prompt. The modal
            // notice keeps the window open until it is dismissed, and a repeated Ended, or one
            // after the user chose to close, does nothing.
            vs.Ended += delegate
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (!closing)
                        {
                            closing = true;
                            Info("Oturum sona erdi", "Uzak bilgisayarla bağlantı kapandı.");
                            Close();
                        }
                    }));
                }
                catch
                {
                }
            };
            // Mouse input encoded by the view goes to the session unchanged.
            view.InputEvent += delegate(byte[] ev) { vs.SendInput(ev); };

            // Every key down is sent as a raw key event unless CharKey says an Android host will
            // receive it as a character through KeyPress. Alt+Enter is still sent; HandleShortcut
            // only suppresses the KeyPress that would follow it.
            KeyDown += delegate(Object s, KeyEventArgs e)
            {
                if (!CharKey(e))
                {
                    SendKey(e.KeyCode, true, IsExtended(e.KeyCode));
                }
                e.SuppressKeyPress = HandleShortcut(e);
            };
            KeyUp += delegate(Object s, KeyEventArgs e)
            {
                if (!CharKey(e))
                {
                    SendKey(e.KeyCode, false, IsExtended(e.KeyCode));
                }
            };
            // This applies only to Android hosts with control: characters with code 32 and above
            // are sent as character events, which pairs with CharKey skipping those keys in
            // KeyDown and KeyUp.
            KeyPress += delegate(Object s, KeyPressEventArgs e)
            {
                if (vs.AndroidHost && vs.ControlGranted && e.KeyChar >= 32)
                {
                    vs.SendInput(Proto.CharEv(e.KeyChar));
                    e.Handled = true;
                }
            };
        }
        /// <summary>
        /// Scales a layout size by D and rounds to nearest, with ties to even; with D = 1.25, P(38)
        /// = round(47.5) = 48.
        /// </summary>
        int P(int v) { return (int)Math.Round(v * D); }

        /// <summary>
        /// Nothing happens before the connection is up. Hosts without HostFm get the one-way
        /// SendFile picker. Otherwise only one file manager is kept: an open one is restored and
        /// activated, and a new one is created through Unaware and stored in files so OnFormClosing
        /// can close it.
        /// </summary>
        void OpenFiles()
        {
            if (!connected)
            {
                return;
            }
            if (!vs.HostFm)
            {
                // Eski muhatap: çift bölmeli yönetici yok; tek yönlü gönderim kaldı.
                SendFile();
                return;
            }
            if (files != null && !files.IsDisposed)
            {
                files.RestoreWindow();
                files.Activate();
                return;
            }
            files = Unaware(delegate { return new FileManagerForm(vs, title); });
            files.Show();
        }

        /// <summary>
        /// A request is sent only when the host is not already admin; later status changes come
        /// through OnElevateState.
        /// </summary>
        void AskElevate()
        {
            if (vs.HostAdmin)
            {
                bar.Status = "Karşı tarafta yönetici izinleri zaten etkin";
                bar.Invalidate();
                return;
            }
            vs.RequestElevate();
            bar.Status = "Yönetici izni istendi — karşı tarafın onayı bekleniyor…";
            bar.Invalidate();
        }

        /// <summary>
        /// Maps state strings to status text. An unknown state leaves the text as it was but still
        /// repaints, and only "failed" also shows a modal warning. For "denied", the reason "uac"
        /// picks its own message and any other reason gets the refusal text.
        /// </summary>
        void OnElevateState(string st, string reason)
        {
            if (st == "asking")
            {
                bar.Status = "Karşı tarafa yönetici izni soruldu…";
            }
            else if (st == "denied")
            {
                bar.Status = reason == "uac" ? "Windows yönetici onayı verilmedi" : "Karşı taraf yönetici iznini reddetti";
            }
            else if (st == "failed")
            {
                bar.Status = "Yönetici izinleri etkinleştirilemedi";
                Info("Yönetici izni", "Karşı bilgisayarda yönetici izinleri etkinleştirilemedi. Bilgisayardaki kullanıcının yönetici hesabı olmalı ya da yönetici şifresi girilmeli.", true);
            }
            else if (st == "ok")
            {
                bar.Status = "Yönetici izinleri etkin";
            }
            bar.Invalidate();
        }

        /// <summary>
        /// This is the same object as toolbar, kept typed as RemoteBar for its Status, Connected
        /// and tool members.
        /// </summary>
        RemoteBar bar;
        /// <summary>
        /// Kept so that the Connected handler can show or hide the elevation tool.
        /// </summary>
        ToolIcon toolElev;
        /// <summary>
        /// Holds the single file manager window, or null before the first one is opened.
        /// </summary>
        FileManagerForm files;

        void BuildToolbar()
        {
            // Both toolbar and bar point at this bar, and the constructor adds toolbar to Controls
            // right after this method returns.
            toolbar = bar = new RemoteBar { D = D, Dock = DockStyle.Top, Height = P(60), Title = title };

            lblInfo = new Label { Visible = false };

            bar.AddTool("refresh", "Ekranı tazele", delegate { vs.RequestRefresh(); });
            bar.AddTool("keyboard", "Ctrl+Alt+Del gönder", delegate { SendCad(); });
            bar.AddTool("expand", "Tam ekran (Alt+Enter)", delegate { ToggleFull(); });
            bar.AddTool("folder", "Dosya aktarımı (iki bölmeli)", delegate { OpenFiles(); });
            toolElev = bar.AddTool("shield", "Yönetici izni iste (UAC ve kurulum pencereleri)", delegate { AskElevate(); });
            toolElev.Visible = false;  // Bağlanınca görünür; muhatap yöneticiyse gereksiz
            bar.AddTool("chat", "Sohbet", delegate { ToggleChat(); });

            // The selected index maps to a session quality value: index 1 gives 80, index 2 gives
            // 35, and index 0 or any other value gives 65.
            Segmented q = new Segmented { Dark = true, Items = new string[] { "Dengeli", "Kalite", "Hız" }, Size = new Size(P(228), P(38)) };
            q.Changed += delegate
            {
                vs.SetQuality(q.SelectedIndex == 1 ? 80 : (q.SelectedIndex == 2 ? 35 : 65));
            };
            bar.Quality = q;
            bar.Controls.Add(q);

            Btn disc = new Btn("Bağlantıyı kes", BtnKind.Danger, "power")
            {
                Size = new Size(P(156), P(38)), Font = Theme.S(9.5f), Radius = P(9)
            };
            // The disconnect button goes through AskLeave, the same path a user close takes. It
            // and the quality selector are both added to the bar's controls and assigned to its
            // Disconnect and Quality properties.
            disc.Click += delegate { AskLeave(); };
            bar.Disconnect = disc;
            bar.Controls.Add(disc);
        }

        /// <summary>Arrows and Tab are not used for focus here: they reach KeyDown/KeyUp and go to
        /// the remote side like every other key.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Masking with KeyCode lets Shift+Tab and arrows with modifiers through as well; every
            // other key keeps the default dialog handling.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down: case Keys.Tab:
                    return false;
                default:
                    return base.ProcessDialogKey(keyData);
            }
        }

        /// <summary>
        /// Marks the keys whose key events carry the extended flag: the Page, Home and End keys,
        /// the arrows, Insert, Delete, and the right-hand Ctrl and Alt. Every other key, including
        /// left Ctrl and Alt, goes without the flag.
        /// </summary>
        static bool IsExtended(Keys k)
        {
            switch (k)
            {
                case Keys.Prior: case Keys.Next: case Keys.End: case Keys.Home:
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down:
                case Keys.Insert: case Keys.Delete: case Keys.RControlKey: case Keys.RMenu:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Android muhatapta karakter üreten tuşlar KeyPress ile gönderilir; KeyDown/KeyUp'ta atlanır.</summary>
        bool CharKey(KeyEventArgs e)
        {
            // Non-Android hosts always get raw key events. Ctrl without Alt also returns false, so
            // shortcuts like Ctrl+A go as key events, while Ctrl with Alt (as AltGr reports)
            // counts as typing. Letters, digits, numpad digits and operators, space and the OEM
            // punctuation range are character keys. For example, on an Android host plain A
            // returns true and is sent only through KeyPress.
            if (!vs.AndroidHost)
            {
                return false;
            }
            if (e.Control && !e.Alt)
            {
                return false;
            }
            Keys k = e.KeyCode;
            if (k >= Keys.A && k <= Keys.Z)
            {
                return true;
            }
            if (k >= Keys.D0 && k <= Keys.D9)
            {
                return true;
            }
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9)
            {
                return true;
            }
            if (k == Keys.Space || k == Keys.Multiply || k == Keys.Add || k == Keys.Subtract || k == Keys.Decimal || k == Keys.Divide)
            {
                return true;
            }
            if (k >= Keys.Oem1 && k <= Keys.OemBackslash)
            {
                return true;
            }
            return k == Keys.OemBackslash;
        }
        void SendKey(Keys k, bool down, bool ext)
        {
            // Key events are dropped entirely in view-only sessions. The low 16 bits of Keys are
            // the key code without modifier flags, so Keys.A becomes 0x41; a zero code is not
            // sent.
            if (!vs.ControlGranted)
            {
                return;
            }
            int vk = (int)k & 0xFFFF;
            if (vk == 0)
            {
                return;
            }
            vs.SendInput(Proto.KeyEv(vk, down, ext));
        }

        /// <summary>Pencere kısayolları; yerel olarak işlenir.</summary>
        bool HandleShortcut(KeyEventArgs e)
        {
            // Returning true suppresses the KeyPress for the shortcut. The key down itself was
            // already sent by KeyDown.
            if (e.Alt && e.KeyCode == Keys.Return)
            {
                ToggleFull();
                return true;
            }
            return false;
        }

        void SendCad()
        {
            // View-only sessions get a warning instead. The sequence below presses Ctrl and Alt,
            // presses and releases Delete with the extended flag, and then releases Alt and Ctrl
            // in reverse order, so all three keys are held together on the remote side.
            if (!vs.ControlGranted)
            {
                Info("Yönetim izni yok", "Bu oturumda yalnız izleme izniniz var.", true);
                return;
            }
            vs.SendInput(Proto.KeyEv(0x11, true, false));   // Ctrl basılı
            vs.SendInput(Proto.KeyEv(0x12, true, false));   // Alt basılı
            vs.SendInput(Proto.KeyEv(0x2E, true, true));    // Del extended
            vs.SendInput(Proto.KeyEv(0x2E, false, true));
            vs.SendInput(Proto.KeyEv(0x12, false, false));
            vs.SendInput(Proto.KeyEv(0x11, false, false));
        }

        /// <summary>
        /// Used for hosts without the two-pane manager. The completion callback's status update is
        /// posted to the UI thread, and a null name shows the failure text.
        /// </summary>
        void SendFile()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Title = "Gönderilecek dosya" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                vs.SendFile(dlg.FileName, delegate(string name)
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            bar.Status = name != null ? "Gönderildi: " + name : "Dosya gönderilemedi";
                            bar.Invalidate();
                        }));
                    }
                    catch
                    {
                    }
                });
            }
        }

        void ToggleChat()
        {
            // Showing the box re-pins it under the toolbar at the right, because the Resize
            // handler does not move it while it is hidden; it is then raised and focused.
            chat.Visible = !chat.Visible;
            if (chat.Visible)
            {
                chat.Location = new Point(ClientSize.Width - chat.Width - P(24), toolbar.Height + P(12));
                chat.BringToFront();
                chat.Focus();
            }
        }

        void ToggleFull()
        {
            // Entering saves border, state and bounds. It then switches to Normal state before
            // changing Bounds, removes the border, covers the full monitor the window is on and
            // stays topmost. Leaving applies the saved bounds before the saved state, and both
            // branches end with a fresh layout and repaint.
            if (!fullscreen)
            {
                prevBorder = FormBorderStyle;
                prevState = WindowState;
                prevBounds = Bounds;
                // Pencerenin bulunduğu monitörün tam sınırı.
                Rectangle mb = Screen.FromControl(this).Bounds;
                SuspendLayout();
                if (WindowState != FormWindowState.Normal)
                {
                    WindowState = FormWindowState.Normal;
                }
                FormBorderStyle = FormBorderStyle.None;
                Bounds = mb;
                TopMost = true;
                fullscreen = true;
                ResumeLayout(true);
                toolbar.PerformLayout();
                view.Invalidate();
                toolbar.Invalidate();
            }
            else
            {
                SuspendLayout();
                TopMost = false;
                FormBorderStyle = prevBorder;
                Bounds = prevBounds;
                WindowState = prevState;
                fullscreen = false;
                ResumeLayout(true);
                toolbar.PerformLayout();
                view.Invalidate();
                toolbar.Invalidate();
            }
        }

        void OnDenied(string r)
        {
            // A "cancelled" reason closes without a notice; every other reason shows a modal
            // warning first. In both cases closing is set before Close so OnFormClosing does not
            // prompt. "protocol" and "closed" share one message, and unknown reasons get a generic
            // one.
            if (r == "cancelled")
            {
                closing = true;
                Close();
                return;
            }
            string msg =
                r == "password" ? "Gözetimsiz erişim şifresi hatalı." :
                r == "rejected" ? "Karşı taraf bağlantıyı reddetti." :
                r == "locked" ? "Karşı bilgisayar kilitli ya da oturum açık değil. Bağlanmak için gözetimsiz erişim şifresi tanımlanmalı." :
                r == "nounattended" ? "Karşı tarafta onaylayacak kullanıcı yok ve gözetimsiz erişim kapalı." :
                r == "resume" ? "Oturum süresi doldu; lütfen yeniden bağlanın." :
                r == "protocol" || r == "closed" ? "Uzak bilgisayarla bağlantı kurulamadı. Karşı taraftaki CalroZo'in güncel olduğundan emin olun." :
                "Uzak bilgisayar bağlantıyı kabul etmedi.";
            closing = true;
            Info("Bağlantı kurulamadı", msg, true);
            Close();
        }

        /// <summary>Pencereyi DPI-bilinçsiz bağlamda yaratır.</summary>
        static T Unaware<T>(Func<T> make) where T : Form
        {
            // The form is created and its handle forced while inside the context returned by
            // N.EnterDpiUnaware. The finally block passes that context to N.RestoreDpi even when
            // make or handle creation throws.
            IntPtr ctx = N.EnterDpiUnaware();
            try
            {
                T f = make();
                f.CreateControl();
                IntPtr h = f.Handle; // 96 DPI olarak yaratılsın
                return f;
            }
            finally
            {
                N.RestoreDpi(ctx);
            }
        }

        /// <summary>
        /// Reuses the Confirm dialog as a one-button notice: after construction it hides every
        /// secondary Btn found one level inside the dialog's top-level controls. warn switches the
        /// header icon and the danger header. The dialog is modal and is disposed when it returns.
        /// </summary>
        void Info(string title, string body, bool warn = false)
        {
            using (Confirm c = Unaware(() => new Confirm(title, body, "Tamam", false)))
            {
                c.HeadIcon = warn ? "warn" : "info";
                c.DangerHead = warn;
                foreach (Control grp in c.Controls)
                {
                    foreach (Control x in grp.Controls)
                    {
                        if (x is Btn && ((Btn)x).Kind == BtnKind.Secondary)
                        {
                            x.Visible = false;
                        }
                    }
                }
                c.ShowDialog(this);
            }
        }

        // ------------------------------------------------------------ Kapatma

        bool closing;
        /// <summary>
        /// closing is set on every path that ends the window, so OnFormClosing skips the prompt and
        /// repeated handlers do nothing. connected is set only by the Connected handler and is not
        /// cleared in this form.
        /// </summary>
        bool connected;

        void AskLeave()
        {
            // A second call while closing is ignored, and before any connection the form closes at
            // once. Otherwise the leave dialog gives 0 (cancel, also used when the result is not
            // OK), 1 (leave with a message) or any other value (leave now). With choice 1, an
            // empty message means staying. Otherwise the message is sent through the chat path
            // with true as the second argument, and Close runs from a 600 ms one-shot timer, so
            // Stop in OnFormClosing comes after that delay.
            if (closing)
            {
                return;
            }
            if (!connected)
            {
                closing = true;
                Close();
                return;
            }
            int choice;
            using (LeaveDialog d = Unaware(() => new LeaveDialog(title)))
            {
                d.StartPosition = FormStartPosition.CenterParent;
                choice = d.ShowDialog(this) == DialogResult.OK ? d.Choice : 0;
            }
            if (choice == 0)
            {
                return;
            }
            if (choice == 1)
            {
                string msg = null;
                using (LeaveMessageDialog m = Unaware(() => new LeaveMessageDialog(title)))
                {
                    if (m.ShowDialog(this) == DialogResult.OK)
                    {
                        msg = m.Message;
                    }
                }
                if (string.IsNullOrEmpty(msg))
                {
                    return;
                }
                vs.SendChat(msg, true);
                closing = true;
                bar.Status = "Mesaj gönderildi, çıkılıyor…";
                bar.Invalidate();
                Timer t = new Timer { Interval = 600 };
                t.Tick += delegate
                {
                    t.Stop();
                    t.Dispose();
                    Close();
                };
                t.Start();
                return;
            }
            closing = true;
            Close();
        }

        /// <summary>
        /// Closes without the prompt. A failure in Stop is ignored so that Close still runs, and
        /// OnFormClosing then calls Stop a second time.
        /// </summary>
        public void ForceClose()
        {
            closing = true;
            try
            {
                vs.Stop();
            }
            catch
            {
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close (title bar or Alt+F4) while connected and not already closing is
            // cancelled. It is handed to AskLeave through BeginInvoke, so the dialog opens after
            // this event returns. Every other close marks closing, stops the session and closes
            // any open file manager, ignoring errors from that window.
            if (!closing && connected && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                BeginInvoke(new Action(AskLeave));
                return;
            }
            closing = true;
            vs.Stop();
            if (files != null && !files.IsDisposed)
            {
                try
                {
                    files.Close();
                }
                catch
                {
                }
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>Uzak ekranı çizen ve giriş olaylarını (fare/klavye) yakalayan denetim. Pencere genişliğine göre yeniden ölçekler.</summary>
    public class ScreenView : Control
    {
        /// <summary>
        /// The session's Frame, FrameLock and ControlGranted drive painting, and the view reports
        /// its size to the session through SetView.
        /// </summary>
        readonly ViewerSession vs;
        /// <summary>
        /// Records where the frame was last drawn, in control pixels. MapTo reads it, so mouse
        /// mapping follows the last paint and stays empty until a frame has been drawn.
        /// </summary>
        Rectangle imgRect;
        /// <summary>
        /// One-shot debounce for size reports: each resize restarts it, and SetView is sent only
        /// after 300 ms without another resize.
        /// </summary>
        readonly Timer viewT;
        /// <summary>
        /// When Overlay is not null, a dimmed card with this text and OverlaySub is drawn over the
        /// frame; RemoteForm sets both.
        /// </summary>
        public string Overlay;
        public string OverlaySub;

        /// <summary>
        /// Start angle in degrees of the waiting arc, advanced by spinT.
        /// </summary>
        float spin;
        Timer spinT;
        // Muhatap imlecinin bağlantıyla gelen konumu.
        int rcx = -1;
        int rcy = -1;

        /// <summary>
        /// The first usable size is reported at once; every later size goes through viewT.
        /// </summary>
        bool firstView = true;

        public ScreenView(ViewerSession vs)
        {
            this.vs = vs;
            // User painting with double buffering and a redraw on every resize; OnPaint clears and
            // draws the whole control each time.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Ink;
            MouseMove += OnMove;
            MouseWheel += OnWheel;
            viewT = new Timer { Interval = 300 };
            viewT.Tick += delegate
            {
                viewT.Stop();
                vs.SetView(ClientSize.Width, ClientSize.Height);
            };
            Cursor = PointerCursor.Green;
        }

        /// <summary>
        /// Raised with encoded mouse messages; RemoteForm forwards them to the session.
        /// </summary>
        public event Action<byte[]> InputEvent;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A size under 50 pixels in either dimension, as when minimized, is neither reported
            // nor used up as the first immediate report.
            if (ClientSize.Width < 50 || ClientSize.Height < 50)
            {
                return;
            }
            if (firstView)
            {
                // İlk boyutu hemen bildir.
                firstView = false;
                vs.SetView(ClientSize.Width, ClientSize.Height);
            }
            else
            {
                viewT.Stop();
                viewT.Start();
            }
        }

        /// <summary>Bağlantı iş parçacığından gelen muhatap imleç konumu.</summary>
        public void SetRemoteCursor(int x, int y)
        {
            // Called from the connection thread: the fields are written directly and read later by
            // OnPaint. A repaint is posted only in view-only mode, because OnPaint draws the
            // cursor only when control is not granted.
            rcx = x;
            rcy = y;
            if (!vs.ControlGranted)
            {
                // İzleme modunda imleç burada çizildiğinden yeniden çiz.
                try
                {
                    BeginInvoke(new Action(delegate { Invalidate(); }));
                }
                catch
                {
                }
            }
        }

        /// <summary>Çerçeveyi büyütmeden denetime sığdıran dikdörtgeni hesaplar; fare eşlemesi için saklanır.</summary>
        void ComputeRect(Bitmap f)
        {
            // The scale is the smaller of the two fit ratios, capped at 1, and the image is
            // centred. A 2560x1440 frame in a 1280x800 control gives s = min(1, 0.5, 0.556) = 0.5,
            // a 1280x720 image at (0, 40). An 800x600 frame in the same control stays 800x600 at
            // (240, 100).
            if (f == null || f.Width == 0)
            {
                imgRect = Rectangle.Empty;
                return;
            }
            double sx = (double)Width / f.Width;
            double sy = (double)Height / f.Height;
            double s = Math.Min(1.0, Math.Min(sx, sy));
            int w = (int)(f.Width * s);
            int h = (int)(f.Height * s);
            imgRect = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }

        /// <summary>
        /// The frame is read and drawn under FrameLock. With no frame the wait screen is drawn and
        /// the method returns, so the overlay is skipped in that case.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            lock (vs.FrameLock)
            {
                Bitmap f = vs.Frame;
                if (f == null)
                {
                    DrawWait(g);
                    return;
                }
                ComputeRect(f);
                // At 1:1 size, nearest-neighbour with a half-pixel offset keeps pixels sharp; a
                // scaled-down frame uses high-quality bilinear. Comparing widths is enough because
                // both sides are scaled by the same s.
                g.InterpolationMode = imgRect.Width == f.Width ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = imgRect.Width == f.Width ? PixelOffsetMode.Half : PixelOffsetMode.HighSpeed;
                // SourceCopy writes the frame pixels without blending. Blending is turned back on
                // for the cursor and the overlay.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(f, imgRect);
                g.CompositingMode = CompositingMode.SourceOver;
                // In view-only mode the remote cursor is drawn here, mapped from frame pixels into
                // the drawn rectangle. For example, rcx = 1000 on a 2560-wide frame drawn 1280
                // wide at x 0 lands at x 500.
                if (!vs.ControlGranted && rcx >= 0 && f.Width > 0)
                {
                    float cx = imgRect.X + (float)rcx * imgRect.Width / f.Width;
                    float cy = imgRect.Y + (float)rcy * imgRect.Height / f.Height;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    PointerCursor.Draw(g, cx, cy, 1f);
                }
            }
            if (Overlay != null)
            {
                DrawOverlay(g);
            }
        }

        /// <summary>
        /// Draws a 460x120 card centred in the control, scaled by N.WindowScale for this control's
        /// handle, with a minimum of 1 and 1 on error. An alpha-150 layer dims the frame
        /// underneath.
        /// </summary>
        void DrawOverlay(Graphics g)
        {
            Theme.Hq(g);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, Theme.Ink)))
            {
                g.FillRectangle(dim, ClientRectangle);
            }
            float s = 1f;
            try { s = Math.Max(1f, N.WindowScale(Handle)); } catch { }
            RectangleF cardR = new RectangleF(Width / 2f - 230 * s, Height / 2f - 60 * s, 460 * s, 120 * s);
            Theme.FillRound(g, cardR, 16f * s, Theme.Ink2);
            Theme.StrokeRound(g, cardR, 16f * s, Theme.InkLine, 1f);
            Icons.Draw(g, "refresh", new RectangleF(cardR.X + 26 * s, cardR.Y + 38 * s, 40 * s, 40 * s), Color.FromArgb(94, 234, 212), 2f * s);
            Theme.TextIn(g, Overlay, Theme.S(12f), Color.White,
                new RectangleF(cardR.X + 84 * s, cardR.Y + 26 * s, cardR.Width - 100 * s, 32 * s), StringAlignment.Near,
                StringAlignment.Center, true);
            Theme.TextIn(g, OverlaySub ?? string.Empty, Theme.F(9.2f, FontStyle.Regular), Theme.SideText,
                new RectangleF(cardR.X + 84 * s, cardR.Y + 60 * s, cardR.Width - 100 * s, 36 * s), StringAlignment.Near,
                StringAlignment.Center, true);
        }

        void DrawWait(Graphics g)
        {
            Theme.Hq(g);
            // The spinner timer is created only once. At 9 degrees per 40 ms tick a full turn
            // takes 1.6 s, and it stops when a frame arrives or the view is gone.
            if (spinT == null)
            {
                spinT = new Timer { Interval = 40 };
                spinT.Tick += delegate
                {
                    spin = (spin + 9f) % 360f;
                    if (vs.Frame != null || IsDisposed)
                    {
                        spinT.Stop();
                    }
                    Invalidate();
                };
                spinT.Start();
            }

            // The logo and spinner are centred 20 px above the middle at fixed, unscaled sizes: a
            // 180 px glow, a 64 px logo, and a 112 px track with an 80-degree arc starting at
            // spin. Two text lines follow below.
            float cx = Width / 2f;
            float cy = Height / 2f - 20f;
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(28, Theme.G2)))
            {
                g.FillEllipse(glow, cx - 90, cy - 90, 180, 180);
            }
            Theme.DrawLogo(g, new RectangleF(cx - 32, cy - 32, 64, 64));
            using (Pen track = new Pen(Color.FromArgb(40, Color.White), 3f))
            {
                g.DrawEllipse(track, cx - 56, cy - 56, 112, 112);
            }
            using (Pen arc = new Pen(Theme.G2, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawArc(arc, cx - 56, cy - 56, 112, 112, spin, 80f);
            }
            Theme.TextIn(g, "Uzak ekran bekleniyor…", Theme.S(12f), Color.White,
                new RectangleF(0, cy + 76, Width, 26), StringAlignment.Center, StringAlignment.Center, true);
            Theme.TextIn(g, "Karşı taraf bağlantıyı onayladığında görüntü burada açılır.",
                Theme.F(9.5f, FontStyle.Regular), Theme.SideMuted,
                new RectangleF(0, cy + 104, Width, 22), StringAlignment.Center, StringAlignment.Center, true);
        }

        /// <summary>Ekran noktasını uzak masaüstünün 0–65535 mutlak koordinatına çevirir; resim dışındaysa false.</summary>
        bool MapTo(int px, int py, out int nx, out int ny)
        {
            // Points outside the drawn image are not sent. Inside it, the offset is divided by the
            // image size and scaled to 0..65535, so x 640 in a 1280-wide image at x 0 gives
            // round(0.5 * 65535) = 32768. Contains excludes the far edge, so the last pixel column
            // maps just under 65535.
            nx = ny = 0;
            if (imgRect.Width <= 0)
            {
                return false;
            }
            if (!imgRect.Contains(px, py))
            {
                return false;
            }

            double fx = (double)(px - imgRect.X) / imgRect.Width;
            double fy = (double)(py - imgRect.Y) / imgRect.Height;
            nx = (int)Math.Round(fx * 65535);
            ny = (int)Math.Round(fy * 65535);
            if (nx < 0)
            {
                nx = 0;
            }
            if (nx > 65535)
            {
                nx = 65535;
            }
            if (ny < 0)
            {
                ny = 0;
            }
            if (ny > 65535)
            {
                ny = 65535;
            }
            return true;
        }

        void OnMove(Object s, MouseEventArgs e)
        {
            int x, y;
            if (MapTo(e.X, e.Y, out x, out y))
            {
                // Every move over the image is sent; no throttling is applied here.
                Send(Proto.Move(x, y));
            }
        }

        void OnWheel(Object s, MouseEventArgs e)
        {
            int x, y;
            if (MapTo(e.X, e.Y, out x, out y))
            {
                // Carries the mapped position and the WinForms Delta, which is 120 per notch on a
                // standard wheel, with false as the last argument.
                Send(Proto.Wheel(x, y, e.Delta, false));
            }
        }

        void Send(byte[] b)
        {
            // The delegate is copied first so that a handler removed in between cannot leave null
            // between the check and the call.
            Action<byte[]> ie = InputEvent;
            if (ie != null)
            {
                ie(b);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int x, y;
            if (MapTo(e.X, e.Y, out x, out y))
            {
                // Buttons are numbered 0 for left, 1 for right and 2 for middle; any other button,
                // such as XButton1, is sent as 0. base is called afterwards so MouseDown handlers
                // still run.
                int btn = e.Button == MouseButtons.Right ? 1 : (e.Button == MouseButtons.Middle ? 2 : 0);
                Send(Proto.Button(x, y, btn, true));
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int x, y;
            if (MapTo(e.X, e.Y, out x, out y))
            {
                // A release uses the same numbering as a press, and calling base keeps MouseUp
                // handlers running.
                int btn = e.Button == MouseButtons.Right ? 1 : (e.Button == MouseButtons.Middle ? 2 : 0);
                Send(Proto.Button(x, y, btn, false));
            }
            base.OnMouseUp(e);
        }
    }
}
