/*
 * Tracks which track the player is on, asks a remote lookup service for a slot code for it, and
 * keeps that answer, its confirmation and a queue of deferred work in instance state. Callers turn
 * player reports into a LookupKey with ResolveKey and pass it to SetCurrentKeyAsync, which looks
 * up each new key once and then runs the retry queue, a pending candidate probe and revalidation
 * of stored submissions, in that order. Slot codes 0 to 23 combine a pitch of 0 to 11 with 12
 * added for the second mode value; -1 means no usable result, and the two named negative codes
 * mean no data or try later. Candidate slots from local evidence go out through ProbeSlotAsync
 * with an HMAC proof, and each is first written to a pending directory so RevalidateAsync can
 * resend it. A generation counter, two cancellation sources and IsActive let late async replies be
 * dropped, and a reply demanding a newer version disables the client and calls the update handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Per-key state (currentKey, currentResult, confirmedSlot and the probe fields) is reset
    /// together when the key changes or the client is switched on or off. A new key lookup cancels
    /// the previous one, a probe waits until no lookup is in flight, and only one retry runs at a
    /// time.
    /// </summary>
    internal sealed class LookupClient : IDisposable
    {
        /// <summary>
        /// The first v2 endpoint serves plain lookups (slot -1), the candidate endpoint serves slot
        /// submissions, and the v1 endpoint is the second attempt in RequestLookupAsync; each
        /// passes through UpdateChecker.ServiceUrl before use.
        /// </summary>
        internal const string ApiLookupV2Url = "https://lookup.service.example/api/v2/lookup";
        internal const string ApiCandidateV2Url = "https://lookup.service.example/api/v2/candidate";
        internal const string ApiLookupV1Url = "https://lookup.service.example/api/v1/lookup";
        /// <summary>
        /// Both codes are negative so they cannot collide with slot codes 0 to 23, and both differ
        /// from -1, the code for an empty or rejected reply. RetryCode marks a transient failure
        /// that goes to the retry queue; NoDataCode means the service had nothing, which also lets
        /// ProbeSlotAsync submit a slot.
        /// </summary>
        internal const int NoDataCode = -2;
        internal const int RetryCode = -3;

        /// <summary>
        /// Shared by every instance built with the parameterless constructor. Redirects and cookies
        /// are off, and the 2 s timeout surfaces as a cancellation exception, which
        /// RequestLookupAsync turns into RetryCode so a slow service is retried later.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(2d),
            MaxResponseContentBufferSize = 8192L
        };

        /// <summary>
        /// Performs one request: slot -1 asks for a lookup, a slot of 0 to 23 submits that slot. It
        /// can be supplied directly through the delegate constructor; the other constructors route
        /// it to RequestLookupAsync.
        /// </summary>
        private readonly Func<LookupKey, int, CancellationToken, Task<LookupResult>> requestLookup;
        /// <summary>
        /// Source of UTC time for retry and revalidation scheduling; replaceable through the
        /// delegate constructor.
        /// </summary>
        private readonly Func<DateTime> clock;
        /// <summary>
        /// Stays null when the delegate constructor is used on its own, which turns off candidate
        /// proofs, pending-request files and revalidation.
        /// </summary>
        private readonly string pendingDirectory;
        /// <summary>
        /// Keys whose lookup returned RetryCode, at most 32 and at most one per Identity.
        /// </summary>
        private readonly Queue<LookupKey> retryQueue = new Queue<LookupKey>();
        /// <summary>
        /// Set for the whole of RevalidateAsync, across its await, so a second call in the meantime
        /// returns at once.
        /// </summary>
        private bool revalidating;
        /// <summary>
        /// DateTime.MinValue until RevalidateAsync first runs or a pending file is stored, so the
        /// first pass is due at once; each pass moves it a minute ahead.
        /// </summary>
        private DateTime nextRevalidation;
        /// <summary>
        /// Non-null while a key lookup or a probe is in flight; ProbeSlotAsync and RevalidateAsync
        /// treat it as a busy flag, and each owner clears it in finally only if it still holds its
        /// own source.
        /// </summary>
        private CancellationTokenSource lookupCancellation;
        /// <summary>
        /// Non-null while RetryQueuedAsync has a request out, which keeps retries to one at a time.
        /// </summary>
        private CancellationTokenSource retryCancellation;
        private LookupKey currentKey;
        /// <summary>
        /// Bumped by SetEnabled and by every key change; async methods capture it before awaiting
        /// and discard their reply when it has moved on.
        /// </summary>
        private int generation;
        /// <summary>
        /// Slot already probed for the current key, or -1; ProbeSlotAsync refuses a second probe
        /// until the key changes or the client is toggled.
        /// </summary>
        private int probedSlot = -1;
        /// <summary>
        /// Slot from the latest accepted SubmitCandidateAsync call; SetCurrentKeyAsync tries to
        /// probe it again while it is non-negative.
        /// </summary>
        private int candidateSlot = -1;
        private DateTime nextRetry;
        /// <summary>
        /// Latest service answer for currentKey; code -1 before any answer and after a reset.
        /// </summary>
        private LookupResult currentResult = new LookupResult(-1, false, false);
        /// <summary>
        /// Slot the player was seen on while an unlocked result was current, or -1; once set,
        /// ResolveSlot stops offering slots and ClampSlot rejects any other slot.
        /// </summary>
        private int confirmedSlot = -1;
        private int reuseCount;
        /// <summary>
        /// Locked results never reach confirmedSlot; this flag records that the player reached the
        /// locked slot, after which ResolveSlot stops offering it.
        /// </summary>
        private bool lockedSlotConfirmed;
        /// <summary>
        /// Snapshot of HasUnlockedResult taken by ResetSlotState and read by HasHeardEnough.
        /// </summary>
        private bool hadUnlockedResult;
        /// <summary>
        /// Key built while paused, carrying the current code and confirmed slot; consumed by the
        /// next playing call of ResolveKey.
        /// </summary>
        private LookupKey pendingCarry;
        /// <summary>
        /// Last reported playback position in seconds, NaN until one is seen; used to detect a jump
        /// back to the start.
        /// </summary>
        private double lastPosition = double.NaN;
        private Action<Version> updateHandler;

        internal string CurrentKeyId
        {
            get { return currentKey?.Id; }
        }

        internal int CurrentResultCode
        {
            get { return currentResult.Code; }
        }

        internal int CurrentResultSlot
        {
            get { return currentResult.HintSlot; }
        }

        internal int ConfirmedSlot
        {
            get { return confirmedSlot; }
        }

        internal bool HasUnlockedResult
        {
            // Codes -1, NoDataCode and RetryCode are all negative, so only a real slot passes the
            // first test.
            get { return CurrentResultCode >= 0 && !currentResult.IsLocked; }
        }

        internal bool IsResultLocked
        {
            get { return currentResult.IsLocked; }
        }

        internal bool IsActive { get; private set; }

        internal Action<Version> GetUpdateHandler()
        {
            return updateHandler;
        }

        internal void SetUpdateHandler(Action<Version> handler)
        {
            updateHandler = handler;
        }

        /// <summary>
        /// Pending files live in a folder under the user's local application data, named by two
        /// table strings.
        /// </summary>
        internal LookupClient()
            : this(SharedClient, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LazyString17(), StringTable.LazyString280()))
        {
        }

        internal LookupClient(HttpClient client, string pendingDirectory)
            : this((key, slot, token) => RequestLookupAsync(client, key, slot, token))
        {
            this.pendingDirectory = pendingDirectory;
        }

        /// <summary>
        /// Leaves pendingDirectory null; a null clock falls back to DateTime.UtcNow.
        /// </summary>
        internal LookupClient(Func<LookupKey, int, CancellationToken, Task<LookupResult>> requestLookup, Func<DateTime> clock = null)
        {
            this.requestLookup = requestLookup;
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Two keys count as the same track when their Identity matches and the new key has no
        /// duration or both durations agree within 2000 ms: 180000 ms against a current 181500 ms
        /// matches, 183000 ms does not. A key marked Restarted matches only if it is the very
        /// instance already current, so a restart forces one fresh lookup. A null key matches a
        /// null current key.
        /// </summary>
        internal bool IsSameKey(LookupKey key)
        {
            if (key?.Identity == currentKey?.Identity)
            {
                if (key == null || key.DurationMs == 0 || currentKey.DurationMs > 0 && Math.Abs(key.DurationMs - currentKey.DurationMs) <= 2000)
                {
                    return key == null || !key.Restarted || ReferenceEquals(key, currentKey);
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the player's reported state into a LookupKey, reusing the current key where the
        /// report looks like the same track. Position and duration are in seconds, NaN meaning
        /// unknown. Along the way it carries a confirmed slot across a pause, fills a missing
        /// duration from the current key, and marks a jump back to the start as a restart.
        /// </summary>
        internal LookupKey ResolveKey(bool hasTrack, bool playing, string platform, string title, string artist,
            double position = double.NaN, double duration = double.NaN, string platformOverride = null, string externalId = null)
        {
            // While paused on a track with a confirmed slot, build the key the resumed track would
            // get and remember the code and slot, but only if it has the same Identity.
            if (hasTrack && !playing && currentKey != null && confirmedSlot >= 0)
            {
                LookupKey carried = LookupKey.Create(platform, title, artist, true, platformOverride ?? currentKey.Platform);
                if (carried != null)
                {
                    carried.ExternalId = externalId ?? currentKey.ExternalId;
                }
                if (carried != null && carried.Identity == currentKey.Identity)
                {
                    pendingCarry = carried;
                    carried.CarriedCode = CurrentResultCode;
                    carried.CarriedSlot = confirmedSlot;
                }
            }

            // With no track, or while playing with a blank artist and the same platform and title
            // (trimmed, case-insensitive), the current key is reused; && binds tighter than ||, so
            // the no-track case alone is enough.
            bool reuse = !hasTrack || playing && currentKey != null && string.IsNullOrWhiteSpace(artist)
                && currentKey.Platform == LookupKey.ResolvePlatform(platform, platformOverride)
                && string.Equals(currentKey.Title, (title ?? StringTable.LazyString14()).Trim(), StringComparison.OrdinalIgnoreCase);
            // reuseCount starts at 0, so two calls in a row return the cached key (counts 1 and 2)
            // and the third (3) falls through and rebuilds it, letting a changed report take
            // effect.
            if (currentKey != null && reuse && ++reuseCount < 3)
            {
                return currentKey;
            }
            reuseCount = 0;

            // With no override given and a report matching the current key exactly (normalized
            // platform, trimmed title and artist, case-sensitive), keep the current key's platform
            // and external id so the rebuilt key sends the same lookup inputs.
            if (platformOverride == null && currentKey != null && currentKey.PlatformKey != null && currentKey.PlatformKey == KeyFormatter.NormalizePlatform(platform)
                && currentKey.Title == (title ?? StringTable.LazyString14()).Trim()
                && currentKey.Artist == (artist ?? StringTable.LazyString14()).Trim())
            {
                platformOverride = currentKey.Platform;
                externalId = currentKey.ExternalId;
            }

            LookupKey key = LookupKey.Create(platform, title, artist, playing, platformOverride);
            if (key != null)
            {
                key.ExternalId = externalId;
                // Seconds to milliseconds, only when the result fits in an int: 215.4 s becomes
                // 215400 ms. NaN and non-positive values fail the first test and leave the
                // duration unset.
                if (duration > 0d && duration < int.MaxValue / 1000d)
                {
                    key.DurationMs = (int)Math.Round(duration * 1000d);
                }
                // A report without a duration inherits the current key's, so it still goes into
                // later requests and comparisons.
                if (currentKey != null && key.Identity == currentKey.Identity && key.DurationMs == 0)
                {
                    key.DurationMs = currentKey.DurationMs;
                }
            }

            // The carry is spent on the first playing report, whether it matched or not.
            if (playing && pendingCarry != null)
            {
                // Only a resume past the 3 s mark keeps the carried code and slot; a resume near
                // the start is handled like a fresh play.
                if (key != null && key.Identity == pendingCarry.Identity && position > 3d)
                {
                    key.CarriedCode = pendingCarry.CarriedCode;
                    key.CarriedSlot = pendingCarry.CarriedSlot;
                }
                pendingCarry = null;
            }

            // Restart check: same track, position now in the first 3 s and at least 5 s behind the
            // last report. With last 178 s, now 1 s and duration 180 s, 178 >= 6 and 178 >= 176,
            // so it is a restart; a seek back from 60 s to 1 s on that track is not, as 60 < 176.
            if (key != null && IsSameKey(key) && position >= 0d && position <= 3d && lastPosition >= position + 5d)
            {
                if (double.IsNaN(duration) || lastPosition >= duration - 4d)
                {
                    key.Restarted = true;
                }
            }
            // A NaN position for the same track keeps the previous lastPosition, so a gap in
            // reports does not hide a later restart.
            if (key == null || !IsSameKey(key) || !double.IsNaN(position))
            {
                lastPosition = position;
            }
            return key;
        }

        /// <summary>
        /// Offers a slot to apply only while the result is a real slot, nothing is confirmed and,
        /// for a locked result, the player has not yet reached it. A negative argument asks for the
        /// service's slot; any other value comes back unchanged. Otherwise -1.
        /// </summary>
        internal int ResolveSlot(int slot)
        {
            if (CurrentResultCode >= 0 && confirmedSlot < 0 && (!currentResult.IsLocked || !lockedSlotConfirmed))
            {
                return slot < 0 ? CurrentResultCode : slot;
            }
            return -1;
        }

        /// <summary>
        /// For a locked result only lockedSlotConfirmed is set; for an unlocked one the first
        /// matching slot becomes confirmedSlot and later calls leave it alone.
        /// </summary>
        internal void ConfirmSlot(int slot, int playingSlot)
        {
            if (currentResult.IsLocked && slot >= 0 && slot == playingSlot)
            {
                lockedSlotConfirmed = true;
                return;
            }
            if (HasUnlockedResult && confirmedSlot < 0 && slot >= 0 && slot == playingSlot)
            {
                confirmedSlot = playingSlot;
            }
        }

        /// <summary>
        /// Applies the confirmed or offered slot to the controller unless its current note already
        /// has that index, returning the caption from SelectNote or null when nothing was selected.
        /// </summary>
        internal CaptionInfo TakeResultForSlot(PlaybackController controller, int slot)
        {
            int resolved = confirmedSlot >= 0 ? confirmedSlot : ResolveSlot(slot);
            if (resolved < 0)
            {
                return null;
            }
            CaptionInfo caption = resolved == PlaybackController.GetNoteIndex(controller.CurrentNote)
                ? null
                : controller.SelectNote(PlaybackController.CreateNote(resolved), StringTable.LazyString56(), false, controller.CurrentNote != null);
            // Checked after the selection so the confirmation reflects the note the controller
            // ended up on.
            ConfirmSlot(slot, PlaybackController.GetNoteIndex(controller.CurrentNote));
            return caption;
        }

        /// <summary>
        /// Clears the confirmation but keeps the result, so ResolveSlot can offer it again, and
        /// snapshots whether that result was unlocked.
        /// </summary>
        internal void ResetSlotState()
        {
            confirmedSlot = -1;
            lockedSlotConfirmed = false;
            hadUnlockedResult = HasUnlockedResult;
        }

        /// <summary>
        /// True after 10 s of listening, or once the position passes 10 s when there was no
        /// unlocked result at the last reset; with an unlocked result, 12 s into the track but 4 s
        /// listened is not enough.
        /// </summary>
        internal bool HasHeardEnough(double listenedSeconds, double positionSeconds)
        {
            return listenedSeconds >= 10d || !hadUnlockedResult && positionSeconds >= 10d;
        }

        /// <summary>
        /// After confirmation any differing slot becomes -1; before it every slot passes.
        /// </summary>
        internal int ClampSlot(int slot)
        {
            if (ConfirmedSlot >= 0 && slot != ConfirmedSlot)
            {
                return -1;
            }
            return slot;
        }

        /// <summary>
        /// Uses the note for ConfirmedSlot when CreateNote yields one, otherwise the caller's
        /// caption.
        /// </summary>
        internal CaptionInfo PreferStoredResult(CaptionInfo caption)
        {
            return PlaybackController.CreateNote(ConfirmedSlot) ?? caption;
        }

        /// <summary>
        /// A repeated call with the same value does nothing. Otherwise the generation bump makes
        /// in-flight completions drop their replies, cancelling wakes pending requests, and the
        /// retry queue and per-key state start over.
        /// </summary>
        internal void SetEnabled(bool enabled)
        {
            if (enabled == IsActive)
            {
                return;
            }
            IsActive = enabled;
            generation++;
            lookupCancellation?.Cancel();
            retryCancellation?.Cancel();
            retryQueue.Clear();
            reuseCount = 0;
            currentKey = null;
            currentResult = new LookupResult(-1, false, false);
            confirmedSlot = probedSlot = -1;
            pendingCarry = null;
            hadUnlockedResult = false;
        }

        /// <summary>
        /// Only a version strictly above the running one counts. Disabling first cancels other work
        /// and clears state, then the handler gets the version; callers stop processing when this
        /// returns true.
        /// </summary>
        private bool HandleUpgrade(LookupResult result)
        {
            if (result.RequiredVersion == null || result.RequiredVersion <= UpdateChecker.CurrentVersion)
            {
                return false;
            }
            SetEnabled(false);
            GetUpdateHandler()?.Invoke(result.RequiredVersion);
            return true;
        }

        /// <summary>
        /// Called on each player update. A changed key gets one lookup with slot -1; then, whether
        /// the key changed or not, queued retries, a candidate probe and revalidation run, unless
        /// the lookup ended in an upgrade or was superseded.
        /// </summary>
        internal async Task SetCurrentKeyAsync(LookupKey key)
        {
            if (!IsActive)
            {
                return;
            }
            if (!IsSameKey(key))
            {
                // Captured before any await so a later key change or toggle can be detected when
                // the reply arrives.
                int requestGeneration = ++generation;
                // The previous key's lookup is cancelled; its completion then sees the changed
                // generation and drops its reply.
                lookupCancellation?.Cancel();
                currentKey = key;
                currentResult = new LookupResult(-1, false, false);
                confirmedSlot = probedSlot = -1;
                lockedSlotConfirmed = false;
                candidateSlot = -1;
                hadUnlockedResult = false;
                if (key != null)
                {
                    using (var cancellation = new CancellationTokenSource())
                    {
                        lookupCancellation = cancellation;
                        try
                        {
                            LookupResult result = await requestLookup(key, -1, cancellation.Token);
                            // An upgrade demand is acted on even from a reply that has since been
                            // superseded; IsActive keeps it from firing again once the client is
                            // already disabled.
                            if (IsActive && HandleUpgrade(result))
                            {
                                return;
                            }
                            if (requestGeneration != generation || cancellation.IsCancellationRequested)
                            {
                                return;
                            }
                            ApplyResult(key, result);
                            // Transient failure: the key goes to the retry queue, and
                            // currentResult holds RetryCode until a retry replaces it.
                            if (result.Code == RetryCode)
                            {
                                EnqueueRetry(key);
                            }
                        }
                        finally
                        {
                            // A newer call may already have installed its own source, so the field
                            // is cleared only if it still holds this one.
                            if (lookupCancellation == cancellation)
                            {
                                lookupCancellation = null;
                            }
                        }
                    }
                }
            }

            // ProbeSlotAsync and RevalidateAsync both wait for lookupCancellation to be null, so
            // they act only when no lookup is in flight.
            await RetryQueuedAsync();
            if (candidateSlot >= 0)
            {
                await ProbeSlotAsync(candidateSlot);
            }
            await RevalidateAsync();
        }

        /// <summary>
        /// One entry per Identity; a full queue of 32 drops its oldest key. The 60 s delay is set
        /// only when the queue goes from empty to non-empty, so adding keys does not push back a
        /// retry already due.
        /// </summary>
        private void EnqueueRetry(LookupKey key)
        {
            foreach (LookupKey queued in retryQueue)
            {
                if (queued.Identity == key.Identity)
                {
                    return;
                }
            }
            if (retryQueue.Count == 32)
            {
                retryQueue.Dequeue();
            }
            if (retryQueue.Count == 0)
            {
                nextRetry = clock().AddSeconds(60d);
            }
            retryQueue.Enqueue(key);
        }

        private async Task RetryQueuedAsync()
        {
            // Sends at most one queued key per call, and only when enabled, with no retry in
            // flight and nextRetry reached.
            if (!IsActive || retryCancellation != null || retryQueue.Count == 0 || clock() < nextRetry)
            {
                return;
            }
            LookupKey key = retryQueue.Dequeue();
            // Captured so the reply is applied only if no key change or toggle happened meanwhile.
            int requestGeneration = generation;
            using (var cancellation = new CancellationTokenSource())
            {
                retryCancellation = cancellation;
                try
                {
                    LookupResult result = await requestLookup(key, -1, cancellation.Token);
                    if (IsActive && HandleUpgrade(result))
                    {
                        return;
                    }
                    // Only SetEnabled cancels this source, and it also clears the queue, so the
                    // dequeued key is simply dropped.
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    // Still failing: the key goes to the back of the queue. Otherwise the reply
                    // fills in the current key only if it is the same track and still holds
                    // RetryCode; another key, or one that has got an answer since, is left alone.
                    if (result.Code == RetryCode)
                    {
                        EnqueueRetry(key);
                    }
                    else if (requestGeneration == generation && currentKey != null && currentKey.Identity == key.Identity && CurrentResultCode == RetryCode)
                    {
                        ApplyResult(currentKey, result);
                    }
                    // The next retry waits 60 s after a failure and 5 s after a definite answer,
                    // so a backlog drains quickly once the service answers again.
                    nextRetry = clock().AddSeconds(result.Code == RetryCode ? 60 : 5);
                }
                finally
                {
                    // Cleared unconditionally, since the guard at the top keeps this method from
                    // overlapping with itself.
                    retryCancellation = null;
                }
            }
        }

        /// <summary>
        /// Stores the reply and, when an unlocked slot equals the code carried over a pause,
        /// restores the slot confirmed before the pause so it need not be confirmed again.
        /// </summary>
        private void ApplyResult(LookupKey key, LookupResult result)
        {
            currentResult = result;
            if (!result.IsLocked && result.Code >= 0 && result.Code == key.CarriedCode)
            {
                confirmedSlot = key.CarriedSlot;
            }
        }

        /// <summary>
        /// Accepts evidence for the current key only, with confidence at least 0.45 and duration at
        /// least 2.5 s; written as !(x &gt;= y) so NaN is rejected too. The slot comes from a
        /// CaptionInfo holding the evidence, the proof is attached to the current key, and the slot
        /// is probed. Rejected input gets a finished task.
        /// </summary>
        internal Task SubmitCandidateAsync(string keyId, ChordEvidence evidence)
        {
            if (keyId == null || keyId != CurrentKeyId || evidence == null || !(evidence.Confidence >= 0.45) || !(evidence.Duration >= 2.5))
            {
                return Task.FromResult(0);
            }
            var caption = new CaptionInfo();
            caption.Primary = evidence.Primary;
            caption.PrimaryLabel = evidence.PrimaryLabel;
            candidateSlot = PlaybackController.GetNoteIndex(caption);
            currentKey.CandidateProof = BuildCandidateProof(currentKey, evidence);
            return ProbeSlotAsync(candidateSlot);
        }

        /// <summary>
        /// Signs the key's normalized title and artist with HMAC-SHA256 under a 32-byte secret kept
        /// in the pending directory, adding confidence and duration as integers. Returns null,
        /// meaning no proof, when there is no directory, a value is out of range, the secret file
        /// has the wrong size or cannot be read in full, or file access fails.
        /// </summary>
        private Dictionary<string, object> BuildCandidateProof(LookupKey key, ChordEvidence evidence)
        {
            if (pendingDirectory == null || evidence.Confidence > 1d || evidence.Duration > 30d)
            {
                return null;
            }
            try
            {
                Directory.CreateDirectory(pendingDirectory);
                byte[] secret = new byte[32];
                // FileShare.None means that while another handle has the file open this open
                // throws IOException, which yields no proof.
                using (var stream = new FileStream(Path.Combine(pendingDirectory, StringTable.LazyString281()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // An empty file means first use: it is filled with fresh random bytes and
                    // flushed through to disk so the same secret is read next time. A file of any
                    // length other than 32 bytes is not used.
                    if (stream.Length == 0L)
                    {
                        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                        {
                            random.GetBytes(secret);
                        }
                        stream.Write(secret, 0, secret.Length);
                        stream.Flush(true);
                    }
                    else if (stream.Length != secret.Length || stream.Read(secret, 0, secret.Length) != secret.Length)
                    {
                        return null;
                    }
                }

                // Table strings joined with the normalized title and artist; NormalizeField keeps
                // formatting differences from changing the signature.
                string message = StringTable.LazyString282() + NormalizeField(key.Title) + StringTable.LazyString28() + NormalizeField(key.Artist);
                // The hash goes out as lower-case hex text from BitConverter.ToString after a
                // table-driven replacement; confidence is floored to thousandths (0.8765 gives
                // 876) and duration rounded to milliseconds (4.2 s gives 4200).
                using (var hmac = new HMACSHA256(secret))
                {
                    return new Dictionary<string, object>
                    {
                        { StringTable.LazyString283(), BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).Replace(StringTable.LazyString13(), StringTable.LazyString14()).ToLowerInvariant() },
                        { StringTable.LazyString284(), StringTable.LazyString285() },
                        { StringTable.LazyString286(), StringTable.LazyString287() },
                        { StringTable.LazyString288(), (int)Math.Floor(evidence.Confidence * 1000d) },
                        { StringTable.LazyString289(), (int)Math.Round(evidence.Duration * 1000d) }
                    };
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string NormalizeField(string value)
        {
            // NFKC folds compatibility forms before trimming; the first regex rewrites matches of
            // one table pattern, and the second lowercases only the matches of another, leaving
            // other text as is.
            string collapsed = Regex.Replace(value.Normalize(NormalizationForm.FormKC).Trim(), StringTable.LazyString290(), StringTable.LazyString20());
            return Regex.Replace(collapsed, StringTable.LazyString291(), match => match.Value.ToLowerInvariant());
        }

        /// <summary>
        /// Submits a slot for the current key. Allowed when the service had no data or asked to
        /// retry, or otherwise only for the submitted candidate with a proof; in every case one
        /// probe per key, none while a lookup runs, and only slots 0 to 23.
        /// </summary>
        internal async Task ProbeSlotAsync(int slot)
        {
            if (!IsActive || currentKey == null
                || CurrentResultCode != NoDataCode && CurrentResultCode != RetryCode && (candidateSlot != slot || currentKey.CandidateProof == null)
                || probedSlot >= 0 || lookupCancellation != null || slot < 0 || slot >= 24)
            {
                return;
            }
            // Set before the await so a second call during the request is refused.
            probedSlot = slot;
            LookupKey key = currentKey;
            // Written to disk first so RevalidateAsync can resend it if this attempt does not get
            // through.
            string pendingPath = StorePendingRequest(key, slot);
            using (var cancellation = new CancellationTokenSource())
            {
                lookupCancellation = cancellation;
                try
                {
                    LookupResult result = await requestLookup(key, slot, cancellation.Token);
                    // The stored copy is removed only on a definite answer: not RetryCode, not
                    // cancelled and no upgrade demanded; otherwise it stays for a later pass.
                    if (result.Code != RetryCode && !cancellation.IsCancellationRequested && result.RequiredVersion == null)
                    {
                        TryDeleteFile(pendingPath);
                    }
                    // Apart from an upgrade demand the reply is not used; a probe leaves
                    // currentResult unchanged.
                    if (IsActive)
                    {
                        HandleUpgrade(result);
                    }
                }
                finally
                {
                    if (lookupCancellation == cancellation)
                    {
                        lookupCancellation = null;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the v2 request body for a probe and returns its path, or null when there is no
        /// directory or file access fails.
        /// </summary>
        private string StorePendingRequest(LookupKey key, int slot)
        {
            if (pendingDirectory == null)
            {
                return null;
            }
            try
            {
                Directory.CreateDirectory(pendingDirectory);
                FileInfo[] files = new DirectoryInfo(pendingDirectory).GetFiles(StringTable.LazyString292())
                    .OrderBy(file => file.LastWriteTimeUtc)
                    .ToArray();
                // Prunes oldest-first to 63 matching files before writing, leaving room for the
                // new one: with 70 files the 7 oldest go.
                foreach (FileInfo stale in files.Take(Math.Max(0, files.Length - 63)))
                {
                    TryDeleteFile(stale.FullName);
                }
                Dictionary<string, object> body = BuildRequestBody(key, slot, false);
                // Named by key Id, so probing the same key again replaces its earlier file.
                string path = Path.Combine(pendingDirectory, key.Id + StringTable.LazyString293());
                string tempPath = path + StringTable.LazyString197();
                // Written under a temporary name and then moved into place, so the final name
                // never holds a half-written file; File.Delete does not fail when the file is
                // absent, so the first write works too.
                File.WriteAllText(tempPath, new JavaScriptSerializer().Serialize(body));
                File.Delete(path);
                File.Move(tempPath, path);
                // Schedules revalidation a minute out only if none has been scheduled yet; an
                // existing schedule is kept.
                if (nextRevalidation == DateTime.MinValue)
                {
                    nextRevalidation = clock().AddMinutes(1d);
                }
                return path;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Best-effort delete: null is ignored and I/O or permission errors are swallowed, leaving
        /// the file for a later pass.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (path == null)
            {
                return;
            }
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Resends one stored probe per pass, oldest first, at most once a minute and only while no
        /// lookup is in flight. A definite answer removes the file, RetryCode or an I/O failure
        /// keeps it, and an unreadable file is deleted.
        /// </summary>
        private async Task RevalidateAsync()
        {
            if (!IsActive || pendingDirectory == null || revalidating || lookupCancellation != null || clock() < nextRevalidation)
            {
                return;
            }
            revalidating = true;
            // Scheduled before any work so an early return or exception still waits a full minute
            // before the next pass.
            nextRevalidation = clock().AddMinutes(1d);
            string brokenPath = null;
            try
            {
                if (!Directory.Exists(pendingDirectory))
                {
                    return;
                }
                FileInfo oldest = new DirectoryInfo(pendingDirectory).GetFiles(StringTable.LazyString292())
                    .OrderBy(file => file.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (oldest == null)
                {
                    return;
                }
                // Files over 4096 bytes or last written more than 30 days ago are deleted unsent.
                if (oldest.Length > 4096L || oldest.LastWriteTimeUtc < clock().AddDays(-30d))
                {
                    TryDeleteFile(oldest.FullName);
                    return;
                }

                // brokenPath is set only while the file is parsed, so parse errors below delete
                // it; it is cleared before the request so network trouble keeps the file.
                brokenPath = oldest.FullName;
                Dictionary<string, object> stored = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(oldest.FullName));
                if (stored == null)
                {
                    TryDeleteFile(brokenPath);
                    return;
                }
                // Rebuilt from the field names BuildRequestBody writes; a missing required field
                // throws KeyNotFoundException and a value of the wrong type throws
                // InvalidCastException, and both delete the file.
                var key = new LookupKey
                {
                    Platform = (string)stored[StringTable.LazyString307()],
                    Title = (string)stored[StringTable.LazyString180()],
                    Artist = (string)stored[StringTable.LazyString181()],
                    Id = (string)stored[StringTable.LazyString308()],
                    ExternalId = stored.ContainsKey(StringTable.LazyString309()) ? (string)stored[StringTable.LazyString309()] : null,
                    DurationMs = stored.ContainsKey(StringTable.LazyString310()) ? (int)stored[StringTable.LazyString310()] : 0
                };
                // Reverses BuildRequestBody's split: pitch 5 with the second mode value gives slot
                // 17, with the first gives 5.
                int slot = (int)stored[StringTable.LazyString312()] + (object.Equals(stored[StringTable.LazyString313()], StringTable.LazyString306()) ? 12 : 0);
                object proof;
                if (stored.TryGetValue(StringTable.LazyString314(), out proof))
                {
                    key.CandidateProof = proof as Dictionary<string, object>;
                }
                brokenPath = null;

                // Sent with CancellationToken.None, so SetEnabled cannot cancel it and the reply
                // may arrive after the client was switched off; IsActive guards the upgrade path.
                LookupResult result = await requestLookup(key, slot, CancellationToken.None);
                if (IsActive && HandleUpgrade(result))
                {
                    return;
                }
                if (result.Code != RetryCode)
                {
                    TryDeleteFile(oldest.FullName);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentException)
            {
                // These four handlers delete the file only when the error arose during parsing,
                // since brokenPath is null afterwards.
                TryDeleteFile(brokenPath);
            }
            catch (InvalidOperationException)
            {
                TryDeleteFile(brokenPath);
            }
            catch (InvalidCastException)
            {
                TryDeleteFile(brokenPath);
            }
            catch (KeyNotFoundException)
            {
                TryDeleteFile(brokenPath);
            }
            finally
            {
                revalidating = false;
            }
        }

        /// <summary>
        /// Parses a v1 reply. Missing status gives -1, the no-data status gives NoDataCode, and a
        /// reply with a rejected source, or an untrusted one whose verified field is present but
        /// not true, gives -1. Otherwise a success status, non-blank string id, int pitch 0 to 11
        /// and one of two mode values are required: pitch 9 with the second mode gives slot 21.
        /// Results from here are never locked.
        /// </summary>
        internal static LookupResult ParseLookupResponse(string json)
        {
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            object status;
            if (data == null || !data.TryGetValue(StringTable.LazyString294(), out status))
            {
                return new LookupResult(-1, false, false);
            }
            if (object.Equals(status, StringTable.LazyString295()))
            {
                return new LookupResult(NoDataCode, false, false);
            }

            object id, pitch, mode, confirmation, verified, source;
            // Trusted means the source is one of two accepted values and the confirmation field
            // equals the confirmed value.
            bool trusted = data.TryGetValue(StringTable.LazyString296(), out source)
                && (object.Equals(source, StringTable.LazyString297()) || object.Equals(source, StringTable.LazyString298()))
                && data.TryGetValue(StringTable.LazyString299(), out confirmation)
                && object.Equals(confirmation, StringTable.LazyString300());
            // || binds looser than &&, so the rejected-source test applies whether or not the
            // reply is trusted.
            if (!trusted && data.TryGetValue(StringTable.LazyString301(), out verified) && !object.Equals(verified, true)
                || data.TryGetValue(StringTable.LazyString296(), out source) && object.Equals(source, StringTable.LazyString302()))
            {
                return new LookupResult(-1, false, false);
            }
            if (!object.Equals(status, StringTable.LazyString303())
                || !data.TryGetValue(StringTable.LazyString248(), out id) || string.IsNullOrWhiteSpace(id as string)
                || !data.TryGetValue(StringTable.LazyString304(), out pitch) || !(pitch is int) || (int)pitch < 0 || (int)pitch > 11
                || !data.TryGetValue(StringTable.LazyString183(), out mode)
                || !object.Equals(mode, StringTable.LazyString305()) && !object.Equals(mode, StringTable.LazyString306()))
            {
                return new LookupResult(-1, false, false);
            }

            int slot = (int)pitch + (object.Equals(mode, StringTable.LazyString306()) ? 12 : 0);
            // The second constructor argument reflects whether the confirmation field holds the
            // confirmed value.
            bool confirmed = data.TryGetValue(StringTable.LazyString299(), out confirmation) && object.Equals(confirmation, StringTable.LazyString300());
            return new LookupResult(slot, confirmed, false);
        }

        /// <summary>
        /// Builds the JSON body for both versions. Slot -1 sends no pitch fields; otherwise slot 17
        /// becomes pitch 5 (17 % 12) with the second mode value and slot 5 becomes pitch 5 with the
        /// first. v1 nests these in one object; v2 puts them at top level and adds any candidate
        /// proof. Duration goes only into v2 bodies and only when positive.
        /// </summary>
        private static Dictionary<string, object> BuildRequestBody(LookupKey key, int slot, bool v1Format)
        {
            var body = new Dictionary<string, object>
            {
                { StringTable.LazyString307(), key.Platform },
                { StringTable.LazyString180(), key.Title },
                { StringTable.LazyString181(), key.Artist },
                { StringTable.LazyString308(), key.Id }
            };
            if (key.ExternalId != null)
            {
                body[StringTable.LazyString309()] = key.ExternalId;
            }
            if (!v1Format && key.DurationMs > 0)
            {
                body[StringTable.LazyString310()] = key.DurationMs;
            }
            if (slot >= 0)
            {
                if (v1Format)
                {
                    body[StringTable.LazyString311()] = new Dictionary<string, object>
                    {
                        { StringTable.LazyString304(), slot % 12 },
                        { StringTable.LazyString183(), slot < 12 ? StringTable.LazyString305() : StringTable.LazyString306() }
                    };
                }
                else
                {
                    body[StringTable.LazyString312()] = slot % 12;
                    body[StringTable.LazyString313()] = slot < 12 ? StringTable.LazyString305() : StringTable.LazyString306();
                }
                if (!v1Format && key.CandidateProof != null)
                {
                    body[StringTable.LazyString314()] = key.CandidateProof;
                }
            }
            return body;
        }

        /// <summary>
        /// Parses a v2 reply. A no-data status gives NoDataCode and may carry a hint whose pitch
        /// and mode become HintSlot the same way as a slot. Otherwise status must be one of four
        /// accepted values, id non-empty in any type, pitch 0 to 11, mode one of two, source one of
        /// two and the locked field a bool; anything else gives -1.
        /// </summary>
        internal static LookupResult ParseResponseBody(Dictionary<string, object> data)
        {
            object status;
            if (data == null || !data.TryGetValue(StringTable.LazyString315(), out status))
            {
                return new LookupResult(-1, false, false);
            }

            object pitch, mode;
            if (object.Equals(status, StringTable.LazyString295()))
            {
                var result = new LookupResult(NoDataCode, false, false);
                object hintValue;
                Dictionary<string, object> hint = data.TryGetValue(StringTable.LazyString316(), out hintValue) ? hintValue as Dictionary<string, object> : null;
                if (hint != null && hint.TryGetValue(StringTable.LazyString312(), out pitch) && pitch is int && (int)pitch >= 0 && (int)pitch < 12
                    && hint.TryGetValue(StringTable.LazyString313(), out mode))
                {
                    if (object.Equals(mode, StringTable.LazyString305()) || object.Equals(mode, StringTable.LazyString306()))
                    {
                        result.HintSlot = (int)pitch + (object.Equals(mode, StringTable.LazyString306()) ? 12 : 0);
                    }
                }
                return result;
            }

            string[] accepted = { StringTable.LazyString317(), StringTable.LazyString318(), StringTable.LazyString319(), StringTable.LazyString320() };

            object id, source, locked;
            if (!accepted.Contains(status as string)
                || !data.TryGetValue(StringTable.LazyString248(), out id) || string.IsNullOrEmpty(Convert.ToString(id))
                || !data.TryGetValue(StringTable.LazyString312(), out pitch) || !(pitch is int) || (int)pitch < 0 || (int)pitch > 11
                || !data.TryGetValue(StringTable.LazyString313(), out mode)
                || (!object.Equals(mode, StringTable.LazyString305()) && !object.Equals(mode, StringTable.LazyString306()))
                || !data.TryGetValue(StringTable.LazyString321(), out source)
                || (!object.Equals(source, StringTable.LazyString178()) && !object.Equals(source, StringTable.LazyString322()))
                || !data.TryGetValue(StringTable.LazyString323(), out locked) || !(locked is bool))
            {
                return new LookupResult(-1, false, false);
            }

            // Locked when the flag says so or the source is the first source value; the second
            // constructor argument is the inverse of the lock.
            bool isLocked = (bool)locked || object.Equals(source, StringTable.LazyString178());
            return new LookupResult((int)pitch + (object.Equals(mode, StringTable.LazyString306()) ? 12 : 0), !isLocked, isLocked);
        }

        /// <summary>
        /// Makes up to two attempts: v2 first (the lookup endpoint for slot -1, the candidate
        /// endpoint otherwise), then v1. Timeouts, network errors and transient statuses give
        /// RetryCode, malformed input and other unsuccessful replies give -1, and status 426 gives
        /// a result carrying the version from the policy body.
        /// </summary>
        internal static async Task<LookupResult> RequestLookupAsync(HttpClient client, LookupKey key, int slot, CancellationToken cancellationToken)
        {
            try
            {
                bool sendProof = true;
                LookupResult fallback = null;
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    bool v1Format = attempt == 1;
                    string url = UpdateChecker.ServiceUrl(v1Format ? ApiLookupV1Url : slot < 0 ? ApiLookupV2Url : ApiCandidateV2Url);
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        // The running version, to three components, goes in a header on every
                        // request.
                        request.Headers.Add(StringTable.GetString1339(), UpdateChecker.CurrentVersion.ToString(3));
                        Dictionary<string, object> body = BuildRequestBody(key, slot, v1Format);
                        if (!sendProof)
                        {
                            body.Remove(StringTable.LazyString314());
                        }
                        request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, StringTable.GetString1340());

                        using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            int statusCode = (int)response.StatusCode;
                            // Upgrade required: the policy text is parsed for the required
                            // version, which callers pass to HandleUpgrade.
                            if (statusCode == 426 && response.Content != null)
                            {
                                string policy = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                return new LookupResult(UpdateChecker.ParsePolicyVersion(policy, true));
                            }
                            // Request timeout, rate limit and server errors are transient.
                            if (statusCode == 408 || statusCode == 429 || statusCode >= 500)
                            {
                                return new LookupResult(RetryCode, false, false);
                            }
                            // A v2 endpoint that is missing or rejects the method falls through to
                            // v1.
                            if (!v1Format && (statusCode == 404 || statusCode == 405))
                            {
                                continue;
                            }
                            // A v2 rejection naming the proof resends v2 without it: attempt--
                            // makes the loop repeat attempt 0, and clearing sendProof stops this
                            // branch from firing twice.
                            if (statusCode == 400 && !v1Format && sendProof && body.ContainsKey(StringTable.LazyString314()))
                            {
                                string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (error.Contains(StringTable.GetString1341()))
                                {
                                    sendProof = false;
                                    attempt--;
                                    continue;
                                }
                            }
                            if (!response.IsSuccessStatusCode)
                            {
                                return new LookupResult(-1, false, false);
                            }

                            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A v1 no-data answer is replaced by the v2 result saved as fallback,
                            // if there is one.
                            if (v1Format)
                            {
                                LookupResult parsed = ParseLookupResponse(text);
                                return parsed.Code == NoDataCode && fallback != null ? fallback : parsed;
                            }

                            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                            object value;
                            // For a submission the reply only says whether it was accepted:
                            // accepted maps to NoDataCode, anything else to RetryCode, which keeps
                            // the stored copy.
                            if (slot >= 0)
                            {
                                bool accepted = data != null && data.TryGetValue(StringTable.GetString1342(), out value) && object.Equals(value, true);
                                return new LookupResult(accepted ? NoDataCode : RetryCode, false, false);
                            }
                            // A v2 lookup without an external id whose reply has a marker field
                            // equal to a table value is kept as fallback while v1 is also asked.
                            if (key.ExternalId == null && data != null && data.TryGetValue(StringTable.GetString1343(), out value)
                                && object.Equals(value, StringTable.GetString1344()))
                            {
                                fallback = ParseResponseBody(data);
                                continue;
                            }
                            return ParseResponseBody(data);
                        }
                    }
                }
                return new LookupResult(-1, false, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the client timeout, is treated as transient.
                return new LookupResult(RetryCode, false, false);
            }
            catch (HttpRequestException)
            {
                return new LookupResult(RetryCode, false, false);
            }
            catch (IOException)
            {
                return new LookupResult(RetryCode, false, false);
            }
            catch (ArgumentException)
            {
                // Argument and invalid-operation errors, such as a reply body the serializer
                // cannot parse, give -1 rather than a retry.
                return new LookupResult(-1, false, false);
            }
            catch (InvalidOperationException)
            {
                return new LookupResult(-1, false, false);
            }
        }

        /// <summary>
        /// Disabling cancels in-flight lookups and clears state; the HttpClient is not disposed,
        /// since the default one is shared by all instances.
        /// </summary>
        public void Dispose()
        {
            SetEnabled(false);
        }
    }
}
