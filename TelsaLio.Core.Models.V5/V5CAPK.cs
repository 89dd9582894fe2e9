/*
 * Manages the device's certificate authority public keys, one database at a time, through extended
 * commands. ClearAllKeys, LoadKeyToDevice and RemoveKeyFromDevice need an IHSM object. Each builds
 * a payload containing the device DSN, appends a MAC from GetMAC and sends it. On success each
 * also commits the database with command 030E. Reads need no MAC: ReadAllKeys polls slots 1 to 51,
 * and GetCAKeyItem turns each reply's TLV into a CAPKItem. CompareKeysWithDevice reads a whole
 * database and compares it with a supplied key set.
 */
using TelsaLio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static TelsaLio.CAPK;

namespace TelsaLio.Core.Models.V5
{
    internal class V5CAPK : ICAPKAccess, IDisposable
    {
        protected V5Device Device;
        private V5DeviceInfo DeviceInfo;

        /// <summary>
        /// Every write below gets its MAC through this hook, so overriding it changes the MAC for
        /// all of them.
        /// </summary>
        protected virtual Task<string> GetMAC(string Data, object HSM)
        {
            return Device.CBCMAC(Data, HSM);
        }



        #region Helper
        string _UIKeyInfo = "";
        /// <summary>
        /// The value is cached only once it is non-blank; a failed or empty lookup leaves it blank,
        /// so the next call asks the device again.
        /// </summary>
        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_UIKeyInfo))
                    _UIKeyInfo = (await DeviceInfo.GetInfo("UIKey")).Value;
            }
            catch
            {
                _UIKeyInfo = "";
            }

            return _UIKeyInfo;
        }

        protected async Task<string> GetDSN()
        {
            return await Device.GetDSN();
        }

        protected async Task<string> GetUIKKSN()
        {
            // Takes 20 hex characters (10 bytes) starting at character 32, so the UIKey info must
            // be at least 52 characters long or Substring throws.
            return (await GetUIKeyInfo()).Substring(32, 20);
        }

        /// <summary>
        /// Clears the low 21 bits of bytes 7 to 9 and then sets byte 9 to 1; for example, bytes 3F
        /// FF FF become 20 00 01. The KSN must hold at least 10 bytes.
        /// </summary>
        protected string KSN2InitialKSN(string KSN)
        {
            var bytes = utils.HexStringToByteArray(KSN);
            bytes[9] = 1;
            bytes[8] = 0;
            bytes[7] &= 0xe0;

            return utils.ByteArrayToHexString(bytes);
        }

        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string>()
        {
            { 0x00, "Contact" },
            { 1, "PayPass" },
            { 2, "PayWave" },
            { 3, "ExpressPay" },
            { 4, "D-PAS" },
            { 5, "UnionPay" },
        };

        #endregion


        CAPKItem GetCAKeyItem(string key)
        {
            try
            {
                var tlvs = TLV.parseTLVData(key);
                var item = new CAPK.CAPKItem
                {
                    RID = TLV.getTagValue(tlvs, "DFDF79"),
                    RIDKeyIndex = TLV.getTagValue(tlvs, "DFDF7A"),
                    Modulus = TLV.getTagValue(tlvs, "DFDF7B"),
                    Exponent = TLV.getTagValue(tlvs, "DFDF7C"),
                    CheckSum = TLV.getTagValue(tlvs, "DFDF7D")
                };
                // If any of the five tags is missing or blank, the slot counts as empty and
                // returns null, the same as a parse failure.
                if (string.IsNullOrWhiteSpace(item.RID) || string.IsNullOrWhiteSpace(item.RIDKeyIndex) || string.IsNullOrWhiteSpace(item.Modulus) || string.IsNullOrWhiteSpace(item.Exponent) || string.IsNullOrWhiteSpace(item.CheckSum))
                    return null;
                return item;
            }
            catch (Exception ex)
            {
                Logger.Default.Log(LoggerFlags.Exception, $"V5CAPK GetCAKeyItem : {ex.Message}");
                return null;
            }

        }

        public V5CAPK(V5Device Device)
        {
            this.Device = Device;
            DeviceInfo = new V5DeviceInfo(Device);
        }

        public void Dispose()
        {

        }

        public Task<bool> ClearAllKeys(object HSM, int database)
        {
            return Task.Run(async () =>
            {
                if (!(HSM is IHSM)) return false;

                var DSN = await GetDSN();
                var MAC = await GetMAC(DSN, HSM);

                // The fixed length 0x0018 (24 bytes) covers the four leading bytes plus DSN and
                // MAC, so those two must total 20 bytes. The database must be 0 to 255 to fit two
                // hex digits.
                var cmd = $"03090018000100{database:X2}{DSN}{MAC}";
                var r = (await Device.SendExtCommand(cmd)).IsSuccess();

                if (r)
                    r = await CommitConfigurationToDatabase(database);

                return r;
            });
        }



        public virtual Task<bool> LoadKeyToDevice(object HSM, int database, int slot, TelsaLio.CAPK.CAPKItem key)
        {
            return Task.Run(async () =>
            {
                Logger.Default.Log(LoggerFlags.Debug, $"V5 CAPK LoadKeyToDevice - ({database}, {slot})");

                if (!(HSM is IHSM)) return false;

                var DSN = await GetDSN();

                var data = key.ToTagList();

                // Wraps the key tags in tag FA with a two-byte length counted in bytes; for
                // example, 300 hex characters of data give 150 bytes, "FA820096".
                var TLV = $"FA82{data.Length / 2:X4}{data}";

                var MAC = await GetMAC(DSN + TLV, HSM);

                var cmddata = $"00{slot:X2}01{database:X2}{DSN}{TLV}{MAC}";

                // Unlike ClearAllKeys, the outer length is computed from cmddata in bytes, so it
                // follows the actual DSN, TLV and MAC lengths.
                var cmd = $"0309{cmddata.Length / 2:X4}{cmddata}";

                var r = (await Device.SendExtCommand(cmd)).IsSuccess();

                if (r)
                    r = await CommitConfigurationToDatabase(database);

                return r;
            });
        }

        public Task<IEnumerable<KeyValuePair<int, CAPKItem>>> ReadAllKeys(object HSM, int database)
        {
            return Task.Run<IEnumerable<KeyValuePair<int, CAPKItem>>>(async () =>
            {
                var result = new List<KeyValuePair<int, CAPKItem>>();

                // Slots are read one at a time; empty or unparsable slots are skipped, so the
                // returned slot numbers can have gaps.
                for (int i = 1; i <= 51; i++)
                {
                    var key = await ReadKeyFromDevice(HSM, database, i);
                    if (key != null)
                        result.Add(new KeyValuePair<int, CAPKItem>(i, key));
                }

                return result.AsEnumerable();
            });
        }

        public async Task<CAPKItem> ReadKeyFromDevice(object HSM, int database, int slot, CAPKItem key = null)
        {
            Logger.Default.Log(LoggerFlags.Device, $"V5CAPK ReadKey({database},{slot})");
            var cmdd = ($"030A0003{slot:X2}0F{database:X2}");
            var result = await Device.SendExtendedCommand(cmdd);

            // The first 12 hex characters (6 bytes) of the reply are dropped before parsing. A
            // non-zero result code, or a reply of 12 characters or fewer, yields null.
            if (Device.GetResultCode() == 0 && result.Length > 12)
                return GetCAKeyItem(result.Substring(12));

            return null;
        }

        public Task<bool> RemoveKeyFromDevice(object HSM, int database, int slot, TelsaLio.CAPK.CAPKItem key)
        {
            return Task.Run(async () =>
            {
                if (!(HSM is IHSM)) return false;

                var DSN = await GetDSN();

                // Uses the same record shape as a load, but each of the five key tags holds a
                // single zero byte.
                var data = $"DFDF790100DFDF7A0100DFDF7B0100DFDF7C0100DFDF7D0100";

                var TLV = new TLV("FA", data);

                var MAC = await GetMAC(DSN + TLV, HSM);

                var cmddata = $"00{slot:X2}01{database:X2}{DSN}{TLV}{MAC}";

                var cmd = $"0309{cmddata.Length / 2:X4}{cmddata}";

                var r = (await Device.SendExtCommand(cmd)).IsSuccess();

                if (r)
                    r = await CommitConfigurationToDatabase(database);

                return r;
            });
        }

        public async Task<bool> LoadkeysToDevice(object HSM, TelsaLio.CAPK.CAPKeys Keys)
        {
            int db = 0;

            // The count callback always answers with blank text.
            var QueryCount = new AsyncCallbackOperation<int, int, CAPKItem, string>((database, slot, key) =>
            {
                return Task.Run(() => { return ""; });
            });

            // This callback receives slot before database, the reverse of QueryCount, and adds 1
            // to the slot. db keeps the last database written so it can be committed again after
            // UpdateCAKeys succeeds; it stays 0 if nothing was loaded.
            var Load = new AsyncCallbackOperation<int, int, CAPKItem, string, bool>(async (slot, database, key, token) =>
            {
                db = database;
                return await LoadKeyToDevice(HSM, database, slot + 1, key);
            });

            var result = await TelsaLio.CAPK.UpdateCAKeys(Keys, QueryCount, Load);

            if (result)
            {
                result = await CommitConfigurationToDatabase(db);
            }
            return result;
        }

        protected async Task<bool> CommitConfigurationToDatabase(int db)
        {
            return (await Device.SendExtCommand($"030E0001{db:X2}")).IsSuccess();
        }

        public async Task<Dictionary<string, string>> CompareKeysWithDevice(object HSM, TelsaLio.CAPK.CAPKeys Keys)
        {
            if (Keys == null)
                throw new InvalidCastException("Keys is not valid");

            var db = -1;
            // A blank PaymentBrandGroupID means database 0; any other text that is not an integer
            // throws InvalidCastException.
            if (string.IsNullOrWhiteSpace(Keys.PaymentBrandGroupID))
                db = 0;
            else if (!int.TryParse(Keys.PaymentBrandGroupID, out db))
                throw new InvalidCastException("Database is not valid");

            var devicekeys = await ReadAllKeys(HSM, db);

            foreach (var key in devicekeys)
                key.Value.ToTagVerifyList();

            // Results are keyed by RID plus key index, so two keys with the same pair make
            // ToDictionary throw ArgumentException.
            utils.CompareList(devicekeys.Select(x => x.Value), Keys.PKey, out IEnumerable<CAPKItem> cloudonly, out IEnumerable<CAPKItem> deviceonly);

            // Returns the keys of Keys that the device does not hold, keyed by RID and key index.
            return deviceonly.ToDictionary(x => x.RID + x.RIDKeyIndex, x => x.ToTagList());
        }

        public virtual Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // Returns the instance's own dictionary, so a caller that edits it changes later
            // results.
            return Task.Run(() => { return _defaultDatabase; });
        }
    }
}
