using System;
using System.IO;

namespace ZalroTra.GuiTest.Util
{
    internal static class FileUtil
    {
        /// <summary>
        /// Deletes the file even when it is read-only; a file that cannot be deleted is left
        /// without an error.
        /// </summary>
        internal static void DeleteRealSafe(FileInfo file)
        {
            try
            {
                file.Refresh();
                if (!file.Exists) return;
                if (file.IsReadOnly) file.IsReadOnly = false;
                file.Delete();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when a file can be created in the folder.
        /// </summary>
        internal static bool IsWritable(string path)
        {
            string probe = Path.Combine(path, Path.GetRandomFileName());
            try
            {
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Bytes free for the user on the drive that holds the folder.
        /// </summary>
        internal static ulong GetDirectoryFreeSpace(string path)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            return (ulong)drive.AvailableFreeSpace;
        }
    }
}
