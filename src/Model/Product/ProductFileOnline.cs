/*
 * Downloads and installs one file from an online manifest and accepts the result only when the
 * SHA-256 of the decompressed bytes equals Hash. DownloadToStream decompresses the gzip source
 * into a stream. DownloadGzToStream passes the raw source to a SplittingStream together with the
 * target and hashes the decompressed data. InstallFile first checks an existing target file, then
 * a gzip copy in a repository folder named by the hash, and finally downloads while feeding that
 * repository copy. Each download path makes up to five attempts, reports progress through
 * OnProgressInfo and stops when a handler cancels; network and decompression exceptions are not
 * caught.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.IO.Compression;
using System.Security.Cryptography;
using ZalroTra.GuiTest.Util;

namespace ZalroTra.GuiTest.Model.Product
{
    public class ProductFileOnline : ProductFileBase
    {
        public readonly ProductsManifestOnline OnlineManifest;


        /// <summary>
        /// Keeps the manifest as its concrete online type so that GetFileURL, which the base type
        /// lacks, can be called.
        /// </summary>
        public ProductFileOnline(ProductsManifestOnline manifest, string name, string hash, int size, int id)
          : base(manifest, name, hash, size, id)
        {
            OnlineManifest = manifest;
        }


        public async override Task<bool> DownloadToStream(WebClient client, Stream trgStream, long totalposStart)
        {
            // The download address depends only on the hash and the manifest's cloud base path.
            Uri srcUrl = OnlineManifest.GetFileURL(Hash);

            // Output starts at the stream's current position. Each retry seeks back to this
            // position, and a final failure truncates the stream to this length.
            long trgStartPos = trgStream.Position;
            long curpos = 0;
            long shapos = 0;
            bool doCancel = false;
            int bufferSize = BufferInitSize;
            byte[] buffer = new byte[BufferMaxSize];
            using (SHA256 sha = SHA256.Create())
            {
                int retry = 0;
                long curOld = curpos;
                // retry++ < 5 runs the body for retry values 0 through 4, which gives at most five
                // attempts. curpos is reset to curOld (0) so progress restarts with each attempt.
                while (retry++ < 5)
                {
                    curpos = curOld;
                    if (doCancel)
                        break;
                    // Resetting the hash keeps bytes from a failed attempt out of the next digest.
                    sha.Initialize();
                    // Seeking back makes the new attempt overwrite the old data in place; nothing
                    // shortens the stream between attempts.
                    trgStream.Seek(trgStartPos, SeekOrigin.Begin);
                    using (Stream srcStream = await client.OpenReadTaskAsync(srcUrl))
                    using (GZipStream gzStream = new GZipStream(srcStream, CompressionMode.Decompress, false))
                    {
                        int bytesRead;
                        while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            await trgStream.WriteAsync(buffer, 0, bytesRead);
                            // The digest covers the decompressed bytes, so Hash must be the digest
                            // of the uncompressed content.
                            sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                            curpos += bytesRead;
                            // shapos is never changed in this method and stays 0, so each call
                            // reports totalposStart plus the decompressed bytes written so far.
                            if (curpos < shapos * 2)
                                OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                            else
                                OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                            // A cancel breaks out of the read loop, but the hash is still
                            // finalized and compared. If it does not match, the outer loop sees
                            // doCancel and stops retrying.
                            if (doCancel)
                                break;
                        }
                        // After a normal end of stream, bytesRead is 0, so this call adds no data
                        // and only completes the digest.
                        sha.TransformFinalBlock(buffer, 0, bytesRead);
                        // BitConverter gives uppercase hex pairs joined by dashes, e.g. "AB-01".
                        // Removing the dashes and lowercasing gives "ab01", and the comparison
                        // ignores case in any case.
                        string localhash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            // Reached after five mismatches or a cancel. The stream is cut back to its starting
            // length so the caller is not left with partial output.
            trgStream.Seek(trgStartPos, SeekOrigin.Begin);
            trgStream.SetLength(trgStartPos);
            return false;
        }

        /// <summary>
        /// Uses the same retry, hashing and progress scheme as DownloadToStream, but this loop
        /// never writes trgStream directly. trgStream only goes to SplittingStream with the raw
        /// source, and the decompressed bytes serve only for the hash and for progress.
        /// </summary>
        public async override Task<bool> DownloadGzToStream(WebClient client, Stream trgStream, long totalposStart)
        {
            Uri srcUrl = OnlineManifest.GetFileURL(Hash);

            long trgStartPos = trgStream.Position;
            long curpos = 0;
            long shapos = 0;
            bool doCancel = false;
            int bufferSize = BufferInitSize;
            byte[] buffer = new byte[BufferMaxSize];
            using (SHA256 sha = SHA256.Create())
            {
                int retry = 0;
                long curOld = curpos;
                while (retry++ < 5)
                {
                    curpos = curOld;
                    if (doCancel)
                        break;
                    sha.Initialize();
                    // trgStream is moved back to its original start before each attempt's
                    // SplittingStream is built.
                    trgStream.Seek(trgStartPos, SeekOrigin.Begin);
                    using (Stream srcStream = await client.OpenReadTaskAsync(srcUrl))
                    using (SplittingStream splitStream = new SplittingStream(srcStream, trgStream))
                    using (GZipStream gzStream = new GZipStream(splitStream, CompressionMode.Decompress, false))
                    {
                        int bytesRead;
                        while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                            curpos += bytesRead;
                            if (curpos < shapos * 2)
                                OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                            else
                                OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                            if (doCancel)
                                break;
                        }
                        sha.TransformFinalBlock(buffer, 0, bytesRead);
                        string localhash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            trgStream.Seek(trgStartPos, SeekOrigin.Begin);
            trgStream.SetLength(trgStartPos);
            return false;
        }


        /// <summary>
        /// Makes the file at targetProductPath\Name match Hash, trying sources from cheapest to
        /// most expensive: an existing file of the right size, then the gzip copy at
        /// repositoryPath\Hash, then up to five downloads. Returns true on the first hash match,
        /// and false on cancel or when every source fails. When repositoryPath is null or empty, no
        /// repository copy is read or written.
        /// </summary>
        public async override Task<bool> InstallFile(WebClient client, string repositoryPath, string targetProductPath, long totalposStart)
        {
            Uri srcUrl = OnlineManifest.GetFileURL(Hash);
            string targetRepoFile = string.IsNullOrEmpty(repositoryPath) ? null : Path.Combine(repositoryPath, Hash);
            string targetProductFile = Path.Combine(targetProductPath, Name);

            long curpos = 0;
            // shapos adds one tenth of each block hashed from an existing file, so a verify pass
            // counts as a tenth of a copy in the reported total.
            long shapos = 0;
            bool doCancel = false;
            int bufferSize = BufferInitSize;
            byte[] buffer = new byte[BufferMaxSize];
            using (SHA256 sha = SHA256.Create())
            {
                FileInfo fi = new FileInfo(targetProductFile);
                if (fi.Exists)
                {
                    // A file whose length differs from Size is not hashed; it goes straight to
                    // deletion.
                    if (fi.Length == Size)
                    {
                        sha.Initialize();
                        using (FileStream stream = fi.OpenRead())
                        {
                            for (int bytesRead; (bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0;)
                            {
                                sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                                // Example: a 1,000,000-byte file read in 524,288-byte blocks adds
                                // 52,428 and then 47,571, so shapos ends at 99,999. curpos stays 0
                                // during this check.
                                shapos += (bytesRead / 10);
                                OnProgressInfo(curpos, Size, totalposStart + shapos, ref doCancel);
                                // A cancel here returns before anything is deleted, so the
                                // existing file stays in place.
                                if (doCancel) return false;
                            }
                            // Every block has already gone through TransformBlock, so the final
                            // block is empty.
                            sha.TransformFinalBlock(buffer, 0, 0);
                            string localhash = BitConverter.ToString(sha.Hash).Replace("-", "");
                            if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                    // Reached on a size or hash mismatch, after the using block has closed the
                    // read stream. A new FileInfo is created because FileInfo caches Exists and
                    // Length.
                    FileUtil.DeleteRealSafe(fi);
                    fi = new FileInfo(targetProductFile);
                }
                FileInfo fir = SafeNewFileInfo(targetRepoFile);
                if  (fir != null && fir.Exists)
                {
                    if (doCancel)
                        return false;
                    sha.Initialize();
                    // The repository copy is decompressed straight into the target, and the hash
                    // check below decides whether the result is kept.
                    using (FileStream fileStream = fi.OpenWrite())
                    using (FileStream srcStream = fir.OpenRead())
                    using (GZipStream gzStream = new GZipStream(srcStream, CompressionMode.Decompress))
                    {
                        int bytesRead;
                        while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                            curpos += bytesRead;
                            // While curpos is below twice shapos, the reported total is
                            // totalposStart + shapos + curpos/10. With shapos 99,999 and curpos
                            // 100,000 this gives totalposStart + 109,999; from curpos 199,998 on,
                            // it reports totalposStart + curpos.
                            if (curpos < shapos * 2)
                                OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                            else
                                OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                            if (doCancel) break;
                        }
                        sha.TransformFinalBlock(buffer, 0, bytesRead);
                        string localhash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    // On a mismatch or cancel the written target goes to DeleteRealSafe. The
                    // repository copy is also passed to DeleteRealSafe, but only when the user did
                    // not cancel.
                    FileUtil.DeleteRealSafe(fi);
                    fi = new FileInfo(targetProductFile);
                    if (!doCancel)
                    {
                        FileUtil.DeleteRealSafe(fir);
                        fir = SafeNewFileInfo(targetRepoFile);
                    }
                }
                // curOld holds the bytes counted during a repository attempt, so progress on each
                // download retry resumes from that count rather than from zero.
                int retry = 0;
                long curOld = curpos;
                while (retry++ < 5)
                {
                    curpos = curOld;
                    if (doCancel)
                        return false;
                    sha.Initialize();
                    using (FileStream fileStream = fi.OpenWrite())
                    using (FileStream repoStream = fir?.OpenWrite())
                    using (Stream srcStream = await client.OpenReadTaskAsync(srcUrl))
                    using (SplittingStream splitStream = new SplittingStream(srcStream, repoStream))
                    using (GZipStream gzStream = new GZipStream(splitStream, CompressionMode.Decompress, false))
                    {
                        int bytesRead;
                        while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                            curpos += bytesRead;
                            if (curpos < shapos * 2)
                                OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                            else
                                OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                            if (doCancel)
                                break;
                        }
                        sha.TransformFinalBlock(buffer, 0, bytesRead);
                        string localhash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    // After each failed attempt the target, and the repository copy unless
                    // cancelled, go to DeleteRealSafe. Both FileInfo objects are then rebuilt for
                    // the next attempt.
                    FileUtil.DeleteRealSafe(fi);
                    fi = new FileInfo(targetProductFile);
                    if (!doCancel)
                    {
                        if (fir != null)
                            FileUtil.DeleteRealSafe(fir);
                        fir = SafeNewFileInfo(targetRepoFile);
                    }
                }
            }
            // Reached when the fifth attempt fails its hash check or is cancelled.
            return false;
        }
    }
}
