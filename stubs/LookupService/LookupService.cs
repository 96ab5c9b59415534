// Stand-in for the online key library and update service that LookupClient and UpdateChecker call:
// v2 lookup, v2 candidate and v1 lookup in LookupClient's own wire format (its StringTable names and
// URL constants), and the update policy (GET /api/v1/policy -> {"minimum_version":"1.0.0"}).
// Usage: LookupService.exe [port, default 8765] [data file, default tracks.json beside the exe].
// The data file is read again on every request, so editing it (tracks, minimum_version) changes the
// answers while the service runs. Submitted candidates are kept in candidates.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Text;
using Updater;

namespace LookupService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string dataPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tracks.json"));
            var library = new KeyLibrary(dataPath);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Lookup service on http://127.0.0.1:{0}/ with {1}", port, dataPath);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    KeyValuePair<int, string> answer = library.Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                        context.Request.Headers[StringTable.GetString1339()], body);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Value);
                    context.Response.StatusCode = answer.Key;
                    context.Response.ContentType = StringTable.GetString1340();
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    Console.WriteLine("{0} {1} -> {2} {3}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, answer.Key, answer.Value);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// The store and the answers. Data file: {"minimum_version": "1.0.0", "tracks": [{"id", "platform"
    /// (optional: without it any player or page matches), "external_id" (optional), "title", "artist",
    /// "key" (0-11 major, 12-23 minor), "locked"}]}. A track without a stored key gets the key most
    /// candidates name (one vote per proof) once it has 3 votes and leads; before that its leading
    /// candidate is only a hint.
    /// </summary>
    internal sealed class KeyLibrary
    {
        private const int VotesNeeded = 3;
        private readonly string dataPath;
        private readonly string candidatesPath;
        private readonly object sync = new object();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        internal KeyLibrary(string dataPath)
        {
            this.dataPath = dataPath;
            candidatesPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath)), "candidates.json");
        }

        internal KeyValuePair<int, string> Handle(string method, string path, string clientVersion, string body)
        {
            lock (sync)
            {
                var data = serializer.DeserializeObject(File.ReadAllText(dataPath)) as Dictionary<string, object>;
                string minimum = Text(data, UpdateChecker.MinimumVersionName) ?? "0.0.0";
                string policy = serializer.Serialize(new Dictionary<string, object> { { UpdateChecker.MinimumVersionName, minimum } });
                if (path == new Uri(UpdateChecker.PolicyUrl).AbsolutePath)
                {
                    return Answer(method == "GET" ? 200 : 405, method == "GET" ? policy : "{}");
                }
                bool lookupV2 = path == new Uri(LookupClient.ApiLookupV2Url).AbsolutePath;
                bool candidateV2 = path == new Uri(LookupClient.ApiCandidateV2Url).AbsolutePath;
                bool lookupV1 = path == new Uri(LookupClient.ApiLookupV1Url).AbsolutePath;
                if (!lookupV2 && !candidateV2 && !lookupV1 || method != "POST")
                {
                    return Answer(lookupV2 || candidateV2 || lookupV1 ? 405 : 404, "{}");
                }
                if (Full(clientVersion) < Full(minimum))
                {
                    return Answer(426, policy);
                }

                Dictionary<string, object> request;
                try
                {
                    request = serializer.Deserialize<Dictionary<string, object>>(body);
                }
                catch (ArgumentException)
                {
                    request = null;
                }
                catch (InvalidOperationException)
                {
                    request = null;
                }
                string platform = Text(request, StringTable.LazyString307()), title = Text(request, StringTable.LazyString180());
                string artist = Text(request, StringTable.LazyString181()), id = Text(request, StringTable.LazyString308());
                if (platform == null || title == null || artist == null || string.IsNullOrEmpty(id))
                {
                    return Answer(400, Error("platform, title, artist and track id are required"));
                }
                List<object> candidates = File.Exists(candidatesPath)
                    ? (serializer.DeserializeObject(File.ReadAllText(candidatesPath)) as object[] ?? new object[0]).ToList()
                    : new List<object>();

                if (candidateV2)
                {
                    int slot = Slot(request, StringTable.LazyString312(), StringTable.LazyString313());
                    if (slot < 0)
                    {
                        return Answer(400, Error("pitch and mode are required"));
                    }
                    object proof;
                    string voter = null;
                    if (request.TryGetValue(StringTable.LazyString314(), out proof) && (voter = CheckProof(proof as Dictionary<string, object>)) == null)
                    {
                        return Answer(400, Error(StringTable.GetString1341()));
                    }
                    AddCandidate(candidates, platform, title, artist, id, slot, voter, proof as Dictionary<string, object>);
                    return Answer(200, serializer.Serialize(new Dictionary<string, object> { { StringTable.GetString1342(), true } }));
                }

                object candidate;
                int candidateSlot = lookupV1 && request.TryGetValue(StringTable.LazyString311(), out candidate)
                    ? Slot(candidate as Dictionary<string, object>, StringTable.LazyString304(), StringTable.LazyString183()) : -1;
                if (candidateSlot >= 0)
                {
                    AddCandidate(candidates, platform, title, artist, id, candidateSlot, null, null);
                }

                bool fuzzy;
                Dictionary<string, object> track = FindTrack(data, platform, title, artist, Text(request, StringTable.LazyString309()), out fuzzy);
                int key = track != null && track.ContainsKey("key") && track["key"] is int && (int)track["key"] >= 0 && (int)track["key"] < 24 ? (int)track["key"] : -1;
                bool locked = key >= 0 && object.Equals(track.ContainsKey("locked") ? track["locked"] : null, true);
                string trackId = key >= 0 ? Text(track, "id") ?? id : id;
                int[] votes = CountVotes(candidates, title, artist);
                int top = Array.IndexOf(votes, votes.Max());
                bool community = votes[top] >= VotesNeeded && votes.Where((count, index) => index != top).All(count => count < votes[top]);
                var answer = new Dictionary<string, object>();
                if (lookupV1)
                {
                    bool stored = key >= 0 && !fuzzy;
                    key = stored ? key : community ? top : -1;
                    answer[StringTable.LazyString294()] = key < 0 ? StringTable.LazyString295() : StringTable.LazyString303();
                    if (key >= 0)
                    {
                        answer[StringTable.LazyString248()] = trackId;
                        answer[StringTable.LazyString304()] = key % 12;
                        answer[StringTable.LazyString183()] = Mode(key);
                        answer[StringTable.LazyString296()] = !stored ? StringTable.LazyString322() : locked ? StringTable.LazyString297() : StringTable.LazyString298();
                        answer[StringTable.LazyString301()] = true;
                        if (stored)
                        {
                            answer[StringTable.LazyString299()] = StringTable.LazyString300();
                        }
                    }
                    return Answer(200, serializer.Serialize(answer));
                }

                if (key < 0 && !community)
                {
                    answer[StringTable.LazyString315()] = StringTable.LazyString295();
                    if (votes[top] > 0)
                    {
                        answer[StringTable.LazyString316()] = new Dictionary<string, object>
                        {
                            { StringTable.LazyString312(), top % 12 }, { StringTable.LazyString313(), Mode(top) }
                        };
                    }
                    return Answer(200, serializer.Serialize(answer));
                }
                answer[StringTable.LazyString315()] = key >= 0 ? StringTable.LazyString317() : StringTable.LazyString320();
                key = key >= 0 ? key : top;
                answer[StringTable.LazyString248()] = trackId;
                answer[StringTable.LazyString312()] = key % 12;
                answer[StringTable.LazyString313()] = Mode(key);
                answer[StringTable.LazyString321()] = locked ? StringTable.LazyString178() : StringTable.LazyString322();
                answer[StringTable.LazyString323()] = locked;
                if (fuzzy)
                {
                    answer[StringTable.GetString1343()] = StringTable.GetString1344();
                }
                return Answer(200, serializer.Serialize(answer));
            }
        }

        /// <summary>
        /// A stored track with the request's external id, or its title and artist and either no
        /// stored platform or the same one; failing that, one on another platform (fuzzy).
        /// </summary>
        private static Dictionary<string, object> FindTrack(Dictionary<string, object> data, string platform, string title, string artist, string externalId, out bool fuzzy)
        {
            Dictionary<string, object> other = null;
            object tracks;
            foreach (Dictionary<string, object> track in (data != null && data.TryGetValue("tracks", out tracks) ? tracks as object[] : null) ?? new object[0])
            {
                string storedPlatform = Text(track, "platform");
                if (externalId != null && Same(Text(track, "external_id"), externalId)
                    || Same(Text(track, "title"), title) && Same(Text(track, "artist"), artist) && (storedPlatform == null || Same(storedPlatform, platform)))
                {
                    fuzzy = false;
                    return track;
                }
                if (other == null && Same(Text(track, "title"), title) && Same(Text(track, "artist"), artist))
                {
                    other = track;
                }
            }
            fuzzy = other != null;
            return other;
        }

        /// <summary>Votes per key for a track: one per proof (its latest candidate), one per candidate without proof.</summary>
        private static int[] CountVotes(List<object> candidates, string title, string artist)
        {
            var votes = new int[24];
            var byVoter = new Dictionary<string, int>();
            foreach (Dictionary<string, object> candidate in candidates)
            {
                if (Same(Text(candidate, "title"), title) && Same(Text(candidate, "artist"), artist))
                {
                    string voter = Text(candidate, "voter");
                    if (voter == null)
                    {
                        votes[(int)candidate["key"]]++;
                    }
                    else
                    {
                        byVoter[voter] = (int)candidate["key"];
                    }
                }
            }
            foreach (int key in byVoter.Values)
            {
                votes[key]++;
            }
            return votes;
        }

        private void AddCandidate(List<object> candidates, string platform, string title, string artist, string id, int slot, string voter, Dictionary<string, object> proof)
        {
            candidates.Add(new Dictionary<string, object>
            {
                { "platform", platform }, { "title", title }, { "artist", artist }, { "track_id", id }, { "key", slot }, { "voter", voter },
                { "confidence_permille", proof == null ? null : proof[StringTable.LazyString288()] },
                { "analyzed_ms", proof == null ? null : proof[StringTable.LazyString289()] },
                { "time", DateTime.UtcNow.ToString("o") }
            });
            File.WriteAllText(candidatesPath + ".tmp", serializer.Serialize(candidates));
            File.Copy(candidatesPath + ".tmp", candidatesPath, true);
            File.Delete(candidatesPath + ".tmp");
        }

        /// <summary>The proof's HMAC when the proof has LookupClient's shape, else null.</summary>
        private static string CheckProof(Dictionary<string, object> proof)
        {
            object hmac, scheme, version, confidence, duration;
            return proof != null && proof.TryGetValue(StringTable.LazyString283(), out hmac) && hmac is string && Regex.IsMatch((string)hmac, "^[0-9a-f]{64}$")
                && proof.TryGetValue(StringTable.LazyString284(), out scheme) && object.Equals(scheme, StringTable.LazyString285())
                && proof.TryGetValue(StringTable.LazyString286(), out version) && object.Equals(version, StringTable.LazyString287())
                && proof.TryGetValue(StringTable.LazyString288(), out confidence) && confidence is int && (int)confidence >= 0 && (int)confidence <= 1000
                && proof.TryGetValue(StringTable.LazyString289(), out duration) && duration is int && (int)duration > 0 && (int)duration <= 30000
                ? (string)hmac : null;
        }

        private static int Slot(Dictionary<string, object> value, string pitchName, string modeName)
        {
            object pitch, mode;
            if (value == null || !value.TryGetValue(pitchName, out pitch) || !(pitch is int) || (int)pitch < 0 || (int)pitch > 11
                || !value.TryGetValue(modeName, out mode) || !object.Equals(mode, StringTable.LazyString305()) && !object.Equals(mode, StringTable.LazyString306()))
            {
                return -1;
            }
            return (int)pitch + (object.Equals(mode, StringTable.LazyString306()) ? 12 : 0);
        }

        private static string Mode(int key)
        {
            return key < 12 ? StringTable.LazyString305() : StringTable.LazyString306();
        }

        private static string Text(Dictionary<string, object> value, string name)
        {
            object text;
            return value != null && value.TryGetValue(name, out text) ? text as string : null;
        }

        private static bool Same(string first, string second)
        {
            return first != null && second != null && string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A version with all four parts ("1.0.0" equals "1.0.0.0"); a missing or unreadable one counts as 0.0.0.0.</summary>
        private static Version Full(string text)
        {
            Version version;
            return Version.TryParse(text, out version)
                ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0))
                : new Version(0, 0, 0, 0);
        }

        private string Error(string message)
        {
            return serializer.Serialize(new Dictionary<string, object> { { "error", message } });
        }

        private static KeyValuePair<int, string> Answer(int status, string body)
        {
            return new KeyValuePair<int, string>(status, body);
        }
    }
}
