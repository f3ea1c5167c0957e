/*
 * Checks two core pieces. FrameStream must reject a cut or impossible frame. Settings must keep
 * the device key, the firm and the unattended password across reloads, storing only a key derived
 * from the password.
 */
using System;
using System.IO;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    public class FrameStreamTests
    {
        [Fact]
        public void CutOrOversizedFrameThrows()
        {
            var ms = new MemoryStream();
            new FrameStream(ms).Write(K.T_JSON, new byte[10]);
            byte[] all = ms.ToArray();
            byte t; byte[] p;
            // These are the same bytes minus the last one, so the payload ends early and Read
            // throws EndOfStreamException rather than returning normally.
            var cut = new FrameStream(new MemoryStream(all, 0, all.Length - 1));
            Assert.Throws<EndOfStreamException>(() => cut.Read(out t, out p));
            // Read must refuse these five bytes with InvalidDataException.
            var huge = new FrameStream(new MemoryStream(new byte[] { 1, 0x7f, 0xff, 0xff, 0xff }));
            Assert.Throws<InvalidDataException>(() => huge.Read(out t, out p));
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void DeviceKeyFirmAndPasswordPersist()
        {
            Settings a = Settings.User();
            Assert.Matches("^[0-9a-f]{64}$", a.DeviceKey);
            a.Firm = "246810";
            a.SetUnattended("gizli-parola");
            string file = File.ReadAllText(Path.Combine(Paths.UserDir, "ayarlar.json"));
            Assert.DoesNotContain("gizli-parola", file);

            Settings b = Settings.Reload(a);
            Assert.Equal(a.DeviceKey, b.DeviceKey);
            Assert.Equal("246810", b.Firm);
            Assert.True(b.UnattendedEnabled);
            // The stored ua_key equals Crypto.Derive of the password with the stored ua_salt and
            // ua_iter, so a password can be checked by deriving again and comparing.
            byte[] key = Crypto.Derive("gizli-parola", Crypto.FromHex(b.C.D.Str("ua_salt")), (int)b.C.D.Lng("ua_iter"));
            Assert.Equal(b.C.D.Str("ua_key"), Crypto.Hex(key));

            b.SetUnattended(null);
            b.Firm = "";
            // A fresh User() load sees the cleared password and the empty firm, so SetUnattended
            // and the Firm setter write to disk themselves; the device key stays unchanged.
            Settings c = Settings.User();
            Assert.False(c.UnattendedEnabled);
            Assert.Equal("", c.Firm);
            Assert.Equal(a.DeviceKey, c.DeviceKey);
        }
    }
}
