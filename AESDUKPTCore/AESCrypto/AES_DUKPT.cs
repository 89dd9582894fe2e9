using System;

namespace AESDUKPTCore.AESCrypto
{
    /// <summary>
    /// AES DUKPT key derivation of ANSI X9.24-3-2017: the initial key from the BDK, the
    /// intermediate derivation keys for each set bit of the transaction counter, then the
    /// working key of the requested usage and type.
    /// </summary>
    public class AES_DUKPT : IAES_DUKPT
    {
        private const int _AES_BLOCK_SIZE = 16;

        /// <summary>
        /// Key length in bits.
        /// </summary>
        public int KeyLength(KeyType kt)
        {
            switch (kt)
            {
                case KeyType._3TDEA_:
                case KeyType._AES192_:
                    return 192;
                case KeyType._AES256_:
                    return 256;
                default:
                    return 128;
            }
        }

        public byte[] Derive_Initial_Key(byte[] BDK, KeyType keyType, byte[] initialKeyID)
        {
            byte[] derivationData = Create_Derivation_Data(DerivationPurpose._Initial_Key_, KeyUsage._Key_Derivation_Initial_Key_, keyType, initialKeyID, 0);
            return Derive_Key(BDK, keyType, derivationData);
        }

        /// <summary>
        /// Encrypts the derivation data once a block, with the block counter in byte 1, and keeps
        /// the leftmost key-length bits.
        /// </summary>
        public byte[] Derive_Key(byte[] derivationKey, KeyType keyType, byte[] derivationData)
        {
            int length = KeyLength(keyType) / 8;
            byte[] result = new byte[(length + _AES_BLOCK_SIZE - 1) / _AES_BLOCK_SIZE * _AES_BLOCK_SIZE];
            byte[] data = (byte[])derivationData.Clone();

            for (int i = 0; i < result.Length / _AES_BLOCK_SIZE; i++)
            {
                data[1] = (byte)(i + 1);
                Buffer.BlockCopy(AESCryptoService.AES_Encrypt_ECB(derivationKey, data), 0, result, i * _AES_BLOCK_SIZE, _AES_BLOCK_SIZE);
            }

            byte[] key = new byte[length];
            Buffer.BlockCopy(result, 0, key, 0, length);
            return key;
        }

        public byte[] Host_Derive_Working_Key(byte[] BDK, KeyType deriveKeyType, KeyUsage workingKeyUsage,
                                              KeyType workingKeyType, byte[] initialKeyID, Int64 transactionCounter)
        {
            byte[] derivationKey = Derive_Initial_Key(BDK, deriveKeyType, initialKeyID);

            // one intermediate derivation key for each set bit of the counter, from the top down
            long workingCounter = 0;
            for (long mask = 0x80000000; mask > 0; mask >>= 1)
            {
                if ((transactionCounter & mask) != 0)
                {
                    workingCounter |= mask;
                    byte[] data = Create_Derivation_Data(DerivationPurpose._Derivation_or_WorkingKey_, KeyUsage._Key_Derivation_, deriveKeyType, initialKeyID, workingCounter);
                    derivationKey = Derive_Key(derivationKey, deriveKeyType, data);
                }
            }

            byte[] workingData = Create_Derivation_Data(DerivationPurpose._Derivation_or_WorkingKey_, workingKeyUsage, workingKeyType, initialKeyID, transactionCounter);
            return Derive_Key(derivationKey, workingKeyType, workingData);
        }

        /// <summary>
        /// 16 bytes: version 01, block counter, key usage, algorithm, key length in bits, then the
        /// initial key ID (initial key) or its right half and the counter (other keys).
        /// </summary>
        public byte[] Create_Derivation_Data(DerivationPurpose purpose, KeyUsage keyUsage, KeyType keyType, byte[] initialKeyID, Int64 transactionCounter)
        {
            byte[] data = new byte[_AES_BLOCK_SIZE];
            int usage = UsageIndicator(keyUsage);
            int bits = KeyLength(keyType);

            data[0] = 0x01;
            data[1] = 0x01;
            data[2] = (byte)(usage >> 8);
            data[3] = (byte)usage;
            data[5] = (byte)keyType;
            data[6] = (byte)(bits >> 8);
            data[7] = (byte)bits;

            if (purpose == DerivationPurpose._Initial_Key_)
            {
                Buffer.BlockCopy(initialKeyID, 0, data, 8, 8);
            }
            else
            {
                Buffer.BlockCopy(initialKeyID, 4, data, 8, 4);
                data[12] = (byte)(transactionCounter >> 24);
                data[13] = (byte)(transactionCounter >> 16);
                data[14] = (byte)(transactionCounter >> 8);
                data[15] = (byte)transactionCounter;
            }
            return data;
        }

        private static int UsageIndicator(KeyUsage keyUsage)
        {
            switch (keyUsage)
            {
                case KeyUsage._Key_Encryption_Key_: return 0x0002;
                case KeyUsage._PIN_Encryption_: return 0x1000;
                case KeyUsage._Message_Authentication_Generation_: return 0x2000;
                case KeyUsage._Message_Authentication_Verification_: return 0x2001;
                case KeyUsage._Message_Authentication_Both_Ways_: return 0x2002;
                case KeyUsage._Data_Encryption_Encrypt_: return 0x3000;
                case KeyUsage._Data_Encryption_Decrypt_: return 0x3001;
                case KeyUsage._Data_Encryption_Both_Ways_: return 0x3002;
                case KeyUsage._Key_Derivation_: return 0x8000;
                default: return 0x8001;
            }
        }
    }
}
