/*
 * Describes one program from a manifest XML element: an Id from the Name attribute, an optional
 * MainFile, the Shortcut element, and file associations with per-language type names. Name raises
 * change notifications. The GetLocalized methods try the requested language, then "EN", then fall
 * back to Id.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace ZalroTra.GuiTest.Model.Product;

public class ProgramManifest : ObservableObject
{
    public string Id { get; }
    private string _name;
    public string Name
    {
        get => _name;
        set
        {
            if (value != _name)
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }
    }
    public string Description { get; set; }

    public string MainFile { get; }

    /// <summary>
    /// Not filled by the constructor; GetLocalizedName and GetLocalizedDescription throw until
    /// these dictionaries are assigned.
    /// </summary>
    internal Dictionary<string, string> LocalizedNames = null;

    internal Dictionary<string, string> LocalizedDescriptions = null;
    /// <summary>
    /// One dictionary is shared by all associations, so with several Association elements the last
    /// one's names win for each language.
    /// </summary>
    internal Dictionary<string, string> LocalizedFileTypeNames = new();

    internal List<string> FileTypes = new();

    XElement xElement;
    XElement xShortcut;

    public ProgramManifest(XElement xel)
    {
        {
            xElement = xel;
            // The Name attribute is required; a missing one throws.
            string id = xElement.Attribute("Name").Value;
            this.Id = id;

            MainFile = xElement.Attribute("MainFile")?.Value;
            xShortcut = xElement.Element("Shortcut");

            foreach (var a in xElement.Elements("Association"))
            {
                string x = a.Attribute("Ext").Value;
                FileTypes.Add(x);
                string ftname = a.Attribute("Desc").Value;
                // The Desc attribute is stored as the English name under "EN".
                LocalizedFileTypeNames["EN"] = ftname;

                foreach (var l in a.Elements("Loc"))
                {
                    // Language ids are stored in uppercase, and the lookups do not normalize, so
                    // callers must pass uppercase codes.
                    string lang = l.Attribute("Id").Value.ToUpperInvariant();
                    string dsc = l.Attribute("Desc").Value;
                    LocalizedFileTypeNames[lang] = dsc;
                }
            }
        }
    }

    /// <summary>
    /// Returns localized name in language
    /// </summary>
    /// <param name="lang">Language name</param>
    /// <returns>locallized Name</returns>
    internal string GetLocalizedName(string lang)
    {
        // Example: for "DE" with only "EN" present, the EN value is returned; with neither
        // present, Id is returned.
        if (LocalizedNames.TryGetValue(lang, out var ret))
            return ret;

        if (LocalizedNames.TryGetValue("EN", out ret))
            return ret;
        return Id;
    }

    /// <summary>
    /// Returns localized description in language
    /// </summary>
    /// <param name="lang">Language name</param>
    /// <returns>locallized description</returns>
    internal string GetLocalizedDescription(string lang)
    {
        if (LocalizedDescriptions.TryGetValue(lang, out var ret))
            return ret;

        if (LocalizedDescriptions.TryGetValue("EN", out ret))
            return ret;
        return Id;
    }

    /// <summary>
    /// Gets localizednamefortype
    /// </summary>
    /// <param name="lang">lang</param>
    /// <returns>file type</returns>
    internal string GetLocalizedFileTypeName(string lang)
    {
        // Uses the same fallback chain, over the names collected from the Association elements.
        if (LocalizedFileTypeNames.TryGetValue(lang, out var ret))
            return ret;

        if (LocalizedFileTypeNames.TryGetValue("EN", out ret))
            return ret;
        return Id;
    }
}
