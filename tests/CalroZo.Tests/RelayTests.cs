using System;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    [Collection("relay")]
    public class RelayTests
    {
        [Fact]
        public void QuickSupportGetsWelcomeAndKeepsItsIdAcrossRestarts()
        {
            using (var relay = new RelayHost())
            {
                string key = Crypto.Hex(Crypto.Rand(32));
                var c = new RelayClient(key, "test-pc", true) { QuickSupport = true };
                c.Start();
                Assert.True(RelayHost.Wait(() => c.Online), c.LastError);
                Assert.Matches("^[1-9][0-9]{8}$", c.Id);
                string id = c.Id;
                c.Stop();

                relay.Server.Stop();
                relay.Start();
                var again = new RelayClient(key, "test-pc", true) { QuickSupport = true };
                again.Start();
                Assert.True(RelayHost.Wait(() => again.Online), again.LastError);
                Assert.Equal(id, again.Id);
                again.Stop();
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
