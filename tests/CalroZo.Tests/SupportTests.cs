/*
 * Drives RelayClient against a local RelayHost for firm codes and support requests, and drives
 * QsSettingsDialog through its private fields. Online starts a client with a random 32-byte device
 * key and waits until it reports being online. Replies arrive asynchronously, so every check after
 * an action polls a property with RelayHost.Wait. The dialog test saves to the user's settings and
 * clears Firm again at the end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    [Collection("relay")]
    public class SupportTests
    {
        static RelayClient Online(RelayHost relay)
        {
            // A random key per call makes each test appear as a fresh device to the relay.
            var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
            c.Start();
            Assert.True(RelayHost.Wait(() => c.Online), c.LastError);
            return c;
        }

        [Fact]
        public void FirmCodeIsCheckedByTheRelayAndBringsItsLogo()
        {
            using (var relay = new RelayHost())
            {
                var c = Online(relay);
                // An unknown code sets FirmError and leaves no active code.
                c.SetFirm("999999");
                Assert.True(RelayHost.Wait(() => c.FirmError != null));
                Assert.Null(c.FirmActiveCode);

                // The accepted code brings back the firm name and a logo that must match firma.png
                // in RelayHost.Root byte for byte.
                c.SetFirm("246810");
                Assert.True(RelayHost.Wait(() => c.FirmActiveCode == "246810" && c.LogoPath != null));
                Assert.Null(c.FirmError);
                Assert.Equal("Örnek Bilişim Destek", c.FirmName);
                Assert.Equal(File.ReadAllBytes(Path.Combine(RelayHost.Root, "firma.png")), File.ReadAllBytes(c.LogoPath));

                // An empty code clears the active firm.
                c.SetFirm("");
                Assert.True(RelayHost.Wait(() => c.FirmActiveCode == null));
                c.Stop();
            }
        }

        [Fact]
        public void SupportRequestNeedsAFirmAndCanBeCancelled()
        {
            using (var relay = new RelayHost())
            {
                var c = Online(relay);
                // Without a firm the request ends in state "error".
                c.SendSupport("ayse", "yazıcı çalışmıyor");
                Assert.True(RelayHost.Wait(() => c.QsSupportState == "error"));

                c.SetFirm("246810");
                Assert.True(RelayHost.Wait(() => c.FirmActiveCode != null));
                c.SendSupport("ayse", "yazıcı çalışmıyor");
                Assert.True(RelayHost.Wait(() => c.QsSupportState == "waiting"));
                // The request moves from "waiting" to "closed" once cancelled.
                c.CancelSupport();
                Assert.True(RelayHost.Wait(() => c.QsSupportState == "closed"));
                c.Stop();
            }
        }

        /// <summary>
        /// Reads a non-public instance field by name; a missing field throws, which makes the test
        /// fail.
        /// </summary>
        static T Private<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        [Fact]
        public void SettingsDialogSavesOnlySixDigitFirmCodes()
        {
            Settings cfg = Settings.User();
            cfg.Firm = "";
            var relay = new RelayClient(cfg.DeviceKey, "test-pc", true) { QuickSupport = true };
            using (var dlg = new QsSettingsDialog(cfg, false, relay))
            {
                // "123 45" has only five digits: the message is set, the saved firm stays empty
                // and the relay gets no code.
                Private<Field>(dlg, "inFirm").Text = "123 45";
                Private<Btn>(dlg, "bFirm").PerformClick();
                Assert.Equal("Firma kodu 6 haneli olmalı.", Private<string>(dlg, "firmMsg"));
                Assert.Equal("", Settings.Reload(cfg).Firm);
                Assert.Null(relay.FirmCode);

                // Spaces are stripped, so "246 810" is saved as "246810" both in settings and on
                // the relay client.
                Private<Field>(dlg, "inFirm").Text = "246 810";
                Private<Btn>(dlg, "bFirm").PerformClick();
                Assert.Equal("246810", Settings.Reload(cfg).Firm);
                Assert.Equal("246810", relay.FirmCode);
                Assert.Equal("Kaydedildi; sunucuya bağlanınca doğrulanacak.", Private<string>(dlg, "firmMsg"));
            }
            // Clears the firm on the shared settings object so that other runs start from no firm.
            cfg.Firm = "";
        }
    }
}
