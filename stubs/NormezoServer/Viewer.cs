using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Normezo.Viewer.Host;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace NormezoServer {
    // The viewer's side of a session, as far as the stand-in needs it: asks the server for an ID,
    // and with a password does the key exchange, then sends and receives sealed messages and
    // composes the received JPEG tiles into Canvas.
    public sealed class ViewerSession : IDisposable {
        readonly TcpClient tcp;
        readonly Stream stream;
        readonly BlockingCollection<KeyValuePair<byte, byte[]>> inbox = new BlockingCollection<KeyValuePair<byte, byte[]>>();
        readonly byte[] sendKey = new byte[32], recvKey = new byte[32];
        ulong sent, received;

        /// <summary>The server's or agent's refusal, or null when the session is open.</summary>
        public string Refusal { get; }
        public Bitmap Canvas { get; private set; }

        public ViewerSession(string server, string id, string from, string password) {
            string seen;
            stream = TlsLink.Connect(server, null, 15000, out tcp, out seen);
            Write(Wire.EncodeJson(Msg.ConnectTo, new { id, from }));
            var m = Wire.Read(stream);
            var o = m.Json();
            if (m.Type != Msg.SessionHello || password == null) {
                Refusal = m.Type == Msg.RelayStatus ? "Ditolak oleh agen: " + Wire.Str(o, "status")
                    : m.Type == Msg.Error ? "Error dari server: " + Wire.Str(o, "message")
                    : m.Type == Msg.SessionHello ? "Host menerima; sesi perlu password" : "Pesan tak terduga: " + m.Type;
                return;
            }
            byte[] hostPub = Convert.FromBase64String(Wire.Str(o, "publicKey")), salt = Convert.FromBase64String(Wire.Str(o, "salt"));
            int iterations = (int)Wire.Long(o, "iterations");
            var kx = new SecureChannel.KeyExchange();
            byte[] myPub = kx.PublicKey;
            Write(Wire.EncodeJson(Msg.ViewerKey, new { publicKey = Convert.ToBase64String(myPub) }));
            var pbkdf2 = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            pbkdf2.Init(Encoding.UTF8.GetBytes(password), salt, iterations);
            var passwordKey = ((KeyParameter)pbkdf2.GenerateDerivedMacParameters(256)).GetKey();
            // The viewer sends with the first 32 bytes and receives with the second.
            var okm = SecureChannel.DeriveKeys(kx.Agree(hostPub), passwordKey, hostPub, myPub, salt, iterations);
            Buffer.BlockCopy(okm, 0, sendKey, 0, 32);
            Buffer.BlockCopy(okm, 32, recvKey, 0, 32);
            new Thread(ReadLoop) { IsBackground = true, Name = "ViewerRead" }.Start();
            Send(Msg.Quality, Encoding.UTF8.GetBytes("{\"quality\":70,\"fps\":10}"));   // the first sealed message
        }

        void Write(byte[] frame) { lock (stream) stream.Write(frame, 0, frame.Length); }

        void ReadLoop() {
            try {
                while (true) {
                    var m = Wire.Read(stream);
                    if (m.Type != Msg.Sealed) { inbox.Add(new KeyValuePair<byte, byte[]>(m.Type, m.Payload)); continue; }
                    var body = Crypt(false, recvKey, received++, m.Payload);
                    var payload = new byte[body.Length - 1];
                    Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
                    inbox.Add(new KeyValuePair<byte, byte[]>(body[0], payload));
                }
            } catch (Exception) {
                inbox.CompleteAdding();
            }
        }

        // ChaCha20-Poly1305 with the message counter, big-endian, in the nonce's last 8 bytes.
        static byte[] Crypt(bool seal, byte[] key, ulong counter, byte[] input) {
            var nonce = new byte[12];
            for (int i = 0; i < 8; i++) nonce[11 - i] = (byte)(counter >> (8 * i));
            var aead = new ChaCha20Poly1305();
            aead.Init(seal, new AeadParameters(new KeyParameter(key), 128, nonce));
            var output = new byte[aead.GetOutputSize(input.Length)];
            aead.DoFinal(output, aead.ProcessBytes(input, 0, input.Length, output, 0));
            return output;
        }

        public void Send(byte type, byte[] payload) {
            var body = new byte[1 + payload.Length];
            body[0] = type;
            Buffer.BlockCopy(payload, 0, body, 1, payload.Length);
            lock (stream) Write(Wire.Encode(Msg.Sealed, Crypt(true, sendKey, sent++, body)));
        }

        /// <summary>The next message from the host (type 0 when none came in time or the link ended).</summary>
        public byte Next(int timeoutMs, out byte[] payload) {
            KeyValuePair<byte, byte[]> m;
            bool got = inbox.TryTake(out m, timeoutMs);
            payload = m.Value;
            return got ? m.Key : (byte)0;
        }

        /// <summary>Draws a frame's JPEG tiles onto Canvas; returns the frame id and the tiles.</summary>
        public List<Rectangle> Apply(byte[] frame, out uint frameId) {
            var r = new MemoryStream(frame);
            Func<int> u16 = () => (r.ReadByte() << 8) | r.ReadByte();
            frameId = (uint)((u16() << 16) | u16());
            int width = u16(), height = u16(), count = u16();
            if (Canvas == null || Canvas.Width != width || Canvas.Height != height) Canvas = new Bitmap(width, height);
            var tiles = new List<Rectangle>();
            using (var g = Graphics.FromImage(Canvas)) {
                for (int i = 0; i < count; i++) {
                    var tile = new Rectangle(u16(), u16(), u16(), u16());
                    int length = (u16() << 16) | u16();
                    using (var jpeg = Image.FromStream(new MemoryStream(frame, (int)r.Position, length)))
                        g.DrawImage(jpeg, tile);
                    r.Position += length;
                    tiles.Add(tile);
                }
            }
            return tiles;
        }

        public void Dispose() { tcp.Close(); }
    }
}
