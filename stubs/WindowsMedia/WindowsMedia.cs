// Stand-in for the WinRT system media transport controls (Windows.Media.Control, Windows.Media,
// Windows.Foundation.IAsyncOperation and System.WindowsRuntimeSystemExtensions.AsTask). Every
// RequestAsync reads the sessions again from the text file named by GUADIAN_MEDIA_SESSIONS, so
// editing that file changes what "plays". One session a line, fields separated by '|':
//   app id | title | artist | playing or paused | position (s) | duration (s) | playback type
// Blank lines and lines starting with '#' are skipped; no variable or no file means no sessions.
// The position counts from the file's last write time while a session is playing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;

        internal CompletedOperation(TResult result)
        {
            this.result = result;
        }

        public TResult GetResults()
        {
            return result;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<TResult>(cancellationToken);
            }
            return Task.FromResult(operation.GetResults());
        }
    }
}

namespace Windows.Media
{
    public enum MediaPlaybackType
    {
        Unknown = 0,
        Music = 1,
        Video = 2,
        Image = 3,
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Playing = 4,
        Paused = 5,
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public const string SessionsVariable = "GUADIAN_MEDIA_SESSIONS";

        private readonly List<GlobalSystemMediaTransportControlsSession> sessions;

        private GlobalSystemMediaTransportControlsSessionManager(List<GlobalSystemMediaTransportControlsSession> sessions)
        {
            this.sessions = sessions;
        }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return new CompletedOperation<GlobalSystemMediaTransportControlsSessionManager>(
                new GlobalSystemMediaTransportControlsSessionManager(ReadSessions(Environment.GetEnvironmentVariable(SessionsVariable))));
        }

        /// <summary>The first playing session, else the first session, else null.</summary>
        public GlobalSystemMediaTransportControlsSession GetCurrentSession()
        {
            foreach (var session in sessions)
            {
                if (session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                {
                    return session;
                }
            }
            return sessions.Count > 0 ? sessions[0] : null;
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            return sessions.AsReadOnly();
        }

        private static List<GlobalSystemMediaTransportControlsSession> ReadSessions(string path)
        {
            var result = new List<GlobalSystemMediaTransportControlsSession>();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return result;
            }
            string[] lines;
            DateTimeOffset written;
            try
            {
                lines = File.ReadAllLines(path);
                written = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
            }
            catch (IOException)
            {
                return result;
            }
            catch (UnauthorizedAccessException)
            {
                return result;
            }
            foreach (var line in lines)
            {
                var text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                var fields = text.Split('|');
                result.Add(new GlobalSystemMediaTransportControlsSession(
                    Field(fields, 0), Field(fields, 1), Field(fields, 2),
                    string.Equals(Field(fields, 3), "playing", StringComparison.OrdinalIgnoreCase)
                        ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                        : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                    Seconds(Field(fields, 4)), Seconds(Field(fields, 5)), PlaybackType(Field(fields, 6)), written));
            }
            return result;
        }

        private static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index].Trim() : string.Empty;
        }

        private static TimeSpan Seconds(string text)
        {
            double seconds;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
        }

        private static MediaPlaybackType? PlaybackType(string text)
        {
            MediaPlaybackType type;
            return Enum.TryParse(text, true, out type) ? type : (MediaPlaybackType?)null;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly GlobalSystemMediaTransportControlsSessionMediaProperties properties;
        private readonly GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo;
        private readonly GlobalSystemMediaTransportControlsSessionTimelineProperties timeline;

        internal GlobalSystemMediaTransportControlsSession(string appId, string title, string artist,
            GlobalSystemMediaTransportControlsSessionPlaybackStatus status, TimeSpan position, TimeSpan duration,
            MediaPlaybackType? playbackType, DateTimeOffset updated)
        {
            SourceAppUserModelId = appId;
            properties = new GlobalSystemMediaTransportControlsSessionMediaProperties(title, artist, playbackType);
            playbackInfo = new GlobalSystemMediaTransportControlsSessionPlaybackInfo(status);
            timeline = new GlobalSystemMediaTransportControlsSessionTimelineProperties(position, duration, updated);
        }

        public string SourceAppUserModelId { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            return playbackInfo;
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return new CompletedOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>(properties);
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            return timeline;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            PlaybackStatus = status;
            PlaybackRate = 1.0;
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }

        public double? PlaybackRate { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist, MediaPlaybackType? playbackType)
        {
            Title = title;
            Artist = artist;
            PlaybackType = playbackType;
        }

        public string Title { get; }

        public string Artist { get; }

        public MediaPlaybackType? PlaybackType { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan position, TimeSpan duration, DateTimeOffset updated)
        {
            Position = position;
            StartTime = TimeSpan.Zero;
            EndTime = duration;
            MinSeekTime = TimeSpan.Zero;
            MaxSeekTime = duration;
            LastUpdatedTime = updated;
        }

        public TimeSpan Position { get; }

        public TimeSpan StartTime { get; }

        public TimeSpan EndTime { get; }

        public TimeSpan MinSeekTime { get; }

        public TimeSpan MaxSeekTime { get; }

        public DateTimeOffset LastUpdatedTime { get; }
    }
}
