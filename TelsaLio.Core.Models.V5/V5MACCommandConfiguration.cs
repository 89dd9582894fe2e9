/*
 * Adds a security-level gate to a command configuration item on a V5 device. At or below the
 * required level it uses the inherited plain command; above it, it sends the stored Command as a
 * MAC-typed secure command through the HSM.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5MACCommandConfiguration : StringCommandConfigurationItem
    {
        private V5Device V5;
        private string RequiredSecurityLevel;

        public V5MACCommandConfiguration(V5Device Device,string Name,string Command, string RequiredSecurityLevel="03") : base(Device,Name,Command)
        {
            V5 = Device;
            this.RequiredSecurityLevel = RequiredSecurityLevel;
        }

        public async override Task<IResult> Set(string Value, object HSM)
        {
            // For two-digit levels the string order matches the numbers: with the default 03,
            // levels 01 to 03 take the plain path and 04 takes the secure one.
            if (RequiredSecurityLevel.CompareTo(V5.SecurityLevel) >= 0)
            {
                return await base.Set(Value, HSM);
            }
            else
            {
                // The device's result comes back as it is, so a refused command fails the set.
                return await V5.SendSecureCommand(new HexData(Command, "MAC"), HSM);
            }
        }
    }
}
