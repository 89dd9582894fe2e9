// Stand-in for the V5 reader SDK (MTSCRANET.MTSCRA): the members V5Device calls, over the
// simulated USB and serial bus of SimulatedV5Reader. Replies come synchronously inside the send
// call; connecting and listing take place on a worker thread, as with a real bus.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FENLAFEN;

namespace MTSCRANET
{
    public delegate void DeviceListEventHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);

    public class MTSCRA
    {
        public event DeviceListEventHandler OnDeviceList;
        public event EventHandler<MTConnectionState> OnDeviceConnectionStateChanged;
        public event EventHandler<MTCardDataState> OnCardDataState;
        public event EventHandler<IMTCardData> OnDataReceived;
        public event EventHandler<string> OnDeviceResponse;
        public event EventHandler<string> OnDeviceExtendedResponse;
        public event EventHandler<byte[]> OnARQCReceived;
        public event EventHandler<byte[]> OnTransactionResult;
        public event EventHandler<byte[]> OnDisplayMessageRequest;
        public event EventHandler<byte[]> OnUserSelectionRequest;

        private MTConnectionType connectionType = MTConnectionType.USB;
        private string address = "";
        private SimulatedV5Reader reader;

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
            Task.Run(() => OnDeviceList?.Invoke(this, connectionType, SimulatedV5Reader.List(connectionType)));
        }

        /// <summary>
        /// Connects to the reader at the address set; a reader that is not on the bus gives
        /// Disconnected.
        /// </summary>
        public void openDevice()
        {
            Task.Run(async () =>
            {
                await Task.Delay(50);
                var found = SimulatedV5Reader.Find(connectionType, address);
                if (found != null)
                {
                    reader = found;
                    found.Connection = this;
                }
                OnDeviceConnectionStateChanged?.Invoke(this, found != null ? MTConnectionState.Connected : MTConnectionState.Disconnected);
            });
        }

        public void closeDevice()
        {
            if (isDeviceConnected())
            {
                reader.Connection = null;
            }
            reader = null;
            OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected);
        }

        public void sendCommandToDevice(string command)
        {
            if (isDeviceConnected())
            {
                OnDeviceResponse?.Invoke(this, reader.Command(command));
            }
        }

        /// <summary>
        /// 0 when the command went to the reader; 15 when no reader is connected.
        /// </summary>
        public int sendExtendedCommand(string command)
        {
            if (!isDeviceConnected())
            {
                return 15;
            }
            OnDeviceExtendedResponse?.Invoke(this, reader.ExtendedCommand(command));
            return 0;
        }

        internal void CardData(IMTCardData card)
        {
            OnCardDataState?.Invoke(this, MTCardDataState.CardDataStatusComplete);
            OnDataReceived?.Invoke(this, card);
        }

        /// <summary>
        /// An unsolicited message of a transaction: "Display", "Select", "ARQC" or "Result".
        /// </summary>
        internal void Notify(string kind, byte[] data)
        {
            var handler = kind == "Display" ? OnDisplayMessageRequest : kind == "Select" ? OnUserSelectionRequest : kind == "ARQC" ? OnARQCReceived : OnTransactionResult;
            handler?.Invoke(this, data);
        }

        internal void Dropped()
        {
            reader = null;
            OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected);
        }
    }
}
