using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Linq;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Normezo.Viewer.Host
{
    /// <summary>
    /// Lapisan TLS antara agen dan server. Server mengirim sertifikat X.509
    /// yang dibuat sendiri (tanpa CA), sehingga otentikasinya via sidik jari SHA-256
    /// ("TOFU pinning"): saat koneksi pertama, sidik jari yang diterima disimpan di
    /// config; koneksi berikutnya ditolak jika sidik jarinya berbeda. Ini mencegah
    /// penyadapan maupun penyamaran server. Agen tidak mengirim sertifikat klien.
    /// </summary>
    internal static class TlsLink
    {
        public static Stream Connect(string endpoint, string pinnedFingerprint, int timeoutMs, out TcpClient client, out string fingerprint)
        {
            client = Net.Connect(endpoint, timeoutMs);
            var auth = new PinnedTlsClient(Fingerprint.Normalize(pinnedFingerprint));
            try
            {
                client.ReceiveTimeout = timeoutMs;
                var proto = new TlsClientProtocol(client.GetStream());
                proto.Connect(auth);
                client.ReceiveTimeout = 0;
                fingerprint = auth.Seen;
                return proto.Stream;
            }
            catch (Exception ex)
            {
                client.Close();
                if (auth.Mismatch) throw new ServerFingerprintMismatchException(pinnedFingerprint, auth.Seen);
                throw new IOException("TLS ke server gagal: " + ex.Message, ex);
            }
        }

        private sealed class PinnedTlsClient : DefaultTlsClient
        {
            private readonly string expected;
            public PinnedTlsClient(string expected)
                : base(new BcTlsCrypto(new Org.BouncyCastle.Security.SecureRandom()))
            {
                this.expected = expected;
            }
            public string Seen { get; private set; }
            public bool Mismatch { get; private set; }

            public override TlsAuthentication GetAuthentication() { return new PinnedAuthentication(this); }

            private sealed class PinnedAuthentication : TlsAuthentication
            {
                private readonly PinnedTlsClient owner;
                public PinnedAuthentication(PinnedTlsClient owner) { this.owner = owner; }
                public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
                {
                    var cert = serverCertificate == null ? null : serverCertificate.Certificate;
                    if (cert == null || cert.IsEmpty) throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    owner.Seen = Fingerprint.Of(cert.GetCertificateAt(0).GetEncoded());
                    if (owner.expected != null && owner.expected != Fingerprint.Normalize(owner.Seen))
                    {
                        owner.Mismatch = true;
                        throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    }
                }
                public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest) { return null; }
            }
        }
    }

    internal sealed class ServerFingerprintMismatchException : IOException
    {
        public ServerFingerprintMismatchException(string expected, string seen)
            : base("Sidik jari sertifikat server tidak cocok. Diharapkan " + expected + ", diterima " + seen + ". Bisa jadi ada penyadap, atau server memang diganti.") { Seen = seen; }
        public string Seen { get; private set; }
    }

    internal static class Fingerprint
    {
        public static string Of(byte[] der)
        {
            using (var sha = Crypto.NewSha256())
                return string.Join(":", sha.ComputeHash(der).Select(b => b.ToString("X2")));
        }

        /// <summary>Hanya digit heksadesimal, huruf kapital, tanpa pemisah — variasi umum
        /// penulisan sidik jari disatukan agar pencocokan tak gagal oleh format semata.</summary>
        public static string Normalize(string fp)
        {
            if (string.IsNullOrWhiteSpace(fp)) return null;
            var digits = new string(fp.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            return digits.Length > 0 ? digits : null;
        }

        public static string Short(string fp)
        {
            if (string.IsNullOrEmpty(fp)) return "";
            return fp.Length > 23 ? fp.Substring(0, 23) + "..." : fp;
        }
    }
}
