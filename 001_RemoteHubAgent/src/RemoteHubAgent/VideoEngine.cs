using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace RemoteHubAgent
{
    /// <summary>
    /// Streams encoded video from a helper process and buffers frames until Batch drains them; all
    /// shared state is guarded by gate.
    /// </summary>
    sealed class VideoEngine : IDisposable
    {
        sealed class Frame { public byte[] Data; public long Sequence, Pts, At; public bool Key; }
        readonly object gate = new object();
        readonly Queue<Frame> frames = new Queue<Frame>();
        readonly Process process;
        readonly Stopwatch lifetime = Stopwatch.StartNew();
        readonly Func<long> clock;
        bool disposed, waitingKey = true, keyRequested, pingBusy;
        int queuedBytes;
        long lastFrame, nextPing;
        internal readonly string Epoch = Guid.NewGuid().ToString("N");
        internal int Width, Height;
        internal bool Hardware;
        internal string Error;
        internal VideoEngine(int display, string quality, Func<long> milliseconds = null)
        {
            // Tests can inject a clock; otherwise time is milliseconds since construction.
            clock = milliseconds ?? (() => lifetime.ElapsedMilliseconds);
            lastFrame = clock();
            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Connect.VideoHost.exe");
            if (!Environment.Is64BitOperatingSystem || !File.Exists(helper)) throw new NotSupportedException("Video helper unavailable");
            // Unknown profiles fall through to the middle bitrate, so only "fast" and "sharp"
            // change it.
            int bitrate = quality == "fast" ? 1500000 : quality == "sharp" ? 6000000 : 3500000;
            int maximum = quality == "fast" ? 1280 : 1920;
            var info = new ProcessStartInfo(helper, "--stream " + Process.GetCurrentProcess().Id + " " + display + " " + maximum + " " + bitrate)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            process = Process.Start(info);
            // Stderr is drained and discarded so the helper cannot block on a full error pipe.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            Task.Factory.StartNew(Read, TaskCreationOptions.LongRunning);
        }
        void Read()
        {
            try
            {
                using (var reader = new BinaryReader(process.StandardOutput.BaseStream))
                {
                    byte[] magic = reader.ReadBytes(4);
                    // The stream must open with "CVH" and a version byte of 1; anything else ends
                    // reading through the catch.
                    if (magic.Length != 4 || magic[0] != 'C' || magic[1] != 'V' || magic[2] != 'H' || magic[3] != 1) throw new IOException();
                    int width = reader.ReadInt32(), height = reader.ReadInt32(); bool hardware = reader.ReadBoolean();
                    // Sizes must be 64..1920 and both even; (width | height) is odd whenever
                    // either one is odd.
                    if (width < 64 || height < 64 || width > 1920 || height > 1920 || (width | height) % 2 != 0) throw new IOException();
                    lock (gate) { Width = width; Height = height; Hardware = hardware; }
                    long previous = 0, previousPts = -1;
                    while (true)
                    {
                        long sequence = reader.ReadInt64();
                        long pts = reader.ReadInt64();
                        bool key = reader.ReadBoolean();
                        int length = reader.ReadInt32();
                        // Sequence numbers must rise by exactly one and timestamps strictly; a gap
                        // or a frame over 1,500,000 bytes counts as a broken stream.
                        if (sequence != previous + 1 || pts <= previousPts || length < 4 || length > 1500000) throw new IOException();
                        byte[] bytes = reader.ReadBytes(length);
                        if (bytes.Length != length) throw new EndOfStreamException();
                        previous = sequence; previousPts = pts;
                        lock (gate)
                        {
                            if (disposed) return;
                            lastFrame = clock();
                            // On overflow (12 frames or 1,500,000 queued bytes) the queue is
                            // dropped and a key frame is requested, since later delta frames are
                            // useless without one.
                            if (frames.Count >= 12 || queuedBytes + length > 1500000)
                            {
                                frames.Clear(); queuedBytes = 0; waitingKey = true;
                                keyRequested = true;
                            }
                            // After any drop, frames are skipped until a key frame arrives so the
                            // decoder restarts cleanly.
                            if (waitingKey && !key) continue;
                            if (key) waitingKey = false;
                            frames.Enqueue(new Frame { Data = bytes, Sequence = sequence, Pts = pts, Key = key, At = clock() });
                            queuedBytes += length;
                        }
                    }
                }
            }
            catch { lock (gate) { if (!disposed) Error = "Video encoder stopped"; } }
        }
        /// <summary>
        /// Call repeatedly: it flags a stall after 3 s without frames and sends at most one ping
        /// every 250 ms, carrying a pending key request.
        /// </summary>
        internal void Ping()
        {
            bool sendKey;
            lock (gate)
            {
                if (disposed) return;
                long now = clock();
                if (now - lastFrame > 3000) Error = "Video encoder stalled";
                // pingBusy keeps writes to the helper's stdin from overlapping.
                if (pingBusy || now < nextPing) return;
                pingBusy = true;
                nextPing = now + 250;
                sendKey = keyRequested;
                keyRequested = false;
            }
            // The write runs off the lock so a blocked pipe cannot hold up frame reading.
            Task.Run(delegate
            {
                try { process.StandardInput.WriteLine("ping"); if (sendKey) process.StandardInput.WriteLine("key"); process.StandardInput.Flush(); }
                catch { lock (gate) { if (!disposed) Error = "Video encoder stopped"; } }
                finally { lock (gate) pingBusy = false; }
            });
        }
        internal void RequestKey() { lock (gate) keyRequested = true; }
        /// <summary>
        /// Returns all queued frames concatenated plus per-frame descriptors, or null when nothing
        /// is queued; a stored error is raised here.
        /// </summary>
        internal byte[] Batch(out object metadata)
        {
            lock (gate)
            {
                metadata = null;
                if (Error != null) throw new IOException(Error);
                // A batch whose oldest frame waited over 350 ms is discarded as stale and a key
                // frame is requested.
                if (frames.Count > 0 && clock() - frames.Peek().At > 350) { frames.Clear(); queuedBytes = 0; waitingKey = true; keyRequested = true; }
                if (frames.Count == 0) return null;
                var descriptors = new List<object>();
                using (var output = new MemoryStream())
                {
                    while (frames.Count > 0)
                    {
                        Frame item = frames.Dequeue();
                        output.Write(item.Data, 0, item.Data.Length);
                        descriptors.Add(new { sequence = item.Sequence, pts = item.Pts, key = item.Key, length = item.Data.Length });
                    }
                    queuedBytes = 0;
                    metadata = new { epoch = Epoch, width = Width, height = Height, frames = descriptors.ToArray() };
                    return output.ToArray();
                }
            }
        }
        public void Dispose()
        {
            // Setting disposed under the lock makes Read and the ping callbacks stop touching
            // state.
            lock (gate) { if (disposed) return; disposed = true; frames.Clear(); queuedBytes = 0; }
            try { if (!process.HasExited) process.Kill(); } catch { }
            // Closing stdin and disposing run in the background so Dispose does not wait on the
            // helper.
            Task.Run(delegate { try { process.StandardInput.Close(); } catch { } try { process.Dispose(); } catch { } });
        }
    }
}
