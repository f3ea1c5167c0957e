using System;
using System.Security.Cryptography;
using System.Text;

namespace CalroZo
{
    /// <summary>Random bytes, hex, PBKDF2 key derivation and HMAC.</summary>
    public static class Crypto
    {
        static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public static byte[] Rand(int n) { byte[] b = new byte[n]; lock (rng) rng.GetBytes(b); return b; }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Null or empty gives an empty array; odd or non-hex text throws FormatException.</summary>
        public static byte[] FromHex(string s)
        {
            if (string.IsNullOrEmpty(s)) return new byte[0];
            if (s.Length % 2 != 0) throw new FormatException("hex");
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>PBKDF2-HMAC-SHA256, 32 bytes.</summary>
        public static byte[] Derive(string pwd, byte[] salt, int iter)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pwd), salt, iter, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        /// <summary>HMAC-SHA256.</summary>
        public static byte[] Mac(byte[] key, byte[] data)
        {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(data);
        }
    }
}
