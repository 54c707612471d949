/*
 * Installs one product file from an offline package rather than downloading it. InstallFile first
 * checks an existing target file by size and SHA-256 and returns true if it already matches;
 * otherwise it deletes it, looks up the packed entry by hash in the offline manifest's package and
 * GZip-decompresses it into the target, with the package stream and the repository stream wrapped
 * together in a SplittingStream. Progress goes through OnProgressInfo, whose ref doCancel flag can
 * stop either phase. A hash mismatch deletes the output and returns false.
 */
using ZalroTra.GuiTest.Util;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ZalroTra.GuiTest.Model.Product
{
    public class ProductFileOffline : ProductFileBase
    {
        /// <summary>
        /// Same manifest instance as passed to the base, kept typed so InstallFile can reach its
        /// Package.
        /// </summary>
        private ProductsManifestOffline OfflineManifest;
        public ProductFileOffline(ProductsManifestOffline manifest, string name, string hash, int size, int id) 
            : base( manifest, name, hash, size, id )
        {
            OfflineManifest = manifest;
        }

        /// <summary>
        /// Offline files are never fetched over the network; both download entry points throw, so
        /// only InstallFile produces them.
        /// </summary>
        public override Task<bool> DownloadToStream(WebClient client, System.IO.Stream trgStream, long totalPosStart)
        {
            throw new System.NotSupportedException("Offline files are not downloaded.");
        }
        public override Task<bool> DownloadGzToStream(WebClient client, System.IO.Stream trgStream, long totalPosStart)
        {
            throw new System.NotSupportedException("Offline files are not downloaded.");
        }

        /// <summary>
        /// Make instalation from the offline package, storing a copy to the "repository"
        /// </summary>
        /// <param name="client"></param>
        /// <param name="repositoryPath"></param>
        /// <param name="targetProductPath"></param>
        public override async Task<bool> InstallFile(WebClient client, string repositoryPath, string targetProductPath, long totalposStart)
        {
            // The repository copy is named by the content hash, not the product name; with no
            // repository path, fir is null and repoStream below is null.
            var targetRepoFile = string.IsNullOrEmpty(repositoryPath) ? null : System.IO.Path.Combine(repositoryPath, this.Hash);
            var targetProductFile = System.IO.Path.Combine(targetProductPath, this.Name);

            long curpos = 0;
            // Verifying an existing file adds a tenth of each block read, so a check of 100,000
            // bytes moves overall progress by 10,000.
            long shapos = 0;

            bool doCancel = false;

            byte[] buffer = new byte[BufferMaxSize];

            using (SHA256 sha = SHA256.Create())
            {

                //check if current version is here at all
                var fi = new System.IO.FileInfo(targetProductFile);
                if (fi.Exists)
                {
                    // Only a file of the expected size is hashed; any other existing file goes
                    // straight to deletion.
                    if (fi.Length == Size)
                    {
                        //Zkusím jestli soubor je vpořádku
                        using (var stream = fi.OpenRead())
                        {
                            int bytesRead;
                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                                shapos += (bytesRead / 10);  //10%
                                OnProgressInfo(curpos, Size, totalposStart + shapos, ref doCancel);
                                if (doCancel) return false;
                            }
                            // The loop exits with bytesRead at 0, so this finalizes the hash with
                            // an empty block.
                            sha.TransformFinalBlock(buffer, 0, bytesRead);
                            string localhash = System.BitConverter.ToString(sha.Hash).Replace("-", "");
                            // BitConverter yields uppercase hex, hence the case-insensitive
                            // compare against Hash.
                            if (string.Equals(localhash, Hash, System.StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                    //Jestliže neni - smaž ho
                    FileUtil.DeleteRealSafe(fi);
                    // Refresh the FileInfo after deletion so the later OpenWrite creates a new
                    // file.
                    fi = new System.IO.FileInfo(targetProductFile);
                }
                //Target File does not exits!

                var offlineFile = OfflineManifest.Package.GetFile(this.Hash);
                if (offlineFile == null)
                    throw new System.Exception("Offline package is corrupted. Please contact support@vendor.example");

                //soubor v repozitáři, kam se zároveň zapíše balík
                var fir = SafeNewFileInfo(targetRepoFile);

                long curOld = curpos;

                //Rozbalím soubor z offline balíku
                for (int retry = 0; retry < 1; retry++)
                {
                    // The body runs once; curpos and the hash state are reset at its start.
                    curpos = curOld;
                    if (doCancel) return false;

                    sha.Initialize();

                    using (var fileStream = fi.OpenWrite())
                    {
                        using (var repoStream = fir?.OpenWrite())
                        {
                            var srcStream = offlineFile.PackStream;
                            // The pack stream is rewound so decompression starts at the beginning
                            // of the entry.
                            srcStream.Seek(0, System.IO.SeekOrigin.Begin);

                            using (var splitStream = new SplittingStream(srcStream, repoStream))
                            {

                                using (var gzStream = new System.IO.Compression.GZipStream(splitStream, System.IO.Compression.CompressionMode.Decompress))
                                {
                                    int bytesRead;
                                    while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                    {
                                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                                        sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                                        curpos += bytesRead;
                                        // Blends in the verification progress: with shapos 100,
                                        // curpos 150 reports start+115; from curpos 200 on it
                                        // reports start+curpos.
                                        if (curpos < shapos * 2)
                                        {
                                            OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                                        }
                                        else
                                        {
                                            OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                                        }
                                        if (doCancel)
                                        {
                                            // On cancel the hash is finalized over partial data,
                                            // and the code below deletes the partial target.
                                            break;
                                        }
                                    }
                                    sha.TransformFinalBlock(buffer, 0, bytesRead);
                                    string localhash = System.BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                                    if (string.Equals(localhash, Hash, System.StringComparison.OrdinalIgnoreCase)) return true;
                                }
                            }
                        }
                    }
                    //pokud na konci nesouhlasí hash, 
                    FileUtil.DeleteRealSafe(fi);
                    fi = new System.IO.FileInfo(targetProductFile);
                    //pokud nejde o cancel, smaž i soubor v repozitáři
                    if (!doCancel)
                    {
                        if (fir != null) FileUtil.DeleteRealSafe(fir);
                        fir = SafeNewFileInfo(targetRepoFile);
                    }
                }
            }
            // Reached on cancellation during extraction or when the extracted hash does not match.
            return false;
        }
    }
}
