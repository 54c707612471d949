/*
 * Builds a product manifest from an offline package's manifest bytes, which may be gzip-compressed
 * or plain UTF-8 XML, and registers each listed file as a ProductFileOffline in the base class
 * lookups.
 */
using System;
using System.Text;
using System.Xml.Linq;
using ZalroTra.GuiTest.Model.Offline;
using System.IO.Compression;
using System.IO;

namespace ZalroTra.GuiTest.Model.Product
{
    public class ProductsManifestOffline : ProductsManifestBase
    {
        internal readonly OfflinePackage Package;

        private ProductsManifestOffline(OfflinePackage offlinePackage, string xmlstr)
          : base(xmlstr)
        {
            Package = offlinePackage;

            // Without a root Files element, elemFiles is null and the loop throws, which
            // CreateManifestFromBinary turns into null.
            XElement elemFiles = XDoc.Root.Element("Files");
            foreach (XElement elemManifest in elemFiles.Elements("File"))
            {
                string name = elemManifest.Attribute("Name").Value;
                int id = int.Parse(elemManifest.Attribute("Id").Value);
                int size = int.Parse(elemManifest.Attribute("Size").Value);
                string hash = elemManifest.Attribute("Hash").Value;
                ProductFileOffline file = new ProductFileOffline(this, name, hash, size, id);
                // Add throws on a repeated Id, while KnownFiles and KnownHashes are simply
                // overwritten, so a repeated name or hash is accepted.
                ProductFiles.Add(id, file);
                KnownFiles[name] = true;
                KnownHashes[hash.ToUpperInvariant()] = true;
            }
        }

        internal static ProductsManifestOffline CreateManifestFromBinary(OfflinePackage package, byte[] data)
        {
            // The first byte picks the format: 0x1F means gzip, 0x3C means plain text, and any
            // other value throws. Empty data throws IndexOutOfRangeException on data[0].
            bool isgz = (data[0] == 0x1F);
            if (!isgz && !(data[0] == 0x3C))
                throw new Exception("Offline package manifest is broken");
            string xmlstr;
            if (isgz)
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (GZipStream gzStream = new GZipStream(ms, CompressionMode.Decompress, false))
                using (StreamReader sr = new StreamReader(gzStream, Encoding.UTF8))
                    xmlstr = sr.ReadToEnd();
            }
            else
                xmlstr = Encoding.UTF8.GetString(data, 0, data.Length);
            // Only parse and construction errors become null; format and decompression errors
            // above reach the caller.
            try
            {
                return new ProductsManifestOffline(package, xmlstr);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
