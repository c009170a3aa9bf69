using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Zalroren.Downloader
{
    /// <summary>
    /// Builds releases for the stand-in service and runs them as DownloaderWindow does.
    /// </summary>
    public abstract class ReleaseTests : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "zalroren-" + Guid.NewGuid().ToString("N"));
        protected readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
        private readonly Random random = new Random(7);
        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        protected sealed class Reports : IProgress<DownloadProgress>
        {
            public readonly List<DownloadProgress> Seen = new List<DownloadProgress>();
            public Action<DownloadProgress> OnReport = p => { };
            public void Report(DownloadProgress value) { Seen.Add(value); OnReport(value); }
        }
        protected byte[] Bytes(int count) { var bytes = new byte[count]; random.NextBytes(bytes); return bytes; }
        protected static string Hex(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        protected ReleaseFile Entry(string name, byte[] bytes)
        {
            contents["id-" + name] = bytes;
            return new ReleaseFile { name = name, file_id = "id-" + name, size = bytes.Length, sha256 = Hex(bytes) };
        }
        protected ReleaseManifest Files(string version, params ReleaseFile[] files)
        {
            return new ReleaseManifest { schema = 1, version = version, files = files, directories = new string[0] };
        }
        /// <summary>
        /// An archive release whose zip holds the given files under "release/", plus any extra
        /// entries the manifest doesn't list.
        /// </summary>
        protected ReleaseManifest Archive(Action<ZipArchive> extra = null)
        {
            var files = new[] { Entry("bin/app.exe", Bytes(3000)), Entry("readme.txt", Bytes(20)) };
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntry("release/logs/");
                foreach (var f in files) using (var s = archive.CreateEntry("release/" + f.name).Open()) s.Write(contents[f.file_id], 0, (int)f.size);
                if (extra != null) extra(archive);
            }
            var manifest = Files("1.0", files);
            manifest.directories = new[] { "logs" };
            manifest.launcher = "bin/app.exe";
            manifest.package = new ReleasePackage { file = Entry("release.zip", zip.ToArray()), root = "release" };
            return manifest;
        }
        protected static BackendClient Backend(DownloadService service, bool reconnect = true)
        {
            return new BackendClient("https://service.test", service) { AutomaticReconnect = reconnect };
        }
        protected static DownloadEngine Engine(DownloadService service, bool reconnect = true)
        {
            return new DownloadEngine(new HttpClient(service)) { AutomaticReconnect = reconnect };
        }
        /// <summary>
        /// Loads and verifies the release from the service, then installs it into dir.
        /// </summary>
        protected async Task Run(DownloadService service, bool reconnect = true, IProgress<DownloadProgress> progress = null, CancellationToken cancel = default(CancellationToken))
        {
            var backend = Backend(service, reconnect);
            var manifest = ManifestVerifier.Verify(await backend.GetManifestAsync(cancel), service.PublicKeyXml);
            await ReleaseDownload.RunAsync(backend, Engine(service, reconnect), manifest, dir, progress, cancel);
        }
    }

    public sealed class JobTests : ReleaseTests
    {
        [Fact]
        public async Task SignedManifestIsAcceptedOnlyUnchangedAndWithTheServiceKey()
        {
            var manifest = Files("1.0", Entry("a.txt", Bytes(10)));
            var service = new DownloadService(manifest, contents);
            string text = await Backend(service).GetManifestAsync(CancellationToken.None);
            Assert.Equal("1.0", ManifestVerifier.Verify(text, service.PublicKeyXml).version);
            Assert.Throws<InvalidDataException>(() => ManifestVerifier.Verify(text.Replace("1.0", "1.1"), service.PublicKeyXml));
            Assert.Throws<InvalidDataException>(() => ManifestVerifier.Verify(text, new DownloadService(manifest, contents).PublicKeyXml));
        }

        [Fact]
        public async Task FileReleaseInstallsAndASecondRunDownloadsNothing()
        {
            var manifest = Files("1.0", Entry("bin/app.exe", Bytes(5000)), Entry("readme.txt", Bytes(20)));
            manifest.directories = new[] { "data/empty" };
            var service = new DownloadService(manifest, contents);
            await Run(service);
            Assert.Equal(contents["id-bin/app.exe"], File.ReadAllBytes(Path.Combine(dir, "bin", "app.exe")));
            Assert.Equal(contents["id-readme.txt"], File.ReadAllBytes(Path.Combine(dir, "readme.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "data", "empty")));
            // Both tickets came from one batch.
            Assert.Equal(new[] { "GET /manifest", "POST /resolve-batch" }, service.Requests.Take(2));
            int requests = service.Requests.Count;
            await Run(service);
            Assert.Equal(new[] { "GET /manifest" }, service.Requests.Skip(requests));
        }

        [Fact]
        public async Task ArchiveReleaseIsVerifiedAndExtracted()
        {
            var service = new DownloadService(Archive(), contents);
            await Run(service);
            Assert.Equal(contents["id-bin/app.exe"], File.ReadAllBytes(Path.Combine(dir, "bin", "app.exe")));
            Assert.Equal(contents["id-readme.txt"], File.ReadAllBytes(Path.Combine(dir, "readme.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "logs")));
        }

        [Fact]
        public async Task ArchiveWithAnUnlistedEntryIsRefusedBeforeExtracting()
        {
            var manifest = Archive(zip => { using (var s = zip.CreateEntry("release/extra.txt").Open()) s.WriteByte(1); });
            await Assert.ThrowsAsync<InvalidDataException>(() => Run(new DownloadService(manifest, contents)));
            Assert.False(File.Exists(Path.Combine(dir, "readme.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "bin")));
        }

        [Fact]
        public async Task PauseKeepsThePartAndTheNextRunResumesFromIt()
        {
            var manifest = Files("1.0", Entry("big.bin", Bytes(300000)));
            var service = new DownloadService(manifest, contents);
            var cancel = new CancellationTokenSource();
            var reports = new Reports();
            reports.OnReport = p => { if (p.phase == "downloading" && p.completedBytes > 0) cancel.Cancel(); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(service, true, reports, cancel.Token));
            Assert.Equal("paused", reports.Seen.Last().phase);
            string part = DownloadEngine.PartPath(Path.Combine(dir, ".zalroren") + Path.DirectorySeparatorChar, "1.0", manifest.files[0]);
            long kept = new FileInfo(part).Length;
            Assert.InRange(kept, 1, 299999);
            await Run(service);
            Assert.Equal("GET /files/id-big.bin " + kept, service.Requests.Last());
            Assert.Equal(contents["id-big.bin"], File.ReadAllBytes(Path.Combine(dir, "big.bin")));
        }

        [Fact]
        public async Task TransientFailureIsRetriedOnlyWithAutomaticReconnect()
        {
            var service = new DownloadService(Files("1.0", Entry("a.bin", Bytes(100))), contents);
            service.Unavailable = 1;
            var failure = await Assert.ThrowsAsync<DownloadEngineException>(() => Run(service, false));
            Assert.Equal("http_error", failure.Code);
            service.Unavailable = 1;
            await Run(service, true);
            Assert.Equal(contents["id-a.bin"], File.ReadAllBytes(Path.Combine(dir, "a.bin")));
        }

        [Fact]
        public void RateCoversTheLastFiveSecondsDropsOnStallAndResets()
        {
            var rate = new DownloadRate();
            rate.Observe("downloading", 0, 0);
            rate.Observe("downloading", 30000, 3);
            rate.Observe("downloading", 33000, 6);
            rate.Observe("downloading", 36000, 9);
            // The sample at 0 s falls out of the window: 6,000 bytes over 6 s.
            Assert.Equal(1000, rate.BytesPerSecond(9));
            Assert.Equal(0, rate.BytesPerSecond(11));
            rate.Observe("downloading", 100, 12);
            rate.Observe("downloading", 1100, 13);
            Assert.Equal(1000, rate.BytesPerSecond(13));
            rate.Observe("verifying", 1100, 13);
            Assert.Equal(0, rate.BytesPerSecond(13));
        }

        [Fact]
        public async Task NewerServiceVersionIsAConflictAndReloadsTheNewManifest()
        {
            var stale = Files("1.0", Entry("a.bin", Bytes(100)));
            var service = new DownloadService(Files("2.0", stale.files), contents);
            var backend = Backend(service);
            await Assert.ThrowsAsync<DownloadVersionConflictException>(() => ReleaseDownload.RunAsync(backend, Engine(service), stale, dir, null, CancellationToken.None));
            Assert.Equal("2.0", ManifestVerifier.Verify(await backend.GetManifestAsync(CancellationToken.None), service.PublicKeyXml).version);
        }

        [Fact]
        public async Task ExpiredTicketIsRefreshedAndTheDownloadCompletes()
        {
            var service = new DownloadService(Files("1.0", Entry("a.bin", Bytes(100)), Entry("b.bin", Bytes(100))), contents);
            var reports = new Reports();
            reports.OnReport = p => { if (p.phase == "installed" && p.currentFile == "a.bin") service.Expire(); };
            await Run(service, true, reports);
            Assert.Contains("POST /resolve?refresh=1", service.Requests);
            Assert.Equal(contents["id-b.bin"], File.ReadAllBytes(Path.Combine(dir, "b.bin")));
        }
    }

    public sealed class ErrorPathTests : ReleaseTests
    {
        [Fact]
        public void ManifestWithAnEscapingPathOrUppercasePackageHashIsInvalid()
        {
            var escaping = Files("1.0", Entry("../a.bin", Bytes(10)));
            Assert.Equal("invalid_manifest", Assert.Throws<DownloadEngineException>(() => ManifestVerifier.ValidateManifest(escaping)).Code);
            var archive = Archive();
            archive.package.file.sha256 = archive.package.file.sha256.ToUpperInvariant();
            Assert.Equal("invalid_manifest", Assert.Throws<DownloadEngineException>(() => ManifestVerifier.ValidateManifest(archive)).Code);
        }

        [Fact]
        public async Task TicketForAnUnsafeHostIsRefused()
        {
            var manifest = Files("1.0", Entry("a.bin", Bytes(10)));
            var service = new DownloadService(manifest, contents);
            Func<ReleaseFile, CancellationToken, Task<DownloadTicket>> resolve = (f, c) => Task.FromResult(new DownloadTicket { file_id = f.file_id, file_size = f.size, url = "https://weiyun.com.example.org/a", cookie = "" });
            var failure = await Assert.ThrowsAsync<DownloadEngineException>(() => Engine(service).RunAsync(manifest, dir, resolve, null, CancellationToken.None));
            Assert.Equal("unsafe_download_url", failure.Code);
            Assert.Empty(service.Requests);
        }

        [Fact]
        public async Task SecondRunOnALockedFolderIsRefused()
        {
            var manifest = Files("1.0", Entry("a.bin", Bytes(10)));
            var service = new DownloadService(manifest, contents);
            using (ArchiveInstaller.Acquire(dir))
            {
                var failure = await Assert.ThrowsAsync<DownloadEngineException>(() => Run(service));
                Assert.Equal("install_locked", failure.Code);
            }
        }

        [Fact]
        public void EndpointMustBeHttpsOnPort443()
        {
            Assert.Throws<InvalidOperationException>(() => new BackendClient("http://service.test"));
            Assert.Throws<InvalidOperationException>(() => new BackendClient("https://service.test:8443"));
        }

        [Fact]
        public void ArchiveLinkEntryIsRefused()
        {
            var manifest = Archive(zip => zip.CreateEntry("release/link").ExternalAttributes = unchecked((int)0xA1FF0000));
            Directory.CreateDirectory(dir);
            string archive = Path.Combine(dir, "release.zip");
            File.WriteAllBytes(archive, contents["id-release.zip"]);
            var failure = Assert.Throws<InvalidDataException>(() => ArchiveInstaller.Install(manifest, archive, Path.Combine(dir, "app"), null, CancellationToken.None));
            Assert.Equal("Archive links are forbidden.", failure.Message);
        }
    }
}
