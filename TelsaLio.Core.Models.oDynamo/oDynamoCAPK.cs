/*
 * Gives access to acquirer CA public keys on the device, covering reading a key slot, clearing a
 * database and listing databases. The remaining ICAPKAccess members throw NotSupportedException.
 * Each command is a fixed hex prefix plus a C4 TLV whose value is the hex-encoded fields, and it
 * is sent through the oDynamoDevice received in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.oDynamo
{
    class oDynamoCAPK : TelsaLio.Core.Models.ICAPKAccess
    {
        oDynamoDevice Device;
        /// <summary>
        /// Only database 0, named Contact, is listed, and subclasses may change it or override
        /// GetDatabases.
        /// </summary>
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string> { { 0, "Contact" } };


        public oDynamoCAPK(IDevice Device)
        {
            // Device must be an oDynamoDevice, because the as cast gives null for any other
            // IDevice.
            this.Device = Device as oDynamoDevice;
        }

        async Task<IData> GetAcquirerCAPublicKey(int slot, int flag, int database, String parameters)
        {
            // Each number becomes two uppercase hex digits, so slot 3, flag 0 and database 1 give
            // "030001" ahead of parameters.
            TLV tlv = new TLV("C4", slot.ToString("X2") +
                                     flag.ToString("X2") +
                                     database.ToString("X2") + parameters);

            // Returns the reply's AttachedObject as IData, or null when it is some other type.
            return ((await this.Device.SendCommand(new HexData("C00101C10107C2010A" + tlv))).AttachedObject as IData);
        }

        async Task<bool> SetAcquirerCAPublicKey(byte MACType, byte SlotNumber, byte Operation, byte DatabaseSelector, String DeviceSerialNumber, String objectsToWrite, String CMUT)
        {
            TLV tlv = new TLV("C4", MACType.ToString("X2") +
                                     SlotNumber.ToString("X2") +
                                     Operation.ToString("X2") +
                                     DatabaseSelector.ToString("X2") +
                                     DeviceSerialNumber +
                                     objectsToWrite +
                                     CMUT);

            await this.Device.SendBigBlockString("C00101C10107C20109" + tlv);
            // Success comes from the device's ResultCode after the send, not from the reply text.
            return (this.Device.ResultCode == 0);
        }

        public async Task<Boolean> ClearAllKeys(Object HSM, int database)
        {
            String NullDevSerialNumber = "";
            String DefaultCMUT = "";
            // Sends MAC type 0, slot 255 ("FF") and operation 0 with empty serial and CMUT. The
            // (byte) cast keeps only the low eight bits, so database 256 becomes 0.
            return (await SetAcquirerCAPublicKey(0, 255, 0, (byte)database, NullDevSerialNumber, null, DefaultCMUT));
        }

        public Task<bool> LoadkeysToDevice(object HSM, TelsaLio.CAPK.CAPKeys Keys)
        {
            throw new NotSupportedException();
        }

        public Task<bool> LoadKeyToDevice(object HSM, int database, int slot, TelsaLio.CAPK.CAPKItem key)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<KeyValuePair<int, TelsaLio.CAPK.CAPKItem>>> ReadAllKeys(object HSM, int database)
        {
            throw new NotSupportedException();
        }

        public Task<TelsaLio.CAPK.CAPKItem> ReadKeyFromDevice(object HSM, int database, int slot, TelsaLio.CAPK.CAPKItem key)
        {
            throw new NotSupportedException();
        }

        public Task<bool> RemoveKeyFromDevice(object HSM, int database, int slot, TelsaLio.CAPK.CAPKItem key)
        {
            throw new NotSupportedException();
        }

        public Task<Dictionary<string, string>> CompareKeysWithDevice(object HSM, TelsaLio.CAPK.CAPKeys Keys)
        {
            throw new NotSupportedException();
        }

        public virtual Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // Hands back the shared dictionary itself, so a caller that edits it changes what
            // later calls return.
            return Task.Run(() =>
            {
                return _defaultDatabase;
            });
        }
    }
}
