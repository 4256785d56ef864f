using System;
using System.IO;

namespace Normezo.Viewer.Host {
    internal enum RunMode { StatusWindow, Service, SessionHelper, Install, Configure, Uninstall, SetPassword }

    internal sealed class Options {
        public string Server;
        public string ServerFingerprint;
        public string Password;
        public string ConfigPath;
        public string LogPath;
        public string IdFile;
        public string NewPassword;
        public string StatusFile;
        public bool Headless;
        public bool DryInput;
        public bool Help;
        public bool Purge;
        public bool Embedded;
        public int ParentPid;
        public RunMode Mode;

        static string ReadSecretFile(string path) {
            try {
                var s = File.ReadAllText(path).TrimEnd('\r', '\n');
                File.Delete(path);
                if (s.Length == 0) throw new ArgumentException("--password-file kosong");
                return s;
            } catch (IOException ex) {
                throw new ArgumentException("--password-file tidak bisa dibaca: " + ex.Message);
            } catch (UnauthorizedAccessException ex) {
                throw new ArgumentException("--password-file tidak bisa dibaca: " + ex.Message);
            }
        }

        public static Options Parse(string[] args) {
            var o = new Options();
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                Func<string> next = delegate {
                    if (i + 1 >= args.Length) throw new ArgumentException("Nilai untuk " + a + " belum diisi");
                    return args[++i];
                };
                switch (a) {
                    case "--server":                o.Server = next(); break;
                    case "--server-fingerprint":    o.ServerFingerprint = next(); break;
                    case "--password":              o.Password = next(); break;
                    case "--password-file":         o.Password = ReadSecretFile(next()); break;
                    case "--embedded":              o.Embedded = true; break;
                    case "--status-file":           o.StatusFile = next(); break;
                    case "--parent-pid":
                        if (!int.TryParse(next(), out o.ParentPid)) throw new ArgumentException("--parent-pid harus angka");
                        break;
                    case "--config":                o.ConfigPath = next(); break;
                    case "--log":                   o.LogPath = next(); break;
                    case "--id-file":               o.IdFile = next(); break;
                    case "--headless":              o.Headless = true; break;
                    case "--dry-input":             o.DryInput = true; break;
                    case "--service":               o.Mode = RunMode.Service; break;
                    case "--session-helper":        o.Mode = RunMode.SessionHelper; break;
                    case "--install-service":       o.Mode = RunMode.Install; break;
                    case "--configure-service":     o.Mode = RunMode.Configure; break;
                    case "--uninstall-service":     o.Mode = RunMode.Uninstall; break;
                    case "--set-password":          o.Mode = RunMode.SetPassword; o.NewPassword = next(); break;
                    case "--purge":                 o.Purge = true; break;
                    case "-h": case "/?": case "--help": o.Help = true; break;
                    default: throw new ArgumentException("Argumen tidak dikenal: " + a);
                }
            }
            return o;
        }
    }
}
