// Stand-in for the oDynamo reader SDK (MTCMS.MTDevice and its types): the members oDynamoDevice
// calls, over the simulated bus of SimulatedODynamoReader. Listing and connecting take place on
// a worker thread; replies come synchronously inside sendDataString.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MTCMS
{
    public enum MTConnectionType
    {
        MT_CONNECTION_TYPE_USBHID,
        MT_CONNECTION_TYPE_SERIAL,
        MT_CONNECTION_TYPE_IP,
    }

    public enum MTConnectionState
    {
        MT_CONNECTION_STATE_DISCONNECTED,
        MT_CONNECTION_STATE_CONNECTED,
    }

    public class MTDeviceInformation
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Address { get; set; }
    }

    public delegate void DeviceListEventHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);

    public class MTDevice
    {
        public event DeviceListEventHandler OnDeviceList;
        public event EventHandler<MTConnectionState> OnDeviceConnectionStateChanged;
        public event EventHandler<string> OnDeviceDataString;

        private MTConnectionType connectionType;
        private string address = "";
        private SimulatedODynamoReader reader;

        public bool isDeviceConnected()
        {
            return reader != null && reader.Connection == this;
        }

        public void setConnectionType(MTConnectionType connectionType)
        {
            this.connectionType = connectionType;
        }

        public void setAddress(string address)
        {
            this.address = address;
        }

        public void setDeviceID(string deviceID)
        {
        }

        public void requestDeviceList(MTConnectionType connectionType)
        {
            Task.Run(() => OnDeviceList?.Invoke(this, connectionType, SimulatedODynamoReader.List(connectionType)));
        }

        public void openDevice()
        {
            Task.Run(async () =>
            {
                await Task.Delay(50);
                var found = SimulatedODynamoReader.Find(connectionType, address);
                if (found != null)
                {
                    reader = found;
                    found.Connection = this;
                }
                OnDeviceConnectionStateChanged?.Invoke(this, found != null ? MTConnectionState.MT_CONNECTION_STATE_CONNECTED : MTConnectionState.MT_CONNECTION_STATE_DISCONNECTED);
            });
        }

        public void closeDevice()
        {
            if (isDeviceConnected())
            {
                reader.Connection = null;
            }
            reader = null;
            OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.MT_CONNECTION_STATE_DISCONNECTED);
        }

        /// <summary>
        /// 0 when the message went to the reader; 15 when no reader is connected.
        /// </summary>
        public int sendDataString(string data)
        {
            if (!isDeviceConnected())
            {
                return 15;
            }
            reader.Receive(data);
            return 0;
        }

        internal void Send(string message)
        {
            OnDeviceDataString?.Invoke(this, message);
        }
    }
}
