using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using App.Text;
using Windows.Media;
using Windows.Media.Control;

namespace Updater {
    /// <summary>
    /// Reads the system media transport control sessions to identify the track that is currently
    /// playing. Returns <c>null</c> when nothing usable is found, access is blocked, or the read
    /// fails or times out.
    /// </summary>
    internal static class MediaSessionReader {
        // Written by the reader's worker and read from other threads.
        private static volatile string statusMessage;

        public static string GetStatusMessage() {
            return statusMessage;
        }

        /// <summary>
        /// Whether an app id belongs to a known player app.
        /// </summary>
        internal static bool IsKnownPlayerApp(string appId) {
            if (KeyFormatter.PlayerName(appId) != null) {
                return true;
            }
            return !String.IsNullOrEmpty(appId)
                && (appId.IndexOf(StringTable.lU(), StringComparison.OrdinalIgnoreCase) >= 0
                || appId.Contains(StringTable.lu()));
        }

        /// <summary>
        /// Reads the current track under a four-second budget and records a status message when
        /// the media sessions cannot be accessed.
        /// </summary>
        public static async Task<SampleRecord> ReadCurrentTrackAsync() {
            try {
                using (var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(4))) {
                    SampleRecord result = await ScanSessionsAsync(timeoutSource.Token).ConfigureAwait(false);
                    statusMessage = null;
                    return result;
                }
            } catch (COMException ex) {
                statusMessage = StringTable.LazyString340() + ex.ErrorCode.ToString(StringTable.mX()) + StringTable.LazyString348();
                return null;
            } catch (UnauthorizedAccessException) {
                statusMessage = StringTable.GetString782();
                return null;
            } catch (System.IO.FileNotFoundException) {
            } catch (NotSupportedException) {
            } catch (TypeLoadException) {
            } catch (OperationCanceledException) {
            }
            return null;
        }

        private static async Task<SampleRecord> ScanSessionsAsync(CancellationToken token) {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask(token).ConfigureAwait(false);
            if (manager == null) {
                return null;
            }
            var tracks = new List<SessionEntry>();
            var currentSession = manager.GetCurrentSession();
            AddSession(tracks, currentSession);
            foreach (var session in manager.GetSessions()) {
                token.ThrowIfCancellationRequested();
                if (!Object.Equals(session, currentSession)) {
                    AddSession(tracks, session);
                }
            }
            return await PickBestTrackAsync(tracks, token).ConfigureAwait(false);
        }

        private static void AddSession(List<SessionEntry> entries, GlobalSystemMediaTransportControlsSession session) {
            if (session == null) {
                return;
            }
            try {
                entries.Add(new SessionEntry {
                    AppId = session.SourceAppUserModelId,
                    IsPlaying = IsPlayingStatus(TryGetPlaybackInfo(session)),
                    TrackReader = readToken => ReadTrackAsync(session, readToken),
                });
            } catch (COMException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>Playing sessions first, then known player apps; each session gets its own short deadline.</summary>
        internal static async Task<SampleRecord> PickBestTrackAsync(IEnumerable<SessionEntry> sessions, CancellationToken token) {
            SampleRecord knownFallback = null;
            SampleRecord playingFallback = null;
            foreach (var candidate in sessions.Where(IsCandidate).OrderByDescending(IsPlayingEntry).ThenByDescending(IsKnownPlayerEntry)) {
                token.ThrowIfCancellationRequested();
                if (!candidate.IsPlaying && (knownFallback != null || playingFallback != null)) {
                    // Sessions that are not playing only matter while nothing has been found yet.
                    break;
                }
                SampleRecord currentTrack;
                using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    linkedSource.CancelAfter(850);
                    try {
                        currentTrack = await candidate.TrackReader(linkedSource.Token).ConfigureAwait(false);
                    } catch (OperationCanceledException) {
                        token.ThrowIfCancellationRequested();
                        continue;
                    }
                }
                if (currentTrack == null || String.IsNullOrWhiteSpace(currentTrack.Title)) {
                    continue;
                }
                if (currentTrack.IsPlaying) {
                    if (IsKnownPlayerApp(currentTrack.AppId) || currentTrack.PlatformOverride != null) {
                        return currentTrack;
                    }
                    if (playingFallback == null) {
                        playingFallback = currentTrack;
                    }
                    continue;
                }
                if (knownFallback == null && IsKnownPlayerApp(currentTrack.AppId)) {
                    knownFallback = currentTrack;
                }
            }
            return playingFallback ?? knownFallback;
        }

        private static GlobalSystemMediaTransportControlsSessionPlaybackInfo TryGetPlaybackInfo(GlobalSystemMediaTransportControlsSession session) {
            try {
                return session.GetPlaybackInfo();
            } catch (COMException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        private static bool IsPlayingStatus(GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo) {
            return playbackInfo != null && playbackInfo.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }

        private static async Task<SampleRecord> ReadTrackAsync(GlobalSystemMediaTransportControlsSession session, CancellationToken token) {
            if (session == null) {
                return null;
            }
            try {
                var mediaProperties = await session.TryGetMediaPropertiesAsync().AsTask(token).ConfigureAwait(false);
                if (mediaProperties == null || String.IsNullOrWhiteSpace(mediaProperties.Title)) {
                    return null;
                }
                var playbackInfo = TryGetPlaybackInfo(session);
                var position = ReadPosition(session, playbackInfo, out var duration);
                var track = new SampleRecord {
                    Title = mediaProperties.Title.Trim(),
                    Artist = (mediaProperties.Artist ?? String.Empty).Trim(),
                    AppId = session.SourceAppUserModelId ?? String.Empty,
                    IsPlaying = IsPlayingStatus(playbackInfo),
                    Position = position,
                    Duration = duration,
                };
                // For a playing browser session, try to read the page address of the foreground window.
                var processName = KeyFormatter.BrowserProcessName(track.AppId);
                if (processName != null && track.IsPlaying && track.Artist.Length > 0
                    && mediaProperties.PlaybackType != MediaPlaybackType.Video) {
                    var urlResult = await BrowserUrlReader.ReadBrowserUrlAsync(processName, track.Title, token).ConfigureAwait(false);
                    if (urlResult != null) {
                        track.PlatformOverride = urlResult.Item1;
                        track.ExternalId = urlResult.Item2;
                    }
                }
                if (track.PlatformOverride == null && !IsKnownPlayerApp(track.AppId)
                    && mediaProperties.PlaybackType == MediaPlaybackType.Music && track.Artist.Length > 0) {
                    track.PlatformOverride = StringTable.LazyString277();
                }
                return track;
            } catch (COMException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (OperationCanceledException) {
                return null;
            }
        }

        private static double ReadPosition(GlobalSystemMediaTransportControlsSession session, GlobalSystemMediaTransportControlsSessionPlaybackInfo playbackInfo, out double duration) {
            duration = Double.NaN;
            try {
                var timeline = session.GetTimelineProperties();
                if (timeline == null) {
                    return Double.NaN;
                }
                var seconds = timeline.Position.TotalSeconds;
                var hasEnd = timeline.EndTime > timeline.StartTime;
                if (hasEnd) {
                    duration = timeline.EndTime.TotalSeconds;
                }
                if (seconds < 0 || seconds == 0 && !hasEnd && timeline.MinSeekTime == timeline.MaxSeekTime) {
                    return Double.NaN;
                }
                if (IsPlayingStatus(playbackInfo)) {
                    var elapsed = DateTimeOffset.UtcNow - timeline.LastUpdatedTime;
                    var rate = playbackInfo.PlaybackRate ?? 1;
                    if (elapsed > TimeSpan.Zero && elapsed < TimeSpan.FromDays(1) && !Double.IsNaN(rate) && !Double.IsInfinity(rate)) {
                        seconds += elapsed.TotalSeconds * rate;
                    }
                }
                if (hasEnd) {
                    seconds = Math.Min(seconds, timeline.EndTime.TotalSeconds);
                }
                return Math.Max(0.0, seconds);
            } catch (COMException) {
                return Double.NaN;
            } catch (UnauthorizedAccessException) {
                return Double.NaN;
            }
        }

        private static bool IsCandidate(SessionEntry entry) {
            return entry.IsPlaying || IsKnownPlayerApp(entry.AppId);
        }

        private static bool IsPlayingEntry(SessionEntry entry) {
            return entry.IsPlaying;
        }

        private static bool IsKnownPlayerEntry(SessionEntry entry) {
            return IsKnownPlayerApp(entry.AppId);
        }

        internal sealed class SessionEntry {
            public String AppId;
            public bool IsPlaying;
            public Func<CancellationToken, Task<SampleRecord>> TrackReader;
        }

        private static class BrowserUrlReader {
            // Only one lookup runs at a time; the running lookup clears the flag when it finishes.
            private static int busy;

            internal static async Task<Tuple<string, string>> ReadBrowserUrlAsync(string processName, string windowTitle, CancellationToken token) {
                var attempt = new UrlLookupAttempt {
                    ProcessName = processName,
                    WindowTitle = windowTitle,
                };
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) {
                    return null;
                }
                var runTask = Task.Run(() => attempt.ReadUrl());
                if (await Task.WhenAny(runTask, Task.Delay(850, token)).ConfigureAwait(false) != runTask) {
                    return null;
                }
                token.ThrowIfCancellationRequested();
                return await runTask.ConfigureAwait(false);
            }

            private static Tuple<string, string> ReadForegroundUrl(string processName, string windowTitle) {
                var window = GetForegroundWindow();
                if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out var processId) == 0) {
                    return null;
                }
                using (var process = Process.GetProcessById((int)processId)) {
                    if (!String.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) {
                        return null;
                    }
                }
                var titleBuilder = new StringBuilder(512);
                GetWindowText(window, titleBuilder, titleBuilder.Capacity);
                var title = titleBuilder.ToString();
                if (!KeyFormatter.IsReadableWindow(title) || !KeyFormatter.ContainsTitle(title, windowTitle)) {
                    return null;
                }
                var root = AutomationElement.FromHandle(window);
                var document = root.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
                if (document == null || document.Current.IsOffscreen || !KeyFormatter.ContainsTitle(document.Current.Name, windowTitle)
                    || !document.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)) {
                    return null;
                }
                var value = ((ValuePattern)pattern).Current.Value;
                var url = KeyFormatter.PageAddress(value);
                return url == null || window != GetForegroundWindow() ? null : Tuple.Create(url, KeyFormatter.ExternalId(value, url));
            }

            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

            private sealed class UrlLookupAttempt {
                public string ProcessName;
                public string WindowTitle;

                public Tuple<string, string> ReadUrl() {
                    try {
                        return ReadForegroundUrl(ProcessName, WindowTitle);
                    } catch (Exception) {
                        return null;
                    } finally {
                        Interlocked.Exchange(ref busy, 0);
                    }
                }
            }
        }
    }
}
