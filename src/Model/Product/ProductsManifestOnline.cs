/*
 * Loads a product manifest from a fixed server address and builds download addresses for its
 * files. CreateFromOnline picks the manifest address from the product group and version, and
 * downloads it, gzip-compressed for every group except Support. It passes the text to the private
 * constructor, which registers each listed file as a ProductFileOnline. The constructor also sets
 * CloudSourcePath, which GetFileURL combines with a file hash to give that file's download
 * address.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZalroTra.GuiTest.Model.Machine;
using System.Security.Cryptography;
using ZalroTra.GuiTest.Util;
using ZalroTra.GuiTest.Model.User;

namespace ZalroTra.GuiTest.Model.Product
{
    public class ProductsManifestOnline : ProductsManifestBase
    {
        private const string GEO5_2025_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2025/GEO5.productxmlgz";
        private const string GEO5_2026_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2026/GEO5.productxmlgz";
        private const string FINEC_2025_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2025/FINEC.productxmlgz";
        private const string FINEC_2026_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2026/FINEC.productxmlgz";
        private const string TRUSS4_2025_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2025/TRUSS4.productxmlgz";
        private const string CNVGEO25_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/2025/CNVGEO25.productxmlgz";

        private const string CloudMasterUrl2025 = "https://cdn-cf.vendor.example/brirazo/install.1/2025/";
        private const string CloudMasterUrl2026 = "https://cdn-cf.vendor.example/brirazo/install.1/2026/";

        private const string Support_OnlineManifestUrl = "https://cdn-s3-eu.vendor.example/brirazo/install.1/Support/Support.productxml";
        private const string CloudMasterUrlSupport = "https://cdn-cf.vendor.example/brirazo/install.1/Support/";

        protected Uri OnlineSourcePath { get; }

        protected Uri CloudSourcePath { get; }

        private ProductsManifestOnline(Uri onlinePath, string xmlstr, int version)
          : base(xmlstr)
        {
            // Resolving "." against the manifest address drops its last segment, so a path like
            // a/b/name becomes a/b/.
            OnlineSourcePath = new Uri(onlinePath, ".");
            XElement elemFiles = XDoc.Root.Element("Files");
            foreach (XElement elemManifest in elemFiles.Elements("File"))
            {
                string name = elemManifest.Attribute("Name").Value;
                int id = int.Parse(elemManifest.Attribute("Id").Value);
                int size = int.Parse(elemManifest.Attribute("Size").Value);
                string hash = elemManifest.Attribute("Hash").Value;
                ProductFileOnline file = new ProductFileOnline(this, name, hash, size, id);
                ProductFiles.Add(id, file);
                KnownFiles[name] = true;
                KnownHashes[hash.ToUpperInvariant()] = true;
            }


            // Support manifests use the support base. Other manifests use the 2025 base only when
            // version is exactly 2025, and the 2026 base for any other value.
            if(IsSupport)
            {
                CloudSourcePath = new Uri(CloudMasterUrlSupport);
            }
            else
            {
                if (version == 2025)
                {
                    CloudSourcePath = new Uri(CloudMasterUrl2025);
                }
                else
                {
                    CloudSourcePath = new Uri(CloudMasterUrl2026);
                }
            }
        }
        
        /// <summary>
        /// Only GEO5, CNVGEO25, FINEC, TRUSS4 and Support are accepted; any other group throws. For
        /// GEO5 and FINEC, version 2025 selects the 2025 manifest and any other value the 2026 one,
        /// while TRUSS4 and CNVGEO25 ignore version. Network errors reach the caller, and a
        /// manifest that fails to parse gives null.
        /// </summary>
        public static async Task<ProductsManifestOnline> CreateFromOnline(ProductGroup productGroup, int version)
        {
            using (WebClient client = new WebClient())
            {
                bool compressed = false;
                string url;
                switch(productGroup) 
                {
                    case ProductGroup.GEO5:
                        url = version == 2025 ? GEO5_2025_OnlineManifestUrl : GEO5_2026_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.CNVGEO25:
                        url = CNVGEO25_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.FINEC:
                        url = version == 2025 ? FINEC_2025_OnlineManifestUrl : FINEC_2026_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.TRUSS4:
                        url = TRUSS4_2025_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.Support:
                        url = Support_OnlineManifestUrl;
                        break;
                    default:
                        throw new Exception("Product not suported");
                }

                // The chosen address goes through WebUtil.ToServerUrl, and the result is the uri
                // later handed to the constructor.
                Uri uri = new Uri(WebUtil.ToServerUrl(url));
                await Task.Delay(10);
                Stream srs = await client.OpenReadTaskAsync(uri);
                string res;
                // Disposing the GZipStream or the StreamReader also disposes srs, since neither is
                // told to leave it open.
                if (compressed)
                {
                    using (GZipStream gzStream = new GZipStream(srs, CompressionMode.Decompress, false))
                    using (StreamReader sr = new StreamReader(gzStream, Encoding.UTF8))
                        res = await sr.ReadToEndAsync();
                }
                else
                {
                    using (StreamReader sr = new StreamReader(srs, Encoding.UTF8))
                        res = await sr.ReadToEndAsync();
                }

                // On a machine flagged as a development machine, the raw XML is also written to
                // prod_<group>.xml in the parent of the working directory.
                if (MachineInfo.Instance.IsDevMachine)
                {
                    File.WriteAllText($"..\\prod_{productGroup}.xml", res);
                }
                try
                {
                    // version is passed on so that the constructor can choose the matching cloud
                    // base path.
                    return new ProductsManifestOnline(uri, res, version);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }


        internal Uri GetFileURL(string hash)
        {
            // CloudSourcePath ends with a slash, so the hash becomes its last segment; for
            // example, base/x/ plus "ab01" gives base/x/ab01, which then goes through
            // WebUtil.ToServerUrl.
            return new Uri(WebUtil.ToServerUrl(new Uri(CloudSourcePath, hash).AbsoluteUri));
        }
    }
}
