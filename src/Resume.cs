/*
 * Holds reconnect tokens in a locked static map, each tied to a viewer, a control flag and an
 * expiry in milliseconds since the Unix epoch. Issue creates a random token with no expiry, Ended
 * starts its grace period, and Take hands the entry back once, and only to the matching viewer.
 * Expired entries are pruned on Issue, Take and Export. Export and ImportFile carry live tokens
 * through a file as token|viewer|flag lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalroZo
{
    /// <summary>Tekrar Bağlan için jetonlar. Oturum bitince jeton 3 dakika daha geçerli
    /// kalır; Take ile bir kez kullanılır.</summary>
    public static class Resume
    {
        public class Entry { public string Viewer; public bool Control; public long Exp; }
        const long GRACE = 180 * 1000;

        static readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>();
        static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; } }

        public static string Issue(string viewer, bool control)
        {
            string tok = Crypto.Hex(Crypto.Rand(16));
            // An expiry of MaxValue keeps pruning from removing the token while the session runs.
            lock (map) { Prune(); map[tok] = new Entry { Viewer = viewer, Control = control, Exp = long.MaxValue }; }
            return tok;
        }

        public static void Revoke(string token)
        {
            lock (map) map.Remove(token);
        }

        public static void Ended(string token)
        {
            // Starts the grace countdown: ending at Now = 1,000,000 sets Exp to 1,180,000. Unknown
            // tokens are ignored.
            lock (map) { Entry e; if (map.TryGetValue(token, out e)) e.Exp = Now + GRACE; }
        }

        public static Entry Take(string token, string viewer)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (map)
            {
                Prune();
                Entry e;
                // A wrong viewer gets null, and the token stays in the map for the right one.
                if (!map.TryGetValue(token, out e) || e.Viewer != viewer) return null;
                map.Remove(token);
                return e;
            }
        }

        static void Prune()
        {
            long now = Now;
            List<string> dead = new List<string>();
            // An entry expires only once Exp is strictly below now. Keys are gathered first
            // because the map can't change while it is being enumerated.
            foreach (var kv in map) if (kv.Value.Exp < now) dead.Add(kv.Key);
            foreach (string k in dead) map.Remove(k);
        }

        /// <summary>Verilen bitiş zamanıyla bir jeton kaydeder.</summary>
        public static void Add(string token, string viewer, bool control, long exp)
        {
            lock (map) map[token] = new Entry { Viewer = viewer, Control = control, Exp = exp };
        }

        public static List<string> Export()
        {
            List<string> r = new List<string>();
            lock (map)
            {
                Prune();
                foreach (var kv in map)
                    r.Add(kv.Key + "|" + kv.Value.Viewer + "|" + (kv.Value.Control ? 1 : 0));
            }
            return r;
        }

        /// <summary>Dosyadaki jetonları oku, içe al, dosyayı sil.
        /// Dosya 5 dakikadan eskiyse içeriği atılır.</summary>
        public static void ImportFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var fi = new FileInfo(path);
                if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes < 5)
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        var p = line.Split('|');
                        // Lines with fewer than three fields, or with a token that is not 32
                        // characters long, are skipped.
                        if (p.Length < 3 || p[0].Length != 32) continue;
                        Add(p[0], p[1], p[2] == "1", Now + GRACE);
                    }
                }
                // The file is deleted even when it is too old, so it is imported at most once.
                File.Delete(path);
            }
            catch (Exception e) { Log.E("", e); }
        }
    }
}
