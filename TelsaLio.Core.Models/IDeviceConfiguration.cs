/*
 * Access to a device's configuration: list IDs, read or write a configuration by ID with an
 * optional HSM, and fetch single items or object items by ID.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDeviceConfiguration
    {
        Task<IEnumerable<string>> GetConfigurationID();
        Task<IResult> GetConfiguration(string ID);
        Task<IResult> SetConfiguration(string ID, IData Configuration, object HSM = null);
        IDeviceConfigurationItem GetConfigurationItem(string ID);
        Task<IEnumerable<string>> GetConfigurationObjectItemIDs();
        IDeviceObjectItem GetDeviceObjectItem(string ID);
    }
}
