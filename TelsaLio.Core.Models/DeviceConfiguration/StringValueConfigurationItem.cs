/*
 * Reads and writes one device setting through a pair of hex commands. Get sends GetCommand and
 * returns the Value of the IData attached to a successful response, converting it from hex to
 * ASCII if needed. Set converts text to hex if needed, places it into SetCommand and sends the
 * result. Failure results from the device come back unchanged.
 */
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    public class StringValueConfigurationItem : IDeviceConfigurationItem
    {
        /// <summary>
        /// When true, values travel as hex-encoded ASCII but callers see plain text.
        /// </summary>
        protected bool NeedHexConvert;
        protected string GetCommand;
        /// <summary>
        /// A composite format string whose {0} receives the value. Literal braces must be doubled,
        /// or string.Format throws; Set has no catch, so that exception reaches the caller.
        /// </summary>
        protected string SetCommand;
        protected IDevice Device;

        public StringValueConfigurationItem(IDevice Device, string Name, string GetCommand, string SetCommand, bool NeedHexConvert =false)
        {
            this.Name = Name;
            this.GetCommand = GetCommand;
            this.SetCommand = SetCommand;
            this.NeedHexConvert = NeedHexConvert;
            this.Device = Device;
        }

        public string Name { get; set; }

        public System.Action<object> UpdateAction { get; set; }

        public virtual async Task<IResult> Get()
        {
            var x = await Device.SendCommand(new HexData(GetCommand, "HEX"));
            if (x.IsSuccess())
            {
                // The attached object is expected to be IData; the as cast yields null when it is
                // anything else.
                IData data = x.AttachedObject as IData;
                if (NeedHexConvert)
                    return new BasicResult(x.ResultCode, x.Message, utils.HexToASCIIString(data.Value));
                else
                    return new BasicResult(x.ResultCode, x.Message, data.Value);
            }
            else
                return x;
        }

        public virtual Task<System.Collections.Generic.IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(()=> new string[] { }.AsEnumerable());
        }

        public virtual Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(()=>true);
        }

        public virtual async Task<IResult> Set(string Value,object HSM)
        {
            if (NeedHexConvert)
                Value = utils.ASCIIStringToHex(Value);
            // Example: SetCommand "AB{0}" with value "3132" gives "AB3132".
            string s = string.Format(SetCommand, Value);
            return await Device.SendCommand(new HexData(s, "HEX"));
        }
    }
}
