using System;
using System.IO;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    [Collection("relay")]
    public class RelayTests
    {
        [Fact]
        public void QuickSupportGetsWelcomeWithANineDigitAddress()
        {
            using (new RelayHost())
            {
                var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true) { QuickSupport = true };
                c.Start();
                Assert.True(RelayHost.Wait(() => c.Online), c.LastError);
                Assert.Matches("^[1-9][0-9]{8}$", c.Id);
                c.Stop();
            }
        }

        [Fact]
        public void DiagnosticEventReachesTheRelay()
        {
            using (var relay = new RelayHost())
            {
                string where = "test-" + Guid.NewGuid().ToString("N");
                Diag.Event(where, "ayrinti 42");
                string log = File.ReadAllText(Path.Combine(relay.Data, "relay.log"));
                Assert.Contains("\"where\":\"" + where + "\"", log);
                Assert.Contains("\"err\":\"" + where + ": ayrinti 42\"", log);
            }
        }

        [Fact]
        public void FullAppIsRefusedByTheLicenceServer()
        {
            using (new RelayHost())
            {
                string reason = null;
                var c = new RelayClient(Crypto.Hex(Crypto.Rand(32)), "test-pc", true);
                c.LicenseProblem += r => reason = r;
                c.Start();
                Assert.True(RelayHost.Wait(() => reason != null));
                Assert.Equal("lisans_gerekli", reason);
                Assert.False(c.Licensed);

                reason = null;
                c.Reactivate("PD-AAAA-BBBB-CCCC");
                Assert.True(RelayHost.Wait(() => reason == "kod_gecersiz"));
                Assert.False(c.Licensed);
                Assert.False(c.Online);
                c.Stop();
            }
        }
    }
}
