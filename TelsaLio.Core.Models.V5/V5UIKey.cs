/*
 * Reads and replaces a UI key on a V5 device. Get sends the key command alone and splits the reply
 * into label, key block and check value. Set fetches MSCI data with command "19" and has an IV5HSM
 * build a new key from it and from the KSID passed as Value. A non-blank HSM reply is then sent
 * after the key command.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    internal class V5UIKey : IKeyConfigurationItem
    {
        V5Device Device;
        string LoadKeyCommand;
        public string Label { get; set; }
        public string KeyBlockData { get; set; }
        public string KCV { get; set; }

        public string Name
        {
            get
            {
                // Name is fixed, and assignments to it are ignored.
                return "UIKey";
            }
            set
            {

            }
        }

        public Action<object> UpdateAction { get; set; }

        public V5UIKey(V5Device Device,string LoadKeyCommandBase= "21")
        {
            this.Device = Device;
            LoadKeyCommand = LoadKeyCommandBase;
        }
        public Task<bool> Authenticate(object Hsm, object Context)
        {
            // Only an IV5HSM object passes; Context is not consulted.
            return Task.Run<bool>(() => { return Hsm is IV5HSM; });
        }

        public async Task<IResult> Get()
        {
            string r = await Device.SendCommand(LoadKeyCommand);
            if(Device.GetResultCode()==0)
            {
                // Label comes from reply characters 32 to 51, trimmed and then cut to seven
                // characters, which throws if the trimmed text is shorter. KCV is characters 52 to
                // 57.
                Label = r.Substring(32, 20)
                    .Trim().Substring(0, 7);
                KeyBlockData = r;
                KCV = r.Substring(52, 6);
                return new SuccessResult(r);
            }
            else
                return BasicResult.Failed;
        }

        public Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run<IEnumerable<string>>(() => { return new string[] { }.AsEnumerable(); });
        }

        public Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run<bool>(()=> { return true; });
        }

        public async Task<IResult> Set(string Value, object HSM)
        {
            try
            {
                string MSCI = await Device.SendCommand("19");
                if (string.IsNullOrWhiteSpace(MSCI))
                    throw new InvalidOperationException("Cannot start MSCI");
                // Any exception, including a blank MSCI or an HSM that is not an IV5HSM, becomes a
                // failed BasicResult instead of propagating.
                return await UpdateUIKey(HSM, MSCI, Value) ? BasicResult.Success : BasicResult.Failed;
            }
            catch(Exception ex)
            {
                return new BasicResult(ex);
            }
        }
        protected async Task<bool> UpdateUIKey(object HSM, string MSCI, string KSID)
        {
            IV5HSM Hsm = HSM as IV5HSM;
            // The first 14 hex characters of MSCI, seven bytes, are turned into ASCII text. In the
            // seed this text sits after the KSID and before "000001".
            string SNHex = MSCI.Substring(0, 14).HexToASCIIString();
            string TR31SeedData = KSID + SNHex + "000001";
            string UIkeyMSR = await Hsm.UpdateUIKey(null, new string[] {
                MSCI, // MSCI
                KSID, // KSID for UI
                TR31SeedData //Seed for TR-31-Data
            });
            if (!string.IsNullOrWhiteSpace(UIkeyMSR))
            {
                await Device.SendCommand(LoadKeyCommand + UIkeyMSR);
                if (Device.GetResultCode() == 0)
                    return true;
            }
            return false;
        }

    }
}
