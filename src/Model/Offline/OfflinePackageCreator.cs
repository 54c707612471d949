/*
 * Writes the package format that OfflinePackage reads, after an installer header. The calls must
 * come in this order: SetInstallerHeader, the three Add calls for the manifests and features,
 * AddFile for each file, then Commit or Dispose, or Cancel. The first AddFile writes the fixed
 * structure (magic, version 2, both manifests and the features), after which the Add calls throw.
 * Commit pads to 16 bytes and appends a trailer holding the package length and an ASCII marker.
 */
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Model.User;
using ZalroTra.GuiTest.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ZalroTra.GuiTest.Model.Offline;

internal class OfflinePackageCreator : IDisposable
{
    private readonly Stream Stream;
    private bool HasHeader;
    private bool HasSignature;
    /// <summary>
    /// These three values are read from the installer header by SetInstallerHeader.
    /// </summary>
    private uint SignaturePos;
    private uint SignatureSize;
    private uint SignatureLength;
    /// <summary>
    /// Counts the bytes written after the installer header, including the padding and the 16-byte
    /// trailer.
    /// </summary>
    private long PackageLength;
    private bool StartedFiles;
    public string FileName { get; }
    private bool IsCancelled = false;
    private bool IsCommited = false;

    ProductsManifestBase SupportManifest;
    ProductsManifestBase ProductManifest;
    MemoryStream UserFeaturesData;

    /// <summary>
    /// Keys are lowercase hashes; Add throws on a repeat, so one hash cannot be packed twice.
    /// </summary>
    Dictionary<string, bool> KnownFiles = new Dictionary<string, bool>();

    /// <summary>
    /// Creates new OfflinePackageCreator
    /// </summary>
    /// <param name="filename">File name of .fzoz file</param>
    public OfflinePackageCreator(string filename)
    {
        FileName = filename;
        // FileMode.Create truncates an existing file; FileShare.Read lets others read it while it
        // is being written.
        this.Stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
        HasHeader = false;
        HasSignature = false;
        SignaturePos = 0;
        SignatureSize = 0;
        SignatureLength = 0;
        StartedFiles = false;
        PackageLength = 0;
    }

    /// <summary>
    /// Adds the manifest for the support installer
    /// </summary>
    /// <param name="manifest">Support manifest to add</param>
    public void AddSupportManifest(ProductsManifestBase manifest)
    {
        if (StartedFiles)
            throw new Exception("Files already started");
        this.SupportManifest = manifest;
    }

    /// <summary>
    /// Adds the manifest for the product installer
    /// </summary>
    /// <param name="manifest">Product manifest to add</param>
    public void AddProductManifest(ProductsManifestBase manifest)
    {
        if (StartedFiles)
            throw new Exception("Files already started");
        this.ProductManifest = manifest;
    }

    /// <summary>
    /// Adds the installer features
    /// </summary>
    /// <param name="features">installer features tp add</param>
    public void AddUserSelectedFeatures(UserSelectedFeatures features)
    {
        if (StartedFiles)
            throw new Exception("Files already started");

        // The features are serialized now; later changes to the object are not packed.
        UserFeaturesData = new MemoryStream();
        features.SaveSelectedFeaturesStream(UserFeaturesData);
    }

    /// <summary>
    /// Reads two little-endian UInt32 values at offset 280. A nonzero first value is a position,
    /// and the UInt32 found there becomes SignatureLength. The whole header is then copied to the
    /// output. This call must precede AddFile.
    /// </summary>
    public void SetInstallerHeader(MemoryStream ms)
    {
        //find signature
        ms.Seek(280, SeekOrigin.Begin);
        // For example, bytes 00 10 00 00 give 0x1000, which is 4096.
        SignaturePos = (uint)(ms.ReadByte() | (ms.ReadByte() << 8) | (ms.ReadByte() << 16) | (ms.ReadByte() << 24));
        SignatureSize = (uint)(ms.ReadByte() | (ms.ReadByte() << 8) | (ms.ReadByte() << 16) | (ms.ReadByte() << 24));

        HasSignature = SignaturePos != 0;
        if (HasSignature)
        {
            ms.Seek(SignaturePos, SeekOrigin.Begin);
            SignatureLength = (uint)(ms.ReadByte() | (ms.ReadByte() << 8) | (ms.ReadByte() << 16) | (ms.ReadByte() << 24));
        }

        //Copy to package
        ms.Seek(0, SeekOrigin.Begin);
        // The copy starts from offset 0, so the package data begins right after the complete
        // header.
        ms.CopyTo(Stream);

        HasHeader = true;
    }

    /// <summary>
    /// Requires the support manifest, product manifest and features to be set; their bytes are
    /// counted into PackageLength as they are written.
    /// </summary>
    protected async Task InitStructure()
    {
        if (StartedFiles)
            throw new Exception("Files already started");

        StartedFiles = true;
        PackageLength = 0;
        using (var ms = new MemoryStream())
        {
            using (var sw = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                //version 2
                sw.Write(Encoding.ASCII.GetBytes("FZIZ"));
                // Written as an Int32 2, which is what OfflinePackage checks for.
                sw.Write(2);

                //support manifest
                sw.Write(SupportManifest.XDocBin.Length);
                sw.Write(SupportManifest.XDocBin);

                //product manifest
                sw.Write(ProductManifest.XDocBin.Length);
                sw.Write(ProductManifest.XDocBin);

                //features
                sw.Write((int)UserFeaturesData.Length);  //User features
            }

            ms.Seek(0, SeekOrigin.Begin);
            PackageLength += ms.Length;
            await ms.CopyToAsync(Stream);
        }

        UserFeaturesData.Seek(0, SeekOrigin.Begin);
        PackageLength += UserFeaturesData.Length;
        await UserFeaturesData.CopyToAsync(Stream);
    }

    /// <summary>
    /// add file to package
    /// </summary>
    /// <param name="file">file</param>
    /// <param name="ms">ms</param>
    /// <returns></returns>
    public async Task AddFile(ProductFileBase file, MemoryStream ms)
    {
        if (!HasHeader)
            throw new Exception("Not ready to save files!");

        if (!StartedFiles)
        {
            await InitStructure();
        }

        // A duplicate hash throws here, before any bytes of the record are written.
        KnownFiles.Add(file.Hash.ToLowerInvariant(), true);

        // The hash must decode to 32 bytes, which means 64 hex characters.
        byte[] bhash = HexConvert.FromHexChars(file.Hash);
        if (bhash.Length != 32)
            throw new Exception("Invalid hash length");

        Stream.Write(bhash, 0, bhash.Length);

        //write file size
        long mslength = ms.Length;
        // Written as a four-byte Int32 to match the reader's ReadInt32.
        byte[] size = BitConverter.GetBytes((int)mslength);
        Stream.Write(size, 0, size.Length);

        //write file
        ms.Seek(0, SeekOrigin.Begin);
        // Each record adds 36 bytes plus its data; for example, a 1000-byte file adds 1036.
        PackageLength += bhash.Length + size.Length + mslength;
        await ms.CopyToAsync(Stream);
    }

    /// <summary>
    /// A second Cancel does nothing, and Cancel after Commit throws. The stream is truncated before
    /// it is closed, so the file is left empty even if the delete fails.
    /// </summary>
    public void Cancel()
    {
        if (IsCancelled)
            return;

        if (IsCommited)
            throw new Exception("Already commited");

        IsCancelled = true;
        Stream.SetLength(0);
        Stream.Dispose();
        try
        {
            File.Delete(FileName);
        }
        catch
        { }
    }

    public void Commit()
    {
        if (IsCommited)
            return;

        if (IsCancelled)
            throw new Exception("Already cancelled");

        IsCommited = true;

        // Rounds the position up to a multiple of 16; for example, 1037 becomes 1040 and 3 zero
        // bytes are written.
        int streampos = (int)Stream.Position;
        while ((streampos & 0x0f) != 0)
            streampos++;

        //align last
        int dmy = streampos - (int)Stream.Position;
        byte[] dmy_buff = new byte[dmy];
        Stream.Write(dmy_buff, 0, dmy_buff.Length);
        PackageLength += dmy;

        //write end
        PackageLength += 16;
        // The end record holds an Int32: a longer package throws instead of wrapping.
        byte[] l = BitConverter.GetBytes(checked((int)PackageLength));
        Stream.Write(l, 0, l.Length);

        // The 12 marker bytes plus the 4-byte length make up the 16 bytes counted above.
        byte[] b = Encoding.ASCII.GetBytes("OfflinePack1");
        Stream.Write(b, 0, b.Length);

        Stream.Dispose();
    }

    public void Dispose()
    {
        // Dispose commits unless the package was cancelled.
        if (!IsCancelled)
            Commit();

        Stream.Dispose();
    }
}
