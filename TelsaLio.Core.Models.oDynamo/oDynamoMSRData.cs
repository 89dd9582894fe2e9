/*
 * Wraps a TLV card-swipe record from the device. The KSN and masked tracks are read straight from
 * tags in the record. Decrypted tracks come from an HSM: the first GetDecodedTrack call decrypts
 * the record and caches the result in DecodedData, and later calls reuse that cache whatever HSM
 * they pass. Raw track bytes are always null, and the MagnePrint and track-status members throw
 * NotImplementedException.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.oDynamo
{
    class oDynamoMSRData : IMSRData
    {
        TLVData Data;
        TLVData DecodedData;
        public oDynamoMSRData(TLVData Data)
        {
            this.Data = Data;
        }

        #region Properites
        public bool IsClearText => false;

        public string Type => "MSR";

        public string Value => Data.Value;

        public bool IsTLV => true;
        #endregion

        #region Methods
        /// <summary>
        /// HSM must be non-null on the first call, because the cache is still empty then; after
        /// that it is not used.
        /// </summary>
        protected async Task DecodeData(IHSM HSM)
        {
            if (DecodedData == null)
            {
                string T1 = Data.GetTagValue<string>("DFDF59");
                // A DFDF51 value of "81" selects key set "00"; any other value, including a
                // missing tag, selects "01".
                string KeySet = Data.GetTagValue<string>("DFDF51") == "81" ? "00" : "01";

                var KSN = GetMSRKSN();

                string DecodedDataString = "";

                //Use HSM To Decode
                DecodedDataString = await HSM.DUPKTDecrypt(new Dictionary<string, string>(), new string[]
                {
                    KSN.Substring(0, 7),
                    KSN,
                    KeySet,
                    T1
                });


                // The decrypted result must itself be TLV hex, because the decoded tracks are
                // looked up as tags DF41, DF42 and DF43.
                DecodedData = new TLVData(DecodedDataString);
            }
        }

        public async Task<string> GetDecodedTrack1(object HSM)
        {
            await DecodeData(HSM as IHSM);
            // The DF41 value is hex-decoded to ASCII; tracks 2 and 3 follow the same path with
            // DF42 and DF43.
            return utils.HexToASCIIString(DecodedData.GetTagValue<string>("DF41"));
        }

        public async Task<string> GetDecodedTrack2(object HSM)
        {

            await DecodeData(HSM as IHSM);
            return utils.HexToASCIIString(DecodedData.GetTagValue<string>("DF42"));
        }

        public async Task<string> GetDecodedTrack3(object HSM)
        {
            await DecodeData(HSM as IHSM);
            return utils.HexToASCIIString(DecodedData.GetTagValue<string>("DF43"));
        }

        public string GetMSRKSN()
        {
            return Data.GetTagValue<string>("DFDF56");
        }

        /// <summary>
        /// Masked tracks come from the undecrypted record (DFDF31, DFDF33, DFDF35), so no HSM is
        /// needed.
        /// </summary>
        public string GetMaskTrack1()
        {
            return utils.HexToASCIIString(Data.GetTagValue<string>("DFDF31"));
        }

        public string GetMaskTrack2()
        {
            return utils.HexToASCIIString(Data.GetTagValue<string>("DFDF33"));
        }

        public string GetMaskTrack3()
        {
            return utils.HexToASCIIString(Data.GetTagValue<string>("DFDF35"));
        }

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return Data.GetTLVs(IDecryptor);
        }

        public byte[] GetTrack1()
        {
            return null;
        }

        public byte[] GetTrack2()
        {
            return null;
        }

        public byte[] GetTrack3()
        {
            return null;
        }

        public byte[] GetMangePrintStatus()
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> GetMangePrintData(object HSM)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The MagnePrint KSN is the same DFDF56 value as the MSR KSN.
        /// </summary>
        public string GetMagnePrintKSN()
        {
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
            throw new NotImplementedException();
        }
        #endregion
    }
}
