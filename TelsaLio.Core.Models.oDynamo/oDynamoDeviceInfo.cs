/*
 * Answers device information requests by looking an ID up in a dictionary of functions. Each
 * function sends a fixed TLV command through oDynamoDevice.SendCommand and decodes tag C4 of the
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelsaLio;

namespace TelsaLio.Core.Models.oDynamo
{
    internal class oDynamoDeviceInfo : IDeviceInfo
    {
        oDynamoDevice Device;

        /// <summary>
        /// Keys are matched case-sensitively; the constructor fills in four entries.
        /// </summary>
        private Dictionary<String, Func<Task<String>>> GetInfoFunctionList = new Dictionary<string, Func<Task<string>>>();


        public async Task<IData> GetInfo(string ID)
        {
            if (GetInfoFunctionList.ContainsKey(ID))
            {
                return new StringData(await GetInfoFunctionList[ID]());
            }

            throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
        }

        public Task<IEnumerable<String>> GetInfoID()
        {
            return Task.Run(() =>
            {
                return GetInfoFunctionList.Keys.Select(x => x);
            });
        }


        async Task<String> GetSerialNumber()
        {
            var dataType = "C00101C10100C20128";
            var response = await this.Device.SendCommand(dataType);
            var rawTLV = TLV.parseTLVData(response);
            var hexOfDSN = TLV.getTagValue(rawTLV, "C4");

            return hexOfDSN.HexToASCIIString();
        }

        public async Task<String> GetFirmwareVersion()
        {
            var dataType = "C00101C10100C20116";
            var response = await this.Device.SendCommand(dataType);
            var rawTLV = TLV.parseTLVData(response);
            var hexOfVersion = TLV.getTagValue(rawTLV, "C4");

            return hexOfVersion.HexToASCIIString();
        }

        /// <summary>
        /// The key ID is appended as two hex digits; for example, 2 becomes 02. The first byte of
        /// C4 is skipped and the next byte is a status. Status 00 gives an empty string. Status 01
        /// gives the text after the status byte and one further byte, through HexToASCIIString with
        /// trailing NULs trimmed. Status 02 and any other value throw.
        /// </summary>
        public async Task<string> GetKeyInfo(int KeyID)
        {
            var dataType = "C00101C10102C2010EC401" + KeyID.ToString("X2");
            var response = await this.Device.SendCommand(dataType);
            var rawTLV = TLV.parseTLVData(response);
            var hexOfVersion = TLV.getTagValue(rawTLV, "C4");
            var KeyStatusCode = hexOfVersion.Substring(2);
            if (KeyStatusCode.StartsWith("00"))
            {
                return "";
            }
            else if (KeyStatusCode.StartsWith("01"))
            {
                return KeyStatusCode.Substring(4).HexToASCIIString().TrimEnd('\0');
            }
            else if (KeyStatusCode.StartsWith("02"))
            {
                throw new Exception("This key is exhausted!");
            }
            else
            {
                throw new Exception("Unknown response data " + KeyStatusCode);
            }
        }

        public oDynamoDeviceInfo(IDevice Device)
        {
            {
                // Device is null when the argument is not an oDynamoDevice.
                this.Device = Device as oDynamoDevice;

                GetInfoFunctionList["SerialNumber"] = GetSerialNumber;
                GetInfoFunctionList["FirmwareVersion"] = GetFirmwareVersion;
                // Key 0 is the one oDynamoDevice.GetUIKeyInfo reads for CBCMAC.
                GetInfoFunctionList["EMV Key"] = () => GetKeyInfo(0);
                GetInfoFunctionList["MSR Key"] = () => GetKeyInfo(2);
            };
        }
    }
}
