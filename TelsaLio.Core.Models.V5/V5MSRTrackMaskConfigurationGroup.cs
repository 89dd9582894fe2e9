/*
 * Reads and writes the whole MSR track mask string for a V5 device, while the linked mask items
 * edit parts of it. GetGroupData sends the get command and returns the reply, decoded from hex to
 * ASCII when NeedHexConvert is set. SetGroupData encodes the data the same way and chooses plain
 * or MAC-secured sending from the device's security level.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5MSRTrackMaskConfigurationGroup : LinkedConfigurationGroup
    {
        string GetCommand;
        string SetCommand;

        V5Device Device;

        bool NeedHexConvert;
        public V5MSRTrackMaskConfigurationGroup(V5Device Device,string Name,string GetCommand,string SetCommand,bool NeedHexConvert=false)
            : base(Device,Name)
        {
            this.GetCommand = GetCommand;
            this.SetCommand = SetCommand;
            this.Device = Device;
            this.NeedHexConvert = NeedHexConvert;
        }

        public async override Task<object> GetGroupData()
        {
            var retVal = await Device.SendCommand(GetCommand);
            if (NeedHexConvert)
                retVal = utils.HexToASCIIString(retVal);
            return retVal;
        }

        public async override Task<bool> SetGroupData(object Data, object HSM)
        {
            string param = Data.ToString();
            if (NeedHexConvert)
                param = utils.ASCIIStringToHex(param);
            // Levels 01 and 02 send plainly and 03 and 04 go through the HSM as MAC. Any other
            // level throws NotSupportedException before anything is sent.
            if (Device.SecurityLevel == "01" || Device.SecurityLevel == "02")
            {
                await Device.SendCommand(SetCommand + param);
            }
            else if (Device.SecurityLevel == "03" || Device.SecurityLevel == "04")
            {
                await Device.SendSecureCommand(new HexData(SetCommand + param, "MAC"), HSM);
            }
            else
                throw new NotSupportedException("Invalid security level " + Device.SecurityLevel);
            // Success comes from the device's last result code.
            return Device.GetResultCode() == 0;
        }
    }
}
