using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaLio.ScriptEngine;

namespace TelsaLio.Core.Models.oDynamo
{
    /// <summary>
    /// Script commands that pass raw hex and big-block data to the device.
    /// </summary>
    class oDynamoScript : IScript
    {
        oDynamoDevice Device;

        public oDynamoScript(IDevice Device)
        {
            this.Device = Device as oDynamoDevice;
        }

        /// <summary>
        /// Sends the SendCommand()
        /// </summary>
        /// <param name="options"> Dictionary holding the Options to preform the script Method</param>
        /// <param name="parameter">The Paramers to be passed to the Method</param>
        [ScriptMethod]
        private Task<string> SendCommand(Dictionary<string, string> options, params string[] parameter)
        {
            try
            {
                // Only exceptions thrown synchronously are turned into "FAILED" strings; faults
                // inside the returned task reach the caller.
                return Device.SendCommand(parameter[0]);
            }
            catch (Exception ex)
            {
                return Task.Run(() => { return "FAILED : " + ex.Message; });
            }
        }

        /// <summary>
        /// Sends the SendBigBlockString()
        /// </summary>
        /// <param name="options"> Dictionary holding the Options to preform the script Method</param>
        /// <param name="parameter">The Paramers to be passed to the Method</param>
        [ScriptMethod]
        private Task<string> SendBigBlockData(Dictionary<string, string> options, params string[] parameter)
        {
            try
            {
                if (parameter.Length > 1)
                {
                    // The second parameter is read as hex, so "30" means 48 bytes.
                    return Device.SendBigBlockString(parameter[0], int.Parse(parameter[1], System.Globalization.NumberStyles.HexNumber));
                }
                else if (parameter.Length == 1)
                {
                    // Without a block size, 48 is used, as in SendARPC.
                    return Device.SendBigBlockString(parameter[0], 48);
                }
                else
                {
                    return Task.Run(() => { return "FAILED: NEED PARAMETER[0]"; });
                }
            }
            catch (Exception ex)
            {
                return Task.Run(() => { return "FAILED : " + ex.Message; });
            }
        }

        /// <summary>
        /// Not marked ScriptMethod, so scripts may not be able to call it; an empty parameter array
        /// gives a FAILED string.
        /// </summary>
        private async Task<string> WaitForMessage(Dictionary<string,string > options, params string[] parameter)
        {
            try
            {
                return await Device.registerIncommingMessage(parameter[0]);
            }
            catch (Exception ex)
            {
                return "FAILED : " + ex.Message;
            }
        }
    }
}
