using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Keys known locally for a title and artist, read once from the embedded tracks.tsv
    /// (title, artist, pitch name, major or minor; tab-separated, '#' starts a comment line).
    /// </summary>
    internal sealed class TrackLookup
    {
        private const string ResourceName = "Guadian.tracks.tsv";

        private readonly Dictionary<string, KnownKey> tracks = new Dictionary<string, KnownKey>(StringComparer.OrdinalIgnoreCase);

        internal TrackLookup()
        {
            using (Stream stream = typeof(TrackLookup).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    return;
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] fields = line.Split('\t');
                        if (line.StartsWith("#", StringComparison.Ordinal) || fields.Length < 4)
                        {
                            continue;
                        }
                        bool minor = string.Equals(fields[3].Trim(), "minor", StringComparison.OrdinalIgnoreCase);
                        tracks[Key(fields[0], fields[1])] = new KnownKey { Pitch = fields[2].Trim(), Mode = minor ? StringTable.LazyString44() : StringTable.LazyString45() };
                    }
                }
            }
        }

        /// <summary>The key known for the title and artist (ignoring case and outer spaces), or null.</summary>
        internal KnownKey Find(string title, string artist)
        {
            KnownKey key;
            return title != null && artist != null && tracks.TryGetValue(Key(title, artist), out key) ? key : null;
        }

        private static string Key(string title, string artist)
        {
            return title.Trim() + "\t" + artist.Trim();
        }
    }

    /// <summary>A locally known key: its pitch name and mode label.</summary>
    internal sealed class KnownKey
    {
        public string Pitch;
        public string Mode;
    }
}
