using System;
using System.Configuration;
using System.Reflection;
using VendorServer;
using Xunit;
using ZalroTra.GuiTest;
using ZalroTra.GuiTest.Model.Machine;

namespace FineInstaller.Tests
{
    /// <summary>
    /// Runs the stand-in servers at the test configuration's ServerUrl and at the licence service
    /// port the installer computes, for the tests of one collection; stops them afterwards.
    /// </summary>
    public sealed class VendorServerFixture : IDisposable
    {
        internal static readonly string InstallerVersion = typeof(LoginData).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

        private readonly StubServer server = new StubServer(
            ConfigurationManager.AppSettings["ServerUrl"],
            new Uri(ElvaRioLicService.GetServiceClientUrl()).Port,
            InstallerVersion);

        public void Dispose()
        {
            server.Dispose();
        }
    }

    [CollectionDefinition("VendorServer")]
    public class VendorServerCollection : ICollectionFixture<VendorServerFixture>
    {
    }
}
