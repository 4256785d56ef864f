using System;
using System.IO;
using System.Net.Sockets;

namespace Normezo.Viewer.Host
{
    internal static class Net
    {
        /// <summary>Membuka koneksi TCP ke "host:port" dalam batas waktu.</summary>
        public static TcpClient Connect(string endpoint, int timeoutMs)
        {
            int colon = endpoint == null ? -1 : endpoint.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(endpoint.Substring(colon + 1), out port) || port < 1 || port > 65535)
                throw new ArgumentException("Alamat server harus berbentuk host:port, bukan \"" + endpoint + "\"");
            string host = endpoint.Substring(0, colon).Trim('[', ']');
            var client = new TcpClient { NoDelay = true };
            try
            {
                if (!client.ConnectAsync(host, port).Wait(timeoutMs))
                    throw new TimeoutException("Waktu habis saat menghubungkan ke " + endpoint);
                return client;
            }
            catch (AggregateException ex)
            {
                client.Close();
                throw new IOException("Tidak bisa terhubung ke " + endpoint + ": " + ex.InnerException.Message, ex.InnerException);
            }
            catch
            {
                client.Close();
                throw;
            }
        }
    }

    internal static class OsInfo
    {
        public static string Describe()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)");
        }
    }
}
