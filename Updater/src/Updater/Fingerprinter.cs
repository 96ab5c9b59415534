using System;

namespace Updater
{
    /// <summary>
    /// Works out the musical key of all audio fed so far. Feed() decimates the samples to 11-12 kHz
    /// and, every 4,096 decimated samples, takes an 8,192-point spectrum, keeps its peaks between
    /// 55 Hz and 1,760 Hz and adds them, normalized per block, to a 12-bin pitch-class profile. ReadKey()
    /// correlates that profile with the 24 rotated major and minor key profiles (Temperley's
    /// Kostka-Payne weights). Feed() runs under AudioSampler's lock while ReadKey() may run on the thread
    /// pool, so both take sync.
    /// </summary>
    internal sealed class Fingerprinter
    {
        private static readonly double[] MajorProfile = { 5.0, 2.0, 3.5, 2.0, 4.5, 4.0, 2.0, 4.5, 2.0, 3.5, 1.5, 4.0 };
        private static readonly double[] MinorProfile = { 5.0, 2.0, 3.5, 4.5, 2.0, 4.0, 2.0, 4.5, 3.5, 2.0, 1.5, 4.0 };
        private const int BlockSize = 8192;
        private const int Hop = 4096;
        private readonly object sync = new object();
        private readonly int sampleRate;
        private readonly int decimation;
        private readonly int[] pitchOfBin = new int[BlockSize / 2];
        private readonly double[] window = new double[BlockSize];
        private readonly double[] block = new double[BlockSize];
        private readonly double[] real = new double[BlockSize];
        private readonly double[] imaginary = new double[BlockSize];
        private readonly double[] magnitude = new double[BlockSize / 2];
        private readonly double[] chroma = new double[12];
        private int blockPosition;
        private double decimationSum;
        private int decimationCount;
        private long samplesFed;
        private int blocks;

        public Fingerprinter(int sampleRate)
        {
            this.sampleRate = sampleRate;
            decimation = Math.Max(1, sampleRate / 11025);
            double rate = sampleRate / (double)decimation;
            for (int i = 0; i < BlockSize; i++) { window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (BlockSize - 1)); }
            for (int bin = 0; bin < pitchOfBin.Length; bin++)
            {
                double frequency = bin * rate / BlockSize;
                pitchOfBin[bin] = frequency < 55 || frequency > 1760 ? -1 : ((int)Math.Round(69 + 12 * Math.Log(frequency / 440, 2)) % 12 + 12) % 12;
            }
        }

        /// <summary>
        /// Feeds the first count samples (mono, at the constructor's rate).
        /// </summary>
        public void Feed(float[] samples, int count)
        {
            lock (sync)
            {
                samplesFed += count;
                for (int i = 0; i < count; i++)
                {
                    decimationSum += samples[i];
                    if (++decimationCount < decimation) { continue; }
                    block[blockPosition++] = decimationSum / decimation;
                    decimationSum = 0;
                    decimationCount = 0;
                    if (blockPosition < BlockSize) { continue; }
                    AnalyzeBlock();
                    Array.Copy(block, Hop, block, 0, BlockSize - Hop);
                    blockPosition = BlockSize - Hop;
                }
            }
        }

        /// <summary>
        /// Adds one block's spectral peaks to the profile; blocks quieter than the sampler's
        /// audibility level (0.002) are skipped.
        /// </summary>
        private void AnalyzeBlock()
        {
            double energy = 0;
            for (int i = 0; i < BlockSize; i++)
            {
                energy += block[i] * block[i];
                real[i] = block[i] * window[i];
                imaginary[i] = 0;
            }
            if (Math.Sqrt(energy / BlockSize) < 0.002) { return; }
            Transform();
            for (int bin = 0; bin < magnitude.Length; bin++) { magnitude[bin] = Math.Sqrt(real[bin] * real[bin] + imaginary[bin] * imaginary[bin]); }
            double[] profile = new double[12];
            double total = 0;
            for (int bin = 1; bin < magnitude.Length - 1; bin++)
            {
                if (pitchOfBin[bin] < 0 || magnitude[bin] <= magnitude[bin - 1] || magnitude[bin] < magnitude[bin + 1]) { continue; }
                profile[pitchOfBin[bin]] += magnitude[bin];
                total += magnitude[bin];
            }
            if (total <= 0) { return; }
            for (int pitch = 0; pitch < 12; pitch++) { chroma[pitch] += profile[pitch] / total; }
            blocks++;
        }

        /// <summary>
        /// In-place radix-2 FFT of real and imaginary.
        /// </summary>
        private void Transform()
        {
            for (int i = 1, j = 0; i < BlockSize; i++)
            {
                int bit = BlockSize >> 1;
                for (; (j & bit) != 0; bit >>= 1) { j ^= bit; }
                j |= bit;
                if (i < j)
                {
                    double swap = real[i]; real[i] = real[j]; real[j] = swap;
                    swap = imaginary[i]; imaginary[i] = imaginary[j]; imaginary[j] = swap;
                }
            }
            for (int size = 2; size <= BlockSize; size <<= 1)
            {
                double angle = -2 * Math.PI / size;
                for (int k = 0; k < size / 2; k++)
                {
                    double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                    for (int start = k; start < BlockSize; start += size)
                    {
                        int odd = start + size / 2;
                        double tr = wr * real[odd] - wi * imaginary[odd];
                        double ti = wr * imaginary[odd] + wi * real[odd];
                        real[odd] = real[start] - tr;
                        imaginary[odd] = imaginary[start] - ti;
                        real[start] += tr;
                        imaginary[start] += ti;
                    }
                }
            }
        }

        /// <summary>
        /// Key reading of everything fed so far. Confidence is the best key correlation, scaled down
        /// when the profile is nearly flat (noise, speech); without an audible block there is no
        /// key and the confidence is 0.
        /// </summary>
        public ChordEvidence ReadKey()
        {
            double[] profile = new double[12];
            int count;
            long fed;
            lock (sync)
            {
                Array.Copy(chroma, profile, 12);
                count = blocks;
                fed = samplesFed;
            }
            ChordEvidence evidence = new ChordEvidence { Duration = fed / (double)sampleRate, AudibleBlocks = count };
            if (count == 0) { return evidence; }
            double mean = 0, deviation = 0;
            for (int pitch = 0; pitch < 12; pitch++) { mean += profile[pitch] / 12; }
            for (int pitch = 0; pitch < 12; pitch++) { deviation += (profile[pitch] - mean) * (profile[pitch] - mean) / 12; }
            double contrast = mean > 0 ? Math.Sqrt(deviation) / mean : 0;
            int best = -1;
            double bestScore = double.NegativeInfinity, secondScore = double.NegativeInfinity;
            for (int key = 0; key < 24; key++)
            {
                double score = Correlate(profile, key < 12 ? MajorProfile : MinorProfile, key % 12);
                if (score > bestScore) { secondScore = bestScore; bestScore = score; best = key; }
                else if (score > secondScore) { secondScore = score; }
            }
            if (bestScore <= 0) { return evidence; }
            CaptionInfo note = PlaybackController.CreateNote(best);
            evidence.Primary = note.Primary;
            evidence.PrimaryLabel = note.PrimaryLabel;
            evidence.Confidence = Math.Max(0, Math.Min(1, bestScore * Math.Min(1, contrast / 0.4)));
            evidence.Clarity = bestScore - secondScore;
            evidence.RunnerUpRatio = Math.Max(0, secondScore) / bestScore;
            return evidence;
        }

        /// <summary>
        /// Pearson correlation of the profile with a key profile rotated to the given tonic.
        /// </summary>
        private static double Correlate(double[] profile, double[] keyProfile, int tonic)
        {
            double meanA = 0, meanB = 0;
            for (int pitch = 0; pitch < 12; pitch++) { meanA += profile[pitch] / 12; meanB += keyProfile[pitch] / 12; }
            double product = 0, squareA = 0, squareB = 0;
            for (int pitch = 0; pitch < 12; pitch++)
            {
                double a = profile[pitch] - meanA, b = keyProfile[(pitch - tonic + 12) % 12] - meanB;
                product += a * b;
                squareA += a * a;
                squareB += b * b;
            }
            return squareA <= 0 ? double.NaN : product / Math.Sqrt(squareA * squareB);
        }
    }
}
