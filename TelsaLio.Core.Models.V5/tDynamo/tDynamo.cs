/*
 * Defines the tDynamo as a V5Device with its own firmware updater and EMV transaction handler. It
 * also turns off NeedReset on the "Boot Loader Mode" item. After connecting, it waits one second
 * before the base post-connect steps run.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.tDynamo
{
    internal class tDynamo : V5Device
    {
        public tDynamo() : base()
        {
            // The objects built by the base are disposed before they are replaced.
            _FirmwareUpdate.Dispose();
            _FirmwareUpdate = null;
            _FirmwareUpdate = new tDynamoFirmwareUpdate(this);

            _Transaction.Dispose();
            _Transaction = null;
            _Transaction = new TDynamoEMVTransaction(this);
            (_Configuration.GetConfigurationItem("Boot Loader Mode") as V5BootLoaderMode).NeedReset = false;
        }
        public tDynamo(V5Device Device) : base(Device)
        {

            _FirmwareUpdate.Dispose();
            _FirmwareUpdate = null;
            _FirmwareUpdate = new tDynamoFirmwareUpdate(Device);

            _Transaction.Dispose();
            _Transaction = null;
            _Transaction = new TDynamoEMVTransaction(this);
            (_Configuration.GetConfigurationItem("Boot Loader Mode") as V5BootLoaderMode).NeedReset = false;
        }

        protected override async Task AfterDeviceConnected()
        {
            await Task.Delay(1000);
            await base.AfterDeviceConnected();
        }
   
    }
}
