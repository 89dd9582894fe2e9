/*
 * Reads, compares and writes EMV tag configuration on the device through hex command strings sent
 * by the `Device` object given to the constructor, for one database (index 0, "Contact"). Reads
 * wrap a slot and database selector in a C4 TLV, and the reply's FA TLV is unpacked into `TagCfg`
 * entries. Writes build a payload of slot, database, the device's DSN and an FA TLV, sign it with
 * `Device.CBCMAC`, send it, and then run a commit command. Success is taken from
 * `Device.ResultCode` after each command, not from the reply text. DRL calls throw because this
 * device has none.
 */
using TelsaLio;
using static TelsaLio.EMVTagXML;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.oDynamo
{
    internal class oDynamoEMVTags : IEMVTagsAccess
    {
        private oDynamoDevice Device;
        // dictionary containing the database index and name
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string> { { 0, "Contact" } };

        public oDynamoEMVTags(oDynamoDevice Device)
        {
            this.Device = Device;
        }

        /// <summary>
        /// Unpacks a reply: if a C4 tag is present, its first 4 hex characters are dropped and the
        /// rest is parsed again. The FA tag is then looked up in the result, and the TLVs inside
        /// its value become the returned tags.
        /// </summary>
        protected TagCfg[] GetEMVObjects(string Response)
        {
            List<TLV> wrapper = TLV.parseTLVData(Response);
            string C4String = TLV.getTagValue(wrapper, "C4");
            if (!string.IsNullOrWhiteSpace(C4String))
            {
                wrapper = TLV.parseTLVData(C4String.Substring(4));
            }
            string EMVTags = TLV.getTagValue(wrapper, "FA");
            var TLVTags = TLV.parseTLVData(EMVTags);
            // TagLen is the BER length of the value in hex, as the writers send it, e.g. a value of
            // 20 hex characters gives TagLen "0A", one of 130 bytes "8182".
            return TLVTags.Select(x => new TagCfg() { Tag = x.Tag, TagLen = utils.HexTLVLength(x.Value.Length / 2), TagValue = x.Value }).ToArray();
        }

        /// <summary>
        /// Turns tags into tag→value pairs, with the prefix placed in front of the tag name, e.g.
        /// prefix "3-" and tag 9F06 give key "3-9F06".
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> ToKeyValueVerifyList(IEnumerable<TagCfg> Tags, string Prefix = "")
        {
            return Tags.Select(x => new KeyValuePair<string, string>(Prefix + x.Tag, x.TagValue));
        }


        // this function will iterate through every slot and app will read every tag, and then compare it with the list passed in.  It will then
        // return the differences.  
        public async Task<Dictionary<string, string>> CompareTagsWithDevice(object HSM, TAGconfig Tags)
        {
            try
            {
                int db = 0;
                try
                {
                    // The group ID is read as hex. If it cannot be parsed, the catch leaves `db`
                    // at 0, so the comparison runs against the Contact database.
                    db = Int32.Parse(Tags.PaymentBrandGroupID, System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {

                }
                if (db != 0)
                {
                    // This is thrown inside the outer try, so callers receive it as the
                    // InvalidOperationException built below.
                    throw new Exception(string.Format("Database {0} is not supported!", db));
                }

                List<KeyValuePair<string, string>> targetList = Tags.ToTagList();
                List<KeyValuePair<string, string>> tagList = new List<KeyValuePair<string, string>>();


                // add the reader tags.
                var ReaderList = await ReadAllReaderTags(HSM, db, 1);
                // Reader tags are keyed by the bare tag name. Application tags get a "slot-"
                // prefix, so the same tag in different slots stays distinct.
                tagList.AddRange(ToKeyValueVerifyList(ReaderList.Select(x => x.Value)));

                // Reader tag DFDF21 holds the number of application slots in hex, e.g. "08" means
                // slots 1–8 are read. Without it, all 16 are read.
                int NumApps = 16;
                var readerTag = ReaderList.Where(x => x.Value.Tag.ToUpper() == "DFDF21");
                if (readerTag.Any())
                {
                    var AppNum = readerTag.First().Value;
                    NumApps = Int32.Parse(AppNum.TagValue, System.Globalization.NumberStyles.HexNumber);
                }

                for (int slot = 1; slot <= NumApps; slot++)
                {
                    var AppList = await ReadAllApplicationTags(HSM, db, slot);
                    var l2 = ToKeyValueVerifyList(AppList.Select(x => x.Value), string.Format("{0}-", slot));
                    tagList.AddRange(l2);
                }

                IEnumerable<KeyValuePair<string, string>> onlySource;
                IEnumerable<KeyValuePair<string, string>> onlyTarget;
                // The comparer returns zero only when both the keys and the values are equal.
                utils.CompareList(tagList, targetList, out onlySource, out onlyTarget, (x, y) => (x.Key + "=" + x.Value).CompareTo(y.Key + "=" + y.Value));

                // Returns the target-side result of CompareList, made from the configuration's
                // entries, as a tag→value dictionary.
                return onlyTarget.ToDictionary(x => x.Key, x => x.Value);
            }
            catch (Exception ex)
            {
                // Every failure, including device and parse errors, is rewrapped here with the
                // method name prefixed to the original message.
                throw new InvalidOperationException("CompareTagsWithDevice" + ex.Message);
            }
        }

        /// <summary>
        /// Slots 1 to 16 are available only for database 0. Any other database throws directly from
        /// this call rather than from the returned task.
        /// </summary>
        public Task<HashSet<int>> GetApplicationSlots(object HSM, int database)
        {
            HashSet<int> ContactSlots = new HashSet<int>();
            for (int x = 1; x <= 16; x++)
            {
                ContactSlots.Add(x);
            }

            if (database == 0) //Contact
                return Task.Run(() => { return ContactSlots; });
            throw new InvalidOperationException(string.Format("Database {0} is not supported!", database));
        }

        /// <summary>
        /// Return the available database that contains the tags
        /// </summary>
        /// <param name="HSM">Devie object</param>
        /// <returns></returns>
        public Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // Hands out the shared `_defaultDatabase` instance, so a caller that changes the
            // dictionary changes it for every later call.
            return Task.Run(() => { return _defaultDatabase; });
        }

        public Task<HashSet<int>> GetDRLSlots(object HSM, int database)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        /// <summary>
        /// Database 0 has a single reader slot, 1, which matches how the write paths force reader
        /// slot 1.
        /// </summary>
        public Task<HashSet<int>> GetReaderSlots(object HSM, int database)
        {
            HashSet<int> ContactSlots = new HashSet<int>();
            ContactSlots.Add(1);

            if (database == 0) //Contact
                return Task.Run(() => { return ContactSlots; });
            throw new InvalidOperationException(string.Format("Database {0} is not supported!", database));
        }

        protected async Task<bool> CommitConfigurationToDatabase(int db)
        {
            // The database index goes in as two hex digits, e.g. db 0 gives C4 value "00".
            TLV DB = new TLV("C4", db.ToString("X2"));
            var resp = await Device.SendCommand("C00101C10107C2010E" + DB.ToString());
            return Device.ResultCode == 0;
        }

        /// <summary>
        /// Upload the tags from TAGconfig object to the device
        /// This function can consume considerable amount of time due to
        /// the number of tags that are uploaded
        /// </summary>
        /// <param name="HSM">Device object</param>
        /// <param name="Tags">The TAGconfig object that contains the list of tags configuration</param>
        /// <returns></returns>
        public async Task<bool> LoadTagsToDevice(object HSM, TAGconfig Tags)
        {
            // Signing callback: builds "00" + slot (2 hex) + "01" + database (2 hex) + DSN + the
            // FA TLV of the tags, then appends the CBC-MAC. Reader tags are always signed for slot
            // 1.
            var SignTagCB = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string>(async (TagType, slot, database, tags) =>
            {
                if (TagType == TagTypeValue.Reader)
                {
                    slot = 1;
                }

                string data = string.Join("", tags.Select(x => x.ToString()));
                TLV FA = new TLV("FA", data, -1);
                string CBCMacData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") +
                await Device.GetDSN() + (string)FA;
                string mac = await Device.CBCMAC(CBCMacData, HSM);
                return CBCMacData + mac;
            });

            // Saving callback: it receives the signed string from the signing callback as `token`
            // and sends it by tag type. Each write helper already commits after a successful
            // write. Dynamic reader limits and any other type throw.
            var SaveTagCB = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool>(async (TagType, slot, database, tags, token) =>
            {
                if (TagType == TagTypeValue.Reader)
                {
                    slot = 1;
                }

                // Data with Mac
                if (TagType == TagTypeValue.Application)
                {
                    await WriteApplicationTagData(database, slot, token);
                }
                else if (TagType == TagTypeValue.Reader)
                {
                    await WriteReaderTagData(database, slot, token);
                }
                else if (TagType == TagTypeValue.DynamicReaderLimits)
                {
                    throw new InvalidOperationException(string.Format("Tag type ({0}) is not supported!", TagType));
                }

                else
                {
                    throw new InvalidOperationException(string.Format("Tag type ({0}) is not supported!", TagType));
                }
                return Device.ResultCode == 0;
            });

            // UpdateConfig1 drives both callbacks for the tags in `Tags`. A final commit runs only
            // when it reports success.
            bool result = await EMVTagXML.UpdateConfig1(Tags, SignTagCB, SaveTagCB);

            // Need to write to database once the configuration is completed
            if (result)
            {
                // write the configuration to the database
                int database = int.Parse(Tags.PaymentBrandGroupID, System.Globalization.NumberStyles.HexNumber);
                // Unlike the comparison, the group ID parse here is not guarded, so a non-hex ID
                // throws. For example, "00" commits database 0.
                result = await CommitConfigurationToDatabase(database);
            }
            return result;
        }

        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllApplicationTags(object HSM, int database, int slot)
        {
            // Reads the whole application slot. The C4 value is slot, "0F", database, e.g. slot 3
            // in database 0 gives "030F00". It differs from the reader read only in the command's
            // last byte (08 here, 06 there).
            var resp = await Device.SendCommand("C00101C10107C20108" + (new TLV("C4", slot.ToString("X2") + "0F" + database.ToString("X2"))).ToString());
            TagCfg[] configuration = GetEMVObjects(resp);
            int i = 0;
            // The index counts in read order; the list is made once, so every pass starts at zero.
            return configuration.Select(x => new KeyValuePair<int, TagCfg>(i++, x)).ToList();
        }

        public Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(object HSM, int database, int slot)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllReaderTags(object HSM, int database, int slot)
        {
            var resp = await Device.SendCommand("C00101C10107C20106" + (new TLV("C4", slot.ToString("X2") + "0F" + database.ToString("X2"))).ToString());

            TagCfg[] configuration = GetEMVObjects(resp);
            int i = 0;
            return configuration.Select(x => new KeyValuePair<int, TagCfg>(i++, x)).ToList();
        }

        /// <summary>
        /// Reads only the listed tags. Their tag, length and value are packed into an FA TLV placed
        /// after a slot/"00"/database selector in C4.
        /// </summary>
        public async Task<TagCfg[]> ReadApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string data = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", data, -1);
            FA = new TLV("C4", slot.ToString("X2") + "00" + database.ToString("X2") + FA.ToString());

            var resp = await Device.SendCommand("C00101C10107C20108" + FA.ToString());
            return GetEMVObjects(resp);
        }

        public Task<TagCfg[]> ReadDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        /// <summary>
        /// Same request layout as the application read, sent with the reader command ending 06.
        /// </summary>
        public async Task<TagCfg[]> ReadReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string data = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));

            TLV FA = new TLV("FA", data);
            FA = new TLV("C4", slot.ToString("X2") + "00" + database.ToString("X2") + FA.ToString());
            var resp = await Device.SendCommand("C00101C10107C20106" + FA.ToString());
            return GetEMVObjects(resp);
        }

        public async Task<bool> ResetDatabase(object HSM, int database)
        {

            string resp = await Device.GetDSN();
            // The reset payload is "0001FF", then the database as 2 hex digits, then the DSN, e.g.
            // "0001FF00" + DSN for database 0. It is MAC-signed like a tag write.
            string CBCMacData = "0001FF" + database.ToString("X2") + resp;

            string mac = await Device.CBCMAC(CBCMacData, HSM);

            string hashdata = CBCMacData + mac + "";


            // Sent through the reader write path at slot 1, which also commits when the write
            // succeeds.
            await WriteReaderTagData(database, 1, hashdata);
            return Device.ResultCode == 0;
        }


        /// <summary>
        /// Sends the signed data in a C4 TLV with SendBigBlockString using 48. It commits only if
        /// the write left ResultCode 0; otherwise it returns false without committing.
        /// </summary>
        protected async Task<bool> WriteApplicationTagData(int database, int slot, string data)
        {
            TLV val = new TLV("C4", data);
            await Device.SendBigBlockString("C00101C10107C20107" + val.ToString(), 48);
            bool r = Device.ResultCode == 0;
            if (r)
            {
                r = await CommitConfigurationToDatabase(database);
            }
            return r;
        }

        /// <summary>
        /// Signs the listed tags with the same layout as the loading callback, e.g. slot 2 in
        /// database 0 gives "00020100" + DSN + FA TLV. The signed data plus MAC is then written
        /// with the application command ending 07.
        /// </summary>
        public async Task<bool> WriteApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string data = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));

            TLV FA = new TLV("FA", data);

            string resp = await Device.GetDSN();
            string CBCMacData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + resp + (string)FA;

            string mac = await Device.CBCMAC(CBCMacData, HSM);


            return await WriteApplicationTagData(database, slot, CBCMacData + mac);
        }

        public Task<bool> WriteDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        /// <summary>
        /// Reader counterpart of the application write, using the command ending 05. It is followed
        /// by a commit only when the write succeeds.
        /// </summary>
        protected async Task<bool> WriteReaderTagData(int database, int slot, string data)
        {
            TLV val = new TLV("C4", data);
            await Device.SendBigBlockString("C00101C10107C20105" + val.ToString(), 48);
            bool r = Device.ResultCode == 0;
            if (r)
            {
                r = await CommitConfigurationToDatabase(database);
            }
            return r;
        }

        /// <summary>
        /// Builds and signs the payload like the application write. The slot passed in is used as
        /// given, not forced to 1.
        /// </summary>
        public async Task<bool> WriteReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string data = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", data, -1);
            string resp = await Device.GetDSN();
            string CBCMacData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + resp + (string)FA;
            string mac = await Device.CBCMAC(CBCMacData, HSM);
            return await WriteReaderTagData(database, slot, CBCMacData + mac);
        }
    }
}
