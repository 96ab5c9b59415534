/*
 * Plain mutable holder for a track's text fields, a playing flag, and two numeric playback values.
 */
namespace Updater
{
    internal sealed class SampleRecord
    {
        public string Title;
        public string Artist;
        public string AppId;
        public string PlatformOverride;
        public string ExternalId;
        public bool IsPlaying;
        /// <summary>
        /// Starts as NaN until assigned, so an unset value differs from a real zero.
        /// </summary>
        public double Position = double.NaN;
        public double Duration = double.NaN;
    }
}
