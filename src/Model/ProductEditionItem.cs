/*
 * Models one product edition for the GUI, created through the static factory methods that call the
 * private constructor. The constructor marks each program of the product definition as licensed or
 * demo from the given license IDs and sorts them into xLicensedPrograms. It then takes the user's
 * feature selection either from a saved file under the user install path or from an offline
 * package. It ends with UpdateInstalledStatus, which sets the four installed flags from the
 * selection's version IDs and can be called again later to refresh them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using ZalroTra.GuiTest.Model.Machine;
using System.Windows.Media;
using ZalroTra.GuiTest.Model.User;
using ZalroTra.GuiTest.Model.Offline;

namespace ZalroTra.GuiTest.Model
{
    /// <summary>
    /// hlavny objekt, reprezentujuci konkretnu verziu produktu.
    /// Nad kazdym ProductEditionItem sa potom robi instalacia, update atd.
    /// </summary>
    public class ProductEditionItem : ObservableObject
    {
        #region smazat
        /// <summary>
        /// Set once in the constructor, and each factory method here passes Brirazo.
        /// </summary>
        private EditionInstallerVersion _editionInstallerVersion;
        bool _isInstalled;
        bool _isInstalledCurrent;
        bool _isInstalledOutdated;
        bool _HasPreviousVersion;

        public EditionInstallerVersion InstallerVersion { get { return _editionInstallerVersion; } }
        /// <summary>
        /// True only for the Panthera installer variant.
        /// </summary>
        public bool IsOldLicenseStyle => InstallerVersion == EditionInstallerVersion.Panthera;
        /// <summary>
        /// The four flags are written by UpdateInstalledStatus, and the equality check keeps
        /// bindings from being notified when a refresh leaves a value unchanged.
        /// </summary>
        public bool IsInstalled {
            get { return _isInstalled; }
            set {
                if (_isInstalled != value) {
                    _isInstalled = value;
                    OnPropertyChanged(nameof(IsInstalled));
                }
            }
        }

        public bool IsInstalledCurrent {
            get { return _isInstalledCurrent; }
            set {
                if (_isInstalledCurrent != value) {
                    _isInstalledCurrent = value;
                    OnPropertyChanged(nameof(IsInstalledCurrent));
                }
            }
        }

        public bool IsInstalledOutdated {
            get { return _isInstalledOutdated; }
            set {
                if (_isInstalledOutdated != value) {
                    _isInstalledOutdated = value;
                    OnPropertyChanged(nameof(IsInstalledOutdated));
                }
            }
        }
        public bool HasPreviousVersion {
            get { return _HasPreviousVersion; }
            set {
                if (_HasPreviousVersion != value) {
                    _HasPreviousVersion = value;
                    OnPropertyChanged(nameof(HasPreviousVersion));
                }
            }
        }
        #endregion

        #region static create functions

        /// <summary>
        /// Passes no license list and isDemo true, so the constructor selects every program ID of
        /// the definition.
        /// </summary>
        internal static ProductEditionItem CreateCurrentFullDemoversion(ProductDefinition productDefinition, string currentManifestVersion, int version, string primaryLang) {
            return new ProductEditionItem(null, productDefinition.Name, version, EditionInstallerVersion.Brirazo, productDefinition, currentManifestVersion, null, null, primaryLang, true, null);
        }
        /// <summary>
        /// programs holds the licensed program IDs, and if none of them matches a program of the
        /// definition the item still becomes a demo.
        /// </summary>
        internal static ProductEditionItem CreateBrirazoItem(ProductDefinition productDefinition, string currentManifestVersion, int version, IList<string> programs, string primaryLang) {
            return new ProductEditionItem(null, productDefinition.Name, version, EditionInstallerVersion.Brirazo, productDefinition, currentManifestVersion, null, programs, primaryLang, false, null);
        }
        /// <summary>
        /// Name, version and manifest version come from the offline package, whose feature
        /// selection is reused instead of loading one from disk.
        /// </summary>
        internal static ProductEditionItem CreateOffline(OfflinePackage offline, string primaryLang) {
            return new ProductEditionItem(null, offline.ProductDefinition.Name, offline.ProductDefinition.Version, EditionInstallerVersion.Brirazo, offline.ProductDefinition, offline.ProductManifest.Version, null, null, primaryLang, false, offline);
        }
        #endregion

        #region id
        int _productVersion;
        string _productName;
        Drawing _productIcon;

        public int ProductVersion { get { return _productVersion; } }
        public string ProductName { get { return _productName; } }
        /// <summary>
        /// Versions below 2000 get a "v" prefix, so name "X" with 5 gives "X v5" while 2021 gives
        /// "X 2021". The constructor also uses this string as the saved selection file name.
        /// </summary>
        internal string DisplayName => (_productVersion < 2000) ? $"{_productName} v{_productVersion}" : $"{_productName} {_productVersion}";
        internal Drawing ProductIcon { get { return _productIcon; } }

        public ProductGroup ProductGroup { get { return productDef.Product; } }

        public override string ToString() {
            return DisplayName;
        }
        #endregion

        #region  program and product info
        ProductDefinition productDef;
        public readonly bool IsDemoversion;

        public string CurrentManifestVersion { get; }
        /// <summary>
        /// Filled from the constructor's license list, and only its keys are looked up.
        /// </summary>
        private readonly Dictionary<string, bool> LicensedIds = new Dictionary<string, bool>();
        // used in gui
        public readonly ObservableCollection<ProgramItem> xLicensedPrograms = new ObservableCollection<ProgramItem>();
        public readonly ObservableCollection<ProgramItem> xDemoversionPrograms = new ObservableCollection<ProgramItem>();
        #endregion

        #region user
        internal readonly UserSelectedFeatures UserFeatures;
        public readonly string PantheraProgramsList;
        public readonly ObservableCollection<string> SelectedPrograms;
        public readonly ObservableCollection<string> SelectedLocales;
        #endregion

        private ProductEditionItem(Drawing _icon, string productName, int productVersion, EditionInstallerVersion installer, ProductDefinition productDefinition, string currentManifestVersion, string oldProgramsList, IList<string> licensedPrograms, string primaryLang, bool isDemo, OfflinePackage offline) {
            _productIcon = _icon;
            _productName = productName;
            _productVersion = productVersion;
            _editionInstallerVersion = installer;
            productDef = productDefinition;
            IsDemoversion = isDemo;
            PantheraProgramsList = oldProgramsList;
            CurrentManifestVersion = currentManifestVersion;


            // create programs
            if (licensedPrograms != null) {
                // Dictionary.Add throws ArgumentException on a duplicate key, so the license list
                // must not repeat an ID.
                foreach (var id in licensedPrograms)
                    LicensedIds.Add(id, true);
            }

            List<ProgramItem> programs = new List<ProgramItem>();
            bool foundLicensed = false;
            // Programs are matched by Id, and foundLicensed records whether at least one license
            // ID matched.
            foreach (var p in productDef.GetPrograms()) {
                if (LicensedIds.ContainsKey(p.Id)) {
                    programs.Add(p.AsLicensed());
                    foundLicensed = true;
                }
                else
                    programs.Add(p.AsDemoversion());
            }
            // For editions whose name starts with "FIN" (case-sensitive) and that have any
            // licensed program, AsLicensed is also called on programs whose Id starts with
            // ParamTTcurve or HeatTransfer, ignoring case.
            if (foundLicensed && ProductName.StartsWith("FIN", StringComparison.Ordinal)) {
                foreach (var p in programs) {
                    if (p.Id.StartsWith("ParamTTcurve", StringComparison.OrdinalIgnoreCase) || p.Id.StartsWith("HeatTransfer", StringComparison.OrdinalIgnoreCase))
                        p.AsLicensed();
                }
            }
            // bool.CompareTo orders false before true, so licensed items come first and are then
            // ordered by Name within each group. For example, demo "A" sorts after licensed "B".
            programs.Sort((ProgramItem a, ProgramItem b) => {
                int r = a.IsDemoversion.CompareTo(b.IsDemoversion);
                if (r == 0)
                    r = a.Name.CompareTo(b.Name);
                return r;
            });
            // The collection receives every program, demo ones included, in sorted order.
            foreach (var p in programs)
                xLicensedPrograms.Add(p);

            IList<string> selPrograms;
            // A non-null license list counts only when it matched a program. Otherwise the edition
            // is forced to demo and every program ID of the definition becomes the selection.
            if (licensedPrograms != null && foundLicensed) {
                selPrograms = licensedPrograms;
            }
            else {
                if (!foundLicensed)
                    IsDemoversion = true;
                selPrograms = new List<string>();
                if (IsDemoversion) {
                    foreach (var p in productDef.GetPrograms())
                        selPrograms.Add(p.Id);
                }
            }

            // Without an offline package, the earlier selection is loaded from a file named by
            // DisplayName under the user install path and then adjusted to selPrograms and
            // primaryLang.
            if (offline == null) {
                UserFeatures = new UserSelectedFeatures(productDef);
                string productList = Path.Combine(MachineInfo.Instance.UserInstallPath, DisplayName);
                UserFeatures.LoadSelectedFeatures(productList);
                UserFeatures.UpdateSelectedFeaturesBasedOnLicense(selPrograms, primaryLang);

                SelectedPrograms = UserFeatures.SelectedProgramsList;
                SelectedLocales = UserFeatures.SelectedLocalesList;
            }
            else {
                // Offline items take the package's selection as it is, and selPrograms and
                // primaryLang are not applied.
                UserFeatures = offline.UserFeatures;
                SelectedPrograms = UserFeatures.SelectedProgramsList;
                SelectedLocales = UserFeatures.SelectedLocalesList;
            }

            // Has to run after UserFeatures is assigned, because it reads that object's version
            // IDs.
            UpdateInstalledStatus();
        }

        /// <summary>
        /// If CurrentVersionId equals CurrentManifestVersion, the item is installed and current. A
        /// different non-empty ID gives installed and outdated. A null or empty ID clears all four
        /// flags, whatever PreviousVersionId holds.
        /// </summary>
        public void UpdateInstalledStatus() {
            if (!String.IsNullOrEmpty(UserFeatures.CurrentVersionId)) {
                IsInstalled = true;
                // String.Equals with two strings compares ordinally and is case-sensitive, so
                // "1.0" and "1.0 " count as different versions.
                IsInstalledCurrent = String.Equals(UserFeatures.CurrentVersionId, CurrentManifestVersion);
                IsInstalledOutdated = !IsInstalledCurrent;
                HasPreviousVersion = !String.IsNullOrEmpty(UserFeatures.PreviousVersionId);
            }
            else {
                IsInstalled = false;
                IsInstalledCurrent = false;
                IsInstalledOutdated = false;
                HasPreviousVersion = false;
            }
        }

        #region gui acces to programs

        /// <summary>
        /// These read from the product definition, not from the licensed or demo items held in
        /// xLicensedPrograms.
        /// </summary>
        internal ProgramItem GetProgramDefinition(string id) {
            return productDef.GetProgram(id);
        }
        internal IEnumerable<ProgramItem> GetProgramsDefition() { return productDef.GetPrograms(); }
        internal IEnumerable<LocaleItem> GetLocalesDefinition() { return productDef.GetLocales(); }
        #endregion
    }
}
