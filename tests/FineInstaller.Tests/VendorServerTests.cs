using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZalroTra.GuiTest;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Machine;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Util;

namespace FineInstaller.Tests
{
    [Collection("VendorServer")]
    public class VendorServerTests
    {
        [Fact]
        public async Task SupportManifestGivesTheVersionsTheUpdateDecisionsCompare()
        {
            var support = await ProductsManifestOnline.CreateFromOnline(ProductGroup.Support, 0);

            Assert.True(support.IsSupport);
            string installer = support.GetProgramVersion("DorreNia", MachineInfo.Instance.NativeArchitecture);
            // CompareVersionStr gives 0 only when the versions sort equal, so the manifest offers
            // the same installer version the tests run.
            Assert.Equal(0, VersionTools.CompareVersionStr(VendorServerFixture.InstallerVersion, installer));
            string service = support.GetProgramVersion("LicenseService", ProductArchitecture.X86);
            Assert.Equal(service, await ElvaRioLicService.GetApiServiceVersion(1000));
            // The manifest has no LicenseService version for the Unknown architecture, so null is
            // expected.
            Assert.Null(support.GetProgramVersion("LicenseService", ProductArchitecture.Unknown));
        }

        [Fact]
        public async Task ProductManifestIsUnpackedWithItsProgramsAndFiles()
        {
            var geo5 = await ProductsManifestOnline.CreateFromOnline(ProductGroup.GEO5, 2026);

            Assert.Equal(ProductGroup.GEO5, geo5.ProductGroup);
            var slab = geo5.GetProgram("Slab_5");
            Assert.Equal(new[] { "slab" }, slab.FileTypes);
            // CS has its own file type name, while DE is expected to get the English text.
            Assert.Equal("Soubor Slab_5", slab.GetLocalizedFileTypeName("CS"));
            Assert.Equal("Slab_5 file", slab.GetLocalizedFileTypeName("DE"));
            var file = XDocument.Parse(System.Text.Encoding.UTF8.GetString(geo5.XDocBin)).Root.Element("Files").Elements("File").First();
            Assert.True(geo5.IsKnownFile(file.Attribute("Name").Value));
            // The hash is upper-cased before the check, so the lookup must accept that form too.
            Assert.True(geo5.IsKnownHash(file.Attribute("Hash").Value.ToUpperInvariant()));
            Assert.False(geo5.IsKnownFile("Other.exe"));
        }

        [Fact]
        public async Task LicencePortalRefusesAPermanentLogin()
        {
            var result = await LoginData.LicAPI_TryPermanentLogin("stored-refresh-token");

            Assert.False(result.Success);
            Assert.True(result.ErrorBadCredentials);
        }
    }
}
