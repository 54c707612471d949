/*
 * Builds, for one product group, the programs, locales and target countries that a GUI lists and
 * lets the user select. The ProductDefinition constructor reads an XML definition, an icon map of
 * key=index lines and a strip of 32-pixel icons from application resources. It cuts one icon per
 * map entry, then creates a ProgramItem for each Program element, keyed by its PredatorId, and a
 * LocaleItem for each code in a fixed per-product list. SetNewLocalization later renames those
 * items in place, and their change notifications let bound views refresh. TargetCountries loads
 * countries from a semicolon-separated resource and keeps a list sorted by the current language,
 * with the "other" entry last.
 */
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model.Machine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace ZalroTra.GuiTest.Model
{
    internal class ProductDefinition
    {
        /// <summary>
        /// Parsed definition file; its root supplies the Product attribute and the Program elements
        /// the constructor reads.
        /// </summary>
        private XDocument TigrisDoc;
        private string[] IconsDef;
        private BitmapImage IconsPng;

        /// <summary>
        /// Maps each icon key from the .ini map to its column in the icon strip; Icons holds the
        /// cropped 32x32 image per key, and each Program's SystemName must be one of these keys.
        /// </summary>
        private Dictionary<string, int> IconsIds = new Dictionary<string, int>();
        private Dictionary<string, BitmapSource> Icons = new Dictionary<string, BitmapSource>();

        public ProductGroup Product;

        public string Name { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Values of 2000 or more read as a year and smaller ones as a version number: Name "X"
        /// with Version 2026 gives "X 2026", with Version 13 it gives "X v13".
        /// </summary>
        public string DisplayName { get => Version >= 2000 ? $"{Name} {Version}" : $"{Name} v{Version}"; }

        /// <summary>
        /// Keyed by PredatorId; Dictionary.Add throws on a repeated id, so two Program elements
        /// with the same PredatorId abort construction.
        /// </summary>
        private Dictionary<string, ProgramItem> Programs = new Dictionary<string, ProgramItem>();

        private Dictionary<string, LocaleItem> Locales = new Dictionary<string, LocaleItem>();

        /// <summary>
        /// loc gives the language for the initial program and locale names. Icons must be loaded
        /// before programs, because each program looks up Icons[systemName], which throws
        /// KeyNotFoundException when the key is absent. Product groups other than the four handled
        /// throw NotImplementedException.
        /// </summary>
        internal ProductDefinition(ProductGroup product, UILocalization loc)
        {
            Product = product;

            // Returns early with two placeholder programs that have no icon or LocalizedNames; no
            // resources are read, Locales stays empty, Name stays null and Version 0.
            if (product == ProductGroup.DesignFake)
            {
                Programs.Add("Gabion", new ProgramItem("Gabion", "Gabion", "Gabion je zed", null));
                Programs.Add("Abutment", new ProgramItem("Abutment", "Abutment", "Abutment je zed", null));
                return;
            }

            string fileName;
            string fileIcons;
            string fileMenu;
            string strLocales;
            switch (product)
            {
                // Each group picks its definition file, icon strip, icon map and the
                // comma-separated locale codes it offers.
                case ProductGroup.GEO5:
                    fileName = "GEO5_v28.tigris";
                    fileIcons = "geo5_icons32.png";
                    fileMenu = "geo5_icons.ini";
                    strLocales = "CS,DE,EN,ES,FR,CH,PL,PT,RU";
                    break;
                case ProductGroup.FINEC:
                    fileName = "FINEC_v13.tigris";
                    fileIcons = "finec_icons32.png";
                    fileMenu = "finec_icons.ini";
                    strLocales = "CS,EN";
                    break;
                case ProductGroup.TRUSS4:
                    fileName = "TRUSS4_v3.tigris";
                    fileIcons = "truss4_icons32.png";
                    fileMenu = "truss4_icons.ini";
                    strLocales = "CS,DE,EN";
                    break;
                default:
                    throw new NotImplementedException();
            }

            // tigris def file
            var tigrisDefPath = "/Resources/";
            if (product == ProductGroup.DesignFake)
            {
                TigrisDoc = XDocument.Load(tigrisDefPath + fileName);
            }
            else
            {
                // The relative URI is resolved against the application's packaged resources.
                using (var tigrisStream = System.Windows.Application.GetResourceStream(new Uri(tigrisDefPath + fileName, UriKind.Relative)).Stream)
                    TigrisDoc = XDocument.Load(tigrisStream);
            }



            string line;
            if (product == ProductGroup.DesignFake)
            {
                // icon map
                var iconsDef = File.ReadAllLines(tigrisDefPath + fileMenu);
                foreach (var item in iconsDef) { if (item.Contains('=')) { var odd = item.Split('='); int i2 = int.Parse(odd[1]); IconsIds.Add(odd[0], i2); } }
            }
            else
            {
                List<string> fileString = new List<string>();
                // icon map
                using (var f = new StreamReader(System.Windows.Application.GetResourceStream(new Uri(tigrisDefPath + fileMenu, UriKind.Relative)).Stream, Encoding.ASCII))
                {
                    // Lines without '=' (headers, blanks) are skipped; for others the text before
                    // the first '=' is the key and the next part the icon index. int.Parse throws
                    // on a non-numeric index and Add throws on a repeated key.
                    while ((line = f.ReadLine()) != null)
                    {
                        fileString.Add(line);
                        if (line.Contains('='))
                        {
                            var odd = line.Split('=');
                            int i2 = int.Parse(odd[1]);
                            IconsIds.Add(odd[0], i2);
                        }
                    }
                }
            }

            if (product == ProductGroup.DesignFake)
            {
                IconsPng = new BitmapImage(new Uri(tigrisDefPath + fileIcons, UriKind.Absolute));
            }
            else
            {
                // The pack URI addresses the same resource folder that the streams above read
                // from.
                IconsPng = new BitmapImage(new Uri("pack://application:,,," + tigrisDefPath + fileIcons, UriKind.Absolute));
            }
            if (IconsPng != null)
            {
                foreach (var item in IconsIds)
                {
                    // Icons sit side by side in one row: index 3 gives the rectangle x 96..127, y
                    // 0..31.
                    var cropImg = new CroppedBitmap(IconsPng, new Int32Rect(item.Value * 32, 0, 32, 32));
                    Icons.Add(item.Key, cropImg);
                }
            }

            // A missing Product or Version attribute makes .Value throw NullReferenceException;
            // Version itself is fixed per product group by the switch below.
            Name = TigrisDoc.Root.Attribute("Product").Value;
            int tigrisVersion = int.Parse(TigrisDoc.Root.Attribute("Version").Value);
            switch (product)
            {
                case ProductGroup.GEO5:
                    Version = 2026;
                    break;
                case ProductGroup.FINEC:
                    Version = 2026;
                    break;
                case ProductGroup.TRUSS4:
                    Version = 2025;
                    break;
                default:
                    throw new NotImplementedException();
            }

            Locales.Clear();
            var global = TigrisDoc.Root.Element("Global");
            // locales
            {
                // Each code becomes a LocaleItem Id, with its display name taken from loc.
                var ls = strLocales.Split(',');
                foreach (var item in ls)
                {
                    var locale = new LocaleItem(loc, item);
                    Locales.Add(item, locale);
                }
            }

            // programs
            foreach (var x in TigrisDoc.Root.Elements("Program"))
            {
                // SystemName selects the icon, while PredatorId becomes the program's Id and
                // dictionary key.
                var systemName = x.Attribute("SystemName").Value;
                var predatorName = x.Attribute("PredatorId").Value;
                string displayName = null;
                var displayNameEn = predatorName;
                var locNames = new Dictionary<string, string>();
                // All names go into LocalizedNames; the shown name is the one whose Id matches
                // loc.LangCode ignoring case, else EN, else the PredatorId. With LangCode "de" and
                // ids DE and EN, DE's name wins; with only EN and FR, EN's; with neither, the
                // PredatorId. A repeated Id throws in locNames.Add.
                foreach (var item in x.Elements("Language"))
                {
                    var lang = item.Attribute("Id").Value;
                    var name = item.Attribute("Name").Value;
                    locNames.Add(lang, name);
                    if (string.Equals(lang, loc.LangCode, StringComparison.OrdinalIgnoreCase))
                    {
                        displayName = item.Attribute("Name").Value;
                    }
                    else if (lang == "EN")
                    {
                        displayNameEn = item.Attribute("Name").Value;
                    }
                }

                if (string.IsNullOrEmpty(displayName)) displayName = displayNameEn;

                // Loaded programs get an empty description.
                ProgramItem newProgram = new ProgramItem(predatorName, displayName, "", Icons[systemName]);
                newProgram.LocalizedNames = locNames;

                Programs.Add(predatorName, newProgram);
            }
        }

        public IEnumerable<ProgramItem> GetPrograms()
        {
            return Programs.Values;
        }

        internal IEnumerable<LocaleItem> GetLocales()
        {
            return Locales.Values;
        }

        public bool HasLocale(string locale)
        {
            return Locales.ContainsKey(locale);
        }

        public bool HasProgram(string program)
        {
            return Programs.ContainsKey(program);
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        internal ProgramItem GetProgram(string id)
        {
            if (Programs.TryGetValue(id, out var result)) return result;
            return null;
        }

        /// <summary>
        /// An unknown id is returned unchanged, so callers always get a printable string.
        /// </summary>
        internal string GetLocalizedProgramName(string predator, string lang)
        {
            if (Programs.TryGetValue(predator, out var program))
            {
                return program.GetLocalizedName(lang);
            }
            else return predator;
        }

        /// <summary>
        /// LocalizedNames uses the default case-sensitive comparer, so the code is upper-cased
        /// before lookup; Language ids stored in another case miss and fall back to EN. Locale
        /// names are re-read from loc, and each setter raises PropertyChanged only when the text
        /// changes.
        /// </summary>
        internal void SetNewLocalization(UILocalization loc)
        {
            string locCode = loc.LangCode.ToUpperInvariant();

            // programs
            foreach (var program in Programs)
            {
                var item = program.Value;
                item.Name = item.GetLocalizedName(locCode);
            }

            //locales
            foreach (var locale in Locales)
            {
                var item = locale.Value;
                item.Name = loc.GetLocaleName(item.Id);
            }
        }
    }

    /// <summary>
    /// A locale the user can tick; Name and IsSelected raise PropertyChanged only on a real change.
    /// </summary>
    internal class LocaleItem : ObservableObject
    {
        private string _name;
        private bool _IsSelected;

        public string Id { get; set; }

        public string Name { get => _name; set { if (value != _name) { _name = value; OnPropertyChanged(nameof(Name)); } } }

        public bool IsSelected { get => _IsSelected; set { if (_IsSelected != value) { _IsSelected = value; OnPropertyChanged(nameof(IsSelected)); } } }

        internal LocaleItem(UILocalization loc, string id)
        {
            Id = id;
            Name = loc.GetLocaleName(id);
            IsSelected = false;
        }
    }


    /// <summary>
    /// A selectable program entry; a new item starts unselected and marked as a demo version.
    /// </summary>
    public class ProgramItem : ObservableObject
    {
        private string _name;
        private bool _IsSelected;
        public string Id { get; }

        public string Name { get => _name; set { if (value != _name) { _name = value; OnPropertyChanged(nameof(Name)); } } }

        public string Description { get; set; }

        public BitmapSource Icon { get; set; }

        public bool IsSelected { get => _IsSelected;
            set { if (_IsSelected != value) { _IsSelected = value; OnPropertyChanged(nameof(IsSelected)); } } }

        public bool IsDemoversion { get; set; }

        /// <summary>
        /// Language code to name, filled by ProductDefinition after construction.
        /// </summary>
        internal Dictionary<string, string> LocalizedNames = null;

        public ProgramItem(string id, string name, string description, BitmapSource icon)
        {
            Id = id;
            Name = name;
            Description = description;
            Icon = icon;
            IsSelected = false;
            IsDemoversion = true;
        }

        /// <summary>
        /// Mutates this instance and returns it so the call can be chained; AsDemoversion resets
        /// both flags the other way.
        /// </summary>
        internal ProgramItem AsLicensed()
        {
            IsSelected = true;
            IsDemoversion = false;
            return this;
        }

        internal ProgramItem AsDemoversion()
        {
            IsSelected = false;
            IsDemoversion = true;
            return this;
        }

        /// <summary>
        /// Falls back to the English name, and to the Id when neither exists, as the constructor of
        /// ProductDefinition does. LocalizedNames must be set first, because it starts out null.
        /// </summary>
        internal string GetLocalizedName (string lang)
        {
            if (LocalizedNames.TryGetValue(lang, out string name))
            {
                return name;
            }
            else if (LocalizedNames.TryGetValue("EN", out string name255))
            {
                return name255;
            }
            else return Id;
        }
    }

    /// <summary>
    /// One country with names in several languages taken from a single CSV row; Name reads the
    /// entry for the current language.
    /// </summary>
    internal class TargetCountry : ObservableObject
    {
        public string Id { get; }

        public bool IsOther { get; }

        /// <summary>
        /// Indexes the row by enum value: with CurrentLocId EN (2), Name is names[2], the row's
        /// third field.
        /// </summary>
        public string Name { get => NameLoc[(int)CurrentLocId]; }

        /// <summary>
        /// Starts at EN, so a new country shows its English name and SetLocalization("EN") reports
        /// no change.
        /// </summary>
        private LocId CurrentLocId = LocId.EN;

        private string[] NameLoc =null ;

        /// <summary>
        /// names must hold exactly LocId.Max (7) fields; field 0 is the code column, which the
        /// caller also passes as id.
        /// </summary>
        internal TargetCountry(string id, string[] names)
        {
            Id = id;
            IsOther = string.Equals(id, "OTH", StringComparison.OrdinalIgnoreCase);
            if (names.Length != (int)LocId.Max) throw new Exception("Invalid country names");
            NameLoc = names;
        }
        /// <summary>
        /// Only these six codes map; any other, such as DE or FR, throws, and the exception passes
        /// through SetLocalization and SortList.
        /// </summary>
        private static LocId GetLocId(string locId)
        {
            if (string.Equals(locId,"CS",StringComparison.OrdinalIgnoreCase)) return LocId.CS;
            if (string.Equals(locId,"EN", StringComparison.OrdinalIgnoreCase)) return LocId.EN;
            if (string.Equals(locId,"ES", StringComparison.OrdinalIgnoreCase)) return LocId.ES;
            if (string.Equals(locId,"PL", StringComparison.OrdinalIgnoreCase)) return LocId.PL;
            if (string.Equals(locId,"PT", StringComparison.OrdinalIgnoreCase)) return LocId.PT;
            if (string.Equals(locId,"CH", StringComparison.OrdinalIgnoreCase)) return LocId.CH;
            throw new Exception("Invalid locID");
        }


        /// <summary>
        /// Returns true only when the language actually changes, after raising PropertyChanged for
        /// Name.
        /// </summary>
        public bool SetLocalization(string locale)
        {
            var locId = GetLocId(locale);
            if (locId != CurrentLocId)
            {
                CurrentLocId = locId;
                OnPropertyChanged(nameof(Name));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The order matches the CSV columns: code first, then one name column per language.
        /// </summary>
        private enum LocId
        {
            Code = 0,
            CS,
            EN,
            ES,
            PL,
            PT,
            CH,
            Max
        }

    }

    /// <summary>
    /// Loads the country list once and keeps SortedList ordered for the current language.
    /// </summary>
    internal class TargetCountries : ObservableObject
    {
        public IEnumerable<TargetCountry> CountryList { get => Countries.Values; }

        public TargetCountry OtherCountry { get; }

        public List<TargetCountry> SortedList { get => _sortedList;
            set { if (value != _sortedList) { _sortedList = value; OnPropertyChanged(nameof(SortedList)); } } }

        private Dictionary<string, TargetCountry> Countries = new Dictionary<string, TargetCountry>();
        private List<TargetCountry> _sortedList = new List<TargetCountry>();

        /// <summary>
        /// The first line is skipped as a header; rows with exactly 7 fields become countries,
        /// others set isError. On a dev machine any exception or error throws; elsewhere loading
        /// stops or continues quietly and keeps the countries read so far, so a repeated Id (Add
        /// throws) ends reading at that row.
        /// </summary>
        internal TargetCountries(string lang, StringComparer comparer)
        {
            var path = "/Resources/target_countries.csv";

            bool isError = false;
            try
            {
                using (var sr = new StreamReader(System.Windows.Application.GetResourceStream(new Uri(path, UriKind.Relative)).Stream))
                {
                    sr.ReadLine();
                    while (true)
                    {
                        var line = sr.ReadLine();
                        if (line == null) break;
                        var split = line.Split(';');
                        if (split.Length == 7)
                        {
                            var country = new TargetCountry(split[0], split);
                            Countries.Add(country.Id, country);
                            if (country.IsOther)
                            {
                                // A second OTH row flags an error and replaces the earlier one.
                                if (OtherCountry != null) isError = true;
                                OtherCountry = country;
                            }
                        }
                        else isError = true;
                    }
                }
            }
            catch (Exception)
            {
                if (MachineInfo.Instance.IsDevMachine) throw;
            }
            if (isError && MachineInfo.Instance.IsDevMachine)
            {
                throw new Exception("Cannot load countries");
            }

            SortList(lang, comparer);
        }

        /// <summary>
        /// The code is upper-cased before lookup, so only CSV ids stored in upper case can be
        /// found; null or unknown codes give null.
        /// </summary>
        internal TargetCountry GetCountry_FineCode(string code)
        {
            if (code == null) return null;

            if (Countries.TryGetValue(code.ToUpperInvariant(), out TargetCountry c))
            {
                return c;
            }
            else return null;
        }

        /// <summary>
        /// Sorts when the list is still empty or any country's language changed, so the first call
        /// sorts even for EN. OrderBy(IsOther) puts false before true, moving OTH last, and the
        /// rest go by localized name with comparer. Assigning a new list raises PropertyChanged;
        /// the return value tells whether a resort happened.
        /// </summary>
        public bool SortList(string locale, StringComparer comparer)
        {
            bool needSort = SortedList.Count == 0;
            foreach (var item in Countries)
            {
                if (item.Value.SetLocalization(locale))
                    needSort = true;
            }
            if (needSort)
            {
                var l = Countries.Values.OrderBy(c => c.IsOther).ThenBy(c => c.Name, comparer).ToList();
                SortedList = l;
            }
            return needSort;
        }
    }

}
