/*
 * Decides when a caption's key and mode should switch, using two pieces of chord evidence per
 * call. Start seeds the current key and mode from an existing caption and resets timing. Each
 * Detect call filters the evidence and builds up a candidate key over repeated agreeing calls. It
 * returns a new CaptionInfo only once that candidate has lasted long enough, been seen often
 * enough and scored enough; otherwise it returns null.
 */
using System;
using System.Runtime.CompilerServices;
using App.Text;
using Updater;

namespace Chords;

internal sealed class ChordDetector
{
    private int currentKey = -1;
    private int currentMode = -1;
    private int candidateKey = -1;
    private int candidateMode = -1;
    private double lastTime = -1.0;
    private double candidateStart;
    private double candidateScore;
    /// <summary>
    /// Time of the last switch; Detect ignores all evidence until 10 time units after it.
    /// </summary>
    private double lastChangeTime = -100.0;
    private int candidateCount;

    public void Start(CaptionInfo caption, double time)
    {
        this.currentKey = this.currentMode = -1;
        if (caption != null)
        {
            SettingsFile.TryParseKey(caption.Primary, caption.PrimaryLabel, out this.currentKey, out this.currentMode);
        }
        this.lastTime = time;
        // Backdates the last change by exactly the cooldown, so the next accepted call (at least
        // 0.5 later) is already past it: Start at 100 sets 90, and Detect at 100.6 sees 10.6.
        this.lastChangeTime = time - 10.0;
        this.ResetCandidate();
    }

    public CaptionInfo Detect(ChordEvidence first, ChordEvidence second, double time)
    {
        // Calls no more than 0.5 after the last accepted call are dropped without touching any
        // state.
        if (!IsFinite(time) || time < 0.0 || time <= this.lastTime + 0.5)
        {
            return null;
        }
        double elapsed = this.lastTime < 0.0 ? 0.0 : time - this.lastTime;
        this.lastTime = time;
        // A gap over 4.5 drops the candidate and adds no score, so evidence must arrive steadily.
        if (elapsed > 4.5)
        {
            this.ResetCandidate();
            elapsed = 0.0;
        }
        if (time - this.lastChangeTime < 10.0)
        {
            this.ResetCandidate();
            return null;
        }
        int key;
        int mode;
        // Both evidences must pass the reliability checks, with the second needing a longer
        // duration. They must parse to the same key and mode, and that key and mode must differ
        // from the current ones. Any failure clears the candidate's progress.
        if (!IsReliable(first, 7.5, 0.72, 0.1) || !IsReliable(second, 15.5, 0.72, 0.1) || !SettingsFile.TryParseKey(first.Primary, first.PrimaryLabel, out key, out mode) || !SettingsFile.TryParseKey(second.Primary, second.PrimaryLabel, out var secondKey, out var secondMode) || key != secondKey || mode != secondMode || this.currentKey == key && this.currentMode == mode)
        {
            this.ResetCandidate();
            return null;
        }
        // A different key starts a new candidate; elapsed is zeroed so its first call adds to the
        // count but not to the score.
        if (this.candidateKey != key || this.candidateMode != mode)
        {
            this.ResetCandidate();
            this.candidateKey = key;
            this.candidateMode = mode;
            this.candidateStart = time;
            elapsed = 0.0;
        }
        this.candidateCount++;
        double confidence = Math.Min(1.0, (first.Confidence + second.Confidence) / 2.0);
        // The score grows by the gap (capped at 2.5) times the averaged confidence, up to 12. Take
        // calls every 2 at confidence 0.9 from t to t+10: the sixth call has count 6, span 10 and
        // score 9.0, so it switches.
        this.candidateScore = Math.Min(12.0, this.candidateScore + Math.Min(2.5, elapsed) * confidence);
        if (this.candidateCount < 6 || time - this.candidateStart < 10.0 || this.candidateScore < 7.0)
        {
            return null;
        }
        this.currentKey = key;
        this.currentMode = mode;
        this.lastChangeTime = time;
        this.ResetCandidate();
        // The new key indexes a twelve-entry string table, so it must lie in 0..11; mode 1 picks
        // one label and any other value picks the other.
        return new CaptionInfo
        {
            Primary = new string[12]
            {
                StringTable.LazyString105(), StringTable.LazyString106(), StringTable.LazyString107(), StringTable.LazyString108(), StringTable.LazyString109(), StringTable.LazyString110(), StringTable.LazyString111(), StringTable.LazyString112(), StringTable.LazyString113(), StringTable.LazyString114(), StringTable.LazyString115(), StringTable.LazyString116()
            }[this.currentKey],
            PrimaryLabel = (this.currentMode == 1 ? StringTable.LazyString44() : StringTable.LazyString45()),
            Secondary = StringTable.LoadText707(),
            SecondaryLabel = StringTable.GetString712(),
            Confidence = confidence
        };
    }

    private void ResetCandidate()
    {
        this.candidateKey = this.candidateMode = -1;
        this.candidateCount = 0;
        this.candidateStart = this.candidateScore = 0.0;
    }

    private static bool IsReliable(ChordEvidence evidence, double minDuration, double minConfidence, double minClarity)
    {
        // Rejects null evidence, a duration, confidence or clarity that is non-finite or below its
        // threshold, and fewer than two audible blocks.
        if (evidence == null || !IsFinite(evidence.Duration) || evidence.Duration < minDuration || !IsFinite(evidence.Confidence) || evidence.Confidence < minConfidence || !IsFinite(evidence.Clarity) || evidence.Clarity < minClarity || evidence.AudibleBlocks < 2)
        {
            return false;
        }
        // A runner-up ratio that is NaN, infinite or above 0.85 also fails.
        if (IsFinite(evidence.RunnerUpRatio))
        {
            return evidence.RunnerUpRatio <= 0.85;
        }
        return false;
    }

    private static bool IsFinite(double value)
    {
        if (!double.IsNaN(value))
        {
            return !double.IsInfinity(value);
        }
        return false;
    }
}
