/*
 * Converts between byte arrays and hex text that has no separators.
 */
using System;
using System.Text;

namespace AESDUKPTCore.Common
{
    public static class HexEncoding
    {
        /// <summary>
        /// Non-hex characters are skipped and counted in discarded; an odd last digit is dropped.
        /// </summary>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            discarded = 0;
            StringBuilder hex = new StringBuilder();
            // A null string reads as empty and gives an empty array.
            foreach (char c in hexString ?? "")
            {
                if (Uri.IsHexDigit(c))
                    hex.Append(c);
                else
                    discarded++;
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Only hex digits remain after the filter, so Convert.ToByte gets valid pairs; for
                // example "0A:FF" gives discarded 1 and the bytes 0A FF.
                bytes[i] = Convert.ToByte(hex.ToString(i * 2, 2), 16);
            }
            return bytes;
        }

        public static string ToString(byte[] bytes)
        {
            // BitConverter writes uppercase pairs joined by dashes, such as 0A-FF, and removing
            // the dashes gives 0AFF.
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
