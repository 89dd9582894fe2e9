using System;
using AESDUKPTCore.AESCrypto;
using AESDUKPTCore.Common;
using System.Linq;

namespace AESDUKPTCore.KDF
{
    /// <summary>
    /// AES-CMAC over 16-byte blocks; any failure reaches callers as a plain Exception carrying only
    /// the inner message.
    /// </summary>
    public class CMAC_NIST_SP800_38B
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public CMAC_NIST_SP800_38B()
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Shifts the byte array left by one bit
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public byte[] MSB1(byte[] b)
        {
            // Returns a new array and leaves the input unchanged.
            byte[] vb = new byte[b.Length];

            // Walks from the last byte so each byte's shifted-out top bit carries into the byte
            // before it; the top bit of b[0] is dropped, e.g. {0x01, 0x80} gives {0x03, 0x00}.
            byte carry = 0x00;
            
            // NOTE: HIGH ORDER BYTE/BIT IS ON THE LEFT OF THE STRING
            for (int index = (b.Length - 1); index >= 0; index--)
            {
                ushort msb = (ushort)(b[index] << 1);
                // Adding the carry cannot overflow, because the low bit of a shifted value is
                // always 0.
                vb[index] = (byte)((msb & 0xFF) + carry);
                carry = (byte)((msb & 0xFF00) >> 8);
            }

            return vb;
        }

        /// <summary>
        /// Procedure to determine Sub keys K1 and K2
        /// </summary>
        /// <param name="key"></param>
        public void GenerateSubKeysK1K2(byte[] key, out byte[] K1, out byte[] K2)
        {
            K1 = K2 = null;

            try
            {
                //NIST SP 800-38B defines the calculation of CMAC subkeys (Section 6.1) as the subkeys K1 and K2 are derived thorough the following algorithm: 
                // 1. Let L = CIPHK(0b).
                // 2. If MSB1(L) = 0, then K1 = L << 1; otherwise K1 = (L << 1) ^ Rb.
                // 3. If MSB1(K1) = 0, then K2 = K1 << 1; otherwise K2 = (K1 << 1) ^ Rb.
                // 4. Return K1, K2 

                // STEP 1
                byte[] ZeroBytes = new byte[16]; // 16 bytes of zeros
                byte[] L = AESCryptoService.AES_Encrypt_ECB(key, ZeroBytes);

                // STEP 2
                K1 = MSB1(L);

                // The test must read L, not K1, because the shift has already dropped that top
                // bit; 0x87 is the Rb constant for 128-bit blocks.
                if ((L[0] & 0x80) == 0x80)
                {
                    K1[15] ^= 0x87; // see page 18, SP 800-38B, Oct 2016
                }

                // STEP 3
                K2 = MSB1(K1);

                // Same rule for K2, testing K1's top bit from before its shift.
                if ((K1[0] & 0x80) == 0x80)
                {
                    K2[15] ^= 0x87; // see page 18, SP 800-38B, Oct 2016
                }
            }
            catch (Exception excp)
            {
                throw new Exception(excp.Message);
            }
        }
        
        /// <summary>
        /// NIST SP 800-38B
        /// </summary>
        /// <param name="key"></param>
        /// <param name="Data2CMAC"></param>
        /// <returns></returns>
        public byte[] GenerateAESCMAC(byte[] key, byte[] Data2CMAC)
        {
            try
            {
                if (Data2CMAC == null)
                {
                    throw new Exception("Error: Data2CMAC is NULL.");
                }

                // PlainText is a copy, so the K1/K2 XOR below never alters the caller's array.
                byte[] PlainText;

                // NOTE: THE PLAINTEXT MESSAGE M SHALL BE PADDED IF IT IS NOT A MULTIPLE OF 128 bits
                // APPEND 1 followed by n # of 0's
                PlainText = new byte[Data2CMAC.Length];
                //Setup AES-CMAC	
                Buffer.BlockCopy(Data2CMAC, 0, PlainText, 0, Data2CMAC.Length);

                byte[] K1 = null;
                byte[] K2 = null;
                
                GenerateSubKeysK1K2(key, out K1, out K2);

                #region PADDING
                // An empty or partial final block gets 0x80 then zeros up to 16 bytes and is
                // masked with K2; a full one is masked with K1. E.g. 20 bytes gain 12 pad bytes
                // (32 total); 0 bytes become one block starting 0x80.
                if (PlainText.Length == 0 || PlainText.Length % 16 != 0)
                {
                    // ALWAYS PAD IF NOT, SINCE FIRST BIT IS ALWAYS 0x80 
                    byte[] PAD = new byte[16 - (PlainText.Length % 16)];
                    PAD[0] = 0x80;
                    PlainText = PlainText.Concat(PAD.AsEnumerable()).ToArray();

                    // XOR PLAINTEXT CHUNK W/ K2
                    for (int i = 0; i < K2.Length; i++)
                    {
                        PlainText[PlainText.Length - 16 + i] ^= K2[i];
                    }
                }
                else
                {
                    // XOR PLAINTEXT CHUNK W/ K1
                    for (int i = 0; i < K1.Length; i++)
                    {
                        PlainText[PlainText.Length - 16 + i] ^= K1[i];
                    }
                }

                #endregion

                // FIRST ENCRYPT PLAINTEXT WITH AES MODE: CBC WITH IV = 0000.

                // BEGIN: STEP 2
                byte[] iv = new byte[16];
                byte[] cipherChuck = AESCryptoService.AES_Encrypt_CBC(key, iv, PlainText);

                // END: STEP 2
                byte[] CMAC = new byte[16]; 
                // The tag is the final 16 bytes of the zero-IV CBC output.
                Array.Copy(cipherChuck, cipherChuck.Length - CMAC.Length, CMAC, 0, CMAC.Length);
                return CMAC;
            }
            catch (Exception excp)
            {
                throw new Exception(excp.Message);
            }
        }

        /// <summary>
        /// A method to get KCV
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetKCV_AESCMAC(string key)
        {
            try
            {
                int nConvertedBytes = 0;

                byte[] binKey = HexEncoding.GetBytes(key, out nConvertedBytes);

                // The KCV is the CMAC of one all-zero block, cut to its first 5 bytes (10 hex
                // chars).
                byte[] data = new byte[16];
                byte[] cmac = this.GenerateAESCMAC(binKey, data);

                string cmacStr = HexEncoding.ToString(cmac);

                // return the left-most 5 bytes, == 10 hex chars
                return ((cmacStr.Length > 10) ? cmacStr.Substring(0, 10) : cmacStr);
            }
            catch (Exception excp)
            {
                throw new Exception(string.Format("GetKCV_AESCMAC failed. Exception {0}", excp.Message));
            }
        }
        #endregion
    }
}
