using System;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void HexRoundTripsAndRejectsOddText()
        {
            byte[] b = { 0x00, 0x7f, 0xff, 0x10 };
            Assert.Equal("007fff10", Crypto.Hex(b));
            Assert.Equal(b, Crypto.FromHex("007FFF10"));
            Assert.Empty(Crypto.FromHex(null));
            Assert.Throws<FormatException>(() => Crypto.FromHex("abc"));
        }

        [Fact]
        public void DeriveAndMacDependOnEveryInput()
        {
            byte[] salt = Crypto.FromHex("00112233445566778899aabbccddeeff");
            byte[] k = Crypto.Derive("parola123", salt, 1000);
            Assert.Equal(32, k.Length);
            Assert.Equal(k, Crypto.Derive("parola123", salt, 1000));
            Assert.NotEqual(k, Crypto.Derive("parola124", salt, 1000));
            Assert.NotEqual(k, Crypto.Derive("parola123", salt, 1001));
            byte[] nonce = Crypto.Rand(16);
            Assert.Equal(Crypto.Mac(k, nonce), Crypto.Mac(Crypto.Derive("parola123", salt, 1000), nonce));
            Assert.NotEqual(Crypto.Mac(k, nonce), Crypto.Mac(k, Crypto.Rand(16)));
        }
    }
}
