/*
 * Drives an installer window through one observable model: CurrentViewId selects the current
 * panel, and commands such as StartInstall, StartUninstall, StartServiceInstall and
 * StartOfflinePrepare move it through progress and result views. Login state from LoginData is
 * passed on as change notifications. Once login completes, that state fixes the tab, language,
 * country and product edition. Installing builds file lists from manifests and may first replace
 * the licence service through an elevated copy of this executable that talks over a named pipe. It
 * then downloads files, writes shortcuts, file associations and the uninstall registry entry, and
 * removes what the new set no longer contains. Progress, cancel and result values are shared
 * properties that the download callbacks and the UI both read and write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model.Machine;
using ZalroTra.GuiTest.Model.Offline;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Model.User;
using ZalroTra.GuiTest.Util;
using Microsoft.Win32;

namespace ZalroTra.GuiTest.Model
{
    /// <summary>
    /// Every setter notifies bindings through ObservableObject's OnPropertyChanged. Derived
    /// properties such as InstallBtnText have no setter, so they are refreshed only because the
    /// setters of their inputs also raise the derived names.
    /// </summary>
    class InstallerData : ObservableObject
    {
        /// <summary>
        /// Values for ProductTab, chosen from LoginData.MainProduct when login state changes. The
        /// first value is both the default and the fallback for an unknown group.
        /// </summary>
        private const int VIEWTAB_GEO5     = 1;
        private const int VIEWTAB_FINEC    = 2;
        private const int VIEWTAB_TRUSS4   = 3;
        
        /// <summary>
        /// Values for CurrentViewId. The initial value zero matches none of them, so no panel is
        /// current until LoginData_LoginStateChanged sets VIEW_PRODUCT_INFO.
        /// </summary>
        private const int VIEW_PRODUCT_INFO     = 1;
        private const int VIEW_FEATURES_INFO    = 2;
        private const int VIEW_PROGRESS_INFO    = 3;
        private const int VIEW_RESULT_INFO      = 4;
        private const int VIEW_CONFIG_VIEW      = 5;
        private const int VIEW_FENVATO_VIEW     = 6;
        private const int VIEW_MESSAGE_DLG      = 7;

        /// <summary>
        /// Values for ProgressMode. Each is set just before a progress view appears, so the view
        /// can tell install, update, removal, licence-service and offline-package runs apart.
        /// </summary>
        private const int PROGRESS_INSTALL   = 1;
        private const int PROGRESS_UPDATE    = 2;
        private const int PROGRESS_REMOVE    = 3;
        private const int PROGRESS_SERVICE   = 4;
        private const int PROGRESS_OFFLINE   = 5;

        /// <summary>
        /// Values for InstallResult. Each run first stores its success value, then lowers it to an
        /// error or cancel value as problems occur, so that value must be written before the work
        /// starts.
        /// </summary>
        private const int RESULT_SUCCESS         = 1;
        private const int RESULT_ERROR           = 2;
        private const int RESULT_CANCELED        = 3;
        private const int RESULT_SERVICE_SUCCESS = 4;
        private const int RESULT_SERVICE_ERROR   = 5;
        private const int RESULT_OFFLINE_SUCCESS = 6;
        private const int RESULT_OFFLINE_ERROR   = 7;

        /// <summary>
        /// Source of login, licence, localization and product data. Many read-only properties below
        /// only forward to it, and LoginData_PropertyChanged re-raises their names.
        /// </summary>
        readonly LoginData LoginData;

        ProductInfo _currentProduct;
        ProductEditionItem _selectedProduct;
        /// <summary>
        /// Product definition passed to the constructor. It is used to build editions and is
        /// re-localized in OnLocChanged.
        /// </summary>
        ProductDefinition Product_ProductDefinition;
        string _progressInfo = "";

        /// <summary>
        /// Holds text of the form "done KiB / total KiB", written by the download loops and by
        /// InstallFile_ProgressInfo.
        /// </summary>
        public string ProgressInfo {
            get => _progressInfo;
            set {
                if (value != _progressInfo) {
                    _progressInfo = value;
                    OnPropertyChanged(nameof(ProgressInfo));
                }
            }
        }
        
        public IReadOnlyList<ProductInfo> AvailableProducts => LoginData.AvailableProducts;

        /// <summary>
        /// The setter reads value.ProductEdition, so it must not be assigned null. It pushes the
        /// edition into SelectedProduct only when the product object itself changes; callers that
        /// replace ProductEdition on the same object must assign SelectedProduct themselves.
        /// </summary>
        public ProductInfo CurrentProduct { 
            get => _currentProduct;
            set {
                if (value != _currentProduct) {
                    _currentProduct = value;
                    OnPropertyChanged(nameof(CurrentProduct));
                    SelectedProduct = CurrentProduct.ProductEdition;
                }
            }
        }

        /// <summary>
        /// Forwarding properties. Their change notifications come from LoginData_PropertyChanged,
        /// except for the first two, which that handler does not pass on.
        /// </summary>
        public bool IsDevVersion => LoginData.IsDevVersion;
        public bool AllowTruss4 => LoginData.AllowTruss4;
        public bool IsLoggedIn => LoginData.IsLoggedIn;
        public int LicenseNumber => LoginData.LicenseNumber;
        public string CompanyName => LoginData.CompanyName;
        public string CompanyTypeStr => LoginData.CompanyTypeStr;
        public string Email => LoginData.Email;
        public UILocalization Loc => LoginData.Loc;
        /// <summary>
        /// Runs when LoginData reports a new Loc. Besides re-raising the text properties, it
        /// re-localizes the product definition and re-sorts the language and country lists with the
        /// new comparer. It then re-raises the selections and the comma-joined summaries, whose
        /// names and order depend on the localization.
        /// </summary>
        protected void OnLocChanged()
        {
            OnPropertyChanged(nameof(Loc));
            OnPropertyChanged(nameof(CompanyName));
            OnPropertyChanged(nameof(CompanyTypeStr));
            OnPropertyChanged(nameof(LogoutText));
            OnPropertyChanged(nameof(InstallBtnText));
            OnPropertyChanged(nameof(FeatureInputError));
            
            Product_ProductDefinition.SetNewLocalization(Loc);
            AppLanguages.SortList(Loc);
            OnPropertyChanged(nameof(SelectedAppLanguage));
            TargetCountries.SortList(Loc.LangCode, Loc.ComparerCI);
            OnPropertyChanged(nameof(SelectedTargetCountry));
            OnPropertyChanged(nameof(SelectedPrograms));
            OnPropertyChanged(nameof(SelectedLocales));
            // The null-conditional call covers a Loc change that arrives before the constructor
            // has created UserConfigData; the PropertyChanged handler is subscribed earlier than
            // that.
            UserConfigData?.OnLocChanged();
        }

        /// <summary>
        /// Picks the button label. Offline packages always show Install, and so does an uninstalled
        /// product. An installed, current product shows Repair, or Install once its feature
        /// selection was changed. An installed but outdated product shows Update. Example:
        /// installed, current and IsInstallChanged false gives Repair; saving new features sets
        /// IsInstallChanged and the label becomes Install.
        /// </summary>
        public string InstallBtnText =>
            IsOffline ? Loc.ProductStatus_Action_Install :
                        IsInstalled ? (IsInstalledCurrent ? (IsInstallChanged ? Loc.ProductStatus_Action_Install : Loc.ProductStatus_Action_Repair) : Loc.ProductStatus_Action_Update) : Loc.ProductStatus_Action_Install;

        /// <summary>
        /// Set by CloseFeatureCustomization after a saved selection, and cleared whenever
        /// SelectedProduct changes.
        /// </summary>
        bool _isInstallChanged = false;

        public bool IsInstallChanged {
            get => _isInstallChanged;
            set {
                if (value != _isInstallChanged) { 
                    _isInstallChanged = value;
                    OnPropertyChanged(nameof(IsInstallChanged));
                    OnPropertyChanged(nameof(InstallBtnText));
                }
            }
        }

        int _productTab = VIEWTAB_GEO5;
        public int ProductTab {
            get => _productTab;
            set {
                if (value != _productTab) { 
                    _productTab = value;
                    OnPropertyChanged(nameof(ProductTab));
                }
            }
        }

        int _currentViewId = 0;

        /// <summary>
        /// Re-raising IsInProgress and CanLogout keeps logout disabled while the progress view is
        /// current.
        /// </summary>
        public int CurrentViewId {
            get => _currentViewId;
            set {
                if (value != _currentViewId) { 
                    _currentViewId = value;
                    OnPropertyChanged(nameof(CurrentViewId));
                    OnPropertyChanged(nameof(IsInProgress));
                    OnPropertyChanged(nameof(CanLogout));
                }
            }
        }
        
        /// <summary>
        /// Position on the TotalProgressValue scale. Each run resets it to zero, then sets absolute
        /// byte-based amounts or adds to them; it is never a percentage.
        /// </summary>
        long _CurrentProgressValue = 0;
        public long CurrentProgressValue {
            get => _CurrentProgressValue;
            set
            {
                if (value != _CurrentProgressValue) {
                    _CurrentProgressValue = value;
                    OnPropertyChanged(nameof(CurrentProgressValue));
                }
            }
        }

        /// <summary>
        /// Scale of the progress bar, counted in bytes plus fixed estimates. It starts at 100, and
        /// each run replaces it before reporting progress.
        /// </summary>
        long _TotalProgressValue = 100;
        public long TotalProgressValue {
            get => _TotalProgressValue;
            set
            {
                if (value != _TotalProgressValue) {
                    _TotalProgressValue = value;
                    OnPropertyChanged(nameof(TotalProgressValue));
                }
            }
        }

        /// <summary>
        /// Only the progress view counts as in progress. The mutex message view does not, so logout
        /// stays possible there.
        /// </summary>
        public bool IsInProgress => CurrentViewId == VIEW_PROGRESS_INFO;
        public bool CanLogout => !IsInProgress;

        /// <summary>
        /// Whether the cancel command is offered. It is off while the licence service is
        /// installing, and RequestCancel turns it off so a cancel is requested only once.
        /// </summary>
        bool _canCancel = false;
        public bool CanCancel {
            get => _canCancel;
            set {
                if (value != _canCancel) { 
                    _canCancel = value;
                    OnPropertyChanged(nameof(CanCancel));
                }
            }
        }

        /// <summary>
        /// Cancel flag polled by the download loops, the mutex wait and InstallFile_ProgressInfo.
        /// Each run clears it at its start.
        /// </summary>
        bool _userCanceled = false;
        public bool UserCanceled {
            get => _userCanceled;
            set
            {
                if (value != _userCanceled) { 
                    _userCanceled = value;
                    OnPropertyChanged(nameof(UserCanceled));
                }
            }
        }

        int _installResult = 0;

        public int InstallResult {
            get => _installResult;
            set {
                if (value != _installResult) { 
                    _installResult = value;
                    OnPropertyChanged(nameof(InstallResult));
                }
            }
        }

        int _progressMode = 0;

        public int ProgressMode {
            get => _progressMode;
            set {
                if (value != _progressMode) { 
                    _progressMode = value;
                    OnPropertyChanged(nameof(ProgressMode));
                }
            }
        }

        /// <summary>
        /// Starts true, so before login the product looks outdated rather than current, and
        /// StartInstall would begin with the service step. UpdateNeedsServiceUpdate recalculates
        /// it.
        /// </summary>
        bool _needsServiceUpdate = true;

        public bool NeedsServiceUpdate {
            get => _needsServiceUpdate;
            set {
                if (value != _needsServiceUpdate) { 
                    _needsServiceUpdate = value;
                    OnPropertyChanged(nameof(NeedsServiceUpdate));
                    OnPropertyChanged(nameof(IsInstalledCurrent));
                    OnPropertyChanged(nameof(IsInstalledOutdated));
                }
            }
        }
        
        /// <summary>
        /// In demo mode the footer offers login instead of logout.
        /// </summary>
        public string LogoutText => IsDemoversion ? Loc.Footer_Login : Loc.Footer_Logout;

        /// <summary>
        /// Raises no change notification by itself. LoginData_LoginStateChanged raises its name
        /// before using it.
        /// </summary>
        public bool IsOffline => LoginData.CompanyType == LoginData.CompanyTypeEnum.OfflinePackage;

        /// <summary>
        /// Changing the edition resets IsInstallChanged. It re-raises every property derived from
        /// the edition, including LogoutText, because the demo flag and the installed status come
        /// from it.
        /// </summary>
        public ProductEditionItem SelectedProduct {
            get
            {
                return _selectedProduct;
            }
            set
            {
                if (value != _selectedProduct) { 
                    _selectedProduct = value;
                    IsInstallChanged = false;
                    OnPropertyChanged(nameof(SelectedProduct));
                    OnPropertyChanged(nameof(SelectedProductGroup));
                    OnPropertyChanged(nameof(SelectedProductName));
                    OnPropertyChanged(nameof(ProductName));
                    OnPropertyChanged(nameof(IsInstalled));
                    OnPropertyChanged(nameof(InstallBtnText));
                    OnPropertyChanged(nameof(Loc));
                    OnPropertyChanged(nameof(IsInstalledCurrent));
                    OnPropertyChanged(nameof(IsInstalledOutdated));
                    OnPropertyChanged(nameof(IsDemoversion));
                    OnPropertyChanged(nameof(LogoutText));
                    OnPropertyChanged(nameof(SelectedPrograms));
                    OnPropertyChanged(nameof(SelectedLocales));
                }
            }
        }

        private void SelectedLocales_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectedLocales));
        }

        private void SelectedPrograms_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectedPrograms));
        }

        public string SelectedProductGroup => SelectedProduct?.ProductName ?? "";

        public string SelectedProductName => SelectedProduct?.DisplayName ?? "";

        public string ProductName => SelectedProductName;

        /// <summary>
        /// Each of these falls back to false when there is no edition.
        /// </summary>
        public bool IsDemoversion => (SelectedProduct?.IsDemoversion) ?? false;

        public bool IsInstalled => (SelectedProduct?.IsInstalled) ?? false;

        /// <summary>
        /// A pending licence-service update overrides the edition: IsInstalledCurrent becomes false
        /// and IsInstalledOutdated true, even when nothing is installed.
        /// </summary>
        public bool IsInstalledCurrent => IsInstalled && ((SelectedProduct?.IsInstalledCurrent) ?? false) && !NeedsServiceUpdate;

        public bool IsInstalledOutdated => (IsInstalled && ((SelectedProduct?.IsInstalledOutdated) ?? false)) || NeedsServiceUpdate;

        public bool HasPreviousVersion => (SelectedProduct?.HasPreviousVersion) ?? false;

        /// <summary>
        /// Builds a display summary. Each selected program ID is mapped to its name through the
        /// edition, and the names are sorted with the localization's case-insensitive comparer and
        /// joined with ", ". Example: IDs named "beta" and "Alpha" give "Alpha, beta". With no
        /// edition or no selection the result is empty.
        /// </summary>
        public string SelectedPrograms {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (SelectedProduct != null)
                {
                    List<string> progs = new List<string>();
                    foreach (string progId in SelectedProduct.SelectedPrograms)
                    {
                        string progName = SelectedProduct.GetProgramDefinition(progId).Name;
                        progs.Add(progName);
                    }
                    progs.Sort(Loc.ComparerCI);
                    foreach (string progName in progs)
                    {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(progName);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Works like SelectedPrograms, but the names come from Loc.GetLocaleName, so the text
        /// follows the current localization.
        /// </summary>
        public string SelectedLocales {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (SelectedProduct != null)
                {
                    List<string> locs = new List<string>();
                    foreach (string locId in SelectedProduct.SelectedLocales)
                    {
                        string locName = Loc.GetLocaleName(locId);
                        locs.Add(locName);
                    }
                    locs.Sort(Loc.ComparerCI);
                    foreach (string progName in locs)
                    {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(progName);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Created once in the constructor with this object. ShowConfigView fills it and
        /// CloseConfigView copies it back.
        /// </summary>
        public ConfigData UserConfigData { get; }

        /// <summary>
        /// Working copies for the feature dialog, cleared and refilled by CustomizeFeatures. The
        /// edition's own selection changes only when CloseFeatureCustomization saves.
        /// </summary>
        public ObservableCollection<ProgramItem>       SelectionPrograms { get; private set; } = new ObservableCollection<ProgramItem>();
        public ObservableCollection<LocaleItem>        SelectionLocales  { get; private set; } = new ObservableCollection<LocaleItem>();
        
        public AppLanguages AppLanguages => LoginData.AppLanguages;

        /// <summary>
        /// Null is allowed and is assigned for a moment during login handling, before a fallback is
        /// chosen; the same holds for the selected country.
        /// </summary>
        AppLanguage _selectedAppLanguage;
        
        public AppLanguage SelectedAppLanguage {
            get => _selectedAppLanguage;
            set
            {
                if (value != _selectedAppLanguage) {
                    _selectedAppLanguage = value;
                    OnPropertyChanged(nameof(SelectedAppLanguage));
                }                
            }
        }
        
        public TargetCountries TargetCountries => LoginData.TargetCountries;

        TargetCountry _selectedTargetCountry;

        public TargetCountry SelectedTargetCountry {
            get => _selectedTargetCountry;
            set
            {
                if (value != _selectedTargetCountry) {                    
                    _selectedTargetCountry = value;
                    OnPropertyChanged(nameof(SelectedTargetCountry));
                }
            }
        }


        /// <summary>
        /// Created in the constructor. StartInstall and StartOfflinePrepare set its language and
        /// country, and PerformInstall calls UpdateFile. After login, its Loaded flag and stored
        /// values decide the first language and country.
        /// </summary>
        readonly ProductFenvaTo FenvaTo;

        /// <summary>
        /// Order matters: the definition must be stored before the demo edition is built from it,
        /// and SelectedAppLanguage must be set before its Id is passed. The edition built here is a
        /// placeholder until the login state handler replaces it.
        /// </summary>
        internal InstallerData(LoginData loginData, ProductDefinition productDefinition)
        {
            Product_ProductDefinition = productDefinition;
            LoginData = loginData;
            LoginData.PropertyChanged += LoginData_PropertyChanged;
            LoginData.LoginStateChanged += LoginData_LoginStateChanged;
            SelectedAppLanguage = AppLanguages.English;
            SelectedTargetCountry = TargetCountries.OtherCountry;
            SelectedProduct = ProductEditionItem.CreateCurrentFullDemoversion(Product_ProductDefinition, null, Product_ProductDefinition.Version, SelectedAppLanguage.Id);
            UserConfigData = new ConfigData(this);
            FenvaTo = new ProductFenvaTo(Product_ProductDefinition.Name, 2025, null, null);
        }

        System.Windows.Window _mainWindow;

        internal void SetMainWindow(System.Windows.Window mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Closes only a window given through SetMainWindow; before that call it does nothing.
        /// </summary>
        public void CloseWindow()
        {
            _mainWindow?.Close();
        }

        /// <summary>
        /// Compares the service version LoginData reports with the version the support manifest
        /// offers for the x86 build. A negative comparison means the installed service is older and
        /// sets NeedsServiceUpdate. A missing manifest entry is compared as an empty string.
        /// </summary>
        private void UpdateNeedsServiceUpdate()
        {
            var licSvc = LoginData.Support_ProductManifest.GetProgramVersion("LicenseService", ProductArchitecture.X86) ?? "";
            var instSvc = LoginData.ElvaRioSvcVersion;
            NeedsServiceUpdate = VersionTools.CompareVersionStr(instSvc, licSvc) < 0;
        }

        /// <summary>
        /// Re-raises LoginData changes under this object's forwarding names, while a Loc change
        /// takes the full OnLocChanged path. Any other property name is ignored.
        /// </summary>
        private void LoginData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LoginData.IsLoggedIn)) OnPropertyChanged(nameof(IsLoggedIn));
            else if (e.PropertyName == nameof(LoginData.LicenseNumber)) OnPropertyChanged(nameof(LicenseNumber));
            else if (e.PropertyName == nameof(LoginData.CompanyName)) OnPropertyChanged(nameof(CompanyName));
            else if (e.PropertyName == nameof(LoginData.CompanyTypeStr)) OnPropertyChanged(nameof(CompanyTypeStr));
            else if (e.PropertyName == nameof(LoginData.Email)) OnPropertyChanged(nameof(Email));
            else if (e.PropertyName == nameof(LoginData.Loc)) OnLocChanged();
            else if (e.PropertyName == nameof(LoginData.AvailableProducts)) OnPropertyChanged(nameof(AvailableProducts));
            else if (e.PropertyName == nameof(LoginData.IsDemoversion))
              { 
                OnPropertyChanged(nameof(IsDemoversion));
              }
        }
        internal void Logout() => LoginData.Logout();


        bool _IsValidFeatureInput = false;
        public bool IsValidFeatureInput 
        {
            get => _IsValidFeatureInput; 
            set { 
            if (_IsValidFeatureInput != value) {
                _IsValidFeatureInput = value;
                OnPropertyChanged(nameof(IsValidFeatureInput));
            }
            } 
        }

        int _FeatureInputErrorId = 0;
        public int FeatureInputErrorId
        {
            get => _FeatureInputErrorId;
            set { 
                if (_FeatureInputErrorId != value) {
                    _FeatureInputErrorId = value;
                    OnPropertyChanged(nameof(FeatureInputErrorId));
                    OnPropertyChanged(nameof(FeatureInputError));
                }
            }
        }

        /// <summary>
        /// Maps the error id to text: 0 gives none, 1 gives no program selected, and any other
        /// value gives no locale selected.
        /// </summary>
        public string FeatureInputError
        {
            get => (FeatureInputErrorId == 0) ? "" : 
                   (FeatureInputErrorId == 1) ? Loc.ProductFeatures_Error_NoProgram :
                                                Loc.ProductFeatures_Error_NoHelp  ;
        }

        /// <summary>
        /// Checks that at least one program and at least one locale are ticked. A missing program
        /// takes precedence, so with both empty the id is 1; programs without locales give 2.
        /// Returns the same value written to IsValidFeatureInput.
        /// </summary>
        internal bool ValidateFeatureInput() {
            bool sprog  = false;
            bool sloc   = false;

            foreach (var prog in SelectionPrograms) {
                if (prog.IsSelected) {
                    sprog = true;
                    break;
                }
            }

            foreach (var prog in SelectionLocales) {
                if (prog.IsSelected) {
                    sloc = true;
                    break;
                }
            }


            IsValidFeatureInput = sprog && sloc;
            if (!sprog) {
                FeatureInputErrorId = 1;
            } else if (!sloc) {
                FeatureInputErrorId = 2;
            } else {
                FeatureInputErrorId = 0;
            }

            return _IsValidFeatureInput;
        }

        /// <summary>
        /// Only switches to the FenvaTo view; CloseFenvaToView returns to the product view.
        /// </summary>
        internal void CustomizeFenvaTo()
        {
            CurrentViewId = VIEW_FENVATO_VIEW;
        }

        /// <summary>
        /// Rebuilds both selection lists from the edition's definitions and ticks the items the
        /// saved features already select. Each list sorts selected items first, then by name,
        /// case-insensitively. The comparer negates CompareTo, so a selected item against an
        /// unselected one gives -1 and comes first. Example: unselected "Alpha", selected "beta"
        /// and selected "Gamma" sort as beta, Gamma, Alpha.
        /// </summary>
        internal void CustomizeFeatures()
        {
            SelectionPrograms.Clear();
            List<ProgramItem> programs = new List<ProgramItem>();
            foreach (var prog in SelectedProduct.GetProgramsDefition()) {
                prog.IsSelected = SelectedProduct.UserFeatures.IsProgramSelected(prog.Id);
                programs.Add(prog);
            }
            programs.Sort((a, b) => {
                    int result = -a.IsSelected.CompareTo(b.IsSelected);
                    if (result == 0) {
                        result = Loc.ComparerCI.Compare(a.Name, b.Name);
                    }
                    return result;
                });
            foreach (var prog in programs) {
                // Each tick change then re-runs ValidateFeatureInput, so the error text and the
                // valid flag follow the user's edits.
                prog.PropertyChanged += ProgramItem_PropertyChanged;
                SelectionPrograms.Add(prog);
            }
            OnPropertyChanged(nameof(SelectionPrograms));

            SelectionLocales.Clear();
            List<LocaleItem> locales = new List<LocaleItem>();
            foreach (var loc in SelectedProduct.GetLocalesDefinition()) {
                loc.IsSelected = SelectedProduct.UserFeatures.IsLocaleSelected(loc.Id);
                locales.Add(loc);
            }
            locales.Sort((a, b) => {
                    int result = -a.IsSelected.CompareTo(b.IsSelected);
                    if (result == 0) {
                        result = Loc.ComparerCI.Compare(a.Name, b.Name);
                    }
                    return result;
                });
            foreach (var loc in locales) {
                loc.PropertyChanged += LocaleItem_PropertyChanged;
                SelectionLocales.Add(loc);
            }
            OnPropertyChanged(nameof(SelectionLocales));

            // Validating once before the view opens shows the error for an empty saved selection
            // straight away.
            ValidateFeatureInput();

            CurrentViewId = VIEW_FEATURES_INFO;
        }

        private void LocaleItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ValidateFeatureInput();
        }

        private void ProgramItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ValidateFeatureInput();
        }

        /// <summary>
        /// On save, each program (with the edition's demo flag) and each locale is written back to
        /// UserFeatures. The selection is then marked changed, so InstallBtnText moves from Repair
        /// to Install. Without save, the edition keeps its previous selection and only the view
        /// changes.
        /// </summary>
        internal void CloseFeatureCustomization(bool save)
        {
            foreach (var prog in SelectionPrograms) {
                prog.PropertyChanged -= ProgramItem_PropertyChanged;       
            }
            if (save) {
                foreach (var prog in SelectionPrograms) {
                    SelectedProduct.UserFeatures.UpdateSelection(SelectedProduct.IsDemoversion, prog);
                }
                foreach (var loc in SelectionLocales) {
                    SelectedProduct.UserFeatures.UpdateSelection(loc);
                }
                IsInstallChanged = true;
                OnPropertyChanged(nameof(SelectedPrograms));
                OnPropertyChanged(nameof(SelectedLocales));
            }
            CurrentViewId = VIEW_PRODUCT_INFO;
        }

        /// <summary>
        /// async void: this try/catch is the only handler for its exceptions, and any throw ends on
        /// the result view with a message box showing the exception text.
        /// </summary>
        internal async void StartInstall()
        {
            try
            {
                // An outdated licence service is installed first, in service progress mode.
                // PerformServiceInstall returns 1 only on success; any other value stops the run
                // here, and the service error result is already set.
                if (NeedsServiceUpdate) {
                    // At first install license service
                    CurrentProgressValue = 0;
                    InstallResult = RESULT_SERVICE_SUCCESS;
                    ProgressMode = PROGRESS_SERVICE;
                    int serviceResult = await PerformServiceInstall();
                    if (serviceResult != 1) {
                        CurrentViewId = VIEW_RESULT_INFO;
                        return;
                    }
                }

                // Starts the product phase: the success value is stored again, and the mode reads
                // update when an edition is installed and install otherwise.
                CurrentProgressValue = 0;
                InstallResult = RESULT_SUCCESS;
                ProgressMode = (IsInstalled) ? PROGRESS_UPDATE : PROGRESS_INSTALL;
                var productManifest = CurrentProduct.ProductManifest;
                var prodDef = Product_ProductDefinition;
                // Three file sets are built. The product files follow the user's features,
                // architecture and application language. The conversion program's files come only
                // when the product has one, from a feature set forced to that single program. The
                // installer and the licence manager come from the support manifest.
                var files = new List<ProductFileBase>(productManifest.GetInstallFiles(
                    SelectedProduct.UserFeatures, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                    prodDef, SelectedAppLanguage));               
                List<ProductFileBase> cnvFiles;
                if (CurrentProduct.HasCNV) {
                    var cnvFtr = new UserSelectedFeatures(null);
                    cnvFtr.ForceProgramSelected("CNVGEO25");
                    cnvFiles = new List<ProductFileBase>(LoginData.Product_CNV_ProductManifest.GetInstallFiles(
                        cnvFtr, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                        null, SelectedAppLanguage));               
                } else {
                    cnvFiles = null;
                }
                var proxFtr = new UserSelectedFeatures(null);
                proxFtr.ForceProgramSelected("FineInstaller");
                proxFtr.ForceProgramSelected("FineLicenseManager");
                var proxFiles = new List<ProductFileBase>(LoginData.Support_ProductManifest.GetInstallFiles(
                    proxFtr, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                    null, SelectedAppLanguage));
                // Language and country go to FenvaTo here because PerformInstall writes its file
                // through UpdateFile.
                FenvaTo.UserLang = SelectedAppLanguage.Id;
                FenvaTo.UserCountry = SelectedTargetCountry.Id;

                // The work runs on a pool thread, and its exceptions come back through the await
                // into the catch below.
                await Task.Run(async () => {  
                    await PerformInstall(files, cnvFiles, proxFiles, productManifest);
                });
            }
            catch (Exception ex)
            {
                InstallResult = RESULT_ERROR;
                CurrentViewId = VIEW_RESULT_INFO;
                MessageBox.Show("Instalace kriticky selhala \n\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Passes empty lists for all file sets. PerformInstall then downloads nothing and deletes
        /// the installation. cnvFiles is non-null only when a conversion program is present, so its
        /// folders are handled too. async void: as in StartInstall, everything is wrapped and a
        /// failure ends on the result view.
        /// </summary>
        internal async void StartUninstall()
        {
            try
            {
                // Unlike StartInstall, no service step runs, and PerformInstall is awaited
                // directly rather than through Task.Run.
                CurrentProgressValue = 0;
                InstallResult = RESULT_SUCCESS;
                ProgressMode = PROGRESS_REMOVE;
                CurrentViewId = VIEW_PROGRESS_INFO;

                var productManifest = CurrentProduct.ProductManifest;
                var prodDef = Product_ProductDefinition;
                List<ProductFileBase> files = new List<ProductFileBase>();
                List<ProductFileBase> cnvFiles = CurrentProduct.HasCNV ? files : null;
                List<ProductFileBase> proxFiles = files;
                await PerformInstall(files, cnvFiles, proxFiles, productManifest);
            }
            catch (Exception ex)
            {
                InstallResult = RESULT_ERROR;
                CurrentViewId = VIEW_RESULT_INFO;
                MessageBox.Show("Instalace kriticky selhala \n\n" + ex.ToString());
            }
        }

        /// <summary>
        /// A running product holds the named mutex. One that exists but may not be opened by this
        /// user exists all the same.
        /// </summary>
        bool MutexExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try {
                // The handle only proves that the mutex exists and is disposed at once.
                if (!System.Threading.Mutex.TryOpenExisting(name, out var mutex)) return false;
                mutex.Dispose();
                return true;
            } catch (UnauthorizedAccessException) {
                return true;
            }
        }

        /// <summary>
        /// Installs when productFiles is non-empty and uninstalls when it is empty; most steps
        /// below branch on productFiles.Count. Order: wait for a running instance, size the
        /// progress scale, download and place files, then prune old version folders and repository
        /// files. After that it writes or deletes the uninstall entry, removes files and shortcuts
        /// this run did not produce, saves or deletes the manifest and feature selection, and ends
        /// on the result view.
        /// </summary>
        internal async Task PerformInstall(List<ProductFileBase> productFiles, List<ProductFileBase> cnvFiles, List<ProductFileBase> brirazoFiles,
            ProductsManifestBase productManifet)
        {
            // Fire-and-forget: usage statistics are sent on a pool thread that is never awaited,
            // so that task's outcome does not reach the install. The header is decrypted with the
            // Windows data-protection API for the current user, with LoginData.StartTime as extra
            // entropy, so it opens only for the same user and the same value.
            Task.Run(() => {
                if (LoginData.AuthHeader != null && LoginData.AuthHeader.Length > 0) {
                    var unprotectedData = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        LoginData.AuthHeader, Encoding.UTF8.GetBytes(LoginData.StartTime), DataProtectionScope.CurrentUser));
                    ElvaRioLicService.SendUsageStatistics(unprotectedData, 5000);
                }
            });
            // Named mutex held by a running product instance. The name is fixed in the code and
            // does not come from the selected product.
            string mutexname =  "Fine.ProductInstance.GEO5.v2025";
            UserCanceled = false;
            // While a running product instance holds the mutex, the message view waits until
            // it is closed or the user cancels.
            if (MutexExists(mutexname)) {
                // Polled every 200 ms instead of waited on, so RequestCancel can end the wait.
                CanCancel = true;
                CurrentViewId = VIEW_MESSAGE_DLG;
                while (true) {
                    await Task.Delay(200);
                    if  (UserCanceled) {
                        // Event was canceled by user
                        break;
                    }
                    if (!MutexExists(mutexname)) {
                        // Event finished with execution
                        break;
                    }
                }
            }
            // A cancel during the wait comes before any change on disk, so the run returns to the
            // feature view with the cancelled result.
            if (UserCanceled) {
                InstallResult = RESULT_CANCELED;
                CurrentViewId = VIEW_FEATURES_INFO;
                return;
            }

            TotalProgressValue = 100;
            CurrentProgressValue = 0;
            CanCancel = false;
            CurrentViewId = VIEW_PROGRESS_INFO;
            // A non-null conversion list means its folders are created and its files counted.
            bool hasCnv = (cnvFiles != null);

            Dictionary<string, bool> prodInstalledFiles = new Dictionary<string, bool>();
            Dictionary<string, bool> cnvInstalledFiles = new Dictionary<string, bool>();
            Dictionary<string, bool> shortcutFiles = new Dictionary<string, bool>();
            // Folder layout: shared support files go in Common. Each product lives under its
            // display name with a Repository and a Current folder, and the conversion program has
            // its own folder with the same pair. Shortcuts go in a start-menu folder named after
            // the product.
            string commonFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common");
            string productFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, SelectedProduct.DisplayName);
            string cnvFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "CNVGEO25");
            string repositoryFolder = Path.Combine(productFolder, "Repository");
            string finalTargetFolder = Path.Combine(productFolder, "Current");
            string cnvrepositoryFolder = Path.Combine(cnvFolder, "Repository");
            string cnvfinalTargetFolder = Path.Combine(cnvFolder, "Current");
            string shortcutFolder = Path.Combine(MachineInfo.Instance.UserStartMenu, SelectedProduct.DisplayName);
            string desktopFolder = MachineInfo.Instance.UserDesktop;
            // Lazy sequence over product, support and conversion files, in that order. It is
            // enumerated twice: once for sizing and once for downloading.
            IEnumerable<ProductFileBase> allFiles = productFiles.Concat(brirazoFiles);
            if (cnvFiles != null) {
                allFiles = allFiles.Concat(cnvFiles);
            }
            // The progress scale starts at 1 so it is never zero. It adds every file size, 10 per
            // existing file in Common, Current and Repository, 1000 per eight-character version
            // folder and 10 per existing shortcut, then 2 % more. Example: 1,000,000 bytes of
            // files plus 5 files in Common give 1,000,051; adding 1,000,051/50 = 20,001 gives
            // 1,020,052.
            long totalsize = 1;
            foreach (ProductFileBase file in allFiles) { 
                totalsize += file.Size;
            }
            DirectoryInfo dic = new DirectoryInfo(commonFolder);
            if (dic.Exists) {
                foreach (var item in dic.GetFiles("*", SearchOption.TopDirectoryOnly)) {
                    totalsize += 10L;
                }
            }
            DirectoryInfo dit = new DirectoryInfo(finalTargetFolder);
            if (dit.Exists) {
                foreach (var item in dit.GetFiles("*", SearchOption.TopDirectoryOnly)) { 
                    totalsize += 10L;
                }
            }
            DirectoryInfo dir = new DirectoryInfo(repositoryFolder);
            if (dir.Exists) {
                foreach (var item in dir.GetFiles("*", SearchOption.TopDirectoryOnly)) {
                    totalsize += 10L;
                }
            }
            DirectoryInfo dip = new DirectoryInfo(productFolder);
            if (dip.Exists) {
                // The length check keeps only folder names of exactly eight characters; the
                // pruning step below uses the same filter.
                foreach (var item in dip.GetDirectories("????????", SearchOption.TopDirectoryOnly)) {
                    if (item.Name.Length != 8) continue;
                    totalsize += 1000L;
                }
            }
            DirectoryInfo dis = new DirectoryInfo(shortcutFolder);
            if (dis.Exists) {
                foreach (var item in dis.GetFiles("*.lnk", SearchOption.TopDirectoryOnly)) {
                    totalsize += 10L;
                }
            }
            totalsize += totalsize / 50L;

            TotalProgressValue = totalsize;
            CurrentProgressValue = 0;
            UserCanceled = false;
            CanCancel = true;
            CurrentViewId = VIEW_PROGRESS_INFO;

            string fineInstallerPath = null;
            ProductFileBase productIconsFile = null;
            bool hasShortcut = false;
            // The install path is saved and this product's update info reset before anything is
            // downloaded or placed.
            MachineInfo.Instance.SaveInstallPath();
            MachineInfo.Instance.ResetUpdateInfo(this.SelectedProduct.DisplayName);
            // Folders are created and files downloaded only when installing; an uninstall goes
            // straight to the pruning steps.
            if (productFiles.Count > 0) {                
                Directory.CreateDirectory(commonFolder);
                Directory.CreateDirectory(repositoryFolder);
                Directory.CreateDirectory(finalTargetFolder);
                Directory.CreateDirectory(shortcutFolder);
                if (hasCnv) {
                    Directory.CreateDirectory(cnvrepositoryFolder);
                    Directory.CreateDirectory(cnvfinalTargetFolder);
                }
                FenvaTo.UpdateFile();

                // One WebClient serves every file. curtotal, the bytes of files already finished,
                // is passed to each file so its progress callback can report an overall position.
                using (WebClient client = new WebClient()) {
                    long curtotal = 0;
                    foreach (var file in allFiles) {
                        // Names are recorded per group for the later clean-up of Current. Add
                        // throws on a name already present in the same group, and that throw ends
                        // the run in the caller's catch.
                        if (file.IsCNVFile) {
                            cnvInstalledFiles.Add(file.Name, true);
                        } else {
                            prodInstalledFiles.Add(file.Name, true);
                        }
                        file.ProgressInfo += InstallFile_ProgressInfo;
                        // Support files go to Common, conversion files to the conversion Current
                        // folder, and all others to the product's Current. Only conversion files
                        // use their own repository; support files share the product's.
                        string fileTarget = (file.IsSupportFile) ? commonFolder
                            : (file.IsCNVFile) ? cnvfinalTargetFolder 
                            : finalTargetFolder;
                        string fileRepo = (file.IsCNVFile) ? cnvrepositoryFolder 
                            : repositoryFolder;
                        // Shown in KiB: 2,048,000 of 4,096,000 bytes reads "2000 / 4000".
                        ProgressInfo = $"{curtotal / 1024} / {totalsize/1024}";
                        bool result = await file.InstallFile(client, fileRepo, fileTarget, curtotal);
                        ProgressInfo = $"{curtotal / 1024} / {totalsize/1024}";
                        // A failed file marks the result as an error, but the loop continues with
                        // the next file.
                        if (!result) {
                            InstallResult = RESULT_ERROR;
                        }
                        curtotal += file.Size;
                        file.ProgressInfo -= InstallFile_ProgressInfo;
                        CurrentProgressValue = curtotal;
                        // Cancel is checked after the file's progress is counted, so the current
                        // file counts as done and later files are skipped.
                        if (UserCanceled) break;
                        if (file.IsCNVFile) {  // For now nothing to do for CNV files
                        } else if (file.IsSupportFile) {                            
                            // Each support executable gets a start-menu shortcut. The installer's
                            // shortcut carries update arguments with product name and version,
                            // plus a demo switch in demo mode, and its path is kept for the
                            // uninstall entry. The licence manager's shortcut gets a product
                            // switch built from the name without spaces and the version: name "Ab
                            // Cd", version 7 gives "/product=AbCd_7".
                            if (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                hasShortcut = true;
                                string fullName = Path.Combine(commonFolder, file.Name);
                                string args = null;
                                string loc_name;
                                if (file.Name.StartsWith("FineInstaller", StringComparison.OrdinalIgnoreCase)) {
                                    args = $"-update {SelectedProduct.ProductName} {SelectedProduct.ProductVersion}";
                                    if (IsDemoversion) args += " -demo " + SelectedProduct.ProductName;
                                    fineInstallerPath = fullName;
                                    loc_name = TextBlockHelper.EvaluateString(this, Loc.Shortcut_ProductUpdate);
                                } else if (file.Name.StartsWith("FineLic", StringComparison.OrdinalIgnoreCase)) {
                                    args = $"/product={SelectedProduct.ProductName.Replace(" ", "")}_{SelectedProduct.ProductVersion}";
                                    loc_name = TextBlockHelper.EvaluateString(this, Loc.Shortcut_LicenseManager);
                                } else {
                                    if (!MachineInfo.Instance.IsDevMachine) break;
                                    throw new Exception("Unknown file in install?");
                                }
                                // Only the file name is kept; it shields this shortcut from the
                                // removal of stale shortcuts below.
                                string sname = CreateShortcut(shortcutFolder, fullName, loc_name, fullName, 0, args);
                                sname = Path.GetFileName(sname);
                                shortcutFiles[sname] = true;
                                // A fixed-named internet shortcut is removed from the folder, and
                                // any failure, its absence included, is ignored.
                                try {
                                    File.Delete(Path.Combine(shortcutFolder, "Licenční služba.url"));
                                } catch { }
                            }
                        } else { 
                            // The product icons file is remembered for the uninstall entry's icon
                            // and for the desktop shortcut.
                            if (file.Name.StartsWith("ProductIcons_", StringComparison.OrdinalIgnoreCase)) {
                                productIconsFile = file;
                            }
                            // Files with a program name get a start-menu shortcut under that name.
                            if (!string.IsNullOrEmpty(file.ProgramName)) {
                                hasShortcut = true;
                                string fullName = Path.Combine(finalTargetFolder, file.Name);
                                string sname = CreateShortcut(shortcutFolder, fullName, file.ProgramName, fullName, 0, null);
                                sname = Path.GetFileName(sname);
                                shortcutFiles[sname] = true;
                            }
                            // For an executable, the program is looked up by the name without its
                            // last four characters, so "Tool.exe" looks up "Tool". Each file type
                            // of that program is associated with the executable, using icon index
                            // 1.
                            if (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { 
                                var prog = productManifet.GetProgram(file.Name.Substring(0, file.Name.Length - 4));
                                if (prog != null) {
                                    string fullName = Path.Combine(finalTargetFolder, file.Name);
                                    foreach (string ext in prog.FileTypes) {
                                        string desc = prog.GetLocalizedFileTypeName(SelectedAppLanguage.Id);
                                        CreateFileTypeAssociation(ext, desc, fullName, 1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // An eight-character folder that the features do not know as a version is pruned. Its
            // manifest-known files are deleted and its manifest removed. A non-recursive delete
            // follows; it leaves the folder when anything else remains, and that failure is
            // ignored. GetDirectories throws if the product folder does not exist; on install it
            // was created above.
            if (!UserCanceled) { 
                // Delete obsolete files
                foreach (var item in dip.GetDirectories("????????", SearchOption.TopDirectoryOnly)) {
                    if (item.Name.Length != 8) continue;
                    if (!SelectedProduct.UserFeatures.IsKnownVersion(item.Name)) {
                        if (productManifet.Exists(item.FullName)) {
                            foreach (var file in item.GetFiles("*", SearchOption.TopDirectoryOnly)) {
                                if (productManifet.IsKnownFile(file.Name)) { 
                                    FileUtil.DeleteRealSafe(file);
                                }
                            }
                            productManifet.Delete(item.FullName);
                        }
                        try {
                            item.Delete(false);
                        } catch {

                        }
                    }
                }
            }
            if (!UserCanceled) { 
                // Repository clean-up considers only names of exactly 64 characters without a dot.
                // Such a file is deleted when the manifest does not know its hash, and always on
                // uninstall.
                foreach (var file in dir.GetFiles("*", SearchOption.TopDirectoryOnly)) {
                    if (file.Name.Length != 64) continue;
                    if (file.Name.IndexOf('.') >= 0) continue;
                    if (!productManifet.IsKnownHash(file.Name) || productFiles.Count == 0) {
                        FileUtil.DeleteRealSafe(file);
                    }
                }
            }
            if (UserCanceled) { 
                InstallResult = RESULT_CANCELED;
            }
            if (!UserCanceled) {
                // Writes the per-user Add/Remove Programs entry; uninstall deletes it. The uninstall
                // command is only set when the installer executable was installed in this run.
                string keyName = $"Fine.{SelectedProduct.ProductGroup}.{SelectedProduct.ProductVersion}";
                string iconFile = null;
                if (productIconsFile != null) {
                    iconFile = Path.Combine(finalTargetFolder, productIconsFile.Name);
                }
                // The per-user Uninstall key is opened for writing. On uninstall the product's
                // subkey is deleted; the false argument means a missing subkey raises no error.
                // DisplayIcon is written only when an icons file was installed.
                using (var mainKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true)) {
                    if (productFiles.Count == 0) {
                        mainKey.DeleteSubKeyTree(keyName, false);
                    } else {
                        using (RegistryKey key = mainKey.CreateSubKey(keyName, true)) {
                            if (!string.IsNullOrEmpty(iconFile)) {
                                key.SetValue("DisplayIcon", iconFile);
                            }
                            key.SetValue("DisplayName", SelectedProduct.DisplayName);
                            key.SetValue("DisplayVersion", $"{SelectedProduct.ProductVersion}");
                            key.SetValue("HelpLink", "http://www.vendor.example/help/");
                            key.SetValue("InstallLocation", productFolder);
                            key.SetValue("Publisher", "Example Software Ltd.");
                            if (!string.IsNullOrEmpty(fineInstallerPath)) {
                                key.SetValue("UninstallString", $"\"{fineInstallerPath}\" -remove {SelectedProduct.ProductName} {SelectedProduct.ProductVersion}");
                            }
                            key.SetValue("UrlInfoAbout", "http://www.vendor.example/");
                            key.SetValue("UrlUpdateInfo", "http://www.vendor.example/update/");
                        }
                    }
                }
            }

            if (!UserCanceled) { 
                // The desktop shortcut points at the start-menu folder itself rather than a
                // program, and uses the product icons when present. When this run made no
                // shortcut, a leftover desktop shortcut with the product's name is deleted.
                int iconId = 0;
                string iconFile = null;
                if (productIconsFile != null) { 
                    iconFile = Path.Combine(finalTargetFolder, productIconsFile.Name);
                }
                if (hasShortcut) {
                    CreateShortcut(desktopFolder, shortcutFolder, SelectedProduct.DisplayName, iconFile, iconId, null);
                } else {
                    string sfile = Path.Combine(desktopFolder, SelectedProduct.DisplayName + ".lnk");
                    var sfi = new FileInfo(sfile);
                    if (sfi.Exists) {
                        sfi.Delete();
                    }
                }

                // Files in Current that this run did not install are deleted only if the manifest
                // knows them, so other files survive. Each deletion adds 8 to progress against the
                // 10 estimated per file.
                if (Directory.Exists(finalTargetFolder)) {
                    // Remove old files
                    foreach (string file in Directory.GetFiles(finalTargetFolder, "*", SearchOption.TopDirectoryOnly)) {
                        string name = Path.GetFileName(file);
                        if (!prodInstalledFiles.ContainsKey(name)) {
                            if (productManifet.IsKnownFile(name)) {
                                File.Delete(file);
                                CurrentProgressValue += 8;
                            }
                        }
                    }
                }

                // Saving the manifest and the new version records the product as installed; on
                // uninstall both are removed.
                if (productFiles.Count > 0) {
                    productManifet.Save(finalTargetFolder);
                    SelectedProduct.UserFeatures.SetNewVersion(SelectedProduct.CurrentManifestVersion);
                } else {
                    productManifet.Delete(finalTargetFolder);
                    SelectedProduct.UserFeatures.SetNewVersion(null);
                }
            } else { 
                // A cancelled install keeps the previous manifest, while a cancelled uninstall
                // still removes it.
                if (productFiles.Count > 0) {
                } else {
                    productManifet.Delete(finalTargetFolder);
                }
            }

            // Runs even after a cancel: the feature selection is saved, or removed on uninstall,
            // and the edition re-reads its installed status.
            if (productFiles.Count > 0) {
                SelectedProduct.UserFeatures.SaveSelectedFeatures(productFolder);
            } else {
                SelectedProduct.UserFeatures.Uninstall(productFolder);
            }
            SelectedProduct.UpdateInstalledStatus();

            // Shortcuts not produced by this run are deleted, so on uninstall every .lnk in the
            // folder goes.
            if (Directory.Exists(shortcutFolder)) {
                // Remove old shortcut files
                foreach (string file in Directory.GetFiles(shortcutFolder, "*.lnk", SearchOption.TopDirectoryOnly)) {
                    string name = Path.GetFileName(file);
                    if (!shortcutFiles.ContainsKey(name)) {
                        File.Delete(file);
                        CurrentProgressValue += 8;
                    }
                }
            }
            // On uninstall each folder is deleted only if empty, and failures are ignored. If
            // Repository cannot be removed, the product folder is not attempted.
            if (productFiles.Count == 0) {
                try {
                    Directory.Delete(finalTargetFolder, false);
                } catch { }
                try {
                    Directory.Delete(repositoryFolder, false);
                    Directory.Delete(productFolder, false);
                } catch { }

            }
            // The shortcut folder is removed, if empty, when this run made no shortcut.
            if (!hasShortcut) {
                try {
                    Directory.Delete(shortcutFolder, false);
                } catch { }
            }
            CurrentViewId = VIEW_RESULT_INFO;
        }

        /// <summary>
        /// Registers a per-user file type. The ProgID is built from product group, version and
        /// extension, so different versions keep separate entries: group "Grp", version 7, ext
        /// "abc" gives "Grp.7.Document.abc". The ProgID gets the description, the icon
        /// "target",icon and an open command passing the document as "%1". The ".abc" key gets the
        /// ProgID as its default and under OpenWithProgids. ext is passed without its dot. Always
        /// returns true.
        /// </summary>
        private bool CreateFileTypeAssociation(string ext, string desc, string target, int icon)
        {
            string filetypename = $"{SelectedProduct.ProductGroup}.{SelectedProduct.ProductVersion}.Document.{ext}";
            using (var classes = Registry.CurrentUser.OpenSubKey("Software\\Classes", true))
            {
                using (var filetype = classes.CreateSubKey(filetypename, true))
                {
                    filetype.SetValue(null, desc);
                    using (var deficon = filetype.CreateSubKey("DefaultIcon", true))
                    {
                        deficon.SetValue(null, $"\"{target}\",{icon}");
                    }
                    using (var shell = filetype.CreateSubKey("shell", true))
                    {
                        using (var open = shell.CreateSubKey("open", true))
                        {
                            using (var command = open.CreateSubKey("command", true))
                            {
                                command.SetValue(null, "\"" + target + "\" \"%1\"");
                            }
                        }
                    }
                }
                using (var fileext = classes.CreateSubKey("." + ext, true))
                {
                    fileext.SetValue(null, filetypename);
                    using (var withprogids = fileext.CreateSubKey("OpenWithProgids", true))
                    {
                        withprogids.SetValue(filetypename, "");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a .lnk through the Windows shell link COM object and saves it through
        /// IPersistFile as name + ".lnk" in the folder. Icon and arguments are set only when given.
        /// Returns the full path of the saved file.
        /// </summary>
        private string CreateShortcut(string shortcutFolder, string target, string name, string iconFile, int iconId, string args)
        {
            var link = (NativeMethods.IShellLink) new NativeMethods.ShellLink();
            string filename = Path.Combine(shortcutFolder, name + ".lnk");
            link.SetDescription(name);
            link.SetPath(target);
            if (!string.IsNullOrEmpty(iconFile)) {
                link.SetIconLocation(iconFile, iconId);
            }
            if (!string.IsNullOrEmpty(args)) {
                link.SetArguments(args);
            }
            var file = (IPersistFile) link;
            file.Save(filename, false);
            return filename;
        }

        /// <summary>
        /// Callback from a file transfer. totalcurpos is already an overall position, because the
        /// caller passed its running total, so it goes straight to the progress value. Setting
        /// cancel asks the file to stop its transfer once the user has cancelled.
        /// </summary>
        private void InstallFile_ProgressInfo(ProductFileBase sender, long curpos, long totalsize, long totalcurpos, ref bool cancel)
        {
            ProgressInfo = $"{totalcurpos / 1024} / {TotalProgressValue/1024}";
            CurrentProgressValue = totalcurpos;
            if (UserCanceled) cancel = true;
        }

        /// <summary>
        /// Disables the cancel command first so a cancel cannot be requested twice, then sets the
        /// flag the loops poll. No work is stopped here directly.
        /// </summary>
        internal void RequestCancel()
        {
            CanCancel = false;
            UserCanceled = true;
        }

        /// <summary>
        /// Copies install path, architecture and product name into the config model before showing
        /// it; CloseConfigView writes back only the first two.
        /// </summary>
        internal void ShowConfigView()
        {
            UserConfigData.InstallLocation = MachineInfo.Instance.UserInstallPath;
            UserConfigData.Architecture = SelectedProduct.UserFeatures.UserSelectedArchitecture;
            UserConfigData.ProductName = SelectedProductName;
            CurrentViewId = VIEW_CONFIG_VIEW;
        }

        internal void CloseConfigView(bool save)
        {
            // Without save the edited values are dropped; the next ShowConfigView refills them
            // from current state.
            if (save) {
                MachineInfo.Instance.UserInstallPath = UserConfigData.InstallLocation;
                SelectedProduct.UserFeatures.UserSelectedArchitecture = UserConfigData.Architecture;
            }
            CurrentViewId = VIEW_PRODUCT_INFO;
        }

        internal void CloseFenvaToView(bool save)
        {
            if (save) {
            }
            // The save flag has no effect. Outside offline mode, the edition's primary-language
            // defaults follow the chosen application language, which can change the selected
            // locales, so SelectedLocales is re-raised.
            if (!IsOffline) {
                SelectedProduct.UserFeatures.UpdatePrimaryLanguageDefaults(SelectedAppLanguage.Id);
            }
            OnPropertyChanged(nameof(SelectedLocales));
            CurrentViewId = VIEW_PRODUCT_INFO;
        }

        internal async void StartServiceInstall()
        {
            CurrentProgressValue = 0;
            InstallResult = RESULT_SERVICE_SUCCESS;
            ProgressMode = PROGRESS_SERVICE;
            // The return code is not used here because PerformServiceInstall has already set
            // InstallResult.
            await PerformServiceInstall();
            CurrentViewId = VIEW_RESULT_INFO;
        }

        /// <summary>
        /// This executable, to be started elevated and hidden as the licence-service helper that
        /// the arguments name.
        /// </summary>
        private static System.Diagnostics.Process CreateElevatedHelper(string arguments)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // Element zero of this process's command line is the program to start. The "runas"
            // verb with shell execute requests elevation, so starting can fail if the user
            // declines.
            p.StartInfo.FileName = Environment.GetCommandLineArgs()[0];
            p.StartInfo.Arguments = arguments;
            p.StartInfo.Verb = "runas";
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.ErrorDialog = false;
            p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            return p;
        }

        /// <summary>
        /// A copy of this executable, started elevated with /FLS_REMOVE, removes the service and
        /// reports success with exit code 1. The paths are the ones PerformServiceInstall uses,
        /// for when the registered service executable cannot be found.
        /// </summary>
        internal async void StartServiceUninstall()
        {
            CurrentProgressValue = 0;
            InstallResult = RESULT_SERVICE_SUCCESS;
            ProgressMode = PROGRESS_SERVICE;
            CurrentViewId = VIEW_PROGRESS_INFO;

            var ftr = new UserSelectedFeatures(null);
            ftr.ForceProgramSelected("LicenseService");
            // The service file name is taken from the last install file of the licence-service
            // feature; when there is none, the service's own name is used.
            string srvitemName = LoginData.Support_ProductManifest.GetInstallFiles(
                ftr, SelectedProduct.UserFeatures.UserSelectedArchitecture, null, SelectedAppLanguage).LastOrDefault()?.Name ?? ElvaRioLicService.ServiceName;
            string srvSource = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common", srvitemName);
            string srvTarget = Path.Combine(MachineInfo.Instance.LicenseInstallPath, Path.ChangeExtension(srvitemName, ".exe"));
            // -1000 remains when the helper cannot be started or waited on, for example when
            // elevation is declined, and then counts as failure.
            int exitCode = -1000;
            using (var p = CreateElevatedHelper($"/FLS_REMOVE \"{srvSource}\" \"{srvTarget}\"")) {
                try {
                    p.Start();
                    // WaitForExit blocks, so it runs on a pool thread and the caller stays
                    // responsive.
                    await Task.Run(() => p.WaitForExit());
                    exitCode = p.ExitCode;
                } catch (Exception) {
                }
            }

            // The installed version is queried again whether or not removal succeeded, so
            // NeedsServiceUpdate matches the machine afterwards.
            await LoginData.TestElvaRioServiceVersion();
            UpdateNeedsServiceUpdate();
            InstallResult = (exitCode == 1) ? RESULT_SERVICE_SUCCESS : RESULT_SERVICE_ERROR;
            CurrentViewId = VIEW_RESULT_INFO;
        }


        /// <summary>
        /// Installs the licence service in two halves of one progress scale. The first half
        /// downloads its files into the user's Common folder. The second is a timed wait while an
        /// elevated copy of this executable installs the service. The helper receives the pipe name
        /// and both allowed folders on its command line; the real paths arrive later over the pipe
        /// and are checked against those folders. Returns 1 on success, otherwise the helper's exit
        /// code or -1000.
        /// </summary>
        internal async Task<int> PerformServiceInstall()
        {
            // A temporary scale used until the file sizes are known.
            TotalProgressValue = 40000000;
            UserCanceled = false;
            CanCancel = false;
            CurrentViewId = VIEW_PROGRESS_INFO;
            Guid g = Guid.NewGuid();
            // A new GUID makes the pipe name unique to this run, and the same GUID goes to the
            // helper.
            var pipeServer = new System.IO.Pipes.NamedPipeServerStream($"Brirazo_{g}", System.IO.Pipes.PipeDirection.InOut);
            var pipe = new StreamString(pipeServer);

            string userFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common");
            string machFolder = MachineInfo.Instance.LicenseInstallPath;
            System.Diagnostics.Process p = CreateElevatedHelper($"/FLS_INSTALL \"{g}\" \"{userFolder}\" \"{machFolder}\"");
            bool result = false; 
            int? exitCode= null;

            try {
                p.Start();

                var ftr = new UserSelectedFeatures(null);
                ftr.ForceProgramSelected("LicenseService");
                var files = new List<ProductFileBase>(LoginData.Support_ProductManifest.GetInstallFiles(
                    ftr, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                    null, SelectedAppLanguage));               

                string targetFolder = userFolder;
                string srvitemName = null;

                // The scale is twice the download size: bytes fill the first half and elapsed time
                // the second.
                long totalsize = 1;
                foreach (ProductFileBase file in files) { 
                    totalsize += file.Size;
                }
                TotalProgressValue = 2 * totalsize;

                MachineInfo.Instance.SaveInstallPath();
                if (files.Count > 0) {                
                    Directory.CreateDirectory(targetFolder);

                    using (WebClient client = new WebClient()) {
                        long curtotal = 0;
                        foreach (var file in files) { 
                            file.ProgressInfo += InstallFile_ProgressInfo;
                            // Service files use no repository. srvitemName ends up as the last
                            // file that installed successfully.
                            bool fresult = await file.InstallFile(client, null, targetFolder, curtotal);
                            if (!fresult) {
                                InstallResult = RESULT_ERROR;
                            } else { 
                                srvitemName = file.Name;
                            }
                            curtotal += file.Size;
                            file.ProgressInfo -= InstallFile_ProgressInfo;
                            CurrentProgressValue = curtotal;
                            if (UserCanceled) break;
                        }
                    }
                }
                if (UserCanceled) { 
                    InstallResult = RESULT_CANCELED;
                }

                // The service step needs four things: no cancel, at least one file, no failed file
                // (InstallResult still holds the service success value set by the caller), and a
                // known file name. Otherwise the helper is told to exit.
                if (!UserCanceled && (files.Count > 0) && InstallResult == RESULT_SERVICE_SUCCESS && (!string.IsNullOrEmpty(srvitemName))) {
                    long curtotal = CurrentProgressValue;
                    const long TOTAL_SECONDS = 180;
                    const long TOTAL_SECONDS_PROGRESS = 95;
                    // Time-based progress spreads 95 % of the download size over 180 s, in tenths
                    // of a second. Example: totalsize 10,000,001 gives 9,500,000, and 9,500,000 /
                    // 1800 = 5,277 per 100 ms, so after 180 s the bar stands near 95 % of the
                    // second half. Sizes below 1,895 bytes give 0, and the bar stays still.
                    long totalSecondsProgress = TOTAL_SECONDS_PROGRESS * totalsize / 100;
                    int progressPerTenth = (int) (totalSecondsProgress / (TOTAL_SECONDS * 10));
                    int runSeconds = 0;
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    CanCancel = false;

                    // Waits up to 20 s for the elevated helper to connect, moving the bar every
                    // 100 ms; the loop ends as soon as the connection completes.
                    var tPipeConnect = pipeServer.WaitForConnectionAsync();
                    while (runSeconds < 20) {
                        await Task.Delay(100);
                        long elmilis = stopwatch.ElapsedMilliseconds;
                        runSeconds = (int) (elmilis/1000L);
                        CurrentProgressValue = curtotal + (int) (elmilis / 100 * progressPerTenth);
                        if (tPipeConnect.IsCompleted) break;
                    }
                    // The helper receives "run", the downloaded file in Common and a target in the
                    // machine licence folder with the extension changed to .exe.
                    string srvPath = Path.Combine(machFolder, Path.ChangeExtension(srvitemName, ".exe"));
                    await pipe.WriteStringAsync("run");
                    await pipe.WriteStringAsync(Path.Combine(userFolder, srvitemName));
                    await pipe.WriteStringAsync(srvPath);
                   
                    // Then waits, up to 180 s on the same stopwatch, for the helper to exit. Only
                    // exit code 1 counts as success, and a helper still running at the limit
                    // counts as failed.
                    while (runSeconds < TOTAL_SECONDS) {
                        await Task.Delay(100);
                        long elmilis = stopwatch.ElapsedMilliseconds;
                        runSeconds = (int) (elmilis/1000L);
                        CurrentProgressValue = curtotal + (int) (elmilis / 100 * progressPerTenth);
                        if (p.HasExited) break;
                    }
                    if (p.HasExited) {
                        result = (p.ExitCode == 1);
                        exitCode = p.ExitCode;
                    } else {
                        result = false;
                    }
                } else {
                    // The helper has started; it is told to exit once it has connected, unless it
                    // ended first.
                    var tPipeConnect = pipeServer.WaitForConnectionAsync();
                    while (!tPipeConnect.IsCompleted && !p.HasExited) await Task.Delay(100);
                    await pipe.WriteStringAsync("exit");
                }

            }
            catch (Exception ) {

            } finally {
                // Disposed on every path; disposing the Process object does not end the helper
                // process.
                p.Dispose();
                pipeServer.Dispose();
            }

            // Success needs both exit code 1 and a service that now reports a version.
            // NeedsServiceUpdate is recomputed either way.
            string instVer = await LoginData.TestElvaRioServiceVersion();
            UpdateNeedsServiceUpdate();
            if (result && !string.IsNullOrEmpty(instVer)) {
                InstallResult = RESULT_SERVICE_SUCCESS;
                return 1;
            }
            InstallResult = RESULT_SERVICE_ERROR;
            return exitCode ?? -1000;
        }

        /// <summary>
        /// Entry point of the elevated helper. It reads commands until "run" completes, "exit"
        /// arrives, or the pipe gives an empty string. Return codes: 1 success, -2 empty command,
        /// -3 source outside sourcePath, -4 target outside targetPath, -7 service never answered,
        /// DoInstallService's negative code when the install fails, -1 exception.
        /// </summary>
        internal static int ServiceInstallClient(string pipeGuid, string sourcePath, string targetPath) {
            // Runs in the elevated helper. It connects to the local pipe whose name is built from
            // the GUID on its command line, the same name the installer created.
            var pipeClient = new System.IO.Pipes.NamedPipeClientStream(".", $"Brirazo_{pipeGuid}", System.IO.Pipes.PipeDirection.InOut);

            pipeClient.Connect();
            var pipeServer = new StreamString(pipeClient);

            try {
                while (true) {
                    string cmd = pipeServer.ReadString();
                    if (cmd == "run") {
                        string srvSource = pipeServer.ReadString();
                        string srvTarget = pipeServer.ReadString();
                        // Both received paths must lie under the folders given on the command
                        // line, so a path sent over the pipe cannot point anywhere else.
                        if (!IsInsideFolder(srvSource, sourcePath)) {
                            // Prisel neplatny zdroj
                            return -3;
                        }
                        if (!IsInsideFolder(srvTarget, targetPath)) {
                            // Prisel neplatny cil
                            return -4;
                        }
                        int res = ElvaRioLicService.DoInstallService(srvSource, srvTarget);
                        if (res == 1) {
                            // After a successful install, the service is asked for its version up
                            // to five times, each call with the argument 1000; the first answer
                            // returns success.
                            for (int i = 0; i < 5; i++) {
                                string instVer = ElvaRioLicService.GetApiServiceVersionSync(1000);
                                if (instVer != null) {
                                    return res;
                                }
                            }
                            return -7;
                        }
                        return res;
                    } else if (cmd == "exit") {
                        MessageBox.Show("exit");
                        return 0;
                    } else if (string.IsNullOrEmpty(cmd)) {
                        return -2;
                    } else {
                        // An unknown command is shown in a message box, and the loop reads the
                        // next one.
                        MessageBox.Show("???" + cmd);
                    }
                }
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Normalizes both paths and checks a case-insensitive prefix against the folder plus one
        /// separator. Example: folder "C:\A\Common" becomes "C:\A\Common\". "C:\A\Common\s.exe" is
        /// inside; "C:\A\CommonX\s.exe" is not, because of the separator; "C:\A\Common\..\s.exe"
        /// normalizes to "C:\A\s.exe" and is not. An empty folder means the current directory, and
        /// an empty path is never inside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string baseFolder = string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : Path.GetFullPath(folder);
            baseFolder = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Runs after each login state change and sets up the whole product view: tab, service
        /// flag, language and country, and the editions of all available products. It ends on the
        /// product view.
        /// </summary>
        private async void LoginData_LoginStateChanged(object sender, EventArgs e)
        {
            // Main selection
            switch(LoginData.MainProduct)
            {
                case ProductGroup.GEO5:
                    ProductTab = VIEWTAB_GEO5;
                    break;
                case ProductGroup.FINEC:
                    ProductTab = VIEWTAB_FINEC;
                    break;
                case ProductGroup.TRUSS4:
                    ProductTab = VIEWTAB_TRUSS4;
                    break;
                default:
                    ProductTab = VIEWTAB_GEO5;
                    break;
            }

            UpdateNeedsServiceUpdate();

            // Locales selection
            if (FenvaTo.Loaded) { 
                SelectedAppLanguage = AppLanguages.GetAppLang_FineCode(FenvaTo.OldIniLang);
                SelectedTargetCountry = TargetCountries.GetCountry_FineCode(FenvaTo.OldIniCountry);
            } else {
                SelectedAppLanguage = null;
                SelectedTargetCountry = null;
            }
            if (SelectedAppLanguage == null) {
                SelectedAppLanguage = LoginData.UserLanguage;
            }
            if (SelectedAppLanguage == null) {
                SelectedAppLanguage = LoginData.ComputerLanguage;
            }
            if (SelectedAppLanguage == null) {
                SelectedAppLanguage = LoginData.AppLanguages.English;
            }
            if (SelectedTargetCountry == null) {
                SelectedTargetCountry = LoginData.UserCountry;
            }
            if (SelectedTargetCountry == null) {
                SelectedTargetCountry = LoginData.ComputerCountry;
            }
            if (SelectedTargetCountry == null) {
                SelectedTargetCountry = LoginData.TargetCountries.OtherCountry;
            }

            // Product version selection
            OnPropertyChanged(nameof(IsOffline));
            // An offline package carries one product. Its edition is built from the offline data
            // and it becomes current, which needs at least one entry in AvailableProducts.
            if (IsOffline) {
                LoginData.AvailableProducts[0].ProductEdition = ProductEditionItem.CreateOffline(LoginData.Offline, SelectedAppLanguage.Id);
                CurrentProduct = LoginData.AvailableProducts[0];
            } else {
                // Every available product gets a new edition in the chosen application language: a
                // full one when licensed, a demo one otherwise.
                if (!LoginData.IsDemoversion)
                {
                    foreach (var pr in LoginData.AvailableProducts) {
                        pr.ProductEdition = ProductEditionItem.CreateBrirazoItem(
                            Product_ProductDefinition, pr.ProductManifest.Version, pr.Version, 
                            LoginData.NewPrograms, SelectedAppLanguage.Id);
                    }
                } else {                    
                    foreach (var pr in LoginData.AvailableProducts) {
                        pr.ProductEdition = ProductEditionItem.CreateCurrentFullDemoversion(
                            Product_ProductDefinition, pr.ProductManifest.Version, pr.Version, 
                            SelectedAppLanguage.Id);
                    }
                }
                // A positive product version from the command line overrides the purchased one.
                // Version 2025 selects the first entry; any other selects the last.
                int loadVersion = LoginData.PurchasedProductVersion;
                if (LoginData.CmdProductVersion > 0) loadVersion = LoginData.CmdProductVersion;
                if (loadVersion == 2025) CurrentProduct = LoginData.AvailableProducts[0];
                else CurrentProduct = LoginData.AvailableProducts[LoginData.AvailableProducts.Count - 1];
                // Assigned explicitly because CurrentProduct's setter does nothing when the same
                // product object is chosen again, although its ProductEdition was just replaced.
                SelectedProduct = CurrentProduct.ProductEdition;
                // Applies to all but one main product group, when the first entry was loaded but
                // the newer version was purchased. After a short delay, the user is asked on a
                // pool thread whether to switch to the last product. A Yes switches through the UI
                // dispatcher, because these setters notify bindings.
                if ((LoginData.MainProduct !=  ProductGroup.TRUSS4) && 
                    (loadVersion == 2025) && 
                    (LoginData.PurchasedProductVersion == 2026)) 
                { 
                    Task.Delay(1).ContinueWith((_) => {
                        var newProd = LoginData.AvailableProducts[LoginData.AvailableProducts.Count - 1];
                        string msg = Loc.UpgradeQuestion.Replace(":PRODUCT_NAME:", newProd.DisplayName);
                        if (MessageBox.Show(msg, Loc.WindowTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => {
                                CurrentProduct = newProd;
                                SelectedProduct = CurrentProduct.ProductEdition;
                            }));
                        }
                    });
                }
            }
            CurrentViewId = VIEW_PRODUCT_INFO;
        }
        internal void SetLocalization(string lang)
        {
            LoginData.SetLocalization(lang);
        }

        /// <summary>
        /// Asks for a target file first, and a cancelled dialog returns before any state changes.
        /// The suggested name holds the product name with spaces replaced by underscores, the
        /// version, and today's year, month and day, with month and day in two digits.
        /// </summary>
        internal async void StartOfflinePrepare()
        {
            var nn = DateTime.Now;
            string fileName = $"FineInstaller_{CurrentProduct.ProductManifest.ProductName.Replace(' ', '_')}_{CurrentProduct.ProductManifest.ProductVersion}_Offline_{nn.Year}_{nn.Month:D2}_{nn.Day:D2}.exe";
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Filter = "Installation package (*.exe)|*.exe";
                dialog.DefaultExt = "exe";
                dialog.FileName = fileName;
                var result = dialog.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK) return;
                fileName = dialog.FileName;
            }
            try
            {
                CurrentProgressValue = 0;
                InstallResult = RESULT_OFFLINE_SUCCESS;
                ProgressMode = PROGRESS_OFFLINE;

                // The creator is disposed only after PerformOffline finishes, because the await
                // happens inside the using block. Unlike StartInstall, the support files here
                // include the licence service.
                using (OfflinePackageCreator offline = new OfflinePackageCreator(fileName)) {
                    offline.AddSupportManifest(LoginData.Support_ProductManifest);
                    offline.AddProductManifest(CurrentProduct.ProductManifest);
                    offline.AddUserSelectedFeatures(SelectedProduct.UserFeatures);

                    var productManifest = CurrentProduct.ProductManifest;
                    var prodDef = Product_ProductDefinition;
                    var files = new List<ProductFileBase>(productManifest.GetInstallFiles(
                        SelectedProduct.UserFeatures, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                        prodDef, SelectedAppLanguage));               
                    var proxFtr = new UserSelectedFeatures(null);
                    proxFtr.ForceProgramSelected("LicenseService");
                    proxFtr.ForceProgramSelected("FineInstaller");
                    proxFtr.ForceProgramSelected("FineLicenseManager");
                    var proxFiles = new List<ProductFileBase>(LoginData.Support_ProductManifest.GetInstallFiles(
                        proxFtr, SelectedProduct.UserFeatures.UserSelectedArchitecture, 
                        null, SelectedAppLanguage));                    
                    FenvaTo.UserLang = SelectedAppLanguage.Id;
                    FenvaTo.UserCountry = SelectedTargetCountry.Id;

                    await Task.Run(async () => {  
                        await PerformOffline(offline, files, proxFiles);
                    });
                }
            }
            catch (Exception ex)
            {
                InstallResult = RESULT_OFFLINE_ERROR;
                CurrentViewId = VIEW_RESULT_INFO;
                MessageBox.Show("Vytvoreni offline balicku kriticky selhalo \n\n" + ex.ToString());
            }
        }
        /// <summary>
        /// Builds the offline package. The installer executable is downloaded whole into memory and
        /// set as the package header. Then every file, the installer included, is downloaded
        /// compressed and added. A cancel or a failure discards the package; otherwise it is
        /// committed.
        /// </summary>
        internal async Task PerformOffline(OfflinePackageCreator offline, List<ProductFileBase> productFiles, List<ProductFileBase> brirazoFiles)
        {
            UserCanceled = false;
            CanCancel = false;
            CurrentViewId = VIEW_PROGRESS_INFO;

            Dictionary<string, bool> installedFiles = new Dictionary<string, bool>();
            ProductFileBase installerFile = null;
            foreach (var item in brirazoFiles) {
                if (item.Name.Equals("FineInstaller.exe", StringComparison.OrdinalIgnoreCase)) {
                    installerFile = item;
                    break;
                }
            }
            // Without the installer among the support files there is no header, and the exception
            // reaches StartOfflinePrepare's catch.
            if (installerFile == null) throw new Exception("Cannot create offline package - missing main file");

            IEnumerable<ProductFileBase> allFiles = productFiles.Concat(brirazoFiles);
            // Uses the same sizing as PerformInstall without the folder estimates: 1 plus the file
            // sizes plus 2 %. The installer is downloaded twice but counted once, so progress can
            // pass the total.
            long totalsize = 1;
            foreach (ProductFileBase file in allFiles) { 
                totalsize += file.Size;
            }
            totalsize += totalsize / 50L;

            TotalProgressValue = totalsize;
            UserCanceled = false;
            CanCancel = true;
            CurrentViewId = VIEW_PROGRESS_INFO;

            using (WebClient client = new WebClient()) {
                long curtotal = 0;

                using (var msInstaller = new MemoryStream()) {
                    installerFile.ProgressInfo += InstallFile_ProgressInfo;
                    var result = await installerFile.DownloadToStream(client, msInstaller, curtotal);
                    if (result) { 
                        offline.SetInstallerHeader(msInstaller);
                    } else { 
                        InstallResult = RESULT_OFFLINE_ERROR;
                    }
                    curtotal += installerFile.Size;
                    installerFile.ProgressInfo -= InstallFile_ProgressInfo;
                    CurrentProgressValue = curtotal;
                }

                // Ostatni polozky
                foreach (var file in allFiles) {
                    // Add throws on a duplicate name, which ends the run through the caller's
                    // catch.
                    installedFiles.Add(file.Name, true);
                    file.ProgressInfo += InstallFile_ProgressInfo;
                    using (var msFile = new MemoryStream()) { 
                        var result = await file.DownloadGzToStream(client, msFile, curtotal);
                        if (result) { 
                            await offline.AddFile(file, msFile);
                        } else {
                            // A failed download stops the loop, and the error result makes the
                            // package be cancelled below.
                            InstallResult = RESULT_OFFLINE_ERROR;
                            break;
                        }
                    }
                    curtotal += file.Size;
                    file.ProgressInfo -= InstallFile_ProgressInfo;
                    CurrentProgressValue = curtotal;
                    if (UserCanceled) break;
                }
            }

            if (UserCanceled) {
                InstallResult = RESULT_CANCELED;
                offline.Cancel();
            } else if (InstallResult == RESULT_OFFLINE_ERROR) {
                offline.Cancel();
            } else { 
                offline.Commit();
            }
            CurrentViewId = VIEW_RESULT_INFO;
        }
    }
}
