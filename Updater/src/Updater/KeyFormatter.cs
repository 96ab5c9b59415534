using System;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Rules about media session sources and browser pages: which app id is a known player or a
    /// browser, the source key LookupClient compares, and the page address read from a browser.
    /// </summary>
    internal static class KeyFormatter
    {
        /// <summary>App id fragment (case-insensitive) and the player it belongs to.</summary>
        private static readonly string[][] Players =
        {
            new[] { "spotify", "Spotify" },
            new[] { "cloudmusic", "NetEase Cloud Music" },
            new[] { "qqmusic", "QQ Music" },
            new[] { "kugou", "KuGou" },
            new[] { "kwmusic", "Kuwo" },
            new[] { "applemusic", "Apple Music" },
            new[] { "itunes", "iTunes" },
            new[] { "zunemusic", "Media Player" },
        };

        /// <summary>Browser app id (without ".exe", case-insensitive) and its process name.</summary>
        private static readonly string[][] Browsers =
        {
            new[] { "chrome", "chrome" },
            new[] { "msedge", "msedge" },
            new[] { "firefox", "firefox" },
            new[] { "308046B0AF4A39CB", "firefox" },
            new[] { "brave", "brave" },
            new[] { "opera", "opera" },
        };

        /// <summary>Window title marks of private browser windows, whose address is never read.</summary>
        private static readonly string[] PrivateMarks = { "InPrivate", "Incognito", "Private Browsing", "无痕", "隐私浏览" };

        /// <summary>Query parameters that carry a page's track or video id.</summary>
        private static readonly string[] IdParameters = { "v", "id", "songid", "trackid" };

        /// <summary>
        /// Source key of a session's app id: the known player's name, else the app id trimmed,
        /// lower-cased and without ".exe"; null for a blank id.
        /// </summary>
        internal static string NormalizePlatform(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }
            return PlayerName(appId) ?? StripExe(appId).ToLowerInvariant();
        }

        /// <summary>Name of the known player an app id belongs to, or null.</summary>
        internal static string PlayerName(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }
            string[] player = Players.FirstOrDefault(p => appId.IndexOf(p[0], StringComparison.OrdinalIgnoreCase) >= 0);
            return player == null ? null : player[1];
        }

        /// <summary>Process name of the browser an app id belongs to, or null.</summary>
        internal static string BrowserProcessName(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }
            string id = StripExe(appId);
            string[] browser = Browsers.FirstOrDefault(b => string.Equals(b[0], id, StringComparison.OrdinalIgnoreCase));
            return browser == null ? null : browser[1];
        }

        /// <summary>A browser window may be read when it has a title and is not a private window.</summary>
        internal static bool IsReadableWindow(string windowTitle)
        {
            return !string.IsNullOrWhiteSpace(windowTitle)
                && !PrivateMarks.Any(mark => windowTitle.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Whether a window title or document name contains the track title (ignoring case).</summary>
        internal static bool ContainsTitle(string name, string trackTitle)
        {
            return !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(trackTitle)
                && name.IndexOf(trackTitle.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Page address from an address bar value ("https://" is assumed when the scheme is hidden):
        /// scheme, host and path without query or fragment; null for search text or a non-web page.
        /// </summary>
        internal static string PageAddress(string value)
        {
            Uri uri = ParseAddress(value);
            return uri == null ? null : uri.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// External id of the page at url: the first id parameter (v, id, songid, trackid) of the
        /// address bar value's query; null when there is none.
        /// </summary>
        internal static string ExternalId(string value, string url)
        {
            Uri uri = ParseAddress(value);
            if (uri == null || url == null || uri.GetLeftPart(UriPartial.Path) != url)
            {
                return null;
            }
            var parameters = uri.Query.TrimStart('?').Split('&').Select(part => part.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToList();
            foreach (string name in IdParameters)
            {
                string[] pair = parameters.FirstOrDefault(p => string.Equals(p[0], name, StringComparison.OrdinalIgnoreCase) && p[1].Length > 0);
                if (pair != null)
                {
                    return Uri.UnescapeDataString(pair[1]);
                }
            }
            return null;
        }

        private static Uri ParseAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string text = value.Trim();
            if (text.Any(char.IsWhiteSpace))
            {
                return null;
            }
            if (text.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                text = "https://" + text;
            }
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Host.IndexOf('.') < 0)
            {
                return null;
            }
            return uri;
        }

        private static string StripExe(string appId)
        {
            string id = appId.Trim();
            return id.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? id.Substring(0, id.Length - 4) : id;
        }
    }
}
