/*
 * Adapts the V5 device model to the DynaGlass reader by plugging in its CAPK, EMV tag and
 * configuration accessors and a padded serial number. It also supplies two HSM-backed ways to
 * authenticate data. SendSecureCommand derives a CMAC from the key ID of slot MFRQMK, or asks an
 * IV5HSM for a MAC over a reader challenge. CBCMAC reads the slot named by CMACKeyId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    using HSM;

    public class DynaGlassDevice : V5Device
    {
        /// <summary>
        /// Key slot read by CBCMAC to get the key ID used for derivation; both constructors set it
        /// to 0x1111.
        /// </summary>
        public ushort CMACKeyId
        {
            get;
            set;
        }
        public string SecureKeyPath
        {
            get;
            set;
        }

        protected string[] cTypes = new string[] { "Serial" };

        public DynaGlassDevice()
        {
            _CAPKAccess = new DynaGlassCAPK(this);
            _EMVTagsAccess = new DynaGlassEMVTags(this);
            CMACKeyId = 0x1111;
        }

        public DynaGlassDevice(V5Device Device)
            : base(Device)
        {
            _CAPKAccess = new DynaGlassCAPK(this);
            _EMVTagsAccess = new DynaGlassEMVTags(this);
            CMACKeyId = 0x1111;
        }

        public override async Task<IResult> SendSecureCommand(IData Command, object HSM = null)
        {
            try
            {
                if (Command is HexData)
                {
                    if (Command.Type == "CMAC")
                    {
                        if (HSM is IECHSM)
                        {
                            var _HsmAuthority = HSM as IECHSM;
                            // The MFRQMK key ID picks the HSM key. Its first seven characters are
                            // the key path and the whole ID is the derivation data, and a leading
                            // 0000000 means no key is loaded.
                            var getInfo = await new DynaGlassDeviceInfo(this).GetInfo("MFRQMKINFO.KEYID");
                            if (getInfo.Value.StartsWith("0000000")) throw new InvalidOperationException("Need Inject Dukpt Key First!");
                            string keyPath = getInfo.Value.Substring(0, 7);
                            string KSN = getInfo.Value;
                            // The first four hex characters are the command code and the next four
                            // its old length. The old length is dropped and rebuilt once the MAC
                            // is appended.
                            string CommandData = Command.Value.Substring(2 * 4);
                            string CommandCode = Command.Value.Substring(0, 4);
                            var CMac = await _HsmAuthority.CMAC(new CMACRequest() { Data = CommandData, DerivationData = KSN, KeyPath = keyPath });
                            if (CMac.StatusCode == 0)
                            {
                                string mac = CMac.CMAC.Substring(0, 3 * 2);
                                // Only the first three bytes of the CMAC are sent. For 10 bytes of
                                // data the new length is (20 + 6) / 2 = 13, written 000D.
                                string Command2 = CommandCode + string.Format("{0:X4}", (CommandData.Length + mac.Length) / 2) + CommandData + mac;
                                return await SendExtCommand(Command2);
                            }
                            else
                            {
                                return new FailedResult(string.Format("HSM Failed (${0:X}, ${1})", CMac.StatusCode, CMac.Message), KSN);
                            }
                        }
                        else
                            throw new InvalidOperationException("Invalid HSM");
                    }
                    else if (Command.Type == "ECDSA")
                    {
                        IV5HSM _HsmAuthority = HSM as IV5HSM;
                        string Rnd = await SendCommand("19");
                        // Characters 32 to 51 of the challenge reply hold a 10-byte ASCII
                        // identifier passed to the HSM.
                        string id = utils.HexToASCIIString(Rnd.Substring(32, 20)).Trim();
                        string param = "0000000000000000";
                        if (Command.Value.Length >= 2 && Command.Value != "91")
                        {
                            string Tag = Command.Value.Substring(0, 2);
                            string val = Command.Value.Substring(2);
                            // The parameter is the tag, then the value's byte count plus four,
                            // then the value, so A10102 becomes A1060102.
                            param = Tag + (val.Length / 2 + 4).ToString("X2") + val;
                        }
                        string Mac = await _HsmAuthority.MACKeyLoad(null, new string[] { id, Rnd, param });
                        return await SendCommand(new HexData(Command.Value + Mac, "HEX"));
                    }
                }
                // Non-hex data and other command types end here; this and every other exception is
                // returned as a result, not thrown.
                throw new InvalidOperationException("Invalid Data to Send!");
            }
            catch (ResultException res)
            {
                return res.Result;
            }
            catch (Exception x)
            {
                return new BasicResult(x);
            }
        }

        public override async Task<string> CBCMAC(string Data, object HSM)
        {
            if (HSM is IECHSM)
            {
                var _HsmAuthority = HSM as IECHSM;
                DynaGlassKeyInfo keyInfo = new DynaGlassKeyInfo(this, "", CMACKeyId);
                string ki = await keyInfo.GetInfo("KeyID");
                // Takes characters 16 to 23 of the key ID, so the ID must be at least 24
                // characters long.
                string mfrDKP = ki.Substring(8 * 2, 4 * 2);
                var CMac = await _HsmAuthority.CMAC(new CMACRequest() { Data = Data, DerivationData = ki, KeyPath = SecureKeyPath + mfrDKP });
                if (CMac.StatusCode == 0)
                {
                    return CMac.CMAC;
                }
                else
                {
                    throw new ResultException(Core.Models.ResultCode.Failed, CMac.Message, CMac);
                }
            }
            else if (HSM == null)
            {
                return "000000";
            }
            throw new ResultException(Core.Models.ResultCode.InvalidParameter, "Invalid HSM", HSM);
        }

        public override object GetFunctionModel(System.Type FunctionType)
        {
            // The test runs on the requested type, so asking for IDeviceConfiguration gives
            // DynaGlassConfiguration. A type that also covers the signature capture or MSR
            // interfaces, such as object, goes to the base model.
            if (!FunctionType.IsAssignableFrom(typeof(ISignatureCaptureDevice)) && !FunctionType.IsAssignableFrom(typeof(IMSR)) && FunctionType.IsAssignableFrom(typeof(IDeviceConfiguration)))
            {
                return new DynaGlassConfiguration(this);
            }
            return base.GetFunctionModel(FunctionType);
        }

        public override async Task<string> GetDSN()
        {
            // Appends 32 zeros and cuts to 32 characters. A reply of 1234 becomes 1234 followed by
            // 28 zeros, and a longer reply is truncated.
            return (await SendCommand("0003") + new string('0', 32)).Substring(0, 32);
        }

        public override async Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return await Task.Run<IEnumerable<string>>(() =>
            {
                return cTypes.AsEnumerable();
            });
        }
    }
}
