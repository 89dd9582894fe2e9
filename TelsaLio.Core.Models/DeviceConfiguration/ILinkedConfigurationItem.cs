using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    /// <summary>
    /// ILinkedConfiguratationItem - Interface of the Linked Configuration Item 
    /// </summary>
    public interface ILinkedConfigurationItem : IDeviceConfigurationItem
    {
        /// <summary>
        /// LinkedConfigurationGroup - Reference to the Linked Configuration Group Class
        /// </summary>
        LinkedConfigurationGroup GroupReference { get; set; }

        /// <summary>
        /// Indicate if the Linked Configuration Item has Value or not
        /// </summary>
        bool HasValue { get; set; }
        /// <summary>
        /// Value of the Linked Configuration Item.   TryParse Work best.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// ApplyToGroup - Returns Boolean.  If true, Linked Configuration Group now shows New Value of the Linked Configuration Item.
        /// If false, not applied.
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Return true if Value was apply, false otherwise</returns>
        Task<bool> ApplyToGroup(object HSM);
    }
}
