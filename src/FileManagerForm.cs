/*
 * Shows a two-pane file transfer window. The left pane lists the local file system on a worker
 * thread, and the right pane lists the remote machine through the session's file manager channel.
 * The Transfer method starts an upload or download of the selected items into the other pane's
 * current folder and stores the returned job. A 200 ms timer then polls that job to refresh the
 * footer's status text and progress bar, until a completion callback marshalled to the UI thread
 * calls Finished. The job field being non-null is the single busy flag that gates the transfer
 * buttons, the Cancel button and the close prompt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    // İki bölmeli dosya yöneticisi: solda BU bilgisayar, sağda uzak bilgisayar, ortada Aktar düğmeleri.
    // Aynı Theme/Icons/Btn/ModernForm tasarım dilini kullanır.
    public class FileManagerForm : ModernForm
    {
        readonly ViewerSession vs;
        readonly FmPane left, right;
        readonly Panel head, mid, foot;
        readonly Btn toRight, toLeft, cancel;
        readonly Toaster toast;
        readonly WinBtn bMin, bMax, bClose;
        /// <summary>
        /// Non-null exactly while a transfer started here is running. It is set in Transfer and
        /// cleared in Finished.
        /// </summary>
        FmClient.Job job;
        System.Windows.Forms.Timer ui;
        string status = "Dosya ya da klasör seçip ortadaki Aktar düğmesine basın.";
        /// <summary>
        /// A value below zero hides the progress bar. Otherwise it is the completed fraction from 0
        /// to 1.
        /// </summary>
        float progress = -1;

        public FileManagerForm(ViewerSession vs, string title)
        {
            this.vs = vs;
            Text = "Dosya aktarımı — " + title;
            Resizable = true;
            Minimizable = true;
            Size = new Size(1100, 680);
            MinimumSize = new Size(820, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            toast = new Toaster(this);

            // Üst başlık bandı — Btn deseniyle aynı gradyan rozet.
            head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Bg };
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Theme.Hq(g);
                RectangleF b = new RectangleF(20, 14, 36, 36);
                using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(b, 11))
                using (System.Drawing.Drawing2D.LinearGradientBrush br = Theme.BrandBrush(b, 135))
                    g.FillPath(br, p);
                Icons.Draw(g, "folder", new RectangleF(b.X + 8, b.Y + 8, 20, 20), Color.White, 2f);
                Theme.TextIn(g, "Dosya aktarımı", Theme.S(13f), Theme.Text, new RectangleF(68f, 10f, 400, 26), StringAlignment.Near, StringAlignment.Center);
                Theme.TextIn(g, "Bu bilgisayar  ⇄  " + title, Theme.F(9f), Theme.Muted, new RectangleF(68f, 34f, 600, 20), StringAlignment.Near, StringAlignment.Center);
            };
            MakeDraggable(head);
            bMin = new WinBtn("min", false); bMax = new WinBtn("max", false); bClose = new WinBtn("close", true);
            bMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            bMax.Click += delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            bClose.Click += delegate { Close(); };
            head.Controls.Add(bMin); head.Controls.Add(bMax); head.Controls.Add(bClose);
            // The three window buttons sit 42 px apart from the right edge, and their positions
            // are recomputed on every resize because the panel is not anchored to them.
            head.Resize += delegate { bClose.Location = new Point(head.Width - 50, 10); bMax.Location = new Point(head.Width - 92, 10); bMin.Location = new Point(head.Width - 134, 10); };

            // Alt durum bandı — ilerleme ve İptal.
            foot = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Card };
            foot.Paint += PaintFoot;
            cancel = new Btn("İptal", BtnKind.Secondary, "close") { Size = new Size(110, 40), Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // The button asks the file manager to cancel and only updates the text. The job is
            // cleared later, when the completion callback reaches Finished.
            cancel.Click += delegate
            {
                FmClient.Job j = vs.Fm.Current;
                if (j != null) { vs.Fm.Cancel(); status = "İptal ediliyor…"; foot.Invalidate(); }
            };
            foot.Controls.Add(cancel);
            foot.Resize += delegate { cancel.Location = new Point(foot.Width - 130, 15); };

            // Bölmeler. Yerel bölme arka plan iş parçacığında listelenir; uzak bölme oturumun kanalından geçer.
            left = new FmPane("Bu bilgisayar", Environment.MachineName, false);
            right = new FmPane("Uzak bilgisayar", title, true);
            left.Lister = delegate(string path, Action<string, List<FsItem>, string> cb)
            {
                // Listing runs on a background thread so slow drives do not freeze the UI, and the
                // callback is invoked on that worker thread.
                new System.Threading.Thread(delegate() { string p; string er; List<FsItem> it = FsUtil.List(path, out p, out er); cb(p, it, er); }) { IsBackground = true }.Start();
            };
            right.Lister = delegate(string path, Action<string, List<FsItem>, string> cb) { vs.Fm.List(path, cb); };
            left.SelectionChanged += SyncButtons;
            right.SelectionChanged += SyncButtons;
            left.Navigated += SyncButtons;
            right.Navigated += SyncButtons;

            mid = new Panel { Width = 92, Dock = DockStyle.Left, BackColor = Theme.Bg };
            toRight = new Btn("Aktar", BtnKind.Primary, "right") { Size = new Size(76, 64), Font = Theme.S(9f) };
            toLeft = new Btn("Aktar", BtnKind.Secondary, "left") { Size = new Size(76, 64), Font = Theme.S(9f) };
            toRight.Click += delegate { Transfer(true); };
            toLeft.Click += delegate { Transfer(false); };
            mid.Controls.Add(toRight); mid.Controls.Add(toLeft);
            // Vertically centres the pair around the middle of the panel. With c as the centre,
            // toRight spans c-74 to c-10 and toLeft spans c+10 to c+74, leaving a 20 px gap.
            mid.Resize += delegate { int c = mid.Height / 2; toRight.Location = new Point(8, c - 74); toLeft.Location = new Point(8, c + 10); };
            ToolTip tp = new ToolTip(); tp.SetToolTip(toRight, "Soldaki seçimi sağdaki (uzak) klasöre aktar"); tp.SetToolTip(toLeft, "Sağdaki (uzak) seçimi soldaki klasöre aktar");

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 12), BackColor = Theme.Bg };
            right.Dock = DockStyle.Fill;
            left.Dock = DockStyle.Left;
            // Docking treats the last-added control as outermost, so the left pane takes the left
            // edge, the mid panel sits beside it and the right pane fills the rest.
            body.Controls.Add(right); body.Controls.Add(mid); body.Controls.Add(left);
            // Splits the width left over after the mid strip in half, with a 300 px floor. For a
            // 1068 px client width, (1068 − 32 − 92) / 2 gives 472.
            body.Resize += delegate { left.Width = Math.Max(300, (body.ClientSize.Width - body.Padding.Horizontal - mid.Width) / 2); };

            // The Fill body is added first for the same reason, so that the later-added head and
            // foot claim the top and bottom edges before it fills the remainder.
            Controls.Add(body); Controls.Add(foot); Controls.Add(head);

            ui = new System.Windows.Forms.Timer { Interval = 200 };
            // The prog callback passed to the file manager is empty, so this timer is the only
            // thing that refreshes progress while a job runs.
            ui.Tick += delegate { if (job != null) UpdateProgress(job); };
            Shown += delegate
            {
                left.Load(Paths.UserDownloadsRoot());
                right.Load("");
                SyncButtons();
                if (!vs.HostFm) toast.Show("Uzak bilgisayardaki CalroZo sürümü dosya yöneticisini desteklemiyor — güncellenmeli.", "warn");
            };
            // Ended may be raised off the UI thread, so the handler marshals with BeginInvoke. The
            // catch covers a form whose handle is already gone.
            Action ended = delegate { try { BeginInvoke(new Action(delegate { status = "Oturum kapandı."; SyncButtons(); foot.Invalidate(); })); } catch { } };
            vs.Ended += ended;
            // Unsubscribing on close stops the session from calling into a disposed form.
            FormClosed += delegate { vs.Ended -= ended; };
        }

        void SyncButtons()
        {
            bool busy = job != null;
            // A direction is enabled only when no job is running, the source pane has a selection
            // and the destination pane can receive. The button state is recomputed after every
            // selection change, navigation, start and finish.
            toRight.Enabled = !busy && left.SelectedPaths().Count > 0 && right.CanReceive;
            toLeft.Enabled = !busy && right.SelectedPaths().Count > 0 && left.CanReceive;
            cancel.Visible = busy;
        }

        void Transfer(bool upload)
        {
            if (job != null) return;
            FmPane src = upload ? left : right, dst = upload ? right : left;
            List<string> paths = src.SelectedPaths();
            if (paths.Count == 0) { toast.Show("Önce aktarılacak dosya ya da klasörleri seçin.", "info"); return; }
            if (!dst.CanReceive) { toast.Show("Hedef bölmede bir klasör açın (sürücü listesine aktarılamaz).", "warn"); return; }
            // The destination is captured now, so navigating the destination pane during the
            // transfer does not change where the files go.
            string dest = dst.CurrentPath;
            Action<FmClient.Job> prog = delegate(FmClient.Job j) { /* UI saatte bir Tick ile okur */ };
            // Finished receives the captured destination pane, so that pane is the one reloaded
            // when the transfer ends.
            Action<FmClient.Job> done = delegate(FmClient.Job j) { try { BeginInvoke(new Action(delegate { Finished(j, dst); })); } catch { } };
            try
            {
                job = upload ? vs.Fm.Upload(paths, dest, prog, done) : vs.Fm.Download(paths, dest, prog, done);
                status = (upload ? "Uzak bilgisayara aktarılıyor → " : "Bu bilgisayara aktarılıyor → ") + dest;
                progress = 0;
                ui.Start();
            }
            catch (Exception ex)
            {
                // If Upload or Download throws, the busy flag is cleared so the buttons become
                // usable again.
                job = null;
                toast.Show("Aktarım başlatılamadı: " + Friendly.File(ex) + ".", "warn");
            }
            SyncButtons();
            foot.Invalidate();
        }

        void UpdateProgress(FmClient.Job j)
        {
            // The fraction is clamped to 1. For example, 3 MB done out of 12 MB gives 0.25. When
            // the total is unknown the bar shows 0 until the job is finished and then jumps to 1.
            progress = j.Total > 0 ? (float)Math.Min(1, (double)j.Done / j.Total) : (j.Finished ? 1 : 0);
            status = (j.Download ? "İndiriliyor" : "Gönderiliyor") + " · " + j.Files + (j.TotalFiles > 0 ? "/" + j.TotalFiles : "") + " dosya · " + FsUtil.Human(j.Done) + (j.Total > 0 ? " / " + FsUtil.Human(j.Total) : "");
            foot.Invalidate();
        }

        void Finished(FmClient.Job j, FmPane dst)
        {
            // The timer is stopped and the busy flag cleared before the final UpdateProgress, so a
            // late tick cannot overwrite the completion status set just below.
            ui.Stop();
            job = null;
            UpdateProgress(j);
            // Cancellation is recognised either by the flag or by this exact error text, and a
            // cancelled job hides the bar instead of showing it full.
            bool cancelled = j.Cancelled || j.Error == "İptal edildi";
            status = cancelled ? "Aktarım iptal edildi." : (j.Error != null ? "Tamamlandı (uyarı: " + j.Error + ")" : j.Files + " dosya aktarıldı · " + FsUtil.Human(j.Done));
            progress = cancelled ? -1 : 1;
            toast.Show(cancelled ? "Aktarım iptal edildi." : (j.Error != null ? "Bazı öğeler aktarılamadı: " + j.Error : "Aktarım tamamlandı."), cancelled || j.Error != null ? "warn" : "check");
            dst.Reload();
            SyncButtons();
            foot.Invalidate();
        }

        void PaintFoot(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, 0, foot.Width, 0);
            // 140 px are reserved on the right while the Cancel button is visible, so the text and
            // bar do not run under it.
            float textW = foot.Width - 40 - (cancel.Visible ? 140 : 0);
            Theme.TextIn(g, status, Theme.F(9.3f), Theme.Text2, new RectangleF(20f, 10f, textW, 22f), StringAlignment.Near, StringAlignment.Center);
            if (progress >= 0)
            {
                RectangleF r = new RectangleF(20, 40, textW, 10);
                Theme.FillRound(g, r, 5, Theme.Line);
                if (progress > 0)
                {
                    // The filled part is at least 10 px wide so that its 5 px rounded ends still
                    // draw at small fractions.
                    RectangleF f = new RectangleF(r.X, r.Y, Math.Max(10, r.Width * progress), r.Height);
                    using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(f, 5))
                    using (System.Drawing.Drawing2D.LinearGradientBrush br = Theme.BrandBrush(f, 0))
                        g.FillPath(br, p);
                }
            }
        }

        // Pencere kapanırken aktarım sürüyorsa önce sorar — aktarımı yok saymaz.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close initiated by the user prompts. If the user confirms, the job is
            // cancelled, and other close reasons skip both the prompt and this cancel call.
            if (job != null && e.CloseReason == CloseReason.UserClosing)
            {
                if (!Confirm.Ask(this, "Aktarım sürüyor", "Pencere kapatılırsa aktarım iptal edilir.", "İptal et ve kapat", true))
                {
                    e.Cancel = true;
                    return;
                }
                vs.Fm.Cancel();
            }
            // Reached on every path that does not veto the close, so the polling timer never ticks
            // on a closed form.
            ui.Stop();
            base.OnFormClosing(e);
        }
    }
}
