using System.Security.Cryptography;

namespace Normezo.Viewer.Host {
    internal static class Crypto {
        static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public static byte[] RandomBytes(int count) {
            var b = new byte[count];
            lock (Rng) Rng.GetBytes(b);
            return b;
        }

        public static SHA256 NewSha256() { return SHA256.Create(); }
    }
}
