using System;
using System.Threading;

namespace Normezo.Viewer.Host
{
    internal sealed class ServerLink
    {
        private readonly AgentConfig cfg;
        private volatile bool stopping;
        private System.Net.Sockets.TcpClient client;
        private System.IO.Stream stream;
        private readonly object writeLock = new object();

        public ServerLink(AgentConfig cfg) { this.cfg = cfg; }

        public string Id { get; private set; }
        public bool Online { get; private set; }

        public event Action<string> StatusChanged;
        public event Action<string> IdAssigned;

        /// <summary>Diminta server (relai): token, nama peer → null (diterima) atau kode penolakan.</summary>
        public Func<string, string, string> OnIncoming;

        public void Start() { new Thread(Run) { IsBackground = true, Name = "ServerLink" }.Start(); }
        public void Stop()
        {
            stopping = true;
            try { client?.Close(); } catch { }
        }

        private void SetStatus(bool online, string s)
        {
            Online = online;
            StatusChanged?.Invoke(s);
        }

        private void Run()
        {
            int delay = 1;
            while (!stopping)
            {
                bool pinFailure = false;
                try
                {
                    SetStatus(false, "Menghubungkan ke server " + cfg.Server + " ...");
                    Connect();
                    delay = 1;
                    Loop();
                }
                catch (ServerFingerprintMismatchException)
                {
                    // Sidik jari tak cocok (mis. server diganti): percobaan ulang tak
                    // akan berhenti, jadi beri jeda panjang sembari menunggu operator.
                    pinFailure = true;
                    delay = 30;
                }
                catch (Exception ex)
                {
                    if (stopping) break;
                    Log.Warn("Koneksi server: " + ex.Message);
                }
                finally { try { client?.Close(); } catch { } }
                if (stopping) break;
                if (!pinFailure)
                    SetStatus(false, "Offline. Mencoba lagi dalam " + delay + " detik (server " + cfg.Server + ")");
                Thread.Sleep(delay * 1000);
                delay = Math.Min(delay * 2, 30);
            }
        }

        private void Connect()
        {
            try
            {
                // Sidik jari yang terpasang adalah patokan; jika kosong, ini koneksi
                // pertama — sidik jari yang diterima disimpan untuk masa berikutnya.
                string seen;
                stream = TlsLink.Connect(cfg.Server, cfg.EffectiveFingerprint, 15000, out client, out seen);
                if (string.IsNullOrEmpty(cfg.EffectiveFingerprint))
                {
                    cfg.ServerFingerprint = seen;
                    // Hanya sidik jari yang ditambahkan ke berkas terkini: password bisa saja
                    // sudah diganti (--set-password) sejak service mulai.
                    var saved = AgentConfig.LoadMachine();
                    if (saved.Server == cfg.Server)
                    {
                        saved.ServerFingerprint = seen;
                        saved.Save();
                        Log.Info("Sidik jari server disimpan (koneksi pertama): " + seen);
                    }
                }
            }
            catch (ServerFingerprintMismatchException mismatch)
            {
                Log.Error(mismatch.Message);
                SetStatus(false, "PERINGATAN: sertifikat server berbeda dari yang dikenal, koneksi ditolak. Jika server memang diganti, jalankan agen dengan --server-fingerprint " + Fingerprint.Short(mismatch.Seen));
                throw;
            }
            Send(Wire.EncodeJson(Msg.AgentHello, new {
                deviceKey = cfg.DeviceKey,
                hostname = Environment.MachineName,
                os = OsInfo.Describe(),
                appVersion = "0.1.0"
            }));

            client.ReceiveTimeout = 15000;
            var first = Wire.Read(stream);
            if (first.Type == Msg.Error) throw new Exception("server menolak: " + Wire.Str(first.Json(), "message"));
            if (first.Type != Msg.Welcome) throw new System.IO.InvalidDataException("respon server tak terduga: " + first.Type);
            client.ReceiveTimeout = 0;

            Id = Wire.Str(first.Json(), "id");
            Log.Info("Terdaftar di server " + cfg.Server + " dengan ID " + Id);
            IdAssigned?.Invoke(Id);
            SetStatus(true, "Siap. Terhubung aman (TLS) ke server " + cfg.Server + ", sidik jari " + Fingerprint.Short(cfg.EffectiveFingerprint));
        }

        private void Loop()
        {
            long lastRx = DateTime.UtcNow.Ticks;
            using (var hb = new Timer(_ =>
            {
                try
                {
                    if (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref lastRx)).TotalSeconds > 60) client.Close();
                    else Send(Wire.EncodeEmpty(Msg.Ping));
                }
                catch { }
            }, null, 20000, 20000))
            {
                while (!stopping)
                {
                    var msg = Wire.Read(stream);
                    Interlocked.Exchange(ref lastRx, DateTime.UtcNow.Ticks);
                    switch (msg.Type)
                    {
                        case Msg.Ping:
                            Send(Wire.EncodeEmpty(Msg.Pong));
                            break;
                        case Msg.Incoming:
                        {
                            var o = msg.Json();
                            var token = Wire.Str(o, "token");
                            var from = Wire.Str(o, "from", "?");
                            Log.Info("Permintaan koneksi dari " + from);
                            string status;
                            try { status = OnIncoming?.Invoke(token, from); }
                            catch (Exception ex) { status = "error"; Log.Error("OnIncoming: " + ex); }
                            if (status != null)
                                Send(Wire.EncodeJson(Msg.RelayStatus, new { token = token, status = status }));
                            break;
                        }
                        case Msg.Error:
                            Log.Warn("Server: " + Wire.Str(msg.Json(), "message"));
                            break;
                        case Msg.Pong:
                            break;
                        default: Log.Info("Pesan server diabaikan: 0x" + msg.Type.ToString("X2")); break;
                    }
                }
            }
        }

        private void Send(byte[] frame)
        {
            lock (writeLock) stream.Write(frame, 0, frame.Length);
        }
    }

}
