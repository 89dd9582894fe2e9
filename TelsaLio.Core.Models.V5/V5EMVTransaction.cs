/*
 * Runs the V5-specific steps of an EMV transaction on top of EMVTransactionBase. It frames the
 * start, application-selection, ARPC and stop requests as extended commands and sends them through
 * the V5 device. It also turns raw device reports into typed data objects. Those objects are what
 * the other methods test for: Select expects the raw Select data passed through, and GetSignature
 * expects the V5TransactionResultData that a Batch report becomes. A case-insensitive TRUE in
 * TestMode picks the first application without a screen and skips signature capture.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5EMVTransaction : EMVTransactionBase
    {
        /// <summary>
        /// Same object as the base device, kept with its V5Device type so the V5 command methods
        /// can be called.
        /// </summary>
        V5Device V5;
        public V5EMVTransaction(V5Device Device) : base(Device)
        {
            V5 = Device;
        }

        protected override Task<IPinRequestResult> EnterPIN(string Info)
        {
            throw new NotImplementedException();
        }

        protected override IData ProcessDeviceData(IData Raw,object HSM)
        {
            // Null or empty-valued input is returned as is. ARQC becomes DynaProEMVData, Batch
            // becomes V5TransactionResultData, and hex Display text is decoded to an ASCII
            // StringData that keeps its type. Select, or any other type, passes through unchanged.
            if (Raw != null && !String.IsNullOrEmpty(Raw.Value))
            {
                if (Raw.Type == "ARQC")
                {
                    return new DynaProEMVData(Raw.Value,"ARQC");
                }
                else if (Raw.Type == "Batch")
                {
                    return new V5TransactionResultData(Raw.Value);
                }
                else if (Raw.Type=="Display" && Raw is HexData)
                {
                    return new StringData(utils.HexToASCIIString(Raw.Value),Raw.Type);
                }
                else if (Raw.Type=="Select")
                {
                    return Raw;
                }
            }
            return Raw;
        }

        protected async override Task<bool> SendARPC(IData ARQCData, IData ARPC)
        {
            // ARQCData must be a TLVData, since the three DFDF tags are copied from it.
            var arqc = ARQCData as TLVData;
            // The ARPC value is wrapped in tag 70, and that TLV is wrapped again in tag FA.
            var malformed_arpc = new TLV("70", ARPC.Value);
            var arpc_data = new TLV("FA", (string)malformed_arpc);
            var message_hash_list = new TLV("DFDF25", arqc.GetTagValue("DFDF25"));
            var supported_iterative_options = new TLV("DFDF54", arqc.GetTagValue("DFDF54"));
            var supported_vesrion_list = new TLV("DFDF55", arqc.GetTagValue("DFDF55"));
            // F9 holds the copied DFDF25, DFDF54 and DFDF55 values followed by the FA block, in
            // that order.
            var data_tag = new TLV("F9", (string)message_hash_list + (string)supported_iterative_options + (string)supported_vesrion_list + (string)arpc_data);
            // Prefixed with the F9 block's byte count as four hex digits, taken as half the length
            // of data_tag.ToString().
            var params_ = (data_tag.ToString().Length / 2).ToString("X4") + (string)data_tag;
            // Pads with '0' to the next multiple of 16 hex characters plus 8 more. For example,
            // 100 characters round up to 112 and become 120, and 96 characters become 104.
            params_ = params_.PadRight((((params_.Length) + 15) / 16) * 16 + 8, '0');
            TelsaLio.Logger.Default.Log(LoggerFlags.Device, "MACed ARPC - " + params_);
            // Sent as command 0303 followed by the padded block's byte length in four hex digits,
            // so 120 characters give 003C.
            var result = await V5.SendExtCommand("0303" + (params_.Length / 2).ToString("X4") + params_);
            return result.IsSuccess();
        }

        protected async override Task<int> SendStartCommand()
        {
            // The fields are joined in this fixed order with 02 appended. The length prefix below
            // is half the character count, so it counts bytes only when every field is hex text; a
            // 20-character payload gives 0300000A followed by the payload.
            var payload = FlowTime + CardType + Option + Amount + TransactionType + Cashback + CurrencyCode + "02";
            var command = "0300" + (payload.Length / 2).ToString("X4") + payload;
            var startResult = await V5.SendExtCommand(command);
            // A device timeout is raised as an exception rather than returned. Other failures
            // return the sub-error code.
            if (startResult.ResultCode == ResultCode.DeviceTimeout)
                throw new ResultException(startResult);
            if (startResult.IsSuccess())
                return 0;
            return (int)startResult.SubErrorCode;
        }
        protected async override Task<bool> SendStopCommand()
        {
            // 03040000 follows the start command's command-plus-length framing with a zero length.
            var result = await V5.SendExtCommand("03040000");
            // A device timeout is raised as an exception rather than returned as false.
            if (result.ResultCode == ResultCode.DeviceTimeout)
                throw new ResultException(result);

            return result.IsSuccess();
        }

        protected async override Task Select(IData Options)
        {
            // Only hex Select data is handled; anything else is ignored and no choice is sent
            // back.
            if (Options.Type=="Select" && Options is HexData)
            {
                // The first two bytes go to ScreenSelect, and the application names are the ASCII
                // text after them, from hex character 4 on.
                var section = utils.HexStringToByteArray(Options.Value);
                var applications = utils.HexToASCIIString(Options.Value.Substring(4));
                int result;
                if (String.Compare(TestMode, "TRUE", true) == 0)
                    result = 0;
                else
                    result = await ScreenSelect(section[0], section[1], applications);
                // The chosen index goes back as one byte after 0302, length 0002 and 00; choice 3
                // gives 030200020003.
                await V5.SendExtendedCommand("0302000200" + result.ToString("X2"));
            }
        }

        protected async override Task GetSignature(IData Info)
        {
            // Signature capture is skipped in test mode and for anything but a V5 batch result.
            if (Info is V5TransactionResultData && String.Compare(TestMode, "TRUE", true) != 0)
            {
                V5TransactionResultData result = Info as V5TransactionResultData;
                // A signature is requested only when the result says one is needed and tag DFDF1A
                // reads 00.
                if (result.SignatureRequired && result.GetTagValue("DFDF1A") == "00")
                {
                    await ScreenGetSignature();
                }
            }
        }
    }
}
