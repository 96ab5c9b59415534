// Stand-in for NAudio.Wasapi's loopback capture (NAudio.CoreAudioApi.WasapiCapture and
// NAudio.Wave.WasapiLoopbackCapture), with only the members AudioCapture uses. Instead of the
// default output device it "plays" the WAV file named by GUADIAN_LOOPBACK_WAV in real time: a
// background thread paced by a Stopwatch delivers 10 ms buffers in the shared-mode device format
// (WaveFormatExtensible, 32-bit IEEE float, the file's rate and channels). After the end of the
// file, or without the variable (then 48 kHz stereo), it delivers silence like a device with
// nothing playing. A variable naming a file that cannot be read fails like a missing device: the
// constructor throws. An exception thrown by a DataAvailable handler stops the capture and is
// passed to RecordingStopped, as the real capture thread does.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly WaveFileReader file;
        private readonly ISampleProvider source;
        private Thread thread;
        private volatile bool stopping;

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public virtual WaveFormat WaveFormat { get; set; }

        internal WasapiCapture(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                WaveFormat = new WaveFormatExtensible(48000, 32, 2);
                return;
            }
            file = new WaveFileReader(path);
            source = file.ToSampleProvider();
            WaveFormat = new WaveFormatExtensible(source.WaveFormat.SampleRate, 32, source.WaveFormat.Channels);
        }

        public void StartRecording()
        {
            if (thread != null) { throw new InvalidOperationException("Previous recording still in progress"); }
            stopping = false;
            thread = new Thread(Run) { IsBackground = true, Name = "Loopback stand-in" };
            thread.Start();
        }

        public void StopRecording()
        {
            stopping = true;
        }

        public void Dispose()
        {
            StopRecording();
            if (thread != null && thread != Thread.CurrentThread) { thread.Join(); }
            thread = null;
            file?.Dispose();
        }

        private void Run()
        {
            Exception error = null;
            try
            {
                int rate = WaveFormat.SampleRate;
                int channels = WaveFormat.Channels;
                float[] block = new float[rate / 10 * channels];
                byte[] bytes = new byte[block.Length * 4];
                Stopwatch clock = Stopwatch.StartNew();
                long delivered = 0;
                while (!stopping)
                {
                    Thread.Sleep(10);
                    int count = (int)Math.Min((long)(clock.Elapsed.TotalSeconds * rate) - delivered, rate / 10) * channels;
                    if (count <= 0) { continue; }
                    int read = 0;
                    int got = 1;
                    while (source != null && read < count && got > 0)
                    {
                        got = source.Read(block, read, count - read);
                        read += got;
                    }
                    Array.Clear(block, read, count - read);
                    Buffer.BlockCopy(block, 0, bytes, 0, count * 4);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, count * 4));
                    delivered += count / channels;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture()
            : base(Environment.GetEnvironmentVariable("GUADIAN_LOOPBACK_WAV"))
        {
        }
    }
}
