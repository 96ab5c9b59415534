namespace Updater
{
    internal sealed class SampleRecord
    {
        public string Title;
        public string Subtitle;
        public string Source;
        public string Target;
        public string Notes;
        public bool IsActive;
        public double Minimum = double.NaN;
        public double Maximum = double.NaN;
    }
}
