using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Updater;
using Xunit;

namespace Tests
{
    public class MediaTests
    {
        private readonly List<string> read = new List<string>();

        private MediaSessionReader.SessionEntry Entry(string appId, bool playing)
        {
            return new MediaSessionReader.SessionEntry
            {
                AppId = appId,
                IsPlaying = playing,
                TrackReader = token =>
                {
                    read.Add(appId);
                    return Task.FromResult(new SampleRecord { Title = "Song " + appId, AppId = appId, IsPlaying = playing });
                },
            };
        }

        private SampleRecord Pick(params MediaSessionReader.SessionEntry[] entries)
        {
            return MediaSessionReader.PickBestTrackAsync(entries, CancellationToken.None).Result;
        }

        [Fact]
        public void PlayingKnownPlayerWinsOverPlayingUnknownAndPausedKnown()
        {
            var track = Pick(Entry("Spotify.exe", false), Entry("Foo.exe", true), Entry("cloudmusic.exe", true));
            Assert.Equal("cloudmusic.exe", track.AppId);
        }

        [Fact]
        public void PlayingUnknownBeatsPausedKnownWhichIsNotRead()
        {
            var track = Pick(Entry("Spotify.exe", false), Entry("Foo.exe", true));
            Assert.Equal("Foo.exe", track.AppId);
            Assert.Equal(new[] { "Foo.exe" }, read);
        }

        [Fact]
        public void PausedKnownPlayerIsKeptAndPausedUnknownIsSkipped()
        {
            var track = Pick(Entry("Bar.exe", false), Entry("Spotify.exe", false));
            Assert.Equal("Spotify.exe", track.AppId);
            Assert.False(track.IsPlaying);
            Assert.DoesNotContain("Bar.exe", read);
        }

        [Fact]
        public void KeyFormatterRules()
        {
            Assert.Equal(KeyFormatter.NormalizePlatform("SPOTIFY.EXE"), KeyFormatter.NormalizePlatform("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify"));
            Assert.Equal("foo", KeyFormatter.NormalizePlatform(" Foo.EXE "));
            Assert.Equal("msedge", KeyFormatter.BrowserProcessName("MSEdge"));
            Assert.Null(KeyFormatter.BrowserProcessName("Spotify.exe"));
            Assert.True(KeyFormatter.IsReadableWindow("Copper Lantern - Google Chrome"));
            Assert.False(KeyFormatter.IsReadableWindow("[InPrivate] Copper Lantern - Microsoft Edge"));
            Assert.True(KeyFormatter.ContainsTitle("Copper Lantern - Demo Site", " copper lantern "));
            Assert.False(KeyFormatter.ContainsTitle("Other Page", "Copper Lantern"));
            const string value = "music.example.com/watch?list=9&v=ab%2Dc#t=3";
            string url = KeyFormatter.PageAddress(value);
            Assert.Equal("https://music.example.com/watch", url);
            Assert.Equal("ab-c", KeyFormatter.ExternalId(value, url));
            Assert.Null(KeyFormatter.ExternalId("https://music.example.com/watch", url));
            Assert.Null(KeyFormatter.PageAddress("copper lantern lyrics"));
            Assert.Null(KeyFormatter.PageAddress("file:///C:/music/song.mp3"));
        }

        [Fact]
        public void LocalTrackKeys()
        {
            var lookup = new TrackLookup();
            KnownKey key = lookup.Find(" copper lantern", "Northbound Demo Band ");
            Assert.Equal("A", key.Pitch);
            Assert.Equal(App.Text.StringTable.LazyString44(), key.Mode);
            Assert.Null(lookup.Find("Copper Lantern", "Someone Else"));
        }

        [Fact]
        public void ReadsPlayingTrackFromSessionsFile()
        {
            string path = Path.GetTempFileName();
            string previous = Environment.GetEnvironmentVariable("GUADIAN_MEDIA_SESSIONS");
            try
            {
                File.WriteAllLines(path, new[]
                {
                    "# app id | title | artist | state | position | duration | type",
                    "Bar.exe|Other|Someone|paused|1|2|Music",
                    "Spotify.exe| Copper Lantern |Northbound Demo Band|playing|5|214|Music",
                });
                Environment.SetEnvironmentVariable("GUADIAN_MEDIA_SESSIONS", path);
                SampleRecord track = MediaSessionReader.ReadCurrentTrackAsync().Result;
                Assert.Equal("Copper Lantern", track.Title);
                Assert.Equal("Northbound Demo Band", track.Artist);
                Assert.Equal("Spotify.exe", track.AppId);
                Assert.True(track.IsPlaying);
                Assert.InRange(track.Position, 5, 214);
                Assert.Equal(214, track.Duration);
                Assert.Null(track.PlatformOverride);

                File.Delete(path);
                Assert.Null(MediaSessionReader.ReadCurrentTrackAsync().Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GUADIAN_MEDIA_SESSIONS", previous);
                File.Delete(path);
            }
        }
    }
}
