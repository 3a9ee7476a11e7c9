// Stand-in for NAudio.WinMM's WaveInEvent where there is no sound card: a microphone that plays
// the 16-bit mono WAV file named by the NORREREL_MICROPHONE environment variable in real time,
// looping, and silence when none is named.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveInEvent : IDisposable
    {
        private volatile bool recording;

        public WaveFormat WaveFormat { get; set; }

        public int BufferMilliseconds { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            recording = true;
            new Thread(Capture) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The capture thread raises RecordingStopped once its last buffer is handed on.
        /// </summary>
        public void StopRecording()
        {
            recording = false;
        }

        public void Dispose()
        {
            recording = false;
        }

        private void Capture()
        {
            var bytes = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
            bytes -= bytes % WaveFormat.BlockAlign;
            var file = Environment.GetEnvironmentVariable("NORREREL_MICROPHONE");
            var source = string.IsNullOrEmpty(file) ? null : new WaveFileReader(file);
            var clock = Stopwatch.StartNew();
            for (long n = 1; recording; n++)
            {
                var buffer = new byte[bytes];
                for (int read = 0; source != null && read < bytes;)
                {
                    var count = source.Read(buffer, read, bytes - read);
                    if (count == 0) source.Position = 0;
                    read += count;
                }
                var wait = n * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (recording) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
            }
            source?.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }
    }
}
