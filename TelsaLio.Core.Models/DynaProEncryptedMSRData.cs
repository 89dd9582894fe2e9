/*
 * Holds hex MSR TLV data and, given an IHSM, returns its TLVs with up to four encrypted tags
 * replaced by their decrypted values. The KSN comes from DFDF50 and the key type from DFDF51, and
 * both feed every decryption call. Without a decryptor the plain base parse is returned, and any
 * other decryptor type is rejected with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// DynaProEncryptedMSRData class
    /// include encrypted TLV data support and HexData
    /// include TLV decrypt
    /// </summary>
    public class DynaProEncryptedMSRData : TLVData
    {
        /// <summary>
        /// original HEX
        /// </summary>
        public string RawData { get; set; }
        
        public DynaProEncryptedMSRData(string HexData, string Type)
                : base(HexData, Type)
        {
            RawData = HexData;
        }

        public DynaProEncryptedMSRData(string HexData)
                : base(HexData)
        {
            RawData = HexData;
        }

        public DynaProEncryptedMSRData()
        {
        }

        /// <summary>
        /// Get all TLV data including decrypted T,L,V
        /// </summary>
        /// <param name="IDecryptor">An object that could decrypt the encrypted TLV. 
        /// Currently it accept type of TelsaLio.Core.Models.IHSM.</param>
        /// <returns>Return the collection of the TLV</returns>
        public override List<TLV> GetTLVs(object IDecryptor = null)
        {
            if (IDecryptor == null)
                return base.GetTLVs();

            if (IDecryptor is IHSM)
            {
                var Dec = IDecryptor as IHSM;
                // Unlike DynaProEMVData, Value here is the whole hex string, since neither
                // constructor trims it.
                var more = TLV.parseTLVData(Value);
                // The helper is handed the same list it reads from, so a decrypted tag is removed
                // and re-added at the end with length -1. Tags that are absent or blank are left
                // as they are.
                Action<List<TLV>, string, string, string> decHelper = (tlvs, ksn, type, data) =>
                {
                    var encrypted = TLV.getTagValue(more, data);
                    if (!string.IsNullOrWhiteSpace(encrypted))
                    {
                        Logger.Default.Log(LoggerFlags.Information, "DynaProMSRData Decrypt - KSN(" + ksn + ",TYPE(" + type + ",DATA(" + data + ")");
                        // Type 81 selects "0" and any other value "1". Nothing is caught here, so
                        // an HSM failure propagates to the caller.
                        var d = Dec.DUPKTDecrypt(null, new[] { ksn.Substring(0, 7), ksn, type == "81" ? "0" : "1", encrypted }).Result;
                        tlvs.Remove(more.First(x => x.Tag == data.ToUpper()));
                        tlvs.Add(new TLV(data.ToUpper(), d, -1));
                    }
                };

                var ksnValue = TLV.getTagValue(more, "DFDF50");
                var typeValue = TLV.getTagValue(more, "DFDF51");
                Logger.Default.Log(LoggerFlags.Information, "DynaProMSRData Decrypt - DFDF37");
                decHelper(more, ksnValue, typeValue, "DFDF37");
                Logger.Default.Log(LoggerFlags.Information, "DynaProMSRData Decrypt - DFDF39");
                decHelper(more, ksnValue, typeValue, "DFDF39");
                Logger.Default.Log(LoggerFlags.Information, "DynaProMSRData Decrypt - DFDF3B");
                decHelper(more, ksnValue, typeValue, "DFDF3B");
                Logger.Default.Log(LoggerFlags.Information, "DynaProMSRData Decrypt - DFDF3C");
                decHelper(more, ksnValue, typeValue, "DFDF3C");

                // The returned list holds the undecrypted tags first, then the decrypted ones in
                // the order they were tried.
                return more;
            }
            else
                throw new Exception("Invalid HSM.");
        }

	public override string ToString()
	{
	    return RawData;
	}
    }
}
