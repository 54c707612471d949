using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using ZalroTra.GuiTest.Model.Product;

namespace ZalroTra.GuiTest.Model.Machine
{
    /// <summary>
    /// Folders and facts of this computer and user. Every Windows path is worked out when it is
    /// first read, so creating the instance calls nothing Windows-only.
    /// </summary>
    internal class MachineInfo
    {
        private const string InstallPathFileName = "InstallPath.cfg";

        private static readonly Lazy<MachineInfo> instance = new Lazy<MachineInfo>(() => new MachineInfo());

        internal static MachineInfo Instance => instance.Value;

        private string _userInstallPath;

        /// <summary>
        /// A developer runs the installer under a debugger: missing texts are then reported and
        /// server answers are dumped next to the working folder.
        /// </summary>
        public bool IsDevMachine { get; } = Debugger.IsAttached;

        public string UserFineUserAppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fine");

        public string UserFineLocalAppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fine");

        public ProductArchitecture NativeArchitecture => Environment.Is64BitOperatingSystem ? ProductArchitecture.X64 : ProductArchitecture.X86;

        /// <summary>
        /// The folder the products are installed to: the one kept by SaveInstallPath, else Fine in
        /// the user's program folder.
        /// </summary>
        public string UserInstallPath
        {
            get
            {
                if (_userInstallPath == null)
                {
                    try
                    {
                        _userInstallPath = File.ReadAllLines(Path.Combine(UserFineUserAppDataFolder, InstallPathFileName))[0];
                    }
                    catch (Exception)
                    {
                        _userInstallPath = Path.Combine(GetUserProgramFiles(), "Fine");
                    }
                }
                return _userInstallPath;
            }
            set { _userInstallPath = value; }
        }

        public string UserStartMenu => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        public string UserDesktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// The machine-wide folder the licence service is installed to.
        /// </summary>
        public string LicenseInstallPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fine", ElvaRioLicService.ServiceName);

        private static string GetUserProgramFiles()
        {
            if (NativeMethods.Succeeded(NativeMethods.SHGetKnownFolderPath(NativeMethods.FOLDERID_UserProgramFiles, NativeMethods.KNOWN_FOLDER_FLAG.KF_FLAG_CREATE, out string path)))
            {
                return path;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        }

        /// <summary>
        /// Keeps the chosen install folder for the next start.
        /// </summary>
        internal void SaveInstallPath()
        {
            Directory.CreateDirectory(UserFineUserAppDataFolder);
            File.WriteAllText(Path.Combine(UserFineUserAppDataFolder, InstallPathFileName), UserInstallPath + "\r\n");
        }

        /// <summary>
        /// Forgets the update notice recorded for the product, since it is being installed now.
        /// </summary>
        internal void ResetUpdateInfo(string displayName)
        {
            Registry.CurrentUser.DeleteSubKeyTree($"Software\\Fine\\{displayName}\\UpdateInfo", false);
        }

        /// <summary>
        /// The command line a Windows service is registered with, or null when there is no such
        /// service.
        /// </summary>
        internal string GetServiceImagePath(string serviceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{serviceName}"))
            {
                return key?.GetValue("ImagePath") as string;
            }
        }
    }
}
