/*
 * Keeps one long-lived connection to a relay server on a background thread, reconnecting with a
 * growing delay, and turns the server's JSON frames into property updates and events. Start
 * launches Loop, which connects and sends a hello carrying the device key, the fingerprint, any
 * pending activation code and, for quick support, the firm code. It then reads frames and passes
 * each JSON one to Handle, while PingLoop writes a keep-alive every 25 seconds whenever the client
 * is Online. Handle updates licence, update, firm-branding and support-request state and completes
 * connect requests that RequestConnect registered by request number. The stream in fs is shared by
 * the read thread, the ping thread and every send method, and each lost connection fails all
 * pending connect requests with offline_self.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Text;

namespace CalroZo
{
    public class RelayClient
    {
        public readonly string DeviceKey;
        public readonly string Name;
        public readonly bool IsHost;        // sunuculuk yapacak mı
        /// <summary>
        /// Read at every hello and in the welcome handling: when true the hello carries qs and the
        /// firm code, and the full support list is not requested after welcome.
        /// </summary>
        public bool QuickSupport;           // talep ve firma kodlu oturum
        public string UpdateVersion;
        public string UpdateUrl;
        public string UpdateSetup;
        public string UpdateSha;
        /// <summary>
        /// Cleared by a welcome frame; while it is non-empty, Loop retries on its doubling delay
        /// instead of the fixed 30-second wait.
        /// </summary>
        public volatile string ActivationCode;
        public string Fingerprint;
        public long LicenseExpiry;
        public string LicenseName;
        public volatile string FirmCode;    // Hızlı Destek için firma kodu; lisansın yerini tutmaz.
        public string FirmName;
        public string FirmLogoHash;
        public string FirmActiveCode;
        public string FirmError;
        /// <summary>
        /// Replaced only through SetQsSupport, which Handle calls on welcome (quick support only)
        /// and on support_state frames.
        /// </summary>
        public string QsSupportState = "none";
        public string QsSupportBy;

        public string Id { get; private set; }
        public event Action<string> LicenseProblem;
        public event Action StateChanged;
        public event Action<string, string, string, string> Incoming;   // sid, token, from, fromName
        public event Action<Dictionary<string, bool>> StatusReceived;
        public event Action<List<Tuple<string, string, bool>>> PkgDevicesReceived;
        public event Action FirmChanged;
        public event Action<string, SupportItem> SupportChanged;   // new | upd | del | list
        public event Action<string, string, string> SupportState;   // state, by, reason
        /// <summary>
        /// Keyed by Rid and locked on every access, because Handle fills it on the relay thread
        /// while SupportItems can be called from any thread.
        /// </summary>
        private readonly Dictionary<string, SupportItem> support = new Dictionary<string, SupportItem>();

        public bool Online { get; private set; }
        public string LastError { get; private set; }
        public bool Licensed { get; private set; }

        /// <summary>
        /// Replaced on each connection by Loop and read without a lock by other threads, so a write
        /// can reach a disposed stream; every writer here catches that.
        /// </summary>
        private FrameStream fs;
        private TcpClient tcp;
        /// <summary>
        /// Incremented for each failed attempt and reset to zero after every frame that is read.
        /// </summary>
        private int failCount;
        private volatile bool stop;
        private Thread th;
        /// <summary>
        /// Set by Reactivate, Stop and RequestConnect to cut short Loop's wait between attempts;
        /// Loop resets it after each wait so the next wait runs in full.
        /// </summary>
        private readonly ManualResetEvent wake = new ManualResetEvent(false);
        /// <summary>
        /// Maps a request number to its callback. Each entry is removed before its callback runs,
        /// so a reply, FailWaits and a write failure can't all complete the same request.
        /// </summary>
        private readonly Dictionary<int, Action<Dictionary<string, object>>> waits = new Dictionary<int, Action<Dictionary<string, object>>>();
        /// <summary>
        /// Advanced with Interlocked.Increment, so request numbers start at 1 and stay distinct
        /// across threads.
        /// </summary>
        private int reqSeq;

        public RelayClient(string deviceKey, string name, bool host)
        {
            DeviceKey = deviceKey; Name = name; IsHost = host;
        }

        /// <summary>
        /// Copies the values under the lock so the caller can iterate freely, then sorts newest
        /// first: items created at 200 and 100 come out as 200, 100.
        /// </summary>
        public List<SupportItem> SupportItems()
        {
            lock (support)
            {
                var list = new List<SupportItem>(support.Values);
                list.Sort((a, b) => b.Created.CompareTo(a.Created));
                return list;
            }
        }

        /// <summary>
        /// Disposing the stream ends the current Read, so Loop cleans up and reconnects, and the
        /// new code travels in the next hello; the Set skips any wait in progress.
        /// </summary>
        public void Reactivate(string code)
        {
            ActivationCode = code;
            try { if (fs != null) fs.Dispose(); } catch { }
            wake.Set();
        }

        public void Start()
        {
            // A loop that Stop has woken ends before the new one starts, and the wake Stop set is
            // cleared so the new loop's first wait is not cut short.
            if (th != null) th.Join();
            wake.Reset();
            stop = false;
            th = new Thread(Loop) { IsBackground = true, Name = "relay" };
            th.Start();
            // A ping thread is started alongside each relay thread; it checks the same stop flag.
            new Thread(PingLoop) { IsBackground = true, Name = "relay-ping" }.Start();
        }

        public void Stop()
        {
            stop = true;
            // Closing the socket unblocks the pending Read, and the Set cuts short a wait between
            // attempts, so Loop can see the stop flag. PingLoop exits after its current sleep.
            Close();
            wake.Set();
        }

        /// <summary>
        /// Disposes the frame stream, then the socket, swallowing errors so it can run on objects
        /// that are already closed.
        /// </summary>
        private void Close()
        {
            try { if (fs != null) fs.Dispose(); } catch { }
            try { if (tcp != null) tcp.Close(); } catch { }
        }

        /// <summary>
        /// A null err keeps the previous LastError, while an empty string clears it, which is what
        /// welcome passes. Handler exceptions are swallowed so they can't end the relay thread.
        /// </summary>
        private void SetState(bool on, string err)
        {
            Online = on;
            if (err != null) LastError = err;
            var h = StateChanged;
            if (h != null) try { h(); } catch { }
        }

        /// <summary>
        /// Runs on the relay thread until stop is set. Each pass makes one connection, reads until
        /// it ends, cleans up and waits before the next attempt.
        /// </summary>
        private void Loop()
        {
            // Doubles after each wait on the retry path, capped at 30 seconds: 1000, 2000, 4000,
            // 8000, 16000, 30000. Any frame other than license sets it back to 1000.
            int backoff = 1000;
            while (!stop)
            {
                try
                {
                    fs = Net.ConnectRelay(out tcp);
                    // A receive that waits more than 70 seconds fails at the socket, which ends
                    // this connection through the catch block.
                    try { tcp.ReceiveTimeout = 70000; } catch { }
                    // An unset Fingerprint is sent as an empty string rather than left out.
                    var hello = Json.Obj("t", "hello", "key", DeviceKey, "name", Name,
                        "os", OsName(), "ver", K.VERSION, "host", IsHost, "fp", Fingerprint ?? "");
                    // Bekleyen aktivasyon kodu, her yeniden bağlanışta sunucuya gider.
                    string af = ActivationCode;
                    if (!string.IsNullOrEmpty(af)) hello["code"] = af;
                    if (QuickSupport)
                    {
                        hello["qs"] = true;
                        string fc = FirmCode;
                        if (!string.IsNullOrEmpty(fc)) hello["firm"] = fc;
                    }
                    fs.WriteJson(hello);
                    byte t; byte[] p;
                    // Ends when Read reports the stream closed or when Stop sets the flag.
                    while (!stop && fs.Read(out t, out p))
                    {
                        // Only JSON frames are handled; frames of any other type are skipped.
                        if (t != K.T_JSON) continue;
                        var m = Json.Parse(Encoding.UTF8.GetString(p));
                        Handle(m);
                        if (Json.Str(m, "t") != "license") backoff = 1000;
                        failCount = 0;
                    }
                    // Reported only while licensed, so the licence message that Handle put in
                    // LastError is not overwritten when the server then closes the connection.
                    if (Licensed) SetState(false, "Sunucu bağlantısı kapandı");
                }
                catch (Exception ex)
                {
                    SetState(false, Friendly.Net(ex));
                    Log.E("relay", ex);
                    failCount++;
                    Diag.Report(Name, ex);
                }
                // Runs after every connection, clean or failed, so every pending connect request
                // is answered with offline_self before the next attempt.
                Close();
                FailWaits("offline_self");
                if (stop) break;
                // Lisans yoksa ve elde gönderilecek bir kod yoksa 30 sn beklenir; yollanacak
                // bir kod varsa artan aralıkla yeniden denenir.
                if (!Licensed && string.IsNullOrEmpty(ActivationCode)) wake.WaitOne(30000);
                else { wake.WaitOne(backoff); backoff = Math.Min(backoff * 2, 30000); }
                // Clears a Set that arrived during or after the wait, so it can't shorten the next
                // wait.
                wake.Reset();
            }
        }

        /// <summary>
        /// Every 25 seconds writes a ping while Online. A failed write disposes the stream so
        /// Loop's Read ends and a reconnect follows.
        /// </summary>
        private void PingLoop()
        {
            while (!stop)
            {
                Thread.Sleep(25000);
                try { if (Online && fs != null) fs.WriteJson(Json.Obj("t", "ping")); }
                catch { try { if (fs != null) fs.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// Runs on the relay thread, so every event raised from here runs on that thread too.
        /// </summary>
        private void Handle(Dictionary<string, object> m)
        {
            string t = Json.Str(m, "t");
            switch (t)
            {
                // Marks the client licensed and clears the pending activation code, so later
                // hellos no longer carry it. Update details are taken from the same frame.
                case "welcome":
                    Id = Json.Str(m, "id");
                    UpdateVersion = Json.Str(m, "update");
                    UpdateUrl = Json.Str(m, "url");
                    UpdateSetup = Json.Str(m, "setup");
                    UpdateSha = Json.Str(m, "sha256");
                    Licensed = true;
                    ActivationCode = null;
                    // The licence object is optional; when present, a missing expiry reads as 0.
                    var lic = m.ContainsKey("license") ? m["license"] as Dictionary<string, object> : null;
                    if (lic != null) { LicenseExpiry = Json.Lng(lic, "expiry", 0); LicenseName = Json.Str(lic, "name"); }
                    ApplyFirm(m.ContainsKey("firm") ? m["firm"] as Dictionary<string, object> : null, Json.Str(m, "firm_err"));
                    if (QuickSupport)
                    {
                        var su = m.ContainsKey("support") ? m["support"] as Dictionary<string, object> : null;
                        // A missing support object is treated as state none with no one named in
                        // by.
                        SetQsSupport(su != null ? Json.Str(su, "state", "none") : "none", su != null ? Json.Str(su, "by") : null, null);
                    }
                    SetState(true, "");
                    // Only non-quick-support clients ask for the full request list, and the reply
                    // is handled in the support_list case.
                    if (!QuickSupport) Send(Json.Obj("t", "support_list"));
                    break;
                // The connection keeps being read, and this frame does not reset the backoff. The
                // update URL keeps its previous value when the frame has none.
                case "license":
                    Licensed = false;
                    string lr = Json.Str(m, "reason", "lisans_gerekli");
                    UpdateUrl = Json.Str(m, "url", UpdateUrl);
                    SetState(false, LicenseText(lr));
                    stop = false;   // giriş yapılınca HemenBaglan yeniden çalıştırabilsin
                    { var h = LicenseProblem; if (h != null) try { h(lr); } catch { } }
                    break;
                // Reports offline, but the loop keeps reading until the server closes the
                // connection.
                case "replaced":
                    SetState(false, "Bu kimlik başka bir oturumda etkin");
                    break;
                // For old, the update URL is replaced from the frame. For the other reasons only
                // the error text differs.
                case "error":
                    string reason = Json.Str(m, "reason");
                    if (reason == "old")
                    {
                        UpdateUrl = Json.Str(m, "url");
                        SetState(false, "Sürüm eski — lütfen güncelleyin");
                        stop = false; // güncelleme sonrası yeniden bağlanabilsin diye
                    }
                    else SetState(false, reason == "rate" ? "Çok sık bağlanma denemesi yapıldı. Lütfen biraz bekleyin."
                        : reason == "qs_off" ? "Hızlı Destek hizmeti şu an kullanılamıyor."
                        : "Sunucu bağlantıyı kabul etmedi. Birazdan yeniden denenecek.");
                    break;
                case "firm":
                    // A rejected code leaves the current firm fields as they are and only sets
                    // FirmError, defaulting to gecersiz.
                    if (Json.Bool(m, "ok", false))
                        ApplyFirm(m.ContainsKey("firm") ? m["firm"] as Dictionary<string, object> : null, null);
                    else
                    {
                        FirmError = Json.Str(m, "reason", "gecersiz");
                        var hf0 = FirmChanged;
                        if (hf0 != null) try { hf0(); } catch { }
                    }
                    break;
                case "brand":
                    ApplyFirm(m.ContainsKey("firm") ? m["firm"] as Dictionary<string, object> : null, null);
                    break;
                // The decoded image is stored under the path derived from its hash. FirmChanged is
                // raised even when the data is empty or the write fails, so listeners re-read
                // LogoPath.
                case "logo":
                    string lh = Json.Str(m, "hash", ""), ld = Json.Str(m, "data", "");
                    if (lh.Length > 0 && ld.Length > 0)
                    {
                        try { byte[] lb = Convert.FromBase64String(ld); System.IO.Directory.CreateDirectory(Paths.UserDir); System.IO.File.WriteAllBytes(LogoPathFor(lh), lb); }
                        catch (Exception ex) { Log.E("logo", ex); }
                    }
                    { var h = FirmChanged; if (h != null) try { h(); } catch { } }
                    break;
                case "support_state":
                    SetQsSupport(Json.Str(m, "state", "none"), Json.Str(m, "by"), Json.Str(m, "reason"));
                    break;
                // Replaces the whole table. Entries without a rid are dropped, and for a repeated
                // rid the last one wins.
                case "support_list":
                    lock (support) { support.Clear(); object li; if (m.TryGetValue("items", out li) && li is System.Collections.IEnumerable) foreach (object e in (System.Collections.IEnumerable)li) { var x = ToItem(e as Dictionary<string, object>); if (x != null) support[x.Rid] = x; } }
                    FireSupport("list", null);
                    break;
                // New and updated items are both upserted by rid; only the event kind differs.
                case "support_new": case "support_upd":
                    var ni = ToItem(m.ContainsKey("item") ? m["item"] as Dictionary<string, object> : null);
                    if (ni == null) break;
                    lock (support) support[ni.Rid] = ni;
                    FireSupport(t == "support_new" ? "new" : "upd", ni);
                    break;
                case "support_del":
                    SupportItem old;
                    string drid = Json.Str(m, "rid", "");
                    lock (support) { support.TryGetValue(drid, out old); support.Remove(drid); }
                    FireSupport("del", old ?? new SupportItem { Rid = drid });
                    break;
                case "incoming":
                    var hi = Incoming;
                    // Unlike the other events, exceptions from this handler are not caught here,
                    // so they reach Loop's catch and end the connection.
                    if (hi != null) hi(Json.Str(m, "sid"), Json.Str(m, "token"), Json.Str(m, "from"), Json.Str(m, "fromName"));
                    break;
                case "status":
                    var hd = StatusReceived;
                    if (hd != null)
                    {
                        var statuses = new Dictionary<string, bool>();
                        var raw = m.ContainsKey("online") ? m["online"] as Dictionary<string, object> : null;
                        // Any value that is not a boolean counts as offline.
                        if (raw != null) foreach (var kv in raw) statuses[kv.Key] = kv.Value is bool && (bool)kv.Value;
                        hd(statuses);
                    }
                    break;
                case "pkgdevices":
                    var hp = PkgDevicesReceived;
                    if (hp != null)
                    {
                        var list = new List<Tuple<string, string, bool>>();
                        object rd;
                        if (m.TryGetValue("devices", out rd) && rd is System.Collections.IEnumerable)
                            foreach (object e in (System.Collections.IEnumerable)rd)
                            {
                                var dm = e as Dictionary<string, object>;
                                // Missing id or name become empty strings, and a missing online
                                // flag becomes false.
                                if (dm != null) list.Add(Tuple.Create(Json.Str(dm, "id", ""), Json.Str(dm, "name", ""), Json.Bool(dm, "online", false)));
                            }
                        hp(list);
                    }
                    break;
                case "pending": case "connect_fail":
                    // A missing req reads as -1, which matches no request because numbers start at
                    // 1. The first reply for a request, pending or connect_fail, removes its
                    // callback.
                    int req = (int)Json.Lng(m, "req", -1);
                    Action<Dictionary<string, object>> w = null;
                    lock (waits) { if (waits.TryGetValue(req, out w)) waits.Remove(req); }
                    if (w != null) w(m);
                    break;
            }
        }

        /// <summary>
        /// Returns null when there is no rid, which callers use to skip the entry. The state
        /// defaults to waiting and the creation time to 0.
        /// </summary>
        private static SupportItem ToItem(Dictionary<string, object> d)
        {
            if (d == null || string.IsNullOrEmpty(Json.Str(d, "rid"))) return null;
            return new SupportItem
            {
                Rid = Json.Str(d, "rid"), Id = Json.Str(d, "id", ""),
                Name = Json.Str(d, "name", ""), User = Json.Str(d, "user", ""),
                Note = Json.Str(d, "note", ""), State = Json.Str(d, "state", "waiting"),
                By = Json.Str(d, "by", ""), Created = Json.Lng(d, "created", 0),
                Online = Json.Bool(d, "online", false)
            };
        }

        /// <summary>
        /// Handler exceptions are logged and swallowed so one listener can't end the relay thread.
        /// </summary>
        private void FireSupport(string k, SupportItem it)
        {
            var h = SupportChanged;
            if (h != null) { try { h(k, it); } catch (Exception ex) { Log.E("talep olayı", ex); } }
        }

        /// <summary>
        /// The state is stored before listeners run, so a handler reading QsSupportState sees the
        /// new value.
        /// </summary>
        private void SetQsSupport(string state, string by, string reason)
        {
            QsSupportState = state; QsSupportBy = by;
            var h = SupportState;
            if (h != null) { try { h(state, by, reason); } catch { } }
        }

        /// <summary>
        /// A null firm object clears all firm fields. err always replaces FirmError, so a
        /// successful apply clears an earlier error.
        /// </summary>
        private void ApplyFirm(Dictionary<string, object> f, string err)
        {
            FirmError = err;
            if (f == null) { FirmActiveCode = null; FirmName = null; FirmLogoHash = null; }
            else
            {
                FirmActiveCode = Json.Str(f, "code", "");
                FirmName = Json.Str(f, "name", "");
                FirmLogoHash = Json.Str(f, "logo", "");
                // Logo önbellekte yoksa sunucudan istenir.
                if (!string.IsNullOrEmpty(FirmLogoHash) && !System.IO.File.Exists(LogoPathFor(FirmLogoHash)))
                    Send(Json.Obj("t", "logo"));
            }
            var h = FirmChanged;
            if (h != null) try { h(); } catch { }
        }

        /// <summary>
        /// The hash goes through K.CleanHex before it becomes part of the file name under the user
        /// directory.
        /// </summary>
        public static string LogoPathFor(string hash)
        {
            return System.IO.Path.Combine(Paths.UserDir, "firma_logo_" + K.CleanHex(hash) + ".img");
        }

        /// <summary>
        /// Null when no firm logo is set or its file has not been downloaded yet.
        /// </summary>
        public string LogoPath { get {
            string h = FirmLogoHash; if (string.IsNullOrEmpty(h)) return null;
            string p = LogoPathFor(h); return System.IO.File.Exists(p) ? p : null; } }

        /// <summary>
        /// Drops the message silently when there is no stream or the write fails.
        /// </summary>
        private void Send(Dictionary<string, object> o)
        {
            try { if (fs != null) fs.WriteJson(o); } catch { }
        }

        /// <summary>
        /// The code is kept for the next hello even when offline; when online it is also sent now,
        /// and the server's firm frame reports the result.
        /// </summary>
        public void SetFirm(string code)
        {
            FirmCode = code;
            if (Online) Send(Json.Obj("t", "firm", "code", code ?? ""));
        }

        public void SendSupport(string user, string note) { Send(Json.Obj("t", "support", "user", user ?? "", "note", note ?? "")); }
        public void CancelSupport() { Send(Json.Obj("t", "support_cancel")); }
        public void SupportTake(string rid) { Send(Json.Obj("t", "support_take", "rid", rid)); }
        public void SupportClose(string rid) { Send(Json.Obj("t", "support_close", "rid", rid)); }
        public void RefreshSupport() { if (Online) Send(Json.Obj("t", "support_list")); }

        /// <summary>
        /// Takes a snapshot and clears the table under the lock, then runs the callbacks outside it
        /// so a slow callback doesn't block threads that register or complete requests.
        /// </summary>
        private void FailWaits(string reason)
        {
            List<Action<Dictionary<string, object>>> done;
            lock (waits) { done = new List<Action<Dictionary<string, object>>>(waits.Values); waits.Clear(); }
            foreach (var w in done) { try { w(Json.Obj("t", "connect_fail", "reason", reason)); } catch { } }
        }

        /// <summary>
        /// The callback may run on the calling thread, a polling thread or the relay thread, and it
        /// runs once per call.
        /// </summary>
        public void RequestConnect(string target, Action<Dictionary<string, object>> cb)
        {
            // When offline and not stopped, Loop is woken to reconnect at once and a polling
            // thread checks every 250 ms for up to 10 seconds. It then retries the request or
            // reports offline_self.
            if (!Online || fs == null)
            {
                if (stop) { cb(Json.Obj("t", "connect_fail", "reason", "offline_self")); return; }
                wake.Set();
                new Thread(() => {
                    int end = Environment.TickCount + 10000;
                    while (Environment.TickCount < end && (!Online || fs == null)) Thread.Sleep(250);
                    if (Online && fs != null) RequestConnect(target, cb);
                    else cb(Json.Obj("t", "connect_fail", "reason", "offline_self"));
                }) { IsBackground = true }.Start();
                return;
            }
            int id = Interlocked.Increment(ref reqSeq);
            // Registered before writing so a fast reply finds its callback. On write failure the
            // entry is removed and the caller still gets exactly one connect_fail: none here when
            // FailWaits has already taken it.
            lock (waits) { waits[id] = cb; }
            try { fs.WriteJson(Json.Obj("t", "connect", "target", target, "req", id)); }
            catch { bool had; lock (waits) { had = waits.Remove(id); } if (had) cb(Json.Obj("t", "connect_fail", "reason", "offline_self")); }
        }

        /// <summary>
        /// Needs only a stream, not the Online flag; write errors are ignored.
        /// </summary>
        public void Reject(string sid, string reason)
        {
            try { if (fs != null) fs.WriteJson(Json.Obj("t", "reject", "sid", sid, "reason", reason)); }
            catch { }
        }

        /// <summary>
        /// The ids are copied into a list before sending, and the answer arrives later as a status
        /// frame.
        /// </summary>
        public void QueryStatus(IEnumerable<string> ids)
        {
            try { if (Online && fs != null) fs.WriteJson(Json.Obj("t", "status", "ids", new List<string>(ids))); }
            catch { }
        }

        public void QueryPkgDevices()
        {
            try { if (Online && fs != null) fs.WriteJson(Json.Obj("t", "pkgdevices")); } catch { }
        }

        // ---------- kullanıcı dostu mesajlar ----------

        public static string FailText(string reason)
        {
            // Maps connect_fail reasons to user messages, including offline_self, which this class
            // produces itself; unknown reasons get a general retry message.
            switch (reason)
            {
                case "offline": return "Uzak cihaz şu an çevrimdışı.";
                case "unknown": return "Bu kimlikle kayıtlı bir cihaz bulunamadı.";
                case "self": return "Kendi bilgisayarınıza bağlanamazsınız.";
                case "rate": return "Çok fazla deneme yapıldı. Biraz bekleyip yeniden deneyin.";
                case "timeout": return "Uzak cihaz yanıt vermedi.";
                case "qs": return "Hızlı Destek sürümü başka bilgisayarlara bağlanamaz.";
                case "lisans": return "Lisansınız geçersiz veya süresi dolmuş.";
                case "offline_self": return "Sunucuya bağlı değilsiniz. İnternet bağlantınızı kontrol edin.";
                case "busy": return "Uzak cihazda zaten etkin bir oturum var.";
                case "nouser": return "Uzak cihazda oturum açmış kullanıcı yok; gözetimsiz erişim şifresi gerekiyor.";
                default: return "Bağlantı kurulamadı. Lütfen biraz sonra yeniden deneyin.";
            }
        }

        /// <summary>
        /// Maps the reasons carried by license frames, as used in Handle; an unrecognised reason
        /// gets a general retry message.
        /// </summary>
        public static string LicenseText(string reason)
        {
            switch (reason)
            {
                case "lisans_gerekli": return "Bu bilgisayar için lisans etkin değil. Aktivasyon kodunuzu girin.";
                case "kod_gecersiz": return "Girdiğiniz kod bulunamadı. Kodu PD-XXXX-XXXX-XXXX biçiminde, harf ve rakamları kontrol ederek yazın.";
                case "kod_iptal": return "Bu kod iptal edilmiş. Müşteri portalındaki Lisanslarım sayfasından yeni kod üretin.";
                case "kod_baska_cihazda": return "Bu kod başka bir bilgisayarda kullanılıyor. Bu bilgisayar için müşteri portalındaki Lisanslarım sayfasından yeni kod üretin.";
                case "suresi_doldu": return "Lisans süreniz dolmuş. Yenilemek için müşteri portalını kullanın ya da bizimle iletişime geçin.";
                case "iptal": return "Lisansınız iptal edilmiş. Bilgi için bizimle iletişime geçin.";
                case "silindi": return "Bu cihazın lisans kodu müşteri portalından silindi. Kullanmaya devam etmek için yeni bir aktivasyon kodu girin.";
                default: return "Lisans doğrulanamadı. Lütfen biraz sonra yeniden deneyin.";
            }
        }

        public static string OsName()
        {
            // Windows 11 de ana sürüm olarak 10 döndürür; yapı numarasıyla ayrılır.
            try
            {
                var v = Environment.OSVersion.Version;
                // For example, version 10.0.22631 gives Windows 11, 6.1 gives Windows 7, and
                // anything unmatched is named from its full version string.
                string name = v.Major == 10 ? (v.Build >= 22000 ? "Windows 11" : "Windows 10")
                    : v.Major == 6 && v.Minor == 3 ? "Windows 8.1" : v.Major == 6 && v.Minor == 2 ? "Windows 8"
                    : v.Major == 6 && v.Minor == 1 ? "Windows 7" : "Windows " + v.ToString();
                return name + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            }
            catch { return "Windows"; }
        }

        /// <summary>
        /// Filled only by ToItem from server frames; Created is the key SupportItems sorts by.
        /// </summary>
        public class SupportItem
        {
            public string Rid, Id, Name, User, Note, State, By;
            public long Created;
            public bool Online;
        }
    }
}
