/*
 * Exposes the device's boot loader state as a "True"/"False" configuration value. Get probes the
 * state with command 90. Set first compares the requested state with Get, then sends 91 to enter
 * or 96 to leave, with a reconnect or reset afterwards when NeedReset is set.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    internal class V5BootLoaderMode : V5StringValueConfiguration
    {
        private V5Device V5;

        /// <summary>
        /// Set parses its value with bool.Parse, so any text other than these two throws
        /// FormatException.
        /// </summary>
        private static string[] Modes = new string[] { bool.TrueString, bool.FalseString };

        public bool NeedReset { get; set; }

        public V5BootLoaderMode(V5Device Device, string Name, bool NeedReset = true)
            : base(Device, Name, "", "", false, null, null)
        {
            this.V5 = Device;
            this.NeedReset = NeedReset;
        }

        public override Task<System.Collections.Generic.IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() => { return Modes.AsEnumerable(); });
        }

        public async override Task<IResult> Set(string Value, object HSM)
        {
            bool InBootLoaderMode = bool.Parse(Value);

            // The as operator binds tighter than ==, so this tests whether the current state
            // equals the requested flag; if the device is already there, nothing is sent.
            if ((await Get()).AttachedObject as System.String == System.Boolean.TrueString == InBootLoaderMode)
                return BasicResult.Success;

            if (InBootLoaderMode)
            {
                // A plain 91 is sent when command 19 returns blank text or the security level is
                // 01 or 02. Otherwise 91 goes MAC-protected with the MSCK, and is resent plainly
                // on result code 2.
                if (string.IsNullOrWhiteSpace(await V5.SendCommand("19")) || V5.SecurityLevel == "01" || V5.SecurityLevel == "02")
                    await V5.SendCommand("91");
                else
                {
                    await V5.SendSecureCommand(new HexData("91", "MSCK"), HSM);
                    if (V5.GetResultCode() == 2)
                        await V5.SendCommand("91");
                }
                var r = V5.GetResultCode() == 0;
                // The link is closed, left for ResetDelayTime and reopened with the same
                // connection type; success then depends on the reopen.
                if (r && NeedReset)
                {
                    await V5.Close();
                    await Task.Delay(V5.ResetDelayTime);
                    r = (await V5.Open(V5.CurrentConnectionType, "")).ResultCode == ResultCode.Success;
                }
                return r ? BasicResult.Success : BasicResult.Failed;
            }
            else
            {
                await V5.SendCommand("96");

                var r = V5.GetResultCode() == 0;

                if (r && NeedReset)
                    r = await V5.Reset(true);

                return r ? BasicResult.Success : BasicResult.Failed;
            }
        }

        public async override Task<IResult> Get()
        {
            await V5.SendCommand("90");
            // Result code 2 gets one retry; any other non-zero code reads as "False", so Get never
            // reports failure.
            if (V5.GetResultCode() == 2)
                await V5.SendCommand("90");

            if (V5.GetResultCode() == 0)
                return new SuccessResult(System.Boolean.TrueString);

            return new SuccessResult(System.Boolean.FalseString);
        }
    }
}
