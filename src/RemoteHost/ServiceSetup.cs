/*
 * Installs, reconfigures and removes a Windows service that runs this executable, and every change
 * needs an elevated administrator. Install and ConfigureCommand both start with Configure, which
 * builds the machine-wide config, validates the password and server, and saves the config. On
 * first setup Configure copies the device key and server from the per-user config, and on install
 * it also records and raises the SoftwareSASGeneration policy. Install then stops any running
 * instance, copies the executable into Program Files, creates or updates the service through
 * sc.exe, starts it and polls the status file for the assigned ID. Uninstall undoes this in order:
 * it deletes the service, restores the recorded policy value, deletes the copied executable and,
 * on request, purges the config directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Normezo.Viewer.Host.Service
{
    // Background service setup for MeldaTix: installs the Windows service (sc.exe),
    // seeds machine-wide config from an existing per-user setup, and enables the
    // SoftwareSASGeneration policy so the service can send Ctrl+Alt+Del.
    internal static class ServiceSetup
    {
        /// <summary>
        /// The value lives under HKEY_LOCAL_MACHINE, so reading and writing it here needs
        /// elevation; Configure records the value found before any change, and Uninstall puts that
        /// value back.
        /// </summary>
        private const string SasKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string SasValue = "SoftwareSASGeneration";

        /// <summary>
        /// Resolved from the current process's Program Files folder; in a 32-bit process on 64-bit
        /// Windows this is the x86 folder.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Normezo", "Remote"); }
        }

        public static string InstalledExe
        {
            get { return Path.Combine(InstallDir, "MeldaTix.exe"); }
        }

        public static bool IsInstalled()
        {
            try
            {
                using (var sc = new ServiceController(ServiceNames.ServiceName))
                {
                    // Constructing a ServiceController does not contact the service manager;
                    // reading Status does, and it throws InvalidOperationException when no such
                    // service exists, which the catch turns into false.
                    var _ = sc.Status;
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        // Change password/server on an installed service: stop, update config, start, and report the ID.
        public static void ConfigureCommand(Options opt, Action<string> say)
        {
            // Runs first, so the config is validated and saved even when no service exists;
            // setSasPolicy is false, so the registry policy is not touched on reconfigure.
            Configure(opt, say, false);
            if (!IsInstalled())
            {
                say("Konfigurasi disimpan; service belum terpasang");
                return;
            }
            string id;
            using (var sc = new ServiceController(ServiceNames.ServiceName))
            {
                // The restart makes the running service load the config just saved; Stop is
                // skipped when the service is already stopped, because stopping a stopped service
                // throws.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            // Returns null when no ID appears within 20 seconds, and that case is reported as not
            // yet connected.
            id = WaitForId(TimeSpan.FromSeconds(20));
            say(id != null ? "Tersimpan. ID komputer ini: " + FormatId(id) : "Tersimpan, tetapi service belum terhubung ke server");
        }

        /// <summary>
        /// Every validation throw comes before the registry write and before Save, so rejected
        /// input leaves both the registry and the machine config as they were.
        /// </summary>
        private static AgentConfig Configure(Options opt, Action<string> say, bool setSasPolicy)
        {
            RequireAdmin();
            Directory.CreateDirectory(AgentConfig.MachineDir);

            // Whether the machine config existed is checked before Load runs.
            bool fresh = !File.Exists(AgentConfig.MachinePath);
            var cfg = AgentConfig.Load(AgentConfig.MachinePath, true);

            // First install: reuse the per-user setup (ID and server) 
            if ((fresh || !cfg.HasUnattendedPassword) && File.Exists(AgentConfig.DefaultPath))
            {
                // Seeding happens before the options below are applied, so an explicit --server or
                // --server-fingerprint still overrides the per-user values.
                var user = AgentConfig.Load(AgentConfig.DefaultPath, false);
                cfg.DeviceKey = user.DeviceKey;
                cfg.Server = user.Server;
                cfg.ServerFingerprint = user.ServerFingerprint;
                say("ID dan server diambil dari konfigurasi MeldaTix milik pengguna ini");
            }

            if (!string.IsNullOrEmpty(opt.Server) && opt.Server != cfg.Server)
            {
                cfg.Server = opt.Server;
                // A fingerprint stored for the previous server is dropped when the server changes;
                // a --server-fingerprint given in the same call is applied next and replaces it.
                cfg.ServerFingerprint = null;
            }
            if (!string.IsNullOrEmpty(opt.ServerFingerprint))
            {
                // Only the length of the normalized form is checked, and a null result also fails;
                // the stored value is the trimmed input, not the normalized form.
                if (Fingerprint.Normalize(opt.ServerFingerprint)?.Length != 64)
                {
                    throw new ArgumentException("--server-fingerprint harus SHA-256 (64 digit hex)");
                }
                cfg.ServerFingerprint = opt.ServerFingerprint.Trim();
            }
            if (!string.IsNullOrEmpty(opt.Password))
            {
                ValidatePassword(opt.Password);
                cfg.SetUnattendedPassword(opt.Password);
            }
            // Placed after the optional set, so a rerun without --password passes when a password
            // is already stored.
            if (!cfg.HasUnattendedPassword)
            {
                throw new ArgumentException("Password akses tanpa pengawasan wajib diisi: --password <minimal 8 karakter>");
            }
            if (string.IsNullOrEmpty(cfg.Server))
            {
                throw new ArgumentException("Alamat server wajib diisi: --server host:port");
            }

            // Keep Ctrl+Alt+Del reachable by the service. SAS=1 allows services; when Ease of Access
            // apps were already allowed (2), switch to 3 so both are allowed.
            if (setSasPolicy && !cfg.SasPolicyPrevious.HasValue)
            {
                // Runs only on install and only when no earlier value is recorded, so repeated
                // installs keep the value that existed before the first one; the value is recorded
                // even when nothing is written, so Uninstall writes back exactly what it found.
                int current = ReadSasPolicy();
                cfg.SasPolicyPrevious = current;
                // Trace: -1 (absent or not an integer) and 0 become 1, 2 becomes 3, and 1, 3 or
                // higher are left alone.
                if (current < 1 || current == 2)
                {
                    WriteSasPolicy(current == 2 ? 3 : 1);
                    say("Kebijakan Windows SoftwareSASGeneration diaktifkan (Ctrl+Alt+Del dari service)");
                }
            }

            cfg.Save();
            return cfg;
        }

        public static void Install(Options opt, Action<string> say)
        {
            // Configuration comes first, so a validation error aborts before the service or any
            // file is touched.
            Configure(opt, say, true);
            // Stopping releases the running executable, so the copy below can overwrite it.
            StopService(say);

            Directory.CreateDirectory(InstallDir);
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // Skips the copy when already running from the installed path, where source and target
            // are the same file.
            if (!SamePath(self, InstalledExe))
            {
                CopyWithRetry(self, InstalledExe);
            }
            say("Program dipasang di " + InstalledExe);

            // The exe path is quoted inside binPath; Sc then wraps the whole argument again with
            // escaped quotes because it contains spaces and quotes.
            string binPath = "\"" + InstalledExe + "\" --service" + (opt.DryInput ? " --dry-input" : "");
            if (IsInstalled())
            {
                // An existing service only gets its binPath and start type updated; DisplayName is
                // set only when the service is created.
                Sc("config", ServiceNames.ServiceName, "binPath=", binPath, "start=", "auto");
            }
            else
            {
                Sc("create", ServiceNames.ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", ServiceNames.DisplayName);
            }
            Sc("description", ServiceNames.ServiceName, "Akses remote kapan saja untuk Normezo Remote (bagian dari Normezo Family)");
            // Restart automatically after crashes (reset after a day).
            Sc("failure", ServiceNames.ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/30000");

            using (var sc = new ServiceController(ServiceNames.ServiceName))
            {
                // StopService above left any existing service stopped, so Start here does not hit
                // an already running service.
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            say("Service MeldaTix berjalan" + (opt.DryInput ? " (dry-input)" : "") + " dan otomatis aktif setiap Windows menyala");

            string id = WaitForId(TimeSpan.FromSeconds(20));
            say(id != null ? "ID komputer ini: " + FormatId(id) : "Service belum terhubung ke server; lihat " + Path.Combine(ServiceNames.LogDir, "service.log"));
        }

        public static void Uninstall(Options opt, Action<string> say)
        {
            RequireAdmin();

            // Hapus service dan kembalikan pengaturan sistem dulu, agar tidak tertinggal dalam
            // keadaan setengah jalan (program terhapus tapi service+kebijakan masih ada) jika ada
            // file yang terkunci.
            if (IsInstalled())
            {
                StopService(say);
                // The service is stopped before sc delete so it is not left running while marked
                // for deletion.
                Sc("delete", ServiceNames.ServiceName);
                say("Service dihapus");
            }
            else say("Service tidak terpasang");

            if (File.Exists(AgentConfig.MachinePath))
            {
                var cfg = AgentConfig.LoadMachine();
                // The pattern matches only when a previous value was recorded; a recorded -1 makes
                // RestoreSasPolicy delete the value instead of writing it.
                if (cfg.SasPolicyPrevious is int prev)
                {
                    RestoreSasPolicy(prev);
                    // Clearing and saving the record stops a later uninstall from restoring the
                    // policy a second time.
                    cfg.SasPolicyPrevious = null;
                    cfg.Save();
                    say("Kebijakan SoftwareSASGeneration dikembalikan ke nilai semula");
                }
            }

            // Program yang sedang berjalan tidak dapat menghapus dirinya sendiri; saat dipanggil dengan
            // path terinstal, jangan hapus file terkunci itu.
            if (!SamePath(Process.GetCurrentProcess().MainModule.FileName, InstalledExe))
            {
                // File baru saja dilepas service; Windows mungkin masih melepas kunci serta
                // security-scan sering menahan eksekutif baru — coba ulang sebentar.
                for (int a = 0; a < 10 && File.Exists(InstalledExe); a++)
                {
                    // At most 10 attempts, 500 ms apart after each failure, and any exception
                    // counts as a failure; the loop ends as soon as the file is gone.
                    try { File.Delete(InstalledExe); }
                    catch { Thread.Sleep(500); }
                }
                // Menyisakan folder kosong C:\Program Files\Normezo terasa sisa uninstaller.
                TryDeleteEmptyDir(InstallDir);
                // The child folder is tried first, so the parent is empty only once InstallDir
                // itself has gone; either call does nothing if the folder still holds entries.
                TryDeleteEmptyDir(Path.GetDirectoryName(InstallDir));
                say(File.Exists(InstalledExe)
                    ? "Gagal menghapus " + InstalledExe : "Program dihapus dari " + InstallDir);
            }

            if (opt.Purge)
            {
                if (Directory.Exists(AgentConfig.MachineDir))
                {
                    // A recursive delete, so the config, password and logs inside go with it.
                    Directory.Delete(AgentConfig.MachineDir, true);
                }
                TryDeleteEmptyDir(Path.GetDirectoryName(AgentConfig.MachineDir));
                say("Konfigurasi service (ID, password, log) dihapus");
            }
            else if (File.Exists(AgentConfig.MachinePath))
            {
                say("Konfigurasi (ID dan password) tetap disimpan di " + AgentConfig.MachineDir + " untuk dipasang ulang; tambahkan --purge untuk menghapusnya");
            }
        }

        // Ganti kata sandi tanpa menyentuh server. Dipanggil elevated ( --set-password ); berlaku untuk koneksi berikutnya.
        public static void SetPassword(string password, Action<string> say)
        {
            RequireAdmin();

            ValidatePassword(password);

            // Only the stored password changes; the service is not restarted.
            var cfg = AgentConfig.LoadMachine();
            cfg.SetUnattendedPassword(password);
            cfg.Save();

            say("Password akses tanpa pengawasan diperbarui (berlaku untuk koneksi berikutnya)");
        }

        private static void ValidatePassword(string pw)
        {
            // Counts UTF-16 characters, so "abc12345" (8) passes and null is rejected the same as
            // a short password.
            if (pw == null || pw.Length < 8)
            {
                throw new ArgumentException("Password minimal 8 karakter");
            }
        }

        private static void RequireAdmin()
        {
            // Under UAC a non-elevated admin token reports false here, so the check in effect
            // requires an elevated process.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
            if (!admin)
            {
                throw new UnauthorizedAccessException("Perintah ini harus dijalankan sebagai Administrator");
            }
        }

        private static void StopService(Action<string> say)
        {
            // Returns quietly when the service is missing or already stopped, and reports only
            // when it actually stopped the service.
            if (!IsInstalled())
            {
                return;
            }
            using (var sc = new ServiceController(ServiceNames.ServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                sc.Stop();
                // Throws System.ServiceProcess.TimeoutException if the service does not reach
                // Stopped within 30 seconds.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                say("Service dihentikan");
            }
        }

        private static int ReadSasPolicy()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SasKey))
            {
                // A missing key (null) or a value not stored as an integer yields -1, the sentinel
                // that RestoreSasPolicy treats as absent.
                return key?.GetValue(SasValue) is int v ? v : -1;
            }
        }

        private static void WriteSasPolicy(int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SasKey))
            {
                key.SetValue(SasValue, value, RegistryValueKind.DWord);
            }
        }

        private static void RestoreSasPolicy(int previous)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SasKey))
            {
                if (previous < 0)
                {
                    // Passing false means an already missing value does not throw.
                    key.DeleteValue(SasValue, false);
                }
                else
                {
                    key.SetValue(SasValue, previous, RegistryValueKind.DWord);
                }
            }
        }

        // Jalankan sc.exe; lempar jika gagal.
        private static void Sc(params string[] args)
        {
            // Each argument passes through Quote and the results are joined with single spaces.
            var psi = new ProcessStartInfo("sc.exe", string.Join(" ", Array.ConvertAll(args, Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var proc = Process.Start(psi))
            {
                // Standard output and standard error are merged only to form the error message.
                string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    // The message names the sc verb (args[0]) and carries the exit code and
                    // sc.exe's own output.
                    throw new InvalidOperationException("sc " + args[0] + " gagal (" + proc.ExitCode + "): " + output.Trim());
                }
            }
        }

        private static string Quote(string a)
        {
            // Wraps only when the argument has a space, quote or tab, and backslash-escapes inner
            // quotes; "binPath=" passes unchanged, while the description is wrapped.
            return a.IndexOfAny(new[] { ' ', '"', '\t' }) >= 0 ? "\"" + a.Replace("\"", "\\\"") + "\"" : a;
        }

        private static string WaitForId(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            // Polls about every 500 ms, so a 20-second timeout means roughly 40 reads; a missing
            // file, a half-written file or unparsable JSON is swallowed and retried.
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    var jss = new JavaScriptSerializer();
                    var map = jss.Deserialize<Dictionary<string, object>>(File.ReadAllText(ServiceNames.StatusPath));
                    string id = Wire.Str(map, "id", null);
                    if (!string.IsNullOrEmpty(id))
                    {
                        return id;
                    }
                }
                catch
                {
                }
                Thread.Sleep(500);
            }
            return null;
        }

        private static void CopyWithRetry(string from, string to)
        {
            // Makes up to 11 attempts: an IOException on attempts 0 to 9 waits 500 ms, and the one
            // on attempt 10 escapes because the filter is false; other exception types escape at
            // once.
            for (int i = 0; ; i++)
            {
                try { File.Copy(from, to, true); return; }
                catch (IOException) when (i < 10) { Thread.Sleep(500); }
            }
        }

        private static bool SamePath(string a, string b)
        {
            // Both paths are made absolute first and then compared case-insensitively, as Windows
            // paths are.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static void TryDeleteEmptyDir(string dir)
        {
            try
            {
                // Deletes only an empty folder, and ignores every error.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                }
            }
            catch
            {
            }
        }

        public static string FormatId(string id)
        {
            // Nine-character IDs are grouped 3-3-3, so "123456789" becomes "123 456 789"; null and
            // other lengths are returned unchanged.
            return id != null && id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;
        }
    }
}
