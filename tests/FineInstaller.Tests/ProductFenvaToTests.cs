/*
 * Tests how ProductFenvaTo reads and rewrites a product's Fine.ini under the user's Fine folder.
 * Each test writes an ini for year 2025 under a product folder with a GUID name, builds
 * ProductFenvaTo with a default language and country, and then checks the values it loaded or the
 * lines UpdateFile wrote. Dispose removes only the product folder when the Fine folder was there
 * before, and the whole Fine folder when the test created it.
 */
using System;
using System.IO;
using Xunit;
using ZalroTra.GuiTest.Model.Machine;

namespace FineInstaller.Tests
{
    /// <summary>
    /// Fine.ini lies under the user's Fine folder; each test uses a product folder of its own and
    /// removes what it made.
    /// </summary>
    public class ProductFenvaToTests : IDisposable
    {
        private readonly string fineFolder = MachineInfo.Instance.UserFineUserAppDataFolder;
        private readonly bool fineFolderExisted;
        private readonly string product = "Test" + Guid.NewGuid().ToString("N");

        public ProductFenvaToTests()
        {
            // Recorded before any test writes, so Dispose knows whether the Fine folder is its own
            // to delete.
            fineFolderExisted = Directory.Exists(fineFolder);
        }

        public void Dispose()
        {
            Directory.Delete(fineFolderExisted ? Path.Combine(fineFolder, product) : fineFolder, true);
        }

        private string WriteIni(params string[] lines)
        {
            // The path is Fine folder, product, 2025, Fine.ini; the year matches the 2025 passed
            // to each ProductFenvaTo.
            string file = Path.Combine(fineFolder, product, "2025", "Fine.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void StoredValuesCountOnlyWithTwoAndThreeLetters()
        {
            // ENG has three letters and CZ two, the reverse of the two-letter AppLang and
            // three-letter Country, so both are rejected and the defaults DE and DEU remain.
            WriteIni("[Project]", "AppLang=ENG", "Country=CZ");
            var wrong = new ProductFenvaTo(product, 2025, "DE", "DEU");
            Assert.True(wrong.Loaded);
            Assert.Equal("DE", wrong.UserLang);
            Assert.Equal("DEU", wrong.UserCountry);

            // The AppLang=PL in [Other] must not count; only the values under [Project] are read.
            WriteIni("[Other]", "AppLang=PL", "[Project]", "AppLang=CS", "Country=CZE");
            var right = new ProductFenvaTo(product, 2025, "DE", "DEU");
            Assert.Equal("CS", right.UserLang);
            Assert.Equal("CZE", right.UserCountry);
        }

        [Fact]
        public void UpdateFileRewritesAndInsertsKeysAndKeepsOtherSections()
        {
            string file = WriteIni("[Other]", "Key=1", "[Project]", "AppLang=EN");
            // With null defaults, the properties set after construction are the values UpdateFile
            // writes.
            var fenvaTo = new ProductFenvaTo(product, 2025, null, null) { UserLang = "PL", UserCountry = "POL" };

            Assert.True(fenvaTo.UpdateFile());

            // The missing Country key is inserted right after the [Project] header, ahead of
            // AppLang, which is rewritten in place; [Other] stays as it was.
            Assert.Equal(new[] { "[Other]", "Key=1", "[Project]", "Country=POL", "AppLang=PL" }, File.ReadAllLines(file));
        }

        [Fact]
        public void UpdateFileAppendsTheSectionWhenMissing()
        {
            string file = WriteIni("[Other]", "Key=1");
            var fenvaTo = new ProductFenvaTo(product, 2025, "EN", "OTH");

            Assert.True(fenvaTo.UpdateFile());

            // With no [Project] section in the file, one is appended at the end, holding AppLang
            // and then Country from the constructor's defaults.
            Assert.Equal(new[] { "[Other]", "Key=1", "[Project]", "AppLang=EN", "Country=OTH" }, File.ReadAllLines(file));
        }
    }
}
