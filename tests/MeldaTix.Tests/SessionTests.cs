using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Normezo.Viewer.Host.Service;
using NormezoServer;
using Xunit;

namespace Normezo.Viewer.Host.Tests {
    // The helper as SessionHelper runs it, one for all the session tests; the test plays the
    // service's end of the pipe and its agent link, against the stand-in server.
    public sealed class HelperFixture : TestDirs {
        public readonly StubServer Server;
        internal readonly ServerLink Link;
        public readonly StreamReader Events;
        readonly Thread helper;

        public HelperFixture() {
            Server = new StubServer(0, Path.Combine(Root, "server.pem"));
            Server.Start();
            var cfg = AgentConfig.Load(AgentConfig.MachinePath, true);
            cfg.Server = "127.0.0.1:" + Server.Port;
            cfg.SetUnattendedPassword("rahasia123");
            cfg.Save();

            helper = new Thread(() => SessionHelper.Run(true));
            helper.SetApartmentState(ApartmentState.STA);
            helper.Start();
            ServicePipe.Server.WaitForConnection();
            Events = new StreamReader(ServicePipe.Server);
            var commands = new StreamWriter(ServicePipe.Server) { AutoFlush = true, NewLine = "\n" };

            Link = new ServerLink(cfg);
            Link.OnIncoming = (token, from) => {
                commands.WriteLine(new JavaScriptSerializer().Serialize(new { cmd = "session", token, from }));
                return null;
            };
            var registered = new ManualResetEventSlim();
            Link.IdAssigned += id => registered.Set();
            Link.Start();
            if (!registered.Wait(20000)) throw new TimeoutException("not registered with the stand-in server");
        }

        public override void Dispose() {
            Link.Stop();
            ServicePipe.Server.Disconnect();
            if (!helper.Join(10000)) throw new TimeoutException("the helper did not end when the pipe closed");
            base.Dispose();
        }
    }

    // The remote session (job 9) under Xvfb, with a viewer through the stand-in server.
    public class SessionTests : IClassFixture<HelperFixture> {
        readonly HelperFixture helper;

        public SessionTests(HelperFixture helper) { this.helper = helper; }

        ViewerSession Connect(string password) {
            var viewer = new ViewerSession("127.0.0.1:" + helper.Server.Port, helper.Link.Id, "budi", password);
            Assert.Null(viewer.Refusal);
            return viewer;
        }

        Dictionary<string, object> Event() {
            var line = Task.Run(() => helper.Events.ReadLine());
            Assert.True(line.Wait(20000), "no event from the helper");
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Result);
        }

        static byte Next(ViewerSession viewer, out byte[] payload, int timeoutMs = 20000) {
            byte type;
            while ((type = viewer.Next(timeoutMs, out payload)) == Msg.SessionStatus) { }
            return type;
        }

        static List<Rectangle> Frame(ViewerSession viewer, out uint id) {
            byte[] payload;
            byte type;
            while ((type = Next(viewer, out payload)) == Msg.ScreenInfo) { }
            Assert.Equal(Msg.Frame, type);
            return viewer.Apply(payload, out id);
        }

        static void Ack(ViewerSession viewer, uint id) {
            var w = new BeWriter();
            w.U32(id);
            viewer.Send(Msg.Ack, w.ToArray());
        }

        [Fact]
        public void Session_streams_the_screen_applies_input_and_reports_sas_and_end() {
            using (var viewer = Connect("rahasia123")) {
                var started = Event();
                Assert.Equal("session_started", started["evt"]);
                Assert.Equal("budi", started["remote"]);

                byte[] payload;
                Assert.Equal(Msg.ScreenInfo, Next(viewer, out payload));
                Assert.Equal(1024, Wire.Long(Wire.ParseJson(payload), "width"));
                uint id;
                Assert.NotEmpty(Frame(viewer, out id));
                Assert.Equal(1024, viewer.Canvas.Width);

                Ack(viewer, id);
                viewer.Send(Msg.Keyframe, new byte[0]);
                Frame(viewer, out id);

                var w = new BeWriter();
                w.U8(0); w.U8(0); w.U16(40); w.U16(30); w.U16(0);
                viewer.Send(Msg.Mouse, w.ToArray());
                viewer.Send(Msg.Key, new byte[] { 0, 0x41, 0 });
                viewer.Send(Msg.CtrlAltDel, new byte[0]);
                Assert.Equal("sas", Event()["evt"]);
                viewer.Send(Msg.Close, new byte[0]);
                Assert.Equal("session_ended", Event()["evt"]);
            }
            var log = File.ReadAllText(Path.Combine(ServiceNames.LogDir, "helper.log"));
            Assert.Contains("[dry-input] mouse gerak tombol 0 di 40,30", log);
            Assert.Contains("[dry-input] tombol 0x41 ditekan", log);
        }

        [Fact]
        public void A_wrong_password_streams_nothing_and_ends_the_session() {
            using (var viewer = Connect("bukan-passwordnya")) {
                byte[] payload;
                Assert.Equal(Msg.AuthFailed, viewer.Next(20000, out payload));
                Assert.Equal("Password salah", Wire.Str(Wire.ParseJson(payload), "message"));
                Assert.Equal(0, viewer.Next(2000, out payload));
                Assert.Equal("session_ended", Event()["evt"]);
            }
        }

        [Fact]
        public void At_most_two_frames_go_unacknowledged_and_later_frames_carry_only_changed_tiles() {
            using (var viewer = Connect("rahasia123")) {
                Assert.Equal("session_started", Event()["evt"]);
                uint id;
                var full = Frame(viewer, out id);
                viewer.Send(Msg.Keyframe, new byte[0]);
                Frame(viewer, out id);
                viewer.Send(Msg.Keyframe, new byte[0]);
                byte[] payload;
                Assert.Equal(0, Next(viewer, out payload, 1500));
                Ack(viewer, id);
                Assert.Equal(full, Frame(viewer, out id));

                using (var patch = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                                              Bounds = new Rectangle(300, 200, 40, 40), BackColor = Color.Red }) {
                    patch.Show();
                    Application.DoEvents();
                    Ack(viewer, id);
                    var changed = Frame(viewer, out id);
                    Assert.All(changed, t => Assert.True(t.IntersectsWith(new Rectangle(256, 192, 128, 64))));
                    Assert.True(changed.Sum(t => t.Width * t.Height) <= 128 * 64);
                }
            }
            Assert.Equal("session_ended", Event()["evt"]);
        }
    }
}
