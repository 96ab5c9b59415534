using System;
using App.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Updater
{
    /// <summary>
    /// Loopback capture of the default output device (what the system is playing). Each buffer the
    /// device delivers is mixed down to mono float samples and handed to push with its sample rate,
    /// on the capture thread. A capture that stops with an error reports its message to onError; a
    /// buffer whose format differs from the previous one calls onReset before it is pushed.
    /// </summary>
    internal sealed class AudioCapture : IDisposable
    {
        private readonly Action<float[], int, int> push;
        private readonly Action<string> onError;
        private readonly Action onReset;
        private readonly object sync = new object();
        private WasapiLoopbackCapture capture;
        private WaveFormat lastFormat;
        private float[] samples = new float[0];

        internal AudioCapture(Action<float[], int, int> push, Action<string> onError, Action onReset)
        {
            this.push = push;
            this.onError = onError;
            this.onReset = onReset;
        }

        /// <summary>
        /// The current track's app id; unused, since the loopback capture hears the whole device.
        /// </summary>
        internal void SetSource(string source)
        {
        }

        /// <summary>
        /// Opens the default output device for loopback and starts capturing. Throws when there is
        /// no device, its format cannot be converted, or it does not start.
        /// </summary>
        internal void Start()
        {
            WasapiLoopbackCapture device = new WasapiLoopbackCapture();
            try
            {
                // An unsupported format throws here rather than on the capture thread.
                ToMono(device.WaveFormat, new byte[0], 0, samples);
                device.DataAvailable += OnDataAvailable;
                device.RecordingStopped += OnRecordingStopped;
                device.StartRecording();
            }
            catch
            {
                device.Dispose();
                throw;
            }
            capture = device;
        }

        /// <summary>
        /// Forgets the last buffer's format: the caller resets recognition itself, so the next
        /// buffer does not count as a format change.
        /// </summary>
        internal void ForgetFormat()
        {
            lock (sync) { lastFormat = null; }
        }

        public void Dispose()
        {
            WasapiLoopbackCapture device = capture;
            capture = null;
            if (device == null) { return; }
            device.DataAvailable -= OnDataAvailable;
            device.RecordingStopped -= OnRecordingStopped;
            device.Dispose();
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            WaveFormat format = ((WasapiCapture)sender).WaveFormat;
            bool changed;
            lock (sync)
            {
                changed = lastFormat != null && !lastFormat.Equals(format);
                lastFormat = format;
            }
            if (changed) { onReset(); }
            int needed = e.BytesRecorded / Math.Max(1, format.BlockAlign);
            if (samples.Length < needed) { samples = new float[needed]; }
            int count = ToMono(format, e.Buffer, e.BytesRecorded, samples);
            if (count > 0) { push(samples, count, format.SampleRate); }
        }

        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            if (e.Exception != null) { onError(e.Exception.Message); }
        }

        /// <summary>
        /// Converts the whole frames in the first bytes of buffer into output, averaging the
        /// channels of each frame. 32-bit IEEE float passes as it is; 16-, 24- and 32-bit PCM is
        /// scaled to -1..1 (a 16-bit 16384 gives 0.5). Extensible formats are read by their sub
        /// format. Returns the number of mono samples; throws NotSupportedException for any other
        /// format.
        /// </summary>
        internal static int ToMono(WaveFormat format, byte[] buffer, int bytes, float[] output)
        {
            WaveFormat standard = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
            int bits = standard.BitsPerSample;
            bool isFloat = standard.Encoding == WaveFormatEncoding.IeeeFloat && bits == 32;
            if (!isFloat && (standard.Encoding != WaveFormatEncoding.Pcm || (bits != 16 && bits != 24 && bits != 32)))
            {
                throw new NotSupportedException(StringTable.LazyString332());
            }
            int width = bits / 8;
            int channels = Math.Max(1, standard.Channels);
            int frames = Math.Min(bytes / (width * channels), output.Length);
            int offset = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0f;
                for (int channel = 0; channel < channels; channel++, offset += width)
                {
                    if (isFloat) { sum += BitConverter.ToSingle(buffer, offset); }
                    else if (bits == 16) { sum += BitConverter.ToInt16(buffer, offset) / 32768f; }
                    else if (bits == 24) { sum += (buffer[offset] | buffer[offset + 1] << 8 | (sbyte)buffer[offset + 2] << 16) / 8388608f; }
                    else { sum += BitConverter.ToInt32(buffer, offset) / 2147483648f; }
                }
                output[frame] = sum / channels;
            }
            return frames;
        }
    }
}
