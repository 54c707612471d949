using System;

namespace ZalroTra.GuiTest.Util
{
    internal static class VersionTools
    {
        /// <summary>
        /// Compares dotted versions part by part as numbers, e.g. "1.10" is above "1.9"; a missing
        /// part counts as 0, and an empty or null version is lower than any other. A part that is
        /// not a number is compared as text.
        /// </summary>
        internal static int CompareVersionStr(string a, string b)
        {
            bool emptyA = string.IsNullOrEmpty(a);
            bool emptyB = string.IsNullOrEmpty(b);
            if (emptyA || emptyB) return emptyA == emptyB ? 0 : (emptyA ? -1 : 1);

            var partsA = a.Split('.');
            var partsB = b.Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                string pa = i < partsA.Length ? partsA[i].Trim() : "0";
                string pb = i < partsB.Length ? partsB[i].Trim() : "0";
                int result = long.TryParse(pa, out long na) && long.TryParse(pb, out long nb)
                    ? na.CompareTo(nb)
                    : string.CompareOrdinal(pa, pb);
                if (result != 0) return Math.Sign(result);
            }
            return 0;
        }
    }
}
