/*
 * Parses a product manifest XML string and answers questions about it: which programs it
 * describes, which file names and hashes it knows, the version of a program for an architecture,
 * and which files to install for the user's selected programs and locales. The base constructor
 * reads only the root attributes and the Program elements. Derived constructors fill ProductFiles,
 * KnownFiles and KnownHashes from the Files element, and GetInstallFiles depends on that. The XML
 * is kept both as an XDocument and as UTF-8 bytes, and it can be saved to, checked in or removed
 * from a folder as Manifest.xml.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.IO;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Util;
using System.Security.Cryptography;
using ZalroTra.GuiTest.Model.User;

namespace ZalroTra.GuiTest.Model.Product
{
    public class ProductsManifestBase
    {
        public const string ManifestFileName = "Manifest.xml";

        public readonly bool IsSupport;
        public readonly bool IsCNV;
        public readonly string Version;
        /// <summary>
        /// Holds the UTF-8 bytes of the exact input string, whereas Save writes the parsed tree.
        /// </summary>
        public readonly byte[] XDocBin;
        protected readonly XDocument XDoc;
        public readonly string ProductName;
        public readonly int ProductVersion;
        internal readonly ProductGroup ProductGroup;

        /// <summary>
        /// Keyed by the manifest's numeric file Id. GetInstallFiles indexes it directly, so every
        /// Id referenced under a Program or Locale must be present.
        /// </summary>
        protected readonly Dictionary<int, ProductFileBase> ProductFiles = new Dictionary<int, ProductFileBase>();

        /// <summary>
        /// These dictionaries act as sets; only the keys matter. KnownFiles compares names
        /// case-sensitively, while KnownHashes keys are uppercased so that IsKnownHash ignores
        /// case.
        /// </summary>
        protected readonly Dictionary<string, bool> KnownFiles = new Dictionary<string, bool>();
        protected readonly Dictionary<string, bool> KnownHashes = new Dictionary<string, bool>();
        protected readonly Dictionary<string, ProgramManifest> Programs = new Dictionary<string, ProgramManifest>();

        protected ProductsManifestBase(string xmlstr)
        {
            XDoc = XDocument.Parse(xmlstr);
            XDocBin = Encoding.UTF8.GetBytes(xmlstr);
            // A missing Version or Name attribute throws NullReferenceException here, and the
            // derived factory methods turn that into a null manifest.
            Version = XDoc.Root.Attribute("Version").Value;
            ProductName = XDoc.Root.Attribute("Name").Value;
            // ProductVersion is 2025 for every manifest, whatever the Version attribute says.
            ProductVersion = 2025;
            IsSupport = string.Equals(ProductName, "Support", StringComparison.OrdinalIgnoreCase);
            IsCNV = ProductName.StartsWith("CNV", StringComparison.OrdinalIgnoreCase);
            // Groups are chosen by name prefix, checked in order. A name that matches none of
            // them, including a CNV name such as "CNVGEO25", falls back to ProductGroup.Support.
            if (IsSupport)
            {
                ProductGroup = ProductGroup.Support;
            }
            else if (ProductName.StartsWith("GEO5", StringComparison.OrdinalIgnoreCase))
            {
                ProductGroup = ProductGroup.GEO5;
            }
            else if (ProductName.StartsWith("FIN", StringComparison.OrdinalIgnoreCase))
            {
                ProductGroup = ProductGroup.FINEC;
            }
            else if (ProductName.StartsWith("TRUSS4", StringComparison.OrdinalIgnoreCase))
            {
                ProductGroup = ProductGroup.TRUSS4;
            }
            else
            {
                ProductGroup = ProductGroup.Support;
            }
            foreach (XElement elemManifest in XDoc.Root.Elements("Program"))
            {
                ProgramManifest pm = new ProgramManifest(elemManifest);
                // Add throws on a duplicate program Id, which makes the whole construction fail.
                Programs.Add(pm.Id, pm);
            }
        }

        public ProgramManifest GetProgram(string id)
        {
            if (Programs.TryGetValue(id, out ProgramManifest pm))
                return pm;
            return null;
        }


        public bool IsKnownHash(string hash)
        {
            // hash must not be null. Uppercasing it matches the uppercased keys stored by the
            // derived constructors.
            return KnownHashes.ContainsKey(hash.ToUpperInvariant());
        }

        public bool IsKnownFile(string name)
        {
            return KnownFiles.ContainsKey(name);
        }

        public IEnumerable<string> GetKnownFiles()
        {
            // Returns the dictionary's live key collection, not a copy.
            return KnownFiles.Keys;
        }

        /// <summary>
        /// Finds the first Program whose Name matches ignoring case, and within it the first Files
        /// element for the architecture. If that Program has no Files for the architecture, the
        /// search continues with later Programs. Returns null when nothing matches or when the
        /// matching Files element has no Version.
        /// </summary>
        internal string GetProgramVersion(string program, ProductArchitecture architecture)
        {
            XElement elemsRoot = XDoc.Root;
            foreach (XElement elemManifest in elemsRoot.Elements("Program"))
            {
                string elemProgram = elemManifest.Attribute("Name").Value;
                if (string.Equals(elemProgram, program, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (XElement elemFiles in elemManifest.Elements("Files"))
                    {
                        ProductArchitecture arc = ProductArchitectureHelper.ParseProductArchitecture(elemFiles.Attribute("Architecture").Value);
                        if (arc == architecture)
                        {
                            return elemFiles.Attribute("Version")?.Value;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Works in three steps: map each program name to its Files element for the architecture,
        /// do the same for locales, then collect the File entries of the programs and locales the
        /// user selected.
        /// </summary>
        internal IEnumerable<ProductFileBase> GetInstallFiles(UserSelectedFeatures userFeatures, ProductArchitecture architecture, ProductDefinition proddef, AppLanguage lang)
        {
            XElement elemsRoot = XDoc.Root;
            Dictionary<int, ProductFileBase> files = new Dictionary<int, ProductFileBase>();

            Dictionary<string, XElement> progFiles = new Dictionary<string, XElement>();
            foreach (XElement elemManifest in elemsRoot.Elements("Program"))
            {
                string program = elemManifest.Attribute("Name").Value;
                foreach (XElement elemFiles in elemManifest.Elements("Files"))
                {
                    ProductArchitecture arc = ProductArchitectureHelper.ParseProductArchitecture(elemFiles.Attribute("Architecture").Value);
                    if (arc == architecture)
                    {
                        // A trailing "_4", "_5" or "_ec" is removed so selections use the base
                        // name; for example, "Abc_5" becomes "Abc". Only one suffix is removed,
                        // and when two Programs reduce to the same name, the later one's Files
                        // element wins.
                        if (program.EndsWith("_4", StringComparison.OrdinalIgnoreCase))
                        {
                            program = program.Substring(0, program.Length - 2);
                        }
                        else if (program.EndsWith("_5", StringComparison.OrdinalIgnoreCase))
                        {
                            program = program.Substring(0, program.Length - 2);
                        }
                        else if (program.EndsWith("_ec", StringComparison.OrdinalIgnoreCase))
                        {
                            program = program.Substring(0, program.Length - 3);
                        }

                        progFiles[program] = elemFiles;
                        // break keeps only the first Files element per Program that matches this
                        // architecture.
                        break;
                    }
                }
            }

            Dictionary<string, XElement> progLocales = new Dictionary<string, XElement>();
            foreach (XElement elemManifest in elemsRoot.Elements("Locale"))
            {
                string locale = elemManifest.Attribute("Name").Value;
                foreach (XElement elemFiles in elemManifest.Elements("Files"))
                {
                    ProductArchitecture arc = ProductArchitectureHelper.ParseProductArchitecture(elemFiles.Attribute("Architecture").Value);
                    if (arc == architecture)
                    {
                        progLocales[locale] = elemFiles;
                        break;
                    }
                }
            }

            foreach (string selProg in userFeatures.SelectedProgramsList)
            {
                // Lookups use the default case-sensitive comparer, so a selected name must exactly
                // match the stripped manifest name; names that are not found are skipped.
                if (progFiles.TryGetValue(selProg, out XElement elemFiles))
                {
                    foreach (XElement elemFile in elemFiles.Elements("File"))
                    {
                        int id = int.Parse(elemFile.Attribute("Id").Value);
                        // A non-numeric Id throws in int.Parse, and an Id missing from
                        // ProductFiles throws KeyNotFoundException.
                        ProductFileBase fileInfo = ProductFiles[id];
                        // Only executables named "selProg_…" get a display name. The name is
                        // stored on the shared ProductFileBase instance, so it persists across
                        // calls, and it is set to null when proddef is null.
                        if (fileInfo.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && fileInfo.Name.StartsWith(selProg + "_", StringComparison.OrdinalIgnoreCase))
                        {
                            fileInfo.ProgramName = proddef?.GetLocalizedProgramName(selProg, lang.Id);
                        }
                        // Because the result is keyed by Id, a file listed under several programs
                        // or locales appears only once.
                        files[id] = fileInfo;
                    }
                }
            }

            foreach (string selLoc in userFeatures.SelectedLocalesList)
            {
                if (progLocales.TryGetValue(selLoc, out XElement elemFiles))
                {
                    foreach (XElement elemFile in elemFiles.Elements("File"))
                    {
                        int id = int.Parse(elemFile.Attribute("Id").Value);
                        files[id] = ProductFiles[id];
                    }
                }
            }

            return files.Values;
        }

        public void Save(string targetFolder)
        {
            // Writes the parsed XDocument rather than XDocBin, so the saved formatting may differ
            // from the input.
            XDoc.Save(Path.Combine(targetFolder, ManifestFileName));
        }

        public void Delete(string targetFolder)
        {
            try
            {
                // Any failure, such as a missing folder, is swallowed by the empty catch.
                File.Delete(Path.Combine(targetFolder, ManifestFileName));
            }
            catch { }
        }

        public bool Exists(string targetFolder)
        {
            return File.Exists(Path.Combine(targetFolder, ManifestFileName));
        }
    }
}
