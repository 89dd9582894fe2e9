/*
 * Runs AES in ECB or CBC mode through one private Transform routine. Each public method fixes the
 * mode and the direction and passes its arguments on. Transform builds and disposes a fresh Aes
 * instance on every call and turns any exception into a null result.
 */
using System;
using System.Security.Cryptography;

namespace AESDUKPTCore.AESCrypto
{
    /// <summary>
    /// AES without padding: data must be whole 16-byte blocks, keys 16, 24 or 32 bytes. Each call
    /// returns null when the cipher refuses its input.
    /// </summary>
    public static class AESCryptoService
    {
        public static byte[] AES_Encrypt_ECB(byte[] key, byte[] data)
        {
            // ECB uses no IV, so passing null lets Transform fill in a zero block that this mode
            // ignores.
            return Transform(key, null, data, CipherMode.ECB, true);
        }

        public static byte[] AES_Encrypt_CBC(byte[] key, byte[] iv, byte[] data)
        {
            return Transform(key, iv, data, CipherMode.CBC, true);
        }

        /// <summary>
        /// With a zero IV.
        /// </summary>
        public static byte[] AES_Decrypt_CBC(byte[] data, byte[] key)
        {
            // The zero IV is a 16-byte array because an AES IV is always one block long.
            return Transform(key, new byte[16], data, CipherMode.CBC, false);
        }

        /// <summary>
        /// Data comes first and the key last here, which is the reverse of the order the encrypt
        /// methods take.
        /// </summary>
        public static byte[] AES_Decrypt_CBC(byte[] data, byte[] iv, byte[] key)
        {
            return Transform(key, iv, data, CipherMode.CBC, false);
        }

        private static byte[] Transform(byte[] key, byte[] iv, byte[] data, CipherMode mode, bool encrypt)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = mode;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    // A null IV becomes 16 zero bytes before the transform is created.
                    aes.IV = iv ?? new byte[16];
                    using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    {
                        // The whole buffer is handled in one call, so a length that is not a
                        // multiple of 16 throws and comes back as null.
                        return transform.TransformFinalBlock(data, 0, data.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Callers get null instead of an exception and must check for it before using the
                // result.
                return null;
            }
        }
    }
}
