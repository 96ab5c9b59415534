using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Keeps the last successful opacity reading (percent, value and the slider's range) in the
    /// settings directory, so the canvas can show it at the next start before the first live read.
    /// </summary>
    internal sealed class RangeStore
    {
        private const string FileName = "range.txt";

        private readonly string path;

        internal RangeStore()
        {
            path = Path.Combine(ExceptionFilter.SettingsDirectory(), FileName);
        }

        /// <summary>
        /// The saved reading, or null when none was saved or the file cannot be read or parsed.
        /// </summary>
        internal SliderReading Load()
        {
            try
            {
                string[] parts = File.ReadAllText(path).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double[] values = new double[4];
                if (parts.Length != values.Length)
                {
                    return null;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    {
                        return null;
                    }
                }
                return new SliderReading { Percent = values[0], Current = values[1], Minimum = values[2], Maximum = values[3] };
            }
            catch (Exception ex) when (ExceptionPolicy.IsRecoverable(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Best effort, like the skin choice: a reading that cannot be written is simply not kept.
        /// </summary>
        internal void Save(SliderReading reading)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Join(" ", new[] { reading.Percent, reading.Current, reading.Minimum, reading.Maximum }
                    .Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
            }
            catch (Exception ex) when (ExceptionPolicy.IsRecoverable(ex))
            {
            }
        }
    }
}
