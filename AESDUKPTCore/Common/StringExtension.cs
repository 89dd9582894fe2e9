using System;

namespace AESDUKPTCore.Common
{
    public static class StringExtension
    {
        /// <summary>
        /// A method to remove spaces in a string and trim it
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string TrimAndReduce(this string str)
        {
            // Spaces are already removed, so Trim only strips tabs, newlines and similar
            // whitespace at the ends.
            return ConvertWhitespacesToSingleSpaces(str).Trim();
        }

        /// <summary>
        /// A method to remove space in a string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ConvertWhitespacesToSingleSpaces(this string value)
        {
            // Removes every U+0020 space, e.g. "0A 1B" becomes "0A1B"; tabs and newlines stay.
            return value.Replace(" ", "");
        }
    }
}
