/*
 * Performs host-side AES DUKPT operations on hex-string requests. Most methods split the
 * 24-character KSN with ParseKSN into an initial key ID and a transaction counter, look up the
 * base derivation key (BDK) in the key store, and have AES_DUKPT derive a working key. That key
 * then drives AES-CBC encryption or decryption, or AES-CMAC, over the hex-decoded input, and
 * results return as hex in a response object. The DeriveIK overloads skip the KSN and return the
 * derived initial key instead. The key store chosen at construction is the only state kept between
 * calls, and each call builds its own AES_DUKPT.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AESDUKPTCore.AESCrypto;
using AESDUKPTCore.Common;
using AESDUKPTCore.KDF;

namespace AESDUKPTCore.AESDUKPT
{
    public class AESDUKPTService : IAESDUKPTService
    {
        #region Private Fields
        /// <summary>
        /// AES block length in bytes. It sizes the all-zero CBC vectors and the padding target, and
        /// ParseKSN also uses it as the number of hex characters taken for the initial key ID.
        /// </summary>
        private const int _AES_BLOCK_SIZE = 16;
        /// <summary>
        /// Supplies base derivation keys, either as raw bytes by name through GetBDKValue or as key
        /// records through FindKey; a constructor sets it once.
        /// </summary>
        private IKeyStore _keyStore = null;
        #endregion

        #region Public Methods
        /// <summary>
        /// Constructor 
        /// </summary>
        public AESDUKPTService()
        {
            // Key store used when none is injected.
            _keyStore = new CKeyStore();
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public AESDUKPTService(IKeyStore keyStore)
        {
            // Stored as given with no null check; every method except the hex-key DeriveIK
            // overload relies on it.
            _keyStore = keyStore;
        }

        /// <summary>
        /// A method to derive Intial Key
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDukptDeriveIKResponse DeriveIK(IAESDukptDeriveIKRequestEx request)
        {
            // Unlike the overload below, this one takes the BDK straight from the request as hex,
            // so no key store lookup happens.
            try
            {
                IAESDukptDeriveIKResponse response = new CAESDukptDeriveIKResponse();

                int nConvertedBytes = 0;
                
                // get the binary BDK
                byte[] bdk = HexEncoding.GetBytes(request.BaseKey, out nConvertedBytes);

                // get the initial key ID
                byte[] initialKeyId = HexEncoding.GetBytes(request.InitialKeyID, out nConvertedBytes);

                // The caller chooses the initial key type directly; AES_DUKPT combines it with the
                // BDK and the initial key ID.
                KeyType derivedInitialKeyType = request.keyType;
                
                // get the binary initial key and initial key type
                AES_DUKPT dukpt = new AES_DUKPT();
                byte[] derivedInitialKey = dukpt.Derive_Initial_Key(bdk, derivedInitialKeyType, initialKeyId);

                // The derived initial key goes back to the caller as a hex string.
                response.DerivedInitialKey = HexEncoding.ToString(derivedInitialKey);

                return response;
            }
            catch (AESDukptException excp)
            {
                // Only AESDukptException is caught. It is replaced by a new one built from its
                // Message, so the "Error Message: " prefix appears twice. Other exception types
                // pass through unchanged.
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// A method to derive Intial Key
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDukptDeriveIKResponse DeriveIK(IAESDukptDeriveIKRequest request)
        {
            try
            {
                IAESDukptDeriveIKResponse response = new CAESDukptDeriveIKResponse();

                // Here the BDK is fetched from the key store by its name rather than passed in as
                // hex.
                int nConvertedBytes = 0;
                // get the binary BDK
                byte[] bdk = _keyStore.GetBDKValue(request.BaseDerivationKeyName);

                // get the initial key ID
                byte[] initialKeyId = HexEncoding.GetBytes(request.InitialKeyID, out nConvertedBytes);

                KeyType derivedInitialKeyType = request.keyType;

                // get the binary initial key and initial key type
                AES_DUKPT dukpt = new AES_DUKPT();
                byte[] derivedInitialKey = dukpt.Derive_Initial_Key(bdk, derivedInitialKeyType, initialKeyId);

                response.DerivedInitialKey = HexEncoding.ToString(derivedInitialKey);

                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// A method to decrypt data string by ASY-DUKPT standards
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDukptDecryptResponse Decrypt(IAESDukptDecryptRequest request)
        {
            try
            {
                IAESDukptDecryptResponse response = new CAESDukptDecryptResponse();

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                // ParseKSN overwrites this default. For a null or empty KSN it leaves the counter
                // at 1 and the initial key ID null.
                long transactionCounter = 1;
                // ParseKSN returns 0 whenever it returns at all; a malformed KSN surfaces as an
                // AESDukptException instead.
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);
                // Maps KeySize to the initial key type: 256 gives AES-256, 192 gives AES-192, and
                // every other value, including 0 or 128, falls back to AES-128.
                KeyType derivedInitialKeyType = request.KeySize == 256 ? KeyType._AES256_ : (request.KeySize == 192 ? KeyType._AES192_ : KeyType._AES128_);
                // This overload always derives a PIN-encryption working key of the same AES type
                // as the initial key, because the request carries no usage or type.
                KeyUsage workingKeyUsage = KeyUsage._PIN_Encryption_;
                KeyType workingKeyType = derivedInitialKeyType;
                // The KSN is parsed before this lookup, so a malformed KSN fails before the key
                // store is consulted.
                byte[] bdk = _keyStore.GetBDKValue(request.BaseDerivationKeyName);
                AES_DUKPT dukpt = new AES_DUKPT();
                byte[] encryptedMessage = HexEncoding.GetBytes(request.EncryptedData, out nConvertedBytes);
                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType,
                    initialKeyId, transactionCounter);

                // Uses the two-argument AES_Decrypt_CBC overload with no explicit vector, unlike
                // the zero-vector calls elsewhere in this class.
                byte[] decryptedMessage = AESCryptoService.AES_Decrypt_CBC(encryptedMessage, workingKey);

                response.DecryptedData = HexEncoding.ToString(decryptedMessage);
                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// A method to encrypt data string by ASY-DUKPT standards
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDukptEncryptResponse Encrypt(AESDUKPTRequest request)
        {
            try
            {
                IAESDukptEncryptResponse response = new CAESDukptEncryptResponse();

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                long transactionCounter = 1;
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);

                // get the one key from key store for test now 20140821
                ISymetricKey baseDerivationKey = _keyStore.FindKey(request.BaseDerivationKeyID);
                // The key record holds its value as clear hex text. Its KeyType, not the request,
                // sets the initial key type.
                byte[] bdk = HexEncoding.GetBytes(baseDerivationKey.ClearTextValue, out nConvertedBytes);

                KeyType derivedInitialKeyType = baseDerivationKey.KeyType;
                // Working key usage and type come from the request, so one BDK can yield working
                // keys for different purposes.
                KeyUsage workingKeyUsage = request.WorkingKeyUsage;
                KeyType workingKeyType = request.WorkingKeyType;

                // derive transaction key based on DUKPT
                AES_DUKPT dukpt = new AES_DUKPT();
                
                byte[] messageToEncrypt = HexEncoding.GetBytes(request.Data, out nConvertedBytes);

                // Rounds up to whole 16-byte blocks by counting hex characters, 32 per block. For
                // 20 hex characters: 10 bytes plus (32 - 20) / 2 = 6 gives 16. For 64 characters
                // no padding is added and the size stays 32.
                int requiredMsgSize = request.Data.Length / 2;
                if ((request.Data.Length % 32) > 0)
                {
                    requiredMsgSize = requiredMsgSize + (32 - request.Data.Length % 32) / 2;
                }

                // A new array is zero-filled, so the bytes after the copied message act as zero
                // padding.
                byte[] paddedMessage = new byte[requiredMsgSize];

                Buffer.BlockCopy(messageToEncrypt, 0, paddedMessage, 0, messageToEncrypt.Length);

                // Only the BDK ID and the initial key ID are written to debug output.
                LogManager.Log(string.Format("BDK ID: {0}", request.BaseDerivationKeyID));
                LogManager.Log(string.Format("Initial Key ID: {0}", HexEncoding.ToString(initialKeyId)));
                
                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType,
                    initialKeyId, transactionCounter);
                // All-zero CBC vector, so the same working key and data always give the same
                // ciphertext.
                byte[] vector = new byte[_AES_BLOCK_SIZE];

                // Argument order here is key, vector, data; the three-argument decrypt call takes
                // data, vector, key.
                byte[] encryptedMessage = AESCryptoService.AES_Encrypt_CBC(workingKey, vector, paddedMessage);

                response.EncryptedData = HexEncoding.ToString(encryptedMessage);
                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// A method to decrypt data string by ASY-DUKPT standards
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDukptDecryptResponse Decrypt(AESDUKPTRequest request)
        {
            try
            {
                IAESDukptDecryptResponse response = new CAESDukptDecryptResponse();

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                long transactionCounter = 1;
                // Follows Encrypt(AESDUKPTRequest): same key record lookup and working-key
                // derivation, then CBC decryption with a zero vector, with the decrypted bytes
                // returned as hex.
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);

                // get the one key from key store for test 20140821
                ISymetricKey baseDerivationKey = _keyStore.FindKey(request.BaseDerivationKeyID);
                byte[] bdk = HexEncoding.GetBytes(baseDerivationKey.ClearTextValue, out nConvertedBytes);

                KeyType derivedInitialKeyType = baseDerivationKey.KeyType;
                KeyUsage workingKeyUsage = request.WorkingKeyUsage;
                KeyType workingKeyType = request.WorkingKeyType;

                // MAKE SURE TRANSACTION COUNTER IS FUTURE (or this counter key) TRANSACTION
                AES_DUKPT dukpt = new AES_DUKPT();
                byte[] messageToEncrypt = HexEncoding.GetBytes(request.Data, out nConvertedBytes);

                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType,
                    initialKeyId, transactionCounter);
                byte[] vector = new byte[_AES_BLOCK_SIZE];

                byte[] decryptedMessage = AESCryptoService.AES_Decrypt_CBC(messageToEncrypt, vector, workingKey);

                response.DecryptedData = HexEncoding.ToString(decryptedMessage);

                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// DecryptCardData
        /// <see cref="IAESDUKPTDecryptCardDataRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDUKPTDecryptCardDataResponse DecryptCardData(IAESDUKPTDecryptCardDataRequest request)
        {
            try
            {
                // Echoes the request's key ID, KSN and working key settings, and starts with a
                // success status that later steps may overwrite.
                IAESDUKPTDecryptCardDataResponse response = new CAESDUKPTDecryptCardDataResponse
                {
                    BaseDerivationKeyID = request.BaseDerivationKeyID,
                    KSN = request.KSN,
                    WorkingKeyType = request.WorkingKeyType,
                    WorkingKeyUsage = request.WorkingKeyUsage,
                    StatusCode = ((int)ErrorCodes.NO_ERR),
                    StatusDescription = ErrorCodes.NO_ERR.ToErrorString()
                };

                response.DecryptedTrackData = new List<string>();

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                long transactionCounter = 1;
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);

                // get the one key from key store for test 20140821
                ISymetricKey baseDerivationKey = _keyStore.FindKey(request.BaseDerivationKeyID);

                byte[] bdk = HexEncoding.GetBytes(baseDerivationKey.ClearTextValue, out nConvertedBytes);

                KeyType derivedInitialKeyType = baseDerivationKey.KeyType;
                KeyUsage workingKeyUsage = request.WorkingKeyUsage;
                KeyType workingKeyType = request.WorkingKeyType;

                AES_DUKPT dukpt = new AES_DUKPT();
                // One working key is derived per request and reused for every track and for the
                // MagnePrint.
                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType,
                    initialKeyId, transactionCounter);

                // Tracks are processed in request order, and the output list keeps that order with
                // one string per track.
                foreach (string track in request.EncryptedTrackData)
                {
                    byte[] encryptedTrackData = HexEncoding.GetBytes(track, out nConvertedBytes);

                    // straight decrypt for test: 20141111
                    byte[] decryptedTrackData = AESCryptoService.AES_Decrypt_CBC(encryptedTrackData, workingKey);

                    // A null result ends the method early. The status becomes 1, and the response
                    // returns with only the tracks decoded so far and no MagnePrint.
                    if (decryptedTrackData != null)
                    {
                        // Tracks come back as ASCII text, while the MagnePrint comes back as hex.
                        response.DecryptedTrackData.Add(GetASCIITrackData(decryptedTrackData));
                    }
                    else
                    {
                        response.StatusCode = 1;
                        response.StatusDescription = ErrorCodes.ERR_DECRYPT_TRACK_DATA.ToErrorString();
                        return response;
                    }
                }

                // the magnetic print
                if (!string.IsNullOrEmpty(request.EncryptedMagnePrint))
                {
                    byte[] encryptedMagnePrint = HexEncoding.GetBytes(request.EncryptedMagnePrint, out nConvertedBytes);
                    byte[] vector = new byte[_AES_BLOCK_SIZE];
                    // The MagnePrint is decrypted with an explicit zero vector, while tracks use
                    // the two-argument call. It is handled only when the request holds a non-empty
                    // value.
                    byte[] magnetData = AESCryptoService.AES_Decrypt_CBC(encryptedMagnePrint, vector, workingKey);

                    response.DecryptedMagnePrint = HexEncoding.ToString(magnetData);
                }

                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// GenerateCMAC
        /// <seealso cref="IAESDUKPTGenerateCMACRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDUKPTGenerateCMACResponse GenerateCMAC(IAESDUKPTGenerateCMACRequest request)
        {
            try
            {
                IAESDUKPTGenerateCMACResponse response = new CAESDUKPTGenerateCMACResponse
                {
                    StatusCode = ((int)ErrorCodes.NO_ERR),
                    StatusDescription = ErrorCodes.NO_ERR.ToErrorString()
                };

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                long transactionCounter = 1;

                // The KSN is parsed and the data decoded before the key lookup, so malformed input
                // fails before the store is consulted.
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);

                // Data is string in HEX format
                byte[] data = HexEncoding.GetBytes(request.Data, out nConvertedBytes);

                // get the one key from key store for test now
                ISymetricKey baseDerivationKey = _keyStore.FindKey(request.BaseDerivationKeyID);
                byte[] bdk = HexEncoding.GetBytes(baseDerivationKey.ClearTextValue, out nConvertedBytes);

                KeyType derivedInitialKeyType = baseDerivationKey.KeyType;
                KeyUsage workingKeyUsage = request.WorkingKeyUsage;
                KeyType workingKeyType = request.WorkingKeyType;

                // derive transaction key based on DUKPT
                AES_DUKPT dukpt = new AES_DUKPT();
                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType,
                    initialKeyId, transactionCounter);

                CMAC_NIST_SP800_38B cmac = new CMAC_NIST_SP800_38B();
                // AES-CMAC over the decoded data, keyed by the derived working key; the MAC is the
                // 16-byte final block, 32 hex characters.
                byte[] mac = cmac.GenerateAESCMAC(workingKey, data);

                // transform bytes to hex string
                response.MAC = HexEncoding.ToString(mac);
                
                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// EncryptCardData
        /// <see cref="IAESDUKPTEncryptCardDataRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IAESDUKPTEncryptCardDataResponse EncryptCardData(IAESDUKPTEncryptCardDataRequest request)
        {
            try
            {
                // Echoes the request's identifying fields and starts with a success status that a
                // failed track can overwrite.
                IAESDUKPTEncryptCardDataResponse response = new CAESDUKPTEncryptCardDataResponse
                {
                    BaseDerivationKeyID = request.BaseDerivationKeyID,
                    KSN = request.KSN,
                    WorkingKeyType = request.WorkingKeyType,
                    WorkingKeyUsage = request.WorkingKeyUsage,
                    StatusCode = ((int)ErrorCodes.NO_ERR),
                    StatusDescription = ErrorCodes.NO_ERR.ToErrorString()
                };

                response.EncryptedTrackData = new List<string>();

                int nConvertedBytes = 0;
                byte[] initialKeyId = null;
                long transactionCounter = 1;
                int result = ParseKSN(request.KSN, out initialKeyId, out transactionCounter);

                // get the one key from key store for test 20140821
                ISymetricKey baseDerivationKey = _keyStore.FindKey(request.BaseDerivationKeyID);
                byte[] bdk = HexEncoding.GetBytes(baseDerivationKey.ClearTextValue, out nConvertedBytes);
                
                KeyType derivedInitialKeyType = baseDerivationKey.KeyType;
                KeyUsage workingKeyUsage = request.WorkingKeyUsage;
                KeyType workingKeyType = request.WorkingKeyType;

                AES_DUKPT dukpt = new AES_DUKPT();
                // One working key serves every track and the MagnePrint of this request.
                byte[] workingKey = dukpt.Host_Derive_Working_Key(bdk, derivedInitialKeyType, workingKeyUsage, workingKeyType, initialKeyId, transactionCounter);

                foreach (string track in request.TrackData)
                {
                    // get data to encrypt data
                    byte[] trackDataToEncrypt = HexEncoding.GetBytes(track, out nConvertedBytes);

                    // padding zeros
                    byte[] paddedTrackData = PaddingZeros(trackDataToEncrypt, _AES_BLOCK_SIZE);

                    // straight encrypt with a zero vector
                    byte[] encryptedTrackData = AESCryptoService.AES_Encrypt_CBC(workingKey, new byte[_AES_BLOCK_SIZE], paddedTrackData);

                    // A null result stops processing. Status 1 is set, and the response returns
                    // with the tracks encrypted so far and no MagnePrint.
                    if (encryptedTrackData != null)
                    {
                        response.EncryptedTrackData.Add(HexEncoding.ToString(encryptedTrackData));
                    }
                    else
                    {
                        response.StatusCode = 1;
                        response.StatusDescription = ErrorCodes.ERR_DECRYPT_TRACK_DATA.ToErrorString();
                        return response;
                    }
                }

                // the magnetic print
                if (!string.IsNullOrEmpty(request.MagnePrint))
                {
                    byte[] encryptedMagnePrint = HexEncoding.GetBytes(request.MagnePrint, out nConvertedBytes);
                    byte[] vector = new byte[_AES_BLOCK_SIZE];
                    // The MagnePrint is zero-padded to 16-byte blocks like the tracks and
                    // encrypted with a zero vector; a 20-byte value becomes 32 bytes before
                    // encryption.
                    byte[] magnetData = AESCryptoService.AES_Encrypt_CBC(workingKey, vector, PaddingZeros(encryptedMagnePrint, _AES_BLOCK_SIZE));

                    response.EncryptedMagnePrint = HexEncoding.ToString(magnetData);
                }
                
                return response;
            }
            catch (AESDukptException excp)
            {
                throw new AESDukptException(excp.Message);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Converts decrypted track data to an ASCII string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string GetASCIITrackData(byte[] data)
        {
            try
            {
                // ASCIIEncoding replaces bytes above 0x7F with '?' instead of throwing.
                ASCIIEncoding aescii = new ASCIIEncoding();
                String track = aescii.GetString(data);
                // Removes trailing NUL characters such as zero padding, so a track followed by 11
                // zero bytes comes back without them.
                return track.TrimEnd('\0');
            }
            catch (Exception excp)
            {
                // The undecodable bytes appear in hex in both the log entry and the exception
                // message.
                string msg = string.Format("Unable to convert {0} to ascii. Exception: {1}", HexEncoding.ToString(data), excp.Message);
                LogManager.Log(msg);

                throw new AESDukptException(msg);
            }
        }

        /// <summary>
        /// Splits the KSN into the initial key ID and the transaction counter
        /// </summary>
        /// <param name="ksn"></param>
        /// <param name="initialKeyID"></param>
        /// <param name="transactionCounter"></param>
        /// <returns></returns>
        private int ParseKSN(string ksn, out byte[] initialKeyID, out long transactionCounter)
        {
            // Always 0 when the method returns; failures are thrown, not returned.
            int returnCode = 0;
            initialKeyID = null;
            // Returned unchanged for a null or empty KSN, giving a null initial key ID and counter
            // 1.
            transactionCounter = 1;

            try
            {
                // parse the KSN with datatype of hex string
                if (!string.IsNullOrEmpty(ksn))
                {
                    // check KSN values in case the key is accidentally incorrect
                    if (ksn.Length != 24)
                        throw new AESDukptException("Error:KSN must be a 24-HEX string");

                    // A 24-character KSN splits into 16 hex characters (8 bytes) of initial key ID
                    // and 8 hex characters (4 bytes) of counter; only the length is checked here.
                    int nConvertedBytes = 0;
                    initialKeyID = HexEncoding.GetBytes(ksn.Substring(0, _AES_BLOCK_SIZE), out nConvertedBytes);
                    // The counter is read big-endian from these 4 bytes. For trailing hex
                    // "0000010A", the bytes 00 00 01 0A give 256 + 10 = 266.
                    byte[] transactionCounterGroup = HexEncoding.GetBytes(ksn.Substring(_AES_BLOCK_SIZE, 8), out nConvertedBytes);
                    
                    // transaction counter is the big-endian value of the last 4 bytes
                    transactionCounter = (transactionCounterGroup[0] << 24) + (transactionCounterGroup[1] << 16) +
                        (transactionCounterGroup[2] << 8) + transactionCounterGroup[3];
                }

                return returnCode;
            }
            catch (Exception excp)
            {
                // Every failure, including the length check's own AESDukptException, is rewrapped,
                // so its message gains a second prefix.
                throw new AESDukptException(excp.Message);
            }
        }

        /// <summary>
        /// padding zeros if rawdata's length != n * 16
        /// </summary>
        private byte[] PaddingZeros(byte[] data, int blockSize)
        {
            try
            {
                byte[] result = null;

                // Null input is reported as an AESDukptException before any copy is attempted.
                if (data != null)
                {
                    // Pads up to the next multiple of blockSize. For 20 bytes and a block size of
                    // 16, 20 % 16 = 4, so 12 zeros are added for a total of 32. An exact multiple,
                    // including an empty array, is copied with no padding.
                    int remainZeroLength = data.Length % blockSize;
                
                    if (remainZeroLength > 0)
                    {
                        remainZeroLength = blockSize - remainZeroLength;
                    }

                    // The new array is zero-filled, so the tail past the copied data is the
                    // padding.
                    result = new byte[data.Length + remainZeroLength];

                    // copy data
                    Buffer.BlockCopy(data, 0, result, 0, data.Length);
                }
                else
                {
                    throw new AESDukptException("Error: data is null.");
                }

                return result;
            }
            catch (Exception excp)
            {
                // Rewraps as AESDukptException, so the null-data error's message gains a second
                // prefix.
                throw new AESDukptException(excp.Message);
            }
        }
        #endregion
    }
}
