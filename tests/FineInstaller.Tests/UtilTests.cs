using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Util;

namespace FineInstaller.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// The self-update and service-update decisions update only when the local version sorts
        /// lower.
        /// </summary>
        [Fact]
        public void VersionsCompareByNumberAndEmptyIsLowest()
        {
            Assert.True(VersionTools.CompareVersionStr("1.9", "1.10") < 0);
            Assert.True(VersionTools.CompareVersionStr("2.0.1", "2.0") > 0);
            Assert.Equal(0, VersionTools.CompareVersionStr("3.2", "3.2.0"));
            Assert.True(VersionTools.CompareVersionStr("", "0.0.1") < 0);
            Assert.True(VersionTools.CompareVersionStr("0.0.1", null) > 0);
        }

        /// <summary>
        /// UserSelectedFeatures keeps its default architecture when the stored one parses to None
        /// (it does not load under Mono: its ProductDefinition field is WPF-bound). An unreadable
        /// value must be that None, or GetInstallFiles matches no file set and an install becomes
        /// a removal.
        /// </summary>
        [Fact]
        public void UnreadableArchitectureParsesToNone()
        {
            Assert.Equal(ProductArchitecture.None, ProductArchitectureHelper.ParseProductArchitecture("Arm"));
        }

        /// <summary>
        /// The elevated helper reads the commands PerformServiceInstall writes, and a closed pipe
        /// reads empty, which the helper answers with -2.
        /// </summary>
        [Fact]
        public async Task PipeStringsReadBackInOrderThenEmpty()
        {
            var pipe = new MemoryStream();
            var writer = new StreamString(pipe);
            await writer.WriteStringAsync("run");
            await writer.WriteStringAsync("C:\\Fine\\Common\\Služba.exe");
            pipe.Position = 0;

            var reader = new StreamString(pipe);
            Assert.Equal("run", reader.ReadString());
            Assert.Equal("C:\\Fine\\Common\\Služba.exe", reader.ReadString());
            Assert.Equal("", reader.ReadString());
        }

        /// <summary>
        /// The files of an offline package are windows of one stream, read in any order.
        /// </summary>
        [Fact]
        public void WindowsOfOneStreamReadTheirOwnBytes()
        {
            var package = new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            var first = new SubStream(package, 1, 3);
            var second = new SubStream(package, 5, 3);
            var buffer = new byte[8];

            Assert.Equal(2, second.Read(buffer, 0, 2));
            Assert.Equal(3, first.Read(buffer, 2, 8));
            Assert.Equal(1, second.Read(buffer, 5, 8));
            Assert.Equal(0, first.Read(buffer, 0, 1));
            Assert.Equal(new byte[] { 6, 7, 2, 3, 4, 8, 0, 0 }, buffer);
        }
    }
}
