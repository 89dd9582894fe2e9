/*
 * Binds a StringCommandConfigurationItem to a V5Device under a given name and command.
 */
using TelsaLio.Core.Models.DeviceConfiguration;

namespace TelsaLio.Core.Models.V5
{
    internal class V5CommandConfigurationItem : StringCommandConfigurationItem
    {
        public V5CommandConfigurationItem(V5Device Device, string Name, string Command)
            : base(Device, Name, Command)
        {
        }
    }
}
