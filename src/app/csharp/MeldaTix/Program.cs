using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Normezo.Viewer.Host.Service;

namespace Normezo.Viewer.Host {
    internal static class Program {
        const string Usage = @"MeldaTix - akses tanpa pengawasan Normezo Remote

Pemakaian: MeldaTix.exe [mode] [opsi]
Tanpa mode: jendela status service (ID, status, ""Atur server & password..."").

Mode:
  --install-service         pasang service MeldaTix (pertama kali: --server dan --password wajib)
  --configure-service       ubah server/password lalu mulai ulang service
  --uninstall-service       hapus service; konfigurasi tetap disimpan kecuali --purge
  --set-password PW         ganti password akses tanpa pengawasan (minimal 8 karakter)
  --service                 jalankan sebagai service Windows
  --session-helper          helper di sesi pengguna (dijalankan oleh service)

Opsi:
  --server HOST:PORT        alamat server Normezo
  --server-fingerprint FP   sidik jari SHA-256 sertifikat server (64 digit hex)
  --password PW             password akses tanpa pengawasan (minimal 8 karakter)
  --password-file FILE      baca password dari berkas (berkas dihapus setelah dibaca)
  --purge                   dengan --uninstall-service: hapus juga konfigurasi dan log
  --headless                tanpa kotak pesan; hasil hanya di konsol dan setup.log
  --dry-input               input dari viewer hanya dicatat di log, tidak dijalankan
  --log PATH                log perintah setup atau service ke PATH (bukan setup.log/service.log)
  --config PATH, --id-file PATH, --status-file PATH, --embedded, --parent-pid PID
                            diterima demi kecocokan dengan Normezo Remote; tidak dipakai mode di atas
  -h, --help, /?            tampilkan bantuan ini";

        [STAThread]
        static int Main(string[] args) {
            Options o;
            try {
                o = Options.Parse(args);
            } catch (ArgumentException ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Lihat MeldaTix.exe --help untuk daftar opsi.");
                return 2;
            }
            if (o.Help) {
                Console.WriteLine(Usage);
                return 0;
            }
            switch (o.Mode) {
                case RunMode.Service:
                    Log.Init(o.LogPath ?? Path.Combine(ServiceNames.LogDir, "service.log"), false);
                    ServiceBase.Run(new HostService(o.DryInput));
                    return 0;
                case RunMode.SessionHelper:
                    return SessionHelper.Run(o.DryInput);
                case RunMode.StatusWindow:
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new ServiceStatusForm());
                    return 0;
                default:
                    return Setup(o);
            }
        }

        // Install, configure, uninstall and set-password: every line to setup.log and the
        // console; a failure is an ERROR line there (the status window shows it) and exit code 1.
        static int Setup(Options o) {
            Log.Init(o.LogPath ?? Path.Combine(ServiceNames.LogDir, "setup.log"), true);
            var said = new StringBuilder();
            Action<string> say = s => { Log.Info(s); said.AppendLine(s); };
            int code = 0;
            try {
                switch (o.Mode) {
                    case RunMode.Install: ServiceSetup.Install(o, say); break;
                    case RunMode.Configure: ServiceSetup.ConfigureCommand(o, say); break;
                    case RunMode.Uninstall: ServiceSetup.Uninstall(o, say); break;
                    default: ServiceSetup.SetPassword(o.NewPassword, say); break;
                }
            } catch (Exception ex) {
                Log.Error(ex.Message);
                said.AppendLine(ex.Message);
                code = 1;
            }
            // Started from Explorer or by UAC there is no console to read.
            if (!o.Headless)
                MessageBox.Show(said.ToString(), "MeldaTix", MessageBoxButtons.OK,
                    code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            return code;
        }
    }
}
