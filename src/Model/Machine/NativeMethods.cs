/*
 * Declares Windows shell and user32 interop. It contains a wrapper that returns a known folder
 * path as a managed string, the COM shortcut class with its IShellLink interface, and the
 * stock-icon query together with the call that frees the icon handle it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalroTra.GuiTest.Model.Machine
{


    internal sealed class NativeMethods
    {
        /// <summary>
        /// Returns the raw shell-allocated pointer; callers go through the wrapper below, which
        /// frees it.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPathImpl(
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            [In] KNOWN_FOLDER_FLAG dwFlags,
            [In][Optional] IntPtr hToken,
            out IntPtr ppszPath);

       

        /// <summary>
        /// The string is copied out and the shell buffer is released with CoTaskMemFree, as the API
        /// requires, whatever the HRESULT. On failure the pointer is zero, so ppszPath becomes
        /// null; check the returned value with Succeeded.
        /// </summary>
        internal static int SHGetKnownFolderPath(Guid rfid, KNOWN_FOLDER_FLAG dwFlags, out string ppszPath)
        {
            IntPtr pszPath;
            int hr = SHGetKnownFolderPathImpl(rfid, dwFlags, IntPtr.Zero, out pszPath);
            ppszPath = Marshal.PtrToStringUni(pszPath);
            Marshal.FreeCoTaskMem(pszPath);
            return hr;
        }

        /// <summary>
        /// Any non-negative HRESULT counts as success, so S_FALSE passes as well as S_OK.
        /// </summary>
        internal static bool Succeeded(int hresult) => (hresult >= 0);

        /// <summary>
        /// The values are bit flags to be combined. FORCE_PACKAGE and FORCE_APPCONTAINER share one
        /// value, as do the NO_ pair, so each pair is an alias.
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
        /// <summary>
        /// Passed as rfid to SHGetKnownFolderPath.
        /// </summary>
        internal static Guid FOLDERID_UserProgramFiles = new Guid("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB");

        /// <summary>
        /// The shell's shortcut object; cast to IShellLink to fill it and to IPersistFile to save it.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        internal class ShellLink
        {
        }

        /// <summary>
        /// IShellLinkW in its vtable order; only the setters are called.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        internal interface IShellLink
        {
            /// <summary>
            /// COM dispatches by slot, so each member's position must match the native interface;
            /// removing or reordering the getters would make the setters call the wrong methods.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            /// <summary>
            /// Native members after SetPath are not declared and cannot be called through this
            /// interface.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHSTOCKICONINFO
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this struct before SHGetStockIconInfo is called.
            /// </summary>
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            /// <summary>
            /// An inline fixed buffer of 260 characters, so the marshalled size matches the native
            /// layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        internal enum SHSTOCKICONID : uint
        {
            SIID_SHIELD = 77
        }

        [Flags]
        internal enum SHGSI : uint
        {
            /// <summary>
            /// SHGSI_ICON makes the call fill hIcon; combining it with SHGSI_SMALLICON selects the
            /// small size.
            /// </summary>
            SHGSI_SMALLICON = 0x000000001,
            SHGSI_ICON = 0x000000100
        }

        /// <summary>
        /// Returns an HRESULT, to be checked with Succeeded.
        /// </summary>
        [DllImport("Shell32.dll", SetLastError = false)]
        internal static extern int SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        /// <summary>
        /// An hIcon returned by SHGetStockIconInfo with SHGSI_ICON belongs to the caller and must
        /// be released here.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyIcon(IntPtr hIcon);
    }
}
