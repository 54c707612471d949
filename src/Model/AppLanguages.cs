using System;
using System.Collections.Generic;
using System.Linq;
using ZalroTra.GuiTest.GUI;

namespace ZalroTra.GuiTest.Model
{
    /// <summary>
    /// One language the product's programs can run in. Id is the upper-case two-letter code used
    /// in Fine.ini and the product files (EN, CS, CH).
    /// </summary>
    internal class AppLanguage : ObservableObject
    {
        private string _name;

        public string Id { get; }

        public string Name { get => _name; set { if (value != _name) { _name = value; OnPropertyChanged(nameof(Name)); } } }

        internal AppLanguage(string id, UILocalization loc)
        {
            Id = id;
            Name = loc.GetLocaleName(id);
        }
    }

    /// <summary>
    /// The languages a product's programs offer, with a list sorted by name in the UI language.
    /// </summary>
    internal class AppLanguages : ObservableObject
    {
        public AppLanguage English { get; }

        public List<AppLanguage> SortedList { get => _sortedList;
            set { if (value != _sortedList) { _sortedList = value; OnPropertyChanged(nameof(SortedList)); } } }

        private Dictionary<string, AppLanguage> Languages = new Dictionary<string, AppLanguage>();
        private List<AppLanguage> _sortedList = new List<AppLanguage>();

        internal AppLanguages(ProductGroup product, UILocalization loc)
        {
            string strLanguages;
            switch (product)
            {
                case ProductGroup.FINEC:
                    strLanguages = "CS,EN";
                    break;
                case ProductGroup.TRUSS4:
                    strLanguages = "CS,DE,EN";
                    break;
                default:
                    strLanguages = "CS,DE,EN,ES,FR,CH,PL,PT,RU";
                    break;
            }
            foreach (var id in strLanguages.Split(','))
            {
                Languages.Add(id, new AppLanguage(id, loc));
            }
            English = Languages["EN"];
            SortList(loc);
        }

        /// <summary>
        /// The language of a culture name such as "cs-CZ"; Chinese ("zh-CN") is CH. Null when the
        /// product does not offer it.
        /// </summary>
        internal AppLanguage GetAppLang_ISO(string cultureName)
        {
            if (string.IsNullOrEmpty(cultureName)) return null;
            string code = cultureName.Split('-')[0];
            if (string.Equals(code, "zh", StringComparison.OrdinalIgnoreCase)) code = "CH";
            return GetAppLang_FineCode(code);
        }

        internal AppLanguage GetAppLang_FineCode(string code)
        {
            if (code == null) return null;
            return Languages.TryGetValue(code.ToUpperInvariant(), out AppLanguage lang) ? lang : null;
        }

        /// <summary>
        /// Names the languages in the UI language and sorts them by those names.
        /// </summary>
        internal void SortList(UILocalization loc)
        {
            foreach (var lang in Languages.Values)
            {
                lang.Name = loc.GetLocaleName(lang.Id);
            }
            SortedList = Languages.Values.OrderBy(l => l.Name, loc.ComparerCI).ToList();
        }
    }
}
