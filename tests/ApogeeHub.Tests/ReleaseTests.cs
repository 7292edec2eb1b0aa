using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ApogeeHub.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// A is the default full-installer hash; B serves as the update hash or as a changed
        /// fingerprint.
        /// </summary>
        private const string A = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string B = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

        /// <summary>
        /// The more argument is spliced in before the closing brace, so callers can add fields such
        /// as incremental or fromVersion.
        /// </summary>
        internal static string Json(string version, string sha = A, long size = 100, string more = "")
        {
            return "{\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\",\"notes\":\"Private beta.\"" + more + "}";
        }

        /// <summary>
        /// Builds a release (size 100, hash A) whose incremental member is the update, with hash B,
        /// the given size and the given fromVersion.
        /// </summary>
        private static string WithUpdate(string version, string update, string from, long size = 10)
        {
            return Json(version, A, 100, ",\"incremental\":" + Json(update, B, size, ",\"fromVersion\":\"" + from + "\""));
        }

        [Fact]
        public void HubCarriesTheWindowAndArtItsStartLoads()
        {
            var hub = typeof(Station).Assembly;
            foreach (var art in new[] { "wordmark.png", "bridge.jpg", "station.ico", "release.json" })
                Assert.NotNull(hub.GetManifestResourceStream(art));
            // Keys elements by a plain Name attribute; unnamed ones get their tag plus a hash code
            // so ToDictionary does not meet duplicate keys. The values are tag names, and the
            // first is the root element's.
            var elements = XDocument.Load(hub.GetManifestResourceStream("Hub.xaml")).Descendants().ToDictionary(e => (string)e.Attribute("Name") ?? e.Name.LocalName + e.GetHashCode(), e => e.Name.LocalName);
            Assert.Equal("Window", elements.Values.First());
            foreach (var name in new[] { "Wordmark:Image", "Bridge:Image", "Installed:TextBlock", "Available:TextBlock", "Status:TextBlock", "Progress:ProgressBar",
                "CancelTransfer:Button", "Primary:Button", "Check:Button", "Import:Button", "Control:Button", "Pin:Button" })
                Assert.Equal(name.Split(':')[1], elements[name.Split(':')[0]]);
        }

        [Fact]
        public async Task BundledCatalogVerifiesAgainstTheStandInInstaller()
        {
            var release = Station.Release;
            // Repo is the first folder above the test output that contains stubs, so this reaches
            // stubs/releases/windows/<version>.
            var installer = Path.Combine(Sandbox.Repo, "stubs", "releases", "windows", release.version, Station.Filename(release.version));
            using (var verified = await Station.Verify(installer, release, CancellationToken.None))
                Assert.Equal(release.size, verified.Length);
        }

        [Fact]
        public void ParseRefusesInvalidReleasesAndUpdates()
        {
            // An update from 1.2.0 to 1.2.1 on release 1.2.0 is valid and is reached through
            // incremental.
            Assert.Equal("1.2.1", ManualRelease.Parse(WithUpdate("1.2.0", "1.2.1", "1.2.0")).incremental.version);
            // Each full release breaks one rule: a two-part version, uppercase hex, size 0, or a
            // fromVersion on the full installer itself.
            foreach (var json in new[] { Json("1.2"), Json("1.2.0", A.ToUpperInvariant()), Json("1.2.0", A, 0), Json("1.2.0", A, 100, ",\"fromVersion\":\"1.1.0\"") })
                Assert.Contains("invalid station installer", Assert.Throws<InvalidDataException>(() => ManualRelease.Parse(json)).Message);
            // Each update breaks one rule: fromVersion 1.1.0 is not the release's 1.2.0, version
            // 1.1.9 is older than 1.2.0, or size 100 is as large as the full installer.
            foreach (var json in new[] { WithUpdate("1.2.0", "1.2.1", "1.1.0"), WithUpdate("1.2.0", "1.1.9", "1.2.0"), WithUpdate("1.2.0", "1.2.1", "1.2.0", 100) })
                Assert.Contains("invalid incremental update", Assert.Throws<InvalidDataException>(() => ManualRelease.Parse(json)).Message);
        }

        [Fact]
        public void SelectKeepsNewestAndRefusesChangedFingerprints()
        {
            var current = ManualRelease.Parse(WithUpdate("1.2.0", "1.2.1", "1.2.0"));
            var older = ManualRelease.Parse(Json("1.1.0"));
            var newer = ManualRelease.Parse(Json("1.3.0", B));
            // Identity is checked because Select returns one of its arguments: an older catalog
            // keeps the current one, and a newer one replaces it even with a different hash.
            Assert.Same(current, ManualRelease.Select(current, older));
            Assert.Same(newer, ManualRelease.Select(current, newer));
            // Version 1.2.0 again but with hash B instead of A, and then the same update at size
            // 20 instead of 10, count as changed fingerprints and throw.
            Assert.Throws<InvalidDataException>(() => ManualRelease.Select(current, ManualRelease.Parse(Json("1.2.0", B))));
            Assert.Throws<InvalidDataException>(() => ManualRelease.Select(current, ManualRelease.Parse(WithUpdate("1.2.0", "1.2.1", "1.2.0", 20))));
        }

        [Fact]
        public void ForInstalledPicksTheUpdateOnlyForItsFromVersion()
        {
            var release = ManualRelease.Parse(WithUpdate("1.2.0", "1.2.1", "1.2.0"));
            // Only an installed 1.2.0, the update's fromVersion, gets the incremental update; any
            // other version, or nothing installed (null), gets the full release.
            Assert.Same(release.incremental, release.ForInstalled(new Version(1, 2, 0)));
            Assert.Same(release, release.ForInstalled(new Version(1, 1, 0)));
            Assert.Same(release, release.ForInstalled(null));
        }
    }
}
