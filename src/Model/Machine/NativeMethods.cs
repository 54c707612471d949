using System;
using System.Runtime.InteropServices;

namespace ZalroTra.GuiTest.Model.Machine
{


    internal sealed class NativeMethods
    {
        [DllImport("Shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPathImpl(
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            [In] KNOWN_FOLDER_FLAG dwFlags,
            [In][Optional] IntPtr hToken,
            out IntPtr ppszPath);

       

        /// <summary>
        /// Converts the returned string and frees it with FreeCoTaskMem, since the shell allocates
        /// it with the COM allocator; a non-negative HRESULT means success.
        /// </summary>
        internal static int SHGetKnownFolderPath(Guid rfid, KNOWN_FOLDER_FLAG dwFlags, out string ppszPath)
        {
            IntPtr pszPath;
            int hr = SHGetKnownFolderPathImpl(rfid, dwFlags, IntPtr.Zero, out pszPath);
            ppszPath = Marshal.PtrToStringUni(pszPath);
            Marshal.FreeCoTaskMem(pszPath);
            return hr;
        }

        internal static bool Succeeded(int hresult) => (hresult >= 0);

        /// <summary>
        /// Some members share a value (0x00020000 and 0x00010000 each appear twice), so a combined
        /// flag cannot be mapped back to a single name.
        /// </summary>
        [Flags]
        public enum KNOWN_FOLDER_FLAG : uint
        {
            KF_FLAG_DEFAULT = 0,
            KF_FLAG_FORCE_APP_DATA_REDIRECTION = 0x00080000,
            KF_FLAG_RETURN_FILTER_REDIRECTION_TARGET = 0x00040000,
            KF_FLAG_FORCE_PACKAGE_REDIRECTION = 0x00020000,
            KF_FLAG_NO_PACKAGE_REDIRECTION = 0x00010000,
            KF_FLAG_FORCE_APPCONTAINER_REDIRECTION = 0x00020000,
            KF_FLAG_NO_APPCONTAINER_REDIRECTION = 0x00010000,
            KF_FLAG_CREATE = 0x00008000,
            KF_FLAG_DONT_VERIFY = 0x00004000,
            KF_FLAG_DONT_UNEXPAND = 0x00002000,
            KF_FLAG_NO_ALIAS = 0x00001000,
            KF_FLAG_INIT = 0x00000800,
            KF_FLAG_DEFAULT_PATH = 0x00000400,
            KF_FLAG_NOT_PARENT_RELATIVE = 0x00000200,
            KF_FLAG_SIMPLE_IDLIST = 0x00000100,
            KF_FLAG_ALIAS_ONLY = 0x80000000
        }
        internal static Guid FOLDERID_UserProgramFiles = new Guid("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB");
    }
}
