/*
 * Wraps a hex TLV record, keeping the full hex in RawData while Value skips its first four
 * characters. GetTLVs extends the base TLV list with entries decrypted through an IHSM from tags
 * DFDF59, DFDF57 and DFDF56. VerifyCBCMAC checks the record's last eight characters against a
 * CBC-MAC from the same HSM, and GetSignature builds a ScreenPointsSignature from tag DFDF3E.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// DynaProEMVData class
    /// include encrypted TLV data support and HexData
    /// include TLV decrypt
    /// </summary>
    public class DynaProEMVData : TLVData
    {
        /// <summary>
        /// original HEX
        /// </summary>
        public string RawData { get; set; }

        public DynaProEMVData(string HexData, string Type)
                : base(HexData, Type)
        {
            RawData = HexData;
            // Input shorter than four characters throws here; for example "0005ABCD" gives Value
            // "ABCD".
            Value = HexData.Substring(4);
        }
        public DynaProEMVData(string HexData)
                : base(HexData)
        {
            RawData = HexData;
            Value = HexData.Substring(4);
        }

        public DynaProEMVData()
        {
        }

        /// <summary>
        /// Splits RawData into content and its last eight hex characters, then compares the HSM
        /// result with those eight characters case-sensitively. A failed cast, short data or an HSM
        /// error all end in false.
        /// </summary>
        public bool VerifyCBCMAC(object IDecryptor)
        {
            try
            {
                var Dec = IDecryptor as IHSM;
                var content = RawData.Substring(0, RawData.Length - 8);
                var mac = RawData.Substring(RawData.Length - 8);
                
                var key = GetTagValue("DFDF54", IDecryptor);
                var s = Dec.CBCMAC(null, new[] { "", "1", key, content }).Result;
                return string.Compare(s, mac) == 0;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Get all TLV data including decrypted T,L,V
        /// </summary>
        /// <param name="IDecryptor">An object that could decrypt the encrypted TLV. 
        /// Currently it accept type of TelsaLio.Core.Models.IHSM.</param>
        /// <returns>Return the collection of the TLV</returns>
        public override List<TLV> GetTLVs(object IDecryptor = null)
        {
            var tlvs = base.GetTLVs(IDecryptor);
            try
            {
                // First throws when any of the three tags is missing, and the empty catch then
                // returns the list without decrypted entries.
                var encrypted = tlvs.First(x => x.Tag == "DFDF59").Value;
                var type = tlvs.First(x => x.Tag == "DFDF57").Value;
                var ksn = tlvs.First(x => x.Tag == "DFDF56").Value;
                Logger.Default.Log(LoggerFlags.Information, "DynaProEmvData Decrypt - DFDF56(" + ksn + "),DFDF57(" + type + "),DFDF59(" + encrypted + ")");
                var d = IDecryptor as IHSM;
                // Type 81 maps to the argument "0" and any other type to "1", and the first seven
                // KSN characters go first.
                var decrypted = d.DUPKTDecrypt(null, new[] { ksn.Substring(0, 7), ksn, type == "81" ? "0" : "1", encrypted }).Result;
                Logger.Default.Log(LoggerFlags.Information, "DynaProEmvData Decrypt - DFDF56(" + ksn + "),DFDF57(" + type + "),DFDF59(" + encrypted + ") decrypted.");
                var more = TLV.parseTLVData(decrypted);
                return tlvs.Concat(more).ToList();
            }
            catch { }
            return tlvs;
        }

        public virtual ISignatureData GetSignature(object IDecryptor = null)
        {
            return new ScreenPointsSignature(GetTagValue("DFDF3E", IDecryptor));
        }

	public override string ToString()
	{
	    return RawData;
	}
    }
}
