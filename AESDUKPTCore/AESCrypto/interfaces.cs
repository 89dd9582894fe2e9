/*
 * Declares the AES DUKPT derivation contract, which works on byte arrays, and a key store that
 * adds keys, finds them by name and removes them by key set ID; DerivationPurpose names the two
 * derivation cases.
 */
using System;

namespace AESDUKPTCore.AESCrypto
{             
    public enum DerivationPurpose
    {
        _Initial_Key_,
        _Derivation_or_WorkingKey_,
    }


    public interface IAES_DUKPT
    {
        int KeyLength(KeyType kt);

        byte[] Derive_Initial_Key(byte[] BDK, KeyType keyType, byte[] initialKeyID);

        byte[] Derive_Key(byte[] derivationKey, KeyType keyType, byte[] derivationData);

        /// <summary>
        /// Produces a working key for a given usage and type straight from the BDK, initial key ID
        /// and transaction counter in one call.
        /// </summary>
        byte[] Host_Derive_Working_Key(byte[] BDK, KeyType deriveKeyType, KeyUsage workingKeyUsage,
                                       KeyType workingKeyType, byte[] initialKeyID, Int64 transactionCounter);
    }

    public interface IKeyStore
    {
        byte[] GetBDKValue(string keyName);
        void Add(ISymetricKey key);
        void Remove(string keySetID);
        ISymetricKey FindKey(string keyName);
    }
}
