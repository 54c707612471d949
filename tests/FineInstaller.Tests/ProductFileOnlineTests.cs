using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Product;

namespace FineInstaller.Tests
{
    /// <summary>
    /// GetInstallFiles does not load under Mono (its body names ProductDefinition, a WPF-bound
    /// class), so files are built from the manifest's own Files entries, as its constructor does.
    /// </summary>
    [Collection("VendorServer")]
    public class ProductFileOnlineTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "FineInstallerTests_" + Guid.NewGuid().ToString("N"));
        private readonly string target;
        private readonly string repository;

        public ProductFileOnlineTests()
        {
            target = Directory.CreateDirectory(Path.Combine(folder, "Current")).FullName;
            repository = Directory.CreateDirectory(Path.Combine(folder, "Repository")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each File element's Name, Hash, Size and Id become a ProductFileOnline bound to the
        /// manifest, in document order; a missing attribute or a non-numeric Size or Id throws.
        /// </summary>
        internal static ProductFileOnline[] FilesOf(ProductsManifestOnline manifest)
        {
            return XDocument.Parse(Encoding.UTF8.GetString(manifest.XDocBin)).Root.Element("Files").Elements("File")
                .Select(entry => new ProductFileOnline(manifest, entry.Attribute("Name").Value, entry.Attribute("Hash").Value,
                    int.Parse(entry.Attribute("Size").Value), int.Parse(entry.Attribute("Id").Value)))
                .ToArray();
        }

        private static async Task<ProductFileOnline> FirstFileOf(ProductGroup group, int year)
        {
            return FilesOf(await ProductsManifestOnline.CreateFromOnline(group, year))[0];
        }

        /// <summary>
        /// Gives lowercase hex with no dashes, the form the manifest hashes are compared in here;
        /// for example, bytes 0xAB 0x01 give "ab01".
        /// </summary>
        internal static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A client that cannot reach any server: what it installs comes from the disk.
        /// </summary>
        private class NoNetworkClient : WebClient
        {
            /// <summary>
            /// Every request throws a WebException, so an InstallFile that still returns true can
            /// only have used what is on disk.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address) => throw new WebException("No network");
        }

        [Fact]
        public async Task FreshDownloadLeavesTheFileAndItsRepositoryCopy()
        {
            var file = await FirstFileOf(ProductGroup.TRUSS4, 2025);

            using (var client = new WebClient())
            {
                Assert.True(await file.InstallFile(client, repository, target, 0));
            }

            byte[] installed = File.ReadAllBytes(Path.Combine(target, file.Name));
            Assert.Equal(file.Hash, Sha256(installed));
            // The repository copy is named by the file's hash and holds the file gzipped, so
            // unpacked it must equal the installed bytes.
            using (var gz = new GZipStream(File.OpenRead(Path.Combine(repository, file.Hash)), CompressionMode.Decompress))
            using (var unpacked = new MemoryStream())
            {
                gz.CopyTo(unpacked);
                Assert.Equal(installed, unpacked.ToArray());
            }
        }

        [Fact]
        public async Task GoodFileIsKeptAndMissingFileIsRebuiltFromTheRepository()
        {
            var file = await FirstFileOf(ProductGroup.FINEC, 2026);
            using (var client = new WebClient())
            {
                Assert.True(await file.InstallFile(client, repository, target, 0));
            }
            string installed = Path.Combine(target, file.Name);
            byte[] good = File.ReadAllBytes(installed);

            // A fixed old write time marks the file: if InstallFile rewrote it, the time would
            // change.
            var written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(installed, written);

            using (var client = new NoNetworkClient())
            {
                // Success with no network and an unchanged write time show that the matching file
                // was left as it was.
                Assert.True(await file.InstallFile(client, repository, target, 0));
                Assert.Equal(written, File.GetLastWriteTimeUtc(installed));

                File.Delete(installed);
                // Once the file is deleted, it can only come from the repository copy the first
                // install made.
                Assert.True(await file.InstallFile(client, repository, target, 0));
            }
            Assert.Equal(good, File.ReadAllBytes(installed));
        }

        [Fact]
        public async Task CorruptFileIsReplaced()
        {
            var file = await FirstFileOf(ProductGroup.GEO5, 2025);
            string installed = Path.Combine(target, file.Name);
            // Zero bytes of the manifest's size: the size matches, but the hash does not.
            File.WriteAllBytes(installed, new byte[file.Size]);

            using (var client = new WebClient())
            {
                // The repository is null, so the replacement has to come from the server.
                Assert.True(await file.InstallFile(client, null, target, 0));
            }

            Assert.Equal(file.Hash, Sha256(File.ReadAllBytes(installed)));
        }
    }
}
