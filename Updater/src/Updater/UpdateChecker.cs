using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Asks the service's update policy for the lowest version it still serves. A version above
    /// the running one is a required update: Program then closes the window and shows the dialog.
    /// </summary>
    internal sealed class UpdateChecker
    {
        internal const string DefaultServiceBase = "https://lookup.service.example";
        internal const string PolicyUrl = DefaultServiceBase + "/api/v1/policy";
        internal const string MinimumVersionName = "minimum_version";
        private const string CacheFileName = "required-version.txt";

        private static readonly HttpClient SharedClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(3d),
            MaxResponseContentBufferSize = 8192L
        };

        private readonly HttpClient client;
        private readonly string cacheDirectory;

        internal UpdateChecker()
            : this(SharedClient, ExceptionFilter.SettingsDirectory())
        {
        }

        internal UpdateChecker(HttpClient client, string cacheDirectory)
        {
            this.client = client;
            this.cacheDirectory = cacheDirectory;
        }

        internal static Version CurrentVersion
        {
            get { return typeof(UpdateChecker).Assembly.GetName().Version; }
        }

        /// <summary>
        /// The one reader of GUADIAN_SERVICE_URL: a URL on the default base gets the setting's base instead.
        /// </summary>
        internal static string ServiceUrl(string url)
        {
            string setting = Environment.GetEnvironmentVariable("GUADIAN_SERVICE_URL");
            if (string.IsNullOrWhiteSpace(setting) || !url.StartsWith(DefaultServiceBase, StringComparison.Ordinal))
            {
                return url;
            }
            return setting.Trim().TrimEnd('/') + url.Substring(DefaultServiceBase.Length);
        }

        /// <summary>
        /// Startup gate: a saved required version above the running one, else the service's policy;
        /// null when no update is required or the service cannot be reached.
        /// </summary>
        internal async Task<Version> ResolveVersionAsync()
        {
            Version saved = null;
            try
            {
                Version.TryParse(File.ReadAllText(Path.Combine(cacheDirectory, CacheFileName)).Trim(), out saved);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (saved != null && saved > CurrentVersion)
            {
                return saved;
            }
            return await CheckForNewerVersionAsync().ConfigureAwait(false);
        }

        internal void SaveCachedVersion(Version version)
        {
            try
            {
                Directory.CreateDirectory(cacheDirectory);
                File.WriteAllText(Path.Combine(cacheDirectory, CacheFileName), version.ToString());
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>The periodic check: the policy's minimum version when it is above the running one, else null.</summary>
        internal async Task<Version> CheckForNewerVersionAsync()
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(ServiceUrl(PolicyUrl)).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    return ParsePolicyVersion(await response.Content.ReadAsStringAsync().ConfigureAwait(false), false);
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads {"minimum_version":"1.2.0"}. With upgradeRequired (a 426 answer: the service already
        /// refused this version) the named version is returned as it is; otherwise only one above the
        /// running version. Null when the policy names no readable version.
        /// </summary>
        internal static Version ParsePolicyVersion(string json, bool upgradeRequired)
        {
            try
            {
                Dictionary<string, object> policy = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? string.Empty);
                object value;
                Version version;
                if (policy == null || !policy.TryGetValue(MinimumVersionName, out value) || !Version.TryParse(value as string, out version))
                {
                    return null;
                }
                return upgradeRequired || version > CurrentVersion ? version : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        internal static void ShowUpdateDialog(Version version)
        {
            string text = Localizer.Translate(StringTable.LazyString342() + version + StringTable.LazyString117() + StringTable.LazyString118());
            if (MessageBox.Show(text, Localizer.Translate(StringTable.LazyString21()), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Website.OpenHomepage();
            }
        }
    }
}
