/*
 * Names the key types and key usages the DUKPT code works with, and a plain key record (an
 * interface plus a class of auto-properties) for a key store to hold; nothing here derives or
 * checks a key.
 */
using System.Security.Cryptography;

using AESDUKPTCore.Common;

namespace AESDUKPTCore.AESCrypto
{
    /// <summary>
    /// Members take the values 0 to 4 in declaration order, so reordering them changes any number
    /// already stored or compared.
    /// </summary>
    public enum KeyType
    {
        _2TDEA_,
        _3TDEA_,
        _AES128_,
        _AES192_,
        _AES256_,
    }

    /// <summary>
    /// Values run from 0 upward in declaration order, so new usages must go at the end to keep
    /// existing numbers.
    /// </summary>
    public enum KeyUsage
    {
        _Key_Encryption_Key_,
        _PIN_Encryption_,
        _Message_Authentication_Generation_,
        _Message_Authentication_Verification_,
        _Message_Authentication_Both_Ways_,
        _Data_Encryption_Encrypt_,
        _Data_Encryption_Decrypt_,
        _Data_Encryption_Both_Ways_,
        _Key_Derivation_,
        _Key_Derivation_Initial_Key_,
    }

    public interface ISymetricKey
    {
        string KeySetID { get; set; }

        string Name { get; set; }

        KeyType KeyType { get; set; }

        /// <summary>
        /// The key value is held in clear as a string, and its format is not checked here.
        /// </summary>
        string ClearTextValue { get; set; }

        KeyAttributes Attributes { get; set; }

        string Description { get; set; }
    }

    /// <summary>
    /// Further attributes of a stored key; none is defined yet.
    /// </summary>
    public class KeyAttributes
    {
    }

    /// <summary>
    /// A key as the key store holds it.
    /// </summary>
    public class CSymetricKey : ISymetricKey
    {
        public string KeySetID { get; set; }

        public string Name { get; set; }

        public KeyType KeyType { get; set; }

        public string ClearTextValue { get; set; }

        public KeyAttributes Attributes { get; set; }

        public string Description { get; set; }
    }
}
