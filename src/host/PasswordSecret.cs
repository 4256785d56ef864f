using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Normezo.Viewer.Host {
    internal sealed class PasswordSecret {
        public const int Iterations = 100000;
        PasswordSecret(string password, byte[] salt, byte[] key) {
            Password = password;
            Salt = salt;
            Key = key;
        }

        public static PasswordSecret FromKey(byte[] salt, byte[] key) {
            return new PasswordSecret(null, salt, key);
        }
        public string Password { get; }
        public byte[] Salt { get; }
        public byte[] Key { get; }

        public static PasswordSecret Create(string password) {
            // A new salt for every generated password prevents rainbow tables and hash reuse.
            byte[] salt = Crypto.RandomBytes(16);
            var generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(System.Text.Encoding.UTF8.GetBytes(password), salt, Iterations);
            var key = ((KeyParameter)generator.GenerateDerivedMacParameters(256)).GetKey();
            return new PasswordSecret(password, salt, key);
        }
    }
}
