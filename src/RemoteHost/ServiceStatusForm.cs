/*
 * A window that polls the service's JSON status file every two seconds and shows the title, ID,
 * colored status line and any active remote session. The setup button opens ServiceSetupDialog,
 * reopening it in the advanced view when the user asks for another server. It then relaunches this
 * same executable elevated through UAC with configure arguments, waits for that process, and
 * reports success or the last ERROR line from the setup log. currentServer is the state the two
 * paths share: each refresh sets it, and setup uses it to prefill the dialog and to choose the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Normezo.Viewer.Host.Service
{
    // Status window for the MeldaTix service: shows the unattended-access ID (read from the
    // service's status file) and lets the admin change the server and password on demand via UAC.
    internal sealed class ServiceStatusForm : Form
    {
        private readonly Label lblTitle, lblId, lblStatus, lblSession;
        private readonly Button btnSetup;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so RefreshStatus can update labels
        /// directly; it starts on Load and is disposed with the form.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Stays empty until a status read succeeds; OpenSetup uses it to choose the simple or
        /// advanced view.
        /// </summary>
        private string currentServer = "";

        public ServiceStatusForm()
        {
            Label NewLabel(string text, int y, float size, FontStyle style, Color color)
            {
                return new Label
                {
                    Text = text, Location = new Point(16, y), AutoSize = true, ForeColor = color,
                    Font = new Font("Segoe UI", size, style),
                };
            }
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "MeldaTix";
            Icon = AgentInfo.AppIcon;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(400, 330);

            lblTitle = NewLabel("Akses tanpa pengawasan", 14, 11f, FontStyle.Bold, Color.FromArgb(30, 30, 30));
            Label capId = NewLabel("ID komputer ini", 50, 9f, FontStyle.Regular, Color.Gray);
            lblId = NewLabel("-", 68, 20f, FontStyle.Bold, Color.FromArgb(20, 90, 200));
            Label capPassword = NewLabel("Password", 120, 9f, FontStyle.Regular, Color.Gray);
            Label lblPassword = NewLabel("Ditetapkan oleh administrator", 138, 11f, FontStyle.Regular, Color.FromArgb(30, 30, 30));
            // UseMnemonic is off, so an ampersand in the status text shows literally.
            lblStatus = new Label { Location = new Point(16, 172), Size = new Size(368, 52), ForeColor = Color.DimGray, UseMnemonic = false };
            lblSession = new Label
            {
                Location = new Point(16, 226), Size = new Size(368, 22),
                ForeColor = Color.FromArgb(200, 30, 30), Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
            // The doubled ampersand displays one literal "&", because a single one marks a
            // keyboard mnemonic.
            btnSetup = new Button { Text = "Atur server && password...", Location = new Point(16, 256), Size = new Size(200, 30) };
            btnSetup.Click += delegate { OpenSetup(); };
            Label built = NewLabel("Normezo Remote · bagian dari Normezo Family", 304, 8f, FontStyle.Regular, Color.Silver);

            Controls.AddRange(new Control[] { lblTitle, capId, lblId, capPassword, lblPassword, lblStatus, lblSession, btnSetup, built });
            ResumeLayout(false);

            timer.Tick += delegate { RefreshStatus(); };
            // Refreshing on Load fills the labels at once instead of two seconds later.
            Load += delegate { RefreshStatus(); timer.Start(); };
        }

        private void RefreshStatus()
        {
            try
            {
                var jss = new JavaScriptSerializer();
                // A missing file or invalid JSON throws into the catch, which replaces only the
                // status text and leaves the other labels showing their last values.
                var m = jss.Deserialize<Dictionary<string, object>>(File.ReadAllText(ServiceNames.StatusPath));
                // Treated as configured when the key is absent.
                bool configured = Wire.Bool(m, "configured", true);
                currentServer = Wire.Str(m, "server", "");
                string id = Wire.Str(m, "id", null);

                lblTitle.Text = configured ? "Akses tanpa pengawasan aktif" : "Akses tanpa pengawasan belum diatur";
                // Trace: not configured shows "-", configured without an ID shows the waiting
                // text, and "123456789" shows "123 456 789".
                lblId.Text = !configured ? "-" :
                    string.IsNullOrEmpty(id) ? "menunggu server..." : ServiceSetup.FormatId(id);
                bool online = Wire.Bool(m, "online", false);
                lblStatus.Text = Wire.Str(m, "status", "");
                // Green when online, red when the status starts with the warning prefix, gray
                // otherwise.
                lblStatus.ForeColor = online ? Color.FromArgb(30, 130, 60)
                    : lblStatus.Text.StartsWith("PERINGATAN") ? Color.FromArgb(200, 30, 30) : Color.DimGray;
                // The session label is blank when no session is reported.
                lblSession.Text = Wire.Bool(m, "session", false) ? "Sedang diremote dari " + Wire.Str(m, "remote", "?") : "";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Status service belum tersedia (" + ex.Message + ")";
            }
        }

        private void OpenSetup()
        {
            // If no server is built in, or a server other than the built-in one is saved,
            // show the server fields.
            bool advanced = !BuiltIn.HasServer || (currentServer.Length > 0 && !BuiltIn.IsBuiltIn(currentServer));
            // Trace: with no built-in server the view is advanced; with a built-in server and
            // nothing saved yet, or the built-in server saved, it is simple; a saved server that
            // differs makes it advanced.
            ServiceSetupDialog dlg = null;
            try
            {
                DialogResult res;
                while (true)
                {
                    // The previous dialog is disposed before a new one is built, and the finally
                    // block disposes whichever one is last, so at most one is alive.
                    if (dlg != null) dlg.Dispose();
                    dlg = new ServiceSetupDialog(currentServer, advanced);
                    res = dlg.ShowDialog(this);
                    // Only Retry, from the other-server link, loops again; OK, Cancel or closing
                    // the window ends the loop.
                    if (res != DialogResult.Retry) break;
                    // Switch to the advanced view, then re-show the dialog right away.
                    advanced = true;
                }
                if (res != DialogResult.OK) return;
                RunSetup(dlg);
            }
            finally
            {
                if (dlg != null) dlg.Dispose();
            }
        }

        private void RunSetup(ServiceSetupDialog dlg)
        {
            // Server, password and fingerprint are passed as command-line arguments, each wrapped
            // by Quote so the child process parses them back exactly.
            string args = "--configure-service --headless --server " + Quote(dlg.Server) + " --password "
                + Quote(dlg.Password) + (dlg.Fingerprint.Length > 0 ? " --server-fingerprint " + Quote(dlg.Fingerprint) : "");
            try
            {
                UseWaitCursor = true;
                btnSetup.Enabled = false;
                // runas with UseShellExecute raises the UAC prompt; if the user declines,
                // Process.Start throws the Win32Exception caught below.
                var psi = new ProcessStartInfo(Application.ExecutablePath, args) { Verb = "runas", UseShellExecute = true };
                using (var p = Process.Start(psi))
                {
                    // Blocks the UI thread until the elevated process exits; exit code 0 means the
                    // settings were saved.
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        MessageBox.Show(this, "Server dan password tersimpan. Komputer ini sekarang bisa diremote kapan saja.", "MeldaTix",
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(this, "Gagal menyimpan pengaturan.\n\n" + LastSetupError(), "MeldaTix",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // UAC prompt dibatalkan oleh user
            }
            finally
            {
                UseWaitCursor = false;
                btnSetup.Enabled = true;
                // Runs after success, failure or a declined prompt, so the window shows the
                // service's current state.
                RefreshStatus();
            }
        }

        private static string LastSetupError()
        {
            // Ambil baris ERROR terakhir dari log setup.
            try
            {
                // Takes the last line containing " ERROR " and returns the text after that marker
                // (7 characters), so a line ending in " ERROR bad input" yields "bad input".
                string line = File.ReadAllLines(Path.Combine(ServiceNames.LogDir, "setup.log"))
                    .LastOrDefault(l => l.Contains(" ERROR "));
                return line != null ? line.Substring(line.IndexOf(" ERROR ", StringComparison.Ordinal) + 7) : "Lihat log setup.";
            }
            catch
            {
                return "Lihat log setup.";
            }
        }

        /// <summary>
        /// Always wraps in quotes and follows the usual Windows argument rules: backslashes stay
        /// literal unless they precede a quote, so "a\"b" becomes "\"a\\\\\\\"b\"" and C:\dir\
        /// becomes "\"C:\\dir\\\\\"".
        /// </summary>
        private static string Quote(string a)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in a)
            {
                if (ch == '\\')
                {
                    slashes++;
                    // Backslashes are counted rather than written, because how many to write
                    // depends on the next character.
                    continue;
                }
                if (ch == '"')
                {
                    // Before a quote each pending backslash is doubled, plus one more that escapes
                    // the quote itself.
                    sb.Append('\\', slashes * 2 + 1).Append('"');
                }
                else
                {
                    // A run of backslashes not followed by a quote is written unchanged.
                    sb.Append('\\', slashes).Append(ch);
                }
                slashes = 0;
            }
            // A trailing run is doubled because the closing quote follows it.
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
