/*
 * A configuration item that stands for a fixed device command rather than a stored value. Setting
 * it sends the hex command and returns the device's result, whatever value is passed. Its only
 * possible value is its own name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    public partial class StringCommandConfigurationItem : IDeviceConfigurationItem
    {
        protected IDevice Device;
        /// <summary>
        /// Sent as hex text, tagged "HEX" in the HexData it is wrapped in.
        /// </summary>
        protected string Command;

        public StringCommandConfigurationItem(IDevice Device,string Name,string Command)
        {
            this.Name = Name;
            this.Command = Command;
            this.Device = Device;
        }

        #region IDeviceConfigurationItem Implemenation
        public string Name { get; set; }
        public Action<object> UpdateAction { get; set; }

        public virtual Task<System.Collections.Generic.IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(()=>new string[] { Name }.AsEnumerable());
        }

        /// <summary>
        /// A command has no value to read: the result carries its name, its only possible value.
        /// </summary>
        public virtual Task<IResult> Get()
        {
            return Task.FromResult<IResult>(new SuccessResult(Name));
        }

        public virtual Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(()=>true);
        }

        public virtual async Task<IResult> Set(string Value, object HSM)
        {
            // Value and HSM are ignored; the same Command is sent on every call.
            return await Device.SendCommand(new HexData(Command,"HEX"));
        }
        #endregion

    }
}
