using ZalroTra.GuiTest.Model.Product;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ZalroTra.GuiTest.Model.User
{
    internal class UserSelectedFeatures
    {
        /// <summary>
        /// Name of the stored file, contains user preference of the install. It may becalled
        /// From Main install window, or from Patch window (CLI or brand new window)
        /// </summary>
        private const string FileName = "UserConfig.xml"; 

        /// <summary>
        /// Refernce to the product definition, required to decide which item is part of itas, or not
        /// </summary>
        internal readonly ProductDefinition ProductDefinition;

        /// <summary>
        /// Primary language of the install, null until it is set from the license
        /// </summary>
        private string PrimaryLanguage;

        /// <summary>
        /// Select architecture in the product file
        /// </summary>
        public ProductArchitecture UserSelectedArchitecture { get; set; }

        /// <summary>
        /// Identification of the version we are supposed to sync with
        /// </summary>
        public string CurrentVersionId { get; set; }

        /// <summary>
        /// Identification of the version we are maybe keept for some reason
        /// null in case it is not needed
        /// </summary>
        public string PreviousVersionId { get; set; }

        /// <summary>
        /// There might be the new (Future) version that we are downloading. After successful download, we switch
        /// Fuure => Current and Current => Previous
        /// </summary>
        public string FutureVersionId { get; set; }

        /// <summary>
        /// Dictionary of requested Program items for this product in install process
        /// string is Program Id from PRoductDefinition
        /// </summary>
        protected Dictionary<string, FeatureSelectState> ProgramSelection = new Dictionary<string, FeatureSelectState>();

        /// <summary>
        /// Dictionary of requested Locale items for this product in install process
        /// string is Locale Id from PRoductDefinition
        /// </summary>
        protected Dictionary<string, FeatureSelectState> LocaleSelection  = new Dictionary<string, FeatureSelectState>();


        /// <summary>
        /// Collection of all selected Items (it is precalculated, not dynamic, control do not need to be bound to this property
        /// </summary>
        public ObservableCollection<string> SelectedProgramsList = new ObservableCollection<string>();


        /// <summary>
        /// Collection of all selected Items (it is precalculated, not dynamic, control do not need to be bound to this property
        /// </summary>
        public ObservableCollection<string> SelectedLocalesList = new ObservableCollection<string>();

        /// <summary>
        /// Constructor initializes objects to the default value
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        internal UserSelectedFeatures(ProductDefinition product)
        {
            ProductDefinition = product;
            UserSelectedArchitecture = ProductArchitecture.X64;
            CurrentVersionId = null;
            PreviousVersionId = null;
            PrimaryLanguage = null;
        }

        /// <summary>
        /// Marks a program as user-selected regardless of its earlier state. It is added to
        /// SelectedProgramsList only when it was not already counted as selected, so repeated calls
        /// never add a duplicate entry.
        /// </summary>
        internal void ForceProgramSelected(string program)
        {
            FeatureSelectState preval;
            if (!ProgramSelection.TryGetValue(program, out preval))
            {
                preval = FeatureSelectState.Unknown;
            }

            ProgramSelection[program] = FeatureSelectState.UserSelected;
            if ((preval != FeatureSelectState.DefaultSelected )&&(preval != FeatureSelectState.UserSelected ))
            {
                SelectedProgramsList.Add(program);
            }
        }

        /// <summary>
        /// Is this program marked for installation?
        /// </summary>
        /// <param name="program"></param>
        /// <returns></returns>
        public bool IsProgramSelected(string program)
        {
            if (ProgramSelection.TryGetValue(program, out FeatureSelectState val))
            {
                return val == FeatureSelectState.DefaultSelected || val == FeatureSelectState.UserSelected;
            }
            else return false;
        }

        /// <summary>
        /// Is this locale marked for installation?
        /// </summary>
        /// <param name="locale"></param>
        /// <returns></returns>
        internal bool IsLocaleSelected(string locale)
        {
            if (LocaleSelection.TryGetValue(locale, out FeatureSelectState val))
            {
                return val == FeatureSelectState.DefaultSelected || val == FeatureSelectState.UserSelected;
            }
            else return false;
        }

        /// <summary>
        /// Update Feature Selection for the Program - simple user set checkbox state, update the model
        /// </summary>
        /// <param name="isDemoversion"></param>
        /// <param name="item"></param>
        internal void UpdateSelection(bool isDemoversion, ProgramItem item)
        {
            FeatureSelectState val;

            if (item.IsSelected)
            {
                // A demo item that is checked while the install is not a demo version is an
                // explicit user choice. Every other checked item is treated as a default.
                if (item.IsDemoversion && !isDemoversion)
                {
                    val = FeatureSelectState.UserSelected;
                }
                else
                     val = FeatureSelectState.DefaultSelected;
            }
            else
            {
                // Non-short-circuit OR, with both operands plain bools. An unchecked item counts
                // as a deliberate user removal unless it is a demo item and the install is not a
                // demo version; in that one case it stays DefaultUnselected.
                if (!item.IsDemoversion | isDemoversion)
                {
                    val = FeatureSelectState.UserUnselected;
                }
                else
                    val = FeatureSelectState.DefaultUnselected;
            }
            ProgramSelection[item.Id] = val;
            UpdateCollections();
        }

        /// <summary>
        /// Update Feature Selection for the Locale - simple user set checkbox state, update the model
        /// </summary>
        /// <param name="item"></param>
        internal void UpdateSelection(LocaleItem item)
        {
            //local update
            FeatureSelectState val;
            if (item.IsSelected)
            {
                // Checking the primary language restores its default state instead of recording a
                // user choice, so it still counts as licence-driven when the primary language
                // changes later.
                if (item.Id.Equals(PrimaryLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    val = FeatureSelectState.DefaultSelected;
                }
                else
                    val = FeatureSelectState.UserSelected;
            }
            else
            {
                val = FeatureSelectState.UserUnselected;
            }
            LocaleSelection[item.Id] = val;
            UpdateCollections();
        }

        /// <summary>
        /// Local helper function - simple compare two sets of strings and update "col" if and only if it differs
        /// </summary>
        /// <param name="col"></param>
        /// <param name="list"></param>
        protected void UpdateObservableCollection<T>(ObservableCollection<T> col, List<T> list)
        {
            // The value records whether the key is already in col. Keys still false after the scan
            // are appended; items in col but not in list are removed. Duplicates in list collapse
            // into one key.
            var inList = new Dictionary<T, bool>();
            foreach (var item in list)
            {
                inList[item] = false;
            }
            var toRemove = new List<int>();
            for (int i = 0; i < col.Count; i++)
            {
                var item = col[i];
                if (!inList.ContainsKey(item))
                {
                    toRemove.Add(i);
                }
                else
                {
                    inList[item] = true;
                }
            }
            // Indices are removed from highest to lowest, so earlier removals do not shift the
            // positions still waiting to be removed.
            for (int i = toRemove.Count - 1; i >= 0; i--)
            {
                col.RemoveAt(toRemove[i]);
            }

            foreach (var item in inList)
            {
                if (!item.Value) col.Add(item.Key);
            }
        }


        /// <summary>
        /// Update all collections that are suppoused to be shown on the UI based on live data from Program list and Locale Item
        /// </summary>
        protected void UpdateCollections()
        {
            List<string> tmplist = new List<string>();
            foreach (var item in ProgramSelection)
            {
                if (item.Value == FeatureSelectState.DefaultSelected 
                    || item.Value == FeatureSelectState.UserSelected)
                {
                    // Ids loaded from the file that the current product no longer defines stay in
                    // the dictionary and are written back on save, but they are never shown.
                    if (ProductDefinition.HasProgram(item.Key))
                    {
                        tmplist.Add(item.Key);
                    }
                }
            }
            UpdateObservableCollection(SelectedProgramsList, tmplist);

            tmplist.Clear();
            foreach (var item in LocaleSelection)
            {
                if (item.Value == FeatureSelectState.DefaultSelected 
                    || item.Value == FeatureSelectState.UserSelected)
                {
                    if (ProductDefinition.HasLocale(item.Key))
                    {
                        tmplist.Add(item.Key);
                    }
                }
            }

            UpdateObservableCollection(SelectedLocalesList, tmplist);
        }

        public void LoadSelectedFeatures(string installPath)
        {
            try
            {
                // A missing or unreadable file, or any load error, is swallowed. The object then
                // keeps its constructor defaults, and collections are refreshed only when the
                // stream path was reached.
                using (var fs = new FileStream(Path.Combine(installPath, FileName), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    LoadSelectedFeaturesStream(installPath, fs); //tady je třeba installPath jen pro kontorolu
                    //existeice specifických verzí
                }
            }
            catch
            {

            }
        }

        internal void LoadSelectedFeaturesStream(string installPath, Stream stream)
        {
            try
            {
                var doc = XDocument.Load(stream);
                var root = doc.Root;
                string attValue = root.Attribute("Architecture")?.Value;
                ProductArchitecture arch = ProductArchitectureHelper.ParseProductArchitecture(attValue);
                if (arch != ProductArchitecture.None) UserSelectedArchitecture = arch;

                // Without an install path the on-disk folders cannot be checked, so both version
                // ids are cleared.
                if (string.IsNullOrEmpty(installPath))
                {
                    CurrentVersionId = null;
                    PreviousVersionId = null;
                }
                else
                {
                    string attVerValue = root.Attribute("CurrentVersion")?.Value;
                    // CurrentVersion is kept only when the fixed "Current" folder exists.
                    // PreviousVersion needs a folder named after its own id. If neither condition
                    // holds, the values already in memory are left unchanged.
                    if (!string.IsNullOrEmpty(attVerValue)
                        && Directory.Exists(Path.Combine(installPath, "Current")))
                    {
                        //There is CurrentVersion and its corresponding installed files
                        CurrentVersionId = attVerValue;
                    }
                    string attPrevVerValue = root.Attribute("PreviousVersion")?.Value;
                    if (!string.IsNullOrEmpty(attPrevVerValue)
                        && Directory.Exists(Path.Combine(installPath, attPrevVerValue)))
                    {
                        //There is PreviousVersion and its corresponding installed files, we will keep it!
                        PreviousVersionId = attPrevVerValue;
                    }
                    // A previous version equal to the current one would be redundant, so it is
                    // dropped. For example, "5.1" and "5.1" leave only CurrentVersionId set.
                    if (string.Equals(CurrentVersionId, PreviousVersionId, StringComparison.Ordinal))
                    {
                        PreviousVersionId = null;
                    }
                }

                foreach (var element in root.Elements("ProgramSelection"))
                {
                    // Entries with a missing Id or State, or with an unrecognised state, are
                    // skipped. Duplicate ids keep the last one read.
                    if (LoadSelectionData(element, out string id, out FeatureSelectState state))
                    {
                        ProgramSelection[id] = state;
                    }
                }
                foreach (var element in root.Elements("LocaleSelection"))
                {
                    if (LoadSelectionData(element, out string id, out FeatureSelectState state))
                    {
                        LocaleSelection[id] = state;
                    }
                }

            }
            catch
            {

            }
            finally
            {
                // Runs even when parsing fails partway, so the UI lists match whatever part of the
                // file was applied.
                UpdateCollections();
            }
        }

        public void SaveSelectedFeatures(string installPath)
        {
            // FileMode.Create truncates any existing file. Exceptions are not caught here, unlike
            // in loading.
            using (var fs = new FileStream(Path.Combine(installPath, FileName), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                SaveSelectedFeaturesStream(fs);
            }
        }

        internal void SaveSelectedFeaturesStream(Stream stream)
        {
            var doc = new XDocument(new XElement("UserConfig", 
                new XAttribute("Product", ProductDefinition.DisplayName),
                new XAttribute("Architecture", UserSelectedArchitecture)));
            var root = doc.Root;
            if (!string.IsNullOrEmpty(CurrentVersionId))
            {
                root.Add(new XAttribute("CurrentVersion", CurrentVersionId));
            }
            if (!string.IsNullOrEmpty(PreviousVersionId))
            {
                root.Add(new XAttribute("PreviousVersion", PreviousVersionId));
            }
            // FutureVersion is written but never read back by LoadSelectedFeaturesStream, so it
            // does not survive a save and load cycle.
            if (!string.IsNullOrEmpty(FutureVersionId))
            {
                root.Add(new XAttribute("FutureVersion", FutureVersionId));
            }
            foreach (var item in ProgramSelection)
            {
                var xElement = CreateSelectionElement("ProgramSelection", item.Key, item.Value);
                if (xElement != null)
                {
                    root.Add(xElement);
                }
            }
            foreach (var item in LocaleSelection)
            {
                var xElement = CreateSelectionElement("LocaleSelection", item.Key, item.Value);
                if (xElement != null)
                {
                    root.Add(xElement);
                }
            }
            doc.Save(stream);
        }

        private XElement CreateSelectionElement(string type, string id, FeatureSelectState state)
        {
            string str;
            switch (state)
            {
                // Unknown and DefaultUnselected are not persisted. Both are derived again from the
                // licence and the product definition on the next run.
                case FeatureSelectState.Unknown:
                    return null;
                case FeatureSelectState.DefaultSelected:
                    str = "DefaultSelected";
                    break;
                case FeatureSelectState.DefaultUnselected:
                    return null;
                case FeatureSelectState.UserSelected:
                    str = "UserSelected";
                    break;
                case FeatureSelectState.UserUnselected:
                    str = "UserUnselected";
                    break;
                default: return null;
            }
            return new XElement(type, new XAttribute("Id", id), new XAttribute("State", str));
        }

        private bool LoadSelectionData(XElement xElement, out string id, out FeatureSelectState state)
        {
            var idAttrib = xElement.Attribute("Id");
            var stateAttrib = xElement.Attribute("State");
            if ((idAttrib != null) && (stateAttrib != null))
            {
                id = idAttrib.Value;
                var stateString = stateAttrib.Value;
                // Case-insensitive so that hand-edited files still parse. "DefaultUnselected" is
                // deliberately not accepted, to match what CreateSelectionElement writes.
                if (string.Equals(stateString, "DefaultSelected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.DefaultSelected;
                    return true;
                }
                if (string.Equals(stateString, "UserSelected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.UserSelected;
                    return true;
                }
                if (string.Equals(stateString, "UserUnselected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.UserUnselected;
                    return true;
                }
            }
            id = null;
            state = FeatureSelectState.Unknown;
            return false;
        }
        #region "4 States of selection items; these do not change much from previous version"
        public enum FeatureSelectState
        {
            Unknown,
            DefaultSelected,      //zakoupeno, předvolba v instalaci
            DefaultUnselected,    //zakoupeno, předvolba v instalaci je nevybrané -> důsledek DefaultSelected (vzhled: atypická šedivá?)
            UserSelected,    //Nezakoupeno, ale přidané uživatelem do selekce (vzhled: atrapa = selected a šedivá)
            UserUnselected   //Nezakoupeno nad rámec licence -> důsledek UserSelected (vzhled typické šedivé)
        }
        #endregion
        /// <summary>
        /// This is used to Update Program and Locale selections based on license after Validation of license file (main install form)-
        /// before moving UI from Page2 to Page 3 (when license filename is given)
        /// Input file is a list of langauges from the license that define list of Items and Program id present in the license
        /// </summary>
        /// <param name="preferedPrograms"></param>
        /// <param name="primaryLang"></param>
        internal void UpdateSelectedFeaturesBasedOnLicense(IList<string> preferedPrograms, string primaryLang)
        {
            //update program selection
            foreach (var item in preferedPrograms)  //licensed programs
            {
                if (ProductDefinition.HasProgram(item)) //this product has it
                {
                    if (ProgramSelection.TryGetValue(item, out FeatureSelectState state))
                    {
                        // A licensed program that the user explicitly removed stays removed. Every
                        // other existing state, including UserSelected, becomes DefaultSelected.
                        if (state != FeatureSelectState.UserUnselected )  //licencováno a uživatel to neodebral
                        {
                            ProgramSelection[item] = FeatureSelectState.DefaultSelected;  //licencováno, není nechtěné => celé DefaultSelected
                        }
                    }
                    else
                    {
                        ProgramSelection[item] = FeatureSelectState.DefaultSelected;   //licencováno, není nechtěné => celé DefaultSelected
                    }
                }
            }
            // Runs after the licensed pass, so only programs that are still absent become
            // DefaultUnselected.
            foreach (var item in ProductDefinition.GetPrograms())  //all my products
            {
                if (!ProgramSelection.ContainsKey(item.Id))
                {
                    ProgramSelection[item.Id] = FeatureSelectState.DefaultUnselected; //nelicencováno => unsetted
                }
            }

            UpdatePrimaryLanguageDefaults(primaryLang);
            UpdateCollections();

        }

        internal void UpdatePrimaryLanguageDefaults(string newPrimaryLang)
        {
            var prodLangs = new Dictionary<string, string>();
            foreach (var lang in ProductDefinition.GetLocales())
            {
                // Maps upper-case ids to the product's own casing. Two locale ids that differ only
                // in case would make Add throw.
                prodLangs.Add(lang.Id.ToUpperInvariant(), lang.Id);
            }

            // newPrimaryLang must not be null, or ToUpperInvariant throws. Ids are compared
            // upper-case from here on.
            newPrimaryLang = newPrimaryLang.ToUpperInvariant();
            if (!prodLangs.ContainsKey(newPrimaryLang))
            {
                if (newPrimaryLang.Equals("BR", StringComparison.Ordinal)) newPrimaryLang = "PT";  //Brazil portugese - hotfix
                if (newPrimaryLang.Equals("SK", StringComparison.Ordinal)) newPrimaryLang = "CS";  //Slovak where Slovakian localization missing
                if (newPrimaryLang.Equals("ZH", StringComparison.Ordinal)) newPrimaryLang = "CH";  //Chinese
                // Fallback chain: mapped code, then EN, then CS. If the product has none of these,
                // an id the product does not define is still stored as primary.
                if (!prodLangs.ContainsKey(newPrimaryLang))
                {
                    newPrimaryLang = "EN"; //en is fallback
                }
                if (!prodLangs.ContainsKey(newPrimaryLang))
                {
                    newPrimaryLang = "CS"; //cs is fallback
                }
            }
            //nastavit nový primární jazyk jako required a selected
            if (PrimaryLanguage != null)  //Primary language is null unitil we corectly set it!!! this results in constructor order value
            {
                // When the primary language changes, the old one loses its default selection
                // unless the user picked it explicitly.
                if (!newPrimaryLang.Equals(PrimaryLanguage, StringComparison.Ordinal))
                {
                    if (LocaleSelection.TryGetValue(PrimaryLanguage, out FeatureSelectState state))
                    {
                        if (state != FeatureSelectState.UserSelected)  //chcené uživatelem, ale nelicencováno je atrapa
                        {
                            LocaleSelection[PrimaryLanguage] = FeatureSelectState.DefaultUnselected;
                        }
                    }
                }
            }
            // Counts only locales the product defines, so stale ids loaded from file do not affect
            // the decision below.
            int selUserSelected = 0; //uživatelský jazyk
            int selDefaultSelected = 0;  //z licence - preffered

            //calculate selected (or) unselected inherited languages (default by licence)
            foreach (var sel in LocaleSelection)
            {
                if (prodLangs.ContainsKey(sel.Key.ToUpperInvariant()))
                {
                    if (sel.Value == FeatureSelectState.UserSelected) selUserSelected++;
                    if (sel.Value == FeatureSelectState.DefaultSelected) selDefaultSelected++;
                }
            }

            if (selUserSelected == 0)
            {
                //no manual languages was selected
                if (LocaleSelection.TryGetValue(newPrimaryLang, out FeatureSelectState state))
                {
                    // The new primary language is selected by default unless the user removed it.
                    // Even then it is forced back on when no other default is selected, so at
                    // least one licensed locale remains.
                    if (selDefaultSelected == 0 || state != FeatureSelectState.UserUnselected)
                    {
                        // Keys here use upper-case ids, while the final loop below uses product
                        // casing; the two match only when the product ids are upper-case.
                        LocaleSelection[newPrimaryLang] = FeatureSelectState.DefaultSelected;
                        selDefaultSelected++;
                    }
                }
                else
                {
                    LocaleSelection[newPrimaryLang] = FeatureSelectState.DefaultSelected;
                }
            }
            else
            {
                //manual language were selected
                if (LocaleSelection.TryGetValue(newPrimaryLang, out FeatureSelectState state))
                {
                    // Same rule as when nothing was picked manually, but a UserSelected primary
                    // keeps its user state.
                    if ((selDefaultSelected == 0 || state != FeatureSelectState.UserUnselected) && state != FeatureSelectState.UserSelected)
                    {
                        LocaleSelection[newPrimaryLang] = FeatureSelectState.DefaultSelected;
                        selDefaultSelected++;
                    }
                }
                else
                {
                    LocaleSelection[newPrimaryLang] = FeatureSelectState.DefaultSelected;
                }
            }

            //set inherited langauges (by licence) as not selected if it was not set by user already
            foreach (var item in ProductDefinition.GetLocales())
            {
                if (!LocaleSelection.TryGetValue(item.Id, out FeatureSelectState state))
                {
                    LocaleSelection[item.Id] = FeatureSelectState.DefaultUnselected;
                }
            }

            // Stored upper-case. UpdateSelection compares it case-insensitively.
            PrimaryLanguage = newPrimaryLang;

            UpdateCollections();

        }

        internal void SetNewVersion(string currentManifestVersion)
        {
            // A new manifest version shifts Current into Previous, even when Current was null.
            if (!string.Equals(currentManifestVersion, CurrentVersionId, StringComparison.Ordinal))
            {
                //versions differs...
                PreviousVersionId = CurrentVersionId;
                CurrentVersionId = currentManifestVersion;
                //Prev, Current, Future
            }
            // A pending future version that has become current or previous is no longer pending.
            if (string.Equals(CurrentVersionId, FutureVersionId, StringComparison.Ordinal))
            {
                FutureVersionId = null;
            }
            if (string.Equals(PreviousVersionId, FutureVersionId, StringComparison.Ordinal))
            {
                FutureVersionId = null;
            }
        }

        internal void Uninstall(string productFolder)
        {
            //informace o uživatelových verzích
            var fi = new FileInfo(Path.Combine(productFolder, FileName));
            if (fi.Exists)
            {
                fi.Delete();
            }
            //uninstallpath se maže někde jinde!
        }

        /// <summary>
        /// Null matches any slot that is null, so IsKnownVersion(null) is true whenever one of the
        /// three ids is unset.
        /// </summary>
        internal bool IsKnownVersion(string verid)
        {
            if (string.Equals(PreviousVersionId, verid, StringComparison.Ordinal)) return true;
            else
            if (string.Equals(CurrentVersionId, verid, StringComparison.Ordinal)) return true;
            else
            if (string.Equals(FutureVersionId, verid, StringComparison.Ordinal)) return true;
            else return false;
        }
    }

    
}
