/*
 * Turns off UI effects, client-area animation, drop shadows, minimize animation, ClearType and the
 * desktop wallpaper through SystemParametersInfo during remote sessions, then puts them back.
 * Begin and End only enqueue work for one background thread, created on first use, so requests run
 * in arrival order. Under lk, a reference count lets only the first Begin save and disable the
 * settings, and only the last End restore them. The saved values are also written as JSON to a
 * backup file in the machine or user directory, chosen by the service flag, so a Begin after a
 * crash can restore from it first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CalroZo
{
    /// <summary>Uzak oturumda pencere animasyonu, gölge, masaüstü duvar kağıdı ve ClearType
    /// görüntüyü ağırlaştırır. Bunları SPI üzerinden kapatır, sayaçla tutar (iki izleyici aynı
    /// anda gelince ilkinin bitişi diğerini bozmasın) ve son oturum kapanınca geri yükleriz.
    /// Tüm işler tek bir seri iş parçacığında sırayla çalışır.</summary>
    public static class VisualFx
    {
        const uint SPIF_SENDCHANGE = 2;
        const uint GET_UIEFFECTS = 0x103E, SET_UIEFFECTS = 0x103F;
        const uint GET_CLIENTANIM = 0x1042, SET_CLIENTANIM = 0x1043;
        const uint GET_DROPSHADOW = 0x1024, SET_DROPSHADOW = 0x1025;
        const uint GET_ANIMATION = 0x0048, SET_ANIMATION = 0x0049;
        const uint GET_FONTSMOOTHINGTYPE = 0x200A, SET_FONTSMOOTHINGTYPE = 0x200B;
        const uint GET_DESKWALLPAPER = 0x0073, SET_DESKWALLPAPER = 0x0014;

        static readonly object lk = new object();
        /// <summary>
        /// Number of Begins not yet matched by an End.
        /// </summary>
        static int refs;
        /// <summary>
        /// Values read by the first Begin and restored by the last End; null at other times.
        /// </summary>
        static Dictionary<string, object> saved;

        static string BackupFile(bool service)
        {
            return Path.Combine(service ? Paths.MachineDir : Paths.UserDir, "gorsel_yedek.json");
        }

        static readonly BlockingCollection<Action> q = new BlockingCollection<Action>();
        static Thread worker;

        static void Enqueue(Action a)
        {
            // The lock stops two simultaneous first calls from both starting a worker. The queue
            // is unbounded, and the worker never exits.
            lock (q)
            {
                if (worker == null)
                {
                    worker = new Thread(delegate ()
                    {
                        // A failing action is logged, and the loop moves on to the next one.
                        foreach (Action x in q.GetConsumingEnumerable()) try { x(); } catch (Exception e) { Log.E("", e); }
                    }) { IsBackground = true, Name = "gorsel-fx" };
                    worker.Start();
                }
            }
            q.Add(a);
        }

        public static void Begin(bool service) { Enqueue(delegate () { BeginNow(service); }); }
        public static void End(bool service) { Enqueue(delegate () { EndNow(service); }); }

        static void BeginNow(bool service)
        {
            // Only the call that raises refs from 0 does the work: with two viewers, 0→1 disables
            // the effects and 1→2 returns. refs rises even if the work throws, so End stays
            // balanced.
            lock (lk) { if (refs++ > 0) return; try
            {
                // Önceki oturum çökmüşse değerler hâlâ kapalı kalmış olabilir; yedek dosyası doğru
                // değerleri tutar, önce onu geri yükleyip sonra tekrar kapat.
                string bf = BackupFile(service);
                if (File.Exists(bf))
                {
                    try { Apply(Json.Parse(File.ReadAllText(bf))); } catch (Exception e) { Log.E("", e); }
                    try { File.Delete(bf); } catch { }
                }
                // Read runs after the backup is applied, so saved holds the user's values, and
                // these reach the backup file before anything is changed.
                saved = Read(service);
                try { Directory.CreateDirectory(Path.GetDirectoryName(bf)); File.WriteAllText(bf, Json.Ser(saved)); } catch { }
                SetBool(SET_UIEFFECTS, false);
                SetBool(SET_CLIENTANIM, false);
                SetBool(SET_DROPSHADOW, false);
                SetMinAnimate(false);
                // Font smoothing is changed only when the saved type is 2; any other type is left
                // as it is.
                if (Long(saved, "smooth") == 2) SetUInt(SET_FONTSMOOTHINGTYPE, 1);  // Standart, ClearType değil
                // The wallpaper is cleared, by setting an empty path, only when one was set.
                if (!string.IsNullOrEmpty(Json.Str(saved, "wall")))
                    N.SystemParametersInfo(SET_DESKWALLPAPER, 0, string.Empty, SPIF_SENDCHANGE);
                Log.W("görsel efektler oturum için kapatıldı");
            } catch (Exception e) { Log.E("", e); } }
        }

        static void EndNow(bool service)
        {
            lock (lk)
            {
                // An End with refs at 0 is ignored. With refs at 2 it only drops to 1, and the
                // restore runs when refs reaches 0.
                if (refs == 0 || --refs > 0) return;
                try { if (saved != null) Apply(saved); Log.W("görsel efektler geri yüklendi"); }
                catch (Exception e) { Log.E("", e); }
                saved = null;
                // The backup is removed once the values are restored, so the next Begin doesn't
                // reapply it.
                try { File.Delete(BackupFile(service)); } catch { }
            }
        }

        static Dictionary<string, object> Read(bool service)
        {
            var d = new Dictionary<string, object>();
            // These defaults (effects on, smoothing type 2) are returned when a query fails.
            d["ui"] = GetBool(GET_UIEFFECTS, true);
            d["client"] = GetBool(GET_CLIENTANIM, true);
            d["shadow"] = GetBool(GET_DROPSHADOW, true);
            d["minanim"] = GetMinAnimate();
            d["smooth"] = (long)GetUInt(GET_FONTSMOOTHINGTYPE, 2);
            StringBuilder sb = new StringBuilder(1040);
            // The buffer capacity of 1040 characters is passed as the size, and a failed call
            // gives an empty string.
            string wall = N.SystemParametersInfo(GET_DESKWALLPAPER, (uint)sb.Capacity, sb, 0) ? sb.ToString() : string.Empty;
            // Hizmet olarak çalışırken değer boş dönebilir; o zaman aktif konsol kullanıcısının
            // kayıt dalındaki değeri kullanılır.
            if (string.IsNullOrEmpty(wall) && service) wall = ConsoleUserWallpaper();
            d["wall"] = wall ?? string.Empty;
            return d;
        }

        static void Apply(Dictionary<string, object> d)
        {
            SetBool(SET_UIEFFECTS, Json.Bool(d, "ui", true));
            SetBool(SET_CLIENTANIM, Json.Bool(d, "client", true));
            SetBool(SET_DROPSHADOW, Json.Bool(d, "shadow", true));
            SetMinAnimate(Json.Bool(d, "minanim", true));
            long sm = Long(d, "smooth");
            // Only types 1 and 2 are applied; a missing key reads as 0 and is skipped.
            if (sm == 1 || sm == 2) SetUInt(SET_FONTSMOOTHINGTYPE, (uint)sm);
            string wall = Json.Str(d, "wall");
            // An empty saved wallpaper leaves the current wallpaper in place.
            if (!string.IsNullOrEmpty(wall)) N.SystemParametersInfo(SET_DESKWALLPAPER, 0, wall, SPIF_SENDCHANGE);
        }

        static long Long(this Dictionary<string, object> d, string k) { return Json.Lng(d, k, 0); }

        /// <summary>
        /// The default is written into the buffer first and returned if the call fails; GetUInt
        /// works the same way.
        /// </summary>
        static bool GetBool(uint act, bool def)
        {
            IntPtr p = Marshal.AllocHGlobal(4);
            try { Marshal.WriteInt32(p, def ? 1 : 0); return N.SystemParametersInfo(act, 0, p, 0) ? Marshal.ReadInt32(p) != 0 : def; }
            finally { Marshal.FreeHGlobal(p); }
        }
        static uint GetUInt(uint act, uint def)
        {
            IntPtr p = Marshal.AllocHGlobal(4);
            try { Marshal.WriteInt32(p, (int)def); return N.SystemParametersInfo(act, 0, p, 0) ? (uint)Marshal.ReadInt32(p) : def; }
            finally { Marshal.FreeHGlobal(p); }
        }
        /// <summary>
        /// The setters pass the value itself in the pointer argument rather than through a buffer.
        /// </summary>
        static void SetBool(uint act, bool v) { N.SystemParametersInfo(act, 0, new IntPtr(v ? 1 : 0), SPIF_SENDCHANGE); }
        static void SetUInt(uint act, uint v) { N.SystemParametersInfo(act, 0, new IntPtr(v), SPIF_SENDCHANGE); }

        static bool GetMinAnimate()
        {
            N.ANIMATIONINFO ai = new N.ANIMATIONINFO(); ai.cbSize = (uint)Marshal.SizeOf(typeof(N.ANIMATIONINFO));
            // A failed query counts as animation on.
            return !N.SystemParametersInfo(GET_ANIMATION, ai.cbSize, ref ai, 0) || ai.iMinAnimate != 0;
        }
        static void SetMinAnimate(bool on)
        {
            N.ANIMATIONINFO ai = new N.ANIMATIONINFO(); ai.cbSize = (uint)Marshal.SizeOf(typeof(N.ANIMATIONINFO));
            ai.iMinAnimate = on ? 1 : 0;
            N.SystemParametersInfo(SET_ANIMATION, ai.cbSize, ref ai, SPIF_SENDCHANGE);
        }

        static string ConsoleUserWallpaper()
        {
            IntPtr tok = IntPtr.Zero;
            try
            {
                // Uses the token of the active console session's user; if that fails, the result
                // is null.
                if (!N.WTSQueryUserToken(N.WTSGetActiveConsoleSessionId(), out tok)) return null;
                using (WindowsIdentity wi = new WindowsIdentity(tok))
                using (RegistryKey k = Registry.Users.OpenSubKey(wi.User.Value + "\\" + @"Control Panel\Desktop"))
                    return k == null ? null : k.GetValue("Wallpaper") as string;
            }
            catch (Exception e) { Log.E("", e); return null; }
            finally { if (tok != IntPtr.Zero) N.CloseHandle(tok); }
        }
    }
}
