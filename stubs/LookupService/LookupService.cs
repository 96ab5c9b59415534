// Stand-in for the online key library and update service that LookupClient and UpdateChecker call:
// v2 lookup, v2 candidate and v1 lookup in LookupClient's wire format, and the update policy.
// Usage: LookupService.exe [port, default 8765] [data file, default tracks.json beside the exe].
// The data file is read on every request; submitted candidates are kept in candidates.json beside it.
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
                    KeyValuePair<int, string> answer = library.Handle(context.Request.Url.AbsolutePath,
                        context.Request.Headers[StringTable.GetString1339()], body);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Value);
                    context.Response.StatusCode = answer.Key;
                    context.Response.ContentType = StringTable.GetString1340();
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    Console.WriteLine("{0} -> {1} {2}", context.Request.Url.AbsolutePath, answer.Key, answer.Value);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.Abort();
                }
            }
        }
    }

    /// <summary>
    /// Data file: {"minimum_version", "tracks": [{"id", "platform" (optional), "external_id" (optional),
    /// "title", "artist", "key" (0-11 major, 12-23 minor), "locked"}]}. A track without a stored key gets
    /// the key most candidates name (one vote per proof) once it leads with 3 votes; before that the
    /// leading candidate is only a hint.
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

        internal KeyValuePair<int, string> Handle(string path, string clientVersion, string body)
        {
            lock (sync)
            {
                var data = serializer.DeserializeObject(File.ReadAllText(dataPath)) as Dictionary<string, object>;
                string minimum = Text(data, UpdateChecker.MinimumVersionName) ?? "0.0.0";
                string policy = serializer.Serialize(new Dictionary<string, object> { { UpdateChecker.MinimumVersionName, minimum } });
                if (path == new Uri(UpdateChecker.PolicyUrl).AbsolutePath)
                {
                    return Answer(200, policy);
                }
                bool candidateV2 = path == new Uri(LookupClient.ApiCandidateV2Url).AbsolutePath;
                bool lookupV1 = path == new Uri(LookupClient.ApiLookupV1Url).AbsolutePath;
                if (!candidateV2 && !lookupV1 && path != new Uri(LookupClient.ApiLookupV2Url).AbsolutePath)
                {
                    return Answer(404, "{}");
                }
                if (Full(clientVersion) < Full(minimum))
                {
                    return Answer(426, policy);
                }

                var request = serializer.Deserialize<Dictionary<string, object>>(body);
                string platform = Text(request, StringTable.LazyString307()), title = Text(request, StringTable.LazyString180());
                string artist = Text(request, StringTable.LazyString181()), id = Text(request, StringTable.LazyString308());
                List<object> candidates = File.Exists(candidatesPath)
                    ? (serializer.DeserializeObject(File.ReadAllText(candidatesPath)) as object[] ?? new object[0]).ToList()
                    : new List<object>();

                if (candidateV2)
                {
                    object proof;
                    string voter = null;
                    if (request.TryGetValue(StringTable.LazyString314(), out proof) && (voter = CheckProof(proof as Dictionary<string, object>)) == null)
                    {
                        return Answer(400, serializer.Serialize(new Dictionary<string, object> { { "error", StringTable.GetString1341() } }));
                    }
                    int slot = (int)request[StringTable.LazyString312()] + (Text(request, StringTable.LazyString313()) == StringTable.LazyString306() ? 12 : 0);
                    candidates.Add(new Dictionary<string, object> { { "title", title }, { "artist", artist }, { "key", slot }, { "voter", voter } });
                    File.WriteAllText(candidatesPath, serializer.Serialize(candidates));
                    return Answer(200, serializer.Serialize(new Dictionary<string, object> { { StringTable.GetString1342(), true } }));
                }

                bool fuzzy;
                Dictionary<string, object> track = FindTrack(data, platform, title, artist, Text(request, StringTable.LazyString309()), out fuzzy);
                int key = track != null && track.ContainsKey("key") ? (int)track["key"] : -1;
                bool locked = key >= 0 && track.ContainsKey("locked") && (bool)track["locked"];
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
                        answer[StringTable.LazyString296()] = stored ? StringTable.LazyString297() : StringTable.LazyString322();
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

        /// <summary>The proof's HMAC when the proof has LookupClient's shape (HMAC, scheme and version), else null.</summary>
        private static string CheckProof(Dictionary<string, object> proof)
        {
            string hmac = Text(proof, StringTable.LazyString283());
            return hmac != null && Regex.IsMatch(hmac, "^[0-9a-f]{64}$") && Text(proof, StringTable.LazyString284()) == StringTable.LazyString285()
                && Text(proof, StringTable.LazyString286()) == StringTable.LazyString287() ? hmac : null;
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

        private static KeyValuePair<int, string> Answer(int status, string body)
        {
            return new KeyValuePair<int, string>(status, body);
        }
    }
}
