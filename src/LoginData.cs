/*
 * Holds the login and licence state for a WPF installer window and raises a change notification
 * whenever one of its bound properties changes. The constructor picks the computer's language and
 * country and starts the manifest downloads and a service-version probe without awaiting them.
 * Every login path awaits those downloads through FinishLoading, which builds AvailableProducts.
 * The demo, password and refresh-token logins first call CheckIsInstallerUpdate, which may
 * download and start a newer installer, after which the caller shuts the application down.
 * Otherwise each login fills the user and company properties and raises LoginStateChanged. Helper
 * methods keep the last user name and a DPAPI-protected refresh token in per-user files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Machine;
using ZalroTra.GuiTest.Model.Offline;
using ZalroTra.GuiTest.Model.Product;
using ZalroTra.GuiTest.Model.User;
using ZalroTra.GuiTest.Util;
using Newtonsoft.Json.Linq;

namespace ZalroTra.GuiTest
{
    /// <summary>
    /// Setters raise a notification only when the value really changes. Setters that feed computed
    /// properties also raise those: IsLoading also raises IsNotLoading, and CompanyType also raises
    /// CompanyTypeStr and IsDemoversion, so bindings to the computed values stay current.
    /// </summary>
    class LoginData : ObservableObject
    {
        private const string LicenseAPIBaseURL = "https://license.vendor-portal.example";
        /// <summary>
        /// LicAPI_PerformLogin POSTs a JSON body with either the user name and password or a
        /// refresh token to this endpoint, adding "?permanent=1" when the user asked to be
        /// remembered.
        /// </summary>
        private const string LicenseAPI_Auth = "https://license.vendor-portal.example/authentication";
        /// <summary>
        /// The INI file in the user's local app data folder. SaveRefreshToken writes it and
        /// TryLoadRefreshToken reads it.
        /// </summary>
        private const string RefreshTokenFileName = "DradaLia.ini";

		/// <summary>
		/// Captured once, when the instance is created, in the culture's full date/time pattern. It
		/// is used as the DPAPI entropy for AuthHeader, so AuthHeader can only be unprotected with
		/// this exact string.
		/// </summary>
		internal string StartTime = DateTime.Now.ToString("F");
		/// <summary>
		/// Holds the bearer string protected with DPAPI for the current user. It is null after
		/// Logout, demo login and offline login.
		/// </summary>
		internal byte[] AuthHeader { get; set; } = null;
		/// <summary>
		/// CompanyTypeNames needs an entry for every member of this enum, because CompanyTypeStr
		/// indexes it directly and would throw KeyNotFoundException for a member that has no entry.
		/// </summary>
		internal enum CompanyTypeEnum
		{
			Unknown,
			Demoversion,
			FullPersonal,
			FullBusiness,
			FullEnterprise,
			Dealer,
			Educational,
			Internal,
			Student,
			OfflinePackage,
            Trial
        }

        bool _isLoading = false;
        public bool IsDevVersion => false;
        public bool IsLoading
        {
            get { return _isLoading; }
            // IsNotLoading is computed from this flag, so it gets its own notification here.
            set { if (_isLoading != value) { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(IsNotLoading)); } }
        }
        public bool IsNotLoading => !IsLoading;
        string _loginProgressText = string.Empty;
        public string LoginProgressText
        {
            get { return _loginProgressText; }
            set { if (value != _loginProgressText) { _loginProgressText = value; OnPropertyChanged(nameof(LoginProgressText)); } }
        }
        UILocalization _loc = null;
        public UILocalization Loc
        {
            get { return _loc; }
            // When the language changes during a demo session (licence -1), the company name is
            // reset to the demo label of the new language. In the constructor CompanyType is still
            // Unknown, so nothing is replaced there.
            set { if (value != _loc) { _loc = value; OnPropertyChanged(nameof(Loc)); if (CompanyType == CompanyTypeEnum.Demoversion && LicenseNumber == -1) { CompanyName = Loc.Demoversion; } } }
        }
        public AppLanguages AppLanguages { get; }
        public TargetCountries TargetCountries { get; }

        string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { if (value != _errorMessage) { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); } }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string SuggestedUser { get; } = string.Empty;

        bool _isLoggedIn = false;
        public bool IsLoggedIn { get => _isLoggedIn; set { if (_isLoggedIn!=value) { _isLoggedIn=value; OnPropertyChanged(nameof(IsLoggedIn)); } } }

        /// <summary>
        /// Set to -1 by Logout, demo login and offline login, and to 0 for an online account with
        /// no company. Otherwise it holds the first company's "companyid".
        /// </summary>
        int _licenseNumber = 0;
        public int LicenseNumber { get => _licenseNumber; set { if (_licenseNumber != value) { _licenseNumber = value; OnPropertyChanged(nameof(LicenseNumber)); } } }

        string _companyName = string.Empty;
        public string CompanyName { get => _companyName; set { if (_companyName != value) { _companyName = value; OnPropertyChanged(nameof(CompanyName)); } } }

        int _purchasedProductVersion = 0;
        /// <summary>
        /// The highest licensed version found for MainProduct, for example 2026 when licences for
        /// 2025 and 2026 exist. It stays 0 when the main product has no matching licence.
        /// </summary>
        public int PurchasedProductVersion { get => _purchasedProductVersion; set { if (value != _purchasedProductVersion) { _purchasedProductVersion = value; OnPropertyChanged(nameof(PurchasedProductVersion)); } } }

        CompanyTypeEnum _companyType = CompanyTypeEnum.Unknown;
        public CompanyTypeEnum CompanyType { get => _companyType; set { if (_companyType != value) { _companyType = value; OnPropertyChanged(nameof(CompanyType)); OnPropertyChanged(nameof(CompanyTypeStr)); OnPropertyChanged(nameof(IsDemoversion)); } } }
        /// <summary>
        /// Display label for each company type. It is read only through CompanyTypeStr.
        /// </summary>
        internal ReadOnlyDictionary<CompanyTypeEnum, string> CompanyTypeNames = new ReadOnlyDictionary<CompanyTypeEnum, string>(new Dictionary<CompanyTypeEnum, string>()
        {
            { CompanyTypeEnum.Unknown, "Licence" },
            { CompanyTypeEnum.Demoversion, "Demo" },
            { CompanyTypeEnum.FullPersonal, "Personal" },
            { CompanyTypeEnum.FullBusiness, "Business" },
            { CompanyTypeEnum.FullEnterprise, "Enterprise" },
            { CompanyTypeEnum.Dealer, "Dealer" },
            { CompanyTypeEnum.Educational, "Educational" },
            { CompanyTypeEnum.Internal, "Internal / Translator" },
			{ CompanyTypeEnum.Student, "Student" },
			{ CompanyTypeEnum.OfflinePackage, "Offline" },
            { CompanyTypeEnum.Trial, "Trial" },
        });
        /// <summary>
        /// Throws KeyNotFoundException if _companyType has no entry in CompanyTypeNames.
        /// </summary>
        public string CompanyTypeStr { get => CompanyTypeNames[_companyType]; }
        public bool IsDemoversion { get => _companyType == CompanyTypeEnum.Demoversion; }

        string _email = string.Empty;
        public string Email { get => _email; set { if (_email != value) { _email = value; OnPropertyChanged(nameof(Email)); } } }

        /// <summary>
        /// The field is readonly, so login code clears and refills this same instance instead of
        /// replacing it. Bindings keep seeing the same collection.
        /// </summary>
        public readonly ObservableCollection<string> NewPrograms = new ObservableCollection<string>();

        /// <summary>
        /// Set only at the very end of FinishLoading. If that method throws, a later call runs it
        /// again.
        /// </summary>
        bool isFinishedLoading = false;

        /// <summary>
        /// These four download tasks are started in the constructor only when online, and the CNV
        /// task only for GEO5. In offline mode all of them stay null.
        /// </summary>
        Task<ProductsManifestOnline> Product_2025_ProductsManifestOnlineTask;
        Task<ProductsManifestOnline> Product_2026_ProductsManifestOnlineTask;
        Task<ProductsManifestOnline> Product_CNV_ProductsManifestOnlineTask;
        Task<ProductsManifestOnline> Support_ProductsManifestOnlineTask;
        /// <summary>
        /// FinishLoading fills these manifests from the tasks. Support_ProductManifest may already
        /// have been filled by CheckIsInstallerUpdate.
        /// </summary>
        public ProductsManifestBase Product_2025_ProductManifest { get; private set; }
        public ProductsManifestBase Product_2026_ProductManifest { get; private set; }
        public ProductsManifestBase Product_CNV_ProductManifest { get; private set; }
        public ProductsManifestBase Support_ProductManifest { get; private set; }

        /// <summary>
        /// Started in the constructor in both modes. Its result is copied into ElvaRioSvcVersion,
        /// with null turned into "".
        /// </summary>
        Task<string> ElvaRioSvcVersionTask;
        public string ElvaRioSvcVersion { get; private set; }

        List<ProductInfo> _availableProducts = new List<ProductInfo>();
        /// <summary>
        /// FinishLoading replaces the whole list and then raises a notification. Until that happens
        /// the list is empty.
        /// </summary>
        public IReadOnlyList<ProductInfo> AvailableProducts => _availableProducts;
        public bool AllowTruss4 { get; }
        public bool IsSelfUpdate { get; }
        public AppLanguage ComputerLanguage { get; }
        public AppLanguage UserLanguage { get; private set; }
        public TargetCountry ComputerCountry { get; }
        public TargetCountry UserCountry { get; private set; }
        public ProductGroup MainProduct { get; }
        /// <summary>
        /// Read from the AssemblyFileVersionAttribute of this assembly. CheckIsInstallerUpdate
        /// compares it with the version of "DorreNia" in the Support manifest.
        /// </summary>
        public string DorreNiaVersion { get; } = typeof(LoginData).Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;
        /// <summary>
        /// TRUSS4 gives 3 and FINEC gives 2. Any other group, GEO5 or Support included, gives 1.
        /// </summary>
        public int ProductTab => MainProduct == ProductGroup.TRUSS4 ? 3 : (MainProduct == ProductGroup.FINEC ? 2 : 1);
		/// <summary>
		/// OfflineLogin sets this before it calls FinishLoading. While it is non-null,
		/// FinishLoading takes all manifests from the package.
		/// </summary>
		internal OfflinePackage Offline = null;

        public int CmdProductVersion { get; }
		internal LoginData(ProductGroup mainProduct, int productVersion, string suggestedUser, UILocalization startLoc, bool isSelfUpdate, bool isOffline)
		{
			MainProduct = mainProduct;
			// Only 2025 and 2026 are kept. For example, 2024 or 0 becomes 0, and 2026 stays 2026.
			// A value above zero is passed on as the version after "-product" when the installer
			// relaunches itself.
			CmdProductVersion = productVersion >= 2025 && productVersion <= 2026 ? productVersion : 0;

			// Loc must be set first, because AppLanguages and TargetCountries below are built from
			// it.
			Loc = startLoc;
			AppLanguages = new AppLanguages(mainProduct, Loc);
			// The lookup uses the UI culture name, for example "de-DE". English is the fallback
			// when no app language matches.
			ComputerLanguage = AppLanguages.GetAppLang_ISO(System.Globalization.CultureInfo.CurrentUICulture.Name);
			if (ComputerLanguage == null)
			{
				ComputerLanguage = AppLanguages.English;
			}
			UserLanguage = null;

			TargetCountries = new TargetCountries(Loc.LangCode, Loc.ComparerCI);
			// The country is looked up by the three-letter ISO region code first, then by the
			// Windows region code. If neither matches, the generic OtherCountry is used, so
			// ComputerCountry is never left null here.
			ComputerCountry = TargetCountries.GetCountry_FineCode(System.Globalization.RegionInfo.CurrentRegion.ThreeLetterISORegionName);
			if (ComputerCountry == null)
			{
				ComputerCountry = TargetCountries.GetCountry_FineCode(System.Globalization.RegionInfo.CurrentRegion.ThreeLetterWindowsRegionName);
			}
			if (ComputerCountry == null)
			{
				ComputerCountry = TargetCountries.OtherCountry;
			}
			UserCountry = null;

			SuggestedUser = suggestedUser;
			IsSelfUpdate = isSelfUpdate;

			// The tasks start now and are not awaited. FinishLoading and CheckIsInstallerUpdate
			// await them later, when a login begins.
			if (!isOffline)
			{
				Product_2025_ProductsManifestOnlineTask = ProductsManifestOnline.CreateFromOnline(MainProduct, 2025);
				Product_2026_ProductsManifestOnlineTask = ProductsManifestOnline.CreateFromOnline(MainProduct, 2026);
				if (MainProduct == ProductGroup.GEO5)
				{
					Product_CNV_ProductsManifestOnlineTask = ProductsManifestOnline.CreateFromOnline(ProductGroup.CNVGEO25, 2025);
				}
				// The Support manifest is requested with version 0. It describes the installer
				// itself, which CheckIsInstallerUpdate looks up under the name "DorreNia".
				Support_ProductsManifestOnlineTask = ProductsManifestOnline.CreateFromOnline(ProductGroup.Support, 0);
			}

			ElvaRioSvcVersionTask = ElvaRioLicService.GetApiServiceVersion(1000);
		}

		/// <summary>
		/// Queries the service version again with the same argument as the constructor and
		/// overwrites ElvaRioSvcVersion, turning null into "".
		/// </summary>
		public async Task<string> TestElvaRioServiceVersion()
		{
			string v = await ElvaRioLicService.GetApiServiceVersion(1000);
			ElvaRioSvcVersion = v ?? "";
			return ElvaRioSvcVersion;
		}

		/// <summary>
		/// Clears every identity field back to the logged-out state and raises LoginStateChanged.
		/// AvailableProducts and the manifests are kept, so a later login skips the downloads.
		/// </summary>
		internal void Logout()
		{
			IsLoading = true;
			try
			{
				AuthHeader = null;
				IsLoggedIn = false;
				// -1 is the same licence number that demo and offline logins use, not the 0 that
				// means an account without a company.
				LicenseNumber = -1;
				CompanyName = string.Empty;
				CompanyType = CompanyTypeEnum.Unknown;
				UserLanguage = null;
				UserCountry = null;
				Email = string.Empty;
				NewPrograms.Clear();
				ErrorMessage = "";
				OnLoginStateChanged();
			}
			finally
			{
				IsLoading = false;
			}
		}

		/// <summary>
		/// Pairs a product group with a program name. ProgramFeatureMap uses it to describe each
		/// licence feature.
		/// </summary>
		internal struct ProgramInfo
		{
			public ProductGroup Product;
			public string Name;
			public ProgramInfo(ProductGroup product, string name)
			{ Product = product; Name = name; }
		}
		/// <summary>
		/// Maps one program identifier to another, for example "Plate" to "Slab". Every name on the
		/// right also appears as a program name in ProgramFeatureMap.
		/// </summary>
		internal ReadOnlyDictionary<string, string> ProgramIdsMap = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
		{
			{ "Concrete3D", "Concrete" },
			{ "Plate", "Slab" },
			{ "NailedSlopes", "NailedSlope" },
			{ "Piles", "Pile" },
			{ "PilesCPT", "PileCPT" },
			{ "BlockWall", "PrefabWall" },
			{ "EarthPressure", "EarthPressures" },
		});
		/// <summary>
		/// Maps the numeric "feature" of each licence returned by the licences API to its product
		/// and program name. TryLoadUserData ignores feature ids that are not listed here. GEO5
		/// uses ids 1–40, FINEC 60–76 and TRUSS4 90–91.
		/// </summary>
		internal ReadOnlyDictionary<int, ProgramInfo> ProgramFeatureMap = new ReadOnlyDictionary<int, ProgramInfo>(new Dictionary<int, ProgramInfo>()
		{
			{ 1, new ProgramInfo(ProductGroup.GEO5, "Slab") },
			{ 2, new ProgramInfo(ProductGroup.GEO5, "Gabion") },
			{ 3, new ProgramInfo(ProductGroup.GEO5, "NailedSlope") },
			{ 4, new ProgramInfo(ProductGroup.GEO5, "Micropile") },
			{ 5, new ProgramInfo(ProductGroup.GEO5, "GeoFEM") },
			{ 10, new ProgramInfo(ProductGroup.GEO5, "Beam") },
			{ 11, new ProgramInfo(ProductGroup.GEO5, "Abutment") },
			{ 12, new ProgramInfo(ProductGroup.GEO5, "SpreadFooting") },
			{ 13, new ProgramInfo(ProductGroup.GEO5, "SheetingDesign") },
			{ 14, new ProgramInfo(ProductGroup.GEO5, "SheetingCheck") },
			{ 15, new ProgramInfo(ProductGroup.GEO5, "Pile") },
			{ 16, new ProgramInfo(ProductGroup.GEO5, "PileCPT") },
			{ 17, new ProgramInfo(ProductGroup.GEO5, "PrefabWall") },
			{ 18, new ProgramInfo(ProductGroup.GEO5, "Settlement") },
			{ 19, new ProgramInfo(ProductGroup.GEO5, "RockStability") },
			{ 20, new ProgramInfo(ProductGroup.GEO5, "PileGroup") },
			{ 21, new ProgramInfo(ProductGroup.GEO5, "SlopeStability") },
			{ 23, new ProgramInfo(ProductGroup.GEO5, "AntiSlidePile") },
			{ 24, new ProgramInfo(ProductGroup.GEO5, "Shaft") },
			{ 25, new ProgramInfo(ProductGroup.GEO5, "SlopeStability3D") },
			{ 26, new ProgramInfo(ProductGroup.GEO5, "GravityWall") },
			{ 27, new ProgramInfo(ProductGroup.GEO5, "CantileverWall") },
			{ 28, new ProgramInfo(ProductGroup.GEO5, "GroundLoss") },
			{ 29, new ProgramInfo(ProductGroup.GEO5, "MasonryWall") },
			{ 30, new ProgramInfo(ProductGroup.GEO5, "MSEWall") },
			{ 31, new ProgramInfo(ProductGroup.GEO5, "EarthPressures") },
			{ 32, new ProgramInfo(ProductGroup.GEO5, "SpreadFootingCPT") },
			{ 33, new ProgramInfo(ProductGroup.GEO5, "RediRockWall") },
			{ 34, new ProgramInfo(ProductGroup.GEO5, "Stratigraphy") },
			{ 38, new ProgramInfo(ProductGroup.GEO5, "Laboratory") },
			{ 39, new ProgramInfo(ProductGroup.GEO5, "PointCloud") },
			{ 40, new ProgramInfo(ProductGroup.GEO5, "DrawingEditor") },

			{ 60, new ProgramInfo(ProductGroup.FINEC, "Concrete") },
			{ 62, new ProgramInfo(ProductGroup.FINEC, "ConcreteBeam") },
			{ 63, new ProgramInfo(ProductGroup.FINEC, "Timber") },
			{ 61, new ProgramInfo(ProductGroup.FINEC, "ConcreteFire") },
			{ 64, new ProgramInfo(ProductGroup.FINEC, "TimberFire") },
			{ 65, new ProgramInfo(ProductGroup.FINEC, "TimberConnection") },
			{ 66, new ProgramInfo(ProductGroup.FINEC, "Fin2D") },
			{ 67, new ProgramInfo(ProductGroup.FINEC, "Fin3D") },
			{ 68, new ProgramInfo(ProductGroup.FINEC, "Corbel") },
			{ 69, new ProgramInfo(ProductGroup.FINEC, "Steel") },
			{ 70, new ProgramInfo(ProductGroup.FINEC, "SteelFire") },
			{ 71, new ProgramInfo(ProductGroup.FINEC, "SteelConnection") },
			{ 72, new ProgramInfo(ProductGroup.FINEC, "Punching") },
			{ 73, new ProgramInfo(ProductGroup.FINEC, "Section") },
			{ 74, new ProgramInfo(ProductGroup.FINEC, "Sector") },
			{ 75, new ProgramInfo(ProductGroup.FINEC, "Loading") },
			{ 76, new ProgramInfo(ProductGroup.FINEC, "Masonry") },

			{ 90, new ProgramInfo(ProductGroup.TRUSS4, "Truss2D") },
			{ 91, new ProgramInfo(ProductGroup.TRUSS4, "Truss3D") },
		});

		/// <summary>
		/// Runs once. It waits for the manifest and service-version tasks started in the
		/// constructor and then publishes AvailableProducts. In offline mode no download task
		/// exists: both manifests come from the package, which is the one product published. The
		/// CNV manifest is fetched and used only for GEO5. TRUSS4 offers only 2025. Any other
		/// product throws.
		/// </summary>
		internal async Task FinishLoading()
		{
			// Makes repeated calls cheap. It also means a later change to Offline has no effect
			// once the list is built.
			if (isFinishedLoading) return;

			if (Offline != null)
			{
				// In offline mode the Support manifest comes from the package, under the property
				// name SuppportManifest as it stands, and no task is awaited.
				Support_ProductManifest = Offline.SuppportManifest;
			}
			else
			{
				// Each manifest is awaited only if it is still null. This keeps the Support
				// manifest that CheckIsInstallerUpdate may already have awaited.
				if (Product_2025_ProductManifest == null) Product_2025_ProductManifest = await Product_2025_ProductsManifestOnlineTask;
				if (Product_2026_ProductManifest == null) Product_2026_ProductManifest = await Product_2026_ProductsManifestOnlineTask;
				if (MainProduct == ProductGroup.GEO5)
				{
					if (Product_CNV_ProductManifest == null) Product_CNV_ProductManifest = await Product_CNV_ProductsManifestOnlineTask;
				}
				if (Support_ProductManifest == null) Support_ProductManifest = await Support_ProductsManifestOnlineTask;
			}
			// After this line ElvaRioSvcVersion is never null. A failed probe gives "".
			if (ElvaRioSvcVersion == null) { var v = await ElvaRioSvcVersionTask; ElvaRioSvcVersion = v ?? ""; }

			var ap = new List<ProductInfo>();
			if (Offline != null)
			{
				var def = Offline.ProductDefinition;
				// The offline package supplies the name, version and display name. Its single
				// manifest is passed without a second one.
				ap.Add(new ProductInfo(MainProduct, def.Name, def.Version, def.DisplayName, Offline.ProductManifest, null));
			}
			else switch (MainProduct)
			{
				case ProductGroup.GEO5:
					ap.Add(new ProductInfo(MainProduct, "GEO5", 2025, "GEO5 2025", Product_2025_ProductManifest, null));
					// Only the GEO5 2026 entry carries the CNV manifest as its second manifest.
					ap.Add(new ProductInfo(MainProduct, "GEO5", 2026, "GEO5 2026", Product_2026_ProductManifest, Product_CNV_ProductManifest));
					break;

				case ProductGroup.FINEC:
					ap.Add(new ProductInfo(MainProduct, "FIN EC", 2025, "FIN EC 2025", Product_2025_ProductManifest, null));
					ap.Add(new ProductInfo(MainProduct, "FIN EC", 2026, "FIN EC 2026", Product_2026_ProductManifest, null));
					break;

				case ProductGroup.TRUSS4:
					ap.Add(new ProductInfo(MainProduct, "TRUSS4", 2025, "TRUSS4 2025", Product_2025_ProductManifest, null));
					break;

				default:
					// Support, or any group not handled above, ends here. isFinishedLoading stays
					// false and AvailableProducts stays unchanged.
					throw new ArgumentException("Unknown product");
			}
			// The list is swapped in as a whole and only then announced, so bindings never see a
			// half-filled list.
			_availableProducts = ap;
			OnPropertyChanged(nameof(AvailableProducts));

			isFinishedLoading = true;
		}

		/// <summary>
		/// Logs in without an account. The installer check runs first, with no credentials and with
		/// MainProduct as the demo product. If no relaunch happens, the properties are set to the
		/// demo state with licence -1.
		/// </summary>
		internal async Task DemoLogin()
		{
			LoginProgressText = Loc.Login_AnonymousProgress;
			IsLoading = true;
			// Waits half a second after the progress text is shown, before any work starts.
			await Task.Delay(500);
			try
			{
                // With email null and no refresh token, the relaunch arguments become "-demo
                // <MainProduct>", or "-anon" when MainProduct is Support.
                if (await CheckIsInstallerUpdate(null, null, null, MainProduct, false))
                {
                    // A newer installer has been started, so this instance shuts down and leaves
                    // the login state unchanged.
                    Application.Current.Shutdown();
                }
                else
                {
                    await FinishLoading();

                    LicenseNumber = -1;
                    CompanyName = Loc.Demoversion;
                    CompanyType = CompanyTypeEnum.Demoversion;
                    UserLanguage = null;
                    UserCountry = null;
                    Email = string.Empty;
                    NewPrograms.Clear();
                    IsLoggedIn = true;
                    AuthHeader = null;

                    OnLoginStateChanged();
                }
			}
			finally
			{
				IsLoading = false;
			}
		}

		/// <summary>
		/// Sends one HTTP request to the mapped URL and returns the whole response body as a
		/// string. Error status codes reach the caller as a WebException thrown by
		/// GetResponseAsync, which the callers catch.
		/// </summary>
		private static async Task<string> DoRequest(string url, string method, byte[] dataBytes, string auth)
		{
			WebRequest wr = WebRequest.Create(WebUtil.ToServerUrl(url));
			HttpWebRequest hwr = wr as HttpWebRequest;
			hwr.Method = method;
            // Sends the body at once, without waiting for a "100 Continue" reply from the server.
            hwr.ServicePoint.Expect100Continue = false;
			// Both the connection and each read or write give up after 7 seconds.
			hwr.Timeout = 7000;
			hwr.ReadWriteTimeout = 7000;
            // The Authorization header is set only when a value is given. The login POST passes
            // null, and the user-data GETs pass "Bearer <token>".
            if (!string.IsNullOrEmpty(auth))
            {
                hwr.Headers.Set("Authorization", auth);
            }
			// Only POST calls pass a body. The GET calls pass null and send no content headers.
			if (dataBytes != null)
			{
				hwr.ContentType = "application/json;charset=UTF-8";
				hwr.ContentLength = dataBytes.Length;
				using (Stream reqStream = await hwr.GetRequestStreamAsync())
				{
					await reqStream.WriteAsync(dataBytes, 0, dataBytes.Length);
				}
			}
			using (HttpWebResponse response = (HttpWebResponse)await wr.GetResponseAsync())
			{
				StreamReader respreader = new StreamReader(response.GetResponseStream());
				string objText = await respreader.ReadToEndAsync();
				return objText;
			}
		}

        /// <summary>
        /// Returns true only after every file of a newer installer was downloaded and its .exe was
        /// started. The caller must then shut down. It returns false when running as a relaunched
        /// copy, when no update is needed, or when a download or the start fails; the login then
        /// goes on normally.
        /// </summary>
        internal async Task<bool> CheckIsInstallerUpdate(string email, string password, string refreshToken, ProductGroup demoProduct, bool remmember)
        {
            // The Support manifest is awaited before the IsSelfUpdate check. That way
            // FinishLoading later finds it already set, even when this instance is the relaunched
            // copy.
            if (Support_ProductManifest == null) Support_ProductManifest = await Support_ProductsManifestOnlineTask;
            if (IsSelfUpdate) return false;

            // A missing program version becomes "" before it is compared.
            string remoteInstallerVersion = Support_ProductManifest.GetProgramVersion("DorreNia", MachineInfo.Instance.NativeArchitecture) ?? "";
            string localInstallerVersion = DorreNiaVersion;
            // An update is needed when CompareVersionStr ranks the local file version below the
            // remote one, that is, when it returns a negative number.
            bool isUpdate = VersionTools.CompareVersionStr(localInstallerVersion, remoteInstallerVersion) < 0;

            if (isUpdate)
            {
                LoginProgressText = this.Loc.Login_SelfUpdateProgress;
                // Selects only the "DorreNia" program, so the install file list contains just the
                // installer's files for this machine's architecture. The language is English.
                var proxFtr = new UserSelectedFeatures(null);
                proxFtr.ForceProgramSelected("DorreNia");
                var proxFiles = new List<ProductFileBase>(Support_ProductManifest.GetInstallFiles(proxFtr, MachineInfo.Instance.NativeArchitecture, null, AppLanguages.English));

                // Downloads go to a fresh folder named with Unix seconds, for example
                // DorreNia_1700000000, so older downloads are not overwritten.
                string tempDir = Path.Combine(Path.GetTempPath(), "DorreNia_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Directory.CreateDirectory(tempDir);
                bool result = true;
                string exePath = null;
                using (var wc = new WebClient())
                {
                    foreach (var file in proxFiles)
                    {
                        // The loop goes on after a failed file. One failure is enough to make
                        // result false, so nothing is started.
                        bool fres = await file.InstallFile(wc, null, tempDir, 0);
                        if (!fres)
                        {
                            result = false;
                        }
                        else if (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // The last successfully downloaded file ending in ".exe" is the one
                            // that gets started.
                            exePath = Path.Combine(tempDir, file.Name);
                        }
                    }
                }
                if (result && exePath != null)
                {
                    string arguments;
                    if (refreshToken != null)
                    {
                        // For a refresh-token login only the flag is passed. The token itself is
                        // not put on the command line.
                        arguments = $"-selfupdate -refresh";
                    }
                    else if (email == null)
                    {
                        arguments = $"-selfupdate";
                        // Demo login passes its product, for example "-demo GEO5". With Support as
                        // the product, "-anon" is passed instead.
                        if (demoProduct != ProductGroup.Support) arguments += $" -demo {demoProduct}";
                        else arguments += $" -anon";
                    }
                    else
                    {
                        // The password is protected first for the current user and then for the
                        // local machine, and then Base64-encoded. The new process must undo both
                        // layers in reverse order, as the same user on the same machine.
                        var bpass = Encoding.UTF8.GetBytes(password);
                        var upass = ProtectedData.Protect(bpass, null, DataProtectionScope.CurrentUser); // store encrypted PER USER
                        var cupass = ProtectedData.Protect(upass, null, DataProtectionScope.LocalMachine); // store encrypted PER COMPUTER. Use that opportunity to obfuscate
                        var cpassword = Convert.ToBase64String(cupass);
                        // The email is quoted, and "-remmember" (spelled as the flag expects) is
                        // added only when the user asked to be remembered.
                        arguments = $"-selfupdate -user \"{email}\" -cp \"{cpassword}\" {(remmember ? "-remmember" : "")}";
                    }
                    // Example: a demo login for GEO5 with CmdProductVersion 2026 builds
                    // "-selfupdate -demo GEO5 -s2  -product GEO5 2026".
                    arguments += " -s2 ";
                    if (MainProduct != ProductGroup.Support)
                    {
                        arguments += $" -product {MainProduct}";
                        if (CmdProductVersion > 0) arguments += $" {CmdProductVersion}";
                    }
                    if (AllowTruss4)
                    {
                        arguments += " -truss4";
                    }

                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = exePath;
                        p.StartInfo.Arguments = arguments;
                        p.StartInfo.ErrorDialog = false;
                        try
                        {
                            // If the process cannot be started, the empty catch swallows the error
                            // and the method falls through to return false. The login then
                            // continues in this instance.
                            p.Start();
                            return true;
                        }
                        catch { }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the DPAPI entropy for the refresh-token file. It swaps the first and third byte
        /// of each full group of three: "abcdef" becomes "cbafed". One or two trailing bytes stay
        /// in place. SaveRefreshToken and TryLoadRefreshToken must both use this method, because
        /// unprotecting with different entropy fails.
        /// </summary>
        private static byte[] GetIniKey()
        {
            var key = Encoding.ASCII.GetBytes("INI_ENTROPY_KEY_PLACEHOLDER");
            for (int i = 1; i <= key.Length - 2; i += 3)
            {
                byte c = key[i + 2 - 1];
                key[i + 2 - 1] = key[i - 1];
                key[i - 1] = c;
            }
            return key;
        }

        /// <summary>
        /// Result of one call to the auth endpoint. When Success is false, ErrorMessage says why,
        /// and ErrorBadCredentials tells an HTTP 401 apart from other failures.
        /// </summary>
        public struct APILoginResult
        {
            public string AuthToken;
            public string AuthValid;
            public string AuthBearer;
            public string RefreshToken;
            public bool Success;
            public bool ErrorBadCredentials;
            public string ErrorMessage;
        }
        /// <summary>
        /// Sends the refresh token as {"refreshToken": …}, without the permanent flag. The first
        /// eight characters of the token serve as the id in file names.
        /// </summary>
        internal static async Task<APILoginResult> LicAPI_TryPermanentLogin(string refreshToken)
        {
            var jl = new JObject(new JProperty("refreshToken", refreshToken));
            return await LicAPI_PerformLogin(jl, refreshToken.Substring(0, 8), false);
        }
        /// <summary>
        /// Does not let exceptions out. A 401 sets ErrorBadCredentials. Other web errors get the
        /// prefix "1: " and any other exception the prefix "2: ", so the source of a failure can be
        /// told from the message.
        /// </summary>
        private static async Task<APILoginResult> LicAPI_PerformLogin(JObject jauthData, string debugId, bool remmember)
        {
            var dataBytes = UTF8Encoding.UTF8.GetBytes(jauthData.ToString());
            APILoginResult result = new APILoginResult() { Success = false, ErrorBadCredentials = false };
            try
            {
                string authurl = LicenseAPI_Auth;
                if (remmember) authurl += "?permanent=1";
                string authRes = await DoRequest(authurl, "POST", dataBytes, null);
                // On a development machine the raw response is written to a file in the parent
                // folder, named with debugId.
                if (MachineInfo.Instance.IsDevMachine)
                {
                    File.WriteAllText("..\\lic3_" + debugId + "_auth2.json", authRes);
                }
                JObject authj = JObject.Parse(authRes);
                string accessToken = authj.Value<string>("accessToken");
                result.AuthToken = accessToken;
                result.AuthValid = authj.Value<string>("accessTokenValidUntil");
                // AuthBearer is the ready-made Authorization header value that TryLoadUserData
                // passes to DoRequest.
                result.AuthBearer = "Bearer " + accessToken;
                result.RefreshToken = authj.Value<string>("refreshToken");
                result.Success = true;
            }
            catch (WebException ex)
            {
                WebResponse o = ex.Response;
                HttpWebResponse x = o as HttpWebResponse;
                if (x != null && x.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.ErrorMessage = "Bad email or password";
                    result.ErrorBadCredentials = true;
                }
                else
                {
                    result.ErrorMessage = "1: " + ex.Message;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "2: " + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Fetches the user, then the companies, then the licences, in that order, with the bearer
        /// header. Only WebExceptions are caught: each one sets ErrorMessage with the prefix "3: ",
        /// "4: " or "5: " and returns false. Exceptions from JSON parsing reach the caller. Licence
        /// number, name and company type are published only after all three calls succeed.
        /// </summary>
        internal async Task<bool> TryLoadUserData(string authBearer, string debugId)
        {
            int licenseNumber = 0;
            CompanyTypeEnum companyType = CompanyTypeEnum.Unknown;
            // These three are reset at once, so a failed load leaves them cleared even though the
            // other properties keep their old values.
            UserLanguage = null;
            UserCountry = null;
            PurchasedProductVersion = 0;
            string email = "";
            string nameStr = "";
            string langStr = null;
            string countryStr = null;
            Dictionary<string, bool> newprogs = new Dictionary<string, bool>();
            string userurl = "https://license.vendor-portal.example/api/user";
            string licsurl = "https://license.vendor-portal.example/api/licenses";
            string compsurl = "https://license.vendor-portal.example/api/companies";

            try
            {
                string userRes = await DoRequest(userurl, "GET", null, authBearer);
                if (MachineInfo.Instance.IsDevMachine)
                {
                    File.WriteAllText("..\\lic3_" + debugId + "_user.json", userRes);
                }
                JObject userj = JObject.Parse(userRes);
                email = userj.Value<string>("email");
            }
            catch (WebException e)
            {
                ErrorMessage = "3: " + e.Message;
                return false;
            }
            try
            {
                string compsRes = await DoRequest(compsurl, "GET", null, authBearer);
                if (MachineInfo.Instance.IsDevMachine)
                {
                    File.WriteAllText("..\\lic3_" + debugId + "_comps.json", compsRes);
                }
                JArray compsj = JArray.Parse(compsRes);
                // Only the first company in the array is used.
                if (compsj.Count > 0)
                {
                    var jfirstComp = (JObject)compsj[0];
                    licenseNumber = jfirstComp.Value<int>("companyid");
                    nameStr = jfirstComp.Value<string>("name");
                    langStr = jfirstComp.Value<string>("language");
                    countryStr = jfirstComp.Value<string>("country");
                    // The upper-cased type is tested in a fixed order, and the first match wins.
                    // For example, "EDU_TRIAL" becomes Educational because "EDU" is tested before
                    // "TRIAL", and any type starting with "U" becomes FullBusiness. A type that
                    // matches nothing stays Unknown.
                    string companyTypeStr = jfirstComp.Value<string>("companytype").ToUpperInvariant();
                    if (companyTypeStr.Contains("INTERN"))
                    {
                        companyType = CompanyTypeEnum.Internal;
                    }
                    else if (companyTypeStr.Contains("CORPO") || companyTypeStr.Contains("ENTER"))
                    {
                        companyType = CompanyTypeEnum.FullEnterprise;
                    }
                    else if (companyTypeStr.Contains("EDU"))
                    {
                        companyType = CompanyTypeEnum.Educational;
                    }
                    else if (companyTypeStr.Contains("PERSON") || companyTypeStr.Contains("GIFT"))
                    {
                        companyType = CompanyTypeEnum.FullPersonal;
                    }
                    else if (companyTypeStr.StartsWith("U") || companyTypeStr.Contains("TRUSS") || companyTypeStr.Contains("LEASE"))
                    {
                        companyType = CompanyTypeEnum.FullBusiness;
                    }
                    else if (companyTypeStr.Contains("STU"))
                    {
                        companyType = CompanyTypeEnum.Student;
                    }
                    else if (companyTypeStr.Contains("TRIAL"))
                    {
                        companyType = CompanyTypeEnum.Trial;
                    }
                    else if (companyTypeStr.Contains("DEALER"))
                    {
                        companyType = CompanyTypeEnum.Dealer;
                    }
                }
                else
                {
                    // An account without a company is treated as a demo. The licence number is 0,
                    // not -1, and the email is shown as the company name.
                    licenseNumber = 0;
                    nameStr = email;
                    langStr = null;
                    countryStr = null;
                    companyType = CompanyTypeEnum.Demoversion;
                }
            }
            catch (WebException e)
            {
				ErrorMessage = "4: " + e.Message;
                return false;
            }
			bool hasgeo = false;
			bool hasfinec = false;
			bool hastruss = false;
			int geover = 0;
			int finver = 0;
			int trusver = 0;
			try
			{
				string licsRes = await DoRequest(licsurl, "GET", null, authBearer);
                if (MachineInfo.Instance.IsDevMachine)
                {
                    File.WriteAllText("..\\lic3_" + debugId + "_lics.json", licsRes);
                }
				JArray licsj = JArray.Parse(licsRes);
				var jPrograms = licsj;
				// Licences whose feature is not in ProgramFeatureMap are skipped. For each product
				// the highest version wins; for example, GEO5 licences with versions 2025 and 2026
				// give geover 2026.
				foreach (var item in jPrograms)
				{
					var jo = (JObject)item;
					int id = jo.Value<int>("feature");
					ProgramInfo newId;
					if (ProgramFeatureMap.TryGetValue(id, out newId))
					{
						int version = jo.Value<int>("version");
						switch (newId.Product)
						{
							case ProductGroup.GEO5: hasgeo = true; geover = Math.Max(geover, version); break;
							case ProductGroup.FINEC: hasfinec = true; finver = Math.Max(finver, version); break;
							case ProductGroup.TRUSS4: hastruss = true; trusver = Math.Max(trusver, version); break;
						}
						// The dictionary drops duplicate program names, so two licences for the
						// same program add it once.
						newprogs[newId.Name] = true;
						// Feature 90 also grants the program name "TrussEx".
						if (id == 90) newprogs["TrussEx"] = true;
					}
				}
			}
			catch (WebException e)
			{
				ErrorMessage = "5: " + e.Message;
                return false;
			}

			LicenseNumber = licenseNumber;
			CompanyName = nameStr;
			CompanyType = companyType;
			UserLanguage = AppLanguages.GetAppLang_FineCode(langStr);
			UserCountry = TargetCountries.GetCountry_FineCode(countryStr);

			// FinishLoading runs after the company data is set and before Email and NewPrograms
			// are filled.
			await FinishLoading();

			Email = email;
			NewPrograms.Clear();
			foreach (var np in newprogs)
			{
				NewPrograms.Add(np.Key);
			}

			// Only the version for MainProduct is published. For Support it stays at the 0 set at
			// the top.
			switch (MainProduct)
			{
				case ProductGroup.GEO5: PurchasedProductVersion = geover; break;
				case ProductGroup.FINEC: PurchasedProductVersion = finver; break;
				case ProductGroup.TRUSS4: PurchasedProductVersion = trusver; break;
			}
			return true;
		}
        /// <summary>
        /// Returns the first line of UserName.cfg in the user's app data folder. It returns null
        /// for an empty file, a missing file or any read error.
        /// </summary>
        internal static string TryLoadUserName()
        {
            string user = null;
            try
            {
                var fc = Path.Combine(MachineInfo.Instance.UserFineUserAppDataFolder, "UserName.cfg");
                var ini = File.ReadAllLines(fc);
                if (ini.Length > 0)
                {
                    user = ini[0];
                }
            }
            catch (Exception)
            {
                return null;
            }
            return user;
        }
        internal static bool SaveUserName(string username)
        {
            try
            {
                var fc = Path.Combine(MachineInfo.Instance.UserFineUserAppDataFolder, "UserName.cfg");
                Directory.CreateDirectory(MachineInfo.Instance.UserFineUserAppDataFolder);
                // The name is written with a trailing line break, so TryLoadUserName reads it back
                // as the first line.
                File.WriteAllText(fc, username + "\r\n", Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box only on a development machine. Elsewhere the
                // method just returns false.
                if (MachineInfo.Instance.IsDevMachine)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the INI file line by line and remembers whether the current section is "[Auth]".
        /// Only a "RefreshToken=" line inside that section is decoded: Base64, then DPAPI for the
        /// current user with the GetIniKey entropy, then ASCII. A later matching line overrides an
        /// earlier one, and the "UserName=" line is ignored. Any failure returns null.
        /// </summary>
        internal static string TryLoadRefreshToken()
        {
            string refreshToken = null;
            try
            {
                var fileForApp = Path.Combine(MachineInfo.Instance.UserFineLocalAppDataFolder, RefreshTokenFileName);
                var lines = File.ReadAllLines(fileForApp);
                bool authSection = false;
                foreach (string line in lines)
                {
                    if (line.StartsWith("["))
                    {
                        authSection = line.StartsWith("[Auth]", StringComparison.Ordinal);
                    }
                    else if (authSection)
                    {
                        if (line.StartsWith("RefreshToken=", StringComparison.Ordinal))
                        {
                            string sdata = line.Substring("RefreshToken=".Length);
                            var pdata = Convert.FromBase64String(sdata);
                            var inikey = GetIniKey();
                            var udata = ProtectedData.Unprotect(pdata, inikey, DataProtectionScope.CurrentUser);
                            refreshToken = Encoding.ASCII.GetString(udata);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return refreshToken;

        }
        /// <summary>
        /// Overwrites the whole file with a single [Auth] section holding the user name and the
        /// protected token, in the layout that TryLoadRefreshToken parses. Returns false on any
        /// error.
        /// </summary>
        internal static bool SaveRefreshToken(string username, string refreshToken)
        {
            try
            {
                var rtdata = Encoding.ASCII.GetBytes(refreshToken);
                var inikey = GetIniKey();
                var prdata = ProtectedData.Protect(rtdata, inikey, DataProtectionScope.CurrentUser);
                string srtdata = Convert.ToBase64String(prdata);

                var fileForApp = Path.Combine(MachineInfo.Instance.UserFineLocalAppDataFolder, RefreshTokenFileName);
                Directory.CreateDirectory(MachineInfo.Instance.UserFineLocalAppDataFolder);
                File.WriteAllLines(fileForApp, new string[] {
                        "[Auth]",
                        "UserName=" + username,
                        "RefreshToken=" + srtdata,
                    }, Encoding.ASCII);
                return true;
            }
            catch (Exception ex)
            {
                if (MachineInfo.Instance.IsDevMachine)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Logs in with a stored refresh token. Apart from its messages and the longer minimum
        /// delay, it follows the same steps as TryLogin, and it saves neither a user name nor a
        /// token.
        /// </summary>
        internal async Task<bool> TryPermanentLogin(string refreshToken)
        {
            LoginProgressText = Loc.Login_LoginProgress;
            ErrorMessage = "";
            IsLoading = true;

            // The delay starts before any work and is awaited again in finally. The loading state
            // therefore lasts at least 1.5 seconds on every path, including failures.
            Task delayTask = Task.Delay(1500);

            try
            {
                // Passing the refresh token makes a relaunched installer get "-refresh" instead of
                // credentials.
                if (await CheckIsInstallerUpdate(null, null, refreshToken, ProductGroup.Support, false))
                {
                    Application.Current.Shutdown();
                    return false;
                }
                else
                {
                    var jl = new JObject(new JProperty("refreshToken", refreshToken));
                    APILoginResult loginResult = await LicAPI_PerformLogin(jl, refreshToken.Substring(0, 8), false);
                    if (!loginResult.Success)
                    {
                        if (loginResult.ErrorBadCredentials)
                        {
                            ErrorMessage = Loc.Login_LoginBadPermanent;
                        }
                        else
                        {
                            ErrorMessage = loginResult.ErrorMessage;
                        }
                        return false;
                    }
                    else
                    {

                        bool loadRes = await TryLoadUserData(loginResult.AuthBearer, refreshToken.Substring(0, 8));
                        await delayTask;
                        if (loadRes)
                        {
                            IsLoggedIn = true;
                            // The bearer value is kept only in protected form. StartTime is the
                            // entropy, so only this instance, running as the same user, can
                            // unprotect it.
                            AuthHeader = ProtectedData.Protect(UTF8Encoding.UTF8.GetBytes(loginResult.AuthBearer), UTF8Encoding.UTF8.GetBytes(StartTime), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                            OnLoginStateChanged();
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            finally
            {
                await delayTask;

                IsLoading = false;
                // ErrorMessage ends as "OK" on success. On failure it keeps the specific message,
                // or gets the generic refresh-token message if none was set.
                if (!IsLoggedIn)
                {
                    if (string.IsNullOrEmpty(ErrorMessage)) {
                        ErrorMessage = Loc.Login_LoginBadPermanent;
                    }
                }
                else
                {
                    ErrorMessage = "OK";
                }
            }
        }

        /// <summary>
        /// Logs in with email and password: installer check, auth call, user-data load, then the
        /// saving of the name and token. The finally block always waits for the half-second delay,
        /// clears IsLoading and leaves ErrorMessage as "OK" or as a failure message.
        /// </summary>
        internal async Task<bool> TryLogin(string email, string password, bool remmember)
        {
            LoginProgressText = Loc.Login_LoginProgress;
            ErrorMessage = "";
            IsLoading = true;

            Task delayTask = Task.Delay(500);

            try
            {
                // The credentials are passed so that a relaunched installer can log in with the
                // same email and protected password.
                if (await CheckIsInstallerUpdate(email, password, null, ProductGroup.Support, remmember))
                {
                    Application.Current.Shutdown();
                    return false;
                }
                else
                {
                    var jl = new JObject(new JProperty("username", email), new JProperty("password", password));
                    APILoginResult loginResult = await LicAPI_PerformLogin(jl, email, remmember);
                    if (!loginResult.Success)
                    {
                        if (loginResult.ErrorBadCredentials)
                        {
                            ErrorMessage = Loc.Login_LoginBadPassword;
                        }
                        else
                        {
                            ErrorMessage = loginResult.ErrorMessage;
                        }
                        return false;
                    }
                    else
                    {

                        bool loadRes = await TryLoadUserData(loginResult.AuthBearer, email);
                        await delayTask;
                        if (loadRes)
                        {
                            // The name saved is the email returned by the user API, not the one
                            // typed. The refresh token is saved only when "remember" was chosen
                            // and the server returned a token.
                            SaveUserName(Email);
                            if (remmember && !string.IsNullOrEmpty(loginResult.RefreshToken))
                            {
                                SaveRefreshToken(Email, loginResult.RefreshToken);
                            }
                            IsLoggedIn = true;
                            AuthHeader = ProtectedData.Protect(UTF8Encoding.UTF8.GetBytes(loginResult.AuthBearer), UTF8Encoding.UTF8.GetBytes(StartTime), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                            OnLoginStateChanged();
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            finally
            {
                await delayTask;

                IsLoading = false;
                if (!IsLoggedIn)
                {
                    if (string.IsNullOrEmpty(ErrorMessage))
                    {
                        // The generic failure text is used only if no step stored a more specific
                        // message.
                        ErrorMessage = Loc.Login_LoginFailed;
                    }
                }
                else
                {
                    ErrorMessage = "OK";
                }
            }
        }
        internal void SetLocalization(string lang)
        {
            // A new localization replaces Loc through its setter, which also renames the demo
            // company label.
            Loc = new UILocalization(lang, MainProduct);
        }

		/// <summary>
		/// Uses an offline package instead of the network and skips the installer update check.
		/// Offline must be set before FinishLoading first runs; once the product list is built,
		/// FinishLoading returns early and the package has no effect.
		/// </summary>
		internal async Task OfflineLogin(OfflinePackage offlinePackage)
		{
			LoginProgressText = Loc.Login_AnonymousProgress;
			IsLoading = true;
			try
			{
				Offline = offlinePackage;
				await FinishLoading();

				LicenseNumber = -1;
				// Offline sessions share licence -1 with demo sessions but get their own company
				// type and label.
				CompanyName = Loc.OfflineInstall;
				CompanyType = CompanyTypeEnum.OfflinePackage;
				UserLanguage = null;
				UserCountry = null;
				Email = string.Empty;
				NewPrograms.Clear();
				IsLoggedIn = true;
				AuthHeader = null;

				OnLoginStateChanged();
			}
			finally
			{
				IsLoading = false;
			}
		}

		/// <summary>
		/// Raised after each successful login and after Logout, once all identity properties hold
		/// their new values.
		/// </summary>
		public event EventHandler LoginStateChanged;
		protected virtual void OnLoginStateChanged()
		{
			// Copying the delegate to a local variable means a handler removed between the null
			// check and the call cannot cause a NullReferenceException.
			var eh = LoginStateChanged;
			if (eh != null)
			{
				eh(this, new EventArgs());
			}
		}
	}
}
