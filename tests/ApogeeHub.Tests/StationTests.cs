/*
 * Tests Station's checks on local files. Verify must reject an installer whose size or SHA-256
 * disagrees with the release. Installed must read the station app's file version only when the
 * marker beside it holds the expected content.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ApogeeHub.Tests
{
    public class StationTests
    {
        [Fact]
        public async Task VerifyRefusesWrongSizeAndWrongSha256()
        {
            var file = Path.Combine(Sandbox.Home, "setup.exe");
            // 100 ASCII characters make a 100-byte file. Size 99 fails the size check, while size
            // 100 with hash A passes it and fails the hash check.
            File.WriteAllText(file, new string('x', 100));
            var wrongSize = ManualRelease.Parse(ReleaseTests.Json("1.0.0", size: 99));
            Assert.Contains("wrong size", (await Assert.ThrowsAsync<InvalidDataException>(() => Station.Verify(file, wrongSize, CancellationToken.None))).Message);
            var wrongSha = ManualRelease.Parse(ReleaseTests.Json("1.0.0"));
            Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidDataException>(() => Station.Verify(file, wrongSha, CancellationToken.None))).Message);
        }

        [Fact]
        public void InstalledReadsTheMarkedStationsFileVersion()
        {
            // With no station app under Station.Root yet, null is expected.
            Assert.Null(Station.Installed());
            Directory.CreateDirectory(Station.Root);
            File.Copy(typeof(FactAttribute).Assembly.Location, Station.App); // xunit.core.dll, file version 2.9.3
            var marker = Path.Combine(Station.Root, ".apogee-nine-beta");
            File.WriteAllText(marker, "APG9B001\r\n");
            Assert.Equal(new Version(2, 9, 3), Station.Installed());
            // Any other marker content makes Installed throw IOException instead of reading a
            // version.
            File.WriteAllText(marker, "APG9B002");
            Assert.Throws<IOException>(() => Station.Installed());
        }
    }
}
