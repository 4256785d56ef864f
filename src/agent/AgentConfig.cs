using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Normezo.Viewer.Host
{
    /// <summary>Konfigurasi agen (JSON): server, sidik jari, kunci perangkat, rahasia password.</summary>
    internal sealed class AgentConfig
    {
        public static string MachineDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Normezo", "Remote");
        public static string MachinePath { get { return Path.Combine(MachineDir, "service.json"); } }
        /// <summary>Konfigurasi per pengguna milik aplikasi Normezo Remote.</summary>
        public static string DefaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Normezo", "Remote", "config.json");

        private string path;

        public string Server { get; set; }
        public string ServerFingerprint { get; set; }
        /// <summary>Kunci acak perangkat; server memberi ID yang sama untuk kunci yang sama.</summary>
        public string DeviceKey { get; set; }
        /// <summary>Hanya salt dan kunci turunan PBKDF2 yang disimpan, tidak pernah passwordnya.</summary>
        public string PasswordSalt { get; set; }
        public string PasswordKey { get; set; }
        public int? SasPolicyPrevious { get; set; }

        [ScriptIgnore]
        public string EffectiveFingerprint { get { return string.IsNullOrWhiteSpace(ServerFingerprint) ? null : ServerFingerprint.Trim(); } }

        [ScriptIgnore]
        public bool HasUnattendedPassword { get { return !string.IsNullOrEmpty(PasswordSalt) && !string.IsNullOrEmpty(PasswordKey); } }

        public static AgentConfig LoadMachine() { return Load(MachinePath, false); }

        /// <summary>Memuat konfigurasi; jika <paramref name="mayBeMissing"/> dan berkas belum ada, mulai dari kosong.</summary>
        public static AgentConfig Load(string path, bool mayBeMissing)
        {
            var cfg = mayBeMissing && !File.Exists(path) ? null
                : new JavaScriptSerializer().Deserialize<AgentConfig>(File.ReadAllText(path));
            cfg = cfg ?? new AgentConfig();
            cfg.path = path;
            if (string.IsNullOrEmpty(cfg.DeviceKey))
                cfg.DeviceKey = BitConverter.ToString(Crypto.RandomBytes(32)).Replace("-", "");
            return cfg;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }

        public void SetUnattendedPassword(string password)
        {
            var secret = PasswordSecret.Create(password);
            PasswordSalt = Convert.ToBase64String(secret.Salt);
            PasswordKey = Convert.ToBase64String(secret.Key);
        }
    }
}
