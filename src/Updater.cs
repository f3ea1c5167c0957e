using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace CalroZo
{
    /// <summary>
    /// Otomatik güncelleme. Sunucu yeni sürüm bildirince hem ajan hem Hızlı Destek
    /// bunu fark eder, indirir, SHA-256 doğrular ve kurar ya da kendini değiştirir.
    ///
    /// Bütünlük: indirilen dosyanın SHA-256 'ı bildirilen değerle eşleşmek zorunda.
    /// İndirme yalnız HTTPS, TLS 1.2.
    ///
    /// Akış:
    ///  • tam ajan        → setup /S (mevcut kurulumu sessizce yükseltir).
    ///  • tam görüntüleme → setup /S /RUNAPP=1, yönetici onayıyla.
    ///  • portable ajan   → yeni exe --qs-install (o kendini kurar).
    ///  • portable        → yeni tek dosyayı eskinin yerine alıp kendini değiştir + yeniden başlat.
    ///
    /// Güncelleme asla oturumu düşürmez: iş sürerken ertelenir.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Selects the install path in Run and the download file name prefix: the portable modes
        /// save as CalroZo-HizliDestek-&lt;ver&gt;.exe, the full modes as
        /// CalroZo-Setup-&lt;ver&gt;.exe.
        /// </summary>
        public enum Mode
        {
            FullAgent,   // tam kurulu ajan → sessizce yükselt
            FullUser,    // tam kurulu görüntüleme → yönetici onayıyla yükselt
            QsPortable,  // portable → kendini değiştir
            QsAgent      // portable ajan → indirilen exe --qs-install (o kendini kurar)
        }

        /// <summary>
        /// 0 or 1, switched with Interlocked.Exchange in Check and reset in the worker's finally,
        /// so a second Check while one worker runs returns at once.
        /// </summary>
        private static int busy;                 // aynı anda tek upgrade
        /// <summary>
        /// Set only after an installer or the new exe has been launched, so a version that failed
        /// or was refused is tried again later.
        /// </summary>
        private static string doneVer;           // bu sürümün kurulumu bu süreçte zaten başlatıldı
        private static long nextTry;             // başarısızlık sonrası yeniden deneme zamanı

        /// <summary>Son durum. Olay değil → kayıpsız okunur.</summary>
        public static string LastStatus;
        public static event Action<string> Status;

        public static Action BeforeExit;         // portable kendini değiştirip çıkacaksa

        private static void Say(string s)
        {
            LastStatus = s;
            Log.W("güncelleme: " + s);
            Action<string> h = Status;
            if (h != null) try { h(s); } catch { }
        }

        /// <summary>Ana döngüden her tur çağrılır — yeni sürüm varsa tek seferlik indir + kurar.
        /// idle: true döndürene kadar kurulum bekler.</summary>
        public static void Check(RelayClient relay, Mode mode, Func<bool> idle)
        {
            // A version without a SHA-256 is never downloaded, because nothing could be checked
            // against it.
            if (relay == null || string.IsNullOrEmpty(relay.UpdateVersion) || string.IsNullOrEmpty(relay.UpdateSha)) return;
            if (relay.UpdateVersion == doneVer) return;                    // bu süreç zaten kuruyor/kurdu
            // The second test caps the wait at one hour, so a TickCount wrap that makes nextTry
            // look far ahead cannot hold retries back longer than that.
            if (Environment.TickCount < nextTry && nextTry - Environment.TickCount < 3600000) return;
            if (Interlocked.Exchange(ref busy, 1) == 1) return;

            string ver = relay.UpdateVersion;
            // The setup package URL wins over the plain URL when the relay gives both.
            string url = relay.UpdateSetup != null ? relay.UpdateSetup : relay.UpdateUrl;
            string sha = relay.UpdateSha;
            new Thread(delegate()
            {
                try { Run(ver, url, sha, mode, idle); }
                catch (Exception e)
                {
                    Log.E("güncelleme", e);
                    // This matches the message text thrown after a failed SHA-256 check in Run;
                    // changing either text changes which status the user sees.
                    Say((e is IOException) && e.Message.StartsWith("dosya doğrulanamadı")
                        ? "Güncelleme dosyası doğrulanamadı; daha sonra yeniden denenecek"
                        : "Güncelleme şu an yapılamadı; daha sonra yeniden denenecek");
                    nextTry = Environment.TickCount + 3600000;
                }
                finally { Interlocked.Exchange(ref busy, 0); }
            }) { IsBackground = true, Name = "guncelleme" }.Start();
        }

        private static void Run(string ver, string url, string sha, Mode mode, Func<bool> idle)
        {
            // A non-HTTPS or empty URL returns without an error status and without setting
            // nextTry.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return; // güvenli olmayan yol → okumayız bile
            int waited = 0;
            // A null idle installs at once; otherwise idle is polled every 15 s and the waiting
            // notice is shown only on the first pass.
            while (idle != null && !idle())
            {
                // Oturum sürerken bekle; kullanıcıya bir kez bildir.
                if (waited++ == 0) Say("Yeni sürüm " + ver + " oturum bitince kurulacak");
                Thread.Sleep(15000);
            }

            string dir = Path.Combine(Path.GetTempPath(), "CalroZo_guncelleme");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, (mode == Mode.QsAgent || mode == Mode.QsPortable
                ? "CalroZo-HizliDestek-" : "CalroZo-Setup-") + ver + ".exe");

            // A file already in the temp folder is reused only if its hash still matches;
            // otherwise it is downloaded again.
            if (!File.Exists(file) || !ShaOk(file, sha)) Download(url, file, ver);
            // Checked again after the download, and a mismatching file is deleted so the next
            // attempt starts fresh.
            if (!ShaOk(file, sha))
            {
                try { File.Delete(file); } catch { }
                throw new IOException("dosya doğrulanamadı (SHA-256 uyuşmuyor)");
            }

            Say("Sürüm " + ver + " kuruluyor…");
            switch (mode)
            {
                case Mode.FullAgent:
                    // Records the version being installed before the silent setup starts; a
                    // failure to write it does not stop the install.
                    try { File.WriteAllText(Path.Combine(Paths.MachineDir, "guncelleme_sonrasi.txt"), ver); } catch { }
                    Sh.Run(file, "/S", 1000);
                    doneVer = ver;
                    break;
                case Mode.FullUser:
                    int r = Elevation.RunElevated(file, "/S /RUNAPP=1", 1000);
                    // -1 sets its own status and one-hour retry and returns without throwing; -2
                    // goes through the general failure path; any other result counts as launched.
                    if (r == -1) { Say("Güncelleme için yönetici onayı gerekli — 1 saat sonra yeniden sorulacak"); nextTry = Environment.TickCount + 3600000; return; }
                    if (r == -2) throw new IOException("kurulum başlatılamadı");
                    doneVer = ver;
                    break;
                case Mode.QsAgent:
                    Process.Start(new ProcessStartInfo(file, "--qs-install") { UseShellExecute = false, CreateNoWindow = true });
                    doneVer = ver;
                    break;
                case Mode.QsPortable:
                    string self = Assembly.GetEntryAssembly().Location;
                    string old = self + ".eski";
                    // File.Move throws if the target exists, so a leftover .eski from an earlier
                    // update has to go first.
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    File.Move(self, old);                 // çalışan exe yeniden adlandırılabilir
                    try { File.Copy(file, self, true); }
                    catch { try { File.Move(old, self); } catch { } throw; }
                    doneVer = ver;
                    Say("Yeni sürüm açılıyor…");
                    // Runs while this process is still alive, before the new exe starts and Exit
                    // ends it.
                    if (BeforeExit != null) { try { BeforeExit(); } catch { } }
                    Process.Start(new ProcessStartInfo(self, "--updated") { UseShellExecute = false });
                    Environment.Exit(0);
                    break;
            }
        }

        private static void Download(string url, string file, string ver)
        {
            // This setting is process-wide, so every later HttpWebRequest in the process uses TLS
            // 1.2 as well.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Data goes to a .part file and is renamed only after the stream ends, so an
            // interrupted download never sits under the final name.
            string part = file + ".part";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "CalroZo/" + K.VERSION;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream fs = File.Create(part))
            {
                long total = resp.ContentLength, done = 0; int lastPct = -1;
                byte[] buf = new byte[65536]; int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n); done += n;
                    // Example: total 50,000,000 bytes and done 12,000,000 gives 24.
                    int pct = total > 0 ? (int)(done * 100 / total) : -1;
                    // Status changes only when the tens digit changes, for example 19 to 20, which
                    // keeps the log to about ten lines per download.
                    if (pct / 10 != lastPct / 10) { lastPct = pct; Say("Yeni sürüm " + ver + " indiriliyor" + (pct >= 0 ? " %" + pct : "…")); }
                }
            }
            // File.Move will not overwrite, so an existing file of the final name is removed
            // first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
        }

        private static bool ShaOk(string file, string sha)
        {
            try
            {
                using (SHA256 h = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                    return string.Equals(Crypto.Hex(h.ComputeHash(fs)), sha, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Açılışta: bir önceki portable yükseltmenin çöp kalan eski dosyasını sil.</summary>
        public static void CleanupOld()
        {
            try
            {
                string self = Assembly.GetEntryAssembly().Location;
                string old = self + ".eski";
                // Up to 10 tries 500 ms apart (about 5 s), giving the old process time to exit and
                // release its file.
                for (int i = 0; i < 10 && File.Exists(old); i++)
                {
                    try { File.Delete(old); } catch { Thread.Sleep(500); }
                }
            }
            catch { }
        }
    }
}
