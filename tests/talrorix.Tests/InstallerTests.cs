/*
 * Runs the software manifest and download path against the shared backend fixture. The manifest
 * comes from the server, or from the built-in list when the server fails. An item from that
 * manifest is then downloaded into the cache folder and checked against its SHA-256 hash, and a
 * file name that would leave the cache is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using talrorix.Installers;
using Xunit;

namespace talrorix.Tests
{
    [Collection("Backend")]
    public class InstallerTests
    {
        private readonly BackendFixture _backend;
        public InstallerTests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public async Task ManifestComesFromTheServerAndFallsBackToTheDefaultList()
        {
            var loaded = await SoftwareManifest.LoadFromServerOrDefaultAsync();
            Assert.True(loaded.FromServer);
            var fonts = Assert.Single(loaded.Items);
            Assert.Equal("persian-fonts", fonts.Id);
            // The server manifest's download URL is expected to be resolved against the fixture's
            // base address.
            Assert.Equal(new Uri(_backend.Base, "files/persian-fonts-setup.exe").ToString(), fonts.DownloadUrl);
            Assert.Equal(new[] { 0, 3010 }, fonts.ExpectedExitCodes);

            // Queuing three 503 responses with empty bodies makes the server unusable, so the
            // loader falls back to the built-in list, whose only item is office.
            _backend.Control("fail", "status=503&count=3&body=");
            var fallback = await SoftwareManifest.LoadFromServerOrDefaultAsync();
            Assert.False(fallback.FromServer);
            Assert.Equal("office", Assert.Single(fallback.Items).Id);
        }

        [Fact]
        public async Task DownloadLandsInTheCacheAndMatchesTheManifestHash()
        {
            var fonts = (await SoftwareManifest.LoadFromServerOrDefaultAsync()).Items.Single();
            var manager = new DownloadManager();
            string path = await manager.DownloadAsync(fonts, null);
            try
            {
                // The file is named after the manifest's file name inside the manager's
                // CacheFolder.
                Assert.Equal(Path.Combine(manager.CacheFolder, "persian-fonts-setup.exe"), path);
                Assert.True(HashHelper.VerifySha256(path, fonts.Sha256));
                Assert.False(HashHelper.VerifySha256(path, fonts.Sha256.Replace('A', 'B').Replace('0', '1')));
            }
            finally { manager.DeleteFileQuietly(path); }

            // A file name that climbs out of the cache folder must be refused with
            // InvalidOperationException.
            fonts.FileName = "../../escaped.exe";
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.DownloadAsync(fonts, null));
            // Empty folders are then removed from the cache folder upward, stopping at the first
            // folder that is not empty or at CommonApplicationData.
            for (var dir = new DirectoryInfo(manager.CacheFolder); dir.GetFileSystemInfos().Length == 0 && dir.FullName != Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); dir = dir.Parent) dir.Delete();
        }
    }
}
