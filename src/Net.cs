using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace CalroZo
{
    /// <summary>TLS 1.2 connections to the relay (K.RELAY_HOST:K.RELAY_PORT), validated as usual.</summary>
    public static class Net
    {
        /// <summary>Why the last connection attempt failed, one line a route; empty after a success.</summary>
        public static string LastRouteErrors = "";

        public static FrameStream ConnectRelay(out TcpClient tcp)
        {
            tcp = new TcpClient();
            try
            {
                var ar = tcp.BeginConnect(K.RELAY_HOST, K.RELAY_PORT, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(15000)) throw new SocketException((int)SocketError.TimedOut);
                tcp.EndConnect(ar);
                tcp.NoDelay = true;
                var ssl = new SslStream(tcp.GetStream(), false);
                ssl.AuthenticateAsClient(K.RELAY_HOST, null, SslProtocols.Tls12, true);
                LastRouteErrors = "";
                return new FrameStream(ssl);
            }
            catch (Exception e)
            {
                LastRouteErrors = "direct " + K.RELAY_HOST + ":" + K.RELAY_PORT + ": " + Diag.Describe(e);
                try { tcp.Close(); } catch { }
                throw;
            }
        }

        /// <summary>A relay connection joined to session sid with its token; the relay then
        /// passes frames between the two ends.</summary>
        public static FrameStream JoinSession(string sid, string token, out TcpClient tcp)
        {
            FrameStream fs = ConnectRelay(out tcp);
            fs.WriteJson(Json.Obj("t", "join", "sid", sid, "token", token));
            return fs;
        }

        /// <summary>The system proxy for the relay, or null when it is reached directly.</summary>
        public static Uri SystemProxy()
        {
            try
            {
                Uri target = new Uri("https://" + K.RELAY_HOST + "/");
                IWebProxy p = WebRequest.GetSystemWebProxy();
                if (p == null || p.IsBypassed(target)) return null;
                Uri u = p.GetProxy(target);
                return u == null || u == target ? null : u;
            }
            catch { return null; }
        }
    }

    /// <summary>Frames over a stream: a type byte, a 4-byte big-endian length, then the payload.
    /// Writes are serialized, so several threads may write.</summary>
    public class FrameStream : IDisposable
    {
        public const int MAX = 64 * 1024 * 1024;
        readonly Stream s;
        readonly object wl = new object();

        public FrameStream(Stream s) { this.s = s; }

        /// <summary>False at a clean end of stream before a frame; throws on a cut frame.</summary>
        public bool Read(out byte t, out byte[] p)
        {
            t = 0; p = null;
            byte[] h = new byte[5];
            int got = Fill(h, 0, 5);
            if (got == 0) return false;
            if (got < 5) throw new EndOfStreamException();
            int n = (h[1] << 24) | (h[2] << 16) | (h[3] << 8) | h[4];
            if (n < 0 || n > MAX) throw new InvalidDataException("frame length " + n);
            p = new byte[n];
            if (Fill(p, 0, n) < n) throw new EndOfStreamException();
            t = h[0];
            return true;
        }

        int Fill(byte[] b, int off, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, off + got, n - got);
                if (r <= 0) break;
                got += r;
            }
            return got;
        }

        public void Write(byte t, byte[] p)
        {
            int n = p == null ? 0 : p.Length;
            byte[] f = new byte[5 + n];
            f[0] = t; f[1] = (byte)(n >> 24); f[2] = (byte)(n >> 16); f[3] = (byte)(n >> 8); f[4] = (byte)n;
            if (n > 0) Buffer.BlockCopy(p, 0, f, 5, n);
            lock (wl) { s.Write(f, 0, f.Length); s.Flush(); }
        }

        public void WriteJson(object o) { Write(K.T_JSON, Encoding.UTF8.GetBytes(Json.Ser(o))); }

        public void Dispose() { s.Dispose(); }
    }

    /// <summary>Binary payloads: tile headers, file chunks and input events. Numbers are
    /// big-endian; coordinates are 0–65535 over the remote desktop.</summary>
    public static class Proto
    {
        static void U16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        public static int U16(byte[] b, int o) { return (b[o] << 8) | b[o + 1]; }

        /// <summary>An image tile: x, y, w, h (2 bytes each) before the data.</summary>
        public static byte[] Tile(int x, int y, int w, int h, byte[] data)
        {
            byte[] b = new byte[8 + data.Length];
            U16(b, 0, x); U16(b, 2, y); U16(b, 4, w); U16(b, 6, h);
            Buffer.BlockCopy(data, 0, b, 8, data.Length);
            return b;
        }
        public static void ReadVideoHeader(byte[] d, out int x, out int y, out int w, out int h)
        {
            x = U16(d, 0); y = U16(d, 2); w = U16(d, 4); h = U16(d, 6);
        }

        /// <summary>A file chunk: the transfer id (4 bytes) before the data.</summary>
        public static byte[] FileChunk(uint id, byte[] buf, int off, int n)
        {
            byte[] b = new byte[4 + n];
            b[0] = (byte)(id >> 24); b[1] = (byte)(id >> 16); b[2] = (byte)(id >> 8); b[3] = (byte)id;
            Buffer.BlockCopy(buf, off, b, 4, n);
            return b;
        }
        public static uint FileId(byte[] d) { return ((uint)d[0] << 24) | ((uint)d[1] << 16) | ((uint)d[2] << 8) | d[3]; }

        // Input events: the first byte is K.IN_*.
        public static byte[] Move(int x, int y) { byte[] b = new byte[5]; b[0] = K.IN_MOVE; U16(b, 1, x); U16(b, 3, y); return b; }
        /// <summary>btn: 0 left, 1 right, 2 middle.</summary>
        public static byte[] Button(int x, int y, int btn, bool down)
        { byte[] b = new byte[7]; b[0] = K.IN_BUTTON; U16(b, 1, x); U16(b, 3, y); b[5] = (byte)btn; b[6] = (byte)(down ? 1 : 0); return b; }
        /// <summary>delta in wheel units (120 a notch), as a signed 16-bit value.</summary>
        public static byte[] Wheel(int x, int y, int delta, bool horizontal)
        { byte[] b = new byte[8]; b[0] = K.IN_WHEEL; U16(b, 1, x); U16(b, 3, y); U16(b, 5, (short)delta); b[7] = (byte)(horizontal ? 1 : 0); return b; }
        /// <summary>A Windows virtual-key code going down or up; ext marks an extended key.</summary>
        public static byte[] KeyEv(int vk, bool down, bool ext)
        { byte[] b = new byte[5]; b[0] = K.IN_KEY; U16(b, 1, vk); b[3] = (byte)(down ? 1 : 0); b[4] = (byte)(ext ? 1 : 0); return b; }
        public static byte[] CharEv(char c) { byte[] b = new byte[3]; b[0] = K.IN_CHAR; U16(b, 1, c); return b; }
    }
}
