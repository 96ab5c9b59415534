namespace Updater
{
    /// <summary>
    /// Copy of the samples a RollingAverager keeps (oldest first), their rate in samples per second
    /// and the seconds it had counted when the copy was taken.
    /// </summary>
    internal sealed class SampleSnapshot
    {
        public float[] Samples;
        public int SampleRate;
        public double Seconds;
    }
}
