using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Normezo.Viewer.Host
{
    /// <summary>Prioritas antrean Sender; nilainya adalah indeks antrean.</summary>
    internal enum Prio { High, Normal, Low }

    /// <summary>Antrean tulis berprioritas: satu thread menulis frame dari antrean berprioritas
    /// tertinggi yang berisi; ukuran antrean prioritas rendah dibatasi.</summary>
    internal sealed class Sender
    {
        private const long LowLimitBytes = 2 * 1024 * 1024;

        private readonly Stream stream;
        private readonly Action onFailed;
        private readonly Func<byte[], byte[]> transform;
        private readonly System.Collections.Generic.Queue<byte[]>[] queues = new[]
        {
            new System.Collections.Generic.Queue<byte[]>(),
            new System.Collections.Generic.Queue<byte[]>(),
            new System.Collections.Generic.Queue<byte[]>(),
        };
        private readonly object sync = new object();
        private long lowBytes;
        private int pending;
        private bool writing;
        private bool stopped;

        public Sender(Stream stream, Action onFailed, Func<byte[], byte[]> transform = null)
        {
            this.stream = stream;
            this.onFailed = onFailed;
            this.transform = transform;
            new Thread(Run) { IsBackground = true, Name = "Sender" }.Start();
        }

        public void Enqueue(byte[] frame, Prio prio)
        {
            lock (sync)
            {
                if (stopped) return;
                queues[(int)prio].Enqueue(frame);
                pending++;
                if (prio == Prio.Low) lowBytes += frame.Length;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>Menyisipkan frame prioritas rendah dengan menunggu hingga antrean
        /// rendah lebih kecil dari batas; false bila dibatalkan atau pengirim berhenti.</summary>
        public bool EnqueueLowBlocking(byte[] frame, Func<bool> cancelled)
        {
            lock (sync)
            {
                while (!stopped && lowBytes > LowLimitBytes)
                {
                    if (cancelled()) return false;
                    Monitor.Wait(sync, 200);
                }
                if (stopped || cancelled()) return false;
                queues[(int)Prio.Low].Enqueue(frame);
                pending++;
                lowBytes += frame.Length;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>Menunggu antrean benar-benar habis (dan kirim selesai) atau waktu habis.</summary>
        public void Flush(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (sync)
            {
                while (!stopped && (pending > 0 || writing))
                {
                    var wait = deadline - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero) break;
                    Monitor.Wait(sync, wait);
                }
            }
        }

        public void Stop()
        {
            lock (sync) { stopped = true; Monitor.PulseAll(sync); }
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    byte[] frame = null;
                    lock (sync)
                    {
                        while (!stopped && pending == 0) Monitor.Wait(sync);
                        if (stopped) return;
                        for (int p = 0; p < queues.Length; p++)
                        {
                            if (queues[p].Count == 0) continue;
                            frame = queues[p].Dequeue();
                            if (p == (int)Prio.Low) lowBytes -= frame.Length;
                            break;
                        }
                        pending--;
                        writing = true;
                        Monitor.PulseAll(sync);
                    }
                    var bytes = transform != null ? transform(frame) : frame;
                    stream.Write(bytes, 0, bytes.Length);
                    lock (sync) { writing = false; Monitor.PulseAll(sync); }
                }
            }
            catch (Exception ex)
            {
                bool was;
                lock (sync) { was = stopped; stopped = true; writing = false; Monitor.PulseAll(sync); }
                if (!was) { Log.Warn("Gagal mengirim: " + ex.Message); onFailed?.Invoke(); }
            }
        }
    }
}
