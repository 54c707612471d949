/*
 * Holds the user-interface texts for one language, read from a single XML resource that is loaded
 * once and shared by every instance. The constructor picks a culture and comparers for the
 * language, then walks each Text element, choosing its translation for the language or falling
 * back to English and then to the Id itself. The resulting Id-to-text map is copied by reflection
 * into the public string properties whose names match, so a new text needs both a property and an
 * XML Id of the same name. Language display names are gathered separately for GetLocaleName, and
 * the window title gets the product name appended last.
 */
namespace ZalroTra.GuiTest.GUI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using System.Xml.Linq;
    using ZalroTra.GuiTest.Model;
    using ZalroTra.GuiTest.Model.Machine;

    internal class UILocalization
    {
        /// <summary>
        /// Shared by all instances and never reloaded; each constructor only reads from it.
        /// </summary>
        private static XDocument Doc = null;
        /// <summary>
        /// Filled by the constructor from Ids starting with LangName_, keyed by the rest of the Id
        /// exactly as written.
        /// </summary>
        private Dictionary<string,string> LocaleNames = new Dictionary<string, string>();

        /// <summary>
        /// Runs once before first use of the class; if the resource is missing or is not
        /// well-formed XML, the exception surfaces as a type initialization failure and no instance
        /// can be made.
        /// </summary>
        static UILocalization()
        {
            string path = "/Resources/Localization.xml";
            // Initialize
            Doc = XDocument.Load(Application.GetResourceStream(new Uri(path, UriKind.Relative)).Stream);
        }

        public CultureInfo Culture { get; private set; }
        
        /// <summary>
        /// Culture-aware comparers for the chosen language, one ignoring case and one respecting
        /// it.
        /// </summary>
        public StringComparer ComparerCI { get; private set; }
        public StringComparer ComparerCS { get; private set; }
        /// <summary>
        /// Lowercases the id before lookup and returns the id itself when no name is known; for
        /// example an Id LangName_en stores its text under en, so GetLocaleName("EN") finds it.
        /// </summary>
        public string GetLocaleName( string id ) { string name; return LocaleNames.TryGetValue(id.ToLowerInvariant(), out name) ? name : id; }
        /// <summary>
        /// Like every public string property here, set only by the constructor from the XML text
        /// whose Id equals the property name.
        /// </summary>
        public string LangCode { get; private set; }
        public string LangTitle { get; private set; }
        public BitmapSource LangIcon { get; private set; }
        /// <summary>
        /// Holds the translated title followed by the product name, which the constructor appends
        /// at its end.
        /// </summary>
        public string WindowTitle { get; private set; }
        public string Login_Title { get; private set; }
        public string Login_Email { get; private set; }
        public string Login_Password { get; private set; }
        public string Login_Remmember { get; private set; }
        public string Login_LoginBtn { get; private set; }
        public string Login_LoginProgress { get; private set; }
        public string Login_LoginBadPassword { get; private set; }
        public string Login_LoginBadPermanent { get; private set; }
        public string Login_LoginFailed { get; private set; }
        public string Login_AnonymousProgress { get; private set; }
        public string Login_SelfUpdateProgress { get; private set; }
        public string Login_Anonymous { get; private set; }
        public string Login_InfoText1 { get; private set; }
        public string Login_InfoText2_ForgottenPassword { get; private set; }
        public string Login_InfoText3_ContactUs { get; private set; }
        public string Login_InfoText4 { get; private set; }
        public string Demoversion { get; private set; }
        public string OfflineInstall { get; private set; }
        public string UpgradeQuestion { get; private set; }
        public string ProductStatus_Info_LicensedAvailable { get; private set; }
        public string ProductStatus_Info_LicensedInstalledCurrent { get; private set; }
        public string ProductStatus_Info_LicensedInstalledOutdated { get; private set; }
        public string ProductStatus_Info_DemoversionAvailable { get; private set; }
        public string ProductStatus_Info_DemoversionInstalledCurrent { get; private set; }
        public string ProductStatus_Info_DemoversionInstalledOutdated { get; private set; }
        public string ProductStatus_Info_OfflineAvailable { get; private set; }
        public string ProductStatus_Info_SelectedFeatures { get; private set; }
        public string ProductStatus_Info_SelectedHelpLanguages { get; private set; }
        public string ProductStatus_Info_EnvironmentTitle { get; private set; }
        public string ProductStatus_Info_EnvironmentLanguage { get; private set; }
        public string ProductStatus_Info_EnvironmentCountry { get; private set; }
        public string ProductStatus_Action_Features { get; private set; }
        public string ProductStatus_Action_Environment { get; private set; }
        public string ProductStatus_Action_ConfigureInstall { get; private set; }
        public string ProductStatus_Action_InstallService { get; private set; }
        public string ProductStatus_Action_RemoveService { get; private set; }
        public string ProductStatus_Action_CreateOffline { get; private set; }
        public string ProductStatus_Action_RevertUpdate { get; private set; }
        public string ProductStatus_Action_Install { get; private set; }
        public string ProductStatus_Action_Update { get; private set; }
        public string ProductStatus_Action_Modify { get; private set; }
        public string ProductStatus_Action_Repair { get; private set; }
        public string ProductStatus_Action_Remove { get; private set; }
        public string ProductFeatures_Title_Programs { get; private set; }
        public string ProductFeatures_Title_Help { get; private set; }
        public string ProductFeatures_Error_NoProgram { get; private set; }
        public string ProductFeatures_Error_NoHelp { get; private set; }
        public string ProductFeatures_Action_Confirm { get; private set; }
        public string ProductFeatures_Action_Cancel { get; private set; }
        public string InstallConfig_Title { get; private set; }
        public string InstallConfig_Param_Path { get; private set; }
        public string InstallConfig_Param_Architecture { get; private set; }
        public string InstallConfig_Architecture_x86_32 { get; private set; }
        public string InstallConfig_Architecture_x86_64 { get; private set; }
        public string InstallConfig_Error_PathInvalid { get; private set; }
        public string InstallConfig_Error_PathNotWritable { get; private set; }
        public string InstallConfig_Error_PathNoFreeSpace { get; private set; }
        public string InstallConfig_Action_Confirm { get; private set; }
        public string InstallConfig_Action_Cancel { get; private set; }
        public string EnvironmentConfig_Title { get; private set; }
        public string EnvironmentConfig_Param_AppLang { get; private set; }
        public string EnvironmentConfig_Param_TargetCountry { get; private set; }
        public string EnvironmentConfig_Info_SettingsInProgram { get; private set; }
        public string EnvironmentConfig_Info_SettingsMenuName { get; private set; }
        public string ProgressInfo_Title_ProductInstall { get; private set; }
        public string ProgressInfo_Title_ProductUpdate { get; private set; }
        public string ProgressInfo_Title_ProductRepair { get; private set; }
        public string ProgressInfo_Title_ProductModify { get; private set; }
        public string ProgressInfo_Title_ProductRemoval { get; private set; }
        public string ProgressInfo_Title_ServiceInstall { get; private set; }
        public string ProgressInfo_Title_ServiceRemoval { get; private set; }
        public string ProgressInfo_Title_OfflinePackage { get; private set; }
        public string ProgressInfo_Info_InstallMaterials { get; private set; }
        public string ProgressInfo_Info_RemovalMaterials { get; private set; }
        public string ProgressInfo_Link_VideosTutorials { get; private set; }
        public string ProgressInfo_Link_EngineeringManuals { get; private set; }
        public string ProgressInfo_Link_OnlineHelp { get; private set; }
        public string ProgressInfo_Link_ProductPage { get; private set; }
        public string ProgressInfo_Link_OnlineShop { get; private set; }
        public string ProgressInfo_Action_Abort { get; private set; }
        public string ProgressResult_Title_ProductInstallOk { get; private set; }
        public string ProgressResult_Title_ProductInstallFail { get; private set; }
        public string ProgressResult_Title_ProductInstallAbort { get; private set; }
        public string ProgressResult_Title_ProductRemovalOk { get; private set; }
        public string ProgressResult_Title_ProductRemovalFail { get; private set; }
        public string ProgressResult_Title_ServiceInstallOk { get; private set; }
        public string ProgressResult_Title_ServiceInstallFail { get; private set; }
        public string ProgressResult_Title_ServiceInstallAbort { get; private set; }
        public string ProgressResult_Title_OfflineCreateOk { get; private set; }
        public string ProgressResult_Title_OfflineCreateFail { get; private set; }
        public string ProgressInfo_Info_Materials { get; private set; }
        public string ProgressInfo_Info_RunInstructions { get; private set; }
        public string ProgressInfo_Info_OfflineRunInstructions { get; private set; }
        public string ProgressInfo_Info_Support { get; private set; }
        public string ProgressResult_Action_Close { get; private set; }
        public string Footer_LicenseNumber { get; private set; }
        public string Footer_CustomerNumber { get; private set; }
        public string Footer_Login { get; private set; }
        public string Footer_Logout { get; private set; }
        public string Shortcut_ProductUpdate { get; private set; }
        public string Shortcut_FineLicensingService { get; private set; }
        public string Shortcut_LicenseManager { get; private set; }

        /// <summary>
        /// lang is used three ways: in the icon resource name, as the culture name (except CH), and
        /// as the XML child element name to match.
        /// </summary>
        internal UILocalization(string lang, ProductGroup product)
        {
            // Try to get lang icon
            string path = "/Resources/lang_" + lang + ".png";
            // Any failure while creating the image is swallowed, leaving LangIcon null.
            try { LangIcon = new BitmapImage(new Uri("pack://application:,,,"+path, UriKind.Absolute)); } catch {}

            // Create culture
            string cul_code = lang;
            // CH is the one code mapped to another culture name; every other code goes to
            // CultureInfo unchanged, and an unknown name throws there, outside the try block
            // below.
            if (lang.Equals("CH", StringComparison.OrdinalIgnoreCase)) cul_code = "zh-CN";
            Culture = new CultureInfo(cul_code);
            ComparerCI = Culture.CompareInfo.GetStringComparer(CompareOptions.IgnoreCase);
            ComparerCS = Culture.CompareInfo.GetStringComparer(CompareOptions.None);

            // Any exception in this block, such as a Text without an Id attribute or two Texts
            // sharing an Id, drops to the catch, which overwrites every string property with its
            // own name.
            try
            {
                var localized = Doc;

                Dictionary<string, string> locale = new Dictionary<string, string>();
                foreach (var text in localized.Root.Elements("Text"))
                {
                    string key = text.Attribute("Id").Value;
                    // Default
                    string def_value = key;
                    // Stays null unless a child element is named exactly like lang, compared
                    // ordinally and case-sensitively.
                    string lang_value = null;
                    // If a Text has several children with the same name, the last one wins.
                    foreach (var lang_code in text.Elements())
                    {
                        // Read
                        string code = lang_code.Name.LocalName;
                        XmlReader reader = lang_code.CreateReader();
                        reader.MoveToContent();
                        // Inner XML keeps any nested markup as text, and a literal backslash-n
                        // pair becomes a real line break.
                        string value = reader.ReadInnerXml().Replace("\\n", "\n");
                        // Fallback order for a missing translation is English if present,
                        // otherwise the Id itself; a Text with Id Footer_Login and only an en
                        // child yields the English text when lang is de.
                        if (code.Equals("en")) def_value = value; // default error value is always english
                        if (code.Equals(lang)) lang_value = value;
                    }
                    // Missing translations are announced in a message box only on a development
                    // machine; elsewhere the fallback is used silently.
                    if (lang_value == null) { lang_value = def_value; if ( MachineInfo.Instance.IsDevMachine) MessageBox.Show("Missing translation " + key + " for " + lang); } // try english instead

                    // Special locale strings
                    if (key.StartsWith("LangName_", StringComparison.Ordinal)) { var code = key.Substring(9); LocaleNames.Add(code, lang_value); }

                    // Parse into dictionary
                    locale.Add(key, lang_value);
                }
                
                // Set self fields according to what it says
                foreach (var prop in this.GetType().GetProperties())
                {
                    // Only string properties take part, so Culture, the comparers and LangIcon are
                    // left alone; names are matched against Ids with the dictionary's
                    // case-sensitive default comparer.
                    if (prop.PropertyType == typeof(string))
                    {
                        string value;
                        // A property with no matching Id shows its own name as its text, so
                        // OfflineInstall without an XML entry reads OfflineInstall.
                        if (locale.TryGetValue(prop.Name, out value)) prop.SetValue(this, value);
                        else { if (MachineInfo.Instance.IsDevMachine) MessageBox.Show("Missing translation " + prop.Name); prop.SetValue(this, prop.Name); }
                    }
                }
                
            }
            catch
            {
                // Set self fields according to what it says
                foreach (var prop in this.GetType().GetProperties())
                {
                    if (prop.PropertyType == typeof(string))
                    {
                        // After a parse failure every string property, including any already set,
                        // shows its property name, while names already added to LocaleNames stay.
                        prop.SetValue(this, prop.Name);
                    }
                }
            }

            // Custom window title
            string prod_name = string.Format("{0}", product); if (product == ProductGroup.FINEC) prod_name = "FIN EC";
            // Runs after either path, so after a parse failure the title reads WindowTitle
            // followed by the product; for ProductGroup.FINEC the product part is FIN EC, for
            // other values the value's string form.
            WindowTitle = WindowTitle + " - " + prod_name;
        }
    }
}
