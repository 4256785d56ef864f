using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;

namespace Normezo.Viewer.Host {
    // One remote session in the helper: relay join with the service's token, key exchange and
    // password proof (SecureChannel), then the sealed screen stream and the viewer's input.
    internal sealed class RemoteSession {
        static readonly string[] MouseKinds = { "gerak", "tekan", "lepas", "roda" };

        readonly string token, from;
        readonly bool dryInput;
        readonly Action<object> report;   // events to the service
        TcpClient client;
        Sender sender;
        ScreenStreamer streamer;

        public RemoteSession(string token, string from, bool dryInput, Action<object> report) {
            this.token = token; this.from = from; this.dryInput = dryInput; this.report = report;
        }

        public void Run() {
            try {
                var cfg = AgentConfig.LoadMachine();
                var secret = PasswordSecret.FromKey(Convert.FromBase64String(cfg.PasswordSalt), Convert.FromBase64String(cfg.PasswordKey));
                string seen;
                var stream = TlsLink.Connect(cfg.Server, cfg.EffectiveFingerprint, 15000, out client, out seen);
                Write(stream, Wire.EncodeJson(Msg.RelayJoin, new { token }));

                var kx = new SecureChannel.KeyExchange();
                byte[] hostPub = kx.PublicKey;
                Write(stream, Wire.EncodeJson(Msg.SessionHello, new {
                    version = SecureChannel.ProtocolVersion, publicKey = Convert.ToBase64String(hostPub),
                    salt = Convert.ToBase64String(secret.Salt), iterations = PasswordSecret.Iterations
                }));
                client.ReceiveTimeout = 60000;
                var answer = Wire.Read(stream);
                if (answer.Type != Msg.ViewerKey) throw new InvalidDataException("jawaban viewer tak terduga: " + answer.Type + " " + Wire.Str(answer.Json(), "message"));
                byte[] viewerPub = Convert.FromBase64String(Wire.Str(answer.Json(), "publicKey", ""));
                var channel = SecureChannel.ForHost(kx.Agree(viewerPub), secret.Key, hostPub, viewerPub, secret.Salt, PasswordSecret.Iterations);

                Message msg;
                try {
                    msg = channel.Read(stream);
                } catch (InvalidCipherTextException) {
                    // Keys derived from another password: the first sealed message does not open.
                    Log.Warn("Password salah dari " + from + ", sesi ditolak");
                    Write(stream, Wire.EncodeJson(Msg.AuthFailed, new { message = "Password salah" }));
                    return;
                }
                client.ReceiveTimeout = 0;

                sender = new Sender(stream, client.Close, channel.SealFrame);
                streamer = new ScreenStreamer(sender, (code, text) =>
                    sender.Enqueue(Wire.EncodeJson(Msg.SessionStatus, new { code, message = text }), Prio.High));
                Log.Info("Sesi remote dimulai dari " + from);
                report(new { evt = "session_started", remote = from });
                streamer.Start();
                for (; msg.Type != Msg.Close; msg = channel.Read(stream)) Handle(msg);
                Log.Info("Viewer menutup sesi");
            } catch (Exception ex) {
                Log.Warn("Sesi remote: " + ex.Message);
            } finally {
                streamer?.Stop();
                sender?.Stop();
                client?.Close();
                report(new { evt = "session_ended" });
            }
        }

        static void Write(Stream s, byte[] frame) { s.Write(frame, 0, frame.Length); }

        void Handle(Message m) {
            switch (m.Type) {
                case Msg.Ack: streamer.Ack(new BeReader(m.Payload).U32()); break;
                case Msg.Keyframe: streamer.RequestKeyframe(); break;
                case Msg.SelectMonitor: streamer.SelectMonitor((int)Wire.Long(m.Json(), "index", -1)); break;
                case Msg.Quality:
                    var q = m.Json();
                    streamer.SetQuality((int)Wire.Long(q, "quality"), (int)Wire.Long(q, "fps"));
                    break;
                case Msg.Mouse: Mouse(new BeReader(m.Payload)); break;
                case Msg.Key: Key(new BeReader(m.Payload)); break;
                case Msg.CtrlAltDel:
                    Log.Info("Viewer meminta Ctrl+Alt+Del");
                    report(new { evt = "sas" });
                    break;
                default: Log.Info("Pesan viewer diabaikan: 0x" + m.Type.ToString("X2")); break;
            }
        }

        // U8 kind (0 move, 1 press, 2 release, 3 wheel), U8 button (0 left, 1 right, 2 middle),
        // U16 x, U16 y on the streamed monitor, I16 wheel delta.
        void Mouse(BeReader r) {
            int kind = r.U8(), button = r.U8(), x = r.U16(), y = r.U16(), wheel = r.I16();
            var origin = streamer.Origin;
            x += origin.X; y += origin.Y;
            if (dryInput) {
                Log.Info(string.Format("[dry-input] mouse {0} tombol {1} di {2},{3} roda {4}", MouseKinds[kind & 3], button, x, y, wheel));
                return;
            }
            InputDesktop.Sync();
            var vs = SystemInformation.VirtualScreen;
            uint down = button == 1 ? Native.MOUSEEVENTF_RIGHTDOWN : button == 2 ? Native.MOUSEEVENTF_MIDDLEDOWN : Native.MOUSEEVENTF_LEFTDOWN;
            uint up = button == 1 ? Native.MOUSEEVENTF_RIGHTUP : button == 2 ? Native.MOUSEEVENTF_MIDDLEUP : Native.MOUSEEVENTF_LEFTUP;
            uint flags = Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK
                | (kind == 1 ? down : kind == 2 ? up : kind == 3 ? Native.MOUSEEVENTF_WHEEL : 0);
            Send(new Native.INPUT { type = Native.INPUT_MOUSE, u = new Native.InputUnion { mi = new Native.MOUSEINPUT {
                dx = (x - vs.Left) * 65535 / Math.Max(1, vs.Width - 1), dy = (y - vs.Top) * 65535 / Math.Max(1, vs.Height - 1),
                mouseData = kind == 3 ? (uint)wheel : 0, dwFlags = flags } } });
        }

        // U16 virtual key, U8 flags (1 released, 2 extended key).
        void Key(BeReader r) {
            int vk = r.U16(), flags = r.U8();
            if (dryInput) {
                Log.Info(string.Format("[dry-input] tombol 0x{0:X2} {1}", vk, (flags & 1) != 0 ? "dilepas" : "ditekan"));
                return;
            }
            InputDesktop.Sync();
            Send(new Native.INPUT { type = Native.INPUT_KEYBOARD, u = new Native.InputUnion { ki = new Native.KEYBDINPUT {
                wVk = (ushort)vk, dwFlags = ((flags & 1) != 0 ? Native.KEYEVENTF_KEYUP : 0) | ((flags & 2) != 0 ? Native.KEYEVENTF_EXTENDEDKEY : 0) } } });
        }

        static void Send(Native.INPUT input) {
            if (Native.SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Native.INPUT))) == 0)
                Log.Warn("SendInput gagal: " + Marshal.GetLastWin32Error());
        }
    }
}
