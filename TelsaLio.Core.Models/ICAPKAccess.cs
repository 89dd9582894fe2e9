/*
 * Contract for managing CAPK entries on a device, addressed by database number and slot. It covers
 * listing databases; loading, reading and removing single keys; clearing a database; reading every
 * key; and bulk loading or comparing a whole CAPK.CAPKeys set. Every call takes an HSM object.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public interface ICAPKAccess
    {
        Task<Dictionary<int, string>> GetDatabases(object HSM);
        Task<bool> LoadKeyToDevice(object HSM,int database, int slot, CAPK.CAPKItem key);
        Task<CAPK.CAPKItem> ReadKeyFromDevice(object HSM, int database, int slot, CAPK.CAPKItem key);
        Task<bool> RemoveKeyFromDevice(object HSM, int database, int slot, CAPK.CAPKItem key);

        Task<bool> ClearAllKeys(object HSM, int database);
        Task<IEnumerable<KeyValuePair<int, CAPK.CAPKItem>>> ReadAllKeys(object HSM,int database);
        Task<bool> LoadkeysToDevice(object HSM,CAPK.CAPKeys Keys);
        Task<Dictionary<string,string>> CompareKeysWithDevice(object HSM,CAPK.CAPKeys Keys);
    }
}
