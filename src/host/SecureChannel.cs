using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Normezo.Viewer.Host {
    internal sealed class SecureChannel {
        public const int ProtocolVersion = 2;
        static readonly byte[] Label = Encoding.ASCII.GetBytes("normezo/2");
        static readonly byte[] Info = Encoding.ASCII.GetBytes("normezo/2 session keys");

        internal sealed class KeyExchange {
            readonly X25519PrivateKeyParameters priv = new X25519PrivateKeyParameters(new SecureRandom());
            public byte[] PublicKey { get { return priv.GeneratePublicKey().GetEncoded(); } }
            public byte[] Agree(byte[] peerPublic) {
                if (peerPublic == null || peerPublic.Length != 32) throw new InvalidDataException("kunci publik tidak valid");
                var ecdh = new X25519Agreement();
                ecdh.Init(priv);
                var shared = new byte[ecdh.AgreementSize];
                ecdh.CalculateAgreement(new X25519PublicKeyParameters(peerPublic, 0), shared, 0);
                return shared;
            }
        }

        readonly byte[] sendKey, recvKey;
        readonly ChaCha20Poly1305 enc = new ChaCha20Poly1305();
        readonly ChaCha20Poly1305 dec = new ChaCha20Poly1305();
        ulong sendCounter, recvCounter;
        readonly object sendLock = new object(), recvLock = new object();

        SecureChannel(byte[] sendKey, byte[] recvKey) { this.sendKey = sendKey; this.recvKey = recvKey; }

        // The host sends/receives with the second and first 32-byte slice respectively.
        public static SecureChannel ForHost(byte[] z, byte[] passwordKey, byte[] hostPub,
                                            byte[] ctrlPub, byte[] salt, int iterations) {
            byte[] okm = DeriveKeys(z, passwordKey, hostPub, ctrlPub, salt, iterations);
            return new SecureChannel(Slice(okm, 32, 32), Slice(okm, 0, 32));
        }

        internal static byte[] DeriveKeys(byte[] z, byte[] passwordKey, byte[] hostPub,
                                          byte[] ctrlPub, byte[] salt, int iterations) {
            var h = new Sha256Digest();
            Update(h, Label); Update(h, hostPub); Update(h, ctrlPub); Update(h, salt);
            Update(h, new byte[] { (byte)(iterations >> 24), (byte)(iterations >> 16), (byte)(iterations >> 8), (byte)iterations });
            var th = new byte[32]; h.DoFinal(th, 0);
            var ikm = new byte[z.Length + passwordKey.Length];
            Buffer.BlockCopy(z, 0, ikm, 0, z.Length);
            Buffer.BlockCopy(passwordKey, 0, ikm, z.Length, passwordKey.Length);
            var hk = new HkdfBytesGenerator(new Sha256Digest());
            hk.Init(new HkdfParameters(ikm, th, Info));
            var okm = new byte[64]; hk.GenerateBytes(okm, 0, okm.Length);
            return okm;
        }

        public byte[] Seal(byte type, byte[] payload) {
            var body = new byte[1 + payload.Length]; body[0] = type;
            Buffer.BlockCopy(payload, 0, body, 1, payload.Length);
            lock (sendLock) return Wire.Encode(Msg.Sealed, Aead(enc, true, sendKey, sendCounter++, body));
        }
        public byte[] SealFrame(byte[] frame) {
            var body = new byte[frame.Length - 4];
            Buffer.BlockCopy(frame, 4, body, 0, body.Length);
            lock (sendLock) return Wire.Encode(Msg.Sealed, Aead(enc, true, sendKey, sendCounter++, body));
        }
        public Message Open(Message m) {
            if (m.Type != Msg.Sealed) throw new InvalidDataException("pesan tidak terenkripsi ditolak (0x" + m.Type.ToString("X2") + ")");
            byte[] body;
            lock (recvLock) body = Aead(dec, false, recvKey, recvCounter++, m.Payload);
            if (body.Length < 1) throw new InvalidDataException("pesan terenkripsi kosong");
            var payload = new byte[body.Length - 1];
            Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
            return new Message { Type = body[0], Payload = payload };
        }
        public Message Read(Stream s) { return Open(Wire.Read(s)); }

        static byte[] Aead(ChaCha20Poly1305 cipher, bool encrypt, byte[] key, ulong counter, byte[] input) {
            var iv = new byte[12];
            for (int i = 0; i < 8; i++) iv[4 + i] = (byte)(counter >> (56 - (8 * i)));
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, iv));
            var output = new byte[cipher.GetOutputSize(input.Length)];
            int n = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            n += cipher.DoFinal(output, n);
            if (n != output.Length) Array.Resize(ref output, n);
            return output;
        }
        static void Update(Sha256Digest d, byte[] b) { d.BlockUpdate(b, 0, b.Length); }
        static byte[] Slice(byte[] b, int offset, int count) {
            var r = new byte[count]; Buffer.BlockCopy(b, offset, r, 0, count); return r;
        }
    }
}
