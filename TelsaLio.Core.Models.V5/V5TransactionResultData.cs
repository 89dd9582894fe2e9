/*
 * Wraps a transaction result whose first hex byte is a signature flag ("01" means required) and
 * whose remaining hex is EMV data.
 */
using System;

namespace TelsaLio.Core.Models.V5
{
    internal class V5TransactionResultData : DynaProEMVData
    {
        public bool SignatureRequired
        {
            get;
            set;
        }
        public V5TransactionResultData(string HexData) : base(HexData.Substring(2),"Batch")
        {
            SignatureRequired = HexData.StartsWith("01");
            RawData = HexData;
        }
    }


}
