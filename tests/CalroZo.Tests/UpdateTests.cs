/*
 * Checks the build's stamped version and the update path. A local relay announces a newer build
 * together with its SHA-256, and RelayClient picks up the version, hash and URL. Updater.Check
 * then downloads into the temp CalroZo_guncelleme folder and reports installing only when the hash
 * matches. Progress is observed through the static Updater.Status event; messages are collected
 * under a lock because the event is raised from other threads, and the handler is removed in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    [Collection("relay")]
    public class UpdateTests
    {
        [Fact]
        public void BuildIsStampedWithTheVersionTheCodeNames()
        {
            // QsApp.InstalledOlder compares the installed exe's FileVersion with 1.4.5.
            string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Paths).Assembly.Location).FileVersion;
            // Only the first space-separated part of FileVersion is parsed, and it is compared in
            // three fields.
            Assert.Equal("1.4.5", new Version(v.Split(' ')[0]).ToString(3));
        }

        [Fact]
        public void UpdateIsInstalledOnlyWhenItsHashMatches()
        {
            using (var relay = new RelayHost())
            {
                // The relay announces a newer build it serves, with that file's SHA-256. It is a
                // harmless program here (the relay stand-in, which only prints its usage when the
                // agent starts it with --qs-install).
                byte[] build = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "relay.exe"));
                File.WriteAllBytes(Path.Combine(relay.Data, "yeni.exe"), build);
                // TickCount in the version makes each run announce a new 9.0.x version, so its
                // download file name differs from earlier runs.
                File.WriteAllText(Path.Combine(relay.Data, "update.json"), "{\"version\":\"9.0." + Environment.TickCount + "\",\"file\":\"yeni.exe\"}");
                var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
                c.Start();
                // Waits until the client is both online and holding the announced hash.
                Assert.True(RelayHost.Wait(() => c.Online && c.UpdateSha != null), c.LastError);
                Assert.StartsWith("https://relay.vendor.example/", c.UpdateUrl);

                var said = new List<string>();
                Action<string> h = s => { lock (said) said.Add(s); };
                Updater.Status += h;
                try
                {
                    string file = Path.Combine(Path.GetTempPath(), "CalroZo_guncelleme", "CalroZo-HizliDestek-" + c.UpdateVersion + ".exe");
                    Updater.Check(c, Updater.Mode.QsAgent, null);
                    // The installing message must appear, and the downloaded file must equal the
                    // build served by the relay.
                    Assert.True(RelayHost.Wait(() => { lock (said) return said.Contains("Sürüm " + c.UpdateVersion + " kuruluyor…"); }));
                    Assert.Equal(build, File.ReadAllBytes(file));

                    // The same file announced under another hash is refused and removed.
                    c.UpdateVersion += ".1";
                    // The version is bumped to force a fresh download, while the hash is swapped
                    // for a different one and the relay still serves the same file.
                    c.UpdateSha = Crypto.Hex(new byte[32]);
                    string bad = Path.Combine(Path.GetTempPath(), "CalroZo_guncelleme", "CalroZo-HizliDestek-" + c.UpdateVersion + ".exe");
                    Updater.Check(c, Updater.Mode.QsAgent, null);
                    Assert.True(RelayHost.Wait(() => { lock (said) return said.Contains("Güncelleme dosyası doğrulanamadı; daha sonra yeniden denenecek"); }));
                    // The rejected download is deleted, and no installing message is reported for
                    // this version.
                    Assert.False(File.Exists(bad));
                    lock (said) Assert.DoesNotContain("Sürüm " + c.UpdateVersion + " kuruluyor…", said);
                }
                finally { Updater.Status -= h; c.Stop(); }
            }
        }
    }
}
