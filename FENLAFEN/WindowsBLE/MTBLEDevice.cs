/*
 * Adds stored connection settings to BLEDevice so a connection can be started in the background
 * and repeated later. The six-argument connect saves the settings and starts a thread-pool task
 * that runs the no-argument connect, which calls Open with them. The outcome reaches the caller
 * only through the state handler. disconnect is Close, and GetDevices exposes FindDevices.
 */
using System;
using System.Collections.Generic;


using FENLAFEN.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security;
using System.Threading.Tasks;

namespace FENLAFEN.WindowsBLE
{
    internal class MTBLEDevice : BLEDevice
    {
        /// <summary>
        /// Everything Open needs, kept so connect() can reopen with the same values.
        /// </summary>
        internal class ConnectionSettings
        {
            public Guid ServiceGuid;
            public String DevicePath;
            public String DeviceID;

            public Action<bool> StateChangedEventHandler;
            public Action<byte[]> CardDataReceivedEventHandler;
            public Action<byte[]> NotificationReceivedEventHandler;
        }

        private ConnectionSettings m_connectionSettings;

        internal static List<BLEDeviceInformation> GetDevices(Guid interfaceUUID)
        {
            return FindDevices(interfaceUUID);
        }

        /*********************************************************
        * Dispose
        *********************************************************/
        protected override void Dispose(bool bDispose)
        {
            if (bDispose)
            {
                // Dispose managed resources.
            }
            base.Dispose(bDispose);
        }

        /// <summary>
        /// Does nothing until the six-argument connect has stored settings, and after Close it
        /// reopens with those same settings. It blocks while Open runs, and the bool Open returns
        /// is dropped.
        /// </summary>
        internal void connect()
        {
            if (m_connectionSettings!=null)
            {
                Open(m_connectionSettings.ServiceGuid, m_connectionSettings.DevicePath, m_connectionSettings.DeviceID, m_connectionSettings.StateChangedEventHandler, m_connectionSettings.CardDataReceivedEventHandler, m_connectionSettings.NotificationReceivedEventHandler);
            }
        }

        internal void connect(Guid serviceGuid, String devicePath, String deviceID, Action<bool> stateChangedEventHandler, Action<byte[]> cardDataReceivedEventHandler, Action<byte[]> notificationReceivedEventHandler)
        {
            m_connectionSettings = new ConnectionSettings
            {
                ServiceGuid = serviceGuid,
                DevicePath = devicePath,
                DeviceID = deviceID,
                StateChangedEventHandler = stateChangedEventHandler,
                CardDataReceivedEventHandler = cardDataReceivedEventHandler,
                NotificationReceivedEventHandler = notificationReceivedEventHandler
            };
            // Open runs off the caller's thread, so connect returns before the device is open; the
            // state handler reports the result.
            Task task = Task.Factory.StartNew((obj) =>
            {
                MTBLEDevice thisObj = obj as MTBLEDevice;
                if (thisObj == null)
                    return;
                thisObj.connect();
            }, this);
        }

        internal void disconnect()
        {
            Close();
        }
    }
}
