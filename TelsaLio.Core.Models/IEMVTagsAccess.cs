using static TelsaLio.EMVTagXML;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The EMV Tags Access Class Interface
    /// </summary>
    public interface IEMVTagsAccess
    {
        /// <summary>
        /// Write Reader Tag
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns>True if all Data Wrote, otherwise False</returns>
        Task<bool> WriteReaderTag(object HSM , int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// Read Reader Tag
        /// </summary>
        /// <param name="HSM">HSM</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns>Returns Read Tag </returns>
        Task<TagCfg[]> ReadReaderTag(object HSM, int database, int slot , TagCfg[] Tag);
        /// <summary>
        /// Read All Reader Tag
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">slow Number</param>
        /// <returns>Return Tags with Key Index</returns>
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllReaderTags(object HSM, int database, int slot);
        /// <summary>
        /// Write Application Tag
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns></returns>
        Task<bool> WriteApplicationTag(object HSM, int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// Read Application Tag
        /// </summary>
        /// <param name="HSM">HSM</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns>Returns Read Tag </returns>
        Task<TagCfg[]> ReadApplicationTag(object HSM, int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// Read All Application Tags
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">slow Number</param>
        /// <returns>Return Tags with Key Index</returns>
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllApplicationTags(object HSM, int database, int slot);
        /// <summary>
        /// write DRL Tags
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns></returns>
        Task<bool> WriteDRLTag(object HSM, int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// Read DRL Tag
        /// </summary>
        /// <param name="HSM">HSM</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">Slot Number</param>
        /// <param name="Tag">Tag Value</param>
        /// <returns>Returns Read Tag </returns>
        Task<TagCfg[]> ReadDRLTag(object HSM, int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// Read All DRL Tags
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database Number</param>
        /// <param name="slot">slow Number</param>
        /// <returns>Return Tags with Key Index</returns>
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(object HSM, int database, int slot);

        /// <summary>
        /// Reset / Erase Database
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">database Index</param>
        /// <returns>Return True if success, False otherwise </returns>
        Task<bool> ResetDatabase(object HSM, int database);
        /// <summary>
        /// Get Reader Slots
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database</param>
        /// <returns>Existing Read Slots</returns>
        Task<HashSet<int>> GetReaderSlots(object HSM, int database);
        /// <summary>
        /// Get Application Slots
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database</param>
        /// <returns>Existing Applications Slots</returns>
        Task<HashSet<int>> GetApplicationSlots(object HSM, int database);
        /// <summary>
        /// Get DRL Slots
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <param name="database">Database</param>
        /// <returns>Existing DRL Slots</returns>
        Task<HashSet<int>> GetDRLSlots(object HSM, int database);

        /// <summary>
        /// Returns a Dictionary<int, string> of Databases and its Index set.  Id = Database Index and .
        /// </summary>
        /// <param name="HSM">HSM</param>
        /// <returns>Dictionary<int,string></returns>
        Task<Dictionary<int,string>> GetDatabases(object HSM);

        /// <summary>
        /// Loads the EMV Tag into device, along with the database entry name, match laod config, and key referene
        /// </summary>
        /// <param name="HSM"></param>
        /// <param name="Tags"></param>
        /// <returns></returns>
        Task<bool> LoadTagsToDevice(object HSM, TAGconfig Tags);

        /// <summary>
        /// Returns a Dictionary<string, string> differences of Tags compared with the values in the device, builds the match load if not found in device.  Id = TagIndex and Value= TagValue
        /// </summary>
        /// <param name="HSM"></param>
        /// <param name="Tags"></param>
        /// <returns></returns>
        Task<Dictionary<string, string>> CompareTagsWithDevice(object HSM, TAGconfig Tags);

    }
}
