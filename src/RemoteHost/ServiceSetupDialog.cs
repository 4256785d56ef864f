/*
 * A modal form that collects a server address, an optional certificate fingerprint and a password
 * entered twice, and closes with OK only after ValidateInput accepts the input. In the simple view
 * the server boxes still exist but are hidden and hold the built-in server, so the Server property
 * and the validation work the same in both views. In that view the link closes the form with
 * Retry, which lets the caller reopen it in the advanced view. Fields are stacked by AddField,
 * which moves a shared y position down, and the final height is derived from where that position
 * ends. Callers read Server, Fingerprint and Password after OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Normezo.Viewer.Host.Service
{
    // Modal form for setting the server address and the unattended-access password.
    sealed class ServiceSetupDialog : Form
    {
        private readonly TextBox txtServer;
        private readonly TextBox txtFingerprint;
        private readonly TextBox txtPw1;
        private readonly TextBox txtPw2;
        private readonly Label lblError;

        // advanced=false shows only the password fields (server is built in); true also shows
        // the server address fields.
        public ServiceSetupDialog(string server, bool advanced = true)
        {
            SuspendLayout();
            // Match AutoScaleMode of Dpi with coordinates being 100%
            AutoScaleDimensions = new Size(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Atur akses tanpa pengawasan";
            Icon = AgentInfo.AppIcon;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // A provisional size; it is replaced once all controls are placed and the final y is
            // known.
            ClientSize = new Size(420, 330);

            int y = 14;
            if (advanced)
            {
                // An empty or null server argument falls back to the built-in address.
                txtServer = AddField("Alamat server (host:port)", string.IsNullOrEmpty(server) ? BuiltIn.Server : server, false, null, ref y);
                txtFingerprint = AddField("Sidik jari server (opsional)", "", false, "Kosongkan untuk mempercayai sertifikat server saat koneksi pertama.", ref y);
            }
            else
            {
                // Hidden, but keeps the OK/validation code unchanged.
                txtServer = new TextBox { Text = BuiltIn.Server, Visible = false };
                txtFingerprint = new TextBox { Text = "", Visible = false };
                Controls.Add(new Label
                {
                    Text = "Server: " + BuiltIn.Server,
                    Location = new Point(16, y), AutoSize = true, ForeColor = Color.Gray,
                });
                // Moves down one line for the gray server label, the same step used after the
                // error label.
                y += 28;
            }
            txtPw1 = AddField("Password baru (minimal 8 karakter)", "", true, null, ref y);
            txtPw2 = AddField("Ulangi password", "", true, null, ref y);

            lblError = new Label { Location = new Point(16, y), Size = new Size(388, 20), ForeColor = Color.FromArgb(200, 30, 30) };
            y += 28;

            // The button has no DialogResult, so clicking it does not close the form; only
            // ValidateInput closes it, by setting DialogResult to OK.
            var ok = new Button { Text = "Simpan", Location = new Point(224, y), Size = new Size(88, 28) };
            var cancel = new Button { Text = "Batal", Location = new Point(316, y), Size = new Size(88, 28), DialogResult = DialogResult.Cancel };
            ok.Click += delegate(object s, EventArgs e) { ValidateInput(); };
            Controls.AddRange(new Control[] { lblError, ok, cancel });
            if (!advanced)
            {
                var other = new LinkLabel { Text = "Server lain...", Location = new Point(16, y + 6), AutoSize = true };
                // Setting DialogResult closes a modal form; Retry tells the caller to reopen in
                // the advanced view.
                other.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { DialogResult = DialogResult.Retry; };
                Controls.Add(other);
            }
            // Trace: the advanced view ends with y at 258 (14, then +50, +66, +50, +50, +28),
            // giving a height of 302; the simple view ends at 170, giving 214.
            ClientSize = new Size(420, y + 44);
            // Enter clicks OK and so runs validation, and Esc closes the form with Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            ResumeLayout(false);
        }

        /// <summary>
        /// Server and Fingerprint are trimmed; the password is not, so spaces count toward its
        /// length.
        /// </summary>
        public string Server { get { return txtServer.Text.Trim(); } }
        public string Fingerprint { get { return txtFingerprint.Text.Trim(); } }
        public string Password { get { return txtPw1.Text; } }

        private void ValidateInput()
        {
            string problem = null;
            // The checks run in order and only the first failure is shown: an empty server is
            // reported even when the password is also too short.
            if (Server.Length == 0)
            {
                problem = "Isi alamat server.";
            }
            else if (Fingerprint.Length > 0 && Normezo.Viewer.Host.Fingerprint.Normalize(Fingerprint)?.Length != 64)
            {
                problem = "Sidik jari harus SHA-256 (64 digit hex).";
            }
            else if (Password.Length < 8)
            {
                problem = "Password minimal 8 karakter.";
            }
            else if (Password != txtPw2.Text)
            {
                problem = "Kedua password tidak sama.";
            }
            else if (Password.Contains("\""))
            {
                // Passwords containing a double quote are rejected.
                problem = "Password tidak boleh mengandung tanda kutip (\").";
            }
            // Clears any earlier message when the input is accepted.
            lblError.Text = problem ?? "";
            if (problem == null)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private TextBox AddField(string caption, string value, bool password, string hint, ref int y)
        {
            // Caption at y, text box 20 below it, then a 50-pixel step; an optional hint sits 44
            // below the caption and adds 16 more.
            Controls.Add(new Label { Text = caption, Location = new Point(16, y), AutoSize = true });
            var tb = new TextBox
            {
                Location = new Point(16, y + 20), Width = 388, Text = value ?? "", UseSystemPasswordChar = password
            };
            Controls.Add(tb);
            y += 50;
            if (hint != null)
            {
                Controls.Add(new Label { Text = hint, Location = new Point(16, y - 6), AutoSize = true, ForeColor = Color.Gray });
                y += 16;
            }
            return tb;
        }
    }
}
