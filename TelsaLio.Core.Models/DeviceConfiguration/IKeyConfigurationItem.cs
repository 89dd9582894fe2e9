using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    /// <summary>
    /// IKeyConfigurationItem - Interface of the Key Configuration Item
    /// </summary>
    public interface IKeyConfigurationItem : IDeviceConfigurationItem
    {
        /// <summary>
        /// Label of the Key
        /// </summary>
        string Label { get; set; }
        /// <summary>
        /// Key Block Data of the Key
        /// </summary>
        string KeyBlockData { get; set; }
        /// <summary>
        /// Key Check Value of the Key
        /// </summary>
        string KCV { get; set; }

        /// <summary>
        /// Asynchronous Method to Authenticate the Key Configuration Item
        /// </summary>
        /// <param name="Hsm">HSM Object</param>
        /// <param name="Context">Context Object</param>
        /// <returns>Return true if authenticated, false otherwise</returns>
        Task<bool> Authenticate(object Hsm, object Context);
    }
}
