/*
 * Holds the install settings edited in a configuration view: target folder, 32/64-bit choice and
 * product name. Setting InstallLocation re-runs ValidateConfigInput, which stores an error id (0
 * valid, 1 not writable, 2 under 100 MiB free, 3 invalid path or failed check). ConfigInputError
 * maps that id to a message from the parent's UILocalization, and IsValidConfigInput is true only
 * for 0. Setters raise PropertyChanged only on a real change, together with the properties derived
 * from them, and OnLocChanged re-raises the localized ones after a language switch.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using ZalroTra.GuiTest.Util;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model;

namespace ZalroTra.GuiTest.Model.User
{
    internal class ConfigData : ObservableObject
    {
        private string _installLocation = "";
        private ProductArchitecture _architecture = ProductArchitecture.Unknown;
        private int _ConfigInputErrorId;
        private string _productName = "";

        public string InstallLocation { get => _installLocation; set { if (_installLocation!= value) { _installLocation = value; OnPropertyChanged(nameof(InstallLocation));ValidateConfigInput(); } } }

        public ProductArchitecture Architecture { get => _architecture; set { if (value != _architecture) { _architecture = value; OnPropertyChanged(nameof(Architecture)); OnPropertyChanged(nameof(ArchitectureSelection)); } } }

        public bool IsValidConfigInput { get => (ConfigInputErrorId == 0); }

        public int ConfigInputErrorId { get => _ConfigInputErrorId; set { if (_ConfigInputErrorId != value) { _ConfigInputErrorId = value; OnPropertyChanged(nameof(ConfigInputErrorId)); OnPropertyChanged(nameof(ConfigInputError)); OnPropertyChanged(nameof(IsValidConfigInput)); } } }

        /// <summary>
        /// Any id other than 0, 1 or 2 shows the invalid-path message.
        /// </summary>
        public string ConfigInputError { get => ConfigInputErrorId == 0 ? "" : (ConfigInputErrorId == 1 ? Loc.InstallConfig_Error_PathNotWritable : (ConfigInputErrorId == 2 ? Loc.InstallConfig_Error_PathNoFreeSpace : Loc.InstallConfig_Error_PathInvalid)); }

        /// <summary>
        /// Index for a two-choice control: X86 is 1, while X64 and Unknown both read as 0; setting
        /// any nonzero value selects X86.
        /// </summary>
        public int ArchitectureSelection { get => _architecture == ProductArchitecture.X86 ? 1 : 0; set { Architecture = value == 0 ? ProductArchitecture.X64 : ProductArchitecture.X86; } }

        internal InstallerData InstallerData { get; }

        public UILocalization Loc => InstallerData.Loc;

        internal void OnLocChanged()
        {
            OnPropertyChanged(nameof(Loc));
            OnPropertyChanged(nameof(ConfigInputError));
        }

        internal ConfigData(InstallerData parent)
        {
            InstallerData = parent;
        }
        internal void CloseConfigView(bool save)
        {
            InstallerData.CloseConfigView(save);
        }

        public string ProductName { get => _productName; set { if (_productName != value) { _productName = value; OnPropertyChanged(nameof(ProductName)); OnPropertyChanged(nameof(Loc)); } } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsDirectorySeparator(char c)
        {
            return (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
        }

        internal static bool IsValidDriveChar(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z');
        }

        /// <summary>
        /// A path FileInfo rejects gives false. The rest accepts only a separator followed by
        /// another separator or '?', or a drive letter, colon and separator: "C:\Apps" and
        /// "\\server\share" pass, while "C:Apps" and "Apps" fail.
        /// </summary>
        private bool ValidatePath(string path)
        {
            FileInfo p = null;
            try
            {
                p = new FileInfo(path);
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }

            if (p == null) return false;

            // unusable path: "the UNC server name should start with 2 back slashes
            if (path.Length < 2) return false;
            // check if path is valid for windows
            if (IsDirectorySeparator(path[0]))
                return (path[1] == '?' || IsDirectorySeparator(path[1]));
            return (path.Length >= 3
                && path[1] == Path.VolumeSeparatorChar
                && IsDirectorySeparator(path[2])
                && IsValidDriveChar(path[0]));
        }

        /// <summary>
        /// Walks up from the entered path to its nearest existing ancestor, because the install
        /// folder may not exist yet, then checks writability and free space there. For "D:\New\Sub"
        /// with only D:\ present it tries "D:\New\Sub", "D:\New", then "D:\". The loop ends at the
        /// root, where GetDirectoryName returns null.
        /// </summary>
        internal bool ValidateConfigInput()
        {
            string path = InstallLocation;
            string pathOld = null;

            if (!ValidatePath(path))
            {
                ConfigInputErrorId = 3;
                return false;
            }

            bool isDirAccessible = false;
            while (path != null && path != pathOld)
            {
                // Leading or trailing whitespace at any level makes the path invalid.
                if (path.Length != path.Trim().Length)
                {
                    ConfigInputErrorId = 3;
                    return false;
                }
                if (Directory.Exists(path))
                {
                    isDirAccessible = FileUtil.IsWritable(path);
                    break;
                }
                pathOld = path;
                path = Path.GetDirectoryName(path);
            }
            // Reached with no existing ancestor, or with one that is not writable.
            if (!isDirAccessible)
            {
                ConfigInputErrorId = 1;
                return false;
            }
            try
            {
                ulong appSpace = FileUtil.GetDirectoryFreeSpace(path);
                // 100 * 1024 * 1024 = 104857600 bytes; any exception from the free-space query
                // counts as an invalid path.
                if (appSpace < (100 * 1024 * 1024))
                {
                    ConfigInputErrorId = 2;
                    return false;
                }
            }
            catch
            {
                ConfigInputErrorId = 3;
                return false;
            }
            ConfigInputErrorId = 0;
            return true;
        }
    }

}
