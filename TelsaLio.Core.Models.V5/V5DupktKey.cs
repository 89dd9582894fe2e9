using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    /// The DUKPT key for UIK
    /// </summary>
    class V5DupktKey : Core.Models.DeviceConfiguration.IKeyConfigurationItem
    {
        /// <summary>
        /// The device of this key
        /// </summary>
        V5Device Device;

        /// <summary>
        /// Label
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// KeyBlock Data
        /// </summary>
        public string KeyBlockData { get; set; }

        /// <summary>
        /// KCV
        /// </summary>
        public string KCV { get; set; }

        /// <summary>
        /// The key name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Update action
        /// </summary>
        public Action<object> UpdateAction { get; set; }

        /// <summary>
        /// Key load commnd
        /// </summary>
        string LoadKeyCommand;

        /// <summary>
        /// Cosntructor
        /// </summary>
        /// <param name="LoadKeyCommandBase"></param>
        public V5DupktKey(V5Device Device, string LoadKeyCommandBase = "22", string Name = "DUKPT")
        {
            this.Device = Device;
            this.LoadKeyCommand = LoadKeyCommandBase;
            this.Name = Name;
        }

        /// <summary>
        /// AUTHENTICATION
        /// </summary>
        /// <param name="Hsm"></param>
        /// <param name="Context"></param>
        /// <returns></returns>
        public Task<bool> Authenticate(object Hsm, object Context)
        {
            return Task.Run(() =>
            {
                // Authentication only checks the HSM type; Context is ignored.
                return Hsm is IV5HSM;
            });
        }

        /// <summary>
        /// Get Key block 
        /// </summary>
        /// <returns></returns>
        public async Task<IResult> Get()
        {
            var Response = await Device.SendCommand(this.LoadKeyCommand);
            if (Device.GetResultCode() == ResultCode.Success)
            {
                // The label is taken from 20 characters at offset 32, trimmed, then cut to its
                // first 7 characters; a trimmed label shorter than 7 characters, or a response
                // shorter than 58 characters, makes Substring throw.
                Label = Response.Substring(32, 20).Trim().Substring(0, 7);
                KeyBlockData = Response;
                // The KCV is the 6 characters that follow the 20-character label field, at offset
                // 52.
                KCV = Response.Substring(32 + 20, 6);
                return new SuccessResult(Response);
            }
            return BasicResult.Failed;
        }

        /// <summary>
        /// No predefined values are offered for this key
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() =>
            {
                return (new string[] { }).AsEnumerable();
            });
        }

        /// <summary>
        /// Any value is accepted
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(() => { return true; });
        }

        /// <summary>
        /// Set the value for this key
        /// First - send MSCI command to the device
        ///         then send the MSCI response to UpdateDukpt to get RKL command 
        ///         then send the RKL response to Device to load the keys 
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public async Task<IResult> Set(string Value, object HSM)
        {
            try
            {
                // Command 19 starts MSCI; its response is the input the HSM needs to build the key
                // load command.
                var MSCICommand = await Device.SendCommand("19");
                if (string.IsNullOrWhiteSpace(MSCICommand))
                {
                    throw new InvalidOperationException("Cannot start MSCI");
                }
                return await UpdateDukpt(HSM, MSCICommand, Value) ? BasicResult.Success : BasicResult.Failed;
            }
            catch (Exception ex)
            {
                // Any exception from the device or the HSM is returned as a result, so callers
                // never see it thrown.
                return new BasicResult(ex);
            }
        }

        /// <summary>
        /// Asks the HSM for the key load command built from the MSCI response and sends it to the device
        /// Note: this method NEEDS HSM object
        /// </summary>
        /// <param name="MSCI"></param> 
        /// <param name="KSID"></param>
        /// <returns>
        /// true if the device accepted the key load</returns>
        protected async Task<bool> UpdateDukpt(object HSM, string MSCI, string KSID)
        {
            var hsm = HSM as IV5HSM;
            // The first 14 hex characters of the MSCI response, which is 7 bytes, are decoded as
            // ASCII to give the current KSID.
            var OldKSID = utils.HexToASCIIString(MSCI.Substring(0, 14));
            // The new KSID is the requested value, then the old KSID, then "000000". For example,
            // Value "AB" with old KSID "1234567" gives "AB1234567000000".
            var NewKSID = KSID + OldKSID + "000000";
            // A non-IV5HSM object makes hsm null, so this line throws; Set catches that and
            // returns it as a failed result.
            string Response = await hsm.UpdateDukpt(null, new string[] { MSCI, KSID, NewKSID });
            if (!string.IsNullOrWhiteSpace(Response))
            {
                // The HSM response is appended to the same base command used to read the key, and
                // success is judged from the device result code, not from the response text.
                await Device.SendCommand(LoadKeyCommand + Response);
                return Device.GetResultCode() == ResultCode.Success;
            }
            return false;            
        }
    }
}
