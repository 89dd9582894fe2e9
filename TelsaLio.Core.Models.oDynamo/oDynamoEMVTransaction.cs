/*
 * Runs an oDynamo EMV transaction on top of EMVTransactionBase: the overrides build hex command
 * strings for start, stop, PIN, application selection and the issuer response, and send them to
 * the device. ProcessDeviceData turns each incoming device message into typed data for the base
 * class, choosing by the message ID that oDynamoDevice.GetMessageId extracts. When TestMode equals
 * "TRUE" (any case), selection answers index 0 without a screen and signature capture is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelsaLio;
using TelsaLio.Core.Models;

namespace TelsaLio.Core.Models.oDynamo
{
    internal class oDynamoEMVTransaction : EMVTransactionBase
    {

        /// <summary>
        /// The same device the base class holds as Device, kept as oDynamoDevice so that
        /// SendBigBlockString and the string overload of SendCommand can be called.
        /// </summary>
        oDynamoDevice oDynamo;

        public oDynamoEMVTransaction(oDynamoDevice Device) :
            base(Device)
        {
            this.oDynamo = Device;
        }

        #region IBaseEMVTransaction

        /// <summary>
        /// Awaits the base implementation but discards its result, so callers get true whenever the
        /// base does not throw.
        /// </summary>
        public async override Task<bool> SetConfig(string Tag, string Value)
        {
            await base.SetConfig(Tag, Value);
            return true;
        }

        #region Methods

        /// <summary>
        /// Info is not used; the PIN screen is always called with an empty string. The screen's
        /// result is returned whatever the device does with the command.
        /// </summary>
        protected override async Task<IPinRequestResult> EnterPIN(string Info)
        {
            // Get PIN From UI
            var pinResult = await ScreenEnterPIN("");


            // Only the fact of entry is logged, never the EPB or sequence number.
            Logger.Default.Log(LoggerFlags.Security, "PIN Entered");


            // Format the Full transaction command
            var epbLen = new TLV("DF53", pinResult.EPB);
            var seqNo = new TLV("DFDF41", pinResult.SequenceNo);
            var keySet = new TLV("DFDF42", "81");
            var pinNeeded = new TLV("DF45", "00");

            // Inside E0 the TLVs go in this order: sequence number, key set, EPB, then the DF45
            // flag; the key set and flag are fixed values.
            var configTLVs = new TLV("E0", seqNo.ToString() + keySet.ToString() + epbLen.ToString() + pinNeeded.ToString());
            string pinCommand = "C00102" + "C10107" + "C20188" + "C30100" + configTLVs;


            //send to the device
            await Device.SendCommand(new HexData(pinCommand, "HEX"));
            return pinResult;
        }

        /// <summary>
        /// Signature capture happens only for batch result data outside test mode; any other IData
        /// is ignored.
        /// </summary>
        protected override async Task GetSignature(IData Info)
        {
            if (Info is oDynamoTransactionResultData && string.Compare(this.TestMode, "TRUE", true) != 0)
            {
                oDynamoTransactionResultData data = Info as oDynamoTransactionResultData;

                //If Card Requires Signature and the PIN is not Blocked
                if (data.SignatureRequired && data.GetTagValue<string>("DFDF1A", null) == "00")
                {
                    await ScreenGetSignature();
                }
            }
        }

        /// <summary>
        /// Messages that are matched but not converted (clear display, selection, reversal,
        /// complete), unknown IDs, unknown prompt codes, short batch payloads and any exception all
        /// end with the original Data being returned unchanged.
        /// </summary>
        protected override IData ProcessDeviceData(IData Data, object HSM)
        {
            try
            {
                string MessageId = oDynamoDevice.GetMessageId(Data.Value);
                string MessageData = oDynamoDevice.GetMessageData(Data.Value);

                // Display Clear
                if (MessageId == "030780")
                {
                }
                // Display
                else if (MessageId == "030781")
                {
                    // The payload is hex-encoded text, decoded to ASCII for display.
                    return new StringData(utils.HexToASCIIString(MessageData), "Display");
                }
                // Select : App Selection
                else if (MessageId == "030782")
                {
                    // Starts the selection flow from the payload; nothing is returned here, so
                    // control falls through to return the raw Data.
                    this.Select(new HexData(MessageData, "Select"));
                }
                // Go Online
                else if (MessageId == "030783")
                {
                    // The payload is wrapped as DynaProEMVData with type "ARQC", which SendARPC
                    // later reads as TLVData.
                    return new DynaProEMVData(MessageData, "ARQC");
                }
                // Batch Data
                else if (MessageId == "030784")
                {
                    // The first byte is the signature flag, then a 2-byte length and the TLVs; a
                    // payload of one byte or less falls through and returns the raw data.
                    if (MessageData.Length > 2)
                    {
                        return new oDynamoTransactionResultData(MessageData);
                    }
                }
                // Prompt
                else if (MessageId == "030787")
                {
                    // The payload is one byte as two uppercase hex characters; for example "0E"
                    // maps to "PLEASE WAIT". Lowercase codes would not match any key.
                    Dictionary<string, string> PromptStrings = new Dictionary<string, string>()
                    {
                        { "01" , "AMOUNT"},
                        { "02" , "AMOUNT OK?"},
                        { "03" , "APPROVED"},
                        { "04" , "CALL YOUR BANK"},
                        { "05" , "CANCEL OR ENTER"},
                        { "06" , "CARD ERROR"},
                        { "07" , "DECLINED"},
                        { "08" , "ENTER AMOUNT"},
                        { "09" , "ENTER PIN"},
                        { "0A" , "INCORRECT PIN"},
                        { "0B" , "INSERT CARD"},
                        { "0C" , "NOT ACCEPTED"},
                        { "0D" , "PIN OK"},
                        { "0E" , "PLEASE WAIT"},
                        { "0F" , "PROCESSING ERROR"},
                        { "10" , "REMOVE CARD"},
                        { "11" , "USE CHIP READER"},
                        { "12" , "USER MAG STRIPE"},
                        { "13" , "TRY AGAIN"},

                    };

                    try
                    {
                        // An unlisted code throws KeyNotFoundException, which the empty catch
                        // absorbs so the raw Data is returned.
                        var t = PromptStrings[MessageData];
                        return new StringData(t, "Display");
                    }
                    catch
                    {

                    }
                }
                // Enter Pin
                else if (MessageId == "030788")
                {
                    // The payload is passed on raw, labelled "EnterPIN" for the base class.
                    return new StringData(MessageData, "EnterPIN");
                }
                // Reversal Needed
                else if (MessageId == "030789")
                {
                }
                // Transaction Complete
                else if (MessageId == "03078A")
                {
                }
            }
            catch
            {

            }

            return Data;
        }

        /// <summary>
        /// this function is called during select command and sends the index selected by the user to the device.
        /// </summary>
        /// <param name="Options"> Selection options as hex data </param>
        protected async override Task Select(IData Options)
        {
            // Options of any other type or class are ignored and nothing is sent to the device.
            if (Options.Type == "Select" && Options is HexData)
            {
                // Bytes 0 and 1 go to ScreenSelect as separate arguments; because each byte is two
                // hex characters, Substring(4) skips exactly those two bytes before the ASCII
                // list.
                byte[] InputData = utils.HexStringToByteArray(Options.Value);
                //the string ascii comes after the config tlvs 
                string AidList = utils.HexToASCIIString(Options.Value.Substring(4));
                // A failed screen or send is logged, and the device gets no selection then.
                try
                {
                    //wait for selected choice made by the user
                    int selected = string.Compare(TestMode, "TRUE", true) == 0 ? 0 :
                        await ScreenSelect(InputData[0x00], InputData[0x01], AidList);
                    
                    //Clear the Screen
                    await ClearScreen();
                    
                    //send the selected choice to the device
                    await oDynamo.SendCommand("C00101" + "C10107" + "C20102" + "C402" + 00.ToString("X2") + selected.ToString("X2"));
                }
                catch (Exception e)
                {
                    Logger.Default.Log(LoggerFlags.Failure, "Select failed - " + e.Message);
                }
            }
        }

        /// <summary>
        /// ARQCData must be TLVData; otherwise arqc is null and reading DFDF25 throws. The DFDF25
        /// value is read from the ARQC and echoed back, so the nesting is C4(F9(DFDF25 +
        /// FA(70(ARPC)))).
        /// </summary>
        protected override async Task<bool> SendARPC(IData ARQCData, IData ARPC)
        {
            var arqc = ARQCData as TLVData;

            var issuerRes = new TLV("70", ARPC.Value);
            var issuerRespTLV = new TLV("FA", issuerRes.ToString());

            var RN = new TLV("DFDF25", arqc.GetTagValue<string>("DFDF25", null));
            var Data = new TLV("F9", RN.ToString() + issuerRespTLV.ToString());
            var Request = new TLV("C4", Data.ToString() ?? "");

            string arpcCmd = "C00101" + "C10107" + "C20103" + Request;
            // Sent through SendBigBlockString rather than SendCommand, with 48 as its second
            // argument; the method returns true once the send completes.
            await oDynamo.SendBigBlockString(arpcCmd, 48);
            return true;
        }

        protected async override Task<int> SendStartCommand()
        {
            // The base's fields are joined with no separators, so each must already be hex of the
            // width the device expects, in exactly this order, followed by "02".
            string CommandData = this.FlowTime + this.CardType + this.Option + this.Amount + this.TransactionType + this.Cashback + this.CurrencyCode + "02";

            await oDynamo.SendCommand("C00101" + "C10107" + "C20100" + "C413" + CommandData);

            // Always returns 0 once the command has been sent.
            return 0;
        }

        /// <summary>
        /// A fixed command with no payload; returns true once it has been sent.
        /// </summary>
        protected async override Task<bool> SendStopCommand()
        {
            await oDynamo.SendCommand("C00101" + "C10107" + "C20104");
            return true;
        }
        #endregion
        #endregion
    }
}
