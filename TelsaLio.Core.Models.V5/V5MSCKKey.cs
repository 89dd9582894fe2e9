/*
 * Manages the V5 reader's MSCK key through an IV5HSM. Get reads the key information with command
 * 19 and caches its label. Set first makes sure a key exists: if the read fails, it generates one
 * from the device serial number through the HSM. It then asks the HSM for an update command built
 * from the cached label, the key information and the requested value, and sends it with the 20
 * prefix. Only IV5HSM objects authenticate, and only the three listed key names are acceptable
 * values.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5MSCKKey : IKeyConfigurationItem
    {
        public string Label { get; set; }
        public string KeyBlockData { get; set; }
        public string KCV { get; set; }
        /// <summary>
        /// Fixed name; the setter discards assignments.
        /// </summary>
        public string Name { get { return "MSCK"; } set { } }
        public Action<object> UpdateAction { get; set; }

        /// <summary>
        /// Values accepted by IsAcceptableValue and offered by GetPossibleValues.
        /// </summary>
        string[] SupportMSCKs = new string[] { "MSCKPRD001", "MSCKTST001", "MSCKMFG001" };

        V5Device Device;
        public V5MSCKKey(V5Device Device)
        {
            this.Device = Device;
        }
        public Task<bool> Authenticate(object Hsm, object Context)
        {
            return Task.Run(() =>
            {
                return Hsm is IV5HSM;
            });
        }

        public async Task<IResult> Get()
        {
            var KeyData = await Device.SendCommand("19");
            if (Device.GetResultCode() == 0)
            {
                // The label is the ASCII of hex characters 32 to 51 (bytes 16 to 25 of the
                // response), so it has 10 characters before trimming, the length of the names
                // above.
                Label = utils.HexToASCIIString(KeyData.Substring(32, 20)).Trim();
                KeyBlockData = KeyData;
                KCV = "";
                // The full response is returned as the attached object; Set passes it on as the
                // MSCI.
                return new SuccessResult(KeyData);
            }
            else
                return BasicResult.Failed;
        }

        public Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() =>
            {
                return SupportMSCKs.AsEnumerable();
            });
        }

        public Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(() =>
            {
                return SupportMSCKs.Contains(Value);
            });
        }

        public async Task<IResult> Set(string Value, object HSM)
        {
            // Get also refreshes Label, which UpdateMSCK uses to pick the HSM call.
            var oMSCI = await Get();
            if (!oMSCI.IsSuccess())
            {
                //No MSCK, generate first.
                if (!await AutoGenMSCK(HSM))
                    return new FailedResult("AutoGenMSCK failed", HSM);
                oMSCI = await Get();
            }
            if (!oMSCI.IsSuccess())
            {
                return new FailedResult("Cannot retrieve MSCI", oMSCI);
            }
            else
                return await UpdateMSCK(HSM, oMSCI.AttachedObject as string, Value) ? BasicResult.Success : BasicResult.Failed;
        }

        /// <summary>
        /// Throws if the device reports no serial number or rejects the generated command. Returns
        /// false without sending anything when HSM is not an IV5HSM.
        /// </summary>
        protected async Task<bool> AutoGenMSCK(object HSM)
        {
            var SerialNumber_Raw = await Device.SendCommand("0003");
            var SerialNumber = utils.HexToASCIIString(SerialNumber_Raw).Trim();
            if (String.IsNullOrWhiteSpace(SerialNumber))
                throw new InvalidOperationException("Need Set Device Serial Number!");
            if (HSM is IV5HSM)
            {
                var HSMCmd = await (HSM as IV5HSM).GetMSCKAutoGenCmd(null, new string[] { SerialNumber });
                // The HSM's command is sent with the 20 prefix, as in UpdateMSCK.
                await Device.SendCommand("20" + HSMCmd);
                if (Device.GetResultCode() == 0)
                    return true;
                else
                    throw new InvalidOperationException("Auto generate key failed!");
            }
            return false;
        }

        protected async Task<bool> UpdateMSCK(object HSM,string MSCI, string KSID)
        {

            var iv5 = HSM as IV5HSM;
            string cmd = "";
            if (Label == "MSCKGEN001")
                cmd = await iv5.UpdateAutoGenMSCK(null, new string[] { Label, MSCI, KSID });
            else
                cmd = await iv5.UpdateMSCK(null, new string[] { Label, MSCI, KSID });
            // An empty command from the HSM counts as failure, and nothing is sent.
            if (!string.IsNullOrWhiteSpace(cmd))
            {
                await Device.SendCommand("20" + cmd);
                if (Device.GetResultCode() == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
