using System;

namespace ZalroTra.GuiTest.Util
{
    internal static class HexConvert
    {
        /// <summary>
        /// "0aFF" gives { 0x0A, 0xFF }; an odd length or a character that is not hex throws.
        /// </summary>
        internal static byte[] FromHexChars(string hex)
        {
            if (hex.Length % 2 != 0) throw new FormatException("Odd number of hex characters");
            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return result;
        }
    }
}
