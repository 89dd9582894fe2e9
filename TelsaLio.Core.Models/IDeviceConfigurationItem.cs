/*
 * One named setting exchanged as strings: read with Get, write with Set plus an HSM object, and
 * check or list candidate values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDeviceConfigurationItem
    {
        string Name { get; set; }
        System.Action<object> UpdateAction { get; set; }

        Task<IResult> Get();

        Task<IResult> Set(string Value, object HSM);

        Task<IEnumerable<string>> GetPossibleValues();

        Task<bool> IsAcceptableValue(string Value);
    }
}
