using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalroZo
{
    /// <summary>Capture engine: a frame buffer over the virtual desktop, split into tiles.
    /// Each frame the tiles are compared with the previous frame; changed tiles are sent
    /// (top quality for small changes, JPEG for large ones) and unchanged tiles that are not
    /// yet at final quality are refined once they settle, within a per-frame byte budget.</summary>
    public class ScreenGrabber : IDisposable
    {
        public int Width, Height;
        // Yakalama PhysW*PhysH üzerinden yapılır; Width*Height sadece çıktı çözünürlüğüdür.
        public int OriginX, OriginY, PhysW, PhysH;
        readonly int boxW, boxH;
        bool scaled;
        public bool Lossless = true; public float ZMax = 0.5f;   // statik kareler: önce kayıpsız; >eşik JPEG'e düş
        public int RefineBudget = 262144;                         // nitelemeye ayrılan bant üst sınırı (kare başına bayt)
        IntPtr screenDC, memDC, dib, oldObj; IntPtr bits; IntPtr prev; int stride;
        const int TILE = 64;
        const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
        const uint SRCCOPY_CAPTUREBLT = 0x40CC0020;
        int tilesX, tilesY;
        byte[] sentQ;        // per tile: last quality sent (0 = content not yet delivered)
        byte[] stable;       // per tile: unchanged-scans streak
        bool[] dirty;        // force full next frame
        bool[] diffBuf;      // scratch: current frame's change map (no per-frame allocation)
        const int SETTLE = 2;        // a tile needs this many unchanged scans before it is refined
        const int REFINE_PER_FRAME = 200;   // at most this many settled tiles refined per frame
        int refineBytes;             // encoded bytes this frame (enforces RefineBudget)
        const int SMALL_CHANGE = 40; // <= this many changed tiles = interactive: ship at top quality
        const int MERGE = 8;
        const byte FINAL = 255;  // quality marker: final (lossless-first) tile
        static ImageCodecInfo jpeg;

        public ScreenGrabber(int boxWidth, int boxHeight) { boxW = boxWidth; boxH = boxHeight; Init(); }

        /// <summary>Fit a pw x ph desktop into a bw x bh box, preserving aspect;
        /// even dims, ≥16. </summary>
        public static void Fit(int pw, int ph, int bw, int bh, out int w, out int h)
        {
            if (bw <= 0 || bh <= 0 || (pw <= bw && ph <= bh)) { w = pw; h = ph; return; }
            double k = Math.Min((double)bw / pw, (double)bh / ph);
            w = Math.Max(16, (int)Math.Round(pw * k)) & ~1;
            h = Math.Max(16, (int)Math.Round(ph * k)) & ~1;
        }
        /// <summary>The virtual desktop's physical size in pixels.</summary>
        public static void PhysSize(out int w, out int h)
        {
            N.DpiAwareThread();
            w = N.GetSystemMetrics(SM_CXVIRTUALSCREEN); h = N.GetSystemMetrics(SM_CYVIRTUALSCREEN);
            if (w <= 0) w = 1920; if (h <= 0) h = 1080;
        }

        void Init()
        {
            // GDI çağrılarından önce: metrikler ve GDI kesin fiziksel piksel döndürsün (96 DPI'da etkisiz).
            N.DpiAwareThread();
            OriginX = N.GetSystemMetrics(SM_XVIRTUALSCREEN); OriginY = N.GetSystemMetrics(SM_YVIRTUALSCREEN);
            PhysW = N.GetSystemMetrics(SM_CXVIRTUALSCREEN); PhysH = N.GetSystemMetrics(SM_CYVIRTUALSCREEN);
            if (PhysW <= 0) PhysW = 1920;
            if (PhysH <= 0) PhysH = 1080;
            Fit(PhysW, PhysH, boxW, boxH, out Width, out Height);
            scaled = (Width != PhysW || Height != PhysH);
            screenDC = N.GetDC(IntPtr.Zero);
            memDC = N.CreateCompatibleDC(screenDC);
            BITMAPINFO bi = new BITMAPINFO();
            bi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bi.bmiHeader.biWidth = Width; bi.bmiHeader.biHeight = -Height;   // yukarıdan aşağı DIB
            bi.bmiHeader.biPlanes = 1; bi.bmiHeader.biBitCount = 32; bi.bmiHeader.biCompression = 0;
            dib = N.CreateDIBSection(memDC, ref bi, 0, out bits, IntPtr.Zero, 0);
            oldObj = N.SelectObject(memDC, dib);
            if (scaled) { N.SetStretchBltMode(memDC, N.HALFTONE); N.SetBrushOrgEx(memDC, 0, 0, IntPtr.Zero); }
            stride = Width * 4;
            prev = Marshal.AllocHGlobal(stride * Height);
            tilesX = (Width + TILE - 1) / TILE; tilesY = (Height + TILE - 1) / TILE;
            int n = tilesX * tilesY;
            sentQ = new byte[n]; stable = new byte[n]; dirty = new bool[n]; diffBuf = new bool[n];
            ForceFull();
        }

        /// <summary>Capture the whole virtual desktop. 0 ok / 1 geometry changed / 2 failed.</summary>
        public int Grab()
        {
            int pw = N.GetSystemMetrics(SM_CXVIRTUALSCREEN), ph = N.GetSystemMetrics(SM_CYVIRTUALSCREEN);
            if (pw != PhysW || ph != PhysH)
            {
                // Monitor layout or resolution changed: rebuild the buffers at the new size.
                Dispose(); Init(); return 1;
            }
            bool ok = scaled ? N.StretchBlt(memDC, 0, 0, Width, Height, screenDC, OriginX, OriginY, PhysW, PhysH, SRCCOPY_CAPTUREBLT)
                             : N.BitBlt(memDC, 0, 0, Width, Height, screenDC, OriginX, OriginY, SRCCOPY_CAPTUREBLT);
            return ok ? 0 : 2;
        }

        /// <summary>Every sampled pixel is near-black, e.g. the secure desktop or a
        /// disconnected session, where capture succeeds but is useless.</summary>
        public unsafe bool LooksBlack()
        {
            byte* p = (byte*)bits.ToPointer();
            for (int y = 8; y < Height; y += Math.Max(1, Height / 24))
                for (int x = 8; x < Width; x += Math.Max(1, Width / 32))
                {
                    byte* q = p + (long)y * stride + x * 4;
                    if (q[0] > 12 || q[1] > 12 || q[2] > 12) return false;
                }
            return true;
        }

        public void ForceFull()
        {
            if (dirty != null) for (int i = 0; i < dirty.Length; i++) dirty[i] = true;
        }

        /// <summary>Encode and send tiles. Changed tiles get `quality` (or final quality when
        /// few tiles changed); unchanged tiles not yet at final quality are refined at `hq`
        /// once they settle. Returns the number of changed tiles.
        /// The callback is invoked synchronously.</summary>
        public int EncodeChanged(int quality, int hq, Action<byte, int, int, int, int, byte[]> onTile)
        {
            int changed = 0, refined = 0;
            refineBytes = 0;
            // Pass 1: compare every tile with the previous frame (and update it).
            for (int ty = 0; ty < tilesY; ty++)
            {
                int y = ty * TILE, th = Math.Min(TILE, Height - y);
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int idx = ty * tilesX + tx, x = tx * TILE, tw = Math.Min(TILE, Width - x);
                    bool d = CompareAndCopy(x, y, tw, th) || dirty[idx];
                    diffBuf[idx] = d;
                    if (d) changed++;
                }
            }
            // Small change (typing / a moved window): ship at top quality at once.
            // Large change (scroll / video): stream JPEG; the refine pass below pushes these to
            // final quality once they settle, within the budget.
            bool small = changed <= SMALL_CHANGE;
            // Pass 2: horizontal runs of equal quality merge up to MERGE tiles wide.
            int[] row = new int[tilesX];
            for (int ty = 0; ty < tilesY; ty++)
            {
                int y = ty * TILE, th = Math.Min(TILE, Height - y);
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int idx = ty * tilesX + tx; row[tx] = 0;
                    if (diffBuf[idx])
                    {
                        dirty[idx] = false; stable[idx] = 0;
                        if (small) { row[tx] = FINAL; sentQ[idx] = FINAL; continue; }
                        row[tx] = quality; sentQ[idx] = (byte)quality;
                    }
                    // Unchanged and not yet final: count the streak (saturating at 255), refine once settled.
                    else if (sentQ[idx] != FINAL)
                    {
                        if (stable[idx] < 255) stable[idx]++;
                        if (stable[idx] >= SETTLE && refined < REFINE_PER_FRAME && refineBytes < RefineBudget)
                        { refined++; sentQ[idx] = FINAL; row[tx] = FINAL; }
                    }
                }
                int x2 = 0;
                while (x2 < tilesX)
                {
                    int q = row[x2];
                    if (q == 0) { x2++; continue; }
                    int span = 1;
                    while (x2 + span < tilesX && row[x2 + span] == q && span < MERGE) span++;
                    int x = x2 * TILE, tw = Math.Min(span * TILE, Width - x);
                    if (q == FINAL) refineBytes += SendFinal(x, y, tw, th, hq, onTile);   // lossless-first, bounded
                    else SendJpeg(x, y, tw, th, q, onTile);
                    x2 += span;
                }
            }
            return changed;
        }

        /// <summary>Final-quality tile: lossless first, unless it compresses to more than
        /// ZMax bytes per pixel; then JPEG at hq.</summary>
        int SendFinal(int x, int y, int tw, int th, int hq, Action<byte, int, int, int, int, byte[]> onTile)
        {
            if (Lossless && ZMax > 0)
            {
                byte[] lz = EncodeZ(x, y, tw, th);
                if (lz.Length <= tw * th * ZMax) { onTile(K.T_VIDEOZ, x, y, tw, th, lz); return lz.Length; }
            }
            return SendJpeg(x, y, tw, th, hq, onTile);
        }

        /// <summary>Per-row horizontal delta of B,G,R (alpha dropped) + Deflate.</summary>
        unsafe byte[] EncodeZ(int x, int y, int tw, int th)
        {
            byte[] buf = new byte[tw * th * 3];
            byte* p = (byte*)bits.ToPointer(); int o = 0;
            for (int r = 0; r < th; r++)
            {
                byte* src = p + (long)(y + r) * stride + x * 4;
                byte pb = 0, pg = 0, pr = 0;
                for (int c = 0; c < tw; c++, src += 4)   // first source byte is blue (BITMAPINFO bgra)
                {
                    byte b = src[0], g = src[1], rr = src[2];
                    buf[o++] = (byte)(b - pb); buf[o++] = (byte)(g - pg); buf[o++] = (byte)(rr - pr);
                    pb = b; pg = g; pr = rr;
                }
            }
            using (MemoryStream ms = new MemoryStream(buf.Length / 4 + TILE))
            {
                using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                    ds.Write(buf, 0, buf.Length);
                return ms.ToArray();
            }
        }
        /// <summary>Decode lossless tile bytes into a 24bpp BGR destination.</summary>
        public static unsafe void DecodeZ(byte[] data, int off, int len, int tw, int th, IntPtr dst, int dstStride)
        {
            byte[] buf = new byte[tw * th * 3]; int total = 0;
            using (MemoryStream ms = new MemoryStream(data, off, len))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                for (int n; total < buf.Length; total += n) { n = ds.Read(buf, total, buf.Length - total); if (n <= 0) break; }
            int i = 0;
            for (int r = 0; r < th; r++)
            {
                byte* to = (byte*)dst.ToPointer() + (long)r * dstStride;
                byte b = 0, g = 0, rr = 0;
                for (int c = 0; c < tw; c++, to += 3)
                {
                    b += buf[i++]; g += buf[i++]; rr += buf[i++];
                    to[0] = b; to[1] = g; to[2] = rr;
                }
            }
        }

        int SendJpeg(int x, int y, int tw, int th, int q, Action<byte, int, int, int, int, byte[]> onTile)
        {
            using (Bitmap bmp = new Bitmap(tw, th, PixelFormat.Format32bppRgb))
            {
                // Fixed 96 dpi, independent of the system DPI.
                bmp.SetResolution(96f, 96f);
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, tw, th), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                for (int r = 0; r < th; r++)
                {
                    IntPtr src = (IntPtr)(bits.ToInt64() + (long)(y + r) * stride + x * 4);
                    IntPtr d = (IntPtr)(bd.Scan0.ToInt64() + (long)r * bd.Stride);
                    CopyRow(src, d, tw * 4);
                }
                bmp.UnlockBits(bd);
                EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q);
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, JpegCodec(), ep);
                    byte[] b = ms.ToArray();
                    onTile(K.T_VIDEO, x, y, tw, th, b);
                    return b.Length;
                }
            }
        }

        /// <summary>Compares the tile with the previous frame row by row; from the first
        /// differing row on, copies the current rows into the previous frame. True = differs.</summary>
        unsafe bool CompareAndCopy(int x, int y, int tw, int th)
        {
            byte* cur = (byte*)bits.ToPointer(), old = (byte*)prev.ToPointer();
            int bytes = tw * 4, r = 0;
            for (; r < th; r++)
            { long o = (long)(y + r) * stride + x * 4; if (!RowEq(cur + o, old + o, bytes)) break; }
            if (r == th) return false;
            for (; r < th; r++)
            { long o = (long)(y + r) * stride + x * 4; CopyRow((IntPtr)(cur + o), (IntPtr)(old + o), bytes); }
            return true;
        }
        static unsafe bool RowEq(byte* a, byte* b, int bytes)
        {
            int i = 0;
            for (; i + 8 <= bytes; i += 8) if (*(long*)(a + i) != *(long*)(b + i)) return false;
            for (; i < bytes; i++) if (a[i] != b[i]) return false; return true;
        }
        static unsafe void CopyRow(IntPtr src, IntPtr dst, int bytes)
        {
            byte* s = (byte*)src.ToPointer(), d = (byte*)dst.ToPointer();
            int i = 0;
            for (; i + 8 <= bytes; i += 8) *(long*)(d + i) = *(long*)(s + i);
            for (; i < bytes; i++) d[i] = s[i];
        }
        static ImageCodecInfo JpegCodec()
        {
            if (jpeg != null) return jpeg;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) { jpeg = c; break; }
            return jpeg;
        }

        /// <summary>Cursor position ON THE FRAME (scaled coordinates when the desktop
        /// is shrunk to fit). False if hidden or unavailable.</summary>
        public bool CursorPos(out int x, out int y)
        {
            x = y = 0;
            CURSORINFO ci = new CURSORINFO(); ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
            // Relative to the virtual desktop origin; a pointer outside the captured area
            // lands outside the frame.
            if (!N.GetCursorInfo(ref ci) || ci.flags == 0) return false;
            x = ci.ptScreenPos.x - OriginX; y = ci.ptScreenPos.y - OriginY;
            if (scaled) { x = (int)((long)x * Width / PhysW); y = (int)((long)y * Height / PhysH); }
            return true;
        }

        public void Dispose()
        {
            try { if (memDC != IntPtr.Zero && oldObj != IntPtr.Zero) N.SelectObject(memDC, oldObj); } catch { }
            try { if (dib != IntPtr.Zero) N.DeleteObject(dib); } catch { }
            try { if (memDC != IntPtr.Zero) N.DeleteDC(memDC); } catch { }
            try { if (screenDC != IntPtr.Zero) N.ReleaseDC(IntPtr.Zero, screenDC); } catch { }
            try { if (prev != IntPtr.Zero) Marshal.FreeHGlobal(prev); } catch { }
            dib = memDC = screenDC = oldObj = prev = IntPtr.Zero;
        }
    }
    // ================================================================ protocol
    /// <summary>Protocol constants.</summary>
    public static class K
    {
        public const string VERSION = "1.4.5";
        public const string APP = "CalroZo";
        public const string RELAY_HOST = "relay.vendor.example";
        public const int RELAY_PORT = 443;
        public const string SERVICE = "CalroZoHizli";
        public const string PIPE = "CalroZoSvc";
        public const string WEB = "https://vendor.example";
        public const int PBKDF2_ITER = 20000;
        // Frame types (byte).
        public const byte T_JSON = 1, T_VIDEO = 2, T_ACK = 3, T_INPUT = 4, T_FILE = 5, T_VIDEOZ = 6;
        // Input sub-type (first input byte).
        public const byte IN_MOVE = 1, IN_BUTTON = 2, IN_WHEEL = 3, IN_KEY = 4, IN_CHAR = 5;

        public static string FormatId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "—";
            if (id.Length == 9) return id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3);
            return id;
        }
        public static string CleanHex(string s) { StringBuilder b = new StringBuilder(); foreach (char c in s ?? "") if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) b.Append(c); return b.Length > 32 ? b.ToString(0, 32) : b.ToString(); }
        public static string CleanId(string s) { StringBuilder b = new StringBuilder(); foreach (char c in s ?? "") if (c >= '0' && c <= '9') b.Append(c); return b.ToString(); }
    }

    // ================================================================ logging
    /// <summary>Append-only diagnostic log, rotated at 2 MB.</summary>
    public static class Log
    {
        public static string File;
        public static void W(string s)
        {
            try { lock (L) { if (File == null) return; FileInfo fi = new FileInfo(File); if (fi.Exists && fi.Length > 2L * 1024 * 1024) { try { System.IO.File.Delete(File + ".1"); System.IO.File.Move(File, File + ".1"); } catch { } } System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8); } }
            catch { }
        }
        public static void E(string ctx, Exception e) { W("HATA " + ctx + ": " + e.GetType().Name + ": " + e.Message); }
        static readonly object L = new object();
    }

    /// <summary>User-facing Turkish messages for exceptions. Anything unrecognized falls
    /// back to a neutral line.</summary>
    public static class Friendly
    {
        public static string Net(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                SocketException se = x as SocketException;
                if (se != null)
                    switch (se.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                        case SocketError.NoData:
                            return "İnternet bağlantısı yok ya da sunucu adresi bulunamadı. İnternetinizi kontrol edin.";
                        case SocketError.TimedOut: return "Sunucu yanıt vermedi. İnternet bağlantınızı kontrol edin; birazdan yeniden denenecek.";
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable:
                        case SocketError.NetworkUnreachable:
                            return "Sunucuya ulaşılamıyor. Güvenlik duvarı ya da ağ engelliyor olabilir; birazdan yeniden denenecek.";
                        default: return "Sunucu bağlantısı kesildi. Yeniden bağlanılıyor…";
                    }
                if (x is System.Security.Authentication.AuthenticationException) return "Güvenli bağlantı kurulamadı. Bilgisayarın tarih/saatini kontrol edin; güvenlik yazılımı engelliyor olabilir.";
                if (x is UnauthorizedAccessException) return "Bu işlem için Windows izni yok.";
                if (x is NotSupportedException || x is System.ComponentModel.Win32Exception) return "Güvenli bağlantı (TLS 1.2) kurulamadı. Windows güncellemelerini yükleyin; eski Windows'ta TLS 1.2 kapalı olabilir.";
            }
            string m = e.Message ?? "";
            // Text match only as a fallback.
            if (m.IndexOf("zaman aşımı", StringComparison.OrdinalIgnoreCase) >= 0) return "Sunucu yanıt vermedi. İnternet bağlantınızı kontrol edin; birazdan yeniden denenecek.";
            if (m.StartsWith("WebSocket reddedildi")) return "Sunucu bağlantıyı kabul etmedi. Birazdan yeniden denenecek.";
            if (e is IOException || e is ObjectDisposedException) return "Sunucu bağlantısı kesildi. Yeniden bağlanılıyor…";
            return "Sunucuya bağlanılamadı. Birazdan yeniden denenecek.";
        }
        public static string File(Exception e)
        {
            if (e is UnauthorizedAccessException) return "erişim izni yok";
            if (e is System.IO.FileNotFoundException) return "dosya bulunamadı";
            if (e is System.IO.DirectoryNotFoundException) return "klasör bulunamadı";
            if (e is System.IO.PathTooLongException) return "dosya yolu çok uzun";
            IOException io = e as IOException;
            if (io != null)
            {
                int w = Marshal.GetHRForException(e) & 0xffff;
                if (w == 32 || w == 33) return "dosya başka bir program tarafından kullanılıyor";
                if (w == 39 || w == 112) return "diskte yeterli boş alan yok";
                return "dosya okunamadı ya da yazılamadı";
            }
            return "işlem tamamlanamadı";
        }
    }

    // ================================================================ diagnostics
    /// <summary>Diagnostic reports posted to the relay's /pd/tani endpoint.</summary>
    public static class Diag
    {
        static int lastSent = -600000, sending;

        /// <summary>Exception chain as one line: type, message, socket error and HRESULT.</summary>
        public static string Describe(Exception e)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception x = e; x != null; x = x.InnerException)
            {
                sb.Append(x.GetType().Name).Append(": ").Append(x.Message);
                SocketException se = x as SocketException;
                if (se != null) sb.Append(" [").Append(se.SocketErrorCode).Append("]");
                sb.Append(" (0x").Append(x.HResult.ToString("X8")).Append(") ⟶ ");
            }
            return sb.ToString();
        }

        /// <summary>Posts a short event report (machine, version, OS, place, detail and the
        /// last 25 lines of each given log) to the relay. Never throws.</summary>
        public static void Event(string where, string detail, params string[] logs)
        {
            try
            {
                StringBuilder tail = new StringBuilder();
                foreach (string f in logs)
                {
                    try
                    {
                        if (f == null || !System.IO.File.Exists(f)) continue;
                        string[] lines = System.IO.File.ReadAllLines(f);
                        tail.Append("== ").Append(Path.GetFileName(f)).Append('\n');
                        for (int i = Math.Max(0, lines.Length - 25); i < lines.Length; i++) tail.Append(lines[i]).Append('\n');
                    }
                    catch { }
                }
                string body = Json.Ser(Json.Obj(
                    "name", Environment.MachineName, "ver", K.VERSION + (N.IsSystem() ? " SYSTEM" : N.IsElevated() ? " yönetici" : ""),
                    "os", Environment.OSVersion.VersionString, "where", where, "err", where + ": " + detail,
                    "tail", tail.ToString()));
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest post = (HttpWebRequest)WebRequest.Create("https://" + K.RELAY_HOST + "/pd/tani");
                post.Method = "POST"; post.ContentType = "application/json"; post.Timeout = 10000;
                try { post.Proxy = WebRequest.GetSystemWebProxy(); } catch { }
                byte[] b = Encoding.UTF8.GetBytes(body);
                using (System.IO.Stream os = post.GetRequestStream()) os.Write(b, 0, b.Length);
                using (post.GetResponse()) { }
            }
            catch (Exception x) { Log.E("", x); }
        }

        /// <summary>Posts a full error report on a background thread, at most once per 5 min.</summary>
        public static void Report(string name, Exception e)
        {
            if (Environment.TickCount - lastSent < 300000 || Interlocked.Exchange(ref sending, 1) == 1) return;
            lastSent = Environment.TickCount;
            string err = Describe(e), routes = Net.LastRouteErrors;
            new Thread(delegate()
            {
                try
                {
                    string dns = "";
                    try { foreach (System.Net.IPAddress a in System.Net.Dns.GetHostAddresses(K.RELAY_HOST)) dns += a + " "; }
                    catch (Exception de) { dns = "HATA " + de.GetType().Name + ": " + de.Message; }
                    Uri pr = Net.SystemProxy();
                    string tail = "";
                    try { if (Log.File != null && System.IO.File.Exists(Log.File)) { string[] lines = System.IO.File.ReadAllLines(Log.File); tail = string.Join("\n", lines, Math.Max(0, lines.Length - 40), Math.Min(40, lines.Length)); } } catch { }
                    string body = Json.Ser(Json.Obj(
                    "name", name, "ver", K.VERSION,
                    "os", Environment.OSVersion.VersionString, "net", Environment.Version.ToString(),
                    "culture", System.Globalization.CultureInfo.CurrentCulture.Name, "user", Environment.UserName,
                    "elev", N.IsElevated(), "log", Log.File ?? "",
                    "appdata", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "dns", dns, "proxy", pr != null ? pr.ToString() : "", "err", err, "routes", routes, "tail", tail));
                    foreach (string host in new string[] { K.RELAY_HOST, "relay2.vendor.example" })
                        try
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            HttpWebRequest post = (HttpWebRequest)WebRequest.Create("https://" + host + "/pd/tani");
                            post.Method = "POST"; post.ContentType = "application/json"; post.Timeout = 15000;
                            post.Proxy = WebRequest.GetSystemWebProxy();
                            if (post.Proxy != null) post.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            byte[] b = Encoding.UTF8.GetBytes(body);
                            using (System.IO.Stream os = post.GetRequestStream()) os.Write(b, 0, b.Length);
                            using (post.GetResponse()) { }
                            Log.W("tanı raporu gönderildi (" + host + ")");
                            break;
                        }
                        catch (Exception he) { Log.E("tanı raporu " + host, he); }
                }
                catch (Exception me) { Log.E("", me); }
                finally { Interlocked.Exchange(ref sending, 0); }
            }) { IsBackground = true, Name = "tani" }.Start();
        }
    }

    /// <summary>JSON wrapper over JavaScriptSerializer (framework, no extra deps).</summary>
    public static class Json
    {
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 0x1000000 };
        public static string Ser(object o) { return S.Serialize(o); }
        public static Dictionary<string, object> Parse(string s) { return S.Deserialize<Dictionary<string, object>>(s); }
        public static string Str(this Dictionary<string, object> d, string k, string def = null) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : def; }
        public static long Lng(this Dictionary<string, object> d, string k, long def = 0) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); } catch { } return def; }
        public static bool Bool(this Dictionary<string, object> d, string k, bool def = false) { object v; return d != null && d.TryGetValue(k, out v) && v is bool ? (bool)v : def; }
        public static Dictionary<string, object> Obj(params object[] kv) { Dictionary<string, object> d = new Dictionary<string, object>(); for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
    }
}
