using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ApogeeHub.Tests
{
    public class ReleaseClientTests
    {
        /// <summary>
        /// Records every percentage passed to Report in call order, so a test can compare the whole
        /// progress sequence.
        /// </summary>
        private sealed class Reports : List<int>, IProgress<int>
        {
            public void Report(int percent) { Add(percent); }
        }

        private readonly byte[] installer = new byte[8 * 1024 * 1024 + 1000];
        private readonly ManualRelease release;
        private readonly string final, partial;

        public ReleaseClientTests()
        {
            // A fixed seed gives the same bytes in every test, so both served copies and the hash
            // below agree.
            new Random(9).NextBytes(installer);
            foreach (var version in new[] { "1.0.0", "1.1.0" })
            {
                Directory.CreateDirectory(Path.Combine(Sandbox.Served, "windows", version));
                File.WriteAllBytes(Path.Combine(Sandbox.Served, "windows", version, Station.Filename(version)), installer);
            }
            string sha256;
            using (var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
            release = ManualRelease.Parse(ReleaseTests.Json("1.1.0", sha256, installer.Length));
            final = Path.Combine(Station.Cache, Station.Filename("1.1.0"));
            partial = final + ".part";
            File.Delete(final);
        }

        [Fact]
        public async Task RefreshTakesTheCatalogsNewerRelease()
        {
            File.WriteAllText(Path.Combine(Sandbox.Served, "release.json"), ReleaseTests.Json("9.0.0"));
            // The catalog at /release.json is served without a token, and Refresh is expected to
            // return the 9.0.0 release read from it.
            Assert.Equal("9.0.0", (await ManualRelease.Refresh(Station.Release, CancellationToken.None)).version);
        }

        [Fact]
        public async Task LatestNamesTheNewestSignedReleaseForTheReaderOnly()
        {
            using (var client = new ReleaseClient(Sandbox.Reader))
                Assert.Equal(new Version(1, 1, 0), await client.Latest(CancellationToken.None));
            using (var client = new ReleaseClient("another-token"))
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.Latest(CancellationToken.None));
        }

        [Fact]
        public async Task DownloadBringsTheVerifiedInstallerIntoTheCache()
        {
            var reports = new Reports();
            using (var client = new ReleaseClient(Sandbox.Reader))
                Assert.Equal(final, await client.Download(release, reports, CancellationToken.None));
            Assert.Equal(installer, File.ReadAllBytes(final));
            Assert.Equal(new[] { 99, 100 }, reports);
        }

        [Fact]
        public async Task DownloadResumesFromThePartFile()
        {
            Directory.CreateDirectory(Station.Cache);
            // Leaves the first 1 MiB in the part file, as an interrupted download would; the
            // finished file must still equal the whole installer, with a single final report of
            // 100.
            File.WriteAllBytes(partial, installer.Take(1024 * 1024).ToArray());
            var reports = new Reports();
            using (var client = new ReleaseClient(Sandbox.Reader))
                await client.Download(release, reports, CancellationToken.None);
            Assert.Equal(installer, File.ReadAllBytes(final));
            Assert.Equal(new[] { 100 }, reports);
        }

        [Fact]
        public async Task DownloadRefusesAReleaseWhoseSha256DisagreesWithTheServer()
        {
            // Same version and size, but a hash of 64 'c' digits that does not match the server's
            // ETag for the real bytes, so the download must fail with a message about the
            // disagreement.
            var other = ManualRelease.Parse(ReleaseTests.Json("1.1.0", new string('c', 64), installer.Length));
            using (var client = new ReleaseClient(Sandbox.Reader))
                Assert.Contains("disagree", (await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(other, new Reports(), CancellationToken.None))).Message);
        }
    }
}
