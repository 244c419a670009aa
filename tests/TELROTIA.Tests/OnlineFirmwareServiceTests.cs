/*
 * Exercises OnlineFirmwareService against a local FirmwareServer that serves a temp folder of
 * firmware images and note files. The constructor points both ManifestEndpoints entries at that
 * server and empties CacheDir. Dispose copies the saved endpoints back into the same array, stops
 * the server and clears the cache again. The tests cover manifest parsing for two schemas,
 * failover past an endpoint that refuses connections, downloads checked by SHA-256 or by MD5
 * alone, relative URLs, rejection of changed bytes, reuse of a verified cached file, and version
 * ordering.
 */
using System.Net;
using System.Net.Sockets;
using TELROTIA.Services;
using TELROTIA.Stubs;
using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>ManifestEndpoints and CacheDir are static: the tests that use them run alone.</summary>
    [CollectionDefinition("OnlineFirmware", DisableParallelization = true)]
    public class OnlineFirmwareCollection { }

    [Collection("OnlineFirmware")]
    public class OnlineFirmwareServiceTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("fw").FullName;
        /// <summary>
        /// Copied before the constructor overwrites entries, so Dispose can restore the shared
        /// static array in place.
        /// </summary>
        private readonly string[] _endpoints = (string[])OnlineFirmwareService.ManifestEndpoints.Clone();
        /// <summary>
        /// The cast to byte wraps at 256 (i = 256 gives 0), giving 700 varied bytes. Corrupt can
        /// then keep the size but change the content.
        /// </summary>
        private readonly byte[] _latest = Enumerable.Range(1, 700).Select(i => (byte)i).ToArray();
        private readonly OnlineFirmwareService _service = new();
        private readonly FirmwareServer _server;

        public OnlineFirmwareServiceTests()
        {
            // The manifest is expected to list 1.10.0 as latest and to give the history as 1.10.0
            // then 1.9.9. Versions must therefore compare number by number, not as text.
            Write("PV1.9.9.bin", new byte[300], new DateTime(2023, 11, 20));
            Write("PV1.10.0.bin", _latest, new DateTime(2024, 5, 1));
            // Two note files: the test expects GetEffectiveNotes(true) to use the .en.txt one and
            // the HTML tags to be stripped from both.
            File.WriteAllText(Path.Combine(_folder, "PV1.10.0.txt"), "修复<b>盐度</b>");
            File.WriteAllText(Path.Combine(_folder, "PV1.10.0.en.txt"), "Fixed <b>salinity</b>");
            _server = new FirmwareServer(_folder);
            // With both entries on the local server, every test reaches it whichever endpoint the
            // service tries first.
            OnlineFirmwareService.ManifestEndpoints[0] = OnlineFirmwareService.ManifestEndpoints[1] = _server.ManifestUrl;
            ClearCache();
        }

        public void Dispose()
        {
            _endpoints.CopyTo(OnlineFirmwareService.ManifestEndpoints, 0);
            _server.Dispose();
            Directory.Delete(_folder, true);
            ClearCache();
        }

        [Theory]
        [InlineData("", 1, "2024-05-01", new[] { "1.10.0", "1.9.9" })]
        [InlineData("?schema=2", 2, null, new string[0])]
        public async Task ManifestIsParsed(string query, int schema, string? updated, string[] history)
        {
            // A query appended to the first endpoint selects the schema. With schema=2 the test
            // expects no Updated value and an empty history, while Latest still carries the same
            // version, date, size and notes.
            OnlineFirmwareService.ManifestEndpoints[0] += query;
            var manifest = (await _service.GetManifestAsync())!;
            Assert.Equal((schema, updated), (manifest.Schema, manifest.Updated));
            Assert.Equal(history, manifest.History.Select(e => e.Version));
            var latest = manifest.Latest!;
            Assert.Equal(("1.10.0", "2024-05-01", (long)_latest.Length), (latest.Version, latest.EffectiveDate, latest.Size));
            Assert.Equal("Fixed salinity", latest.GetEffectiveNotes(true));
            Assert.Equal("修复盐度", latest.GetEffectiveNotes(false));
        }

        [Fact]
        public async Task UnreachableFirstEndpointFallsOverToSecond()
        {
            // Listening on port 0 takes a free port from the system. Stopping the listener leaves
            // that port closed, so the first endpoint refuses connections and SourceEndpoint must
            // name the second.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            OnlineFirmwareService.ManifestEndpoints[0] = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/firmware/latest";
            probe.Stop();
            var manifest = await _service.GetManifestAsync();
            Assert.Equal(_server.ManifestUrl, manifest?.SourceEndpoint);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DownloadSavesVerifiedFile(bool sha256)
        {
            var (entry, source) = await LatestAsync(sha256);
            Assert.Equal(_latest, File.ReadAllBytes(await _service.DownloadAsync(entry, null, source)));
        }

        [Fact]
        public async Task RelativeUrlIsDownloadedWithItsFolders()
        {
            var (entry, _) = await LatestAsync(true);
            // A relative Url is resolved against the server's base URL, so its firmware/ folder
            // part is kept.
            entry.Url = "firmware/" + entry.File;
            Assert.Equal(_latest, File.ReadAllBytes(await _service.DownloadAsync(entry, null, _server.BaseUrl)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CorruptedDownloadIsRejectedAndLeavesNoFile(bool sha256)
        {
            var (entry, source) = await LatestAsync(sha256);
            // The bytes change after the manifest was read, so the file no longer matches the
            // manifest's hashes.
            Corrupt();
            await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DownloadAsync(entry, null, source));
            // A rejected download must leave CacheDir with no file at all, not even a partial one.
            Assert.Empty(Directory.GetFiles(OnlineFirmwareService.CacheDir));
        }

        [Fact]
        public async Task VerifiedCachedFileIsReused()
        {
            var (entry, source) = await LatestAsync(true);
            string path = await _service.DownloadAsync(entry, null, source);
            Corrupt(); // a fresh download would now fail its check
            // The second call returns the same path without a new fetch, so the changed server
            // copy never reaches the cached file.
            Assert.Equal(path, await _service.DownloadAsync(entry, null, source));
            Assert.Equal(_latest, File.ReadAllBytes(path));
        }

        [Theory]
        [InlineData("1.10.0", "1.9.9", 1)]
        [InlineData("V1.2.3", "1.2.3", 0)]
        [InlineData("1.2", "1.2.1", -1)]
        public void CompareVersionOrdersVersions(string a, string b, int sign) =>
            Assert.Equal(sign, Math.Sign(OnlineFirmwareService.CompareVersion(a, b)));

        /// <summary>The v1 latest entry, checked by MD5 alone when sha256 is false.</summary>
        private async Task<(FirmwareManifestEntry, string?)> LatestAsync(bool sha256)
        {
            var manifest = (await _service.GetManifestAsync())!;
            var entry = manifest.Latest!;
            Assert.NotEmpty(entry.Md5);
            // Clearing Sha256 leaves only the MD5 value, whose presence was just asserted, so
            // verification has to rely on it.
            if (!sha256) entry.Sha256 = "";
            return (entry, manifest.SourceEndpoint);
        }

        private void Write(string name, byte[] data, DateTime date)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, data);
            // Writing noon UTC keeps the same calendar day after any shift to local time of up to
            // twelve hours.
            File.SetLastWriteTimeUtc(path, DateTime.SpecifyKind(date.AddHours(12), DateTimeKind.Utc));
        }

        /// <summary>Same size, other bytes.</summary>
        private void Corrupt() => File.WriteAllBytes(Path.Combine(_folder, "PV1.10.0.bin"), new byte[_latest.Length]);

        private static void ClearCache()
        {
            // Checked first because Directory.Delete throws when the folder is missing.
            if (Directory.Exists(OnlineFirmwareService.CacheDir)) Directory.Delete(OnlineFirmwareService.CacheDir, true);
        }
    }
}
