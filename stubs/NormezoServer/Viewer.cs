using System;
using System.IO;
using System.Net.Sockets;
using Normezo.Viewer.Host;

namespace NormezoServer {
    // The viewer's side, as far as the stand-in needs it: asks the server for an ID.
    public static class Viewer {
        /// <summary>Asks for a session with <paramref name="id"/> and returns the server's answer.</summary>
        public static string Ask(string server, string id, string from) {
            TcpClient tcp;
            string seen;
            var s = TlsLink.Connect(server, null, 15000, out tcp, out seen);
            using (tcp) {
                var frame = Wire.EncodeJson(Msg.ConnectTo, new { id, from });
                s.Write(frame, 0, frame.Length);
                var m = Wire.Read(s);
                switch (m.Type) {
                    case Msg.RelayStatus: return "Ditolak oleh agen: " + Wire.Str(m.Json(), "status");
                    case Msg.Error: return "Error dari server: " + Wire.Str(m.Json(), "message");
                    default: return "Pesan tak terduga: " + m.Type;
                }
            }
        }
    }
}
