/*
 * Delivers magnetic stripe data from a V5 reader by listening to the device's DataArrived event
 * rather than polling. The constructor subscribes and Dispose unsubscribes, so each instance must
 * be disposed to stop receiving events. GetMSRData just returns false, since data arrives only
 * through the events.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5MSR : IMSR
    {
        private V5Device Device;
        //No need Arm.
        public bool NeedArm { get { return false; } }
        public event EventHandler<IData> OnCardStateChanged;
        public event EventHandler<IMSRData> OnMSRData;

        public V5MSR(V5Device Device)
        {
            this.Device = Device;
            Device.DataArrived += Device_DataArrived;
        }

        private async void Device_DataArrived(object sender, IData e)
        {
            // Only MSR-typed V5MSRData is forwarded; both events get the same object, card state
            // first.
            if (e != null && e.Type == "MSR" && e is V5MSRData)
            {
                TelsaLio.Logger.Default.Log(LoggerFlags.MSR, "MSR Data Received : " + e.Value);
                OnCardStateChanged?.Invoke(this, e);
                OnMSRData?.Invoke(this, e as V5MSRData);
            }
        }

        public bool Arm()
        {
            throw new NotImplementedException();
        }

        public Task<bool> GetMSRData()
        {
            return Task.Run(() =>
            {
            //NOT NEED!
            return false;
            });
        }

        public void Dispose()
        {
            Device.DataArrived -= Device_DataArrived;
        }
    }
}
