namespace Updater
{
    /// <summary>
    /// Collects the fingerprint evidence of one listening window (each reading covers the whole
    /// window so far) and turns it into captions: a live reading, an early guess once readings agree,
    /// and the window's result. Used on the UI thread only; Reset starts a new window.
    /// </summary>
    internal sealed class ChordTracker
    {
        private ChordEvidence latest;
        private ChordEvidence candidate;
        /// <summary>
        /// Key of the latest usable readings and how many of them in a row named it.
        /// </summary>
        private int streakKey = -1;
        private int streak;

        public void Observe(ChordEvidence evidence, double seconds)
        {
            if (evidence == null) { return; }
            latest = evidence;
            int key = IsUsable(evidence) ? IndexOf(evidence) : -1;
            streak = key >= 0 && key == streakKey ? streak + 1 : key >= 0 ? 1 : 0;
            streakKey = key;
        }

        /// <summary>
        /// Live reading for the display: the latest reading's key once it is usable, else null.
        /// </summary>
        public CaptionInfo LiveReading(double seconds)
        {
            return IsUsable(latest) ? CreateCaption(IndexOf(latest), latest.Confidence) : null;
        }

        /// <summary>
        /// Early guess that may become the caption. The reading must be clear (confidence 0.6,
        /// clarity 0.1, ratio 0.85) and named by several readings in a row: 2 over at least 3 s when
        /// the chord recognizer's stable chord names the same key, 3 over 6 s without one, 5 over
        /// 6 s when it names another key.
        /// </summary>
        public CaptionInfo EarlyGuess(double seconds, int stableChord, ChordEvidence evidence)
        {
            int key = IndexOf(evidence);
            if (key < 0 || key != streakKey || !IsUsable(evidence) || evidence.Confidence < 0.6 || evidence.Clarity < 0.1 || !(evidence.RunnerUpRatio <= 0.85)) { return null; }
            bool chordAgrees = stableChord == key;
            if (streak < (chordAgrees ? 2 : stableChord < 0 ? 3 : 5) || seconds < (chordAgrees ? 3 : 6)) { return null; }
            return CreateCaption(key, evidence.Confidence);
        }

        /// <summary>
        /// What the evidence points to, whatever its strength: the latest reading, else the last
        /// alignment candidate; with neither, an empty caption marked UseFirst, so it is never null.
        /// </summary>
        public CaptionInfo Suggestion(double seconds)
        {
            ChordEvidence source = IndexOf(latest) >= 0 ? latest : candidate;
            int key = IndexOf(source);
            return key < 0 ? new CaptionInfo { UseFirst = true } : CreateCaption(key, source.Confidence);
        }

        /// <summary>
        /// The window's result: the latest usable reading, else a usable alignment candidate, else
        /// the previous caption (null when there is none).
        /// </summary>
        public CaptionInfo ResultOrFallback(double seconds, CaptionInfo previous)
        {
            ChordEvidence source = IsUsable(latest) ? latest : IsUsable(candidate) ? candidate : null;
            return source == null ? previous : CreateCaption(IndexOf(source), source.Confidence);
        }

        /// <summary>
        /// Slot to follow for a stored key code (0-23) given the local reading: the code itself when
        /// the reading shares its scale (same key or its relative); for an unlocked code, the
        /// reading's key when it is the same mode a semitone away (the track plays shifted);
        /// otherwise -1, so the code is applied without being confirmed.
        /// </summary>
        public int SlotToFollow(int code, ChordEvidence evidence, double seconds, bool locked)
        {
            int key = IndexOf(evidence);
            if (code < 0 || code >= 24 || key < 0 || !IsUsable(evidence)) { return -1; }
            if (key == code || key == Relative(code)) { return code; }
            int distance = (key - code + 12) % 12;
            return !locked && key / 12 == code / 12 && (distance == 1 || distance == 11) ? key : -1;
        }

        /// <summary>
        /// Keeps the alignment pass's short reading of the most recent audio for this window.
        /// </summary>
        public void RememberCandidate(ChordEvidence evidence, double seconds)
        {
            if (evidence != null) { candidate = evidence; }
        }

        public void Reset()
        {
            latest = candidate = null;
            streakKey = -1;
            streak = 0;
        }

        /// <summary>
        /// Worth showing or submitting: a key over at least 2.5 s with confidence 0.45, the same
        /// minimum LookupClient.SubmitCandidateAsync asks of a candidate.
        /// </summary>
        private static bool IsUsable(ChordEvidence evidence)
        {
            return IndexOf(evidence) >= 0 && evidence.Duration >= 2.5 && evidence.Confidence >= 0.45;
        }

        private static int IndexOf(ChordEvidence evidence)
        {
            return evidence == null ? -1 : PlaybackController.GetNoteIndex(new CaptionInfo { Primary = evidence.Primary, PrimaryLabel = evidence.PrimaryLabel });
        }

        /// <summary>
        /// Relative key: C major (0) and A minor (21) share one scale.
        /// </summary>
        private static int Relative(int index)
        {
            return index < 12 ? 12 + (index + 9) % 12 : (index + 3) % 12;
        }

        /// <summary>
        /// PlaybackController.CreateNote's caption, with the reading's confidence.
        /// </summary>
        private static CaptionInfo CreateCaption(int index, double confidence)
        {
            CaptionInfo caption = PlaybackController.CreateNote(index);
            caption.Confidence = confidence;
            return caption;
        }
    }
}
