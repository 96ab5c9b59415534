/*
 * Estimates the current chord from mono audio. Each AddSamples call must supply one second of
 * samples, and frameCount doubles as the elapsed time in seconds. That call cuts overlapping
 * windows from the audio and turns each into a 24-value low/high-band chroma frame through a
 * Hann-windowed FFT. It then scores the last 3 and 8 seconds with an embedded-weight network and
 * updates peak and key statistics. DetectChordChange reads those statistics, so it is meaningful
 * only after AddSamples. It must be called once per AddSamples call with the caller's current
 * chord for its confirmation counters to build up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Text;

namespace Updater
{
	internal sealed class ChordRecognizer
	{
		private const int HiddenUnits = 48;

		/// <summary>
		/// Input samples per second; AddSamples requires exactly this many samples per call.
		/// </summary>
		private readonly int sampleRate;

		/// <summary>
		/// Input samples averaged into one analysed sample, keeping the effective rate near 11025
		/// Hz or above; for 44100 Hz this is 4.
		/// </summary>
		private readonly int decimation;

		/// <summary>
		/// Counted in decimated samples: 0.32 s of audio. At 44100 Hz this is 3528, with a hop of
		/// 1764.
		/// </summary>
		private readonly int windowLength;

		private readonly int hopLength;

		/// <summary>
		/// Smallest power of two at least twice windowLength, so each frame is zero-padded. Window
		/// 3528 gives 8192.
		/// </summary>
		private readonly int fftSize;

		private readonly double[] window;

		private readonly double[] twiddleReal;

		private readonly double[] twiddleImag;

		private readonly double[] fftReal;

		private readonly double[] fftImag;

		private readonly int[] bitReverse;

		/// <summary>
		/// FFT bins for MIDI notes 28 to 89 (index plus 28). lowerBins and upperBins hold the bins
		/// a semitone below and above.
		/// </summary>
		private readonly int[] noteBins = new int[62];

		private readonly int[] lowerBins = new int[62];

		private readonly int[] upperBins = new int[62];

		/// <summary>
		/// Flat parameter array: 48x48 input weights, 48 hidden biases from 2304, 48x4 output
		/// weights from 2352 and output biases from 2544, 2548 in all.
		/// </summary>
		private static readonly float[] weights = LoadWeights();

		private static readonly int[] MajorScale = new int[7] { 0, 2, 4, 5, 7, 9, 11 };

		/// <summary>
		/// Input samples already consumed by earlier calls, so frame times stay absolute across
		/// calls.
		/// </summary>
		private long consumedSamples;

		private readonly List<ChromaFrame> frames = new List<ChromaFrame>();

		/// <summary>
		/// Tail of the last call that was too short for another full window; it is prepended to the
		/// next call.
		/// </summary>
		private float[] pendingSamples = new float[0];

		private int lastCandidate = -1;

		/// <summary>
		/// Share of recent chroma energy falling on each key's major scale, 0.35 from the low band
		/// plus 0.65 from the high band.
		/// </summary>
		private double[] keyProfile = new double[12];

		/// <summary>
		/// Starts at -2 so it differs from any chord argument, including -1, on the first call.
		/// </summary>
		private int lastChord = -2;

		private int lastCall = -1;

		private int trackedRoot = -1;

		private int energeticFrameCount;

		private int fastConfirmCount;

		private int confirmCount;

		private int distinctPeakCount;

		private int frameCount;

		private int stableChord;

		private ChordScore recentScore;

		private ChordScore longScore;

		internal int GetFrameCount()
		{
			return frameCount;
		}

		private void SetFrameCount(int value)
		{
			frameCount = value;
		}

		internal int GetStableChord()
		{
			return stableChord;
		}

		private void SetStableChord(int value)
		{
			stableChord = value;
		}

		/// <summary>
		/// Frame.Time marks the window end, so subtracting 0.32 s gives its start. This keeps
		/// windows starting within the last 3 seconds; IsInLongWindow uses 8.
		/// </summary>
		private bool IsRecent(ChromaFrame frame)
		{
			return frame.Time >= Math.Max(0, GetFrameCount() - 3) + 0.32 - 1E-07;
		}

		private bool IsInLongWindow(ChromaFrame frame)
		{
			return frame.Time >= Math.Max(0, GetFrameCount() - 8) + 0.32 - 1E-07;
		}

		/// <summary>
		/// Frames ending more than 7 seconds ago cannot enter the 8-second window again.
		/// </summary>
		private bool IsExpired(ChromaFrame frame)
		{
			return frame.Time < GetFrameCount() + 1.0 - 8.0;
		}

		/// <summary>
		/// Bins above Nyquist, which upper neighbours of high notes can reach at low rates, read as
		/// silence.
		/// </summary>
		private double Magnitude(int bin)
		{
			if (bin <= fftSize / 2)
			{
				return Math.Sqrt(fftReal[bin] * fftReal[bin] + fftImag[bin] * fftImag[bin]);
			}
			return 0.0;
		}

		/// <summary>
		/// Returns the chord to switch to (0-11 major, 12-23 minor) or -1. Counters carry over only
		/// between consecutive calls with the same chord argument. Timing rules use seconds since
		/// lastChangeTime.
		/// </summary>
		internal int DetectChordChange(int chord, double lastChangeTime)
		{
			if (lastCall != GetFrameCount() - 1 || lastChord != chord)
			{
				ResetConfirmation();
			}
			lastCall = GetFrameCount();
			lastChord = chord;
			int current = ToPitchClass(chord);
			int candidate = recentScore.Root;
			// Needs a different root, at least four distinct peak pitch classes and three
			// energetic recent frames.
			if (candidate == current || distinctPeakCount < 4 || energeticFrameCount < 3)
			{
				ResetConfirmation();
				return -1;
			}
			if (candidate != trackedRoot)
			{
				ResetConfirmation();
				trackedRoot = candidate;
			}
			// With no current chord, recent and long scores must agree confidently on two
			// consecutive calls.
			if (chord < 0)
			{
				if (recentScore.IsConfident(0.52, 0.12, 0.22) && longScore.Root == candidate && longScore.IsConfident(0.48, 0.1, 0.25))
				{
					confirmCount++;
					if (confirmCount >= 2 && GetFrameCount() >= 2)
					{
						return recentScore.Chord;
					}
				}
				else
				{
					ResetConfirmation();
				}
				return -1;
			}
			double elapsed = GetFrameCount() - lastChangeTime;
			// newNotes counts pitches in the current major scale that the candidate lacks. From 0
			// (C) to 7 (G) only F is lost, so newNotes is 1.
			double keyGain = keyProfile[candidate] - keyProfile[current];
			int newNotes = 0;
			for (int pitch = 0; pitch < 12; pitch++)
			{
				if (InScale(current, pitch) && !InScale(candidate, pitch))
				{
					newNotes++;
				}
			}
			bool fastEvidence = elapsed <= 8.0 && newNotes == 1 && keyGain >= 0.085 && recentScore.IsConfident(0.82, 0.42, 0.08);
			bool confirmed = longScore.Root == candidate && longScore.IsConfident(0.5, 0.1, 0.24) && keyGain >= ((newNotes == 1) ? 0.018 : 0.04) && recentScore.IsConfident(0.61, 0.18, 0.17);
			fastConfirmCount = (fastEvidence ? (fastConfirmCount + 1) : 0);
			confirmCount = (confirmed ? (confirmCount + 1) : 0);
			// The fast path needs three consecutive fast-evidence calls and at least 3 s since the
			// last change.
			if (fastConfirmCount >= 3 && elapsed >= 3.0)
			{
				return recentScore.Chord;
			}
			// More distant keys need more confirmations: 2, 3 or 4 calls, and at least 3 s, or 5 s
			// unless newNotes is 1.
			int required = ((newNotes == 1) ? 2 : ((newNotes < 4) ? 3 : 4));
			if (confirmCount < required || !(elapsed >= ((newNotes != 1) ? 5 : 3)))
			{
				return -1;
			}
			return recentScore.Chord;
		}

		internal ChordRecognizer(int rate)
		{
			if (rate < 4000)
			{
				throw new ArgumentOutOfRangeException(StringTable.LazyString120());
			}
			SetStableChord(-1);
			sampleRate = rate;
			decimation = Math.Max(1, sampleRate / 11025);
			double effectiveRate = (double)sampleRate / decimation;
			windowLength = (int)Math.Round(0.32 * effectiveRate);
			hopLength = (int)Math.Round(0.16 * effectiveRate);
			fftSize = 1;
			// Doubles until the zero-padded frame fits twice the window.
			while (fftSize < 2 * windowLength)
			{
				fftSize *= 2;
			}
			window = new double[windowLength];
			twiddleReal = new double[fftSize / 2];
			twiddleImag = new double[fftSize / 2];
			bitReverse = new int[fftSize];
			fftReal = new double[fftSize];
			fftImag = new double[fftSize];
			for (int i = 0; i < windowLength; i++)
			{
				window[i] = 0.5 - 0.5 * Math.Cos(Math.PI * 2.0 * i / (windowLength - 1));
			}
			for (int i = 0; i < twiddleReal.Length; i++)
			{
				twiddleReal[i] = Math.Cos(Math.PI * 2.0 * i / fftSize);
				twiddleImag[i] = 0.0 - Math.Sin(Math.PI * 2.0 * i / fftSize);
			}
			for (int i = 1; i < fftSize; i++)
			{
				// Builds each bit reversal from the value for i>>1, moving the low bit of i to the
				// top position.
				bitReverse[i] = bitReverse[i >> 1] >> 1 | ((i & 1) * (fftSize / 2));
			}
			for (int note = 0; note < noteBins.Length; note++)
			{
				// Note frequency times fftSize over the effective rate gives the bin: MIDI 69, 440
				// Hz, at 8192 and 11025 Hz lands on 327.
				double bin = 440.0 * Math.Pow(2.0, (note + 28 - 69) / 12.0) * fftSize / effectiveRate;
				noteBins[note] = (int)Math.Round(bin);
				lowerBins[note] = (int)Math.Round(bin * Math.Pow(2.0, -1.0 / 12.0));
				upperBins[note] = (int)Math.Round(bin * Math.Pow(2.0, 1.0 / 12.0));
			}
		}

		private ChromaFrame AnalyzeFrame(float[] samples, int offset)
		{
			Array.Clear(fftReal, 0, fftSize);
			Array.Clear(fftImag, 0, fftSize);
			for (int i = 0; i < windowLength; i++)
			{
				float sum = 0f;
				for (int j = 0; j < decimation; j++)
				{
					// A box average of decimation consecutive samples, then windowed and stored in
					// bit-reversed order for the in-place radix-2 passes that follow.
					sum += samples[offset + i * decimation + j];
				}
				fftReal[bitReverse[i]] = (double)sum / decimation * window[i];
			}
			for (int size = 2; size <= fftSize; size *= 2)
			{
				int half = size / 2;
				int step = fftSize / size;
				int start = 0;
				while (start < fftSize)
				{
					for (int k = 0; k < half; k++)
					{
						int even = start + k;
						int odd = even + half;
						int twiddle = k * step;
						double re = fftReal[odd] * twiddleReal[twiddle] - fftImag[odd] * twiddleImag[twiddle];
						double im = fftReal[odd] * twiddleImag[twiddle] + fftImag[odd] * twiddleReal[twiddle];
						fftReal[odd] = fftReal[even] - re;
						fftImag[odd] = fftImag[even] - im;
						fftReal[even] += re;
						fftImag[even] += im;
					}
					start += size;
				}
			}
			ChromaFrame frame = new ChromaFrame();
			frame.Time = (double)(consumedSamples + offset + (long)windowLength * decimation) / sampleRate;
			frame.Chroma = new float[24];
			for (int note = 0; note < noteBins.Length; note++)
			{
				int midi = note + 28;
				int pitchClass = midi % 12;
				// Peak height above the mean of its semitone neighbours, clamped at zero and
				// square-rooted, so broadband energy counts little.
				float level = (float)Math.Sqrt(Math.Max(0.0, Magnitude(noteBins[note]) - 0.5 * (Magnitude(lowerBins[note]) + Magnitude(upperBins[note]))));
				// Notes below MIDI 56 feed indices 0-11 and notes from 53 feed 12-23, so MIDI
				// 53-55 feed both bands.
				if (midi < 56)
				{
					frame.Chroma[pitchClass] += level;
				}
				if (midi >= 53)
				{
					frame.Chroma[12 + pitchClass] += level;
				}
			}
			for (int i = 0; i < 24; i++)
			{
				frame.Energy += frame.Chroma[i];
			}
			return frame;
		}

		private ChordScore Classify(List<ChromaFrame> selection)
		{
			double[] input = new double[48];
			foreach (ChromaFrame frame in selection)
			{
				for (int i = 0; i < 24; i++)
				{
					input[i] += frame.Chroma[i];
					// The second 24 inputs repeat the chroma for frames ending in the last 2
					// seconds.
					if (frame.Time > GetFrameCount() - 2)
					{
						input[24 + i] += frame.Chroma[i];
					}
				}
			}
			for (int block = 0; block < 48; block += 12)
			{
				double total = 0.0;
				for (int j = 0; j < 12; j++)
				{
					total += input[block + j];
				}
				for (int j = 0; j < 12; j++)
				{
					// Each 12-value block is scaled to sum 6; a silent block becomes all zeros.
					input[block + j] = ((total > 1E-06) ? (input[block + j] * 6.0 / total) : 0.0);
				}
			}
			float[] probabilities = new float[25];
			float[] hiddenSum = new float[HiddenUnits];
			int outputWeights = 2352;
			int outputBias = 2544;
			// One shared network is applied to each of the 12 pitch rotations. Rotation s gives
			// the major score at index s and the minor score at 12+s. The no-chord score uses
			// hidden activations averaged over all rotations.
			for (int shift = 0; shift < 12; shift++)
			{
				float[] hidden = new float[HiddenUnits];
				for (int j = 0; j < 48; j++)
				{
					float value = (float)input[j - j % 12 + (j % 12 + shift) % 12];
					for (int k = 0; k < HiddenUnits; k++)
					{
						hidden[k] += value * weights[j * HiddenUnits + k];
					}
				}
				for (int k = 0; k < HiddenUnits; k++)
				{
					float activation = (float)Math.Tanh(hidden[k] + weights[2304 + k]);
					hiddenSum[k] += activation;
					probabilities[shift] += activation * weights[outputWeights + k * 4];
					probabilities[12 + shift] += activation * weights[outputWeights + k * 4 + 1];
				}
				probabilities[shift] += weights[outputBias];
				probabilities[12 + shift] += weights[outputBias + 1];
			}
			for (int k = 0; k < HiddenUnits; k++)
			{
				probabilities[24] += hiddenSum[k] / 12f * weights[outputWeights + 4 * k + 2];
			}
			probabilities[24] += weights[outputBias + 2];
			float max = probabilities[0];
			foreach (float value in probabilities)
			{
				max = Math.Max(max, value);
			}
			float sum = 0f;
			for (int i = 0; i < 25; i++)
			{
				// Subtracting the maximum before exponentiating keeps the softmax from
				// overflowing.
				probabilities[i] = (float)Math.Exp(probabilities[i] - max);
				sum += probabilities[i];
			}
			for (int i = 0; i < 25; i++)
			{
				probabilities[i] /= sum;
			}
			ChordScore score = new ChordScore();
			score.Score = -1.0;
			score.NoChordProbability = probabilities[24];
			double runnerUp = score.NoChordProbability;
			for (int root = 0; root < 12; root++)
			{
				// Each root is paired with its relative minor; root 0 pairs with index 21. The
				// best pair's sum is the Score. Margin is its lead over the next pair or the
				// no-chord probability, whichever is larger.
				int minor = 12 + (root + 9) % 12;
				float combined = probabilities[root] + probabilities[minor];
				if (combined > score.Score)
				{
					runnerUp = Math.Max(runnerUp, score.Score);
					score.Score = combined;
					score.Root = root;
					score.Chord = ((probabilities[root] >= probabilities[minor]) ? root : minor);
					score.ChordProbability = probabilities[score.Chord];
				}
				else
				{
					runnerUp = Math.Max(runnerUp, combined);
				}
			}
			score.Margin = score.Score - runnerUp;
			return score;
		}

		private void ResetConfirmation()
		{
			trackedRoot = -1;
			confirmCount = (fastConfirmCount = 0);
		}

		private static List<ChromaFrame> KeepEnergetic(List<ChromaFrame> selection)
		{
			// Keeps frames above 4% of the selection's peak energy, with a floor of 0.001 that
			// also applies to empty selections.
			FrameFilter filter = new FrameFilter();
			filter.MaxEnergy = 0.0;
			foreach (ChromaFrame frame in selection)
			{
				filter.MaxEnergy = Math.Max(filter.MaxEnergy, frame.Energy);
			}
			return selection.FindAll(filter.IsEnergetic);
		}

		private static float[] LoadWeights()
		{
			using (Stream stream = typeof(ChordRecognizer).Assembly.GetManifestResourceStream(StringTable.mm()))
			{
				if (stream == null)
				{
					throw new InvalidDataException(StringTable.mN());
				}
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// The header must match before exactly 2548 floats are read, and the stream
					// must end right after them.
					if (reader.ReadUInt32() != 827540551u || reader.ReadInt32() != 49 || reader.ReadInt32() != HiddenUnits)
					{
						throw new InvalidDataException(StringTable.mn());
					}
					float[] values = new float[2548];
					for (int i = 0; i < values.Length; i++)
					{
						values[i] = reader.ReadSingle();
					}
					if (stream.Position != stream.Length)
					{
						throw new InvalidDataException(StringTable.mO());
					}
					return values;
				}
			}
		}

		internal void AddSamples(float[] samples)
		{
			// One second per call keeps frameCount equal to elapsed seconds.
			if (samples.Length != sampleRate)
			{
				throw new ArgumentException(StringTable.mo());
			}
			float[] buffer = new float[pendingSamples.Length + samples.Length];
			Array.Copy(pendingSamples, buffer, pendingSamples.Length);
			Array.Copy(samples, 0, buffer, pendingSamples.Length, samples.Length);
			int offset = 0;
			while (offset + windowLength * decimation <= buffer.Length)
			{
				frames.Add(AnalyzeFrame(buffer, offset));
				offset += hopLength * decimation;
			}
			pendingSamples = new float[buffer.Length - offset];
			Array.Copy(buffer, offset, pendingSamples, 0, pendingSamples.Length);
			consumedSamples += offset;
			SetFrameCount(GetFrameCount() + 1);
			SetStableChord(-1);
			// For the first 30 seconds all frames are classified. A stable chord is reported only
			// when two consecutive calls pick the same confident root. Every other call clears it
			// to -1.
			if (GetFrameCount() <= 30)
			{
				ChordScore opening = Classify(frames);
				int candidate = ((opening.IsConfident(0.8, 0.35, 0.1) && opening.ChordProbability >= 0.58 * opening.Score) ? opening.Root : (-1));
				if (candidate >= 0 && candidate == lastCandidate)
				{
					SetStableChord(opening.Chord);
				}
				lastCandidate = candidate;
			}
			List<ChromaFrame> recent = frames.FindAll(IsRecent);
			List<ChromaFrame> longWindow = frames.FindAll(IsInLongWindow);
			// Scores use every frame in each window; only the statistics below use the energetic
			// ones.
			recentScore = Classify(recent);
			longScore = Classify(longWindow);
			recent = KeepEnergetic(recent);
			longWindow = KeepEnergetic(longWindow);
			energeticFrameCount = recent.Count;
			bool[] peaks = new bool[12];
			foreach (ChromaFrame frame in longWindow)
			{
				for (int band = 0; band <= 12; band += 12)
				{
					int strongest = 0;
					for (int j = 1; j < 12; j++)
					{
						if (frame.Chroma[band + j] > frame.Chroma[band + strongest])
						{
							strongest = j;
						}
					}
					// Each band's strongest pitch class in every energetic long-window frame
					// counts as a peak, unless it is practically silent.
					if (frame.Chroma[band + strongest] > 0.0001f)
					{
						peaks[strongest] = true;
					}
				}
			}
			distinctPeakCount = 0;
			foreach (bool peak in peaks)
			{
				if (peak)
				{
					distinctPeakCount++;
				}
			}
			Array.Clear(keyProfile, 0, 12);
			for (int band = 0; band <= 12; band += 12)
			{
				double[] totals = new double[12];
				double bandEnergy = 0.0;
				foreach (ChromaFrame frame in recent)
				{
					for (int j = 0; j < 12; j++)
					{
						totals[j] += frame.Chroma[band + j];
						bandEnergy += frame.Chroma[band + j];
					}
				}
				for (int key = 0; key < 12; key++)
				{
					foreach (int degree in MajorScale)
					{
						keyProfile[key] += ((band == 0) ? 0.35 : 0.65) * totals[(degree + key) % 12] / Math.Max(bandEnergy, 1E-09);
					}
				}
			}
			// Expired frames are dropped only after 30 seconds, because the opening classification
			// reads the whole history.
			if (GetFrameCount() >= 30)
			{
				frames.RemoveAll(IsExpired);
			}
		}

		private static bool InScale(int root, int pitch)
		{
			return Array.IndexOf(MajorScale, (pitch - root + 12) % 12) >= 0;
		}

		/// <summary>
		/// Folds a minor chord onto its relative major root, the same pairing Classify uses; 21
		/// maps to 0.
		/// </summary>
		internal static int ToPitchClass(int chord)
		{
			if (chord >= 0)
			{
				return (chord + ((chord >= 12) ? 3 : 0)) % 12;
			}
			return -1;
		}

		private sealed class ChromaFrame
		{
			public double Time;

			public float[] Chroma;

			public double Energy;
		}

		private sealed class ChordScore
		{
			internal int Root;

			internal int Chord;

			internal double Score;

			internal double Margin;

			internal double NoChordProbability;

			internal double ChordProbability;

			internal bool IsConfident(double minScore, double minMargin, double maxNoChord)
			{
				return Score >= minScore && Margin >= minMargin && NoChordProbability <= maxNoChord;
			}
		}

		private sealed class FrameFilter
		{
			public double MaxEnergy;

			public bool IsEnergetic(ChromaFrame frame)
			{
				return frame.Energy > Math.Max(0.001, MaxEnergy * 0.04);
			}
		}
	}
}
