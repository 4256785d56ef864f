using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Normezo.Viewer.Host.Service;
using NormezoServer;
using Xunit;

namespace Normezo.Viewer.Host.Tests {
    // The service (job 8) against the stand-in server.
    public class ServiceTests : TestDirs {
        readonly StubServer server;
        ServiceCore core;

        public ServiceTests() {
            server = new StubServer(0, Path.Combine(Root, "server.pem"));
            server.Start();
        }

        public override void Dispose() {
            core?.Stop();
            base.Dispose();
        }

        AgentConfig Configure(string fingerprint) {
            var cfg = AgentConfig.Load(AgentConfig.MachinePath, true);
            cfg.Server = "127.0.0.1:" + server.Port;
            cfg.ServerFingerprint = fingerprint;
            cfg.SetUnattendedPassword("rahasia123");
            cfg.Save();
            return cfg;
        }

        Dictionary<string, object> StartServiceUntil(Func<Dictionary<string, object>, bool> done) {
            GC.KeepAlive(ServicePipe.Server);
            if (core == null) {
                core = new ServiceCore(false);
                core.Start();
            }
            for (int i = 0; i < 200; i++, Thread.Sleep(100)) {
                try {
                    var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ServiceNames.StatusPath));
                    if (done(status)) return status;
                } catch (Exception) { }   // read while the service rewrites it
            }
            throw new TimeoutException("status.json: " + File.ReadAllText(ServiceNames.StatusPath));
        }

        [Fact]
        public void Service_registers_pins_the_fingerprint_and_answers_unavailable_without_a_helper() {
            Configure(null);
            var status = StartServiceUntil(s => Wire.Bool(s, "online"));
            Assert.True(Wire.Bool(status, "configured"));
            string id = Wire.Str(status, "id");
            Assert.Matches("^[1-9][0-9]{8}$", id);
            Assert.Equal(server.Fingerprint, AgentConfig.LoadMachine().ServerFingerprint);

            // No helper can connect here (its launch is Windows-only).
            using (var viewer = new ViewerSession("127.0.0.1:" + server.Port, id, "tester", null))
                Assert.Equal("Ditolak oleh agen: unavailable", viewer.Refusal);
        }

        [Fact]
        public void A_password_set_while_the_server_was_down_survives_the_first_connection() {
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var cfg = Configure(null);
            cfg.Server = "127.0.0.1:" + port;
            cfg.Save();
            StartServiceUntil(s => Wire.Str(s, "status", "").StartsWith("Offline"));
            ServiceSetup.SetPassword("rahasia456", _ => { });
            string key = AgentConfig.LoadMachine().PasswordKey;

            new StubServer(port, Path.Combine(Root, "server.pem")).Start();
            StartServiceUntil(s => Wire.Bool(s, "online"));
            Assert.Equal(key, AgentConfig.LoadMachine().PasswordKey);
            Assert.Equal(server.Fingerprint, AgentConfig.LoadMachine().ServerFingerprint);
        }

        [Fact]
        public void A_server_with_another_certificate_than_the_pinned_one_is_refused() {
            var cfg = Configure(new string('A', 64));
            TcpClient client;
            string seen;
            var ex = Assert.Throws<ServerFingerprintMismatchException>(
                () => TlsLink.Connect(cfg.Server, cfg.EffectiveFingerprint, 5000, out client, out seen));
            Assert.Equal(server.Fingerprint, ex.Seen);

            var status = StartServiceUntil(s => Wire.Str(s, "status", "").StartsWith("PERINGATAN"));
            Assert.False(Wire.Bool(status, "online"));
            Assert.Equal(new string('A', 64), AgentConfig.LoadMachine().ServerFingerprint);
        }
    }
}
