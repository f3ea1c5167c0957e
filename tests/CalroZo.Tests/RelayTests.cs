/*
 * Runs RelayClient against a local RelayHost. Quick support must get a nine-digit address, and
 * Stop and Start around the one-second retry wait must leave a single connection loop. Diag.Event
 * must reach the relay log, and a full app without a licence must be refused. RelayHost.Wait
 * returns whether the given condition came true.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    /// <summary>
    /// Tests in the "relay" collection never run in parallel with each other, so only one RelayHost
    /// is up at a time.
    /// </summary>
    [Collection("relay")]
    public class RelayTests
    {
        [Fact]
        public void QuickSupportGetsWelcomeWithANineDigitAddress()
        {
            using (new RelayHost())
            {
                // A random 64-hex device key stands for a device the relay has not seen before.
                var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
                c.Start();
                Assert.True(RelayHost.Wait(() => c.Online), c.LastError);
                // Nine digits, the first of them never 0.
                Assert.Matches("^[1-9][0-9]{8}$", c.Id);
                c.Stop();
            }
        }

        [Fact]
        public void StopInTheRetryWaitThenStartKeepsOneConnection()
        {
            var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
            // The relay goes away right after the client comes online, so the loop drops into its
            // retry wait.
            using (new RelayHost()) { c.Start(); Assert.True(RelayHost.Wait(() => c.Online), c.LastError); }
            Assert.True(RelayHost.Wait(() => !c.Online));
            Thread.Sleep(300);   // the relay is gone: the loop waits 1 s before the next attempt
            c.Stop();
            // Stop then Start during that wait must not leave the old loop running beside the new
            // one.
            c.Start();
            using (var relay = new RelayHost())
            {
                Assert.True(RelayHost.Wait(() => c.Online), c.LastError);
                Thread.Sleep(3000);   // time for a second loop's attempts
                c.Stop();
                string log = File.ReadAllText(Path.Combine(relay.Data, "relay.log"));
                // Exactly one welcome in the relay log shows that a single loop connected.
                Assert.Single(Regex.Matches(log, "welcome: id="));
            }
        }

        [Fact]
        public void StopWhileOnlineThenStartWaitsBeforeTheNextAttempt()
        {
            var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
            using (new RelayHost()) { c.Start(); Assert.True(RelayHost.Wait(() => c.Online), c.LastError); c.Stop(); }
            Thread.Sleep(300);   // the old loop reports its closed stream
            int attempts = 0;
            // Each StateChanged counts as one attempt.
            c.StateChanged += () => Interlocked.Increment(ref attempts);
            c.Start();
            Assert.True(RelayHost.Wait(() => attempts > 0));
            Thread.Sleep(500);   // the relay is gone: the next attempt comes after 1 s
            c.Stop();
            // Only the first attempt ran within the 500 ms, so Start did not retry at once after
            // it failed.
            Assert.Equal(1, attempts);
        }

        [Fact]
        public void DiagnosticEventReachesTheRelay()
        {
            using (var relay = new RelayHost())
            {
                string where = "test-" + Guid.NewGuid().ToString("N");
                // The log is read straight after this call, so Diag.Event must have reached the
                // relay by the time it returns.
                Diag.Event(where, "ayrinti 42");
                string log = File.ReadAllText(Path.Combine(relay.Data, "relay.log"));
                Assert.Contains("\"where\":\"" + where + "\"", log);
                // The relay logs err as where, then ": ", then the detail.
                Assert.Contains("\"err\":\"" + where + ": ayrinti 42\"", log);
            }
        }

        [Fact]
        public void FullAppIsRefusedByTheLicenceServer()
        {
            using (new RelayHost())
            {
                string reason = null;
                // Without QuickSupport the client asks as the full app, and the relay reports a
                // licence problem through LicenseProblem.
                var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true);
                c.LicenseProblem += r => reason = r;
                c.Start();
                Assert.True(RelayHost.Wait(() => reason != null));
                Assert.Equal("lisans_gerekli", reason);
                Assert.False(c.Licensed);

                reason = null;
                // An invalid code makes the relay answer kod_gecersiz; the client stays unlicensed
                // and offline.
                c.Reactivate("PD-AAAA-BBBB-CCCC");
                Assert.True(RelayHost.Wait(() => reason == "kod_gecersiz"));
                Assert.False(c.Licensed);
                Assert.False(c.Online);
                c.Stop();
            }
        }
    }
}
