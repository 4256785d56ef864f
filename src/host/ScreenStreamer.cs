using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Normezo.Viewer.Host {
    // Streams the selected monitor as JPEG tiles with per-tile diffing and
    // acknowledgement-based flow control (max 2 frames in flight).
    internal sealed class ScreenStreamer {
        const int Tile = 64;
        const int MaxInFlight = 2;
        static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
            .First(c => c.MimeType == "image/jpeg");

        readonly Sender sender;
        readonly Action<string, string> status;
        Thread thread;
        volatile bool stopping;

        readonly object sync = new object();
        uint frameId;
        uint lastAcked;
        Rectangle bounds;               // captured monitor area
        Bitmap cur;
        byte[] prev;                    // previous frame pixels (4 bytes per pixel) at the bitmap stride
        volatile bool keyframe = true;
        volatile int requestedMonitor = -1;
        volatile int quality = 70;
        volatile int maxFps = 20;       // cap content-frame rate on weak hosts
        IntPtr lastCursor;
        int hotX, hotY;

        public ScreenStreamer(Sender sender, Action<string, string> status) {
            this.sender = sender; this.status = status;
        }

        public Point Origin { get { lock (sync) { return bounds.Location; } } }

        public void Start() {
            thread = new Thread(Run) { IsBackground = true, Name = "ScreenStreamer" };
            thread.Start();
        }

        public void Stop() {
            stopping = true;
            lock (sync) { Monitor.PulseAll(sync); }
            if (thread != null) thread.Join(3000);
        }

        public void Ack(uint id) {
            lock (sync) {
                if (unchecked((int)(id - lastAcked)) > 0 && unchecked((int)(frameId - id)) >= 0) lastAcked = id;
                Monitor.PulseAll(sync);
            }
        }

        public void RequestKeyframe() { keyframe = true; }

        public void SelectMonitor(int index) {
            requestedMonitor = index;
            keyframe = true;
        }

        public void SetQuality(int q, int fps) {
            if (q >= 10 && q <= 95) quality = q;
            if (fps >= 1 && fps <= 60) maxFps = fps;
        }

        void Run() {
            var sw = Stopwatch.StartNew();
            Rectangle lastBounds = Rectangle.Empty;
            int lastMon = -2, lastCount = -1;
            bool capError = false;
            long lastCapLog = -60000;
            try {
                while (!stopping) {
                    lock (sync) {
                        while (!stopping && unchecked((int)(frameId - lastAcked)) >= MaxInFlight) {
                            Monitor.Wait(sync, 500);
                        }
                    }
                    if (stopping) return;
                    long t0 = sw.ElapsedMilliseconds;
                    try {
                        if (InputDesktop.Sync()) keyframe = true;

                        // Katalog monitor aktual, bukan Width/Height utama sistem.
                        var screens = Screen.AllScreens;
                        int idx = requestedMonitor;
                        if (idx < 0 || idx >= screens.Length)
                            idx = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
                        Rectangle b = screens[idx].Bounds;
                        if (b != lastBounds || idx != lastMon || screens.Length != lastCount) {
                            lastBounds = b; lastMon = idx; lastCount = screens.Length;
                            lock (sync) { bounds = b; }
                            if (cur != null) cur.Dispose();
                            cur = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb);
                            prev = null;
                            SendScreenInfo(screens, idx, b);
                            keyframe = true;
                            Log.Info(string.Format("Streaming monitor {0} ({1}x{2} @ {3},{4})",
                                idx, b.Width, b.Height, b.X, b.Y));
                        }

                        string capErr;
                        if (!Capture(b, out capErr)) {
                            if (!capError) {
                                capError = true;
                                status("capture_failed", "Layar host tidak bisa diambil (terkunci, UAC, atau sesi tidak aktif)");
                            }
                            if (sw.ElapsedMilliseconds - lastCapLog > 60000) {
                                lastCapLog = sw.ElapsedMilliseconds;
                                Log.Warn("Capture gagal: " + capErr);
                            }
                            Thread.Sleep(500);
                            continue;
                        }
                        if (capError) { capError = false; keyframe = true; status("ok", ""); }

                        bool fullFrame = keyframe;
                        keyframe = false;
                        byte[] msg = DiffAndEncode(b.Width, b.Height, fullFrame);
                        if (msg != null) sender.Enqueue(msg, Prio.Normal);
                    } catch (Exception ex) {
                        Log.Warn("Streamer: " + ex.Message);
                        keyframe = true;
                        Thread.Sleep(500);
                    }
                    int interval = 1000 / Math.Max(1, maxFps);
                    long spent = sw.ElapsedMilliseconds - t0;
                    if (spent < interval) Thread.Sleep((int)(interval - spent));
                }
            } finally {
                if (cur != null) cur.Dispose();
                cur = null;
            }
        }

        void SendScreenInfo(Screen[] screens, int idx, Rectangle b) {
            var mons = new List<object>(screens.Select((s, i) => (object)new Dictionary<string, object> {
                { "index", i }, { "x", s.Bounds.X }, { "y", s.Bounds.Y },
                { "width", s.Bounds.Width }, { "height", s.Bounds.Height },
                { "primary", s.Primary }, { "name", s.DeviceName }
            }));
            var sinfo = new Dictionary<string, object> {
                { "monitors", mons }, { "current", idx }, { "width", b.Width }, { "height", b.Height }
            };
            sender.Enqueue(Wire.EncodeJson(Msg.ScreenInfo, sinfo), Prio.Normal);
        }

        bool Capture(Rectangle b, out string error) {
            error = null;
            try {
                using (var g = Graphics.FromImage(cur)) {
                    g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
                    DrawCursor(g, b);
                }
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        void DrawCursor(Graphics g, Rectangle b) {
            var info = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            if (!Native.GetCursorInfo(ref info)) return;
            if ((info.flags & Native.CURSOR_SHOWING) == 0 || info.hCursor == IntPtr.Zero) return;
            // Ambil hotspot hanya saat kursor berubah.
            if (info.hCursor != lastCursor) {
                hotX = hotY = 0;
                Native.ICONINFO ii;
                if (Native.GetIconInfo(info.hCursor, out ii)) {
                    hotX = ii.xHotspot; hotY = ii.yHotspot;
                    if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
                    if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
                }
                lastCursor = info.hCursor;
            }
            int x = info.ptScreenPos.X - b.X - hotX;
            int y = info.ptScreenPos.Y - b.Y - hotY;
            if (x < -64 || y < -64 || x > b.Width || y > b.Height) return;
            IntPtr hdc = g.GetHdc();
            try {
                Native.DrawIconEx(hdc, x, y, info.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
            } finally { g.ReleaseHdc(hdc); }
        }

        unsafe byte[] DiffAndEncode(int w, int h, bool full) {
            Rectangle all = new Rectangle(0, 0, w, h);
            var data = cur.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try {
                int stride = data.Stride;                    // w*4
                byte* p = (byte*)data.Scan0;

                if (prev == null || prev.Length != stride * h) { prev = new byte[stride * h]; full = true; }

                int tilesX = (w + Tile - 1) / Tile;
                int tilesY = (h + Tile - 1) / Tile;
                var rects = new List<Rectangle>();
                var open = new Dictionary<long, int>();   // (x,width) -> rect index still open

                fixed (byte* q = prev) {
                    for (int ty = 0; ty < tilesY; ty++) {
                        int y0 = ty * Tile, y1 = Math.Min(h, y0 + Tile);
                        var next = new Dictionary<long, int>();
                        for (int tx = 0; tx < tilesX; tx++) {
                            bool dirty = full ||
                                TileDirty(p, q, stride, tx * Tile, Math.Min(w, tx * Tile + Tile), y0, y1);
                            if (!dirty) continue;
                            int x0 = tx * Tile;
                            while (tx + 1 < tilesX &&
                                   (full || TileDirty(p, q, stride, (tx + 1) * Tile, Math.Min(w, (tx + 1) * Tile + Tile), y0, y1))) tx++;
                            int x1 = Math.Min(w, (tx + 1) * Tile);
                            int rowBytes = (x1 - x0) * 4;
                            for (int y = y0; y < y1; y++) Buffer.MemoryCopy(p + y * stride + x0 * 4, q + y * stride + x0 * 4, rowBytes, rowBytes);

                            long key = ((long)x0 << 32) | (uint)(x1 - x0);
                            int ri;
                            if (open.TryGetValue(key, out ri)) {
                                var r = rects[ri]; r.Height += y1 - y0; rects[ri] = r; next[key] = ri;
                            } else {
                                rects.Add(new Rectangle(x0, y0, x1 - x0, y1 - y0));
                                next[key] = rects.Count - 1;
                            }
                        }
                        open = next;
                    }
                }

                if (rects.Count == 0) return null;

                var body = new BeWriter(1 << 16);
                using (var ep = new EncoderParameters(1)) {
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                    foreach (var r in rects) {
                        IntPtr scan0 = data.Scan0 + r.Y * stride + r.X * 4;
                        using (var bmp = new Bitmap(r.Width, r.Height, stride, PixelFormat.Format32bppRgb, scan0)) {
                            using (var ms = new MemoryStream()) {
                                bmp.Save(ms, JpegCodec, ep);
                                byte[] jpg = ms.GetBuffer();
                                int len = (int)ms.Length;
                                body.U16(r.X); body.U16(r.Y); body.U16(r.Width); body.U16(r.Height);
                                body.U32((uint)len);
                                body.Bytes(jpg, 0, len);
                            }
                        }
                    }
                }

                uint id; lock (sync) { id = ++frameId; }
                var frame = new BeWriter((int)body.Length + 10);
                frame.U32(id); frame.U16(w); frame.U16(h); frame.U16(rects.Count);
                byte[] payload = body.ToArray();
                frame.Bytes(payload, 0, payload.Length);
                return Wire.Encode(Msg.Frame, frame.ToArray());
            } finally {
                cur.UnlockBits(data);
            }
        }

        // Compare a tile row by row; stop at the first difference.
        unsafe static bool TileDirty(byte* p, byte* q, int stride, int x0, int x1, int y0, int y1) {
            int n = (x1 - x0) * 4;        // bytes
            int words = n / 8;
            for (int y = y0; y < y1; y++) {
                long* a = (long*)(p + y * stride + x0 * 4);
                long* b = (long*)(q + y * stride + x0 * 4);
                for (int i = 0; i < words; i++) if (a[i] != b[i]) return true;
                if ((n & 7) != 0) {
                    int* a4 = (int*)(a + words), b4 = (int*)(b + words);
                    if (*a4 != *b4) return true;
                }
            }
            return false;
        }
    }
}
