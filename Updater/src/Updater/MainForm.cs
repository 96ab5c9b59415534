/*
 * Runs the main window of a chord and key listener. A 200 ms timer drives the work: it polls the
 * system media session about once a second, drains one-second audio frames from AudioSampler into
 * a chord recognizer and key tracker, and starts fingerprint recognition. Audio reaches
 * AudioSampler.Push on the capture callback under a lock; most other state lives on the UI thread.
 * Async work either posts back through PostToUi or checks that the sampler and fingerprinter it
 * began with are still current before using its result. UpdateDisplay runs after nearly every
 * change and merges the live analysis, the committed match, lookup results from LookupClient and
 * PlaybackController's choice into the three labels and the canvas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using Chords;
using WindowOpacity.Readers;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Timer = System.Windows.Forms.Timer;

namespace Updater
{
    internal sealed class MainForm : Form
    {
        internal const string PrivacyNotice = "播放受支持的歌曲时，挂电自动匿名发送平台、歌名和歌手查询曲库，按曲汇总。未收录时可附本地分析的候选调。Grokbot 可用曲目信息在 Google 查找公开曲谱，供管理员核对。音频只在本机分析。";

        /// <summary>
        /// TextColor is used once a chord name is shown; DimColor is used for the placeholder and
        /// the smaller labels.
        /// </summary>
        private static readonly Color TextColor = Color.FromArgb(32, 38, 43);
        private static readonly Color DimColor = Color.FromArgb(115, 123, 133);

        private readonly TrackLookup trackLookup;
        private readonly LookupClient lookupClient;
        private readonly Timer pollTimer;
        private readonly ChordTracker chordTracker;
        /// <summary>
        /// Duration in milliseconds of the last recognition or alignment fingerprint pass, shown in
        /// the diagnostics line.
        /// </summary>
        private double fingerprintMs;
        private AudioCapture audioCapture;
        private AudioSampler sampler;
        /// <summary>
        /// currentTrack is null while the only session is paused, so recognition never runs against
        /// a paused track.
        /// </summary>
        private SampleRecord currentTrack;
        /// <summary>
        /// Holds a paused track so the status text can still name it; it stays null whenever
        /// currentTrack is set.
        /// </summary>
        private SampleRecord inactiveTrack;
        private KnownKey cachedTrackInfo;
        private ChordEvidence lastEvidence;
        private Fingerprinter lastFingerprinter;
        /// <summary>
        /// Counts 200 ms ticks; OnTick uses its remainders modulo 5 and 20 to schedule slower work.
        /// </summary>
        private int tickCount;
        /// <summary>
        /// Capped at 3 and used only to choose the retry delay; it is cleared once the sampler
        /// hears sound again.
        /// </summary>
        private int captureFailures;
        /// <summary>
        /// Consecutive polls that found no track; UpdateTrack ignores the first two so a brief gap
        /// in the media session does not reset recognition.
        /// </summary>
        private int missingTrackPolls;
        /// <summary>
        /// Re-entrancy guard, because RunRecognition is async void and the timer can fire again
        /// while it awaits.
        /// </summary>
        private bool recognitionBusy;
        private bool trackPollBusy;
        private bool closing;
        /// <summary>
        /// Stopwatch timestamp before which OnTick will not restart a failed capture.
        /// </summary>
        private long nextCaptureRetry;
        private string captureError;
        private string lastStatusText;
        private readonly int captureSeconds;
        /// <summary>
        /// Set while a full-window lookup is in flight; recognition, beat following and caption
        /// selection all wait while it is non-null.
        /// </summary>
        private Fingerprinter pendingFingerprinter;
        /// <summary>
        /// activeMatch is the committed result for the current listening window; retainedMatch is
        /// kept so ResetSelection can restore it while the same active track keeps playing.
        /// </summary>
        private MatchSnapshot activeMatch;
        private MatchSnapshot retainedMatch;
        private CaptionInfo currentCaption;
        /// <summary>
        /// The first empty full-window result sets this and listening restarts with frames kept; a
        /// second empty result is committed with a no-match caption.
        /// </summary>
        private bool noMatchShown;
        private readonly PlaybackController playback;
        /// <summary>
        /// Track seen at the last ResetSelection, compared with IsSameTrack to decide whether
        /// playback choices survive a reset.
        /// </summary>
        private SampleRecord lastSelectionTrack;
        private ChordRecognizer chordRecognizer;
        private KeyTracker keyTracker;
        /// <summary>
        /// Starts at -1 so the first batch of frames from any sampler always counts as a new
        /// generation.
        /// </summary>
        private int samplerGeneration;
        /// <summary>
        /// Recognizer frame count already handled by FollowBeat, so each new frame triggers at most
        /// one step.
        /// </summary>
        private int processedFrames;
        private AudioSampler frameSource;
        /// <summary>
        /// elapsedSeconds is the audio time in frames reported by TakeFrames; anchorSeconds is the
        /// value it had when playback last changed.
        /// </summary>
        private double elapsedSeconds;
        private double anchorSeconds;
        /// <summary>
        /// True during the timer's recognition calls so a synchronous FollowBeat in
        /// RunRecognition's finally is skipped; OnTick calls it once at the end instead.
        /// </summary>
        private bool inTick;
        private readonly AppSettings settings;
        private Timer updateTimer;
        private readonly Label primaryLabel;
        private readonly Label secondaryLabel;
        private readonly Label statusLabel;
        private readonly ContextMenuStrip contextMenu;
        private readonly LinkLabel dragLink;
        private OpacityCanvas canvas;
        private WindowOverlay overlay;
        private Skin skin;
        private Icon windowIcon;
        private Icon trayIconImage;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        private bool exitRequested;
        private readonly ReaderBase opacityReader;
        private readonly RangeStore rangeStore;
        private bool opacityBusy;
        /// <summary>
        /// Latest opacity requested from the canvas; ApplyOpacity consumes it and newer requests
        /// overwrite older ones.
        /// </summary>
        private double? pendingOpacity;
        private readonly ChordDetector chordDetector;
        private readonly bool alignmentEnabled;
        /// <summary>
        /// Bumped by RestartAlignment so an alignment pass that started under an older caption
        /// discards its result.
        /// </summary>
        private int captionVersion;
        /// <summary>
        /// Source time of the last alignment pass; -100 means no pass yet, so the 2-second throttle
        /// never blocks the first one.
        /// </summary>
        private double lastAlignmentTime;
        private CancellationTokenSource alignmentCts;

        /// <summary>
        /// Each constructor adds one default and forwards, ending in the full constructor; the
        /// internal overloads let callers supply their own readers, settings and client.
        /// </summary>
        public MainForm() : this(new SettingsFile().Save, new OpacityReader(), new RangeStore())
        { }

        internal MainForm(Action<string, string> saveSetting, ReaderBase opacityReader = null, RangeStore rangeStore = null) : this(saveSetting, opacityReader, rangeStore, new AppSettings())
        { }

        internal MainForm(Action<string, string> saveSetting, ReaderBase opacityReader, RangeStore rangeStore, AppSettings settings) : this(saveSetting, opacityReader, rangeStore, settings, new LookupClient()) { }

        internal MainForm(Action<string, string> saveSetting, ReaderBase opacityReader, RangeStore rangeStore, AppSettings settings, LookupClient lookupClient)
        {
            trackLookup = new TrackLookup();
            // 200 ms ticks: recognition and track polls run every fifth tick, opacity reads every
            // twentieth.
            pollTimer = new Timer { Interval = 200 };
            chordTracker = new ChordTracker();
            // Length in seconds of the fingerprint window that AudioSampler.Reset receives.
            captureSeconds = 30;
            samplerGeneration = -1;
            primaryLabel = CreateLabel(StringTable.LazyString22(), 64f, TextColor, false);
            secondaryLabel = CreateLabel(StringTable.LazyString23(), 12f, DimColor, false);
            statusLabel = CreateLabel(StringTable.LazyString24(), 9f, DimColor, false);
            contextMenu = new ContextMenuStrip();
            dragLink = new LinkLabel
            {
                Text = Website.HostName,
                AccessibleName = StringTable.LazyString26(),
                Dock = DockStyle.None,
                Height = 18,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(StringTable.LazyString27(), 8.25f),
                BackColor = Color.White,
                LinkColor = Color.FromArgb(125, 135, 118),
                ActiveLinkColor = Color.FromArgb(74, 102, 51),
                VisitedLinkColor = Color.FromArgb(125, 135, 118),
                LinkBehavior = LinkBehavior.HoverUnderline,
                ForeColor = Color.FromArgb(125, 135, 118),
                LinkArea = new LinkArea(0, 0),
                Cursor = Cursors.SizeAll,
                TabStop = false,
                TabIndex = 1,
                Margin = new Padding(0)
            };
            chordDetector = new ChordDetector();
            alignmentEnabled = true;
            lastAlignmentTime = -100;
            this.settings = settings;
            Localizer.LoadSavedLanguage(settings.SettingsDirectory);
            this.lookupClient = lookupClient;
            // The lookup client is switched on before the first track poll, because ApplyTrack
            // only resolves keys while it is active.
            this.lookupClient.SetEnabled(true);
            this.opacityReader = opacityReader;
            this.rangeStore = rangeStore;
            playback = new PlaybackController(saveSetting, () => (long)(ToSeconds(Timestamp()) * 1000));
            // PlaybackController calls back into this form: MapNote turns a requested note into a
            // slot, and MarkAnchor records the audio time of each change.
            playback.NoteMapper = MapNote;
            playback.OnChanged = MarkAnchor;
            BuildLayout();
            ApplyLanguage();
            // A saved opacity reading is shown at once, before the first live read after Shown.
            SliderReading savedReading = this.rangeStore == null ? null : this.rangeStore.Load();
            if (savedReading != null) { canvas.ShowReading(savedReading); }
            ApplyWindowIcon();
            pollTimer.Tick += (sender, e) => OnTick();
            // Capture, polling and the tray start only after the window is shown, so the handle
            // exists and BeginInvoke in PostToUi can deliver posted work.
            Shown += (sender, e) =>
            {
                EnsureTrayIcon();
                pollTimer.Start();
                StartCapture();
                PollTrack();
                ReadOpacity();
            };
        }

        private static long Timestamp() { return Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Wraps the caller's handler: closing is checked first, playback is switched off before
        /// the handler runs, and the application then exits.
        /// </summary>
        internal void SetUpdateAction(Action<Version> onUpdate)
        {
            lookupClient.SetUpdateHandler(version =>
            {
                if (closing) { return; }
                playback.Enabled = false;
                onUpdate(version);
                ExitApplication();
            });
        }

        /// <summary>
        /// Periodic update check. The local flag stops a new tick from starting a second check
        /// while one is still awaited, and a found version goes through whatever handler the lookup
        /// client currently holds.
        /// </summary>
        internal void StartUpdateTimer(Func<Task<Version>> checkForUpdate, int interval)
        {
            Timer timer = new Timer { Interval = interval };
            updateTimer = timer;
            bool checking = false;
            timer.Tick += async (sender, e) =>
            {
                if (checking || closing || IsDisposed) { return; }
                checking = true;
                try
                {
                    Version version = await checkForUpdate();
                    if (version != null && !closing && !IsDisposed) { lookupClient.GetUpdateHandler()(version); }
                }
                finally { checking = false; }
            };
            // The timer is disposed together with the form; OnFormClosing only stops it.
            Disposed += (sender, e) => timer.Dispose();
            timer.Start();
        }

        /// <summary>
        /// Converts Stopwatch ticks to seconds; for example 25,000,000 ticks at a frequency of
        /// 10,000,000 give 2.5.
        /// </summary>
        private static double ToSeconds(long ticks)
        {
            return ticks / (double)Stopwatch.Frequency;
        }

        /// <summary>
        /// Does nothing while a capture exists or the form is closing; OnTick calls it again once
        /// the retry time has passed.
        /// </summary>
        private void StartCapture()
        {
            if (audioCapture != null || closing) { return; }
            // The new sampler is kept in a local so the callbacks below stay tied to this capture
            // even after the field is replaced.
            AudioSampler newSampler = sampler = new AudioSampler();
            ResetRecognition(false);
            audioCapture = new AudioCapture(
                newSampler.Push,
                message => PostToUi(() =>
                {
                    if (!ReferenceEquals(sampler, newSampler)) { return; }
                    OnCaptureError(message);
                }),
                () => newSampler.Reset(captureSeconds));
            audioCapture.SetSource(currentTrack?.AppId);
            // A failure to start goes through the same backoff as a runtime error.
            try { audioCapture.Start(); }
            catch (Exception ex) { OnCaptureError(ex.Message); }
            UpdateDisplay();
        }

        /// <summary>
        /// Tears the capture down and schedules a retry with growing delay: first failure 2 s,
        /// second 5 s, third and later 10 s, since the count is capped at 3.
        /// </summary>
        private void OnCaptureError(string message)
        {
            StopCapture();
            captureError = message;
            captureFailures = Math.Min(captureFailures + 1, 3);
            int delaySeconds = captureFailures == 1 ? 2 : captureFailures == 2 ? 5 : 10;
            nextCaptureRetry = Timestamp() + delaySeconds * Stopwatch.Frequency;
            UpdateDisplay();
        }

        /// <summary>
        /// The fields are cleared before Dispose, so a callback raised while the capture shuts down
        /// finds no current sampler and is ignored.
        /// </summary>
        private void StopCapture()
        {
            AudioCapture capture = audioCapture;
            audioCapture = null;
            sampler = null;
            ResetRecognition(false);
            capture?.Dispose();
        }

        /// <summary>
        /// Clears per-window recognition state. With keepSamples false the recognizer, key tracker
        /// and frame bookkeeping are dropped as well; with true, the sampler keeps its frame queue
        /// so chord following goes on while a fresh fingerprint window starts.
        /// </summary>
        private void ResetRecognition(bool keepSamples = false)
        {
            noMatchShown = false;
            if (!keepSamples) { chordRecognizer = null; keyTracker = null; frameSource = null; processedFrames = 0; elapsedSeconds = anchorSeconds = 0; }
            audioCapture?.ForgetFormat();
            sampler?.Reset(captureSeconds, keepSamples);
            lastEvidence = null;
            lastFingerprinter = null;
            // ResetSelection also clears the chord tracker and any pending lookup, and may restore
            // retainedMatch.
            ResetSelection();
        }

        /// <summary>
        /// Reads the media session without blocking the timer; trackPollBusy stops overlapping
        /// reads, and a failed read is treated as no track.
        /// </summary>
        private async void PollTrack()
        {
            if (trackPollBusy || closing) { return; }
            trackPollBusy = true;
            try
            {
                SampleRecord track = await MediaSessionReader.ReadCurrentTrackAsync();
                if (closing) { return; }
                ApplyTrack(track);
            }
            catch (Exception)
            {
                if (!closing) { ApplyTrack(null); }
            }
            finally { trackPollBusy = false; }
        }

        /// <summary>
        /// Gives the lookup client a key built from the track, with nulls and NaN when there is
        /// none, then splits the track into active and paused before updating.
        /// </summary>
        private void ApplyTrack(SampleRecord track)
        {
            if (lookupClient.IsActive)
            {
                LookupKey key = lookupClient.ResolveKey(track != null, track != null && track.IsPlaying, track == null ? null : track.AppId, track == null ? null : track.Title, track == null ? null : track.Artist, track == null ? double.NaN : track.Position, track == null ? double.NaN : track.Duration, track == null ? null : track.PlatformOverride, track == null ? null : track.ExternalId);
                // A key change counts only if the key differs and either a stored result exists or
                // the new key is non-null with Restarted or ExternalId set; only then are playback,
                // matches and recognition wiped.
                bool keyChanged = !lookupClient.IsSameKey(key) && (lookupClient.CurrentResultCode >= 0 || key != null && (key.Restarted || key.ExternalId != null));
                // The key update runs without waiting; AwaitQuietly swallows its failure.
                AwaitQuietly(lookupClient.SetCurrentKeyAsync(key));
                if (keyChanged)
                {
                    playback.Reset();
                    retainedMatch = activeMatch = null;
                    currentCaption = null;
                    ResetRecognition(false);
                }
            }
            // A paused track goes to inactiveTrack and UpdateTrack receives null, so recognition
            // treats it like no track while the display can still name it.
            inactiveTrack = track != null && !track.IsPlaying ? track : null;
            UpdateTrack(inactiveTrack == null ? track : null);
        }

        /// <summary>
        /// Makes a track the current one and decides whether recognition must restart.
        /// </summary>
        private void UpdateTrack(SampleRecord track)
        {
            // Grace for a vanished track: while an active track exists and nothing is paused, the
            // first two empty polls return early; the third (counter reaches 3) goes through. At
            // one poll per second that is about 3 s.
            if (track == null && currentTrack != null && inactiveTrack == null && ++missingTrackPolls < 3) { return; }
            missingTrackPolls = 0;
            SampleRecord previous = currentTrack;
            // If the track disappears while a match is committed and audio is still heard, the
            // match is kept rather than reset.
            bool keepMatch = track == null && inactiveTrack == null && previous != null && previous.IsPlaying && activeMatch != null && IsListening();
            SampleRecord effective = track ?? inactiveTrack;
            // A retained match for another track is dropped; for the same track it takes on the
            // newer record when that one has an artist, so the subtitle stays filled in.
            if (retainedMatch != null && effective != null && !IsSameTrack(retainedMatch.Track, effective)) { retainedMatch = null; }
            else if (retainedMatch != null && effective != null && !string.IsNullOrWhiteSpace(effective.Artist)) { retainedMatch.Track = effective; }
            // Some sessions report an empty subtitle for a moment; the previous subtitle is
            // carried over when title and source are the same, so TrackKey does not change and
            // recognition is not reset.
            if (previous != null && track != null && string.IsNullOrWhiteSpace(track.Artist) && string.Equals(previous.Title, track.Title, StringComparison.OrdinalIgnoreCase) && string.Equals(previous.AppId, track.AppId, StringComparison.OrdinalIgnoreCase)) { track.Artist = previous.Artist; }
            bool trackChanged = !string.Equals(TrackKey(previous), TrackKey(track), StringComparison.OrdinalIgnoreCase);
            bool activityChanged = previous != null && track != null && previous.IsPlaying != track.IsPlaying;
            currentTrack = track;
            // The capture is told the current track's source on every update, including null when
            // no track is active.
            audioCapture?.SetSource(track?.AppId);
            if (trackChanged)
            {
                // Cached track info is looked up only when the track changes and has a subtitle;
                // without one it is cleared.
                cachedTrackInfo = track == null || string.IsNullOrWhiteSpace(track.Artist) ? null : trackLookup.Find(track.Title, track.Artist);
            }
            // Recognition restarts on a new track or a play/pause change, unless a committed match
            // is being kept.
            if ((trackChanged || activityChanged) && !keepMatch) { ResetRecognition(false); }
            UpdateDisplay();
        }

        /// <summary>
        /// Case-insensitive identity key made of trimmed title, subtitle and source joined by a
        /// separator string; null when there is no track.
        /// </summary>
        private static string TrackKey(SampleRecord track)
        {
            return track == null ? null : ((track.Title ?? StringTable.LazyString14()).Trim() + StringTable.LazyString28() + (track.Artist ?? StringTable.LazyString14()).Trim() + StringTable.LazyString28() + (track.AppId ?? StringTable.LazyString14()).Trim());
        }

        /// <summary>
        /// Title and source must match ignoring case; subtitles must match only when both are
        /// non-blank, so a record without an artist still matches one with an artist.
        /// </summary>
        private static bool IsSameTrack(SampleRecord first, SampleRecord second)
        {
            if (first == null || second == null) { return false; }
            return string.Equals((first.Title ?? StringTable.LazyString14()).Trim(), (second.Title ?? StringTable.LazyString14()).Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(first.AppId, second.AppId, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(first.Artist) || string.IsNullOrWhiteSpace(second.Artist) || string.Equals(first.Artist.Trim(), second.Artist.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Menu action that drops all stored and local results for the current track and starts
        /// listening again.
        /// </summary>
        private void RefreshLookup()
        {
            lookupClient.ResetSlotState();
            playback.Reset();
            retainedMatch = activeMatch = null;
            currentCaption = null;
            ResetRecognition(false);
            UpdateDisplay();
        }

        /// <summary>
        /// True only with a running capture, sound within the last 3 s and a track that is either
        /// unknown or playing.
        /// </summary>
        private bool IsListening()
        {
            return audioCapture != null && sampler != null && sampler.IsHearingSound() && (currentTrack == null || currentTrack.IsPlaying);
        }

        /// <summary>
        /// One step of recognition for the current window. Before a match commits it fingerprints
        /// what has been captured and feeds the evidence to the chord tracker; after a match
        /// commits it only runs caption alignment.
        /// </summary>
        private async void RunRecognition()
        {
            AudioSampler source = sampler;
            if (source == null || recognitionBusy || !IsListening()) { return; }
            Fingerprinter fingerprinter = source.CurrentFingerprinter;
            if (fingerprinter == null) { return; }
            recognitionBusy = true;
            try
            {
                // After a match is committed, only alignment runs.
                if (activeMatch != null) { await AlignCaptionAsync(source, fingerprinter); return; }
                // A full window is left to StartFingerprintLookup, which UpdateDisplay starts.
                if (source.IsFingerprintFull) { return; }
                // Captured seconds are read before the fingerprint runs, so the evidence is tagged
                // with the audio length it covers.
                double seconds = source.CapturedSeconds;
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The fingerprint runs on the thread pool; the await resumes on the UI thread.
                ChordEvidence evidence = await Task.Run(() => fingerprinter.ReadKey());
                // The result is dropped if, during the await, the sampler or fingerprinter was
                // replaced, a match committed, a full lookup began or listening stopped.
                if (closing || sampler != source || !ReferenceEquals(fingerprinter, source.CurrentFingerprinter) || activeMatch != null || pendingFingerprinter != null || !IsListening()) { return; }
                fingerprintMs = stopwatch.Elapsed.TotalMilliseconds;
                lastEvidence = evidence;
                chordTracker.Observe(evidence, seconds);
                UpdateDisplay();
                if (currentCaption != null && !source.IsFingerprintFull) { await AlignCaptionAsync(source, fingerprinter); }
            }
            catch (Exception)
            {
                // A failure resets recognition only when nothing has moved on since the
                // fingerprint began.
                if (!closing && ReferenceEquals(sampler, source) && ReferenceEquals(fingerprinter, source.CurrentFingerprinter) && activeMatch == null && pendingFingerprinter == null) { ResetRecognition(false); }
            }
            finally
            {
                recognitionBusy = false;
                // Beat following resumes here if the same window is still current, since OnTick
                // skips it while recognitionBusy is set.
                if (!closing && ReferenceEquals(sampler, source) && ReferenceEquals(source.CurrentFingerprinter, fingerprinter)) { FollowBeat(); }
            }
        }

        /// <summary>
        /// Timer body, run every 200 ms.
        /// </summary>
        private void OnTick()
        {
            tickCount++;
            // Restarts a failed capture once its backoff time is reached.
            if (audioCapture == null && Timestamp() >= nextCaptureRetry) { StartCapture(); }
            if (sampler != null)
            {
                // Silence clears any started window, so the next sound begins a fresh fingerprint;
                // hearing sound clears the error and the backoff count.
                if (!sampler.IsHearingSound() && (sampler.CurrentFingerprinter != null || lastEvidence != null)) { ResetRecognition(false); }
                else if (sampler.IsHearingSound()) { captureFailures = 0; captureError = null; }
            }
            // Frames are drained every tick, so the recognizer and key tracker stay within about a
            // second of the audio.
            DrainFrames();
            inTick = true;
            try
            {
                // Every fifth tick (about once a second) the track is polled and recognition runs;
                // on tick 3 of each five an extra pass runs while less than 10 s is captured and
                // no caption exists yet, so a first guess appears sooner.
                if (tickCount % 5 == 0) { PollTrack(); RunRecognition(); }
                else if (tickCount % 5 == 3 && currentCaption == null && activeMatch == null && sampler != null && sampler.CapturedSeconds < 10) { RunRecognition(); }
            }
            finally { inTick = false; }
            // Every 20 ticks (about 4 s) the opacity is read back, unless the user is holding the
            // slider.
            if (tickCount % 20 == 0 && !canvas.IsSliderHeld()) { ReadOpacity(); }
            UpdateDisplay();
            // Skipped while recognition or a full lookup is busy; those paths call FollowBeat
            // themselves when they finish.
            if (!recognitionBusy && pendingFingerprinter == null) { FollowBeat(); }
        }

        /// <summary>
        /// Chooses what the labels show. A committed match comes first, then the chosen caption,
        /// then the live analysis; stored lookup results and cached track info can override or fill
        /// in the chord. The status line names the current state and the seconds left in the
        /// window.
        /// </summary>
        private void UpdateDisplay()
        {
            Fingerprinter fingerprinter = sampler?.CurrentFingerprinter;
            // A new fingerprinter means a new window, so old evidence and selection state are
            // dropped here even if no reset ran.
            if (!ReferenceEquals(fingerprinter, lastFingerprinter)) { lastFingerprinter = fingerprinter; lastEvidence = null; ResetSelection(); }
            bool listening = IsListening();
            CaptionInfo caption = null;
            if (listening)
            {
                JumpToSlot(GetFollowedIndex());
                // The full-window lookup starts from here, once the window is full and neither a
                // match nor another lookup exists.
                if (activeMatch == null && pendingFingerprinter == null && sampler.IsFingerprintFull) { StartFingerprintLookup(sampler, fingerprinter); }
                if (currentCaption == null && activeMatch == null && pendingFingerprinter == null)
                {
                    // The stable chord is used only when the recognizer has caught up: with elapsed
                    // 12.4 s and 12 frames the gap is 0.4, within 0.75; with 11 frames it is 1.4
                    // and the stable chord is -1.
                    int stableChord = chordRecognizer != null && (elapsedSeconds - chordRecognizer.GetFrameCount()) <= 0.75 ? chordRecognizer.GetStableChord() : -1;
                    CaptionInfo candidate = chordTracker.EarlyGuess(sampler.CapturedSeconds, stableChord, lastEvidence);
                    // The tracker's candidate becomes the caption only if PlaybackController
                    // accepts it.
                    if (candidate != null) { candidate = playback.SelectNote(candidate, StringTable.LazyString29(), false, false); }
                    if (candidate != null) { currentCaption = candidate; RestartAlignment(); }
                }
                caption = activeMatch != null ? activeMatch.Caption : (currentCaption ?? chordTracker.LiveReading(sampler.CapturedSeconds));
            }
            else if (activeMatch != null && currentTrack != null && currentTrack.IsPlaying) { caption = activeMatch.Caption; }
            if (listening)
            {
                // A choice that PlaybackController had held back may be returned here and applied.
                CaptionInfo retry = playback.RetryPending();
                if (retry != null) { ShowCaption(retry); }
            }
            if (listening) { caption = lookupClient.PreferStoredResult(caption); }
            string primary = caption?.Primary;
            string label = caption?.PrimaryLabel;
            string status = caption == null ? StringTable.LazyString30() : caption.Secondary;
            // A stored result code is shown when the track is active and either the caption agrees
            // with it or the client resolves a slot.
            bool resultShown = currentTrack != null && currentTrack.IsPlaying && lookupClient.CurrentResultCode >= 0 && (caption == null || PlaybackController.GetNoteIndex(caption) == lookupClient.CurrentResultCode || lookupClient.ResolveSlot(-1) >= 0);
            if (resultShown)
            {
                CaptionInfo stored = PlaybackController.CreateNote(lookupClient.CurrentResultCode);
                primary = stored.Primary;
                label = stored.PrimaryLabel;
            }
            // With no chord yet, the client's slot result and then cached track info fill the
            // label; cached info also changes the status text.
            if (listening && activeMatch == null && string.IsNullOrEmpty(primary) && lookupClient.CurrentResultSlot >= 0)
            {
                CaptionInfo slotCaption = PlaybackController.CreateNote(lookupClient.CurrentResultSlot);
                primary = slotCaption.Primary;
                label = slotCaption.PrimaryLabel;
            }
            if (listening && activeMatch == null && string.IsNullOrEmpty(primary) && cachedTrackInfo != null) { primary = cachedTrackInfo.Pitch; label = cachedTrackInfo.Mode; status = StringTable.LazyString31(); }
            if (listening && activeMatch == null)
            {
                // State word: has a caption, still waiting, or a chord from another source; a
                // shown result then picks one of two states by whether the local caption agrees
                // with it, and a first no-match overrides an empty label.
                string state = currentCaption != null ? StringTable.LazyString34() : string.IsNullOrEmpty(primary) ? StringTable.LazyString33() : StringTable.LazyString32();
                if (resultShown) { state = PlaybackController.GetNoteIndex(currentCaption) == lookupClient.CurrentResultCode ? StringTable.LazyString36() : StringTable.LazyString35(); }
                if (noMatchShown && string.IsNullOrEmpty(primary)) { state = StringTable.LazyString37(); }
                // Seconds left until the window is full, rounded up: with a 30 s window and 12.3 s
                // captured it shows 18. A pending lookup shows a fixed text instead.
                status = pendingFingerprinter == null ? Localizer.Format(StringTable.LazyString38(), new object[] { Localizer.Translate(state), Math.Max(0, (int)Math.Ceiling(sampler.FingerprintSeconds - sampler.CapturedSeconds)) }) : StringTable.LazyString39();
            }
            primaryLabel.Text = string.IsNullOrEmpty(primary) ? StringTable.LazyString22() : primary.Replace(StringTable.LazyString40(), StringTable.LazyString41()).Replace(StringTable.LazyString42(), StringTable.LazyString43());
            secondaryLabel.Text = Localizer.Translate(string.IsNullOrEmpty(primary) ? StringTable.LazyString23() : label == StringTable.LazyString44() ? StringTable.LazyString48() : label == StringTable.LazyString45() ? StringTable.LazyString47() : StringTable.LazyString46());
            if (resultShown && (lookupClient.ConfirmedSlot < 0 || !listening)) { secondaryLabel.Text += StringTable.LazyString49() + Localizer.Translate(StringTable.LazyString35()); }
            // A confirmed slot adds its marker to the label and replaces the status while
            // listening.
            if (lookupClient.ConfirmedSlot >= 0 && listening) { secondaryLabel.Text += StringTable.LazyString49() + Localizer.Translate(StringTable.LazyString50()); status = StringTable.LazyString51(); }
            primaryLabel.ForeColor = string.IsNullOrEmpty(primary) ? DimColor : TextColor;
            // The status priority is: no capture, then paused track, then the computed status,
            // then an idle text.
            statusLabel.Text = Localizer.Translate(audioCapture == null ? StringTable.LazyString54() : inactiveTrack != null ? StringTable.LazyString53() : (listening || caption != null) ? status : StringTable.LazyString52());
            if (playback.Enabled && playback.LastError != null && (listening || caption != null)) { statusLabel.Text += StringTable.LazyString49() + Localizer.Translate(StringTable.LazyString55()); }
            // The canvas redraws from the final label text; the last flag is true only while
            // listening without a committed match.
            canvas.ShowText(primaryLabel.Text, secondaryLabel.Text, statusLabel.Text, listening && activeMatch == null);
            UpdateStatusText();
        }

        /// <summary>
        /// Moves finished one-second frames from the sampler into the chord recognizer and key
        /// tracker, rebuilding both when the sampler or its generation changes.
        /// </summary>
        private void DrainFrames()
        {
            AudioSampler source = sampler;
            if (source == null)
            {
                frameSource = null;
                chordRecognizer = null;
                keyTracker = null;
                return;
            }
            int generation, frameSize;
            // elapsedSeconds is refreshed on every drain, even when no frames are returned.
            float[][] frames = source.TakeFrames(out generation, out frameSize, out elapsedSeconds);
            // A generation change means the sampler dropped or restarted its frames, so the
            // analyzers must restart instead of joining unrelated audio.
            if (!ReferenceEquals(source, frameSource) || generation != samplerGeneration)
            {
                frameSource = source;
                samplerGeneration = generation;
                chordRecognizer = null; keyTracker = null; anchorSeconds = 0; processedFrames = 0;
            }
            if (frames.Length == 0) { return; }
            // The analyzers are built lazily with the frame size of the first batch, which the
            // sampler sets to its sample rate.
            if (chordRecognizer == null) { chordRecognizer = new ChordRecognizer(frameSize); keyTracker = new KeyTracker(frameSize); }
            foreach (float[] frame in frames) { chordRecognizer.AddSamples(frame); keyTracker.Analyze(frame); }
        }

        /// <summary>
        /// Picks the slot to follow: none without a stored code, with a confirmed slot or without a
        /// sampler; the stored code itself once the client says enough has been heard; otherwise the
        /// tracker's nearest pitch to that code.
        /// </summary>
        private int GetFollowedIndex()
        {
            int code = lookupClient.CurrentResultCode;
            if (code < 0 || lookupClient.ConfirmedSlot >= 0 || sampler == null) { return -1; }
            double position = currentTrack?.Position ?? double.NaN;
            if (lookupClient.HasHeardEnough(Math.Max(sampler.CapturedSeconds, elapsedSeconds), position)) { return code; }
            return chordTracker.SlotToFollow(code, lastEvidence, sampler.CapturedSeconds, lookupClient.IsResultLocked);
        }

        /// <summary>
        /// Applies the client's result for the slot, if it gives one.
        /// </summary>
        private void JumpToSlot(int slot)
        {
            CaptionInfo caption = lookupClient.TakeResultForSlot(playback, slot);
            if (caption != null) { ShowCaption(caption); }
        }

        /// <summary>
        /// PlaybackController's note mapper; returns -1 to refuse a note.
        /// </summary>
        private int MapNote(string source, int index)
        {
            int current = PlaybackController.GetNoteIndex(playback.CurrentNote);
            if (!IsListening()) { return -1; }
            // A request from LookupClient (the source it passes to SelectNote) keeps its index.
            if (source == StringTable.LazyString56()) { return index; }
            // A note already on the confirmed slot is never moved.
            if (current >= 0 && current == lookupClient.ConfirmedSlot) { return -1; }
            // A slot resolved by the lookup client takes precedence over local analysis.
            int slot = lookupClient.ResolveSlot(GetFollowedIndex());
            if (slot >= 0) { return slot; }
            // The key tracker is used only when its frames came from the current sampler and
            // generation; otherwise -1.
            if (sampler == null || !ReferenceEquals(sampler, frameSource) || sampler.Generation != samplerGeneration) { return -1; }
            // Without a key tracker the index is kept only if nothing is selected or it equals the
            // current note.
            int chosen = keyTracker == null ? (current >= 0 && current != index ? -1 : index) : keyTracker.SelectChord(current, index, anchorSeconds, source == StringTable.LazyString57());
            return lookupClient.ClampSlot(chosen);
        }

        /// <summary>
        /// Checks for a chord change once per new recognizer frame and steps the note when one is
        /// found.
        /// </summary>
        private void FollowBeat()
        {
            if (inTick || recognitionBusy || pendingFingerprinter != null || chordRecognizer == null || chordRecognizer.GetFrameCount() == processedFrames || !IsListening()) { return; }
            processedFrames = chordRecognizer.GetFrameCount();
            StepToNote(chordRecognizer.DetectChordChange(PlaybackController.GetNoteIndex(playback.CurrentNote), anchorSeconds));
        }

        /// <summary>
        /// Makes a caption current, writes it into the committed match as well, and restarts
        /// alignment for it.
        /// </summary>
        private void ShowCaption(CaptionInfo caption)
        {
            currentCaption = caption;
            if (activeMatch != null) { activeMatch.Caption = caption; }
            RestartAlignment();
        }

        /// <summary>
        /// Asks PlaybackController to move to the detected note index; the request is locked when a
        /// caption already exists or playback is locked.
        /// </summary>
        private void StepToNote(int index)
        {
            if (!IsListening()) { return; }
            bool locked = currentCaption != null || playback.IsLocked;
            CaptionInfo caption = playback.SelectNote(PlaybackController.CreateNote(index), StringTable.LazyString57(), false, locked);
            if (caption == null) { return; }
            ShowCaption(caption);
            UpdateDisplay();
        }

        /// <summary>
        /// Clears selection state for a new window. Playback choices survive only while the same
        /// track continues, and a retained match comes back if its track is active again.
        /// </summary>
        private void ResetSelection()
        {
            SampleRecord track = currentTrack ?? inactiveTrack;
            if (track == null || !IsSameTrack(lastSelectionTrack, track)) { playback.Reset(); currentCaption = null; }
            lastSelectionTrack = track;
            chordTracker.Reset();
            pendingFingerprinter = null;
            activeMatch = retainedMatch != null && currentTrack != null && currentTrack.IsPlaying && IsSameTrack(retainedMatch.Track, currentTrack) ? retainedMatch : null;
            if (activeMatch != null) { currentCaption = activeMatch.Caption; }
            RestartAlignment();
        }

        /// <summary>
        /// Cancels and forgets the source without disposing it; AlignCaptionAsync disposes its own
        /// source, so an already disposed one is ignored.
        /// </summary>
        private static void CancelAndClear(ref CancellationTokenSource source)
        {
            CancellationTokenSource current = source;
            source = null;
            if (current != null)
            {
                try { current.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Handles a full fingerprint window: it fingerprints the whole window, sends the evidence
        /// to the lookup client and commits a result. The rest of this method runs on the thread
        /// pool after ConfigureAwait(false) and only reads locals until PostToUi.
        /// </summary>
        private async void StartFingerprintLookup(AudioSampler source, Fingerprinter fingerprinter)
        {
            if (fingerprinter == null) { return; }
            // Set at once, so UpdateDisplay does not start a second lookup for the same window.
            pendingFingerprinter = fingerprinter;
            // The snapshot records the track and window length at the start, not at commit time.
            MatchSnapshot snapshot = new MatchSnapshot { Track = currentTrack, Seconds = source.FingerprintSeconds };
            double seconds = source.FingerprintSeconds;
            string keyId = lookupClient.CurrentKeyId;
            Task<ChordEvidence> fingerprintTask = Task.Run(() => fingerprinter.ReadKey());
            // The evidence is submitted independently of the wait below, so a slow fingerprint is
            // still sent.
            AwaitQuietly(SubmitEvidenceAsync(fingerprintTask, keyId));
            // Waits at most 350 ms; a slower fingerprint is left to finish on its own and the
            // commit below goes ahead without its evidence.
            Task finished = await Task.WhenAny(fingerprintTask, Task.Delay(350)).ConfigureAwait(false);
            if (finished == fingerprintTask)
            {
                try { await fingerprintTask.ConfigureAwait(false); } catch (Exception) { }
            }
            else
            {
                AwaitQuietly(fingerprintTask);
            }
            bool succeeded = fingerprintTask.Status == TaskStatus.RanToCompletion;
            ChordEvidence evidence = succeeded ? fingerprintTask.Result : null;
            PostToUi(() =>
            {
                // Commit is dropped if, meanwhile, the sampler, pending lookup or fingerprinter
                // changed.
                if (closing || sampler != source || !ReferenceEquals(pendingFingerprinter, fingerprinter) || !ReferenceEquals(source.CurrentFingerprinter, fingerprinter)) { return; }
                if (succeeded) { chordTracker.Observe(evidence, seconds); }
                CaptionInfo suggestion = chordTracker.Suggestion(seconds);
                CaptionInfo previous = currentCaption;
                // Chooses the tracker's result, falling back to the previous caption.
                CaptionInfo result = chordTracker.ResultOrFallback(seconds, previous);
                if (result != null)
                {
                    // The committed caption copies the result but takes the suggestion's secondary
                    // label when both name the same chord.
                    snapshot.Caption = new CaptionInfo
                    {
                        Primary = result.Primary,
                        PrimaryLabel = result.PrimaryLabel,
                        Secondary = StringTable.LoadText663(),
                        SecondaryLabel = suggestion.Primary == result.Primary && suggestion.PrimaryLabel == result.PrimaryLabel ? suggestion.SecondaryLabel : result.SecondaryLabel,
                        Confidence = result.Confidence
                    };
                }
                else
                {
                    snapshot.Caption = new CaptionInfo { UseFirst = true, Secondary = StringTable.LoadText648() };
                }
                if (result != null)
                {
                    // PlaybackController may refuse the result, in which case the previous caption
                    // is kept, or an empty one if there was none.
                    CaptionInfo selected = playback.SelectNote(snapshot.Caption, StringTable.GetCachedString1272(), true, false);
                    result = selected ?? previous;
                    snapshot.Caption = result ?? new CaptionInfo { UseFirst = true };
                }
                currentCaption = result;
                // First empty result: the window restarts with frames kept and the no-match state
                // is shown; the next empty result falls through and commits.
                if (string.IsNullOrEmpty(snapshot.Caption.Primary) && !noMatchShown)
                {
                    ResetRecognition(true);
                    noMatchShown = true;
                    UpdateDisplay();
                    return;
                }
                if (string.IsNullOrEmpty(snapshot.Caption.Primary)) { snapshot.Caption.Secondary = StringTable.GetCachedString1332(); }
                activeMatch = snapshot;
                // Only a match made on an active track is retained across resets.
                if (snapshot.Track != null && snapshot.Track.IsPlaying) { retainedMatch = snapshot; }
                pendingFingerprinter = null;
                // Alignment restarts when there was no caption before or the chord or label
                // changed.
                if (previous == null || result != null && (result.Primary != previous.Primary || result.PrimaryLabel != previous.PrimaryLabel)) { RestartAlignment(); }
                UpdateDisplay();
                FollowBeat();
            });
        }

        /// <summary>
        /// Sends the fingerprint evidence with the key id read when the lookup began, so a later
        /// track change does not relabel it.
        /// </summary>
        private async Task SubmitEvidenceAsync(Task<ChordEvidence> fingerprintTask, string keyId)
        {
            ChordEvidence evidence = await fingerprintTask;
            if (closing) { return; }
            await lookupClient.SubmitCandidateAsync(keyId, evidence);
        }

        /// <summary>
        /// Awaits a task only to observe and drop its exception, so fire-and-forget calls cannot
        /// fault unobserved.
        /// </summary>
        private static async void AwaitQuietly(Task task)
        {
            try { await task; }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the status line from the track or the media session message, any capture error
        /// and the diagnostics, then stores it in lastStatusText when it differs.
        /// </summary>
        private void UpdateStatusText()
        {
            SampleRecord track = currentTrack ?? inactiveTrack;
            string text;
            if (track != null)
            {
                text = string.Concat(currentTrack == null ? Localizer.Translate(StringTable.LazyString58()) : StringTable.LazyString14(), track.Title, string.IsNullOrEmpty(track.Artist) ? StringTable.LazyString14() : StringTable.LazyString49() + track.Artist, StringTable.LazyString28(), track.AppId);
            }
            else
            {
                text = Localizer.Translate(MediaSessionReader.GetStatusMessage() ?? StringTable.LazyString59());
            }
            if (!string.IsNullOrEmpty(captureError)) { text = text + StringTable.LazyString28() + Localizer.Translate(captureError); }
            text = text + StringTable.LazyString28() + BuildDiagnostics();
            if (text == lastStatusText) { return; }
            lastStatusText = text;
        }

        /// <summary>
        /// Queues work onto the UI thread; BeginInvoke throws InvalidOperationException when the
        /// handle is gone, and that is ignored.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (closing) { return; }
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Hides to the tray when the user closes the window; a real exit goes through
        /// ExitApplication, which sets exitRequested.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Another handler has already cancelled the close, so nothing is torn down.
            if (e.Cancel) { return; }
            if (e.CloseReason == CloseReason.UserClosing && !exitRequested)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // closing is set first, so callbacks and posted work that arrive during teardown
            // return early.
            closing = true;
            if (updateTimer != null) { updateTimer.Stop(); }
            lookupClient.Dispose();
            DisposeTray();
            pollTimer.Stop();
            pollTimer.Dispose();
            CancelAndClear(ref alignmentCts);
            StopCapture();
            contextMenu.Dispose();
            statusLabel.Dispose();
        }

        /// <summary>
        /// Builds the fixed-size borderless window, the canvas and the context menu.
        /// </summary>
        private void BuildLayout()
        {
            Text = StringTable.LazyString21();
            BackColor = Color.White;
            ForeColor = TextColor;
            Font = new Font(StringTable.LazyString60(), 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(234, 252);
            // Minimum and maximum are pinned to the current size, so the window cannot be resized.
            MinimumSize = MaximumSize = Size;
            MaximizeBox = false;
            ShowIcon = false;
            DoubleBuffered = true;

            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            primaryLabel.TextAlign = secondaryLabel.TextAlign = ContentAlignment.MiddleCenter;
            primaryLabel.AccessibleName = StringTable.LazyString61();
            secondaryLabel.AccessibleName = StringTable.LazyString62();
            statusLabel.AccessibleName = StringTable.LazyString63();
            statusLabel.Visible = false;
            canvas = new OpacityCanvas(primaryLabel, secondaryLabel)
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 0, 16),
                TabIndex = 0
            };
            canvas.SetOpacityHandler(OnOpacityChanged);
            canvas.SetDragLink(dragLink);
            Controls.Add(canvas);
            skin = SkinCatalog.LoadSelectedSkin(SkinCatalog.GetSettingsPath());
            canvas.ShowSkin(skin);

            ToolStripMenuItem skinMenu = new ToolStripMenuItem(StringTable.LazyString64());
            // One item per skin; choosing one applies it, moves the check mark and saves the
            // choice.
            foreach (Skin candidate in SkinCatalog.Skins)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(candidate.DisplayName) { Checked = ReferenceEquals(candidate, skin) };
                item.Click += (sender, e) =>
                {
                    skin = candidate;
                    canvas.ShowSkin(candidate);
                    foreach (ToolStripMenuItem other in skinMenu.DropDownItems) { other.Checked = ReferenceEquals(other, item); }
                    SkinCatalog.SaveSelectedSkin(candidate, SkinCatalog.GetSettingsPath());
                };
                skinMenu.DropDownItems.Add(item);
            }
            contextMenu.Items.Add(skinMenu);
            contextMenu.Items.Add(StringTable.LazyString65(), null, (sender, e) => RefreshLookup());
            contextMenu.Items.Add(new ToolStripSeparator());

            TopMost = settings.LoadTopMost();
            ToolStripMenuItem topMostItem = new ToolStripMenuItem(StringTable.LazyString66()) { CheckOnClick = true, Checked = TopMost };
            topMostItem.Click += (sender, e) =>
            {
                TopMost = topMostItem.Checked;
                // On a save failure that passes the exception filter, TopMost keeps the clicked
                // value and only a message is shown.
                try { settings.SaveTopMost(TopMost); }
                catch (Exception ex) when (ExceptionFilter.IsRecoverable(ex))
                {
                    MessageBox.Show(string.Concat(Localizer.Translate(StringTable.GetCachedString1123()), StringTable.LazyString28(), Localizer.Translate(ex.Message)), Localizer.Translate(StringTable.LazyString21()));
                }
            };
            contextMenu.Items.Add(topMostItem);
            contextMenu.Items.Add(StringTable.LazyString67(), null, (sender, e) => HideToTray());
            contextMenu.Items.Add(StringTable.LazyString68(), null, (sender, e) => ExitApplication());
            ContextMenuStrip = contextMenu;
            canvas.ContextMenuStrip = contextMenu;
            primaryLabel.ContextMenuStrip = secondaryLabel.ContextMenuStrip = statusLabel.ContextMenuStrip = contextMenu;
            dragLink.ContextMenuStrip = contextMenu;
            // The overlay handles hit-testing for dragging, through WndProc.
            overlay = new WindowOverlay(this, canvas, dragLink);
        }

        private static void OpenHomepage()
        {
            Website.OpenHomepage();
        }

        /// <summary>
        /// Creates the window with the layered extended style (WS_EX_LAYERED, 0x80000) unless the
        /// overlay has fallen back to a window region, which its UsesRegionFallback reports as true.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                if (overlay == null || !overlay.UsesRegionFallback())
                {
                    parameters.ExStyle |= 0x80000;
                }
                return parameters;
            }
        }

        private static TableLayoutPanel CreatePanel(int columns, int rows, Padding padding)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Padding = padding, Margin = new Padding(0) };
        }

        private static void AddRow(TableLayoutPanel panel, int height) => panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        private static Label CreateLabel(string text, float size, Color color, bool bold)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, Margin = new Padding(0), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = color, Font = new Font(StringTable.LazyString60(), size, bold ? FontStyle.Bold : FontStyle.Regular) };
        }

        /// <summary>
        /// Diagnostics text: the caption's secondary label, the seconds analysed with the last
        /// fingerprint time, and a fixed trailing text.
        /// </summary>
        private string BuildDiagnostics()
        {
            CaptionInfo caption = activeMatch != null ? activeMatch.Caption : sampler == null ? null : chordTracker.LiveReading(sampler.CapturedSeconds);
            // With a committed match this shows the window length from the snapshot instead of the
            // live captured time.
            double seconds = activeMatch != null ? activeMatch.Seconds : sampler == null ? 0 : sampler.CapturedSeconds;
            return string.Concat(
                Localizer.Translate(caption == null ? StringTable.LazyString69() : caption.SecondaryLabel),
                StringTable.LazyString28(),
                Localizer.Format(StringTable.LazyString70(), new object[] { seconds.ToString(StringTable.LazyString71()), fingerprintMs.ToString(StringTable.LazyString72()) }),
                StringTable.LazyString28(),
                Localizer.Translate(StringTable.LazyString73()));
        }

        /// <summary>
        /// Re-applies translated text to accessible names, both menus and the tray, then redraws.
        /// </summary>
        private void ApplyLanguage()
        {
            primaryLabel.AccessibleName = Localizer.Translate(StringTable.LazyString61());
            secondaryLabel.AccessibleName = Localizer.Translate(StringTable.LazyString62());
            statusLabel.AccessibleName = Localizer.Translate(StringTable.LazyString63());
            canvas.AccessibleName = Localizer.Translate(StringTable.LazyString74());
            dragLink.AccessibleName = Localizer.Format(StringTable.LazyString75(), new object[] { Website.HostName });
            TranslateItems(contextMenu.Items);
            if (notifyIcon != null)
            {
                notifyIcon.Text = Localizer.Translate(StringTable.LazyString21());
                TranslateItems(trayMenu.Items);
                trayMenu.Items[StringTable.LazyString76()].AccessibleDescription = Localizer.Translate(PrivacyNotice);
                ToolStripMenuItem languageMenu = (ToolStripMenuItem)trayMenu.Items[StringTable.LazyString78()];
                // Checks the language item whose name equals the override language; if none
                // matches, no item is checked.
                foreach (ToolStripMenuItem item in languageMenu.DropDownItems) { item.Checked = item.Name == Localizer.GetOverrideLanguage(); }
            }
            UpdateDisplay();
        }

        /// <summary>
        /// The untranslated text is saved in Tag the first time, so later language switches
        /// translate from that source rather than from already translated text.
        /// </summary>
        private static void TranslateItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                if (item is ToolStripSeparator) { continue; }
                if (item.Tag == null) { item.Tag = item.Text; }
                item.Text = Localizer.Translate((string)item.Tag);
                if (item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems) { TranslateItems(dropDown.DropDownItems); }
            }
        }

        /// <summary>
        /// Choosing a language saves it first and applies it only if saving succeeds.
        /// </summary>
        private ToolStripMenuItem CreateLanguageMenu()
        {
            var menu = new ToolStripMenuItem(StringTable.LazyString79()) { Name = StringTable.LazyString78() };
            foreach (string language in Localizer.SupportedLanguages)
            {
                var item = new ToolStripMenuItem(Localizer.GetDisplayName(language)) { Name = language };
                item.Click += (sender, e) =>
                {
                    try { Localizer.SaveLanguage(settings.SettingsDirectory, item.Name); }
                    catch (Exception ex) when (ExceptionFilter.IsRecoverable(ex))
                    {
                        MessageBox.Show(this, string.Concat(Localizer.Translate(StringTable.GetCachedString1118()), StringTable.LazyString28(), Localizer.Translate(ex.Message)), Localizer.Translate(StringTable.LazyString21()));
                        return;
                    }
                    ApplyLanguage();
                };
                menu.DropDownItems.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Loads the embedded icon at the requested size and returns a clone, so the result does
        /// not depend on the stream and icon that the using blocks dispose.
        /// </summary>
        private static Icon LoadIcon(Size size)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.LazyString80()))
            {
                if (stream == null) { throw new InvalidOperationException(StringTable.LazyString81()); }
                using (Icon icon = new Icon(stream, size)) { return (Icon)icon.Clone(); }
            }
        }

        private void ApplyWindowIcon()
        {
            windowIcon = LoadIcon(SystemInformation.IconSize);
            Icon = windowIcon;
            ShowIcon = true;
        }

        /// <summary>
        /// Creates the tray icon and its menu once; a left click restores the window.
        /// </summary>
        private void EnsureTrayIcon()
        {
            if (notifyIcon != null || closing) { return; }
            trayIconImage = LoadIcon(SystemInformation.SmallIconSize);
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add(StringTable.LazyString82(), null, (sender, e) => RestoreWindow());
            trayMenu.Items.Add(StringTable.LazyString65(), null, (sender, e) => RefreshLookup());
            ToolStripItem privacyItem = trayMenu.Items.Add(StringTable.LazyString83(), null, (sender, e) => MessageBox.Show(this, Localizer.Translate(PrivacyNotice), Localizer.Translate(StringTable.LazyString87()), MessageBoxButtons.OK, MessageBoxIcon.Asterisk));
            privacyItem.Name = StringTable.LazyString76();
            trayMenu.Items.Add(CreateLanguageMenu());
            ToolStripMenuItem startupItem = new ToolStripMenuItem(StringTable.LazyString84());
            trayMenu.Items.Add(startupItem);
            // The startup item's check state is read from settings each time the menu opens and
            // after each click, so it shows the stored value.
            trayMenu.Opening += (sender, e) => UpdateStartupItem(startupItem);
            startupItem.Click += (sender, e) =>
            {
                try { settings.SetStartupEnabled(!startupItem.Checked); }
                catch (Exception ex) when (ExceptionFilter.IsRecoverable(ex))
                {
                    MessageBox.Show(string.Concat(Localizer.Translate(StringTable.GetCachedString1128()), StringTable.LazyString28(), Localizer.Translate(ex.Message)), Localizer.Translate(StringTable.LazyString21()));
                }
                UpdateStartupItem(startupItem);
            };
            trayMenu.Items.Add(StringTable.LazyString85(), null, (sender, e) => OpenHomepage());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(StringTable.LazyString68(), null, (sender, e) => ExitApplication());
            notifyIcon = new NotifyIcon { Icon = trayIconImage, ContextMenuStrip = trayMenu, Text = StringTable.LazyString21() };
            notifyIcon.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) { RestoreWindow(); } };
            ApplyLanguage();
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Reflects the stored setting; if reading it fails with a filtered exception the item is
        /// disabled and the message becomes its tooltip.
        /// </summary>
        private void UpdateStartupItem(ToolStripMenuItem item)
        {
            try
            {
                item.Checked = settings.IsStartupEnabled();
                item.Enabled = true;
                item.ToolTipText = StringTable.LazyString14();
            }
            catch (Exception ex) when (ExceptionFilter.IsRecoverable(ex))
            {
                item.Checked = false;
                item.Enabled = false;
                item.ToolTipText = Localizer.Translate(ex.Message);
            }
        }

        private void RestoreWindow()
        {
            if (closing || IsDisposed) { return; }
            ShowInTaskbar = true;
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            Show();
            Activate();
        }

        /// <summary>
        /// The tray icon is created before hiding, so the hidden window always has a way back.
        /// </summary>
        private void HideToTray()
        {
            if (closing || IsDisposed) { return; }
            EnsureTrayIcon();
            ShowInTaskbar = false;
            Hide();
        }

        /// <summary>
        /// exitRequested lets OnFormClosing do a real close instead of hiding to the tray.
        /// </summary>
        private void ExitApplication()
        {
            exitRequested = true;
            Close();
        }

        /// <summary>
        /// Handles two messages whose ids come from Program; the non-zero checks stop an id of 0
        /// from matching message 0.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Replies 1 and defers the exit with BeginInvoke, so the message returns before the
            // form closes.
            if (m.Msg == Program.CloseMessageId && Program.CloseMessageId != 0)
            {
                m.Result = new IntPtr(1);
                BeginInvoke(new Action(ExitApplication));
                return;
            }
            if (m.Msg == Program.ActivateMessageId && Program.ActivateMessageId != 0)
            {
                RestoreWindow();
                return;
            }
            // Messages the overlay handles never reach the base window procedure.
            if (overlay != null && overlay.HandleNcHitTest(ref m)) { return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Each resource is nulled after disposal, so calling this from both OnFormClosing and
        /// Dispose does no harm.
        /// </summary>
        private void DisposeTray()
        {
            if (notifyIcon != null) { notifyIcon.Visible = false; notifyIcon.Dispose(); notifyIcon = null; }
            if (trayMenu != null) { trayMenu.Dispose(); trayMenu = null; }
            if (trayIconImage != null) { trayIconImage.Dispose(); trayIconImage = null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { lookupClient.Dispose(); }
            if (disposing && overlay != null) { overlay.Dispose(); overlay = null; }
            if (disposing) { DisposeTray(); }
            base.Dispose(disposing);
            // The window icon is disposed only after base.Dispose has torn down the window that
            // uses it.
            if (disposing && windowIcon != null) { windowIcon.Dispose(); windowIcon = null; }
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when the clipboard cannot be opened; that
        /// case shows a message instead.
        /// </summary>
        private void CopyDiagnostics()
        {
            try { Clipboard.SetText(DiagnosticLog.BuildReport()); }
            catch (ExternalException) { MessageBox.Show(this, Localizer.Translate(StringTable.LazyString86()), Localizer.Translate(StringTable.LazyString21())); }
        }

        /// <summary>
        /// The canvas callback only records the value; ApplyOpacity sends whichever value is newest
        /// when it gets to run.
        /// </summary>
        private void OnOpacityChanged(double value)
        {
            pendingOpacity = value;
            ApplyOpacity();
        }

        /// <summary>
        /// Sends opacity values one at a time. Values that arrive during a call collapse to the
        /// newest, so slider moves to 0.4, 0.5 and 0.6 during the first call lead to a second call
        /// with only 0.6.
        /// </summary>
        private async void ApplyOpacity()
        {
            if (opacityBusy || closing || !pendingOpacity.HasValue) { return; }
            // Without a reader, the request is dropped and the canvas gets a failure reading.
            if (opacityReader == null)
            {
                pendingOpacity = null;
                canvas.ShowReading(new SliderReading { Error = StringTable.GetCachedString1333() });
                return;
            }
            opacityBusy = true;
            try
            {
                while (pendingOpacity.HasValue && !closing)
                {
                    double value = pendingOpacity.Value;
                    pendingOpacity = null;
                    SliderReading reading = await opacityReader.SetOpacityAsync(value);
                    // A reading is applied only if no newer value is waiting, so the canvas never
                    // jumps back to a stale level.
                    if (!closing && !pendingOpacity.HasValue) { ApplyReading(reading); }
                }
            }
            catch (Exception)
            {
                if (!closing) { canvas.ShowReading(new SliderReading { Error = StringTable.LoadText598() }); }
            }
            finally { opacityBusy = false; }
        }

        /// <summary>
        /// Reads the current opacity back. It is skipped while a set is running or while the user
        /// holds the slider, and the result is dropped if a new value was requested meanwhile.
        /// </summary>
        private async void ReadOpacity()
        {
            if (opacityReader == null || opacityBusy || closing || canvas.IsSliderHeld()) { return; }
            opacityBusy = true;
            try
            {
                SliderReading reading = await opacityReader.ReadOpacityAsync();
                if (!closing && !canvas.IsSliderHeld() && !pendingOpacity.HasValue) { ApplyReading(reading); }
            }
            catch (Exception)
            {
                if (!closing) { canvas.ShowReading(new SliderReading { Error = StringTable.LoadText598() }); }
            }
            finally
            {
                opacityBusy = false;
                // A value requested during the read is sent as soon as the read ends.
                if (!closing && pendingOpacity.HasValue) { ApplyOpacity(); }
            }
        }

        /// <summary>
        /// Only successful readings are saved as the range to restore at the next start.
        /// </summary>
        private void ApplyReading(SliderReading reading)
        {
            if (rangeStore != null && reading.IsSuccess()) { rangeStore.Save(reading); }
            canvas.ShowReading(reading);
        }

        /// <summary>
        /// Invalidates any running alignment, clears the throttle and restarts the detector from
        /// the current caption at the sampler's total time.
        /// </summary>
        private void RestartAlignment()
        {
            captionVersion++;
            CancelAndClear(ref alignmentCts);
            lastAlignmentTime = -100;
            chordDetector.Start(currentCaption ?? activeMatch?.Caption, sampler == null ? 0 : sampler.TotalSeconds);
        }

        /// <summary>
        /// Checks the current caption against the most recent audio. It needs at least 16 s of
        /// audio and runs at most once every 2 s of source time; it fingerprints the last 8 s and
        /// 16 s, and if the detector finds another chord that playback accepts, it replaces the
        /// caption.
        /// </summary>
        private async Task AlignCaptionAsync(AudioSampler source, Fingerprinter fingerprinter)
        {
            if (!alignmentEnabled || lookupClient.HasUnlockedResult || (currentCaption == null && activeMatch == null) || source.TotalSeconds < 16 || source.TotalSeconds - lastAlignmentTime < 2) { return; }
            SampleSnapshot snapshot = source.LongSnapshot();
            // The snapshot's SampleRate counts samples per second, so at 44,100 it needs 705,600
            // samples for 16 s.
            if (snapshot == null || snapshot.Samples.Length < snapshot.SampleRate * 16) { return; }
            // The snapshot's Seconds is used as the source time of this pass, for the throttle and
            // the staleness check.
            lastAlignmentTime = snapshot.Seconds;
            int version = captionVersion;
            MatchSnapshot match = activeMatch;
            CaptionInfo caption = currentCaption;
            CancellationTokenSource cts = new CancellationTokenSource();
            alignmentCts = cts;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                float[] longWindow = TakeTail(snapshot, 16);
                // Index 0 of the result is the 8-second fingerprint and index 1 the 16-second one.
                float[] shortWindow = TakeTail(snapshot, 8);
                Task<ChordEvidence[]> fingerprintTask = Task.Run(() => new[] { Fingerprint(shortWindow, snapshot.SampleRate), Fingerprint(longWindow, snapshot.SampleRate) });
                // Gives up after 1.5 s; the late task is observed quietly and its result ignored.
                Task finished = await Task.WhenAny(fingerprintTask, Task.Delay(1500));
                if (finished != fingerprintTask)
                {
                    cts.Cancel();
                    AwaitQuietly(fingerprintTask);
                    return;
                }
                await fingerprintTask;
                // The result is dropped if anything moved on while it ran, including a snapshot
                // now more than 4 s behind the sampler.
                if (closing || cts.IsCancellationRequested || !alignmentEnabled || lookupClient.HasUnlockedResult || version != captionVersion || sampler != source || !ReferenceEquals(source.CurrentFingerprinter, fingerprinter) || activeMatch != match || currentCaption != caption || !IsListening() || source.TotalSeconds - snapshot.Seconds > 4) { return; }
                fingerprintMs = stopwatch.Elapsed.TotalMilliseconds;
                chordTracker.RememberCandidate(fingerprintTask.Result[0], snapshot.Seconds);
                CaptionInfo detected = chordDetector.Detect(fingerprintTask.Result[0], fingerprintTask.Result[1], snapshot.Seconds);
                if (detected == null) { return; }
                detected = playback.SelectNote(detected, StringTable.GetCachedString1334(), false, true);
                // If playback refuses the detected caption, alignment restarts from the current
                // one.
                if (detected == null)
                {
                    RestartAlignment();
                    return;
                }
                currentCaption = detected;
                if (activeMatch != null) { activeMatch.Caption = detected; }
                UpdateDisplay();
            }
            catch (Exception) { }
            finally
            {
                // The field is cleared only if a newer pass has not replaced it, and this pass's
                // source is always disposed.
                if (alignmentCts == cts) { alignmentCts = null; }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Copies the last given seconds of the snapshot, or all of it when shorter; 8 s at 48,000
        /// samples per second is 384,000 samples.
        /// </summary>
        private static float[] TakeTail(SampleSnapshot snapshot, int seconds)
        {
            int count = Math.Min(snapshot.Samples.Length, snapshot.SampleRate * seconds);
            float[] tail = new float[count];
            Array.Copy(snapshot.Samples, snapshot.Samples.Length - count, tail, 0, count);
            return tail;
        }

        /// <summary>
        /// Runs a fresh fingerprinter over a whole buffer, using the snapshot's per-second count as
        /// its rate.
        /// </summary>
        private static ChordEvidence Fingerprint(float[] samples, int sampleRate)
        {
            Fingerprinter fingerprinter = new Fingerprinter(sampleRate);
            fingerprinter.Feed(samples, samples.Length);
            return fingerprinter.ReadKey();
        }

        /// <summary>
        /// Called by PlaybackController on change; MapNote's key tracker measures from this point.
        /// </summary>
        private void MarkAnchor()
        {
            anchorSeconds = elapsedSeconds;
        }

        /// <summary>
        /// Result for one listening window: the track at lookup start, the caption shown and the
        /// window length in seconds.
        /// </summary>
        private sealed class MatchSnapshot
        {
            public SampleRecord Track;
            public CaptionInfo Caption;
            public int Seconds;
        }

        /// <summary>
        /// Sample buffer shared between the capture callback and the UI thread; every field is
        /// guarded by sync. It cuts incoming audio into 200 ms chunks, detects sound, fills a
        /// fingerprint window of fingerprintSeconds and keeps a queue of one-second frames for
        /// chord following.
        /// </summary>
        private sealed class AudioSampler
        {
            private readonly object sync = new object();
            /// <summary>
            /// capturedAudio gets only the samples fed to the fingerprinter, so CapturedSeconds
            /// stops at the window length; totalAudio gets every chunk, so TotalSeconds keeps
            /// growing.
            /// </summary>
            private readonly RollingAverager capturedAudio = new RollingAverager();
            private readonly RollingAverager totalAudio = new RollingAverager();
            private readonly Queue<float[]> frames = new Queue<float[]>();
            private Fingerprinter fingerprinter;
            private float[] currentFrame;
            private int framePosition;
            /// <summary>
            /// Incremented whenever frames are discarded, so DrainFrames can tell continuous audio
            /// from a restart.
            /// </summary>
            private int generation;
            private long totalSamples;
            private float[] chunk;
            private int chunkPosition;
            private int chunkRate;
            private int fingerprintRate;
            private int fingerprintSamples;
            private int fingerprintSeconds = 30;
            /// <summary>
            /// Stopwatch timestamp of the last audible chunk; 0 means none yet since the last
            /// reset.
            /// </summary>
            private long lastSoundTimestamp;

            /// <summary>
            /// Drops queued and partial frames and bumps the generation; the caller holds sync.
            /// </summary>
            private void ClearFrames()
            {
                frames.Clear();
                currentFrame = null;
                framePosition = 0;
                totalSamples = 0;
                generation++;
            }

            public int Generation
            {
                get { lock (sync) { return generation; } }
            }

            /// <summary>
            /// Collects samples into frames of exactly rate samples, one second at that rate, and
            /// queues each full one.
            /// </summary>
            private void AppendFrames(float[] samples, int count, int rate)
            {
                // Rates outside 4,000 to 384,000 drop any frames in progress and queue nothing.
                if (rate < 4000 || rate > 384000)
                {
                    if (currentFrame != null) { ClearFrames(); }
                    return;
                }
                // A rate change restarts framing, because frames of two sizes cannot share one
                // recognizer.
                if (currentFrame == null || currentFrame.Length != rate)
                {
                    ClearFrames();
                    currentFrame = new float[rate];
                }
                int offset = 0;
                while (offset < count)
                {
                    int length = Math.Min(currentFrame.Length - framePosition, count - offset);
                    Array.Copy(samples, offset, currentFrame, framePosition, length);
                    offset += length;
                    framePosition += length;
                    totalSamples += length;
                    if (framePosition == currentFrame.Length)
                    {
                        // When eight frames are already waiting undrained, they are discarded with
                        // a new generation; totalSamples restarts at one frame for the frame being
                        // queued.
                        if (frames.Count >= 8)
                        {
                            frames.Clear();
                            totalSamples = rate;
                            generation++;
                        }
                        frames.Enqueue(currentFrame);
                        currentFrame = new float[rate];
                        framePosition = 0;
                    }
                }
            }

            /// <summary>
            /// Hands over and removes all queued frames. elapsed is totalSamples divided by the
            /// frame size, so 240,000 samples at 48,000 give 5.0 s; it is 0 before any frame buffer
            /// exists.
            /// </summary>
            public float[][] TakeFrames(out int frameGeneration, out int frameSize, out double elapsed)
            {
                lock (sync)
                {
                    frameSize = currentFrame == null ? 0 : currentFrame.Length;
                    frameGeneration = generation;
                    elapsed = frameSize == 0 ? 0 : (double)totalSamples / frameSize;
                    float[][] result = frames.ToArray();
                    frames.Clear();
                    return result;
                }
            }

            public int FingerprintSeconds
            {
                get { lock (sync) { return fingerprintSeconds; } }
            }

            /// <summary>
            /// Full once rate times window seconds have been fingerprinted, for example 48,000 × 30
            /// = 1,440,000 samples.
            /// </summary>
            public bool IsFingerprintFull
            {
                get { lock (sync) { return fingerprintRate > 0 && fingerprintSamples >= fingerprintRate * fingerprintSeconds; } }
            }

            public Fingerprinter CurrentFingerprinter
            {
                get { lock (sync) { return fingerprinter; } }
            }

            public double CapturedSeconds
            {
                get { return capturedAudio.Seconds(); }
            }

            public SampleSnapshot RecentSnapshot()
            {
                return capturedAudio.Snapshot();
            }

            public double TotalSeconds
            {
                get { return totalAudio.Seconds(); }
            }

            public SampleSnapshot LongSnapshot()
            {
                return totalAudio.Snapshot();
            }

            /// <summary>
            /// Capture callback. Rates under 4,000 and empty buffers are ignored; the rest is
            /// gathered into chunks of one fifth of the rate, so 9,600 samples at 48,000 Hz, and
            /// each full chunk is processed while the lock is held.
            /// </summary>
            public void Push(float[] samples, int count, int rate)
            {
                if (rate < 4000 || count <= 0) { return; }
                lock (sync)
                {
                    // A new rate discards the partial chunk, since its samples belong to the old
                    // rate.
                    if (chunk == null || chunkRate != rate)
                    {
                        chunkRate = rate;
                        chunkPosition = 0;
                        chunk = new float[Math.Max(1, rate / 5)];
                    }
                    int offset = 0;
                    while (offset < count)
                    {
                        int length = Math.Min(chunk.Length - chunkPosition, count - offset);
                        Array.Copy(samples, offset, chunk, chunkPosition, length);
                        chunkPosition += length;
                        offset += length;
                        if (chunkPosition >= chunk.Length)
                        {
                            // ProcessChunk locks sync again; C# lock is re-entrant on the same
                            // thread, so this does not deadlock.
                            ProcessChunk(chunk, chunkPosition, rate);
                            chunkPosition = 0;
                        }
                    }
                }
            }

            /// <summary>
            /// Checks every eighth sample against 0.002 to decide if the chunk is audible, then
            /// updates frames and the fingerprint window.
            /// </summary>
            private void ProcessChunk(float[] samples, int count, int rate)
            {
                bool audible = false;
                for (int index = 0; index < count; index += 8)
                {
                    if (Math.Abs(samples[index]) > 0.002f)
                    {
                        audible = true;
                        break;
                    }
                }
                lock (sync)
                {
                    long now = Timestamp();
                    // Sound after a silence of 3 s or more starts a new window: fingerprinter,
                    // averages and frames are all reset.
                    if (audible && lastSoundTimestamp != 0 && ToSeconds(now - lastSoundTimestamp) >= 3)
                    {
                        fingerprinter = null;
                        capturedAudio.Reset();
                        totalAudio.Reset();
                        ClearFrames();
                    }
                    // Frames are appended before the fingerprint checks, so chord following also
                    // receives silent chunks.
                    AppendFrames(samples, count, rate);
                    if (audible) { lastSoundTimestamp = now; }
                    // No window is opened by silence; the fingerprinter is created on the first
                    // audible chunk.
                    if (fingerprinter == null && !audible) { return; }
                    if (fingerprinter == null || fingerprintRate != rate)
                    {
                        fingerprintSamples = 0;
                        fingerprintRate = rate;
                        capturedAudio.Reset();
                        totalAudio.Reset();
                        fingerprinter = new Fingerprinter(fingerprintRate);
                    }
                    totalAudio.Add(samples, count, rate);
                    // Only the part that still fits the window is fingerprinted: with 1,435,200 of
                    // 1,440,000 samples taken, only 4,800 of a 9,600-sample chunk go in, and later
                    // chunks add none.
                    count = Math.Min(count, fingerprintRate * fingerprintSeconds - fingerprintSamples);
                    if (count <= 0) { return; }
                    fingerprinter.Feed(samples, count);
                    capturedAudio.Add(samples, count, rate);
                    fingerprintSamples += count;
                }
            }

            /// <summary>
            /// Sound was heard within the last 3 seconds; always false right after a reset.
            /// </summary>
            public bool IsHearingSound()
            {
                lock (sync)
                {
                    return lastSoundTimestamp != 0 && ToSeconds(Timestamp() - lastSoundTimestamp) < 3;
                }
            }

            public void Reset(int seconds)
            {
                Reset(seconds, false);
            }

            /// <summary>
            /// Starts a new fingerprint window of the given length and clears the sound timestamp;
            /// keepFrames keeps the frame queue and partial chunk so chord following goes on.
            /// </summary>
            public void Reset(int seconds, bool keepFrames)
            {
                lock (sync)
                {
                    fingerprinter = null;
                    lastSoundTimestamp = 0;
                    fingerprintSamples = 0;
                    fingerprintSeconds = seconds;
                    capturedAudio.Reset();
                    totalAudio.Reset();
                    if (!keepFrames)
                    {
                        ClearFrames();
                        chunkPosition = 0;
                    }
                }
            }
        }
    }
}
