/*
 * Wraps a card record from the reader as MSR data. Masked tracks, the KSN and the raw track bytes
 * are read straight from the wrapped record. Decoded tracks and MagnePrint data go through
 * DecodeData, which asks an HSM to DUKPT-decrypt them with a key chosen from the KSN.
 * CardDataEncryptionVariant has to be set before any decoded read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FENLAFEN;

namespace TelsaLio.Core.Models.V5
{
    class V5MSRData : IMSRData
    {
        IMTCardData Data;
        public V5MSRData(IMTCardData cardData)
        {
            Data = cardData;
        }

        public bool IsClearText
        {
            get
            {
                // A KSN made only of zeros or whitespace is treated as clear text. An empty KSN
                // also counts as clear text.
                return GetMSRKSN().All(x => x == '0' || Char.IsWhiteSpace(x));
            }
        }

        public string Type
        {
            get
            {
                return "MSR";
            }
        }

        public string Value
        {
            get
            {
                return Data.getTLVPayload();
            }
        }

        public bool IsTLV
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the HSM request as an empty options dictionary plus a fixed-order array: key
        /// name, full KSN, variant, then the hex input. Example: a KSN starting "9010010" selects
        /// the key "Test/BDK9010010". The HSM result is returned as it is; callers convert it.
        /// </summary>
        public async Task<string> DecodeData(string Input, IHSM HSM)
        {
            // The decoding callers pass their argument through "as IHSM", so an HSM object of any
            // other type arrives here as null and is rejected.
            if (HSM == null)
                throw new InvalidOperationException("Invaliad HSM");
            var KSN = GetMSRKSN();
            // The first 7 KSN characters are appended to "Test/BDK" to name the key in the HSM.
            // The KSN must be at least 7 characters.
            var BDKIDPart = KSN.Substring(0, 7);
            // CardDataEncryptionVariant must be set before decoding, because it is passed to the
            // HSM as given.
            return await HSM.DUPKTDecrypt(new Dictionary<string, string>(), new string[] { "Test/BDK" + BDKIDPart, KSN, CardDataEncryptionVariant, Input });
        }

        public async Task<string> GetDecodedTrack1(object HSM)
        {
            var data = Data.getTrack1();
            // A missing track returns an empty string without calling the HSM.
            if (String.IsNullOrWhiteSpace(data))
            {
                return "";
            }
            // The HSM returns hex, which is turned into ASCII track text.
            return utils.HexToASCIIString(await DecodeData(data,HSM as IHSM));
        }

        /// <summary>
        /// Tracks 2 and 3 follow the same steps as track 1: a blank track gives an empty string,
        /// and any other value is decrypted and converted to ASCII.
        /// </summary>
        public async Task<string> GetDecodedTrack2(object HSM)
        {
            var data = Data.getTrack2();
            if(String.IsNullOrWhiteSpace(data))
            {
                return "";
            }
            return utils.HexToASCIIString(await DecodeData(data, HSM as IHSM));
        }

        public async Task<string> GetDecodedTrack3(object HSM)
        {
            var data = Data.getTrack3();
            if (String.IsNullOrWhiteSpace(data))
            {
                return "";
            }
            return utils.HexToASCIIString(await DecodeData(data, HSM as IHSM));
        }

        public string GetMSRKSN()
        {
            return Data.getKSN();
        }

        public string GetMaskTrack1()
        {
            return Data.getTrack1Masked();
        }

        public string GetMaskTrack2()
        {
            return Data.getTrack2Masked();
        }

        public string GetMaskTrack3()
        {
            return Data.getTrack3Masked();
        }

        public List<TelsaLio.TLV> GetTLVs(object IDecryptor = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the track hex from the record as bytes. The HSM is not involved, so nothing is
        /// decoded.
        /// </summary>
        public byte[] GetTrack1()
        {
            return utils.HexStringToByteArray(Data.getTrack1());
        }

        public byte[] GetTrack2()
        {
            return utils.HexStringToByteArray(Data.getTrack2());
        }

        public byte[] GetTrack3()
        {
            return utils.HexStringToByteArray(Data.getTrack3());
        }

        public byte[] GetMangePrintStatus()
        {
            return utils.HexStringToByteArray(Data.getMagnePrintStatus());
        }

        /// <summary>
        /// MagnePrint is decrypted with the same KSN-derived key as the tracks, but it is returned
        /// as bytes instead of ASCII text.
        /// </summary>
        public async Task<byte[]> GetMangePrintData(object HSM)
        {
            var mp = Data.getMagnePrint();
            if (!String.IsNullOrWhiteSpace(mp))
            {
                var encrypted = await DecodeData(mp, HSM as IHSM);
                return utils.HexStringToByteArray(encrypted);
            }
            // Returns null, not an empty array, when there is no MagnePrint data.
            return null;
        }

        public string GetMagnePrintKSN()
        {
            // MagnePrint shares the MSR KSN.
            return GetMSRKSN();
        }
        public TrackStatus GetTrack1Status()
        {
            throw new NotImplementedException();
        }

        public TrackStatus GetTrack2Status()
        {
            throw new NotImplementedException();
        }

        public TrackStatus GetTrack3Status()
        {
            throw new NotImplementedException();
        }

        public byte[] GetMangePrint()
        {
            return utils.HexStringToByteArray(Data.getMagnePrint());
        }

        /// <summary>
        /// DecodeData passes this value to the HSM unchanged. This class never assigns it, so it
        /// stays null until a caller sets it.
        /// </summary>
        public string CardDataEncryptionVariant { get; set; }
    }
}
