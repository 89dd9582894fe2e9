/*
 * Reads, writes, compares and commits EMV tag configuration on a V5Device by building hex command
 * strings and sending them through the device. Reads for the reader, application and DRL areas
 * send either a whole-slot request or an FA-wrapped tag list, and GetListFromResult turns the
 * reply into TagCfg entries. Writes put the GetDSN string before an FA container and append a MAC
 * from GetMAC over that data. They then send it, check the device's last result code and commit
 * the database with a separate command. LoadTagsToDevice drives the same write path through
 * callbacks given to EMVTagXML.UpdateConfig1. CompareTagsWithDevice reads back every slot the
 * reader reports and compares the result with an XML configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Globalization;
using static TelsaLio.EMVTagXML;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    /// Holds only the device reference and the default database table, so the write and verify
    /// logic depends on the device's state (GetDSN, GetResultCode) rather than on fields here.
    /// </summary>
    internal class V5EMVTags : IEMVTagsAccess, IDisposable
    {
        /// <summary>
        /// Target of the commands, MAC requests and result-code checks below.
        /// </summary>
        private V5Device Device;

        /// <summary>
        /// Default index-to-name table that GetDatabases returns as is; because GetDatabases hands
        /// out this same instance, a caller that edits the result edits this table.
        /// </summary>
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string>() {
                { 0 ,"Contact"},
                { 1 ,"PayPass"},
                { 2 ,"PayWave"},
                { 3 ,"ExpressPay"},
                { 4 , "D-PAS"},
                { 5 , "UnionPay"},
                              };

        /// <summary>
        /// Keeps the device; nothing is sent until a method is called.
        /// </summary>
        public V5EMVTags(V5Device Device)
        {
            this.Device = Device;
        }

        /// <summary>
        /// Releases nothing; the V5Device passed to the constructor is not disposed here.
        /// </summary>
        public void Dispose()
        {
          
        }

        /// <summary>
        /// Every MAC in this class comes from here: ResetDatabase, the Write*Tag methods and the
        /// DeviceUpdate callback of LoadTagsToDevice. Being virtual, a subclass can change how the
        /// MAC is produced for all of them at once; the base version passes the hex data and HSM
        /// object to Device.CBCMAC.
        /// </summary>
        protected virtual Task<string> GetMAC(string Data, Object HSM)
        {           
            return Device.CBCMAC(Data, HSM);
        }


        /// <summary>
        /// Reads tag DFDF21 from reader slot 1 of the database and returns slot numbers 1 to N,
        /// where N is that value read as hex. If the reply has no entries or its first entry is
        /// another tag, N stays 16. A failed read throws instead of falling back. Example: value 0A
        /// gives {1..10}; value 00 gives an empty set.
        /// </summary>
        public async Task<HashSet<int>> GetApplicationSlots(Object HSM, int database)
        {
            var slots = await ReadReaderTag(HSM, database, 1, new TagCfg[] { new TagCfg() { Tag = "DFDF21" } });
            int Num = 16;
            if (slots.Count() > 0 && slots[0].Tag == "DFDF21")
            { 
                // Parsing with HexNumber throws on an empty or non-hex value, so a malformed
                // DFDF21 fails the call.
                Num = Int32.Parse(slots[0].TagValue, System.Globalization.NumberStyles.HexNumber );
            }
           
            var ret = new HashSet<int>();
            for (var i=0;i<Num;i++)
            {
                ret.Add(i+1);
            }

            return ret;
           
        }

        /// <summary>
        /// Same steps as GetApplicationSlots using tag DFDF2A; when the tag is absent this also
        /// falls back to 16 slots.
        /// </summary>
        public async Task<HashSet<int>> GetDRLSlots(Object HSM, int database)
        {
           
            var slots = await ReadReaderTag(HSM, database, 1, new TagCfg[] { new TagCfg() { Tag = "DFDF2A" } });
            int Num = 16;
            if (slots.Count() > 0 && slots[0].Tag == "DFDF2A")
            {
                Num = Int32.Parse(slots[0].TagValue, System.Globalization.NumberStyles.HexNumber);
            }

            var ret = new HashSet<int>();
            for (var i = 0; i < Num; i++)
            {
                ret.Add(i + 1);
            }

            return ret;
        }

        /// <summary>
        /// Only reader slot 1 exists; the set is built on a thread-pool task without contacting the
        /// device.
        /// </summary>
        public Task<HashSet<int>> GetReaderSlots(Object HSM, int database)
        {
            return Task.Run<HashSet<int>>(() => { return new HashSet<int>() { 1}; 
            });
        }

        /// <summary>
        /// Hands the XML configuration to EMVTagXML.UpdateConfig1 with two callbacks. Only if that
        /// returns true does it commit the database named by PaymentBrandGroupID. Both callbacks
        /// build the same message, the GetDSN string followed by an FA container of the tags.
        /// </summary>
        public async Task<bool> LoadTagsToDevice(Object HSM, TelsaLio.EMVTagXML.TAGconfig Tags)
        {
            // Callback returning a MAC over the GetDSN string plus the FA container; tag type,
            // slot and database are not part of the data passed to GetMAC.
            var DeviceUpdate = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string>(async (tagType, slot, database, tags) =>
           {             
               var cmdToMac = string.Join("", tags.Select(x => x.ToString()));

               // The container is built by hand: FA, then 82 and a four-hex-digit byte count, the
               // two-byte long form of a BER length. Example: tags totalling 300 hex characters
               // are 150 bytes, so the prefix is FA820096.
               var cmd = "FA82" + (cmdToMac.Length / 2).ToString("X4") + cmdToMac;
               return await GetMAC(await Device.GetDSN() + cmd, HSM);
           }, null, null);

            // Callback that writes the tags with the given token appended after the data and
            // reports success from the device result code. It does not commit; the outer method
            // commits after UpdateConfig1 returns.
            var VerifyAndLoadTag = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool>(async (tagType, slot, database, tags, token) =>
            {
                // Reader configuration has only slot 1 (see GetReaderSlots), so any slot given for
                // a reader tag is replaced.
                if (tagType == TagTypeValue.Reader)
                    slot = 1;

                var cmdToMac = string.Join("", tags.Select(x => x.ToString()));

                // Rebuilt with the same formula as in DeviceUpdate, so the bytes written here
                // equal the bytes that callback passes to GetMAC, provided GetDSN returns the same
                // string both times.
                var cmd = "FA82" + (cmdToMac.Length / 2).ToString("X4") + cmdToMac;
                var DataToMac = await Device.GetDSN() + cmd;

                if (tagType == TagTypeValue.Application)
                {
                    await WriteApplicationTagData(database, slot, DataToMac + token);
                }
                else if (tagType == TagTypeValue.Reader)
                {
                    await WriteReaderTagData(database, slot, DataToMac + token);
                }
                else if (tagType == TagTypeValue.DynamicReaderLimits)
                {
                    await WriteDRLTagData(database, slot, DataToMac + token);
                }
                else
                {
                    // Any other tag type ends the callback with an exception instead of returning
                    // false.
                    throw new InvalidOperationException($"Tag type ({tagType}) is not supported!");
                }

                // The Write*TagData reply is ignored; success comes from Device.GetResultCode.
                return Device.GetResultCode() == ResultCode.Success;
            }, null, null);


            var resultFlag = await TelsaLio.EMVTagXML.UpdateConfig1(Tags, DeviceUpdate, VerifyAndLoadTag);
            if (resultFlag)
            {
                // PaymentBrandGroupID is read as hex, so "1A" selects database 26. If it is null,
                // empty or not hex, the exception is swallowed and database 0 is committed.
                int db = 0;
                try
                {
                    db = int.Parse(Tags.PaymentBrandGroupID, NumberStyles.HexNumber);
                }
                catch { }
                resultFlag = await CommitConfigurationToDatabase(db);
            }
            return resultFlag;
        }

        /// <summary>
        /// Turns a read response into indexed TagCfg entries, skipping the FA container tag; TagLen
        /// is stored as the BER length in hex, as the writers send it.
        /// </summary>
        protected List<KeyValuePair<int, TagCfg>> GetListFromResult(string result)
        {
            List<KeyValuePair<int, TagCfg>> TagList = new List<KeyValuePair<int, TagCfg>>();
            // Replies of 12 hex characters or fewer throw with the raw reply in the message; a
            // null reply (AttachedObject not a string) throws NullReferenceException here.
            if (result.Length > 12)
            {
                // The first four hex characters (two bytes) are dropped before TLV parsing.
                // Entries tagged FA are then removed, so the list holds only the other parsed
                // tags.
                var TLVlist = TLV.parseTLVData(result.Substring(4)).Where(x => x.Tag != "FA").ToArray();
                for (var i = 0; i < TLVlist.Length; i++)
                {
                    // The key is the position after filtering, starting at 0. TagLen comes from
                    // the value's byte count, so a value of 4 hex characters yields the length for
                    // 2 bytes.
                    TagList.Add(new KeyValuePair<int, TagCfg>(i, new TagCfg() { Tag = TLVlist[i].Tag, TagLen = utils.HexTLVLength(TLVlist[i].Value.Length / 2), TagValue = TLVlist[i].Value }));
                }
               return TagList;
            }

            throw new Exception("Failed with data " + result);
        }

        /// <summary>
        /// Read all tags from application
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">Application slot index to read tags from</param>
        /// <returns></returns>
        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllApplicationTags(Object HSM, int database, int slot)
        {
            // Whole-slot read: command 0308, length 0003, then three bytes: slot, 0F and database.
            // Example: slot 2 and database 1 send 03080003020F01. A failed result throws
            // ResultException, and a short successful reply still throws from GetListFromResult.
            var result = await Device.SendExtCommand("03080003"+slot.ToString("X2") + "0F" + database.ToString("X2"));

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string);

            throw new ResultException(result);
        }

        /// <summary>
        /// Read all tags from DRL
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">DRL slot index to read tags from</param>
        /// <returns></returns>
        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(Object HSM, int database, int slot)
        {
            // Same layout as ReadAllApplicationTags with command 0313.
            var result = await Device.SendExtCommand("03130003" + slot.ToString("X2") + "0F" + database.ToString("X2"));

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string);

            throw new ResultException(result);
        }

        /// <summary>
        /// Read all tags from reader configuration
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">Reader slot index to read tags from</param>
        /// <returns></returns>
        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllReaderTags(Object HSM, int database, int slot)
        {
            // Same layout with command 0306; CompareTagsWithDevice takes the slot counts from this
            // reply.
            var result = await Device.SendExtCommand("03060003" + slot.ToString("X2") + "0F" + database.ToString("X2"));

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string);

            throw new ResultException(result);
        }
        /// <summary>
        /// Read EMV tag from application slot
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">Slot index to read EMV tags from</param>
        /// <param name="Tag">Array of EMV tags</param> 
        /// <returns>Returns an array of TagCfg for the tags with updated value fields</returns>
        public async Task<TagCfg[]> ReadApplicationTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Only tag names go inside the FA container here, while ReadDRLTag and ReadReaderTag
            // send tag, TagLen and TagValue for each entry.
            var str = string.Join("", Tag.Select(x => x.Tag));
            var tlv = new TLV("FA", str, -1);
            var cmd = tlv.ToString();
            // The length counts the three bytes slot, 00 and database plus the container. Example:
            // a 10-hex-character container is 5 bytes, so DataLen is 8 and StrLen is 0008.
            var DataLen = 3 + (cmd.Length / 2);

            string StrLen = DataLen.ToString("X4");

            var cmdToSend = "0308" + StrLen + slot.ToString("X2") + "00" + database.ToString("X2") + cmd;
            var result = await Device.SendExtCommand(cmdToSend);

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string).Select(x=>x.Value).ToArray();

            throw new ResultException(result);
        }

        /// <summary>
        /// Read EMV tag from DRL slot
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">Slot index to read EMV tags from</param>
        /// <param name="Tag">Array of EMV tags</param> 
        /// <returns>Returns an array of TagCfg for the tags with updated value fields</returns>
        public async Task<TagCfg[]> ReadDRLTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Concatenating a null TagLen or TagValue adds nothing, so a request built with only
            // Tag set sends just the tag names.
            var str = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            var tlv = new TLV("FA", str, -1);
            var cmd = tlv.ToString();
            var DataLen = 3 + (cmd.Length / 2);

            string StrLen = DataLen.ToString("X4");

            var cmdToSend = "0313" + StrLen + slot.ToString("X2") + "00" + database.ToString("X2") + cmd;
            var result = await Device.SendExtCommand(cmdToSend);

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string).Select(x => x.Value).ToArray();

            throw new ResultException(result);
        }

        /// <summary>
        /// Read EMV tag from Reader configuration slot
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index of result</param>
        /// <param name="slot">Slot index to read EMV tags from</param>
        /// <param name="Tag">Array of EMV tags</param> 
        /// <returns>Returns an array of TagCfg for the tags with updated value fields</returns>
        public async Task<TagCfg[]> ReadReaderTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            // GetApplicationSlots and GetDRLSlots call this with only Tag set on one entry, so
            // only that tag name is sent.
            var str = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            var tlv = new TLV("FA", str, -1);
            var cmd = tlv.ToString();
            var DataLen = 3 + (cmd.Length / 2);

            string StrLen = DataLen.ToString("X4");
            // Same header layout as the other per-tag reads, with command 0306.
            var cmdToSend = "0306" + StrLen + slot.ToString("X2") + "00" + database.ToString("X2") + cmd;
            var result = await Device.SendExtCommand(cmdToSend);

            if (result.IsSuccess())
                return GetListFromResult(result.AttachedObject as string).Select(x => x.Value).ToArray();

            throw new ResultException(result);
        }

        /// <summary>
        /// Erase database
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index to reset</param>
        /// <returns>True if success</returns>
        public async Task<bool> ResetDatabase(Object HSM, int database)
        {
            // The MAC covers only the GetDSN string, not the database index. The length field is
            // fixed at 0018 (24 bytes): the bytes 00, 01, FF and the database take four, which
            // leaves 20 bytes for the GetDSN string and the MAC together. The commit runs only if
            // the erase command succeeded.
            string DSN = await Device.GetDSN();
            string Mac = await GetMAC(DSN, HSM);
            var resultFlag = (await Device.SendExtCommand("030500180001FF" + database.ToString("X2") + DSN + Mac)).IsSuccess();
            return resultFlag && await CommitConfigurationToDatabase(database);
        }


        /// <summary>
        /// Wraps data in command 0307: a header of 00, slot, 01 and database, then the data,
        /// preceded by a four-hex-digit byte count of that payload. Example: 40 hex characters of
        /// data give a 48-character payload, so the count is 0018. Drops the first 8 reply
        /// characters; a shorter reply makes Substring throw.
        /// </summary>
        private async Task<string> WriteApplicationTagData(int database, int slot, string data)
        {
            string setData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            var result = await Device.SendExtendedCommand("0307" + (setData.Length / 2).ToString("X4") + setData);
            return result.Substring(8);
        }

        /// <summary>
        /// Write EMV tag configuration for application slot
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index</param>
        /// <param name="slot">Slot index</param>
        /// <param name="Tag">Array of EMV tags</param>
        /// <returns>True if success</returns>
        public async Task<bool> WriteApplicationTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            // TagLen is sent exactly as given; entries from GetListFromResult already carry a
            // TagLen computed from their value, so read results can be written back.
            string cmdToSet = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));

            TLV FA = new TLV("FA", cmdToSet);
            // The TLV becomes text through string concatenation. The MAC covers the GetDSN string
            // plus the container, and the sent data is that same string with the MAC appended.
            string DataToMac = await Device.GetDSN() + FA;
            string Mac = await GetMAC(DataToMac, HSM);
            var result = await WriteApplicationTagData(database, slot, DataToMac + Mac);
            // The result code is read before CommitConfigurationToDatabase sends its own command,
            // and && skips the commit when the write failed.
            return Device.GetResultCode() == ResultCode.Success && await CommitConfigurationToDatabase(database);
        }

        /// <summary>
        /// Same payload layout as WriteApplicationTagData with command 0312.
        /// </summary>
        private async Task<string> WriteDRLTagData(int database, int slot, string data)
        {
            string setData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            var result = await Device.SendExtendedCommand("0312" + (setData.Length / 2).ToString("X4") + setData);
            return result.Substring(8);
        }
        /// <summary>
        /// Same steps as WriteApplicationTag, sent to the DRL area through WriteDRLTagData.
        /// </summary>
        public async Task<bool> WriteDRLTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            string cmdToSet = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));

            TLV FA = new TLV("FA", cmdToSet);
            string DataToMac = await Device.GetDSN() + FA;
            string Mac = await GetMAC(DataToMac, HSM);
            var result = await WriteDRLTagData(database, slot, DataToMac + Mac);
            return Device.GetResultCode() == ResultCode.Success && await CommitConfigurationToDatabase(database);
        }

        /// <summary>
        /// Same payload layout with command 0305; ResetDatabase uses the same command code with a
        /// fixed header.
        /// </summary>
        private async Task<string> WriteReaderTagData(int database, int slot, string data)
        {
            string setData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            var result = await Device.SendExtendedCommand("0305" + (setData.Length / 2).ToString("X4") + setData);
            return result.Substring(8);
        }
        /// <summary>
        /// Write EMV tag configuration for reader slot
        /// </summary>
        /// <param name="HSM">Security Module</param>
        /// <param name="database">Database index</param>
        /// <param name="slot">Slot index</param>
        /// <param name="Tag">Array of EMV tags</param>
        /// <returns>True if success</returns>
        public async Task<bool> WriteReaderTag(Object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Same steps as WriteApplicationTag. The slot passes through unchanged, whereas the
            // LoadTagsToDevice callback forces slot 1 for reader tags.
            string cmd = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));

            TLV cmdTLV = new TLV("FA", cmd);
            string DataToMac = await Device.GetDSN() + cmdTLV;
            string Mac = await GetMAC(DataToMac, HSM);
          
            await WriteReaderTagData(database, slot, DataToMac + Mac);
            return Device.GetResultCode() == ResultCode.Success && await CommitConfigurationToDatabase(database);
        }

        /// <summary>
        /// Commit the EMV tag configurations to the database
        /// </summary>
        /// <param name="db">Database index</param>
        /// <returns>True if success</returns>
        protected async Task<bool> CommitConfigurationToDatabase(int db)
        {
            // Command 030E, length 0001 and the database byte; for example, database 2 sends
            // 030E000102. No MAC is attached. Runs after each successful write or reset and once
            // in LoadTagsToDevice.
            var result = await Device.SendExtCommand("030E0001" + db.ToString("X2"));
            return result.IsSuccess();
        }

        /// <summary>
        /// Keys are Prefix plus the upper-cased tag, and values are upper-cased, so the comparison
        /// ignores case. Select is lazy, so a null Tag or TagValue throws NullReferenceException
        /// when AddRange enumerates the result.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ToKeyValueVerifyList(IEnumerable<TagCfg> Tags, string Prefix = "")
        {
            return Tags.Select(x => new KeyValuePair<string, string>(Prefix+x.Tag.ToUpper(), x.TagValue.ToUpper()));
        }     
    
        /// <summary>
        /// Reads the reader, application and DRL tags of the database given by PaymentBrandGroupID
        /// (0 if it doesn't parse as hex). It keys them as 9F1A, 3-9F1A or DRL-2-9F1A and passes
        /// them with the configuration's ToTagList entries to utils.CompareList, then returns the
        /// second output list as a dictionary.
        /// </summary>
        public async Task<Dictionary<string, string>> CompareTagsWithDevice(Object HSM, TelsaLio.EMVTagXML.TAGconfig Tags)
        {
            try
            {
                int db = 0;
                try
                {
                    db = int.Parse(Tags.PaymentBrandGroupID, NumberStyles.HexNumber);
                }
                catch { }
                List<KeyValuePair<string, string>> configList = Tags.ToTagList();
                List<KeyValuePair<string, string>> ReaderTags = new List<KeyValuePair<string, string>>();

                // Get Reader configuration tags
                var list = await ReadAllReaderTags(HSM, db, 1);
                ReaderTags.AddRange(ToKeyValueVerifyList(list.Select(x => x.Value), ""));

                // Get number of applications and number of DRLs
                int NumApps = 16, NumDRLs = 0;

                // Without DFDF21 all 16 application slots are read; without DFDF2A no DRL slots
                // are read. Tag names match upper-cased, and the first match is used.
                if (list.Any(x => x.Value.Tag.ToUpper() == "DFDF21"))
                {
                    var Entry = list.First(x => x.Value.Tag.ToUpper() == "DFDF21");
                    NumApps = Int32.Parse(Entry.Value.TagValue, System.Globalization.NumberStyles.HexNumber);                   

                }

                if (list.Any(x => x.Value.Tag.ToUpper() == "DFDF2A"))
                {
                    var Entry = list.First(x => x.Value.Tag.ToUpper() == "DFDF2A");
                    NumDRLs = Int32.Parse(Entry.Value.TagValue, System.Globalization.NumberStyles.HexNumber);                    

                }

                // Get Application tags
                for (var ApplicationSlot = 1; ApplicationSlot <= NumApps; ApplicationSlot++)
                {
                    // One device read per slot, in sequence; any failing slot read throws and ends
                    // the whole comparison.
                    var AppList = await ReadAllApplicationTags(HSM, db, ApplicationSlot);
                    // The slot number and a dash prefix each key, so the same tag in different
                    // slots stays distinct.
                    var listVerify = ToKeyValueVerifyList(AppList.Select(x => x.Value), string.Format("{0}-", ApplicationSlot));
                    ReaderTags.AddRange(listVerify);
                }


                // Get DRL tags
                for (var DRLSlot = 1; DRLSlot <= NumDRLs; DRLSlot++)
                {
                    var DRLList = await ReadAllDRLTags(HSM, db, DRLSlot);
                    var listVerify = ToKeyValueVerifyList(DRLList.Select(x => x.Value), string.Format("DRL-{0}-", DRLSlot));
                    ReaderTags.AddRange(listVerify);
                }


                // The comparer yields zero only when both the key and the value compare equal.
                utils.CompareList(ReaderTags, configList, out IEnumerable<KeyValuePair<string, string>> Added, out IEnumerable<KeyValuePair<string, string>> target, (x, y) => (x.Key + "=" + x.Value).ToUpper().CompareTo((y.Key + "=" + y.Value).ToUpper()));

                // don't care about added.. we only care about deleted!
                return target.ToDictionary(x => x.Key, x => x.Value);
            }
            catch (Exception e)
            {
                // Every failure is rethrown as InvalidOperationException whose message is the
                // method name directly followed by the original message, without keeping the inner
                // exception. This covers ResultException from the reads and the ArgumentException
                // ToDictionary raises on a duplicate key.
                throw new InvalidOperationException("CompareTagsWithDevice" + e.Message);
            }
        }

        /// <summary>
        /// Ignores the device and HSM and returns _defaultDatabase on a thread-pool task; virtual
        /// so a subclass can report other databases.
        /// </summary>
        public virtual Task<Dictionary<int, string>> GetDatabases(Object HSM)
        {
            return Task.Run<Dictionary<int, string>>(() => { return _defaultDatabase; });
        }
    }
}
