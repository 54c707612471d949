/*
 * Maps an architecture string to ProductArchitecture, matching "X64" or "X86" ignoring case; null,
 * empty or any other text gives ProductArchitecture.Unknown instead of throwing.
 */
using System;

namespace ZalroTra.GuiTest.Model.Product
{
    public static class ProductArchitectureHelper
    {
        public static ProductArchitecture ParseProductArchitecture(string value)
        {
            if (string.Equals(value, "X64", StringComparison.OrdinalIgnoreCase))
                return ProductArchitecture.X64;
            if (string.Equals(value, "X86", StringComparison.OrdinalIgnoreCase))
                return ProductArchitecture.X86;
            return ProductArchitecture.Unknown;
        }
    }
}
