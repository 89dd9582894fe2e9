/*
 * A setting made of several sub-objects whose IDs are listed in ListOfID, each read or written as
 * a string with an HSM object. ExtraOperations maps names to further async operations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDeviceObjectItem
    {
        string Name { get; set; }

        System.Action<object> UpdateAction { get; set; }

        List<string> ListOfID { get; set; }

        Task<IResult> Get(string ID,object HSM);

        Task<IResult> Set(string ID, string Object,object HSM);

        Dictionary<string,System.Func<string,string,object,System.Func<object,Task<object>>,Task<IResult>>> ExtraOperations { get; }
    }
}
