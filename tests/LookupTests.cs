using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Text;
using LookupService;
using Updater;
using Xunit;

namespace Tests
{
    public class LookupTests
    {
        /// <summary>Sends LookupClient's and UpdateChecker's requests to the service stand-in in-process; Down answers 503.</summary>
        private sealed class ServiceHandler : HttpMessageHandler
        {
            internal readonly string Directory = Path.Combine(Path.GetTempPath(), "guadian-lookup-" + Guid.NewGuid().ToString("N"));
            internal bool Down;

            internal ServiceHandler(string minimumVersion)
            {
                System.IO.Directory.CreateDirectory(Directory);
                SetMinimum(minimumVersion);
            }

            internal string Pending => Path.Combine(Directory, "pending");

            internal void SetMinimum(string minimumVersion)
            {
                File.WriteAllText(Path.Combine(Directory, "tracks.json"), "{\"minimum_version\":\"" + minimumVersion
                    + "\",\"tracks\":[{\"id\":\"t1\",\"title\":\"Song One\",\"artist\":\"Band\",\"key\":21,\"locked\":true}]}");
            }

            internal object[] Candidates()
            {
                return (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Directory, "candidates.json")));
            }

            internal LookupClient Client()
            {
                var client = new LookupClient(new HttpClient(this), Pending);
                client.SetEnabled(true);
                return client;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (Down)
                {
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                }
                IEnumerable<string> versions;
                string version = request.Headers.TryGetValues(StringTable.GetString1339(), out versions) ? versions.First() : null;
                string body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync();
                KeyValuePair<int, string> answer = new KeyLibrary(Path.Combine(Directory, "tracks.json"))
                    .Handle(request.RequestUri.AbsolutePath, version, body);
                return new HttpResponseMessage((HttpStatusCode)answer.Key) { Content = new StringContent(answer.Value) };
            }
        }

        private static ChordEvidence Evidence(int key)
        {
            CaptionInfo note = PlaybackController.CreateNote(key);
            return new ChordEvidence { Primary = note.Primary, PrimaryLabel = note.PrimaryLabel, Confidence = 0.8, Duration = 5 };
        }

        private static Dictionary<string, object> Body(params object[] pairs)
        {
            var body = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                body[(string)pairs[i]] = pairs[i + 1];
            }
            return body;
        }

        [Fact]
        public async Task LookupShowsStoredKey()
        {
            LookupClient client = new ServiceHandler("1.0.0").Client();
            await client.SetCurrentKeyAsync(client.ResolveKey(true, true, "Spotify.exe", "Song One", "Band"));
            Assert.Equal(21, client.CurrentResultCode);
            Assert.True(client.IsResultLocked);
        }

        [Fact]
        public async Task CandidateWithProofIsStoredAndBecomesTheHint()
        {
            var service = new ServiceHandler("1.0.0");
            LookupClient client = service.Client();
            LookupKey key = client.ResolveKey(true, true, "Spotify.exe", "New Song", "Band");
            await client.SetCurrentKeyAsync(key);
            Assert.Equal(LookupClient.NoDataCode, client.CurrentResultCode);

            await client.SubmitCandidateAsync(key.Id, Evidence(14));
            var stored = (Dictionary<string, object>)service.Candidates().Single();
            Assert.Equal(14, stored["key"]);
            Assert.Matches("^[0-9a-f]{64}$", (string)stored["voter"]);
            Assert.Empty(Directory.GetFiles(service.Pending, StringTable.LazyString292()));

            LookupClient next = service.Client();
            await next.SetCurrentKeyAsync(next.ResolveKey(true, true, "Spotify.exe", "New Song", "Band"));
            Assert.Equal(14, next.CurrentResultSlot);
        }

        [Fact]
        public async Task CandidateWaitsOnDiskUntilTheServiceIsBack()
        {
            var service = new ServiceHandler("1.0.0") { Down = true };
            LookupClient client = service.Client();
            LookupKey key = client.ResolveKey(true, true, "Spotify.exe", "New Song", "Band");
            await client.SetCurrentKeyAsync(key);
            Assert.Equal(LookupClient.RetryCode, client.CurrentResultCode);
            await client.SubmitCandidateAsync(key.Id, Evidence(3));
            Assert.Single(Directory.GetFiles(service.Pending, StringTable.LazyString292()));

            service.Down = false;
            await service.Client().SetCurrentKeyAsync(null);
            Assert.Empty(Directory.GetFiles(service.Pending, StringTable.LazyString292()));
            Assert.Equal(3, ((Dictionary<string, object>)service.Candidates().Single())["key"]);
        }

        [Fact]
        public async Task UpgradeRequiredIsHandedToTheHandler()
        {
            var service = new ServiceHandler("1.0.0");
            LookupClient client = service.Client();
            Version required = null;
            client.SetUpdateHandler(version => required = version);
            service.SetMinimum("9.1.0");
            await client.SetCurrentKeyAsync(client.ResolveKey(true, true, "Spotify.exe", "Song One", "Band"));
            Assert.Equal(new Version(9, 1, 0), required);
            Assert.False(client.IsActive);
        }

        [Fact]
        public async Task StartupGateUsesSavedVersionOrPolicy()
        {
            var service = new ServiceHandler("1.0.0");
            var checker = new UpdateChecker(new HttpClient(service), Path.Combine(service.Directory, "cache"));
            Assert.Null(await checker.ResolveVersionAsync());
            service.SetMinimum("9.1.0");
            Assert.Equal(new Version(9, 1, 0), await checker.ResolveVersionAsync());
            service.SetMinimum("1.0.0");
            checker.SaveCachedVersion(new Version(9, 2, 0));
            Assert.Equal(new Version(9, 2, 0), await checker.ResolveVersionAsync());
            Assert.Null(await checker.CheckForNewerVersionAsync());
        }

        [Fact]
        public void ResponseBodyRules()
        {
            Dictionary<string, object> found = Body(StringTable.LazyString315(), StringTable.LazyString317(), StringTable.LazyString248(), "t1",
                StringTable.LazyString312(), 9, StringTable.LazyString313(), StringTable.LazyString306(),
                StringTable.LazyString321(), StringTable.LazyString322(), StringTable.LazyString323(), false);
            LookupResult result = LookupClient.ParseResponseBody(found);
            Assert.Equal(21, result.Code);
            Assert.False(result.IsLocked);

            found[StringTable.LazyString321()] = StringTable.LazyString178();
            Assert.True(LookupClient.ParseResponseBody(found).IsLocked);
            found[StringTable.LazyString312()] = 12;
            Assert.Equal(-1, LookupClient.ParseResponseBody(found).Code);
        }

        [Fact]
        public void LookupResponseRules()
        {
            Dictionary<string, object> found = Body(StringTable.LazyString294(), StringTable.LazyString303(), StringTable.LazyString248(), "t1",
                StringTable.LazyString304(), 4, StringTable.LazyString183(), StringTable.LazyString305(),
                StringTable.LazyString296(), StringTable.LazyString297(), StringTable.LazyString299(), StringTable.LazyString300());
            var json = new JavaScriptSerializer();
            Assert.Equal(4, LookupClient.ParseLookupResponse(json.Serialize(found)).Code);

            found[StringTable.LazyString296()] = "other";
            found[StringTable.LazyString301()] = false;
            Assert.Equal(-1, LookupClient.ParseLookupResponse(json.Serialize(found)).Code);
            found[StringTable.LazyString296()] = StringTable.LazyString302();
            found.Remove(StringTable.LazyString301());
            Assert.Equal(-1, LookupClient.ParseLookupResponse(json.Serialize(found)).Code);

            Assert.Equal(LookupClient.NoDataCode, LookupClient.ParseLookupResponse(json.Serialize(Body(StringTable.LazyString294(), StringTable.LazyString295()))).Code);
        }

        [Theory]
        [InlineData("{\"minimum_version\":\"soon\"}")]
        [InlineData("not json")]
        public void UnreadablePolicyNamesNoVersion(string json)
        {
            Assert.Null(UpdateChecker.ParsePolicyVersion(json, true));
        }
    }
}
