using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Normezo.Viewer.Host.Service;
using Xunit;

namespace Normezo.Viewer.Host.Tests {
    // Needs an X display (xvfb-run).
    public class FormTests : TestDirs {
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        Form ShowStatus(string json) {
            Directory.CreateDirectory(AgentConfig.MachineDir);
            File.WriteAllText(ServiceNames.StatusPath, json);
            var form = new ServiceStatusForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void Status_window_shows_id_status_and_remote_session() {
            using (var form = ShowStatus("{\"online\":true,\"configured\":true,\"id\":\"123456789\"," +
                                         "\"status\":\"Siap. Terhubung\",\"session\":true,\"remote\":\"budi@kantor\"}")) {
                var texts = All(form).Select(c => c.Text).ToList();
                Assert.Contains("123 456 789", texts);
                Assert.Contains("Akses tanpa pengawasan aktif", texts);
                Assert.Contains("Sedang diremote dari budi@kantor", texts);
                Assert.Equal(Color.FromArgb(30, 130, 60), All(form).Single(c => c.Text == "Siap. Terhubung").ForeColor);
            }
        }

        [Fact]
        public void Status_window_shows_unconfigured_and_warning_states() {
            using (var form = ShowStatus("{\"online\":false,\"configured\":false,\"status\":\"Belum dikonfigurasi.\"}")) {
                var texts = All(form).Select(c => c.Text).ToList();
                Assert.Contains("Akses tanpa pengawasan belum diatur", texts);
                Assert.Contains("-", texts);
            }
            using (var form = ShowStatus("{\"online\":false,\"id\":\"123456789\",\"status\":\"PERINGATAN: sertifikat\"}"))
                Assert.Equal(Color.FromArgb(200, 30, 30), All(form).Single(c => c.Text == "PERINGATAN: sertifikat").ForeColor);
        }

        [Fact]
        public void Setup_dialog_checks_its_fields_and_accepts_good_input() {
            using (var dlg = new ServiceSetupDialog("", true)) {
                dlg.Show();
                var boxes = All(dlg).OfType<TextBox>().ToList();    // server, fingerprint, password, repeat
                var ok = (Button)dlg.AcceptButton;
                var error = All(dlg).OfType<Label>().Single(l => l.ForeColor == Color.FromArgb(200, 30, 30));
                string Try(string server, string fp, string pw1, string pw2) {
                    boxes[0].Text = server; boxes[1].Text = fp; boxes[2].Text = pw1; boxes[3].Text = pw2;
                    ok.PerformClick();
                    return error.Text;
                }
                Assert.Equal("Isi alamat server.", Try(" ", "", "rahasia123", "rahasia123"));
                Assert.Equal("Sidik jari harus SHA-256 (64 digit hex).", Try("h:1", "AB:CD", "rahasia123", "rahasia123"));
                Assert.Equal("Password minimal 8 karakter.", Try("h:1", "", "1234567", "1234567"));
                Assert.Equal("Kedua password tidak sama.", Try("h:1", "", "rahasia123", "rahasia124"));
                Assert.Equal("Password tidak boleh mengandung tanda kutip (\").", Try("h:1", "", "rahasia\"12", "rahasia\"12"));
                Assert.NotEqual(DialogResult.OK, dlg.DialogResult);

                Assert.Equal("", Try(" 127.0.0.1:21116 ", new string('a', 64), "rahasia123", "rahasia123"));
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                Assert.Equal("127.0.0.1:21116", dlg.Server);
            }
        }
    }
}
