/*
 * Configuration item for a string value on a V5 device whose writes always go out as MAC-typed
 * secure commands through the HSM. The constructor fills in a default set command and an empty
 * list of allowed values when none are given. IsAcceptableValue checks against that list, and Set
 * formats the value into the set command.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace TelsaLio.Core.Models.V5
{
    class V5MACStringValueConfiguration : StringValueConfigurationItem
    {
        V5Device V5;
        IEnumerable<string> PossibleValues;
        public V5MACStringValueConfiguration(V5Device Device,string Name,string GetCommand,string SetCommand="",bool NeedHexConvert=false,IEnumerable<string> PossibleValues=null) : base(Device,Name,GetCommand,SetCommand,NeedHexConvert)
        {
            // Without a set command, the get command is reused with the value appended through the
            // {0} placeholder.
            if (string.IsNullOrWhiteSpace(SetCommand))
                this.SetCommand = GetCommand + "{0}";
            this.PossibleValues = (PossibleValues == null ? new List<string>() : PossibleValues);
            V5 = Device;
        }

        public override Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() =>
            {
                return PossibleValues;
            });
        }

        public override Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(() =>
            {
                // An empty list accepts any value.
                return PossibleValues.Count() > 0 ? PossibleValues.Contains(Value) : true;
            });
        }

        public override async Task<IResult> Set(string Value, object HSM)
        {
            // With NeedHexConvert the value is hex-encoded before formatting, so set command 1A{0}
            // with value AB becomes 1A4142.
            if (NeedHexConvert)
                Value = utils.ASCIIStringToHex(Value);
            var command = string.Format(SetCommand, Value);
            await V5.SendSecureCommand(new HexData(command, "MAC"), HSM);
            // Success is read from the device's last result code, not from the secure command's
            // returned result.
            return V5.GetResultCode() == 0 ? BasicResult.Success : BasicResult.Failed;
        }
    }
}
