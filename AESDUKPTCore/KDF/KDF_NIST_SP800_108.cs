/*
 * Derives AES keys of 128, 192 or 256 bits by running AES-CMAC repeatedly over a derivation data
 * block with a one-byte counter written into it. The 16-byte outputs are concatenated and the hex
 * result is cut to the key length. Both public methods share the CMAC instance built in the
 * constructor and the helpers GetRound and GeKey; they differ only in where the counter is written
 * and its start value. Failures are rethrown as plain Exception carrying the original message.
 */
using System;
using AESDUKPTCore.Common;
using System.Diagnostics;

namespace AESDUKPTCore.KDF
{
    /// <summary>
    /// NIST SP 800-108, "Recommendation for Key Derivation Using Pseudorandom Functions"
    /// </summary>
    public class KDF_NIST_SP800_108
    {
        #region Privae Fields
        /// <summary>
        /// One CMAC instance, reused for every round of every call.
        /// </summary>
        private CMAC_NIST_SP800_38B _cmacInstance = null;
        #endregion

        #region Public Methods
        public KDF_NIST_SP800_108()
        {
            _cmacInstance = new CMAC_NIST_SP800_38B();
        }
        /// <summary>
        /// The counter lives in byte 0 of the derivation data and starts from whatever value that
        /// byte already holds, rising by one each round.
        /// </summary>
        public int DeriveKey(string baseKey,
            string keyDerivationData, int keySize, out string sDerivedKey)
        {
            int returnCode = (int)ErrorCodes.NO_ERR;
            sDerivedKey = string.Empty;

            try
            {
                // Room for two 16-byte CMAC blocks, enough for the longest supported key.
                byte[] binKey = new byte[32];

                int nConvertedBytes = 0;
                byte[] binBaseKey = HexEncoding.GetBytes(baseKey, out nConvertedBytes);
                byte[] dataToHash = HexEncoding.GetBytes(keyDerivationData, out nConvertedBytes);

                // One round for 128-bit keys and two for 192 or 256 bits; other sizes throw here.
                byte nRound = this.GetRound(keySize);
                
                // If the data starts with 0x01, the rounds use 0x01 and then 0x02.
                byte counter = dataToHash[0];
                for (byte index = 0x00; index < nRound; index++)
                {
                    dataToHash[0] = counter;
                    this.Log(HexEncoding.ToString(dataToHash));
                    byte[] cmac = _cmacInstance.GenerateAESCMAC(binBaseKey, dataToHash);
                    if (cmac != null)
                    {
                        // The round index places each output: round 0 fills bytes 0 to 15 and
                        // round 1 fills bytes 16 to 31.
                        Buffer.BlockCopy(cmac, 0, binKey, index * 16, cmac.Length);
                    }

                    counter++;
                }

                // For a 192-bit key, two rounds yield 32 bytes (64 hex characters), and GeKey
                // keeps the first 48.
                sDerivedKey = this.GeKey(keySize, binKey);
            }
            catch (Exception excp)
            {
                // Rewraps as plain Exception, so callers catching AESDukptException will not catch
                // errors from here.
                throw new Exception(excp.Message);
            }

            return returnCode;
        }
        /// <summary>
        /// Here the counter starts at 0x01 and is written at iteratorLocation, which must index
        /// inside the decoded derivation data.
        /// </summary>
        public int DeriveFixedKey(string baseKey, int iteratorLocation, 
            string keyDerivationData, int keySize, out string sDerivedKey)
        {
            int returnCode = (int)ErrorCodes.NO_ERR;
            sDerivedKey = string.Empty;

            try
            {
                byte[] binKey = new byte[32];

                int nConvertedBytes = 0;
                byte[] binBaseKey = HexEncoding.GetBytes(baseKey, out nConvertedBytes);
                byte[] dataToHash = HexEncoding.GetBytes(keyDerivationData, out nConvertedBytes);

                byte nRound = this.GetRound(keySize);
                
                byte counter = 0x01;
                for (byte index = 0x00; index < nRound; index++)
                {
                    dataToHash[iteratorLocation] = counter;
                    this.Log(HexEncoding.ToString(dataToHash));
                    byte[] cmac = _cmacInstance.GenerateAESCMAC(binBaseKey, dataToHash);
                    if (cmac != null)
                    {
                        Buffer.BlockCopy(cmac, 0, binKey, index * 16, cmac.Length);
                    }

                    counter++;
                }

                sDerivedKey = this.GeKey(keySize, binKey);
            }
            catch (Exception excp)
            {
                throw new Exception(excp.Message);
            }

            // NO_ERR whenever the method returns; failures are thrown instead.
            return returnCode;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// get round
        /// </summary>
        /// <param name="keySize"></param>
        private byte GetRound(int keySize)
        {
            // Holds only until the switch runs; unsupported sizes throw instead of getting 1.
            byte nRounds = 1;
            switch (keySize)
            {
                case 128:
                    nRounds = 0x1;
                    break;

                case 192:
                case 256:
                    nRounds = 0x2;
                    break;

                default:
                    throw new Exception(string.Format("Unsupport key size: {0}", keySize));
            }

            return nRounds;
        }

        /// <summary>
        /// get key
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GeKey(int keySize, byte[] key)
        {
            string derivedKey = string.Empty;

            try
            {
                // Hex of all 32 bytes, 64 characters. The lengths cut below count 2 hex characters
                // per byte.
                string keyDeriv = HexEncoding.ToString(key);
                switch (keySize)
                {
                    case 128:
                        derivedKey = keyDeriv.Substring(0, 32);
                        break;

                    case 192:
                        derivedKey = keyDeriv.Substring(0, 48);
                        break;

                    case 256:
                        derivedKey = keyDeriv.Substring(0, 64);
                        break;

                    default:
                        throw new Exception(string.Format("Unsupport key size: {0}", keySize));
                }
            }
            catch (Exception excp)
            {
                throw new Exception(excp.Message);
            }

            return derivedKey;
        }

        /// <summary>
        /// Writes data to the debug output
        /// </summary>
        /// <param name="data"></param>
        private void Log(string data)
        {
            // Writes each round's derivation data to debug output.
            Debug.Print(string.Format(data));
        }
        #endregion
    }
}
