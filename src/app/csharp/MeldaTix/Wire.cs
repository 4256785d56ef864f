using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Normezo.Viewer.Host {
    internal sealed class Message {
        public byte Type;
        public byte[] Payload;
        public Dictionary<string, object> Json() { return Wire.ParseJson(Payload); }
    }

    internal static class Wire {
        public const int MaxFrame = 16 * 1024 * 1024;
        static readonly byte[] Empty = new byte[0];

        static JavaScriptSerializer NewSerializer() {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 };
        }

        public static byte[] Encode(byte type, byte[] payload) {
            payload = payload ?? Empty;
            int len = payload.Length + 1;
            if (len > MaxFrame) throw new InvalidDataException("pesan terlalu besar");
            var buf = new byte[4 + len];
            buf[0] = (byte)(len >> 24); buf[1] = (byte)(len >> 16);
            buf[2] = (byte)(len >> 8); buf[3] = (byte)len;
            buf[4] = type;
            Buffer.BlockCopy(payload, 0, buf, 5, payload.Length);
            return buf;
        }

        public static byte[] EncodeJson(byte type, object obj) {
            var s = NewSerializer().Serialize(obj ?? new object());
            return Encode(type, Encoding.UTF8.GetBytes(s));
        }

        public static byte[] EncodeEmpty(byte type) { return Encode(type, Encoding.ASCII.GetBytes("{}")); }

        public static Dictionary<string, object> ParseJson(byte[] p) {
            if (p == null || p.Length == 0) return new Dictionary<string, object>();
            var d = NewSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(p));
            return d ?? new Dictionary<string, object>();
        }

        public static Message Read(Stream s) {
            var lenb = ReadExact(s, 4);
            int len = (lenb[0] << 24) | (lenb[1] << 16) | (lenb[2] << 8) | lenb[3];
            if (len < 1 || len > MaxFrame) throw new InvalidDataException("panjang pesan tidak valid: " + len);
            var body = ReadExact(s, len);
            var payload = new byte[len - 1];
            Buffer.BlockCopy(body, 1, payload, 0, len - 1);
            return new Message { Type = body[0], Payload = payload };
        }

        static byte[] ReadExact(Stream s, int n) {
            var b = new byte[n];
            int off = 0;
            while (off < n) {
                int r = s.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException("koneksi ditutup");
                off += r;
            }
            return b;
        }

        // ---- value helpers (tolerant) ----
        public static string Str(Dictionary<string, object> d, string k, string def = null) {
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }
        public static long Long(Dictionary<string, object> d, string k, long def = 0) {
            object v; if (!d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
        public static bool Bool(Dictionary<string, object> d, string k, bool def = false) {
            object v; if (!d.TryGetValue(k, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
    }

    // Byte-array builder/reader in network (big-endian) order for binary messages.
    internal sealed class BeWriter {
        readonly MemoryStream ms;
        public BeWriter(int capacity = 256) { ms = new MemoryStream(capacity); }
        public void U8(int v) { ms.WriteByte((byte)v); }
        public void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        public void U32(uint v) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        public void U64(ulong v) { U32((uint)(v >> 32)); U32((uint)v); }
        public void Bytes(byte[] b, int off, int len) { ms.Write(b, off, len); }
        public long Length { get { return ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }
    }

    internal sealed class BeReader {
        readonly byte[] b;
        int p;
        public BeReader(byte[] b) { this.b = b; }
        void Need(int n) { if (p + n > b.Length) throw new InvalidDataException("pesan terlalu pendek"); }
        public int Position { get { return p; } }
        public byte U8() { Need(1); return b[p++]; }
        public ushort U16() { Need(2); var v = (ushort)((b[p] << 8) | b[p + 1]); p += 2; return v; }
        public short I16() { return (short)U16(); }
        public uint U32() { Need(4); var v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]; p += 4; return (uint)v; }
        public int I32() { return (int)U32(); }
        public ulong U64() { return ((ulong)U32() << 32) | U32(); }
    }
}
