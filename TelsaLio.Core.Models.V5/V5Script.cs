/*
 * Exposes a V5 device to the script engine as methods marked ScriptMethod. Each method takes its
 * arguments as positional strings in parameter and returns a string, usually "TRUE" or "FALSE".
 * Raw commands go straight to the device, while configuration, CAPK and EMV tag work goes through
 * the function models the device returns for IDeviceConfiguration, ICAPKAccess and IEMVTagsAccess.
 * Secure steps use Hsm, and some files are read through LoadFile with the script's options.
 * Depending on the method, a failure either comes back as "FALSE" or is thrown.
 */
using TelsaLio.Core.Models;
using static TelsaLio.EMVTagXML;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TelsaLio.ScriptEngine;


using TelsaLio.Core.Models.DeviceConfiguration;
using TelsaLio.Core.Models.V5.eDynamo;
using TelsaLio.Core.Models.V5.tDynamo;
using static TelsaLio.CAPK;
namespace TelsaLio.Core.Models.V5
{
    internal class V5Script : IScript
    {
        V5Device Device;
        public V5Script(V5Device Device)
        {
            this.Device = Device;
        }

        [ScriptMethod]
        async Task<string> SendCommand(Dictionary<string, string> options, params string[] parameter)
        {
            string s = Device.SendCommandWithLengthSync(parameter[0]);
            // Packs the reply as result code, byte count and data, with each count in two hex
            // digits: result code 0 and reply "0A0B0C" give "00030A0B0C". The length field stays
            // at two digits only while the reply is at most 255 bytes.
            return Device.GetResultCode().ToString("X2") + (s.Length / 2).ToString("X2") + s;
        }

        [ScriptMethod]
        async Task<string> SendExtendedCommand(Dictionary<string, string> options, params string[] parameter)
        {
            return await Device.SendExtendedCommand(parameter[0]);
        }

        [ScriptMethod]
        async Task<string> SendSecureCommand(Dictionary<string, string> options, params string[] parameter)
        {
            string Data = parameter[0];
            string DataType = parameter[1];
            IResult R = await Device.SendSecureCommand(new HexData(Data, DataType), Hsm);
            // The reply is attached as HexData for a plain command and as a string for an
            // extended one.
            if (R.IsSuccess())
                return R.AttachedObject?.ToString();
            // A failed send surfaces as an exception carrying the result message, not as a return
            // value.
            throw new Exception(R.Message);
        }

        [ScriptMethod]
        async Task<string> SetConfiguration(Dictionary<string, string> options, params string[] parameter)
        {
            string configure = parameter[0];

            string newValue = parameter[1];


            // Set receives parameter[1] and Hsm, and only the success flag of its result is
            // returned.
            bool rtn = (await (Device.GetFunctionModel(typeof(IDeviceConfiguration)) as IDeviceConfiguration).GetConfigurationItem(configure).Set(newValue, Hsm)).IsSuccess();
            return rtn ? "TRUE" : "FALSE";

        }

        [ScriptMethod]
        async Task<string> GetConfiguration(Dictionary<string, string> options, params string[] parameter)
        {
            string configure = parameter[0];

            IResult R = await (Device.GetFunctionModel(typeof(IDeviceConfiguration)) as IDeviceConfiguration)
                .GetConfigurationItem(configure).Get();
            // Returns the item's attached value only when it is a string; any other type comes
            // back as null.
            if (R.IsSuccess())
                return R.AttachedObject as string;
            throw new Exception("GetConfiguration failed with " + R.Message);
        }

        [ScriptMethod]
        async Task<string> Reset(Dictionary<string, string> options, params string[] parameter)
        {
            bool rtn = await Device.Reset(true);
            return rtn ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> SetProperty(Dictionary<string, string> options, params string[] parameter)
        {
            // The property ID is read as hex, so "0A" and "A" both become 0x0A. The command then
            // starts "010A", followed by parameter[1] as given.
            byte Property = byte.Parse(parameter[0], System.Globalization.NumberStyles.HexNumber);
            string Value = parameter[1];

            string Command = "01" + Property.ToString("X2") + Value;
            // Security levels "01" and "02" send the plain command. Any other level, including a
            // null one, sends it as a MAC-typed secure command signed with Hsm.
            if (Device.SecurityLevel == "01" || Device.SecurityLevel == "02")
                await Device.SendCommand(new HexData(Command, "HEX"));
            else
                await Device.SendSecureCommand(new HexData(Command, "MAC"), Hsm);
            // Success is judged from the device's last result code, not from the awaited results.
            return Device.GetResultCode() == 0 ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> SetCAPK(Dictionary<string, string> options, params string[] parameter)
        {
            string cakPath = parameter[0];
            // Unlike LoadCAPK, this reads the path directly rather than through LoadFile, and no
            // unlock command follows.
            CAPKeys cakKeys = TelsaLio.CAPK.CAPKeys.fromFile(cakPath);

            bool rtn = await (Device.GetFunctionModel(typeof(ICAPKAccess)) as ICAPKAccess).LoadkeysToDevice(Hsm, cakKeys);

            return rtn ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> LoadCAPK(Dictionary<string, string> options, params string[] parameter)
        {
            try
            {
                string filePath = parameter[0];
                string xmlText = await LoadFile(options, filePath);
                CAPKeys CAKeys = CAPKeys.fromHexString(xmlText);
                bool result = await (Device.GetFunctionModel(typeof(ICAPKAccess)) as ICAPKAccess).LoadkeysToDevice(Hsm, CAKeys);

                if (!result) throw new ResultException(ResultCode.Failed, "Load CAPK Faild!");

                // A missing or non-numeric brand group ID leaves the value at 0, since TryParse
                // writes 0 when it fails. Group "3" gives the unlock string "030E000103", and
                // group "12" gives "030E00010C".
                int intPaymentBrandGroupID = 0;
                if (!String.IsNullOrWhiteSpace(CAKeys.PaymentBrandGroupID))
                    int.TryParse(CAKeys.PaymentBrandGroupID, out intPaymentBrandGroupID);

                string unlockString = "030E0001" + intPaymentBrandGroupID.ToString("X2");

                //Unlock device
                var r = await Device.SendExtCommand(unlockString);

                return r.IsSuccess() ? "TRUE" : "FALSE";
            }
            catch (ResultException rex)
            {
                throw rex;
            }
        }

        [ScriptMethod]
        async Task<string> VerifyCAPK(Dictionary<string, string> options, params string[] parameter)
        {
            string filePath = parameter[0];
            string xmlText = await LoadFile(options, filePath);
            CAPKeys CAKeys = CAPKeys.fromHexString(xmlText);

            Dictionary<string, string> r = await (Device.GetFunctionModel(typeof(ICAPKAccess)) as ICAPKAccess)
                .CompareKeysWithDevice(Hsm, CAKeys);
            // Each entry the comparison returns is logged as a warning. An empty result is the
            // only case that returns "TRUE".
            foreach (var key in r)
            {
                Update(TelsaLio.ScriptEngine.TraceLevel.Warning, "Cannot find key - " + key.Key + ":" + key.Value);
            }
            return r.Count() == 0 ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> SetTags(Dictionary<string, string> options, params string[] parameter)
        {
            string filePath = parameter[0];

            // Reads the tag file straight from the path, with no LoadFile step and no unlock
            // afterwards.
            TAGconfig TagsInFile = TAGconfig.fromFile(filePath);

            bool rtn = await (Device.GetFunctionModel(typeof(IEMVTagsAccess)) as IEMVTagsAccess).LoadTagsToDevice(Hsm, TagsInFile);
            return rtn ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> LoadEMVTags(Dictionary<string, string> options, params string[] parameter)
        {
            try
            {
                string filePath = parameter[0];
                string xmlText = await LoadFile(options, filePath);
                TAGconfig Tags = TAGconfig.fromHexString(xmlText);
                bool result = await (Device.GetFunctionModel(typeof(IEMVTagsAccess)) as IEMVTagsAccess).LoadTagsToDevice(Hsm, Tags);

                if (!result) throw new ResultException(ResultCode.Failed, "Failed loading EMV tags");

                int intPaymentBrandGroupID = 0;
                if (!String.IsNullOrWhiteSpace(Tags.PaymentBrandGroupID))
                    int.TryParse(Tags.PaymentBrandGroupID, out intPaymentBrandGroupID);

                string unlockString = "030E0001" + intPaymentBrandGroupID.ToString("X2");

                //Unlock device
                var r = await Device.SendExtCommand(unlockString);

                return r.IsSuccess() ? "TRUE" : "FALSE";
            }
            catch (ResultException rex)
            {
                throw rex;
            }
        }

        [ScriptMethod]
        async Task<string> VerifyTags(Dictionary<string, string> options, params string[] parameter)
        {
            string filePath = parameter[0];

            string xmlText = await LoadFile(options, filePath);
            TAGconfig Tags = TAGconfig.fromHexString(xmlText);
            Dictionary<string, string> r = await (Device.GetFunctionModel(typeof(IEMVTagsAccess)) as IEMVTagsAccess)
                .CompareTagsWithDevice(Hsm, Tags);
            // Every tag the comparison returns is logged, and any at all makes the result "FALSE".
            foreach (var tag in r)
            {
                Update(TelsaLio.ScriptEngine.TraceLevel.Warning, "Cannot find tag - " + tag.Key + ":" + tag.Value);
            }
            return r.Count() == 0 ? "TRUE" : "FALSE";
        }

        [ScriptMethod]
        async Task<string> SetEMVICS(Dictionary<string, string> options, params string[] parameter)
        {
            // Database stays 0, so the command always carries "00" as its database byte.
            int Database = 0;

            int index = int.Parse(parameter[0]);

            // The index is parsed as decimal and appended as two hex digits to the device serial
            // from GetDSN, so index 10 adds "0A".
            string cmd = await Device.GetDSN() + index.ToString("X2");

            string mac = await Device.CBCMAC(cmd, Hsm);
            // Only the first 8 hex characters (four bytes) of the CBC-MAC are sent.
            mac = mac.Substring(0, 8);

            // The command is the fixed prefix, then the database byte, then the signed data, then
            // its shortened MAC, in that order.
            var r = await Device.SendExtCommand("0310001700" + Database.ToString("X2") + cmd + mac);
            // A failure throws with the device result, so this method only ever returns "TRUE".
            if (!r.IsSuccess())
            {
                throw new ResultException(r);
            }
            return r.IsSuccess() ? "TRUE" : "FALSE";
        }

    }
}
