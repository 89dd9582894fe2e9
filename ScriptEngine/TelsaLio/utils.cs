using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelsaLio
{
    public static class utils
    {
        public static string ByteArrayToHexString(byte[] data)
        {
            return data == null ? "" : BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            hex = hex ?? "";
            if (hex.Length % 2 != 0)
            {
                throw new ArgumentException("Hex string has an odd length: " + hex);
            }
            byte[] ret = new byte[hex.Length / 2];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return ret;
        }

        /// <summary>
        /// With trim, the NUL padding and white space around the text are dropped.
        /// </summary>
        public static string HexToASCIIString(string hex, bool trim = false)
        {
            string s = Encoding.ASCII.GetString(HexStringToByteArray(hex));
            return trim ? s.Trim('\0', ' ', '\t', '\r', '\n') : s;
        }

        public static string ASCIIStringToHex(string text)
        {
            return ByteArrayToHexString(Encoding.ASCII.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Reverses the byte order: "1234" gives "3412".
        /// </summary>
        public static string HexStringSwapOrder(string hex)
        {
            var bytes = HexStringToByteArray(hex);
            Array.Reverse(bytes);
            return ByteArrayToHexString(bytes);
        }

        /// <summary>
        /// The BER length field in hex: "7F", "81C8", "820100", "83010000".
        /// </summary>
        public static string HexTLVLength(int length)
        {
            if (length < 128) return length.ToString("X2");
            if (length < 256) return "81" + length.ToString("X2");
            if (length < 65536) return "82" + length.ToString("X4");
            return "83" + length.ToString("X6");
        }

        /// <summary>
        /// A length of -1 takes the rest of the array.
        /// </summary>
        public static T[] SubArray<T>(T[] data, int start, int length)
        {
            if (length < 0) length = data.Length - start;
            T[] ret = new T[length];
            Array.Copy(data, start, ret, 0, length);
            return ret;
        }

        public static UInt16 GetLittleEndianU16(string hex)
        {
            return BitConverter.ToUInt16(HexStringToByteArray(hex.Substring(0, 4)), 0);
        }

        public static UInt32 GetLittleEndianU32(string hex)
        {
            return BitConverter.ToUInt32(HexStringToByteArray(hex.Substring(0, 8)), 0);
        }

        /// <summary>
        /// Items of a that no item of b compares equal to (0) go to onlyA, and the other way round.
        /// Without a comparer the items' own CompareTo is used.
        /// </summary>
        public static void CompareList<T>(IEnumerable<T> a, IEnumerable<T> b, out IEnumerable<T> onlyA, out IEnumerable<T> onlyB, Func<T, T, int> comparer = null)
        {
            comparer = comparer ?? Comparer<T>.Default.Compare;
            onlyA = a.Where(x => !b.Any(y => comparer(x, y) == 0)).ToList();
            onlyB = b.Where(y => !a.Any(x => comparer(x, y) == 0)).ToList();
        }
    }

    /// <summary>
    /// The same conversions for callers that write them as extension methods.
    /// </summary>
    public static class utilsExtension
    {
        public static string HexToASCIIString(this string hex, bool trim = false)
        {
            return utils.HexToASCIIString(hex, trim);
        }

        public static string HexStringSwapOrder(this string hex)
        {
            return utils.HexStringSwapOrder(hex);
        }

        public static string ByteArrayToHexString(this byte[] data)
        {
            return utils.ByteArrayToHexString(data);
        }
    }
}
