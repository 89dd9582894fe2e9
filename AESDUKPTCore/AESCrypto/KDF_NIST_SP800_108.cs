using System;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;

using AESDUKPTCore.Common;
using AESDUKPTCore.KDF;

namespace AESDUKPTCore.AESCrypto
{
    /// <summary>
    /// Derives 128, 192 or 256-bit keys by running AES-CMAC over the derivation data with the base
    /// key, one 16-byte block per round.
    /// </summary>
    public class KDF_NIST_SP800_108
    {
        // Data members
        private CMAC_NIST_SP800_38B _cmacInstance = null;
        
        public KDF_NIST_SP800_108()
        {
            _cmacInstance = new CMAC_NIST_SP800_38B();
        }

        /// <summary>
        /// Both inputs are hex strings; the result is a hex string of keySize/4 characters and the
        /// return value is always 0.
        /// </summary>
        public int Derive(string baseKey, string keyDerivationData, int keySize, out string sDerivedKey)
        {
            int iRet = 0;

            sDerivedKey = string.Empty;

            try
            {
                // 128-bit keys use one round of derivation, 192-bit and 256-bit keys use two rounds of derivation
                // each round writes a 16-byte CMAC output into a 32-byte buffer
                // This buffer size works for all key derivation scenarios, although a couple of wasted buffer bytes
                byte[] outputKey = new byte[32];

                int inByteSize = 0;

                // convert key data from hex string to byte array
                byte[] key = HexEncoding.GetBytes(baseKey, out inByteSize);
                byte[] keydata = HexEncoding.GetBytes(keyDerivationData, out inByteSize);

                // maximum 2 rounds of key derivation
                byte round = GetRound(keySize);
                // The first derivation-data byte is taken as the starting round counter and is
                // incremented per round, so callers must place the counter there.
                byte roundNum = keydata[0];

                for (byte idx = 0; idx < round; idx++)
                {
                    // assign to incremental round number
                    keydata[0] = roundNum;

                    // for debugging mode, log the data
                    Log(HexEncoding.ToString(keydata));

                    byte[] cmac = _cmacInstance.GenerateAESCMAC(key, keydata);

                    if(cmac != null)
                    {
                        // Round 0 fills bytes 0-15 and round 1 fills bytes 16-31; a null CMAC
                        // leaves that block zero.
                        Buffer.BlockCopy(cmac, 0, outputKey, idx * 16, cmac.Length);
                    }

                    roundNum++;
                }

                // Two rounds give 32 bytes; a 192-bit key keeps only the first 24 of them, 48 hex
                // characters.
                sDerivedKey = GeKey(keySize, outputKey);
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type and stack trace are
                // dropped.
                throw new Exception(ex.Message);
            }

            return iRet;
        }

        /// <summary>
        /// keySize is in bits; any value other than 128, 192 or 256 throws before any CMAC is
        /// computed.
        /// </summary>
        private byte GetRound(int keySize)
        {
            byte round = 1;

            switch (keySize)
            {
                // 2TDEA, AES128
                case 128:
                    round = 1;
                    break;
                // 3TDEA, AES192, AES256
                case 192:
                case 256:
                    round = 2;
                    break;
                default:
                    throw new Exception(string.Format("Unsupport key size: {0}", keySize));
            }

            return round;
        }

        /// <summary>
        /// Truncates the 32-byte buffer to keySize bits, two hex characters per byte: 128 gives 32
        /// characters, 256 gives 64.
        /// </summary>
        private string GeKey(int keySize, byte[] key)
        {
            string sRet = string.Empty;

            try
            {
                string derrivedKey = HexEncoding.ToString(key);

                switch (keySize)
                {
                    // 2TDEA, AES128
                    case 128:
                        sRet = derrivedKey.Substring(0, 32);
                        break;
                    // 3TDEA, AES192
                    case 192:
                        sRet = derrivedKey.Substring(0, 48);
                        break;
                    // AES256
                    case 256:
                        sRet = derrivedKey.Substring(0, 64);
                        break;
                    default:
                        throw new Exception(string.Format("Unsupport key size: {0}", keySize));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return sRet;
        }

        private void Log(string data)
        {
            // Debug.Print is compiled out of release builds, so the key data is only printed when
            // DEBUG is defined.
            Debug.Print(string.Format(data));
        }
    }
}
