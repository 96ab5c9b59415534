using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Updater
{
    /// <summary>
    /// The playing track as the lookup service knows it: the platform (the player's app id, or a
    /// page address read from a browser in its place; ResolvePlatform), the song title and the
    /// performer.
    /// </summary>
    internal sealed class LookupKey
    {
        internal string Platform { get; set; }

        internal string Title { get; set; }

        internal string Artist { get; set; }

        internal string Id { get; set; }

        internal string ExternalId { get; set; }

        internal int DurationMs { get; set; }

        /// <summary>Normalized raw platform (the app id), so a later key without a page address can reuse this one's.</summary>
        internal string PlatformKey { get; private set; }

        /// <summary>Resolved platform, title and artist ignoring letter case; LookupClient passes the current key's platform as the override to keep it.</summary>
        internal string Identity { get; private set; }

        internal int CarriedCode { get; set; } = -1;

        internal int CarriedSlot { get; set; } = -1;

        internal Dictionary<string, object> CandidateProof { get; set; }

        internal bool Restarted { get; set; }

        internal static string ResolvePlatform(string platform, string platformOverride)
        {
            return (string.IsNullOrWhiteSpace(platformOverride) ? platform ?? string.Empty : platformOverride).Trim();
        }

        /// <summary>
        /// A key for a playing track; null when it is paused (playing is false) or has no platform or
        /// song title, i.e. when there is nothing to look up.
        /// </summary>
        internal static LookupKey Create(string platform, string title, string artist, bool playing, string platformOverride)
        {
            string resolved = ResolvePlatform(platform, platformOverride);
            string song = (title ?? string.Empty).Trim();
            if (!playing || resolved.Length == 0 || song.Length == 0)
            {
                return null;
            }
            var key = new LookupKey
            {
                Platform = resolved,
                Title = song,
                Artist = (artist ?? string.Empty).Trim(),
                PlatformKey = KeyFormatter.NormalizePlatform(platform)
            };
            key.Identity = (key.Platform + "\n" + key.Title + "\n" + key.Artist).ToLowerInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key.Identity));
                key.Id = BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            }
            return key;
        }
    }
}
