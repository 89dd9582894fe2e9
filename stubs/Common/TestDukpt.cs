// Part of the stand-ins: TDES DUKPT of ANSI X9.24-1 with the standard's public test BDK, shared
// by the simulated readers (which encrypt and MAC with it) and the LocalHSM stand-in (which
// decrypts and MACs with it).
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Stubs
{
    public static class TestDukpt
    {
        public static readonly byte[] BDK = Hex("0123456789ABCDEFFEDCBA9876543210");

        static readonly byte[] KeyMask = Hex("C0C0C0C000000000C0C0C0C000000000");
        static readonly byte[] DataVariant = Hex("0000000000FF00000000000000FF0000");
        static readonly byte[] MacVariant = Hex("000000000000FF00000000000000FF00");
        static readonly byte[] PinVariant = Hex("00000000000000FF00000000000000FF");

        public static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Moves a KSN on to the next transaction: its counter goes up by one. Returns a copy.
        /// </summary>
        public static byte[] NextKSN(byte[] ksn)
        {
            int counter = ((ksn[7] & 0x1F) << 16 | ksn[8] << 8 | ksn[9]) + 1;
            ksn[7] = (byte)(ksn[7] & 0xE0 | counter >> 16 & 0x1F); ksn[8] = (byte)(counter >> 8); ksn[9] = (byte)counter;
            return ksn.ToArray();
        }

        public static byte[] InitialKey(byte[] bdk, byte[] ksn)
        {
            byte[] reg = ksn.Take(8).ToArray();
            reg[7] &= 0xE0;
            return Tdes(bdk, reg, true, CipherMode.ECB).Concat(Tdes(Xor(bdk, KeyMask), reg, true, CipherMode.ECB)).ToArray();
        }

        /// <summary>
        /// The transaction key of a 10-byte KSN: one non-reversible step for each set counter bit.
        /// </summary>
        public static byte[] TransactionKey(byte[] bdk, byte[] ksn)
        {
            byte[] key = InitialKey(bdk, ksn);
            byte[] reg = ksn.Skip(2).ToArray();
            int counter = (reg[5] & 0x1F) << 16 | reg[6] << 8 | reg[7];
            reg[5] &= 0xE0; reg[6] = 0; reg[7] = 0;
            for (int bit = 0x100000; bit > 0; bit >>= 1)
            {
                if ((counter & bit) == 0) continue;
                reg[5] |= (byte)(bit >> 16); reg[6] |= (byte)(bit >> 8); reg[7] |= (byte)bit;
                byte[] right = Xor(Des(key.Take(8).ToArray(), Xor(reg, key.Skip(8).ToArray())), key.Skip(8).ToArray());
                byte[] k2 = Xor(key, KeyMask);
                byte[] left = Xor(Des(k2.Take(8).ToArray(), Xor(reg, k2.Skip(8).ToArray())), k2.Skip(8).ToArray());
                key = left.Concat(right).ToArray();
            }
            return key;
        }

        public static byte[] DataKey(byte[] ksn) { return Xor(TransactionKey(BDK, ksn), DataVariant); }

        public static byte[] MacKey(byte[] ksn) { return Xor(TransactionKey(BDK, ksn), MacVariant); }

        public static byte[] PinKey(byte[] ksn) { return Xor(TransactionKey(BDK, ksn), PinVariant); }

        /// <summary>
        /// The block that loads a DUKPT key into a simulated reader: KSN (10), its initial key
        /// encrypted under the test BDK (16), KCV (3).
        /// </summary>
        public static byte[] KeyBlock(byte[] ksn)
        {
            var ipek = InitialKey(BDK, ksn);
            return ksn.Concat(Cbc(BDK, ipek, true)).Concat(Cbc(ipek, new byte[8], true).Take(3)).ToArray();
        }

        /// <summary>
        /// TDES CBC with a zero IV over the data padded with zeros to whole blocks.
        /// </summary>
        public static byte[] Cbc(byte[] key, byte[] data, bool encrypt)
        {
            byte[] padded = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, padded, data.Length);
            return Tdes(key, padded, encrypt, CipherMode.CBC);
        }

        /// <summary>
        /// The last block of the CBC encryption.
        /// </summary>
        public static byte[] CbcMac(byte[] key, byte[] data)
        {
            byte[] cipher = Cbc(key, data, true);
            return cipher.Skip(cipher.Length - 8).ToArray();
        }

        static byte[] Tdes(byte[] key, byte[] data, bool encrypt, CipherMode mode)
        {
            // TripleDES refuses a key with two equal halves, which is single DES.
            if (key.Take(8).SequenceEqual(key.Skip(8)))
                return Des(key.Take(8).ToArray(), data, encrypt, mode);
            using (var tdes = TripleDES.Create())
            {
                tdes.Mode = mode; tdes.Padding = PaddingMode.None; tdes.IV = new byte[8];
                tdes.Key = key;
                using (var t = encrypt ? tdes.CreateEncryptor() : tdes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        static byte[] Des(byte[] key, byte[] data, bool encrypt = true, CipherMode mode = CipherMode.ECB)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                des.Mode = mode; des.Padding = PaddingMode.None; des.IV = new byte[8];
                using (var t = encrypt ? des.CreateEncryptor(key, new byte[8]) : des.CreateDecryptor(key, new byte[8]))
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        static byte[] Xor(byte[] a, byte[] b)
        {
            return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
        }
    }
}
