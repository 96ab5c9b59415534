namespace Updater
{
    /// <summary>
    /// Fingerprinter's key reading of the audio fed so far: the best key as pitch name and mode
    /// label, its confidence (0..1), the seconds analysed, the clarity (best minus runner-up key
    /// score), the runner-up ratio (runner-up over best score; 0.85 or less counts as distinct) and the
    /// number of audible analysis blocks.
    /// </summary>
    internal sealed class ChordEvidence
    {
        public string Primary;
        public string PrimaryLabel;
        public double Confidence;
        public double Duration;
        public double Clarity;
        public double RunnerUpRatio = double.NaN;
        public int AudibleBlocks;
    }
}
