using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;

namespace CalroZo
{
    /// <summary>
    /// Tek bir uzak oturum — görüntüleyen tarafı.
    /// </summary>
    public class ViewerSession
    {
        volatile bool running = true;
        int fileSeq;
        Dictionary<uint, FileStream> incoming = new Dictionary<uint, FileStream>();
        // volatile: yeniden bağlanınca döngü akışı değiştirir; SendInput/Fm her zaman GÜNCEL
        // akışı kullansın (kopmuş eski nesneyi değil).
        public readonly FmClient Fm;
        /// <summary>
        /// Replaced by Loop after a reconnect; methods that send read it on each call.
        /// </summary>
        private volatile FrameStream fs;
        String password;
        /// <summary>Gözetimsiz girişte şifre yoksa host adıyla bu şifre istenir;
        /// null → oturum "cancelled" ile reddedilir.</summary>
        public Func<string, string> PasswordProvider;
        bool wantControl;
        public String UsedPassword { get; private set; }   // hangi şifreyle bağlandı
        public bool UsedSavedPassword { get; private set; }// kaydedilmiş şifreyle mi bağlandı
        /// <summary>Yeniden bağlanırken sunulan resume jetonu. Ajan destekliyorsa auth'ta resume
        /// denenir; ajan reddederse döngü jetonsuz yeniden dener.
        /// Resume yolunda PasswordProvider HİÇ istenmez — sessiz geri dönüş.</summary>
        public string ResumeWith;
        /// <summary>Görüntüleyen tarafı: yeniden bağlanılıyor (true)/geri geldi (false) + deneme no.</summary>
        public event Action<bool, int> Reconnecting;
        public Func<FrameStream> Reconnector;     // null → bağlantı koptuğunda oturum biter
        const int RECONNECT_MS = 120000;          // koptuktan sonra bu kadar denenir (~2 dk)
        bool authedOk;                            // bu bağlantıda auth başarıyla tamamlandı mı
        public ViewerSession(FrameStream fs, String password, bool wantControl)
        {
            this.fs = fs;
            this.password = password;
            this.wantControl = wantControl;
            // Fm receives a delegate, not the stream, so it follows each replacement of fs.
            Fm = new FmClient(delegate() { return this.fs; });
        }

        public int RemoteW { get; private set; }
        public int RemoteH { get; private set; }
        public Bitmap Frame { get; private set; }              // uzak masaüstü bu bitmap'e çizilir
        public readonly object FrameLock = new object();
        Graphics frameG;                                       // Frame üzerine çizen grafik (FrameLock altında)

        public event Action<string> Denied;
        public event Action Connected;                         // auth başarılı
        public event Action FrameUpdated;
        public event Action<int, int> CursorMoved;
        public event Action<string> ChatReceived;
        public event Action<string, string> FileSaved;         // (dosya adı, kayıt yolu)
        public event Action Ended;
        public bool ControlGranted { get; private set; }
        public string HostName { get; private set; }
        public string HostOs { get; private set; }
        public bool AndroidHost { get { return HostOs == "android"; } }
        public bool HostAdmin { get; private set; }            // bilgisayar ajanı kendi admin'inde mi (hint)
        public bool HostFm { get; private set; }               // ajan uzak dosya desteği var mı
        public bool HostResume { get; private set; }           // ajan yeniden bağlanmada şifre sormayan
                                                               // resume oturumlarını destekliyor mu
        /// <summary>Ajanın yeniden bağlanma jetonu (auth ok'ta). Döngü bir sonraki deneme için okur.</summary>
        public string ResumeToken { get; private set; }
        public bool StoppedByUser { get; private set; }
        public bool HostEnded { get; private set; }            // ajan 'end' gönderdi (oturum bitti)
        public int ReconnectAfter { get; private set; }        // ajan 'reconnect' (yükseltme sonrası)
        public event Action<string, string> ElevateState;      // (state, reason) elevate akışı

        public void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "viewer" }.Start();
        }
        public void Stop()
        {
            // StoppedByUser: bilerek kapatma — yeniden bağlanma denenmez
            StoppedByUser = true; running = false;
            // RunOnce Read'de bloklu olabilir — akışı kapat ki döngü çıksın.
            try { fs.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Ended fires exactly once when this loop exits, even on an exception, after the
        /// reconnecting state has been cleared.
        /// </summary>
        void Loop()
        {
            try
            {
                // Becomes true only after a run that passed auth has ended, and then stays true; a
                // failure before the first auth ends the session.
                bool again = false;     // bir kez auth olduysa kopuşta yeniden bağlanılır
                for (;;)
                {
                    // Reset each pass because the 'end' and 'reconnect' handlers and Stop set it
                    // to false.
                    running = true;
                    // Cleared before each run so that an agent-requested delay applies only to the
                    // drop that followed it.
                    ReconnectAfter = 0;
                    Run outcome = RunOnce(again);
                    if (outcome == Run.Ended && authedOk) again = true;
                    // HostEnded: ajan 'end' gönderdi → yeniden bağlanılmaz. Red/iptal, hiç auth
                    // olmamış bağlantı ya da Reconnector yoksa da oturum biter.
                    if (StoppedByUser || HostEnded || outcome == Run.Denied || !again || Reconnector == null)
                        break;
                    // A refused token is dropped, so the next attempt falls back to password or
                    // consent.
                    if (outcome == Run.ResumeRefused) ResumeWith = null;
                    else
                    {
                        // diğer sonuçlarda son alınan jeton bir sonraki denemeye verilir
                        ResumeWith = ResumeToken;
                    }
                    // The last stream is closed first; a run that returned early (a refused
                    // token, a missing reply) left it open. null means the deadline passed or the
                    // user stopped the session.
                    try { fs.Dispose(); } catch { }
                    FrameStream nf = Reconnect();
                    if (nf == null) break;
                    fs = nf;     // SendInput/Fm vb. artık yeni akışı kullanır
                }
            }
            catch (Exception e) { Log.E("viewer", e); }
            finally { FireReconnecting(false, 0); if (Ended != null) Ended(); }
        }

        FrameStream Reconnect()
        {
            // The agent-requested delay is already limited to 500 to 30000 ms by the 'reconnect'
            // handler.
            int wait = ReconnectAfter > 0 ? ReconnectAfter : 800;   // yükseltme sonrası: ajan o sırada kapanıyor
            // The initial wait is added so that the full 120 s of attempts still remains after it.
            int deadline = Environment.TickCount + RECONNECT_MS + wait;
            int n = 0;
            Log.W("görüntüleyen: bağlantı koptu, yeniden bağlanılıyor (bekleme " + wait + " ms)");
            Thread.Sleep(wait);
            while (!StoppedByUser && Environment.TickCount < deadline)
            {
                FireReconnecting(true, ++n);
                FrameStream nf = null;
                try { nf = Reconnector(); }
                catch (Exception e) { Log.E("yeniden bağlan", e); }
                if (nf != null) { Log.W("yeniden bağlandı (deneme " + n + ")"); return nf; }
                // About 3 s between attempts, checked every 100 ms so Stop ends the wait quickly.
                for (int i = 0; i < 30 && !StoppedByUser; i++) Thread.Sleep(100);   // Stop sonrası hızlı çıkış
            }
            return null;
        }
        void FireReconnecting(bool on, int n){ Action<bool,int> h=Reconnecting; if(h!=null) try{h(on,n);}catch{} }

        Run RunOnce(bool again)
        {
            // The ping thread compares this snapshot with fs to know when it has been replaced.
            FrameStream cur = fs;     // bu tur bu akışla — oturum ortasında değişmez
            // Cleared per run so a connection that drops before auth is not counted as an
            // authenticated session.
            authedOk = false;
            try
            {
                byte t; byte[] d;
                // The first frame must be a type-1 JSON hello. On a reconnect, a bad or missing
                // frame ends only this attempt and raises no Denied.
                if (!cur.Read(out t, out d) || t != K.T_JSON) { if (again) return Run.Ended; Fire(Denied, "protocol"); return Run.Denied; }
                Dictionary<string, object> hello = Json.Parse(Encoding.UTF8.GetString(d));
                if (Json.Str(hello, "t", null) != "hello") { Fire(Denied, "protocol"); return Run.Denied; }
                HostOs = Json.Str(hello, "os", "") ?? "";
                HostAdmin = Json.Bool(hello, "admin", false);
                HostFm = Json.Bool(hello, "fm", false);
                HostResume = Json.Bool(hello, "resume", false);
                bool unattended = Json.Bool(hello, "unattended", false);
                // Resume is only offered when there is a token and the agent's hello advertises
                // resume.
                bool resume = !String.IsNullOrEmpty(ResumeWith) && HostResume;   // ajan desteklemiyorsa resume gönderilmez
                string pwd = null;
                if (resume)
                    cur.WriteJson(AuthMsg(Json.Obj("t", "auth", "mode", "resume", "token", ResumeWith, "want", wantControl ? "control" : "view")));
                else
                {
                    if (unattended)
                    {
                        // A reconnect reuses the password that worked before, so the user is not
                        // asked again.
                        pwd = UsedPassword ?? password;                       // önceki bağlantının şifresi öncelikli
                        // True only when the password in use is the one given to the constructor.
                        UsedSavedPassword = pwd != null && pwd == password;   // kayıtlı şifreyse
                        // The provider gets the host name from the hello and can return null to
                        // cancel.
                        if (pwd == null && PasswordProvider != null) pwd = PasswordProvider(Json.Str(hello, "name", ""));
                        if (pwd == null) { Fire(Denied, "cancelled"); return Run.Denied; }
                    }
                    // In consent mode pwd is null here, so this clears UsedPassword.
                    UsedPassword = pwd;
                    if (pwd != null)
                    {
                        byte[] salt = Crypto.FromHex(Json.Str(hello, "salt", null));
                        // 20000 iterations are used when the hello carries no count.
                        int iter = (int)Json.Lng(hello, "iter", K.PBKDF2_ITER);
                        byte[] nonce = Crypto.FromHex(Json.Str(hello, "nonce", null));
                        byte[] key = Crypto.Derive(pwd, salt, iter);
                        // Only this MAC over the agent's nonce is sent; the password itself is not
                        // part of the message.
                        byte[] mac = Crypto.Mac(key, nonce);
                        cur.WriteJson(AuthMsg(Json.Obj("t", "auth", "mode", "unattended", "mac", Crypto.Hex(mac), "want", wantControl ? "control" : "view")));
                    }
                    else
                    {
                        cur.WriteJson(AuthMsg(Json.Obj("t", "auth", "mode", "consent", "want", wantControl ? "control" : "view")));
                    }
                }
                if (!cur.Read(out t, out d) || t != K.T_JSON) { if (again) return Run.Ended; Fire(Denied, "closed"); return Run.Denied; }
                Dictionary<string, object> resp = Json.Parse(Encoding.UTF8.GetString(d));
                if (Json.Str(resp, "t", null) == "denied")
                {
                    string rs = Json.Str(resp, "reason", "denied");
                    // Ajan resume'u reddetti: bu deneme sessizce biter, döngü jetonsuz yeniden dener
                    if (rs == "resume" && again) return Run.ResumeRefused;
                    Fire(Denied, rs); return Run.Denied;
                }
                if (Json.Str(resp, "t", null) != "ok") { Fire(Denied, "protocol"); return Run.Denied; }
                ControlGranted = Json.Bool(resp, "control", false);
                // May be null when the agent gives none, and the next reconnect then performs full
                // auth.
                ResumeToken = Json.Str(resp, "resume", null);   // bir sonraki yeniden bağlanma için
                HostName = Json.Str(resp, "host", "");
                authedOk = true;                                // bu tur auth'tan geçti — kopuşta yeniden denenir
                FireReconnecting(false, 0);                     // geri döndü
                if (Connected != null) Connected();

                // Arka planda 10 sn'de bir ping: bağlantı canlı tutulur; akış değişince durur.
                new Thread(delegate() {
                    while (running && !StoppedByUser) {
                        Thread.Sleep(10000);
                        if (!object.ReferenceEquals(cur, fs)) break;   // akış değiştiyse (yeniden bağlanıldı) dur
                        // kopukluk ana döngüde Read hatası olarak yakalanır; yazılamayan akışta ping biter
                        try { cur.WriteJson(Json.Obj("t", "ping")); } catch { break; }
                    }
                }) { IsBackground = true }.Start();

                // Frame types: 2 image tile, 6 compressed raw tile, 1 JSON, 5 file chunk; any
                // other type is skipped.
                while (running && cur.Read(out t, out d))
                {
                    if (t == K.T_VIDEO)          // resim dilimi
                    {
                        ApplyTile(d);
                    }
                    else if (t == K.T_VIDEOZ)     // sıkıştırılmış ham dilim
                    {
                        ApplyTileZ(d);
                    }
                    else if (t == K.T_JSON)     // JSON
                    {
                        HandleJson(Json.Parse(Encoding.UTF8.GetString(d)));
                    }
                    else if (t == K.T_FILE)     // dosya parçası
                    {
                        if (!Fm.Chunk(d)) WriteIncoming(d);  // FM'e ait değilse eski dosya aktarımı
                    }
                }
            }
            catch (Exception e) { if (!StoppedByUser) Log.E("viewer oturum", e); }
            // Koptu: akışı kapat, FM bekleyen işlerini bıraksın
            try { cur.Dispose(); }
            catch { }
            Fm.ConnectionLost();
            return Run.Ended;
        }
        void Fire(Action<string> a, string s) { if (a != null) a(s); }

        void HandleJson(Dictionary<string, object> m)
        {
            string t = Json.Str(m, "t", null);
            // Message types that Fm claims never reach the switch below.
            if (Fm.Handle(t, m)) return;   // dizin/transfer/watch/uninstall — FmClient
            switch (t)
            {
                case "end":
                    // Uzak taraf oturumu kapattı — yeniden bağlanma YOK,
                    // "bağlantı koptu" sayılmaz: soketi kapat, döngü yeniden bağlanmaz.
                    HostEnded = true;
                    running = false;
                    // Closing the stream unblocks the Read in RunOnce; with HostEnded set, Loop
                    // does not reconnect.
                    try { fs.Dispose(); } catch { }
                    break;
                case "reconnect":
                    // Ajan yeniden başlayacak (ör. yükseltme): bildirilen süre kadar bekleyip yeniden bağlan
                    ReconnectAfter = (int)Math.Max(500, Math.Min(30000, Json.Lng(m, "ms", 3000)));
                    running = false;
                    try { fs.Dispose(); } catch { }
                    break;
                case "elevate_state":
                    // Ajanın elevation akışı — pencere durumu yazısını günceller
                    Action<string,string> est = ElevateState;
                    if (est != null) est(Json.Str(m, "state", ""), Json.Str(m, "reason", null));
                    break;
                case "screen":
                    // 1920x1080 is used when the message leaves out a size.
                    RemoteW = (int)Json.Lng(m, "w", 1920); RemoteH = (int)Json.Lng(m, "h", 1080);
                    lock (FrameLock)
                    {
                        if (frameG != null) frameG.Dispose();
                        Bitmap oldFrame = Frame;
                        // Bitmap throws on a zero width or height, hence at least 1.
                        Frame = new Bitmap(Math.Max(1, RemoteW), Math.Max(1, RemoteH), PixelFormat.Format24bppRgb);
                        frameG = Graphics.FromImage(Frame);
                        frameG.Clear(Color.Black);
                        // Ekran boyutu değişti → eski içeriği boyutlandırarak taşı,
                        // sonraki kareler zaten üzerine bindirecek
                        if (oldFrame != null)
                        {
                            try
                            {
                                frameG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                                // The old picture is scaled into the new size so the view is not
                                // blank until fresh tiles arrive.
                                frameG.DrawImage(oldFrame, new Rectangle(0, 0, Frame.Width, Frame.Height));
                            }
                            catch { }
                            oldFrame.Dispose();
                        }
                        // Set after the scaled copy: tiles then replace pixels without blending or
                        // smoothing and land on exact pixel boundaries.
                        frameG.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        frameG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        frameG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;   // tam piksel kutular
                    }
                    // Raised outside FrameLock so handlers can take the lock themselves.
                    if (FrameUpdated != null) FrameUpdated();
                    break;
                case "cursor":
                    if (CursorMoved != null) CursorMoved((int)Json.Lng(m, "x", 0), (int)Json.Lng(m, "y", 0));
                    break;
                case "chat":
                    if (ChatReceived != null) ChatReceived(Json.Str(m, "text", ""));
                    break;
                case "file_accept":
                    break;
                case "file_done":
                    break;
                case "pong":
                    break;
            }
        }

        /// <summary>Kare dilimi: [x y w h başlığı, 8 bayt][resim] → Frame üzerine yerinde çizilir.</summary>
        void ApplyTile(byte[] d)
        {
            // Payloads shorter than the 8-byte header are dropped.
            if (d.Length < 8) return;
            int x, y, w, h; Proto.ReadVideoHeader(d, out x, out y, out w, out h);
            try
            {
                using (var ms = new MemoryStream(d, 8, d.Length - 8))
                using (Image img = Image.FromStream(ms))
                {
                    lock (FrameLock)
                    {
                        // Tiles that arrive before the first 'screen' message are discarded.
                        if (frameG == null) return;
                        frameG.DrawImage(img, new Rectangle(x, y, w, h), 0, 0, w, h, GraphicsUnit.Pixel);
                    }
                }
                if (FrameUpdated != null) FrameUpdated();
            }
            catch (Exception e) { Log.E("tile", e); }
        }

        /// <summary>Sıkıştırılmış dilim: [x y w h][sıkıştırılmış...] → ham BGR → 24bpp bitmap'e yerinde açılır.</summary>
        void ApplyTileZ(byte[] d)
        {
            if (d.Length < 8) return;
            int x, y, w, h; Proto.ReadVideoHeader(d, out x, out y, out w, out h);
            try
            {
                lock (FrameLock)
                {
                    Bitmap f = Frame;
                    // LockBits throws for a rectangle outside the bitmap, and a tile may still be
                    // sized for the old screen.
                    if (f == null || x + w > f.Width || y + h > f.Height) return;   // ekran ölçüsü değişmiş
                    BitmapData bd = f.LockBits(new Rectangle(x, y, w, h),
                        ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    // The finally unlocks the bitmap even when decoding throws.
                    try { ScreenGrabber.DecodeZ(d, 8, d.Length - 8, w, h, bd.Scan0, bd.Stride); }
                    finally { f.UnlockBits(bd); }
                }
                if (FrameUpdated != null) FrameUpdated();
            }
            catch (Exception e) { Log.E("tileZ", e); }
        }

        /// <summary>
        /// Set once the auth message is built; before that, window sizes are only stored and travel
        /// inside the auth message.
        /// </summary>
        volatile bool authed;   // auth gönderildi mi — sonrasında pencere boyutu değişimi de ajana gider

        int viewW, viewH;     // 0 = bilinmiyor / son bildirilen pencere boyutu
        /// <summary>Görüntüleyen pencere boyutu değişti: auth sonrası ajana bildirilir;
        /// çok küçük ya da aynı boyut yok sayılır.</summary>
        public void SetView(int w, int h)
        {
            // Sizes below 320x200 and repeats of the last size are ignored.
            if (w < 320 || h < 200 || (w == viewW && h == viewH)) return;
            viewW = w; viewH = h;
            if (authed) try { fs.WriteJson(Json.Obj("t", "view", "w", w, "h", h)); } catch { }
        }

        static Dictionary<string, int> fx;
        /// <summary>Auth mesajına yetenek ("caps") ve bilinen pencere boyutu (vw/vh) eklenir.</summary>
        Dictionary<string, object> AuthMsg(Dictionary<string, object> m)
        {
            // vw/vh are left out while no window size has been recorded.
            m["caps"] = "z"; if (viewW > 0) { m["vw"] = viewW; m["vh"] = viewH; }
            authed = true;
            return m;
        }
        /// <summary>
        /// Input is dropped unless the agent granted control; a write failure is ignored because
        /// the read loop detects the drop.
        /// </summary>
        public void SendInput(byte[] ev) { if (ControlGranted) try { fs.Write(K.T_INPUT, ev); } catch { } }
        public void SendChat(string text) { SendChat(text, false); }
        /// <summary>leave: kullanıcının oturumdan bilerek ayrıldığı bilgisi sohbet mesajıyla gider.</summary>
        public void SendChat(string text, bool leave)
        {
            try { fs.WriteJson(Json.Obj("t", "chat", "text", text, "leave", leave)); } catch { }
        }
        public void SetQuality(int q)
        {
            try { fs.WriteJson(Json.Obj("t", "quality", "q", q)); } catch { }
        }
        public void RequestRefresh() { try { fs.WriteJson(Json.Obj("t", "refresh")); } catch { } }
        /// <summary>Ajandan yetki yükseltme (elevation) talep et.</summary>
        public void RequestElevate() { try { fs.WriteJson(Json.Obj("t", "elevate")); } catch { } }

        /// <summary>
        /// Each file goes on its own thread; onDone runs on that thread with the file name, or with
        /// null on failure.
        /// </summary>
        public void SendFile(string path, Action<string> onDone)
        {
            new Thread(delegate() {
                try
                {
                    var fi = new FileInfo(path);
                    uint id = (uint)Interlocked.Increment(ref fileSeq);
                    fs.WriteJson(Json.Obj("t", "file_offer", "id", (long)id, "name", fi.Name, "size", fi.Length));
                    using (FileStream src = File.OpenRead(path))
                    {
                        byte[] buf = new byte[256 * 1024]; int n;
                        // Sending stops as soon as running goes false.
                        while (running && (n = src.Read(buf, 0, buf.Length)) > 0)
                            fs.Write(K.T_FILE, Proto.FileChunk(id, buf, 0, n));
                    }
                    fs.WriteJson(Json.Obj("t", "file_end", "id", (long)id));
                    if (onDone != null) onDone(fi.Name);
                }
                catch (Exception e) { Log.E("send file", e); if (onDone != null) onDone(null); }
            }) { IsBackground = true }.Start();
        }

        void WriteIncoming(byte[] d)
        {
            // The first 4 bytes carry the transfer id; chunks for an id without an open stream are
            // discarded.
            if (d.Length < 4) return;
            uint id = Proto.FileId(d);
            // This local fs is the target file and hides the connection field.
            FileStream fs;
            lock (incoming) incoming.TryGetValue(id, out fs);
            if (fs != null) fs.Write(d, 4, d.Length - 4);
        }
        /// <summary>
        /// Ended: stream closed or dropped. Denied: session ends. ResumeRefused: retry without a
        /// token.
        /// </summary>
        enum Run { Ended, Denied, ResumeRefused }
    }
}
