/*
 * Tests the handoff from the per-user setup to the machine-wide one. WriteHandoff captures the
 * user settings and resume tokens into a file. ApplyHandoff merges that file into the machine
 * settings, saves them, writes the still-valid tokens to Elevation.TokenFile and deletes the
 * handoff file. Resume.ImportFile reads such a token file back, dropping stale files and bad
 * lines, and Resume.Take hands each token out once, to its own viewer only.
 */
using System;
using System.IO;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    // The machine settings and the token file live in Paths.MachineDir, which a test cannot move;
    // each test puts back what was there before it.
    public class ElevationTests : IDisposable
    {
        readonly string machineJson = Path.Combine(Paths.MachineDir, "makine.json");
        /// <summary>
        /// These are snapshots of the two shared files, left null when a file did not exist, so
        /// Dispose knows to delete rather than restore.
        /// </summary>
        readonly byte[] oldJson, oldTokens;

        public ElevationTests()
        {
            if (File.Exists(machineJson)) oldJson = File.ReadAllBytes(machineJson);
            if (File.Exists(Elevation.TokenFile)) oldTokens = File.ReadAllBytes(Elevation.TokenFile);
        }

        public void Dispose()
        {
            Put(machineJson, oldJson);
            Put(Elevation.TokenFile, oldTokens);
        }

        /// <summary>
        /// Restores a file to its snapshot: it writes the old bytes back, recreating the folder if
        /// needed, or deletes a file the test created.
        /// </summary>
        static void Put(string file, byte[] was)
        {
            if (was != null) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, was); }
            else if (File.Exists(file)) File.Delete(file);
        }

        [Fact]
        public void HandoffCarriesSettingsAndTokensToTheMachine()
        {
            Settings user = Settings.User();
            user.C.Set("device_name", "Muhasebe PC");
            user.C.Set("firm", "246810");
            user.C.Set("allow_control", false);
            user.C.Set("ask_each", true);
            user.C.Set("ua_salt", Crypto.Hex(Crypto.Rand(16)));   // set, not saved: SettingsTests shares the user file
            user.C.Set("ua_key", Crypto.Hex(Crypto.Rand(32)));
            user.C.Set("ua_iter", (long)K.PBKDF2_ITER);
            string tok = Crypto.Hex(Crypto.Rand(16));
            // long.MaxValue as the last argument keeps this token valid, so the handoff must carry
            // it over.
            Resume.Add(tok, "123456789", true, long.MaxValue);
            string gone = Crypto.Hex(Crypto.Rand(16));
            Resume.Add(gone, "123456789", true, 1);               // its grace time is long over

            // Null sessions are accepted here; the other handoff test passes an empty array
            // instead.
            string ho = Elevation.WriteHandoff(user, null);
            Settings machine = Settings.Machine();
            Elevation.ApplyHandoff(ho, machine);

            Assert.False(File.Exists(ho));
            var d = machine.C.D;
            Assert.Equal(user.DeviceKey, machine.DeviceKey);
            Assert.Equal("Muhasebe PC", d["device_name"]);
            Assert.Equal("246810", d["firm"]);
            Assert.Equal(user.C.D.Str("ua_salt"), d["ua_salt"]);
            Assert.Equal(user.C.D.Str("ua_key"), d["ua_key"]);
            Assert.Equal((long)K.PBKDF2_ITER, Assert.IsType<long>(d["ua_iter"]));
            Assert.False(Assert.IsType<bool>(d["allow_control"]));
            Assert.True(Assert.IsType<bool>(d["ask_each"]));
            // ApplyHandoff also marks the machine settings as migrated.
            Assert.True(Assert.IsType<bool>(d["migrated"]));

            Settings again = Settings.Reload(machine);      // saved, not only in memory
            Assert.Equal(user.DeviceKey, again.DeviceKey);
            Assert.Equal("246810", again.Firm);
            Assert.True(again.UnattendedEnabled);
            string[] carried = File.ReadAllLines(Elevation.TokenFile);
            // Each carried token is one line: the token, the viewer address, and 1 when control is
            // allowed.
            Assert.Contains(tok + "|123456789|1", carried);
            Assert.DoesNotContain(carried, l => l.StartsWith(gone));
            // Revoke drops the token added above so it does not outlive the test.
            Resume.Revoke(tok);
        }

        [Fact]
        public void HandoffTakesOnlyA64HexDeviceKey()
        {
            // This is the machine key before the handoff. A 63-character key must not replace it,
            // and the machine must keep a valid 64-hex key.
            string before = Settings.Machine().DeviceKey;
            Settings user = Settings.User();
            user.C.Set("device_key", before.Substring(0, 63));
            string ho = Elevation.WriteHandoff(user, new HostSession[0]);
            Settings machine = Settings.Machine();
            Elevation.ApplyHandoff(ho, machine);
            Assert.Equal(before, Settings.Reload(machine).DeviceKey);
            Assert.Matches("^[0-9a-f]{64}$", machine.DeviceKey);
            Assert.False(File.Exists(ho));
        }

        static string TokenFile(params string[] lines)
        {
            // A random suffix gives each call its own file; ImportFile deletes it after reading.
            string f = Path.Combine(Path.GetTempPath(), "jeton_" + Crypto.Hex(Crypto.Rand(4)) + ".txt");
            File.WriteAllLines(f, lines);
            return f;
        }

        [Fact]
        public void FreshTokenFileIsImportedOnceForItsViewer()
        {
            string a = Crypto.Hex(Crypto.Rand(16)), b = Crypto.Hex(Crypto.Rand(16));
            // Two well-formed lines with 32-hex tokens, plus a third line whose token is too short
            // to be taken.
            string f = TokenFile(a + "|111111111|1", b + "|222222222|0", "kisa|111111111|1");
            Resume.ImportFile(f);
            Assert.False(File.Exists(f));
            // A wrong viewer gets nothing and does not use the token up, since the matching viewer
            // still gets it next.
            Assert.Null(Resume.Take(a, "222222222"));            // another viewer gets nothing
            Resume.Entry e = Resume.Take(a, "111111111");
            Assert.NotNull(e);
            Assert.True(e.Control);
            Assert.Null(Resume.Take(a, "111111111"));            // used once
            // The second line's trailing 0 comes back as Control false.
            Assert.False(Resume.Take(b, "222222222").Control);
            Assert.Null(Resume.Take("kisa", "111111111"));
        }

        [Fact]
        public void TokenFileOlderThanFiveMinutesIsDropped()
        {
            string a = Crypto.Hex(Crypto.Rand(16));
            string f = TokenFile(a + "|111111111|1");
            // Six minutes old, past the five-minute limit, so the whole file is ignored yet still
            // deleted.
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddMinutes(-6));
            Resume.ImportFile(f);
            Assert.False(File.Exists(f));
            Assert.Null(Resume.Take(a, "111111111"));
        }
    }
}
