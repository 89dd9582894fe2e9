/*
 * Parses batch data: the first 6 hex characters are skipped as header, and SignatureRequired is
 * set from a leading "01".
 */
using System;

namespace TelsaLio.Core.Models.oDynamo
{
    class oDynamoTransactionResultData : TLVData
    {
        public bool SignatureRequired { get; set; }
        public oDynamoTransactionResultData(string HexData) : base(HexData.Substring(6), "Batch")
        {
            SignatureRequired = HexData.StartsWith("01");
        }
    }
}
