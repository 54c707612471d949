using System.Text.RegularExpressions;

namespace ZalroTra.GuiTest.Util
{
    internal static class TextBlockHelper
    {
        /// <summary>
        /// Replaces each {PropertyName} in the text with that public property of the context, e.g.
        /// "Update {SelectedProductName}" gives "Update GEO5 2026". Unknown names stay as written.
        /// </summary>
        internal static string EvaluateString(object context, string text)
        {
            return Regex.Replace(text, @"\{(\w+)\}", match =>
            {
                var prop = context.GetType().GetProperty(match.Groups[1].Value);
                return prop == null ? match.Value : prop.GetValue(context)?.ToString() ?? "";
            });
        }
    }
}
