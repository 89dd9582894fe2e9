/*
 * Turns an oDynamoDevice's DataArrived events into IMSR events. MSR-typed HexData raises
 * OnCardStateChanged, and MSR-typed TLVData is wrapped in oDynamoMSRData and raised through
 * OnMSRData. GetMSRData only sends a fixed request; card data itself arrives later through the
 * event. Arming is not needed, so Arm always reports success.
 */
using TelsaLio;
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.oDynamo
{
    class oDynamoMSR : IMSR
    {
        oDynamoDevice Device;

        public oDynamoMSR(IDevice Device)
        {
            this.Device = Device as oDynamoDevice;
            // The subscription uses the constructor parameter, so it is made even when the cast to
            // oDynamoDevice fails.
            Device.DataArrived += Device_DataArrived;
        }

        private void Device_DataArrived(object sender, IData e)
        {
            // Data of any other type, and MSR data that is neither HexData nor TLVData, is
            // dropped.
            if (e != null && e.Type == "MSR")
            {
                if (e is HexData)
                {
                    OnCardStateChanged?.Invoke(this, e);
                }
                //Msr has Arrived from the device
                else if (e is TLVData)
                {
                    OnMSRData?.Invoke(this, MakeCardData(e as TLVData));
                }
            }
        }

        /// <summary>
        /// Converts In Data to oDynamoMSRData Object.
        /// </summary>
        /// <param name="Data"> incoming Data from device</param>
        /// <returns> oDynamoMSRData </returns>
        oDynamoMSRData MakeCardData(TLVData Data)
        {
            return new oDynamoMSRData(Data);
        }


        ~oDynamoMSR()
        {
            Device.DataArrived -= Device_DataArrived;
        }
        #region Properties
        public bool NeedArm => false;
        #endregion

        #region Events
        public event EventHandler<IMSRData> OnMSRData;
        public event EventHandler<IData> OnCardStateChanged;
        #endregion

        #region Methods
        public bool Arm()
        {
            return true;
        }

        public async Task<bool> GetMSRData()
        {
            //start
            await Device.SendCommand(new HexData("C00101C10104C20112", "HEX"));
            // Success is read from the device's ResultCode after the send, with 0 meaning success.
            return Device.ResultCode == 0;
        }
        #endregion
    }
}
