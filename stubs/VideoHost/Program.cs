// A stand-in for Connect.VideoHost.exe, the product's native screen-capture encoder, which is
// not part of this project (a device and a renderer are not rebuilt). It writes the stream that
// VideoEngine reads, with frames of random bytes whose size follows the bitrate.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Connect.VideoHost
{
    static class Program
    {
        static int keyRequested = 1;
        static volatile bool open = true;
        /// <summary>
        /// Arguments: --stream agentPid display maximumWidth bitrate.
        /// </summary>
        static void Main(string[] args)
        {
            int agent = int.Parse(args[1]), maximum = int.Parse(args[3]), bitrate = int.Parse(args[4]);
            int width = Math.Max(64, maximum) & ~1, height = Math.Max(64, width * 9 / 16) & ~1;
            int length = Math.Max(4, Math.Min(1500000, bitrate / 8 / 30));
            new Thread(Listen) { IsBackground = true }.Start();
            var output = new BinaryWriter(Console.OpenStandardOutput());
            var random = new Random();
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                output.Write(new[] { (byte)'C', (byte)'V', (byte)'H', (byte)1 });
                output.Write(width);
                output.Write(height);
                output.Write(false);
                for (long sequence = 1; open && Alive(agent); sequence++)
                {
                    byte[] frame = new byte[length];
                    random.NextBytes(frame);
                    output.Write(sequence);
                    output.Write(sequence * 3000);
                    output.Write(Interlocked.Exchange(ref keyRequested, 0) == 1);
                    output.Write(length);
                    output.Write(frame);
                    output.Flush();
                    Thread.Sleep((int)Math.Max(0, sequence * 1000 / 30 - clock.ElapsedMilliseconds));
                }
            }
            catch (IOException) { }
        }
        static void Listen()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line == "key") keyRequested = 1;
            open = false;
        }
        static bool Alive(int process)
        {
            try { return !Process.GetProcessById(process).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}
