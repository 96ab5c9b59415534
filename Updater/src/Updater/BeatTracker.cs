/*
 * Finds earlier stretches that the recent frames repeat, possibly rotated by a pitch shift, and
 * uses them to propose or veto chord changes. AddFrame turns each 36-value chroma frame into four
 * normalized 12-bin bands and stores them in a ring. It also keeps a running 25-frame similarity
 * sum for every lag from 60 to 1200 frames and every shift. After every fifth frame UpdateRepeat
 * picks the best lag and shift and confirms a repeat only across two consecutive checks.
 * ProcessSlot, called once per five-frame slot, records the slot's chord, then asks FindJump and
 * HasSupport whether to replace or suppress the fallback chord.
 */
using System;
using System.Runtime.CompilerServices;

namespace Updater {
    internal sealed class BeatTracker
    {
        /// <summary>
        /// One entry per five-frame slot; Index tells which slot currently occupies a ring
        /// position, and -1 marks an empty one.
        /// </summary>
        private struct BeatSlot
        {
            internal int Index;
            internal int Chord;
            internal double KeyTime;
            internal bool Strong;
        }

        private const int FramesPerSlot = 5;

        /// <summary>
        /// Number of recent frames summed into each similarity score and compared by
        /// AverageSimilarity.
        /// </summary>
        private const int WindowLength = 25;

        private const int MinLag = 60;

        private const int MaxLag = 1200;

        /// <summary>
        /// The deepest read, in HasSupport, reaches 1230 frames behind frameCount (lag 1200, a
        /// five-frame step back and the 25-frame window), which this ring still holds.
        /// </summary>
        private const int HistoryLength = 1231;

        /// <summary>
        /// One bin per lag and shift for lags 0..1200: 1201 times 12.
        /// </summary>
        private const int LagBinCount = 14412;

        /// <summary>
        /// Start of each 24-float band inside a 96-float frame: three chroma bands, then a change
        /// band.
        /// </summary>
        private const int FirstBandOffset = 0;

        private const int SecondBandOffset = 24;

        private const int ThirdBandOffset = 48;

        private const int DeltaOffset = 72;

        private int frameCount;

        /// <summary>
        /// The shift, match frame and candidate flag from the previous UpdateRepeat, five frames
        /// earlier, used to require a stable match.
        /// </summary>
        private int previousBestShift;

        private int previousMatchFrame;

        /// <summary>
        /// frameCount minus the best lag, in the same frame numbering that AverageSimilarity uses.
        /// </summary>
        private int matchFrame;

        /// <summary>
        /// Guards so that a slot is stored only once and searched for a jump only once.
        /// </summary>
        private int lastStoredSlot = -1;

        private int bestShift;

        private int lastCheckedSlot = -1;

        /// <summary>
        /// Slot of the last accepted jump; it spaces jumps out and limits where later matches may
        /// come from.
        /// </summary>
        private int lastJumpSlot = -1;

        private bool wasCandidate;

        private bool repeatConfirmed;

        private readonly float[][] frames = new float[HistoryLength][];

        /// <summary>
        /// Each frame's 14412 scores, kept in a 25-entry ring so they can be subtracted again when
        /// the frame leaves the window.
        /// </summary>
        private readonly float[][] contributions = new float[WindowLength][];

        /// <summary>
        /// Running 25-frame sum of weighted band scores, indexed lag times 12 plus shift.
        /// </summary>
        private readonly double[] similarity = new double[LagBinCount];

        private readonly double[] bestScores = new double[12];

        private readonly int[] bestLags = new int[12];

        private readonly BeatSlot[] slots = new BeatSlot[248];

        /// <summary>
        /// Indexed by source root and shift; once a pair has produced an accepted jump, FindJump
        /// refuses it.
        /// </summary>
        private readonly bool[,] usedTransitions = new bool[12, 12];

        internal BeatTracker()
        {
            for (int frameIndex = 0; frameIndex < this.frames.Length; frameIndex++)
            {
                this.frames[frameIndex] = new float[96];
            }
            for (int windowIndex = 0; windowIndex < this.contributions.Length; windowIndex++)
            {
                this.contributions[windowIndex] = new float[LagBinCount];
            }
            for (int slotIndex = 0; slotIndex < this.slots.Length; slotIndex++)
            {
                this.slots[slotIndex].Index = -1;
            }
        }

        /// <summary>
        /// Values 0..11 map to themselves; values from 12 up add 3 before wrapping, so 14 gives 5
        /// and 21 gives 0.
        /// </summary>
        private static int ChordKey(int chord)
        {
            return (chord + ((chord >= 12) ? 3 : 0)) % 12;
        }

        /// <summary>
        /// Scales 12 values to unit length and writes them both at offset and at offset+12, so Dot
        /// at offset+shift reads the band rotated by shift without wrapping. A norm below minNorm
        /// zeroes the band; with minNorm 0 an all-zero band stays zero, since 0 times the 1E7 scale
        /// is 0.
        /// </summary>
        private static void Normalize(float[] values, int offset, double minNorm)
        {
            double sumOfSquares = 0.0;
            for (int i = 0; i < 12; i++)
            {
                sumOfSquares += values[offset + i] * values[offset + i];
            }
            double norm = Math.Sqrt(sumOfSquares);
            float scale = (norm < minNorm) ? 0f : ((float)(1.0 / Math.Max(1E-07, norm)));
            for (int j = 0; j < 12; j++)
            {
                float scaled = values[offset + j] * scale;
                values[offset + j] = (values[offset + 12 + j] = scaled);
            }
        }

        internal void AddFrame(double[] chroma)
        {
            int frame = this.frameCount;
            float[] features = this.frames[frame % HistoryLength];
            for (int band = 0; band < 3; band++)
            {
                // Input band b is chroma[12b..12b+11]; its mean is removed before it is normalized
                // into feature offset 24b.
                int inputOffset = band * 12;
                int featureOffset = band * 24;
                float mean = 0f;
                for (int j = 0; j < 12; j++)
                {
                    mean += (float)chroma[inputOffset + j];
                }
                mean /= 12f;
                for (int k = 0; k < 12; k++)
                {
                    features[featureOffset + k] = (float)chroma[inputOffset + k] - mean;
                }
                Normalize(features, featureOffset, 0.0);
            }
            // The third band is blended with a quarter of the second band and renormalized.
            for (int pitch = 0; pitch < 12; pitch++)
            {
                features[ThirdBandOffset + pitch] = 0.75f * features[ThirdBandOffset + pitch] + 0.25f * features[SecondBandOffset + pitch];
            }
            Normalize(features, ThirdBandOffset, 0.0);
            // The change band subtracts the third band from two frames back, or zero for the first
            // two frames. The 0.35 floor turns small changes into a zero vector.
            float[] previous = (frame >= 2) ? this.frames[(frame - 2) % HistoryLength] : null;
            for (int pitch = 0; pitch < 12; pitch++)
            {
                features[DeltaOffset + pitch] = features[ThirdBandOffset + pitch] - ((previous == null) ? 0f : previous[ThirdBandOffset + pitch]);
            }
            Normalize(features, DeltaOffset, 0.35);
            // Each bin gains this frame's score and loses the score written into the same
            // contribution row 25 frames ago, so it sums the last 25 frames; while a lag is new,
            // that row still holds zero. Lags beyond the current frame count are skipped.
            float[] contribution = this.contributions[frame % WindowLength];
            int maxLag = Math.Min(MaxLag, frame);
            for (int lag = MinLag; lag <= maxLag; lag++)
            {
                float[] past = this.frames[(frame - lag) % HistoryLength];
                int index = lag * 12;
                for (int shift = 0; shift < 12; shift++)
                {
                    // The weights sum to 1, so with unit or zero bands one frame scores at most 1
                    // and a full window at most 25.
                    float score = 0.28f * Dot(features, shift, past, FirstBandOffset) + 0.26f * Dot(features, SecondBandOffset + shift, past, SecondBandOffset) + 0.36f * Dot(features, ThirdBandOffset + shift, past, ThirdBandOffset) + 0.1f * Dot(features, DeltaOffset + shift, past, DeltaOffset);
                    this.similarity[index] += (double)score - (double)contribution[index];
                    contribution[index] = score;
                    index++;
                }
            }
            this.frameCount++;
            // UpdateRepeat runs exactly when frameCount is a multiple of five, the same moment
            // ProcessSlot accepts a slot.
            if (this.frameCount % FramesPerSlot == 0)
            {
                this.UpdateRepeat();
            }
        }

        /// <summary>
        /// A 12-term dot product; an offset into the doubled band rotates the left side.
        /// </summary>
        private static float Dot(float[] left, int leftOffset, float[] right, int rightOffset)
        {
            return left[leftOffset] * right[rightOffset] + left[leftOffset + 1] * right[rightOffset + 1] + left[leftOffset + 2] * right[rightOffset + 2] + left[leftOffset + 3] * right[rightOffset + 3] + left[leftOffset + 4] * right[rightOffset + 4] + left[leftOffset + 5] * right[rightOffset + 5] + left[leftOffset + 6] * right[rightOffset + 6] + left[leftOffset + 7] * right[rightOffset + 7] + left[leftOffset + 8] * right[rightOffset + 8] + left[leftOffset + 9] * right[rightOffset + 9] + left[leftOffset + 10] * right[rightOffset + 10] + left[leftOffset + 11] * right[rightOffset + 11];
        }

        /// <summary>
        /// Mean over the 25 frames just before currentFrame and pastFrame of one band's dot
        /// product, with the current side rotated by shift. pastFrame must be at least 25, or a
        /// ring index goes negative.
        /// </summary>
        private double AverageSimilarity(int currentFrame, int pastFrame, int offset, int shift)
        {
            double sum = 0.0;
            for (int i = 1; i <= WindowLength; i++)
            {
                sum += Dot(this.frames[(currentFrame - i) % HistoryLength], offset + shift, this.frames[(pastFrame - i) % HistoryLength], offset);
            }
            return sum / WindowLength;
        }

        /// <summary>
        /// Over the last 25 frames, skips frames whose band has squared length at most 0.25. It
        /// takes each remaining frame's strongest bin (lowest on ties) and returns how many bins
        /// were strongest in at least two frames; activeFrames counts the frames not skipped.
        /// </summary>
        private int CountPeaks(int offset, out int activeFrames)
        {
            activeFrames = 0;
            int[] counts = new int[12];
            for (int i = 1; i <= WindowLength; i++)
            {
                float[] features = this.frames[(this.frameCount - i) % HistoryLength];
                if (!(Dot(features, offset, features, offset) <= 0.25f))
                {
                    int peak = 0;
                    for (int j = 1; j < 12; j++)
                    {
                        if (features[offset + j] > features[offset + peak])
                        {
                            peak = j;
                        }
                    }
                    activeFrames++;
                    counts[peak]++;
                }
            }
            int peaks = 0;
            for (int k = 0; k < 12; k++)
            {
                if (counts[k] >= 2)
                {
                    peaks++;
                }
            }
            return peaks;
        }

        private void UpdateRepeat()
        {
            // Cleared first so that an early return leaves no stale confirmation.
            this.repeatConfirmed = false;
            // Only lags whose full 25-frame window is summed are searched, so nothing happens
            // before frameCount reaches 85.
            int maxLag = Math.Min(this.frameCount - WindowLength, MaxLag);
            if (maxLag < MinLag)
            {
                return;
            }
            for (int i = 0; i < 12; i++)
            {
                this.bestScores[i] = double.NegativeInfinity;
            }
            for (int lag = MinLag; lag <= maxLag; lag++)
            {
                for (int shift = 0; shift < 12; shift++)
                {
                    double score = this.similarity[lag * 12 + shift];
                    if (score > this.bestScores[shift])
                    {
                        this.bestScores[shift] = score;
                        this.bestLags[shift] = lag;
                    }
                }
            }
            // On equal scores the lowest shift wins.
            this.bestShift = 0;
            for (int shift = 1; shift < 12; shift++)
            {
                if (this.bestScores[shift] > this.bestScores[this.bestShift])
                {
                    this.bestShift = shift;
                }
            }
            this.matchFrame = this.frameCount - this.bestLags[this.bestShift];
            double runnerUp = double.NegativeInfinity;
            for (int shift = 0; shift < 12; shift++)
            {
                if (shift != this.bestShift)
                {
                    runnerUp = Math.Max(runnerUp, this.bestScores[shift]);
                }
            }
            // Sums are divided by 25 to give averages; a best sum of 13 gives a strength of 0.52.
            double strength = this.bestScores[this.bestShift] / WindowLength;
            double margin = (this.bestScores[this.bestShift] - runnerUp) / WindowLength;
            bool candidate = false;
            if (strength >= 0.48 && margin >= 0.055)
            {
                int activeFrames;
                int peaks = this.CountPeaks(ThirdBandOffset, out activeFrames);
                double blendedMatch = this.AverageSimilarity(this.frameCount, this.matchFrame, ThirdBandOffset, this.bestShift);
                candidate = (activeFrames >= 18 && peaks >= 3 && blendedMatch >= 0.43 && this.AverageSimilarity(this.frameCount, this.matchFrame, SecondBandOffset, this.bestShift) >= 0.36);
                // Confirmation needs a candidate at the previous check with the same shift and a
                // match frame that advanced by 0 to 10 (exactly 5 when the lag is unchanged). It
                // also needs a wider margin and first-band peaks, plus first-band and change-band
                // similarity.
                this.repeatConfirmed = (candidate && this.wasCandidate && this.previousBestShift == this.bestShift && Math.Abs(this.matchFrame - this.previousMatchFrame - 5) <= 5 && margin >= 0.075 && blendedMatch >= 0.5 && this.CountPeaks(FirstBandOffset, out activeFrames) >= 2 && this.AverageSimilarity(this.frameCount, this.matchFrame, FirstBandOffset, this.bestShift) >= 0.47 && this.AverageSimilarity(this.frameCount, this.matchFrame, DeltaOffset, this.bestShift) >= 0.13);
            }
            this.wasCandidate = candidate;
            this.previousBestShift = this.bestShift;
            this.previousMatchFrame = this.matchFrame;
        }

        /// <summary>
        /// Proposes the chord stored at the matched stretch transposed by bestShift, or -1;
        /// sourceRoot reports that chord's root for recording.
        /// </summary>
        private int FindJump(KeyTracker tracker, int slotIndex, int chord, out int sourceRoot)
        {
            sourceRoot = -1;
            if (slotIndex <= 45 || chord < 0 || !this.repeatConfirmed || this.bestShift == 0)
            {
                return -1;
            }
            int matchSlot = this.matchFrame / FramesPerSlot;
            // After a jump, the match must lie before that jump's slot and at least 20 slots must
            // have passed.
            if (this.lastJumpSlot >= 0 && (matchSlot >= this.lastJumpSlot || slotIndex - this.lastJumpSlot < 20))
            {
                return -1;
            }
            // The Index check detects ring entries that a later slot has overwritten.
            BeatSlot matched = this.slots[matchSlot % this.slots.Length];
            if (matched.Index != matchSlot || matched.Chord < 0)
            {
                return -1;
            }
            sourceRoot = ChordKey(matched.Chord);
            if (this.usedTransitions[sourceRoot, this.bestShift])
            {
                return -1;
            }
            int strongCount = 0;
            // matchFrame is at least 25, since lags stop at frameCount minus 25, so i never goes
            // negative. The six slots ending at the match must all hold chords with the source
            // root and key times no later than matchSlot minus 5.
            for (int i = matchSlot - 5; i <= matchSlot; i++)
            {
                BeatSlot slot = this.slots[i % this.slots.Length];
                if (slot.Index != i || slot.Chord < 0 || ChordKey(slot.Chord) != sourceRoot || slot.KeyTime > matchSlot - 5)
                {
                    return -1;
                }
                if (slot.Strong)
                {
                    strongCount++;
                }
            }
            int targetRoot = (sourceRoot + this.bestShift) % 12;
            int currentRoot = ChordKey(chord);
            // At least two of those slots must be strong, the target must differ from the current
            // root, and the tracker must accept the change.
            if (strongCount < 2 || targetRoot == currentRoot || !tracker.ConfirmsKeyChange(currentRoot, targetRoot))
            {
                return -1;
            }
            // Keeps the chord in its 0..11 or 12..23 range: matched chord 14 (root 5) with shift 3
            // gives 17, whose root is 8 = 5 + 3.
            return (matched.Chord + this.bestShift) % 12 + ((matched.Chord >= 12) ? 12 : 0);
        }

        /// <summary>
        /// Looks for an earlier frame that held fromRoot where the recent frames match with the
        /// first band unshifted but the third band shifted by the root step. It returns true only
        /// if that frame matches both now and five frames earlier.
        /// </summary>
        private bool HasSupport(int fromRoot, int toRoot)
        {
            // Starting at 30 keeps the earlier check's oldest read, bestFrame minus 30, at zero or
            // above.
            int start = Math.Max(30, this.frameCount - MaxLag);
            int end = this.frameCount - MinLag;
            if (start > end)
            {
                return false;
            }
            int activeFrames;
            if (this.CountPeaks(FirstBandOffset, out activeFrames) < 2 || activeFrames < 18 || this.CountPeaks(ThirdBandOffset, out activeFrames) < 3 || activeFrames < 18)
            {
                return false;
            }
            // The step from root 10 to root 2 gives shift 4.
            int shift = (toRoot - fromRoot + 12) % 12;
            int bestFrame = -1;
            double bestScore = double.NegativeInfinity;
            for (int i = start; i <= end; i++)
            {
                int slotIndex = i / FramesPerSlot;
                BeatSlot slot = this.slots[slotIndex % this.slots.Length];
                // The frame's slot must still be stored, hold fromRoot and have a key time no
                // later than two slots before it.
                if (slot.Index == slotIndex && slot.Chord >= 0 && ChordKey(slot.Chord) == fromRoot && !(slot.KeyTime > slotIndex - 2))
                {
                    double score = 0.6 * this.AverageSimilarity(this.frameCount, i, FirstBandOffset, 0) + 0.4 * this.AverageSimilarity(this.frameCount, i, ThirdBandOffset, shift);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestFrame = i;
                    }
                }
            }
            if (bestFrame < 0)
            {
                return false;
            }
            // The check five frames earlier uses lower thresholds than the current one.
            return this.MatchesAt(this.frameCount, bestFrame, shift, 0.78, 0.6, 0.25, 0.2) && this.MatchesAt(this.frameCount - 5, bestFrame - 5, shift, 0.7, 0.5, 0.18, 0.12);
        }

        private bool MatchesAt(int currentFrame, int pastFrame, int shift, double minFirst, double minThird, double minFirstMargin, double minThirdMargin)
        {
            double first = this.AverageSimilarity(currentFrame, pastFrame, FirstBandOffset, 0);
            double third = this.AverageSimilarity(currentFrame, pastFrame, ThirdBandOffset, shift);
            // Each band must reach its minimum and beat the other alignment by a margin: first
            // band unshifted over shifted, third band shifted over unshifted.
            return first >= minFirst && third >= minThird && first - this.AverageSimilarity(currentFrame, pastFrame, FirstBandOffset, shift) >= minFirstMargin && third - this.AverageSimilarity(currentFrame, pastFrame, ThirdBandOffset, 0) >= minThirdMargin;
        }

        internal int ProcessSlot(KeyTracker tracker, int slotIndex, int chord, double keyTime, bool allowJump, int fallback)
        {
            // Acts only right after the AddFrame that completed this slot, when UpdateRepeat has
            // just run; any other call passes the fallback through.
            if (this.frameCount == 0 || this.frameCount != slotIndex * FramesPerSlot)
            {
                return fallback;
            }
            // Repeated calls for the same slot keep the first stored chord.
            if (this.lastStoredSlot != slotIndex)
            {
                this.slots[slotIndex % this.slots.Length] = new BeatSlot
                {
                    Index = slotIndex,
                    Chord = chord,
                    KeyTime = keyTime,
                    Strong = (chord >= 0 && tracker.IsClearlyInKey(ChordKey(chord)))
                };
                this.lastStoredSlot = slotIndex;
            }
            int jump = -1;
            int jumpRoot = -1;
            if (allowJump && this.lastCheckedSlot != slotIndex)
            {
                this.lastCheckedSlot = slotIndex;
                jump = this.FindJump(tracker, slotIndex, chord, out jumpRoot);
            }
            int result = (jump >= 0) ? jump : fallback;
            // Nothing is checked when there is no result, no chord, or the result keeps the same
            // root.
            if (result < 0 || chord < 0 || ChordKey(chord) == ChordKey(result))
            {
                return result;
            }
            // A supported change returns -1 instead, and a jump vetoed here is not recorded.
            if (this.HasSupport(ChordKey(chord), ChordKey(result)))
            {
                return -1;
            }
            // Recording uses up the root and shift pair and starts the 20-slot spacing.
            if (jump >= 0)
            {
                this.usedTransitions[jumpRoot, this.bestShift] = true;
                this.lastJumpSlot = slotIndex;
            }
            return result;
        }
    }
}
