using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Normezo.Viewer.Host.Tests {
    public class ProgramTests : TestDirs {
        static int Run(string args, out string stdout, out string stderr) {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Options).Assembly.Location + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                stderr = err.Result;
                return p.ExitCode;
            }
        }

        [Fact]
        public void Help_lists_every_option_and_a_wrong_argument_fails() {
            string output, error;
            Assert.Equal(0, Run("--help", out output, out error));
            foreach (var option in new[] { "--server", "--server-fingerprint", "--password", "--password-file", "--embedded",
                "--status-file", "--parent-pid", "--config", "--log", "--id-file", "--headless", "--dry-input", "--service",
                "--session-helper", "--install-service", "--configure-service", "--uninstall-service", "--set-password", "--purge" })
                Assert.Matches(Regex.Escape(option) + "[ ,]", output);

            Assert.NotEqual(0, Run("--server 1.2.3.4:5 --bogus", out output, out error));
            Assert.Contains("Argumen tidak dikenal: --bogus", error);
            Assert.Contains("--help", error);
        }

        [Fact]
        public void A_failed_setup_is_an_error_line_in_the_log_and_a_nonzero_exit() {
            var log = Path.Combine(Root, "setup.log");
            string output, error;
            Assert.Equal(1, Run("--set-password 1234567 --headless --log \"" + log + "\"", out output, out error));
            Assert.Contains(" ERROR Password minimal 8 karakter", File.ReadAllText(log));

            // A log path that cannot be written (a folder, then a path under a file) leaves the console and the exit code.
            Assert.Equal(1, Run("--set-password 1234567 --headless --log \"" + Root + "\"", out output, out error));
            Assert.Contains(" ERROR Password minimal 8 karakter", error);
            Assert.DoesNotContain("Unhandled", error);
            Assert.Equal(1, Run("--set-password 1234567 --headless --log \"" + Path.Combine(log, "setup.log") + "\"", out output, out error));
            Assert.DoesNotContain("Unhandled", error);
        }
    }
}
