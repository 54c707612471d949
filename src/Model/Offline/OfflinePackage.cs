/*
 * Reads an offline package from a seekable stream. It checks a four-byte magic and version 2, then
 * reads three length-prefixed blocks: the support manifest, the product manifest and the selected
 * features. The remaining file records are indexed by hash. Each record is a 32-byte hash, an
 * Int32 length and that many bytes. The data is not loaded; it is exposed as SubStream views over
 * the source stream, which must therefore stay open while files are used.
 */
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Model.User;
using ZalroTra.GuiTest.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalroTra.GuiTest.Model.Offline;

internal class OfflinePackage
{
    public readonly ProductsManifestOffline SuppportManifest;
    public readonly ProductsManifestOffline ProductManifest;
    public readonly ProductDefinition ProductDefinition;
    public readonly UserSelectedFeatures UserFeatures;
    public readonly UILocalization StartLoc;

    private readonly Stream SourceStream;
    private Dictionary<string, OfflineFile> Files = new Dictionary<string, OfflineFile>();

    public OfflinePackage(Stream stream, string lang)
    {
        SourceStream = stream;

        //header
        if (SourceStream.ReadByte() != 'F' || SourceStream.ReadByte() != 'Z' || SourceStream.ReadByte() != 'I' || SourceStream.ReadByte() != 'Z')
            throw new Exception("Offline package system is broken.... Please contact support@vendor.example");

        // leaveOpen is true, so disposing the reader keeps SourceStream usable for the substreams.
        using (var sr = new BinaryReader(SourceStream, Encoding.ASCII, true))
        {
            //version
            int v = sr.ReadInt32();
            if (v != 2)
                throw new Exception("Offline package is broken 1");

            //supportmanifest
            int pl = sr.ReadInt32();
            byte[] buff = sr.ReadBytes(pl);
            SuppportManifest = ProductsManifestOffline.CreateManifestFromBinary(this, buff);
            // The first manifest must be a support manifest, and the second must not be one.
            if (!SuppportManifest.IsSupport)
                throw new Exception("Offline package is broken 2 " + SuppportManifest.ProductName);

            //product manifest
            pl = sr.ReadInt32();
            buff = sr.ReadBytes(pl);
            ProductManifest = ProductsManifestOffline.CreateManifestFromBinary(this, buff);
            if (ProductManifest.IsSupport)
                throw new Exception("Offline package is broken 3 " + ProductManifest.ProductName);
            // The localization and the product definition are built from the product manifest's
            // group before the features are loaded against that definition.
            StartLoc = new UILocalization(lang, ProductManifest.ProductGroup);

            this.ProductDefinition = new ProductDefinition(ProductManifest.ProductGroup, StartLoc);

            //featuresets
            pl = sr.ReadInt32();
            buff = sr.ReadBytes(pl);
            using (var fi = new MemoryStream(buff))
            {
                UserFeatures = new UserSelectedFeatures(this.ProductDefinition);
                UserFeatures.LoadSelectedFeaturesStream(null, fi);
            }

            //files
            long pos = sr.BaseStream.Position;
            while (pos < sr.BaseStream.Length - 32)
            {
                byte[] hbin = sr.ReadBytes(32);
                // A short read at the end stops the scan instead of producing a partial record.
                if (hbin.Length < 32)
                    break;

                int pack_length = sr.ReadInt32();
                long packpos = sr.BaseStream.Position;
                // Bytes 0xAB 0x01 become "ab01", so keys are always lowercase hex.
                string hash = BitConverter.ToString(hbin).Replace("-", "").ToLowerInvariant();

                OfflineFile opf = new OfflineFile(hash, pack_length, packpos, new SubStream(sr.BaseStream, packpos, pack_length));
                // Add throws on a repeated hash, so a package containing duplicates fails to open.
                Files.Add(hash, opf);

                // Skips the data with a relative seek so the next record header is read next.
                sr.BaseStream.Seek(pack_length, SeekOrigin.Current);
                pos += pack_length;
            }
        }
    }

    /// <summary>
    /// Returns whether the specific file is located inside the pacakge (after decompression)
    /// </summary>
    /// <param name="hash">hash</param>
    /// <returns>file</returns>
    internal OfflineFile GetFile(string hash)
    {
        // Normalizes the key to lowercase to match the stored keys; an absent hash returns null.
        hash = hash.ToLowerInvariant();

        if (Files.TryGetValue(hash, out OfflineFile ret))
            return ret;

        return null;
    }
}
