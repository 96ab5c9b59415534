using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Updater
{
    /// <summary>
    /// The playing track as the lookup service knows it. MainForm passes the player's app id as
    /// the title, the song title as the artist and the performer as the album; a page address read
    /// from a browser replaces the title (ResolveTitle).
    /// </summary>
    internal sealed class LookupKey
    {
        internal string Title { get; set; }

        internal string Artist { get; set; }

        internal string Album { get; set; }

        internal string Id { get; set; }

        internal string ExternalId { get; set; }

        internal int DurationMs { get; set; }

        /// <summary>Normalized raw title (the app id), so a later key without a page address can reuse this one's.</summary>
        internal string TitleKey { get; private set; }

        /// <summary>Resolved title, artist and album ignoring letter case; LookupClient passes the current key's title as the override to keep it.</summary>
        internal string Identity { get; private set; }

        internal int CarriedCode { get; set; } = -1;

        internal int CarriedSlot { get; set; } = -1;

        internal Dictionary<string, object> CandidateProof { get; set; }

        internal bool Restarted { get; set; }

        internal static string ResolveTitle(string title, string titleOverride)
        {
            return (string.IsNullOrWhiteSpace(titleOverride) ? title ?? string.Empty : titleOverride).Trim();
        }

        /// <summary>
        /// A key for a playing track; null when it is paused (playing is false) or has no title or
        /// song title, i.e. when there is nothing to look up.
        /// </summary>
        internal static LookupKey Create(string title, string artist, string album, bool playing, string titleOverride)
        {
            string resolved = ResolveTitle(title, titleOverride);
            string song = (artist ?? string.Empty).Trim();
            if (!playing || resolved.Length == 0 || song.Length == 0)
            {
                return null;
            }
            var key = new LookupKey
            {
                Title = resolved,
                Artist = song,
                Album = (album ?? string.Empty).Trim(),
                TitleKey = KeyFormatter.NormalizeTitle(title)
            };
            key.Identity = (key.Title + "\n" + key.Artist + "\n" + key.Album).ToLowerInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key.Identity));
                key.Id = BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            }
            return key;
        }
    }
}
