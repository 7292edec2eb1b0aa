/*
 * Loads release descriptions for a full installer and an optional incremental update, either from
 * an embedded resource or from a remote JSON catalog. Each description passes Parse's checks
 * before use. On refresh, Select weighs the fetched description against the one already held.
 * ForInstalled then picks the incremental package only for the exact version it starts from.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ApogeeHub
{
    internal sealed class ManualRelease
    {
        /// <summary>
        /// An environment variable, when set, replaces the default catalog address.
        /// </summary>
        private static readonly string Catalog = Environment.GetEnvironmentVariable("APOGEE_NINE_CATALOG") ??
            "https://cylara.example/downloads/apogee-nine/release.json";
        public string version { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
        public string fromVersion { get; set; }
        public ManualRelease incremental { get; set; }
        public Version ParsedVersion { get { return Version.Parse(version); } }
        public bool IsIncremental { get { return fromVersion != null; } }
        internal ManualRelease ForInstalled(Version installed)
        {
            return incremental != null && installed != null && installed == Version.Parse(incremental.fromVersion) ? incremental : this;
        }
        /// <summary>
        /// Requires a three-part version with no leading zeros and at most five digits per part, a
        /// size from 1 byte up to 2 GiB, 64 lowercase hex digits, and non-blank notes of at most
        /// 400 characters.
        /// </summary>
        private static bool Valid(ManualRelease release)
        {
            return release != null && release.version != null &&
                Regex.IsMatch(release.version, "\\A(?:0|[1-9][0-9]{0,4})(?:\\.(?:0|[1-9][0-9]{0,4})){2}\\z") &&
                release.size > 0L && release.size <= 2147483648L &&
                release.sha256 != null && Regex.IsMatch(release.sha256, "\\A[0-9a-f]{64}\\z") &&
                !string.IsNullOrWhiteSpace(release.notes) && release.notes.Length <= 400;
        }
        /// <summary>
        /// The top level must be a full release, not an incremental one. Any nested update must
        /// start at that release, nest nothing further, have a higher version and be smaller. For
        /// example, full 1.4.0 of 900 bytes with update 1.4.2 from 1.4.0 of 120 bytes passes.
        /// </summary>
        internal static ManualRelease Parse(string json)
        {
            // The 8192-character limit matches the HTTP buffer limit in Refresh.
            JavaScriptSerializer parser = new JavaScriptSerializer { MaxJsonLength = 8192 };
            ManualRelease release = parser.Deserialize<ManualRelease>(json);
            if (!Valid(release) || release.IsIncremental)
                throw new InvalidDataException("Cylara returned an invalid station installer.");
            ManualRelease update = release.incremental;
            if (update != null && (!Valid(update) || update.fromVersion != release.version ||
                update.incremental != null || update.ParsedVersion <= release.ParsedVersion || update.size >= release.size))
                throw new InvalidDataException("Cylara returned an invalid incremental update.");
            return release;
        }
        /// <summary>
        /// An older catalog never replaces the held release. A matching version must keep its hash
        /// and size, and so must a matching incremental version.
        /// </summary>
        internal static ManualRelease Select(ManualRelease current, ManualRelease latest)
        {
            int order = latest.ParsedVersion.CompareTo(current.ParsedVersion);
            if (order < 0) return current;
            if (order == 0 && (latest.sha256 != current.sha256 || latest.size != current.size))
                throw new InvalidDataException("The release fingerprint changed for an existing version.");
            ManualRelease currentUpdate = current.incremental;
            ManualRelease latestUpdate = latest.incremental;
            if (currentUpdate != null && latestUpdate != null && currentUpdate.version == latestUpdate.version &&
                (currentUpdate.sha256 != latestUpdate.sha256 || currentUpdate.size != latestUpdate.size ||
                currentUpdate.fromVersion != latestUpdate.fromVersion))
                throw new InvalidDataException("The incremental update fingerprint changed for an existing version.");
            return latest;
        }
        /// <summary>
        /// The embedded copy goes through the same Parse checks as a downloaded one.
        /// </summary>
        public static ManualRelease Bundled()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("release.json"))
            using (StreamReader reader = new StreamReader(stream))
                return Parse(reader.ReadToEnd());
        }
        public static async Task<ManualRelease> Refresh(
            ManualRelease current, CancellationToken cancel)
        {
            HttpClientHandler handler = new HttpClientHandler();
            // With redirects off, a 3xx reply is not followed and fails EnsureSuccessStatusCode.
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            using (HttpClient http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                // Responses over 8192 bytes fail while the body is buffered.
                http.MaxResponseContentBufferSize = 8192;
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Catalog))
                {
                    request.Headers.UserAgent.ParseAdd("ApogeeNineHub/1.1");
                    // Asks caches not to serve a stored copy of the catalog.
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (HttpResponseMessage response = await http.SendAsync(request, cancel))
                    {
                        response.EnsureSuccessStatusCode();
                        string body = await response.Content.ReadAsStringAsync();
                        // Parse throws on invalid data, so a bad catalog never reaches Select.
                        ManualRelease latest = Parse(body);
                        return Select(current, latest);
                    }
                }
            }
        }
    }
}
