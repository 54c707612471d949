using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Offline;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Util;

namespace FineInstaller.Tests
{
    /// <summary>
    /// PerformOffline's steps against the stand-in. InstallerData, GetInstallFiles, the features'
    /// save and OfflinePackage all name WPF-bound classes and do not load under Mono: the files
    /// come from the manifests' Files entries, the features block is set as
    /// SaveSelectedFeaturesStream writes it, and the package is read back the way App's
    /// OpenOfflinePackage and OfflinePackage read it.
    /// </summary>
    [Collection("VendorServer")]
    public class OfflinePackageCreatorTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a unique temp name, so runs do not collide; Dispose deletes the
        /// file.
        /// </summary>
        private readonly string packageFile = Path.Combine(Path.GetTempPath(), "FineInstallerOffline_" + Guid.NewGuid().ToString("N") + ".exe");

        public void Dispose()
        {
            File.Delete(packageFile);
        }

        [Fact]
        public async Task PackageFollowsTheServedInstallerAndCarriesEachFile()
        {
            var support = await ProductsManifestOnline.CreateFromOnline(ProductGroup.Support, 0);
            var product = await ProductsManifestOnline.CreateFromOnline(ProductGroup.GEO5, 2025);
            var supportFiles = ProductFileOnlineTests.FilesOf(support);
            // Single fails unless the Support manifest lists exactly one FineInstaller.exe, and
            // that file becomes the package's executable head.
            var installerFile = supportFiles.Single(f => f.Name == "FineInstaller.exe");
            // The licence service, FineInstaller and FineLicenseManager files, after the product's.
            var files = ProductFileOnlineTests.FilesOf(product).Take(3)
                .Concat(supportFiles.Where(f => !f.Name.StartsWith("DorreNia"))).ToList();

            byte[] installer;
            var features = Encoding.UTF8.GetBytes("<UserConfig Product=\"GEO5 2025\" Architecture=\"X64\" />");
            using (var client = new WebClient())
            using (var offline = new OfflinePackageCreator(packageFile))
            {
                var msInstaller = new MemoryStream();
                // The installer is fetched unpacked, not gzipped, and its bytes are kept to
                // compare with the front of the written package.
                Assert.True(await installerFile.DownloadToStream(client, msInstaller, 0));
                installer = msInstaller.ToArray();
                offline.SetInstallerHeader(msInstaller);
                offline.AddSupportManifest(support);
                offline.AddProductManifest(product);
                // UserFeaturesData is private, so reflection puts the features bytes in directly;
                // the read-back expects exactly these bytes as the third blob.
                typeof(OfflinePackageCreator).GetField("UserFeaturesData", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(offline, new MemoryStream(features));
                foreach (var file in files)
                {
                    var msFile = new MemoryStream();
                    // Each file arrives gzipped, and the read-back below unpacks it and checks it
                    // against the manifest's hash.
                    Assert.True(await file.DownloadGzToStream(client, msFile, 0));
                    await offline.AddFile(file, msFile);
                }
                offline.Commit();
            }

            byte[] written = File.ReadAllBytes(packageFile);
            // The last 12 bytes are the ASCII tag, and the 4 bytes before them give the length of
            // everything after the installer. For example, a 1000-byte installer in a 5000-byte
            // package gives 4000.
            Assert.Equal("OfflinePack1", Encoding.ASCII.GetString(written, written.Length - 12, 12));
            int length = BitConverter.ToInt32(written, written.Length - 16);
            Assert.Equal(installer.Length, written.Length - length);
            Assert.Equal(installer, written.Take(installer.Length));

            var unpackedFiles = new Dictionary<string, byte[]>();
            // SubStream shows only the part after the installer, so the reader starts at the FZIZ
            // tag.
            using (var reader = new BinaryReader(new SubStream(new MemoryStream(written), installer.Length, length)))
            {
                Assert.Equal("FZIZ", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                Assert.Equal(2, reader.ReadInt32());
                // Each blob is an Int32 length followed by that many bytes, in this order: Support
                // manifest, product manifest, features.
                Assert.Equal(support.XDocBin, reader.ReadBytes(reader.ReadInt32()));
                Assert.Equal(product.XDocBin, reader.ReadBytes(reader.ReadInt32()));
                Assert.Equal(features, reader.ReadBytes(reader.ReadInt32()));
                foreach (var file in files)
                {
                    // Each file entry starts with its 32-byte SHA-256 in raw form, compared here
                    // as lowercase hex with the manifest's Hash. Then comes a length-prefixed gzip
                    // body whose unpacked bytes must give the same hash.
                    Assert.Equal(file.Hash, BitConverter.ToString(reader.ReadBytes(32)).Replace("-", "").ToLowerInvariant());
                    using (var gz = new GZipStream(new MemoryStream(reader.ReadBytes(reader.ReadInt32())), CompressionMode.Decompress))
                    using (var unpacked = new MemoryStream())
                    {
                        gz.CopyTo(unpacked);
                        Assert.Equal(file.Hash, ProductFileOnlineTests.Sha256(unpacked.ToArray()));
                        unpackedFiles[file.Name] = unpacked.ToArray();
                    }
                }
            }
            // The installer the package installs reaches the stand-in too.
            var config = XDocument.Parse(Encoding.UTF8.GetString(unpackedFiles["FineInstaller.exe.config"]));
            // Single fails if the packed config has any number of add elements but one. Its value
            // must equal the tests' ServerUrl.
            Assert.Equal(ConfigurationManager.AppSettings["ServerUrl"], config.Descendants("add").Single().Attribute("value").Value);
        }
    }
}
