// Stand-in for the vendor's two download servers (manifests and product files). It builds the
// manifests at start from payload/, the built installer beside it and the tigris program lists:
// every size and SHA-256 hash is computed from the bytes it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace VendorServer
{
    internal class DownloadServer
    {
        internal const string BasePath = "/brirazo/install.1/";

        /// <summary>
        /// The version the Support manifest gives LicenseService; the licence service API answers
        /// with it too, so no service update is due.
        /// </summary>
        internal const string LicenseServiceVersion = "3.2.1";

        private readonly Dictionary<string, byte[]> documents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> packedFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly string payloadFolder;

        /// <param name="serverUrl">The stand-in's own URL, the ServerUrl of the installer copies it serves</param>
        /// <param name="installerVersion">DorreNia's version: the installer updates itself only
        /// when it is above the installer's own file version.</param>
        internal DownloadServer(string baseFolder, string serverUrl, string installerVersion)
        {
            payloadFolder = Path.Combine(baseFolder, "payload");
            string tigrisFolder = Path.Combine(baseFolder, "tigris");

            // DorreNia and FineInstaller are the built installer beside this program, each with its
            // config pointing at this stand-in; the licence service and manager are the vendor's
            // own programs and stay placeholders.
            byte[] installer = File.ReadAllBytes(Path.Combine(baseFolder, "FineInstaller.exe"));
            var config = XDocument.Load(Path.Combine(baseFolder, "FineInstaller.exe.config"));
            config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "ServerUrl").SetAttributeValue("value", serverUrl);
            byte[] installerConfig = Encoding.UTF8.GetBytes(config.ToString());

            var support = new ManifestBuilder("Support", "Support-1");
            foreach (string program in new[] { "DorreNia", "FineInstaller", "FineLicenseManager", "LicenseService" })
            {
                string version = program == "DorreNia" ? installerVersion : program == "LicenseService" ? LicenseServiceVersion : "1.0.0.0";
                string exe = program + ".exe";
                int[] ids = program == "DorreNia" || program == "FineInstaller"
                    ? new[] { support.AddFile(exe, installer), support.AddFile(exe + ".config", installerConfig) }
                    : new[] { support.AddFile(exe, File.ReadAllBytes(Path.Combine(payloadFolder, "Support", exe))) };
                support.AddProgram(program, version, ids);
            }
            Publish("Support/Support.productxml", support, false);

            string[] geo5 = ReadPrograms(Path.Combine(tigrisFolder, "GEO5_v28.tigris"));
            string[] finec = ReadPrograms(Path.Combine(tigrisFolder, "FINEC_v13.tigris"));
            string[] truss4 = ReadPrograms(Path.Combine(tigrisFolder, "TRUSS4_v3.tigris"));
            PublishProduct("GEO5", 2025, geo5, "_5");
            PublishProduct("GEO5", 2026, geo5, "_5");
            PublishProduct("FINEC", 2025, finec, "_ec");
            PublishProduct("FINEC", 2026, finec, "_ec");
            PublishProduct("TRUSS4", 2025, truss4, "_4");
            PublishProduct("CNVGEO25", 2025, new[] { "CNVGEO25" }, "");
        }

        /// <summary>
        /// The manifest or packed file at a path under BasePath, or null.
        /// </summary>
        internal byte[] Get(string path)
        {
            if (!path.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase)) return null;
            string rest = path.Substring(BasePath.Length);
            if (documents.TryGetValue(rest, out byte[] document)) return document;
            return packedFiles.TryGetValue(rest.Substring(rest.LastIndexOf('/') + 1), out byte[] packed) ? packed : null;
        }

        private static string[] ReadPrograms(string tigrisFile)
        {
            return XDocument.Load(tigrisFile).Root.Elements("Program").Select(p => p.Attribute("PredatorId").Value).ToArray();
        }

        /// <summary>
        /// One program file per program, named Program + suffix + ".exe", and EN and CS help files.
        /// </summary>
        private void PublishProduct(string product, int year, string[] programs, string suffix)
        {
            var builder = new ManifestBuilder($"{product} {year}", $"{product}-{year}-1");
            string template = File.ReadAllText(Path.Combine(payloadFolder, "program.txt"));
            foreach (string program in programs)
            {
                string name = program + suffix;
                int id = builder.AddFile(name + ".exe", Encoding.UTF8.GetBytes($"{template} {name} {year}\n"));
                builder.AddProgram(name, $"{year}.1", new[] { id }, program.ToLowerInvariant());
            }
            string help = File.ReadAllText(Path.Combine(payloadFolder, "help.txt"));
            foreach (string locale in new[] { "EN", "CS" })
            {
                int id = builder.AddFile($"Help_{product}_{locale}.chm", Encoding.UTF8.GetBytes($"{help} {product} {locale} {year}\n"));
                builder.AddLocale(locale, id);
            }
            Publish($"{year}/{product}.productxmlgz", builder, true);
        }

        private void Publish(string path, ManifestBuilder builder, bool compressed)
        {
            byte[] xml = Encoding.UTF8.GetBytes(builder.Document.ToString());
            documents[path] = compressed ? Gzip(xml) : xml;
            foreach (var file in builder.Files)
            {
                packedFiles[file.Key] = Gzip(file.Value);
            }
        }

        private static byte[] Gzip(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A manifest as the installer reads it: Files with Name, Id, Size and Hash, Programs with
        /// an association and a file set per architecture, Locales with their file sets.
        /// </summary>
        private class ManifestBuilder
        {
            internal readonly XDocument Document;
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            private readonly XElement files = new XElement("Files");

            internal ManifestBuilder(string name, string version)
            {
                Document = new XDocument(new XElement("Product", new XAttribute("Name", name), new XAttribute("Version", version), files));
            }

            internal int AddFile(string name, byte[] content)
            {
                int id = files.Elements().Count() + 1;
                string hash;
                using (var sha = SHA256.Create())
                {
                    hash = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
                }
                files.Add(new XElement("File", new XAttribute("Name", name), new XAttribute("Id", id), new XAttribute("Size", content.Length), new XAttribute("Hash", hash)));
                Files[hash] = content;
                return id;
            }

            internal void AddProgram(string name, string version, int[] fileIds, string extension = null)
            {
                var program = new XElement("Program", new XAttribute("Name", name), new XAttribute("MainFile", name + ".exe"));
                if (extension != null)
                {
                    program.Add(new XElement("Association", new XAttribute("Ext", extension), new XAttribute("Desc", name + " file"),
                        new XElement("Loc", new XAttribute("Id", "cs"), new XAttribute("Desc", "Soubor " + name))));
                }
                program.Add(FileSets(fileIds, new XAttribute("Version", version)));
                Document.Root.Add(program);
            }

            internal void AddLocale(string name, int fileId)
            {
                Document.Root.Add(new XElement("Locale", new XAttribute("Name", name), FileSets(new[] { fileId })));
            }

            private static object[] FileSets(int[] fileIds, params object[] attributes)
            {
                return new[] { "X64", "X86" }
                    .Select(a => new XElement("Files", new XAttribute("Architecture", a), attributes, fileIds.Select(id => new XElement("File", new XAttribute("Id", id)))))
                    .ToArray<object>();
            }
        }
    }
}
