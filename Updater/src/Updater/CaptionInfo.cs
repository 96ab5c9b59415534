namespace Updater
{
    /// <summary>
    /// A key as shown and applied: pitch name and mode label, a status text and a detail text,
    /// the confidence it was chosen with, and two flags that keep PlaybackController from applying
    /// it automatically (UseFirst marks a caption without a key).
    /// </summary>
    internal sealed class CaptionInfo
    {
        public string Primary;
        public string PrimaryLabel;
        public string Secondary;
        public string SecondaryLabel;
        public double Confidence;
        public bool UseFirst;
        public bool UseSecond;
    }
}
