/*
 * Checks how the licence service port is read from the service's ini: each test writes the ini,
 * then asks ElvaRioLicService for the port. The constructor saves any existing ini and notes the
 * outermost folder it has to create, so that Dispose can leave the machine as it found it. The
 * assembly-wide attribute turns off xUnit's parallel runs, so no other test works on the same
 * machine files at the same time.
 */
using System;
using System.IO;
using Xunit;
using ZalroTra.GuiTest.Model.Machine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FineInstaller.Tests
{
    /// <summary>
    /// The service's ini lies in the machine-wide data folder; a file that was there is put back
    /// after each test, one that was not is removed.
    /// </summary>
    public class ElvaRioLicServiceConfigTests : IDisposable
    {
        private readonly string file = ElvaRioLicService.GetConfigFileName();
        private readonly string folderMade;
        private readonly byte[] saved;

        public ElvaRioLicServiceConfigTests()
        {
            if (File.Exists(file))
            {
                saved = File.ReadAllBytes(file);
            }
            // Walks up from the ini's folder while folders are missing, and folderMade ends on the
            // outermost missing one: for X\A\B\file.ini with only X present, it ends on X\A.
            for (string folder = Path.GetDirectoryName(file); !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
            {
                folderMade = folder;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
        }

        public void Dispose()
        {
            // An ini that was there before is written back byte for byte; otherwise the test's ini
            // is deleted.
            if (saved != null) File.WriteAllBytes(file, saved);
            else File.Delete(file);
            if (folderMade != null) Directory.Delete(folderMade, true);
        }

        [Fact]
        public void ActiveNumberWinsOverNumber()
        {
            // activenumber sits between two number lines, so it has to win over number whatever
            // their order.
            File.WriteAllLines(file, new[] { "[http_port]", "number=50001", "activenumber=50002", "number=50003" });

            Assert.Equal(50002, ElvaRioLicService.GetServicePortFromConfig());
        }

        [Fact]
        public void WithoutActiveNumberTheLastNumberOfTheSectionCounts()
        {
            // The number in [other] and the activenumber in [later] lie outside [http_port] and
            // must be ignored; of the two numbers inside it, the later one, 50003, is expected.
            File.WriteAllLines(file, new[] { "[other]", "number=1", "[http_port]", "number=50001", "number=50003", "[later]", "activenumber=50004" });

            Assert.Equal(50003, ElvaRioLicService.GetServicePortFromConfig());
        }
    }
}
