// Stand-in for the vendor's relay server (a test/dev replacement, not the real one): TLS frames and HTTP on one port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalroZoRelay
{
    /// <summary>Quick Support side of the relay: ids, firms, support requests, updates,
    /// diagnostics. Licensed (non-qs) clients are always refused.</summary>
    public class RelayServer
    {
        public const string Host = "relay.vendor.example";

        readonly string dataDir, firmsFile;
        readonly int port;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 0x4000000 };
        readonly object logLock = new object();
        readonly Random rnd = new Random();
        readonly Dictionary<string, string> ids = new Dictionary<string, string>();        // key -> id
        readonly Dictionary<string, Conn> live = new Dictionary<string, Conn>();         // key -> connection
        readonly Dictionary<string, Support> support = new Dictionary<string, Support>(); // key -> request
        readonly Dictionary<string, Firm> firms = new Dictionary<string, Firm>();
        TcpListener listener;
        X509Certificate2 cert;
        volatile bool stopping;

        class Firm { public string Code, Name, LogoFile, LogoHash; }
        class Support { public string Firm, User, Note; }
        class Conn { public TcpClient Tcp; public Stream S; public string Key, Id; public Firm Firm; public volatile bool Replaced; public readonly object W = new object(); }

        public RelayServer(string dataDir, string firmsFile, int port)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            this.firmsFile = Path.GetFullPath(firmsFile);
            this.port = port;
        }

        public void Start()
        {
            Directory.CreateDirectory(dataDir);
            cert = new X509Certificate2(Path.Combine(dataDir, "relay.pfx"), "", X509KeyStorageFlags.Exportable);
            LoadFirms();
            string idf = Path.Combine(dataDir, "ids.json");
            if (File.Exists(idf))
                foreach (var kv in json.Deserialize<Dictionary<string, object>>(File.ReadAllText(idf)))
                    ids[kv.Key] = Convert.ToString(kv.Value);
            stopping = false;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "relay-accept" }.Start();
            Log("relay listening on port " + port + ", data " + dataDir + ", " + firms.Count + " firm(s), " + ids.Count + " known id(s)");
        }

        public void Stop()
        {
            stopping = true;
            try { listener.Stop(); } catch { }
            List<Conn> all;
            lock (live) { all = new List<Conn>(live.Values); live.Clear(); }
            foreach (var c in all) Close(c);
            Log("relay stopped");
        }

        void LoadFirms()
        {
            string dir = Path.GetDirectoryName(firmsFile);
            foreach (Dictionary<string, object> f in json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(firmsFile)))
            {
                var firm = new Firm { Code = Str(f, "code"), Name = Str(f, "name"), LogoFile = Path.Combine(dir, Str(f, "logo")) };
                firm.LogoHash = File.Exists(firm.LogoFile) ? Sha256(firm.LogoFile) : "";
                firms[firm.Code] = firm;
            }
        }

        public void Log(string line)
        {
            string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line;
            lock (logLock)
            {
                Console.WriteLine(s);
                try { File.AppendAllText(Path.Combine(dataDir, "relay.log"), s + "\n"); } catch { }
            }
        }

        void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch { if (stopping) return; Thread.Sleep(100); continue; }
                new Thread(() => Serve(tcp)) { IsBackground = true, Name = "relay-conn" }.Start();
            }
        }

        void Serve(TcpClient tcp)
        {
            var c = new Conn { Tcp = tcp };
            string peer = "?";
            try
            {
                peer = tcp.Client.RemoteEndPoint.ToString();
                tcp.NoDelay = true;
                tcp.ReceiveTimeout = 30000;
                var ssl = new SslStream(tcp.GetStream(), false);
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                c.S = ssl;
                int first = ssl.ReadByte();
                if (first < 0) return;
                if ((first >= 'A' && first <= 'Z') || (first >= 'a' && first <= 'z')) { Http(ssl, (char)first); return; }
                tcp.ReceiveTimeout = 120000;   // the client pings every 25 s
                byte t; byte[] p;
                while (!stopping && ReadFrame(ssl, first, out t, out p))
                {
                    first = -1;
                    if (t != 1) continue;
                    var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(p));
                    if (!Handle(c, m)) break;
                }
            }
            catch (Exception e) { if (!stopping && !c.Replaced) Log("connection " + peer + (c.Id != null ? " id=" + c.Id : "") + " ended: " + e.GetType().Name + ": " + e.Message); }
            finally
            {
                if (!string.IsNullOrEmpty(c.Key) && !c.Replaced) Log("connection closed: id=" + c.Id);
                if (c.Key != null) lock (live) { Conn cur; if (live.TryGetValue(c.Key, out cur) && cur == c) live.Remove(c.Key); }
                Close(c);
            }
        }

        static void Close(Conn c)
        {
            try { if (c.S != null) c.S.Dispose(); } catch { }
            try { c.Tcp.Close(); } catch { }
        }

        // ---------------------------------------------------------------- frames

        /// <summary>Reads one frame; first is its type byte if already read, else -1.</summary>
        static bool ReadFrame(Stream s, int first, out byte t, out byte[] p)
        {
            t = 0; p = null;
            byte[] h = new byte[5];
            int off = 0;
            if (first >= 0) { h[0] = (byte)first; off = 1; }
            int got = Fill(s, h, off, 5 - off);
            if (got == 0 && off == 0) return false;
            if (got < 5 - off) throw new EndOfStreamException("cut frame header");
            int n = (h[1] << 24) | (h[2] << 16) | (h[3] << 8) | h[4];
            if (n < 0 || n > 64 * 1024 * 1024) throw new InvalidDataException("frame length " + n);
            p = new byte[n];
            if (Fill(s, p, 0, n) < n) throw new EndOfStreamException("cut frame");
            t = h[0];
            return true;
        }

        static int Fill(Stream s, byte[] b, int off, int n)
        {
            int got = 0, r;
            while (got < n && (r = s.Read(b, off + got, n - got)) > 0) got += r;
            return got;
        }

        void Send(Conn c, Dictionary<string, object> m)
        {
            byte[] p = Encoding.UTF8.GetBytes(json.Serialize(m));
            byte[] f = new byte[5 + p.Length];
            f[0] = 1; f[1] = (byte)(p.Length >> 24); f[2] = (byte)(p.Length >> 16); f[3] = (byte)(p.Length >> 8); f[4] = (byte)p.Length;
            Buffer.BlockCopy(p, 0, f, 5, p.Length);
            lock (c.W) { c.S.Write(f, 0, f.Length); c.S.Flush(); }
        }

        static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // ---------------------------------------------------------------- messages

        /// <summary>Answers one message; false ends the connection.</summary>
        bool Handle(Conn c, Dictionary<string, object> m)
        {
            string t = Str(m, "t");
            if (t == "ping") { Send(c, Obj("t", "pong")); return true; }
            if (c.Key == null)
            {
                if (t != "hello" || Str(m, "key") == "") { Log("first message is not a hello: " + t); return false; }
                object qs; m.TryGetValue("qs", out qs);
                if (!(qs is bool && (bool)qs))
                {
                    // Full, licensed app: this stand-in never grants a licence.
                    string reason = Str(m, "code") != "" ? "kod_gecersiz" : "lisans_gerekli";
                    Log("licence refused: name=" + Str(m, "name") + " ver=" + Str(m, "ver") + " reason=" + reason);
                    Send(c, Obj("t", "license", "reason", reason));
                    c.Key = "";   // later messages other than ping are ignored
                    return true;
                }
                Hello(c, m);
                return true;
            }
            if (c.Key == "") return true;
            switch (t)
            {
                case "firm":
                    string code = Str(m, "code").Trim();
                    Firm f;
                    if (code == "") { c.Firm = null; Send(c, Obj("t", "firm", "ok", true)); Log("firm cleared: id=" + c.Id); }
                    else if (firms.TryGetValue(code, out f)) { c.Firm = f; Send(c, Obj("t", "firm", "ok", true, "firm", FirmObj(f))); Log("firm set: id=" + c.Id + " firm=" + code); }
                    else { Send(c, Obj("t", "firm", "ok", false, "reason", "gecersiz")); Log("firm refused: id=" + c.Id + " code=" + code); }
                    break;
                case "logo":
                    if (c.Firm != null && File.Exists(c.Firm.LogoFile))
                        Send(c, Obj("t", "logo", "hash", c.Firm.LogoHash, "data", Convert.ToBase64String(File.ReadAllBytes(c.Firm.LogoFile))));
                    else Send(c, Obj("t", "logo"));
                    break;
                case "support":
                    if (c.Firm == null) { Send(c, Obj("t", "support_state", "state", "error", "reason", "firma")); break; }
                    var s = new Support { Firm = c.Firm.Code, User = Str(m, "user"), Note = Str(m, "note") };
                    lock (support) support[c.Key] = s;
                    Log("support request: id=" + c.Id + " firm=" + s.Firm + " user=" + s.User + " note=" + s.Note);
                    Send(c, Obj("t", "support_state", "state", "waiting"));
                    break;
                case "support_cancel":
                    bool had;
                    lock (support) had = support.Remove(c.Key);
                    Log("support cancelled: id=" + c.Id + (had ? "" : " (no open request)"));
                    Send(c, Obj("t", "support_state", "state", "closed"));
                    break;
                default:
                    break;   // connect, support_list, support_take…: the full app's work, not a QS client's
            }
            return true;
        }

        void Hello(Conn c, Dictionary<string, object> m)
        {
            c.Key = Str(m, "key");
            c.Id = IdFor(c.Key);
            Conn old;
            lock (live) { live.TryGetValue(c.Key, out old); live[c.Key] = c; }
            if (old != null)
            {
                old.Replaced = true;
                try { Send(old, Obj("t", "replaced")); } catch { }
                Close(old);
                Log("replaced older connection: id=" + c.Id);
            }
            var w = Obj("t", "welcome", "id", c.Id);
            string code = Str(m, "firm").Trim();
            Firm f;
            if (code != "" && firms.TryGetValue(code, out f)) { c.Firm = f; w["firm"] = FirmObj(f); }
            else if (code != "") w["firm_err"] = "gecersiz";
            string ver, url, sha;
            if (UpdateFor(Str(m, "ver"), out ver, out url, out sha)) { w["update"] = ver; w["url"] = url; w["sha256"] = sha; }
            bool waiting;
            lock (support) waiting = support.ContainsKey(c.Key);
            w["support"] = Obj("state", waiting ? "waiting" : "none");
            Send(c, w);
            Log("welcome: id=" + c.Id + " name=" + Str(m, "name") + " os=" + Str(m, "os") + " ver=" + Str(m, "ver")
                + (code != "" ? " firm=" + code + (c.Firm != null ? "" : " (unknown)") : "") + (ver != null ? " update=" + ver : ""));
        }

        static Dictionary<string, object> FirmObj(Firm f) { return Obj("code", f.Code, "name", f.Name, "logo", f.LogoHash); }

        string IdFor(string key)
        {
            lock (ids)
            {
                string id;
                if (ids.TryGetValue(key, out id)) return id;
                do id = rnd.Next(100000000, 1000000000).ToString(); while (ids.ContainsValue(id));
                ids[key] = id;
                var copy = new Dictionary<string, object>();
                foreach (var kv in ids) copy[kv.Key] = kv.Value;
                string path = Path.Combine(dataDir, "ids.json");
                File.WriteAllText(path + ".tmp", json.Serialize(copy));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
                Log("new id " + id + " for key " + key);
                return id;
            }
        }

        // ---------------------------------------------------------------- updates

        /// <summary>The configured update file (data/update.json), or null; a relative path is taken from the data folder.</summary>
        string UpdateFile(out string version)
        {
            version = null;
            string cfg = Path.Combine(dataDir, "update.json");
            if (!File.Exists(cfg)) return null;
            try
            {
                var u = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfg));
                version = Str(u, "version");
                string file = Str(u, "file");
                if (file == "") return null;
                file = Path.Combine(dataDir, file);
                return File.Exists(file) ? file : null;
            }
            catch (Exception e) { Log("update.json unreadable: " + e.Message); return null; }
        }

        bool UpdateFor(string clientVer, out string ver, out string url, out string sha)
        {
            url = sha = null;
            string file = UpdateFile(out ver);
            Version have, offer;
            if (file == null || !Version.TryParse(ver ?? "", out offer) || !Version.TryParse(clientVer, out have) || offer <= have) { ver = null; return false; }
            url = "https://" + Host + "/indir/" + Path.GetFileName(file);
            sha = Sha256(file);
            return true;
        }

        static string Sha256(string file)
        {
            using (var h = SHA256.Create())
            using (var fs = File.OpenRead(file))
                return BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // ---------------------------------------------------------------- HTTP

        void Http(Stream s, char first)
        {
            // Header lines, byte by byte up to the blank line.
            var head = new StringBuilder().Append(first);
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0 || head.Length > 16384) return;
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] req = lines[0].Split(' ');
            string method = req[0], path = req.Length > 1 ? req[1] : "/";
            long len = 0;
            foreach (string l in lines)
                if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) long.TryParse(l.Substring(15).Trim(), out len);
            byte[] body = new byte[len];
            if (Fill(s, body, 0, (int)len) < len) return;
            string file, ver;
            if (method == "POST" && path == "/pd/tani")
            {
                Log("tani: " + Encoding.UTF8.GetString(body));
                Reply(s, 200, "text/plain", Encoding.ASCII.GetBytes("ok"));
            }
            else if (method == "GET" && path.StartsWith("/indir/") && (file = UpdateFile(out ver)) != null
                && Uri.UnescapeDataString(path.Substring(7)) == Path.GetFileName(file))
            {
                Log("http " + method + " " + path + " -> 200");
                Reply(s, 200, "application/octet-stream", File.ReadAllBytes(file));
            }
            else
            {
                Log("http " + method + " " + path + " -> 404");
                Reply(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
            }
        }

        static void Reply(Stream s, int code, string type, byte[] body)
        {
            string status = code == 200 ? "OK" : "Not Found";
            string h = "HTTP/1.1 " + code + " " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: "
                + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(h);
            s.Write(hb, 0, hb.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }
    }
}
