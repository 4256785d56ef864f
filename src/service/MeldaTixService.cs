using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Normezo.Viewer.Host.Service
{
    internal static class ServiceNames
    {
        public const string ServiceName = "MeldaTix";
        public const string DisplayName = "MeldaTix";
        public const string PipeName = "MeldaTix.v1";
        public static string StatusPath { get { return Path.Combine(AgentConfig.MachineDir, "status.json"); } }
        public static string LogDir { get { return Path.Combine(AgentConfig.MachineDir, "logs"); } }
    }

    internal sealed class HostService : ServiceBase
    {
        private readonly bool dryInput;
        private ServiceCore core;

        public HostService(bool dryInput)
        {
            this.dryInput = dryInput;
            ServiceName = ServiceNames.ServiceName;
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            core = new ServiceCore(dryInput);
            core.Start();
        }
        protected override void OnStop() { core?.Stop(); }
        protected override void OnShutdown() { core?.Stop(); }
        protected override void OnSessionChange(SessionChangeDescription d)
        {
            Log.Info(string.Format("Sesi Windows berubah: {0} (sesi {1})", d.Reason, d.SessionId));
            core?.SessionChanged();
        }
    }

    /// <summary>Logika service: sambungan ke server + supervisor helper sesi.</summary>
    internal sealed class ServiceCore
    {
        private readonly bool dryInput;
        private ServerLink link;
        private HelperManager helper;
        private readonly object statusLock = new object();
        private readonly Dictionary<string, object> status = new Dictionary<string, object>();

        public ServiceCore(bool dryInput) { this.dryInput = dryInput; }

        public void Start()
        {
            var cfg = File.Exists(AgentConfig.MachinePath) ? AgentConfig.LoadMachine() : null;
            if (cfg == null || !cfg.HasUnattendedPassword)
            {
                // Service tetap berjalan tanpa konfigurasi; status ditulis agar
                // aplikasi dapat menampilkannya.
                SetStatus("online", false, "configured", false, "session", false,
                    "status", "Belum dikonfigurasi. Klik \"Atur server & password\" untuk mengaktifkan akses tanpa pengawasan.");
                Log.Info("Service berjalan tanpa konfigurasi; menunggu server dan password diatur");
                return;
            }

            SetStatus("online", false, "configured", true, "server", cfg.Server, "status", "Memulai...", "session", false);

            helper = new HelperManager(dryInput, OnHelperEvent);
            helper.Start();

            link = new ServerLink(cfg);
            link.StatusChanged += s => SetStatus("online", link.Online, "status", s);
            link.IdAssigned += id => SetStatus("id", id);
            link.OnIncoming = OnIncoming;
            link.Start();
            Log.Info("Service berjalan" + (dryInput ? " (dry-input: input hanya dicatat)" : ""));
        }

        public void Stop()
        {
            link?.Stop();
            helper?.Stop();
            SetStatus("online", false, "status", "Service berhenti", "session", false);
            Log.Info("Service berhenti");
        }

        public void SessionChanged() { helper?.Poke(); }

        private string OnIncoming(string token, string from)
        {
            try
            {
                if (!AgentConfig.LoadMachine().HasUnattendedPassword)
                {
                    Log.Warn("Koneksi dari " + from + " ditolak: password akses tanpa pengawasan belum diatur");
                    return "not_configured";
                }
            }
            catch (Exception ex) { Log.Error("Konfigurasi service: " + ex.Message); return "error"; }
            return helper.StartSession(token, from);
        }

        private void OnHelperEvent(Dictionary<string, object> e)
        {
            switch (Wire.Str(e, "evt"))
            {
                case "session_started":
                    SetStatus("session", true, "remote", Wire.Str(e, "remote"));
                    break;
                case "session_ended":
                    SetStatus("session", false, "remote", null);
                    break;
                case "sas":
                    try { Win32.SendSAS(false); Log.Info("Ctrl+Alt+Del dikirim"); }
                    catch (Exception ex) { Log.Warn("Ctrl+Alt+Del gagal: " + ex.Message); }
                    break;
            }
        }

        private void SetStatus(params object[] kv)
        {
            lock (statusLock)
            {
                for (int i = 0; i + 1 < kv.Length; i += 2) status[(string)kv[i]] = kv[i + 1];
                status["updated"] = DateTime.UtcNow.ToString("o");
                try
                {
                    Directory.CreateDirectory(AgentConfig.MachineDir);
                    File.WriteAllText(ServiceNames.StatusPath,
                        new JavaScriptSerializer().Serialize(status), new UTF8Encoding(false));
                }
                catch (Exception ex) { Log.Warn("Gagal menulis status: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Mengelola helper sesi: satu proses di sesi konsol aktif; dipindah otomatis bila
    /// sesi konsol berganti (logon/logoff, login layar, RDP connect/disconnect).
    /// Komunikasi via named pipe NDJSON.
    /// </summary>
    internal sealed class HelperManager
    {
        private readonly bool dryInput;
        private readonly Action<Dictionary<string, object>> onEvent;
        private volatile bool stopping;
        private Process process;
        private uint processSession = 0xFFFFFFFF;
        private StreamWriter writer;
        private bool sessionActive;
        private readonly object sync = new object();
        private readonly object writeLock = new object();
        private readonly AutoResetEvent poke = new AutoResetEvent(false);
        private readonly ManualResetEvent connected = new ManualResetEvent(false);

        public HelperManager(bool dryInput, Action<Dictionary<string, object>> onEvent)
        {
            this.dryInput = dryInput;
            this.onEvent = onEvent;
        }

        public void Start()
        {
            new Thread(PipeLoop) { IsBackground = true, Name = "HelperPipe" }.Start();
            new Thread(SuperviseLoop) { IsBackground = true, Name = "HelperSupervisor" }.Start();
        }

        public void Stop()
        {
            stopping = true;
            poke.Set();
            lock (sync) { KillLocked(); }
        }

        public void Poke() { poke.Set(); }

        /// <summary>Mengirim perintah sesi ke helper. null bila berhasil, selain itu kode kegagalan.</summary>
        public string StartSession(string token, string from)
        {
            lock (sync) { if (sessionActive) return "busy"; }
            Poke(); // supervisor mungkin perlu meluncurkan helper dulu
            // Helper bisa sedang di tengah ganti desktop/sesi; beri waktu sampai
            // pipe-nya terhubung lagi sebelum menyerah.
            if (!connected.WaitOne(15000)) { Log.Warn("Helper sesi belum siap, koneksi dari " + from + " ditolak"); return "unavailable"; }
            StreamWriter w;
            lock (sync)
            {
                if (sessionActive) return "busy";
                w = writer;
                if (w == null) return "unavailable";
                sessionActive = true;
            }
            try
            {
                lock (writeLock) w.WriteLine(Json(new Dictionary<string, object>
                    { { "cmd", "session" }, { "token", token }, { "from", from } }));
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("Gagal mengirim sesi ke helper: " + ex.Message);
                lock (sync) sessionActive = false;
                return "unavailable";
            }
        }

        // ---------- Pengelolaan proses helper ----------

        private void SuperviseLoop()
        {
            while (!stopping)
            {
                try
                {
                    uint target = Win32.WTSGetActiveConsoleSessionId();
                    lock (sync)
                    {
                        bool running = process != null && !process.HasExited;
                        if (running && target != 0xFFFFFFFF && target != processSession)
                        {
                            Log.Info(string.Format("Sesi konsol berganti {0} -> {1}, helper dipindahkan", processSession, target));
                            KillLocked();
                            running = false;
                        }
                        if (!running && !stopping && target != 0xFFFFFFFF) LaunchLocked(target);
                    }
                }
                catch (Exception ex) { Log.Warn("Gagal menjalankan helper sesi: " + ex.Message); }
                poke.WaitOne(2000);
            }
        }

        private void LaunchLocked(uint session)
        {
            connected.Reset();
            var exe = Process.GetCurrentProcess().MainModule.FileName;
            var cmd = new StringBuilder("\"" + exe + "\" --session-helper" + (dryInput ? " --dry-input" : ""));

            IntPtr sysToken = IntPtr.Zero, userToken = IntPtr.Zero;
            try
            {
                // TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
                const uint tokenAccess = 0x0001 | 0x0002 | 0x0008 | 0x0080 | 0x0100;
                if (!Win32.OpenProcessToken(Win32.GetCurrentProcess(), tokenAccess, out sysToken))
                    throw new System.ComponentModel.Win32Exception();

                // Token SYSTEM milik service diduplikasi menjadi token primer
                // (MAXIMUM_ALLOWED, SecurityImpersonation), lalu dipindahkan ke
                // sesi konsol tujuan.
                const uint maximumAllowed = 0x02000000;
                const int securityImpersonation = 2, tokenPrimary = 1;
                if (!Win32.DuplicateTokenEx(sysToken, maximumAllowed, IntPtr.Zero, securityImpersonation, tokenPrimary, out userToken))
                    throw new System.ComponentModel.Win32Exception();

                const int tokenSessionId = 12;
                uint sessionId = session;
                if (!Win32.SetTokenInformation(userToken, tokenSessionId, ref sessionId, 4))
                    throw new System.ComponentModel.Win32Exception();

                // CREATE_NO_WINDOW | NORMAL_PRIORITY_CLASS
                const uint createFlags = 0x08000000 | 0x00000020;
                var si = new Win32.STARTUPINFO { cb = Marshal.SizeOf(typeof(Win32.STARTUPINFO)), lpDesktop = @"winsta0\default" };
                Win32.PROCESS_INFORMATION pi;
                if (!Win32.CreateProcessAsUser(userToken, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                        createFlags, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi))
                    throw new System.ComponentModel.Win32Exception();
                Win32.CloseHandle(pi.hThread);
                Win32.CloseHandle(pi.hProcess);
                process = Process.GetProcessById((int)pi.dwProcessId);
                processSession = session;
                Log.Info(string.Format("Helper sesi dijalankan di sesi Windows {0} (PID {1})", session, pi.dwProcessId));
            }
            finally
            {
                if (sysToken != IntPtr.Zero) Win32.CloseHandle(sysToken);
                if (userToken != IntPtr.Zero) Win32.CloseHandle(userToken);
            }
        }

        private void KillLocked()
        {
            try { if (process != null && !process.HasExited) process.Kill(); }
            catch (Exception ex) { Log.Warn("Gagal menghentikan helper: " + ex.Message); }
            process = null;
            processSession = 0xFFFFFFFF;
        }

        // ---------- Pipe ----------

        private void PipeLoop()
        {
            while (!stopping)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    var security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipe = new NamedPipeServerStream(ServiceNames.PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                    pipe.WaitForConnection();
                    var reader = new StreamReader(pipe, new UTF8Encoding(false));
                    // Writer juga dipakai StartSession di thread lain, jadi
                    // penugasannya dilakukan di bawah lock.
                    lock (sync) writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    connected.Set();
                    Log.Info("Helper sesi terhubung ke service");

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
                        if (Wire.Str(msg, "evt") == "session_ended") lock (sync) { sessionActive = false; }
                        onEvent(msg);
                    }
                    Log.Info("Helper sesi terputus dari service");
                }
                catch (Exception ex) { if (!stopping) Log.Warn("Pipe helper: " + ex.Message); }
                finally
                {
                    connected.Reset();
                    lock (sync) { writer = null; }
                    bool wasSession;
                    lock (sync) { wasSession = sessionActive; sessionActive = false; }
                    if (wasSession) onEvent(new Dictionary<string, object> { { "evt", "session_ended" } });
                    try { pipe?.Dispose(); } catch { }
                    if (!stopping) Thread.Sleep(200);
                }
            }
        }

        private static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }
    }
}
