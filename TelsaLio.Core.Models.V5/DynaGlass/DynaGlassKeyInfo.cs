/*
 * Reads one reader key slot and turns its binary reply into named fields. GetKeySlotInfo sends the
 * slot query, and the private GetDetailInfo(string) parses the hex reply. The public GetDetailInfo
 * and GetInfo wrap the two but differ in what they return and how they report failures. Nothing is
 * cached, so each call queries the device again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    public class DynaGlassKeyInfo : IDeviceInfoGroup
    {
        DynaGlassDevice Device;
        int KeyId;
        public DynaGlassKeyInfo(DynaGlassDevice Device, string Name, int KeyId)
        {
            this.ID = Name;
            this.Device = Device;
            this.KeyId = KeyId;
        }
        public string ID
        {
            get;
            set;
        }

        enum KeyClass : byte
        {
            Test = 0x54,
            Production = 0x50,
        }
        enum KeyAlgorithm : byte
        {
            DEA = 0x01,
            TDEA_2 = 0x02,
            TDEA_3 = 0x03,
            AES128 = 0x04,
            AES192 = 0x05,
            AES256 = 0x06,
        }
        enum KeySlotStatus : byte
        {
            Empty = 0x00,
            Loaded = 0x01,
            Actived = 0x02,
            Exhausted = 0x03,
            Expired = 0x04,
            Off = 0xFF,
        }

        /// <summary>
        /// Check-value length in bytes: three for DES and triple DES, five for AES. Any other
        /// algorithm byte gives zero, which leaves out the KCV and starts the key indicator right
        /// after the algorithm.
        /// </summary>
        private int GetKCVLength(KeyAlgorithm ka)
        {
            int result = 0;
            switch (ka)
            {
                case KeyAlgorithm.DEA:
                case KeyAlgorithm.TDEA_2:
                case KeyAlgorithm.TDEA_3:
                    result = 3;
                    break;
                case KeyAlgorithm.AES128:
                case KeyAlgorithm.AES192:
                case KeyAlgorithm.AES256:
                    result = 5;
                    break;
                default:
                    break;
            }
            return result;
        }

        protected Dictionary<string, string> GetDetailInfo(string resp)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Reply layout is a status byte, a slot type byte and a two-byte TK ID, then key
            // content only when the slot is not empty.
            var data = utils.HexStringToByteArray(resp);

            // An undefined status byte still casts, and ToString then gives its number instead of
            // a name.
            var state = (KeySlotStatus)data[0];
            result["KeySlotStatus"] = state.ToString();
            var type = data[1];
            result["SlotType"] = type.ToString("X2");
            // Big-endian, so bytes 10 01 give 0x1001, written 1001.
            int tkId = (data[2] << 8) + data[3];
            result["TK_ID"] = tkId.ToString("X4");

            if (state != KeySlotStatus.Empty)
            {
                // Indexed reads below throw if the reply is shorter than ten bytes, and GetInfo
                // turns that into a Failed result.
                byte[] content = data.Skip(4).ToArray();

                // Content byte 0 is the key class, bytes 1 to 4 the ASCII attribute, byte 5 the
                // algorithm, then the KCV.
                var keyClass = (KeyClass)content[0];
                result["KeyClass"] = keyClass.ToString();

                var Attribute = Encoding.ASCII.GetString(content, 1, 4);
                result["TR31_Attribute"] = Attribute;

                var kAlgorithm = (KeyAlgorithm)content[5];
                result["Algorithm"] = kAlgorithm.ToString();

                var KCVLength = GetKCVLength(kAlgorithm);
                var kcv = content.Skip(6).Take(KCVLength).ToArray();
                if (kcv != null && kcv.Length > 0)
                {
                    string KCV = utils.ByteArrayToHexString(kcv);

                    result["KCV"] = KCV;
                }
                // The key indicator is a length byte, that many ASCII key ID bytes, two
                // restriction bytes, two configuration bytes and up to 24 timestamp bytes. With
                // length 10 the restriction sits at offsets 11 and 12 and the timestamp starts at
                // 15. Take stops at the end of the data, so a short tail gives short or empty
                // strings.
                byte[] keyIndicator = content.Skip(6 + KCVLength).ToArray();
                if (keyIndicator != null && keyIndicator.Length > 0)
                {
                    byte keyIDLength = keyIndicator[0];
                    var keyId = Encoding.ASCII.GetString(keyIndicator.Skip(1).Take(keyIDLength).ToArray());
                    result["KeyID"] = keyId;

                    var keyRestriction = utils.ByteArrayToHexString(keyIndicator.Skip(1 + keyIDLength).Take(2).ToArray());
                    result["Key Restriction"] = keyRestriction;

                    var keyConfig = utils.ByteArrayToHexString(keyIndicator.Skip(1 + keyIDLength + 2).Take(2).ToArray());
                    result["Key Configuration"] = keyConfig;

                    var keyTimeStamp = utils.ByteArrayToHexString(keyIndicator.Skip(1 + keyIDLength + 4).Take(24).ToArray());
                    result["Key TimeStamp"] = keyTimeStamp;
                }
            }
            return result;
        }

        public async Task<Dictionary<string, string>> GetDetailInfo()
        {
            // A failed read is rethrown with the device's own result, and parse errors pass
            // through unchanged, unlike GetInfo.
            var result = await GetKeySlotInfo();
            if (result.IsSuccess())
                return GetDetailInfo(result.AttachedObject as string);
            else
                throw new ResultException(result);
        }

        public async Task<string> GetInfo(string Key = "")
        {
            List<string> sb = new List<string>();
            var result = await GetKeySlotInfo();
            if (result.IsSuccess())
            {
                sb.Add((result.AttachedObject).ToString());
            }
            else
                throw new ResultException(ResultCode.Failed, string.Format("GetKeyInfo({0:X4}) failed", KeyId), result);
            Dictionary<string, string> d = new Dictionary<string, string>();

            // Any parse failure, such as a response too short to index, is reported as
            // Failed carrying the raw response.
            try
            {
                d = GetDetailInfo(result.AttachedObject as string);
            }
            catch
            {
                throw new ResultException(ResultCode.Failed, "KeyInfo is not correct", result.AttachedObject);
            }

            if (string.IsNullOrWhiteSpace(Key))
            {
                sb.AddRange(d.Select(x => x.Key + "=" + x.Value));
                return string.Join("\n", sb);
            }
            else
            {
                // Keys match exactly, spaces and case included, as in Key Restriction, unlike the
                // looser matching in DynaGlassDeviceInfo.
                if (d.ContainsKey(Key))
                    return d[Key];
                throw new ResultException(ResultCode.Failed, string.Format("Cannot find data for {0} in KeyInfo", Key), result.AttachedObject);
            }
        }

        protected async Task<IResult> GetKeySlotInfo()
        {
            // Slot 0x1111 gives 070300021111. The hex reply is expected in AttachedObject.
            return await Device.SendExtCommand(string.Format("07030002{0:X4}", KeyId));
        }
    }
}
