using TelsaLio.Core.Models.V5.eDynamo;
using TelsaLio.Core.Models.V5.tDynamo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    /// This class encapsulates all the Information we can retrieve from V5 Device
    /// </summary>
    internal class V5DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// The list of function handling a specific Device Info item ID
        /// </summary>
        private Dictionary<string, Func<Task<string>>> GetInfoFunctionList = new Dictionary<string, Func<Task<string>>>();
        /// <summary>
        /// The dictionary of Device Capabilities where Key repreasents the Capability ID and value represents its associated option
        /// </summary>
        protected Dictionary<string, bool> Capabilities = new Dictionary<string, bool>();
        /// <summary>
        /// The kernel version and checksum items, keyed by their extended command
        /// </summary>
        private SortedDictionary<string, string> KernelInfos = new SortedDictionary<string, string>
        {
            { "030B000101", "Version - Contact L2 Kernel" },
            { "030B000111", "Checksum - Contact L2 Kernel" },
            { "030B000112", "Checksum - Contact L2 ICS Configuration" },
            { "030B000102", "Version - PayWave Kernel" },
            { "030B000121", "Checksum - PayWave Kernel" },
            { "030B000122", "Checksum - PayWave Configuration" },
            { "030B000103", "Version - PayPass Kernel" },
            { "030B000131", "Checksum - PayPass Kernel" },
            { "030B000132", "Checksum - PayPass Configuration" },
            { "030B000104", "Version - ExpressPay Kernel" },
            { "030B000141", "Checksum - ExpressPay Kernel" },
            { "030B000142", "Checksum - ExpressPay Configuration" },
            { "030B000105", "Version - D-PAS Kernel" },
            { "030B000151", "Checksum - D-PAS Kernel" },
            { "030B000152", "Checksum - D-PAS Configuration" },
        };

        /// <summary>
        /// The Device instanced passed to this interface
        /// </summary>
        private V5Device Device;

        /// <summary>
        /// Instance Constructor
        /// </summary>
        /// <param name="Device"></param>
        public V5DeviceInfo(IDevice Device)
        {
            // A device that is not a V5Device leaves this field null, and every info call then
            // fails when it is invoked rather than here.
            this.Device = Device as V5Device;
            GetInfoFunctionList["SerialNumber"] = GetSerialNumber;
            GetInfoFunctionList["FirmwareVersion"] = GetFirmwareVersion;
            GetInfoFunctionList["DSN"] = GetDSN;
            // UIKey and EMV Key both send command 21, and DUKPTKSN and MSR Key both send 09, so
            // each pair returns the same response.
            GetInfoFunctionList["UIKey"] = GetResponse("21");
            GetInfoFunctionList["DUKPTKey"] = GetResponse("22");
            GetInfoFunctionList["DUKPTKSN"] = GetResponse("09");
            GetInfoFunctionList["EMV Key"] = GetResponse("21");
            GetInfoFunctionList["MSR Key"] = GetResponse("09");
            GetInfoFunctionList["MSREncryption"] = GetResponse("0054");
            GetInfoFunctionList["SecurityLevel"] = GetResponse("15");
            //Kernel Information
            foreach (var Info in KernelInfos)
            {
                // Kernel items are keyed by their description text, so GetInfo must be called with
                // strings like "Version - PayWave Kernel", not with the command code.
                GetInfoFunctionList[Info.Value] = GetExtendedResponse(Info.Key);
            }
            //Unsupported Capabilities
            foreach (var x in Enum.GetValues(typeof(DeviceInfoCapabilities)))
            {
                // Every capability is reported as "False"; GetInfo checks the function list first,
                // so a capability whose name matches an info ID is never reached.
                Capabilities[x.ToString()] = false;
            }
        }

        /// <summary>
        /// First Get the Serial Number is the value of TagID 0x0003
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetSerialNumber()
        {
            var Response = await Device.SendCommand("0003");
            return utils.HexToASCIIString(Response);
        }
        /// <summary>
        /// Get DSN is actually coming from TagID 0x0003
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetDSN()
        {
            var Response = await Device.SendCommand("0003");
            // The raw hex response is padded with '0' on the right to 32 characters; a longer
            // response is returned unchanged, since PadRight never truncates.
            return Response.PadRight(32, '0');
        }

        /// <summary>
        /// Get Firmware prtocol version from TagID 0x0000
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetFirmwareVersion()
        {
            var Response = await Device.SendCommand("0000");
            return utils.HexToASCIIString(Response);
        }

        /// <summary>
        /// Creates a function that sends an extended command and returns its response data
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public Func<Task<string>> GetExtendedResponse(string Command)
        {
            return async () =>
            {
                // The first 8 characters of the extended response are dropped before the data is
                // returned; a response shorter than 8 characters makes Substring throw.
                return (await Device.SendExtendedCommand(Command)).Substring(8);
            };
        }

        /// <summary>
        /// Creates a function that sends a command and returns its response
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public Func<Task<string>> GetResponse(string Command)
        {
            // The command is sent fresh on every GetInfo call; nothing is cached, so each read
            // costs a device round trip.
            return () =>
            {
                return Device.SendCommand(Command);
            };
        }

        /// <summary>
        /// Returns the value of the requested information item or capability as string data
        /// </summary>
        /// <returns></returns>
        public async Task<IData> GetInfo(string ID)
        {
            if (GetInfoFunctionList.ContainsKey(ID))
            {
                // The key lookup is case-sensitive, so an ID that differs only in case falls
                // through to the capability check and then to the exception.
                return new StringData(await GetInfoFunctionList[ID].Invoke(), "String");
            }
            else if (Capabilities.ContainsKey(ID))
            {
                return new StringData(Capabilities[ID].ToString(), "String");
            }
            throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
        }

        public Task<IEnumerable<string>> GetInfoID()
        {
            // Info IDs come first, then capabilities; the sequence is built lazily over the live
            // key collections.
            return Task.Run(() => { return GetInfoFunctionList.Keys.Select(x => x).Concat(Capabilities.Keys); });
        }

        /// <summary>
        /// Implements the IDisposable 
        /// </summary>
        public void Dispose()
        {

        }
    }
}
