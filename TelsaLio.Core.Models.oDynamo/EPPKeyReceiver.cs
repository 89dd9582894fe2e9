/*
 * Performs the device side of a PIN pad key exchange by sending hex command strings through the
 * oDynamo device's big-block channel and parsing each reply as TLV data. Each method appends a C4
 * TLV payload to a fixed command prefix and treats reply tag C3 equal to "00" as success, taking
 * any result from reply tag C4. The methods differ only in how they handle failure.
 */
using CrypteraPinPad;
using System;
using System.Threading.Tasks;
using TelsaLio;

namespace TelsaLio.Core.Models.oDynamo
{
    class EPPKeyReceiver : IKeyExchangeReceiver
    {
        oDynamoDevice Device;
        public EPPKeyReceiver(oDynamoDevice Device)
        {
            this.Device = Device;
        }

        public async Task<IKeyExchangeToken> ExchangeToken(IKeyExchangeToken Token)
        {
            // The token's string form follows a fixed "00020000" header inside the C4 value.
            String ReqKeyExchangeCommand = "C00101C10102C2010A" + new TLV("C4", $"00020000{Token}");
            var Response = await Device.SendBigBlockString(ReqKeyExchangeCommand);
            var Vals = TLV.parseTLVData(Response);
            if (TLV.getTagValue(Vals, "C3") == "00")
            {
                return (new CrypteraKeyExchangeToken(TLV.getTagValue(Vals, "C4")));
            }
            else
            {
                // The exception carries the raw reply for diagnosis.
                throw new ResultException(ResultCode.Failed, $"Device reject token - {Token}", Response);
            }
        }

        public async Task<IKeyExchangeKCV> LoadLinkKey(IKeyExchangeKCV Key)
        {
            String ReqLoadLinkKey = "C00101C10102C2010D" + new TLV("C4", Key.Secret);

            var Response = await Device.SendBigBlockString(ReqLoadLinkKey);
            var Vals = TLV.parseTLVData(Response);
            var Status = TLV.getTagValue(Vals, "C3");
            if (Status == "00")
            {
                String KCV = TLV.getTagValue(Vals, "C4");
                return (new oDynamoKeyExchangeKCV() { KCV = KCV });
            }
            else
            {
                // Unlike ExchangeToken, a failure here throws a plain Exception holding only the
                // status hex.
                throw new Exception("Failed in loadLinkKey " + Status);
            }
        }

        public async Task<bool> LoadPEK(IKeyExchangeToken Token)
        {
            String ReqLoadPEKKey = "C00101C10102C2010C" + new TLV("C4", $"00020000{Token}");

            var Response = await Device.SendBigBlockString(ReqLoadPEKKey);
            var Vals = TLV.parseTLVData(Response);
            var Status = TLV.getTagValue(Vals, "C3");
            if (Status == "00")
            {
                return (true);
            }
            // A rejected PEK is reported as false, not as an exception.
            return (false);
        }
    }
}
