using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    /// <summary>The expert's window against a hand-driven customer end: keys typed into it go out as
    /// input events. Keys are typed on the X display through the X stand-in (xvfb-run).</summary>
    public class RemoteFormTests
    {
        static void Type(ushort vk, bool up)
        {
            var i = new N.INPUT { type = 1 };
            i.u.ki = new N.KEYBDINPUT { wVk = vk, dwFlags = up ? 2u : 0u };
            N.SendInput(1, new[] { i }, Marshal.SizeOf(typeof(N.INPUT)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ArrowsAndTabGoToTheRemoteLikeLettersOnlyWithControl(bool control)
        {
            TcpClient c, h;
            SessionTests.Loopback(out c, out h);
            FrameStream host = new FrameStream(h.GetStream());
            ViewerSession vs = new ViewerSession(new FrameStream(c.GetStream()), null, true);
            host.WriteJson(Json.Obj("t", "hello", "name", "müşteri", "os", "windows"));
            vs.Start();
            byte t; byte[] d;
            Assert.True(host.Read(out t, out d));   // auth
            host.WriteJson(Json.Obj("t", "ok", "control", control));
            var keys = new List<string>();
            new Thread(() =>
            {
                try
                {
                    while (host.Read(out t, out d))
                        if (t == K.T_INPUT && d[0] == K.IN_KEY) lock (keys) keys.Add(Proto.U16(d, 1).ToString("X2") + (d[3] != 0 ? "+" : "-"));
                }
                catch { }
            }) { IsBackground = true }.Start();
            ushort[] vks = { 0x51, 0x25, 0x27, 0x26, 0x28, 0x09, 0x57 };   // Q Left Right Up Down Tab W
            using (RemoteForm f = new RemoteForm(vs, "müşteri"))
            {
                // The keys go through a running message loop, as in the program (DoEvents skips
                // the dialog-key step).
                f.Shown += delegate
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(1500);
                        foreach (ushort vk in vks) { Type(vk, false); Thread.Sleep(100); Type(vk, true); Thread.Sleep(100); }
                        Thread.Sleep(500);
                        f.BeginInvoke((Action)f.ForceClose);
                    }) { IsBackground = true }.Start();
                };
                Application.Run(f);
            }
            var want = new List<string>();
            if (control) foreach (ushort vk in vks) { want.Add(vk.ToString("X2") + "+"); want.Add(vk.ToString("X2") + "-"); }
            lock (keys) Assert.Equal(string.Join(" ", want), string.Join(" ", keys));
            host.Dispose();
        }
    }
}
