/*
 * Abstract base for one file listed in a product manifest. It holds the name, hash, size and id
 * read from the manifest, copies the manifest's support and CNV flags, and gives derived classes a
 * progress event that a handler can use to cancel the transfer.
 */
using System.Threading.Tasks;
using System.Net;
using System.IO;

namespace ZalroTra.GuiTest.Model.Product
{
    public abstract class ProductFileBase
    {
        /// <summary>
        /// Derived classes allocate every transfer buffer at this size, 512 × 1024 = 524,288 bytes.
        /// </summary>
        protected const int BufferMaxSize = 512 * 1024;
        protected const int BufferInitSize = 64 * 1024;

        public readonly ProductsManifestBase Manifest;

        public readonly string Name;
        public readonly string Hash;
        public readonly int Size;
        public readonly int Id;

        public readonly bool IsSupportFile;
        public readonly bool IsCNVFile;

        public abstract Task<bool> InstallFile(WebClient client, string repositoryPath, string targetPath, long totalposStart);
        public abstract Task<bool> DownloadToStream(WebClient client, Stream trgStream, long totalPosStart);
        public abstract Task<bool> DownloadGzToStream(WebClient client, Stream trgStream, long totalPosStart);

        public string ProgramName { get; set; }


        /// <summary>
        /// manifest must not be null, because its IsSupport and IsCNV values are read here.
        /// ProgramName starts null and is set later by GetInstallFiles.
        /// </summary>
        public ProductFileBase(ProductsManifestBase manifest, string name, string hash, int size, int id)
        {
            Manifest = manifest;
            Name = name;
            Hash = hash;
            Size = size;
            Id = id;
            ProgramName = null;
            IsSupportFile = manifest.IsSupport;
            IsCNVFile = manifest.IsCNV;
        }

        public event ProgressInfo ProgressInfo;

        /// <summary>
        /// The event is copied to a local before the null check, so a handler that unsubscribes in
        /// between cannot cause a null call. A handler that sets cancel to true makes the running
        /// transfer stop.
        /// </summary>
        protected void OnProgressInfo(long curpos, long size, long totalcurpos, ref bool cancel)
        {
            ProgressInfo handler = ProgressInfo;
            if (handler != null)
                handler(this, curpos, size, totalcurpos, ref cancel);
        }

        protected FileInfo SafeNewFileInfo(string name)
        {
            return name == null ? null : new FileInfo(name);
        }
    }
}
