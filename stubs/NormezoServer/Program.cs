// STAND-IN for the Normezo server, which is not part of this project: agents register with it
// and get a nine-digit ID, and it relays a viewer's session to the agent's session helper.
// Speaks the agent's protocol (Wire/Msg) over TLS with a self-signed certificate kept in a file
// beside it; listens on 127.0.0.1 only. Also has a small viewer mode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Normezo.Viewer.Host;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;

namespace NormezoServer {
    public static class Program {
        const string Usage = "Pemakaian:\n  mono NormezoServer.exe PORT [--cert FILE]                 server di 127.0.0.1:PORT\n" +
                             "  mono NormezoServer.exe PORT connect ID [PASSWORD [PNG]]   viewer: minta koneksi ke ID; dengan password:\n" +
                             "      simpan layar host ke PNG, kirim gerak mouse, tombol A dan Ctrl+Alt+Del, lalu tutup";

        public static int Main(string[] args) {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine(Usage); return 2; }
            if (args.Length >= 2 && args[1] == "connect") {
                if (args.Length < 3) { Console.Error.WriteLine(Usage); return 2; }
                return Connect("127.0.0.1:" + port, args[2], args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : "layar.png");
            }
            string cert = args.Length >= 3 && args[1] == "--cert" ? args[2]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pem");
            var server = new StubServer(port, cert);
            server.Start();
            Console.WriteLine("Server pengganti Normezo di 127.0.0.1:" + server.Port + ", sidik jari " + server.Fingerprint);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // Viewer mode: with a password, one frame is saved, then a mouse move to the middle, the key A
        // and Ctrl+Alt+Del are sent and the session is closed.
        static int Connect(string server, string id, string password, string png) {
            using (var viewer = new ViewerSession(server, id, Environment.UserName + "@" + Environment.MachineName, password)) {
                if (viewer.Refusal != null) { Console.WriteLine(viewer.Refusal); return 1; }
                byte type;
                byte[] payload;
                while ((type = viewer.Next(20000, out payload)) != 0) {
                    if (type == Msg.AuthFailed) { Console.WriteLine("Host menolak: " + Wire.Str(Wire.ParseJson(payload), "message")); return 1; }
                    if (type == Msg.ScreenInfo || type == Msg.SessionStatus) Console.WriteLine("Host: " + System.Text.Encoding.UTF8.GetString(payload));
                    if (type != Msg.Frame) continue;
                    uint frameId;
                    var tiles = viewer.Apply(payload, out frameId);
                    Console.WriteLine("Frame " + frameId + ": " + tiles.Count + " tile JPEG");
                    var w = new BeWriter();
                    w.U32(frameId);
                    viewer.Send(Msg.Ack, w.ToArray());
                    viewer.Canvas.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    Console.WriteLine("Layar host disimpan di " + png);
                    w = new BeWriter();
                    w.U8(0); w.U8(0); w.U16(viewer.Canvas.Width / 2); w.U16(viewer.Canvas.Height / 2); w.U16(0);
                    viewer.Send(Msg.Mouse, w.ToArray());
                    viewer.Send(Msg.Key, new byte[] { 0, 0x41, 0 });
                    viewer.Send(Msg.Key, new byte[] { 0, 0x41, 1 });
                    viewer.Send(Msg.CtrlAltDel, new byte[0]);
                    viewer.Send(Msg.Close, new byte[0]);
                    Console.WriteLine("Mouse ke tengah, tombol A dan Ctrl+Alt+Del dikirim; sesi ditutup");
                    return 0;
                }
                Console.WriteLine("Host tidak mengirim layar");
                return 1;
            }
        }
    }

    public sealed class StubServer {
        readonly TcpListener listener;
        readonly byte[] certDer;
        readonly AsymmetricKeyParameter key;
        readonly Dictionary<string, Agent> agents = new Dictionary<string, Agent>();
        readonly Dictionary<string, Relay> relays = new Dictionary<string, Relay>();

        sealed class Agent {
            public Stream Stream;
            public void Send(byte[] frame) { lock (this) Stream.Write(frame, 0, frame.Length); }
        }

        sealed class Relay {
            public TcpClient ViewerTcp, HelperTcp;
            public Stream Viewer;
            public readonly TaskCompletionSource<object> Answer = new TaskCompletionSource<object>();
        }

        /// <summary>The certificate and its key are kept in <paramref name="certFile"/> (PEM), made when missing.</summary>
        public StubServer(int port, string certFile) {
            if (!File.Exists(certFile)) {
                var gen = new Ed25519KeyPairGenerator();
                gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
                var pair = gen.GenerateKeyPair();
                var cg = new X509V3CertificateGenerator();
                var name = new X509Name("CN=Normezo stand-in server");
                cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                cg.SetIssuerDN(name);
                cg.SetSubjectDN(name);
                cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                cg.SetNotAfter(DateTime.UtcNow.AddYears(10));
                cg.SetPublicKey(pair.Public);
                using (var w = new StreamWriter(certFile)) {
                    var pem = new PemWriter(w);
                    pem.WriteObject(cg.Generate(new Asn1SignatureFactory("Ed25519", pair.Private)));
                    pem.WriteObject(new Pkcs8Generator(pair.Private));
                }
            }
            using (var r = new StreamReader(certFile)) {
                var pem = new PemReader(r);
                certDer = ((X509Certificate)pem.ReadObject()).GetEncoded();
                key = (AsymmetricKeyParameter)pem.ReadObject();
            }
            Fingerprint = Normezo.Viewer.Host.Fingerprint.Of(certDer);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string Fingerprint { get; }
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start() {
            listener.Start();
            new Thread(() => {
                while (true) {
                    var tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "Accept" }.Start();
        }

        void Serve(TcpClient tcp) {
            try {
                var tls = new TlsServerProtocol(tcp.GetStream());
                tls.Accept(new Tls(this));
                var s = tls.Stream;
                var first = Wire.Read(s);
                switch (first.Type) {
                    case Msg.AgentHello: ServeAgent(s, first.Json()); break;
                    case Msg.ConnectTo: ServeViewer(tcp, s, first.Json()); break;
                    case Msg.RelayJoin: Join(tcp, s, first.Json()); break;
                    default: Reply(s, Msg.Error, new { message = "pesan pertama tak dikenal: " + first.Type }); break;
                }
            } catch (Exception ex) {
                Console.WriteLine("Koneksi selesai: " + ex.Message);
            } finally {
                tcp.Close();
            }
        }

        static void Reply(Stream s, byte type, object body) {
            var frame = Wire.EncodeJson(type, body);
            s.Write(frame, 0, frame.Length);
        }

        // Same device key, same ID (also after a restart).
        static string IdFor(string deviceKey) {
            using (var sha = Crypto.NewSha256()) {
                var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(deviceKey));
                return (100000000 + BitConverter.ToUInt64(h, 0) % 900000000).ToString();
            }
        }

        void ServeAgent(Stream s, Dictionary<string, object> hello) {
            string deviceKey = Wire.Str(hello, "deviceKey");
            if (string.IsNullOrEmpty(deviceKey)) { Reply(s, Msg.Error, new { message = "deviceKey kosong" }); return; }
            string id = IdFor(deviceKey);
            var agent = new Agent { Stream = s };
            lock (agents) agents[id] = agent;
            agent.Send(Wire.EncodeJson(Msg.Welcome, new { id }));
            Console.WriteLine("Agen " + Wire.Str(hello, "hostname") + " (" + Wire.Str(hello, "os") + ") terdaftar dengan ID " + id);
            try {
                while (true) {
                    var m = Wire.Read(s);
                    if (m.Type == Msg.Ping) agent.Send(Wire.EncodeEmpty(Msg.Pong));
                    if (m.Type != Msg.RelayStatus) continue;
                    var status = m.Json();
                    Relay relay;
                    lock (relays) relays.TryGetValue(Wire.Str(status, "token", ""), out relay);
                    if (relay != null) relay.Answer.TrySetResult(Wire.Str(status, "status"));
                }
            } finally {
                lock (agents) if (agents.TryGetValue(id, out var cur) && cur == agent) agents.Remove(id);
                Console.WriteLine("Agen " + id + " terputus");
            }
        }

        void ServeViewer(TcpClient tcp, Stream s, Dictionary<string, object> request) {
            string id = Wire.Str(request, "id", ""), from = Wire.Str(request, "from", "viewer");
            Agent agent;
            lock (agents) agents.TryGetValue(id, out agent);
            if (agent == null) { Reply(s, Msg.Error, new { message = "ID " + id + " tidak dikenal atau offline" }); return; }
            string token = Guid.NewGuid().ToString("N");
            var relay = new Relay { ViewerTcp = tcp, Viewer = s };
            lock (relays) relays[token] = relay;
            try {
                agent.Send(Wire.EncodeJson(Msg.Incoming, new { token, from }));
                if (!relay.Answer.Task.Wait(60000)) { Reply(s, Msg.Error, new { message = "agen tidak menjawab" }); return; }
                var helper = relay.Answer.Task.Result as Stream;
                if (helper == null) { Reply(s, Msg.RelayStatus, new { token, status = relay.Answer.Task.Result }); return; }
                Pump(s, helper, relay);
            } finally {
                lock (relays) relays.Remove(token);
            }
        }

        // The session helper's relay join: joined to the waiting viewer, bytes copied both ways.
        void Join(TcpClient tcp, Stream s, Dictionary<string, object> join) {
            Relay relay;
            lock (relays) relays.TryGetValue(Wire.Str(join, "token", ""), out relay);
            if (relay == null) { Reply(s, Msg.Error, new { message = "token relai tidak dikenal" }); return; }
            relay.HelperTcp = tcp;
            if (relay.Answer.TrySetResult(s)) Pump(s, relay.Viewer, relay);
        }

        static void Pump(Stream from, Stream to, Relay relay) {
            try { from.CopyTo(to, 64 * 1024); } catch (IOException) { }
            relay.ViewerTcp.Close();
            relay.HelperTcp.Close();
        }

        sealed class Tls : DefaultTlsServer {
            readonly StubServer owner;
            public Tls(StubServer owner) : base(new BcTlsCrypto(new SecureRandom())) { this.owner = owner; }

            protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv13.Only(); }

            public override TlsCredentials GetCredentials() {
                var crypto = (BcTlsCrypto)Crypto;
                var chain = new Certificate(new byte[0], new[] { new CertificateEntry(new BcTlsCertificate(crypto, owner.certDer), null) });
                return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), crypto, owner.key, chain,
                    SignatureAndHashAlgorithm.ed25519);
            }
        }
    }
}
