/*
 * Read-only device information, available either as IData by ID or as groups whose information is
 * read whole or as a key-value detail map.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDeviceInfo
    {
        Task<IEnumerable<string>> GetInfoID();

        Task<IData> GetInfo(string ID);
    }

    public interface IDeviceInfoGroup
    {
        string ID { get; }
        Task<string> GetInfo(string Key = "");

        Task<Dictionary<string,string>> GetDetailInfo();
    }
}
