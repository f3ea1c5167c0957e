/*
 * Tests the customer-side HostSession over real loopback TCP, either against a hand-driven expert
 * end (Link) that reads and writes raw frames or against the program's own ViewerSession (Pair).
 * Loopback yields both sockets of one connection. StartHost wraps the host socket in a FrameStream
 * and installs OnEnded and the test's hooks, such as ConsentPrompt, before Run starts on a
 * background thread, so hooks must be set before the session can receive anything. Each test
 * drives the auth handshake and then checks grants, resume tokens, chat, file transfer, pointer
 * input and lossless tiles. Disposing either fixture waits up to five seconds for the host to
 * signal that it ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    /// <summary>HostSession against a hand-driven expert end over loopback TCP. The screen and input
    /// tests need the X stand-in (stubs/win32) beside CalroZoHizli.exe and an X display (xvfb-run).</summary>
    public class SessionTests
    {
        /// <summary>One connection: HostSession.Run on a thread, X is the expert's end.</summary>
        sealed class Link : IDisposable
        {
            public readonly HostSession Host;
            public readonly FrameStream X;
            public readonly Dictionary<string, object> Hello;
            /// <summary>
            /// Set by the host's OnEnded callback; Dispose waits on it to prove the session itself
            /// finished, not just that the socket closed.
            /// </summary>
            readonly ManualResetEventSlim ended = new ManualResetEventSlim();

            public Link(Settings s, Action<HostSession> setup)
            {
                TcpClient c, h;
                Loopback(out c, out h);
                // With a 5-second receive timeout, a stuck host makes Read throw an IOException
                // instead of hanging the test; the lossless-tile test relies on this timeout to
                // stop reading once the screen goes quiet.
                c.ReceiveTimeout = 5000;
                Host = StartHost(h, s, setup, ended);
                X = new FrameStream(c.GetStream());
                // The host speaks first, so the first JSON message is its hello; tests read fields
                // such as unattended, salt, iter and nonce from it.
                Hello = Next();
            }

            /// <summary>The next JSON message (of the given type), skipping everything else.</summary>
            public Dictionary<string, object> Next(string type = null)
            {
                byte t; byte[] d;
                // Read returns false at end of stream, so Next returns null when the host closes
                // without sending the wanted type; video frames and other JSON types are dropped
                // along the way.
                while (X.Read(out t, out d))
                    if (t == K.T_JSON)
                    {
                        var m = Json.Parse(Encoding.UTF8.GetString(d));
                        if (type == null || m.Str("t") == type) return m;
                    }
                return null;
            }

            public Dictionary<string, object> Auth(params object[] kv)
            {
                // The arguments are alternating keys and values, and "t" is forced to "auth"
                // afterwards, so a caller cannot change the message type.
                var m = Json.Obj(kv);
                m["t"] = "auth";
                X.WriteJson(m);
                // The first JSON reply of any type is taken, which in these tests is the auth
                // result, "ok" or "denied".
                return Next();
            }

            /// <summary>
            /// Disposing the expert stream closes the connection; the host must notice and call
            /// OnEnded within five seconds or the test fails.
            /// </summary>
            public void Dispose() { X.Dispose(); Assert.True(ended.Wait(5000), "host did not end"); }
        }

        /// <summary>Both ends of a loopback TCP connection.</summary>
        internal static void Loopback(out TcpClient expert, out TcpClient host)
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint; only
            // one connection is needed, so the listener stops right after the accept while the
            // accepted socket stays open.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            expert = new TcpClient();
            expert.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            host = l.AcceptTcpClient();
            l.Stop();
        }

        static HostSession StartHost(TcpClient h, Settings s, Action<HostSession> setup, ManualResetEventSlim ended)
        {
            // The last argument is the name the host hands to ConsentPrompt as who;
            // ConsentPromptDecidesAccessAndControl asserts that it arrives unchanged.
            HostSession host = new HostSession(new FrameStream(h.GetStream()), s, "111222333", "Uzman");
            host.OnEnded = ended.Set;
            // setup runs before the thread starts, so hooks such as ConsentPrompt are in place
            // before the host can read the expert's auth.
            setup(host);
            new Thread(host.Run) { IsBackground = true }.Start();
            return host;
        }

        /// <summary>The program's own two ends joined: the expert's ViewerSession, connected, and
        /// the customer's HostSession, which accepts.</summary>
        sealed class Pair : IDisposable
        {
            public readonly HostSession Host;
            public readonly ViewerSession Vs;
            readonly ManualResetEventSlim ended = new ManualResetEventSlim();

            public Pair(Action<HostSession> setup)
            {
                TcpClient c, h;
                Loopback(out c, out h);
                // The pair always accepts consent first, then applies the test's own setup, which
                // may add hooks such as OnChat or OnLeaveMessage.
                Host = StartHost(h, Plain(), x => { x.ConsentPrompt = (w, u) => true; setup(x); }, ended);
                var connected = new ManualResetEventSlim();
                Vs = new ViewerSession(new FrameStream(c.GetStream()), null, true);
                // Connected is subscribed before Start so that a quick connection cannot raise the
                // event before anyone listens.
                Vs.Connected += connected.Set;
                Vs.Start();
                Assert.True(connected.Wait(5000), "not connected");
            }

            /// <summary>The expert closes; the customer's end is over.</summary>
            public void Dispose() { Vs.Stop(); Assert.True(ended.Wait(5000), "host did not end"); }
        }

        static Settings Plain()
        {
            Settings s = Settings.User();
            // Clearing the unattended-password keys and allow_control leaves the host with no
            // stored password and no preset control grant, so every Link built on Plain() goes
            // through consent.
            foreach (string k in new[] { "ua_salt", "ua_key", "ua_iter", "allow_control" }) s.C.Set(k, null);   // in memory only
            return s;
        }

        /// <summary>
        /// Throws if the host ever asks, so tests that install it show that the unattended and
        /// resume paths never prompt.
        /// </summary>
        static readonly Func<string, bool, bool> Never = (who, ua) => { throw new InvalidOperationException("asked"); };

        /// <summary>
        /// The prompt sets AllowControl and ConsentDenyReason as side effects, and the reply must
        /// echo them: on accept, control equals allow; on denial, the reason is the one that was
        /// set, or "rejected" when it is null.
        /// </summary>
        [Theory]
        [InlineData(true, true, null)]
        [InlineData(true, false, null)]
        [InlineData(false, true, null)]
        [InlineData(false, true, "locked")]
        public void ConsentPromptDecidesAccessAndControl(bool accept, bool allow, string reason)
        {
            string asked = null;
            using (var l = new Link(Plain(), h => h.ConsentPrompt = (who, ua) =>
                { asked = who; h.AllowControl = allow; h.ConsentDenyReason = reason; return accept; }))
            {
                // Without ua_* settings, the hello advertises no unattended mode.
                Assert.False(l.Hello.Bool("unattended"));
                var r = l.Auth("mode", "consent", "want", "control", "caps", "z");
                Assert.Equal("Uzman", asked);
                Assert.Equal(accept ? "ok" : "denied", r.Str("t"));
                if (accept) Assert.Equal(allow, r.Bool("control"));
                else Assert.Equal(reason ?? "rejected", r.Str("reason"));
            }
        }

        [Fact]
        public void UnattendedNeedsTheRightPasswordAndNeverAsks()
        {
            Settings s = Plain();
            // A random salt and a key derived with 1000 iterations are stored, which switches the
            // host to unattended mode; the password itself is never stored.
            byte[] salt = Crypto.Rand(16);
            s.C.Set("ua_salt", Crypto.Hex(salt));
            s.C.Set("ua_key", Crypto.Hex(Crypto.Derive("doğru şifre", salt, 1000)));
            s.C.Set("ua_iter", 1000L);
            // The wrong password comes first and then the right one, each on a fresh Link and so
            // with a fresh nonce in the hello.
            foreach (string pw in new[] { "yanlış şifre", "doğru şifre" })
                using (var l = new Link(s, h => h.ConsentPrompt = Never))
                {
                    Assert.True(l.Hello.Bool("unattended"));
                    // What ViewerSession sends: Mac(Derive(pw, salt, iter), nonce).
                    byte[] key = Crypto.Derive(pw, Crypto.FromHex(l.Hello.Str("salt")), (int)l.Hello.Lng("iter"));
                    // Salt and iteration count are taken from the hello rather than from s, so the
                    // test also checks that the host advertises what it stored.
                    var r = l.Auth("mode", "unattended", "mac", Crypto.Hex(Crypto.Mac(key, Crypto.FromHex(l.Hello.Str("nonce")))), "want", "control");
                    // The right password grants control even though allow_control was cleared, and
                    // Never shows that no prompt was raised.
                    if (pw == "doğru şifre") { Assert.Equal("ok", r.Str("t")); Assert.True(r.Bool("control")); }
                    else { Assert.Equal("denied", r.Str("t")); Assert.Equal("password", r.Str("reason")); }
                }
        }

        [Fact]
        public void ResumeTokenWorksOnceAfterADropAndNotAfterStop()
        {
            string first, second;
            // The prompt withholds control, so the token issued here carries a view-only grant.
            using (var l = new Link(Plain(), h => h.ConsentPrompt = (w, u) => { h.AllowControl = false; return true; }))
                first = l.Auth("mode", "consent", "want", "control").Str("resume");
            // The link dropped; the token is still good and keeps the first grant (no control).
            using (var l = new Link(Plain(), h => h.ConsentPrompt = Never))
            {
                // A new HostSession accepts the token, and it still grants no control although
                // control is asked for.
                var r = l.Auth("mode", "resume", "token", first, "want", "control");
                Assert.Equal("ok", r.Str("t"));
                Assert.False(r.Bool("control"));
                second = r.Str("resume");
                // Every successful resume issues a new token.
                Assert.NotEqual(first, second);
                l.Host.Stop();                           // the customer ended it
                // After Stop the host sends an "end" message before the connection closes.
                Assert.NotNull(l.Next("end"));
            }
            // Once the customer has ended the session, both the original and the refreshed token
            // are refused with reason "resume".
            foreach (string tok in new[] { first, second })
                using (var l = new Link(Plain(), h => h.ConsentPrompt = Never))
                    Assert.Equal("resume", l.Auth("mode", "resume", "token", tok, "want", "control").Str("reason"));
        }

        [Fact]
        public void ChatGoesBothWays()
        {
            // Handlers run on session threads; the blocking collections hand each message to the
            // test thread, which waits at most 5 seconds.
            var toHost = new BlockingCollection<string>();
            var toExpert = new BlockingCollection<string>();
            using (var p = new Pair(h => h.OnChat = toHost.Add))
            {
                p.Vs.ChatReceived += toExpert.Add;
                // Both messages are sent before either wait, so each direction is checked on its
                // own.
                p.Vs.SendChat("merhaba");
                p.Host.SendChat("selam");
                string got;
                Assert.True(toHost.TryTake(out got, 5000));
                Assert.Equal("merhaba", got);
                Assert.True(toExpert.TryTake(out got, 5000));
                Assert.Equal("selam", got);
            }
        }

        [Fact]
        public void LeftMessageReachesTheCustomerAndTheTokenEndsWithIt()
        {
            var left = new BlockingCollection<string>();
            string token, got;
            using (var p = new Pair(h => h.OnLeaveMessage = left.Add))
            {
                // The token is captured while the session is still live.
                token = p.Vs.ResumeToken;
                // With true as the second argument, the message goes to the host's OnLeaveMessage
                // hook.
                p.Vs.SendChat("İşlem tamam, iyi günler", true);
                Assert.True(left.TryTake(out got, 5000));
            }
            // The pair has been disposed, and the token captured earlier must now be refused.
            Assert.Equal("İşlem tamam, iyi günler", got);
            using (var l = new Link(Plain(), h => h.ConsentPrompt = Never))
                Assert.Equal("resume", l.Auth("mode", "resume", "token", token, "want", "control").Str("reason"));
        }

        [Fact]
        public void FileManagerUploadsAndDownloadsOverTheSession()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "fm-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Creates uzman/proje/alt and keeps proje as the root, so the upload carries a
                // folder with one file at the top and one in a subfolder.
                string mine = Directory.CreateDirectory(Path.Combine(tmp, "uzman", "proje", "alt")).Parent.FullName;
                // The size of 300 KiB plus 7 bytes is not a multiple of 1024; seed 1 makes the
                // content the same on every run.
                byte[] a = new byte[300 * 1024 + 7];
                new Random(1).NextBytes(a);
                File.WriteAllBytes(Path.Combine(mine, "a.bin"), a);
                File.WriteAllText(Path.Combine(mine, "alt", "not.txt"), "merhaba");
                string remote = Directory.CreateDirectory(Path.Combine(tmp, "musteri")).FullName;
                string back = Directory.CreateDirectory(Path.Combine(tmp, "geri")).FullName;
                var done = new BlockingCollection<FmClient.Job>();
                FmClient.Job j;
                using (var p = new Pair(h => { }))
                {
                    // The proje folder itself is copied into remote, so the later Download fetches
                    // remote/proje into back/proje.
                    p.Vs.Fm.Upload(new List<string> { mine }, remote, null, done.Add);
                    Assert.True(done.TryTake(out j, 10000));
                    Assert.Null(j.Error);
                    // Files counts files only: a.bin and not.txt give 2.
                    Assert.Equal(2, j.Files);
                    p.Vs.Fm.Download(new List<string> { Path.Combine(remote, "proje") }, back, null, done.Add);
                    Assert.True(done.TryTake(out j, 10000));
                    Assert.Null(j.Error);
                    Assert.Equal(2, j.Files);
                }
                // The round trip is compared byte for byte after the pair has closed.
                Assert.Equal(a, File.ReadAllBytes(Path.Combine(back, "proje", "a.bin")));
                Assert.Equal("merhaba", File.ReadAllText(Path.Combine(back, "proje", "alt", "not.txt")));
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        static Point Pointer()
        {
            // cbSize must hold the struct size before GetCursorInfo is called, as the Win32 call
            // requires.
            CURSORINFO ci = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            Assert.True(N.GetCursorInfo(ref ci), "no cursor: X stand-in missing?");
            return new Point(ci.ptScreenPos.x, ci.ptScreenPos.y);
        }

        [Fact]
        public void InputMovesThePointerOnlyWithControl()
        {
            foreach (bool allow in new[] { false, true })
                using (var l = new Link(Plain(), h => h.ConsentPrompt = (w, u) => { h.AllowControl = allow; return true; }))
                {
                    Assert.Equal(allow, l.Auth("mode", "consent", "want", "control").Bool("control"));
                    var scr = l.Next("screen");
                    int w = (int)scr.Lng("w"), hgt = (int)scr.Lng("h");
                    // The target is chosen to differ from where the pointer already is, so a move
                    // can be observed in both cases.
                    Point target = Pointer() == new Point(200, 100) ? new Point(260, 140) : new Point(200, 100);
                    // 0..65535 over the desktop, rounded up so the pixel is exact.
                    l.X.Write(K.T_INPUT, Proto.Move((target.X * 65536 + w - 1) / w, (target.Y * 65536 + hgt - 1) / hgt));
                    Point p = Pointer();
                    // Polls up to 40 times at 50 ms intervals, about 2 seconds; without control
                    // the loop always runs to the end, showing that the pointer stayed put.
                    for (int i = 0; i < 40 && p != target; i++) { Thread.Sleep(50); p = Pointer(); }
                    if (allow) Assert.Equal(target, p);
                    else Assert.NotEqual(target, p);
                }
        }

        [Theory]
        [InlineData("z", true)]
        [InlineData("", false)]
        public void LosslessTilesOnlyForExpertsThatDecodeThem(string caps, bool lossless)
        {
            using (var l = new Link(Plain(), h => h.ConsentPrompt = (w, u) => true))
            {
                // caps "z" tells the host that the expert decodes T_VIDEOZ tiles, and vw/vh give
                // the expert's viewport.
                l.Auth("mode", "consent", "want", "view", "caps", caps, "vw", 640, "vh", 400);
                var scr = l.Next("screen");
                Assert.True(scr.Lng("w") <= 640 && scr.Lng("h") <= 400);   // fitted into the expert's box
                bool jpeg = false, z = false;
                byte t; byte[] d;
                try
                {
                    // A still screen goes quiet once refined; the read then times out.
                    for (int end = Environment.TickCount + 3000; Environment.TickCount < end && !(jpeg && z) && l.X.Read(out t, out d); )
                    {
                        if (t == K.T_VIDEO) jpeg = true;
                        if (t == K.T_VIDEOZ) z = true;
                    }
                }
                catch (System.IO.IOException) { }
                Assert.True(jpeg);
                Assert.Equal(lossless, z);
            }
        }

        [Fact]
        public void LosslessTilesDecodeToTheScreenPixels()
        {
            Rectangle area = new Rectangle(0, 0, 320, 240);
            using (Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = area, TopMost = true, ShowInTaskbar = false })
            {
                f.Paint += (s, e) =>
                {
                    using (var b = new LinearGradientBrush(area, Color.OrangeRed, Color.SteelBlue, 30f)) e.Graphics.FillRectangle(b, area);
                    // White bars 9 pixels wide every 37 pixels add sharp edges across the
                    // gradient.
                    for (int x = 10; x < 320; x += 37) e.Graphics.FillRectangle(Brushes.White, x, 20, 9, 200);
                };
                f.Show();
                // Pumps messages for about 400 ms so the form is painted before the first grab.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(20); }
                var tiles = new List<Tuple<Rectangle, byte[]>>();
                using (var g = new ScreenGrabber(0, 0))
                {
                    for (int i = 0; i < 6; i++)
                    {
                        Assert.Equal(0, g.Grab());
                        // Only T_VIDEOZ tiles are kept, with their rectangles, because JPEG tiles
                        // cannot match the screen byte for byte.
                        g.EncodeChanged(50, 90, (t, x, y, w, h, data) => { if (t == K.T_VIDEOZ) tiles.Add(Tuple.Create(new Rectangle(x, y, w, h), data)); });
                    }
                    using (Bitmap shot = new Bitmap(g.Width, g.Height, PixelFormat.Format24bppRgb))
                    {
                        // A reference capture of the whole screen in 24bpp, the same layout that
                        // the decoded tiles use.
                        using (Graphics sg = Graphics.FromImage(shot)) sg.CopyFromScreen(0, 0, 0, 0, shot.Size);
                        BitmapData sd = shot.LockBits(new Rectangle(Point.Empty, shot.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        // Stride can exceed width×3 because of row padding, so the buffer is sized
                        // by stride and rows are indexed by it.
                        byte[] px = new byte[sd.Stride * shot.Height];
                        Marshal.Copy(sd.Scan0, px, 0, px.Length);
                        shot.UnlockBits(sd);
                        int checkedTiles = 0;
                        foreach (var tile in tiles)
                        {
                            Rectangle r = tile.Item1;
                            // Tiles that do not overlap the painted form are skipped.
                            if (!r.IntersectsWith(area)) continue;
                            byte[] dec = new byte[r.Width * r.Height * 3];
                            // The buffer is pinned so DecodeZ can write through a raw pointer; the
                            // tile is packed with stride r.Width*3, and the pin is freed in
                            // finally.
                            GCHandle pin = GCHandle.Alloc(dec, GCHandleType.Pinned);
                            try { ScreenGrabber.DecodeZ(tile.Item2, 0, tile.Item2.Length, r.Width, r.Height, pin.AddrOfPinnedObject(), r.Width * 3); }
                            finally { pin.Free(); }
                            // Decoded row n starts at n*r.Width*3, and the matching screen bytes
                            // start at (r.Y+n)*stride + r.X*3.
                            for (int row = 0; row < r.Height; row++)
                                for (int i = 0; i < r.Width * 3; i++)
                                    if (dec[row * r.Width * 3 + i] != px[(r.Y + row) * sd.Stride + r.X * 3 + i])
                                        Assert.True(false, "tile " + r + " differs at row " + row + ", byte " + i);
                            checkedTiles++;
                        }
                        // At least one lossless tile must cover the painted area, or the
                        // comparison would prove nothing.
                        Assert.True(checkedTiles > 0, "no lossless tile over the painted area");
                    }
                }
            }
        }
    }
}
