/*
 * Loads one CA public key into the reader. The key's tag list is wrapped in an FA82 TLV, and
 * GetMAC is called with the HSM over the serial number from GetDSN followed by that TLV. The TLV
 * and the returned MAC are sent as one extended command. Only if that command succeeds is the
 * database committed. The constructor names the six databases, numbered 0 to 5.
 */
using System;
using static TelsaLio.CAPK;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    internal class DynaGlassCAPK : V5CAPK
    {
        public DynaGlassCAPK(V5Device Device)
            : base(Device)
        {
            _defaultDatabase = new Dictionary<int, string>() { { 0, "Contact" }, { 1, "PayPass" }, { 2, "PayWave" }, { 3, "ExpressPay" }, { 4, "D-PAS" }, { 5, "UnionPay" } };
        }

        override public Task<bool> LoadKeyToDevice(object HSM, int database, int slot, CAPKItem key)
        {
            return Task.Run(async () =>
            {
                Logger.Default.Log(LoggerFlags.Normal, string.Format("V5 CAPK LoadKeyToDevice - ({0}, {1})", database, slot));

                if (!(HSM is IHSM))
                    return false;

                var deviceDSN = await GetDSN();
                var TagList = key.ToTagList();
                // The length counts bytes, so a tag list of 200 hex characters gives 100 bytes,
                // written 0064.
                var TLVString = "FA82" + (TagList.Length / 2).ToString("X4") + TagList;

                var mac = await GetMAC(deviceDSN + TLVString, HSM);

                String datastr = "00FF01" + database.ToString("X2") + deviceDSN + TLVString + mac;
                String command = "0309" + (datastr.Length / 2).ToString("X4") + datastr;

                var result = (await Device.SendExtCommand(command)).IsSuccess();

                if (result) result = await CommitConfigurationToDatabase(database);
                return result;
            });
        }
    }
}
