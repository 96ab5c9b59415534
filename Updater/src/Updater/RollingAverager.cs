using System;

namespace Updater
{
    /// <summary>
    /// Counts the seconds of audio added since the last Reset and keeps the latest 16 s of samples
    /// for alignment tails. Add runs on the capture thread, Seconds and Snapshot on the UI thread.
    /// </summary>
    internal sealed class RollingAverager
    {
        private const int KeptSeconds = 16;
        private readonly object sync = new object();
        private float[] ring;
        private int position;
        private int kept;
        private int rate;
        private double seconds;

        /// <summary>
        /// A new rate drops the kept samples, since a tail cannot mix two rates.
        /// </summary>
        public void Add(float[] samples, int count, int rate)
        {
            lock (sync)
            {
                if (ring == null || this.rate != rate)
                {
                    this.rate = rate;
                    ring = new float[rate * KeptSeconds];
                    position = kept = 0;
                }
                seconds += (double)count / rate;
                // Only the last ring length of a long buffer can survive.
                int offset = Math.Max(0, count - ring.Length);
                while (offset < count)
                {
                    int length = Math.Min(ring.Length - position, count - offset);
                    Array.Copy(samples, offset, ring, position, length);
                    offset += length;
                    position = (position + length) % ring.Length;
                    kept = Math.Min(ring.Length, kept + length);
                }
            }
        }

        public double Seconds()
        {
            lock (sync) { return seconds; }
        }

        public void Reset()
        {
            lock (sync) { seconds = 0; position = kept = 0; }
        }

        /// <summary>
        /// Null before any sample is kept.
        /// </summary>
        public SampleSnapshot Snapshot()
        {
            lock (sync)
            {
                if (kept == 0) { return null; }
                float[] copy = new float[kept];
                int start = (position - kept + ring.Length) % ring.Length;
                int first = Math.Min(kept, ring.Length - start);
                Array.Copy(ring, start, copy, 0, first);
                Array.Copy(ring, 0, copy, first, kept - first);
                return new SampleSnapshot { Samples = copy, SampleRate = rate, Seconds = seconds };
            }
        }
    }
}
