/*
 * Finds Bluetooth LE devices through the Windows SetupAPI, opens one by its interface path, and
 * talks to it over four GATT characteristics found by UUID. Open runs a fixed chain and calls
 * Close on the first failed step: a device handle from CreateFile, a service handle from
 * GetGattService, a value-changed callback registration, then descriptor writes. Notifications
 * reach the caller through GattNotificationEventCallback. Commands go through a lock-guarded queue
 * that is drained on background tasks. State changes go to the stored state handler, and
 * isConnected and the connection watcher read that state to decide when to stop polling and close.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using FENLAFEN.Win32;

namespace FENLAFEN.WindowsBLE
{
    /// <summary>
    /// Holds what FindDevices reads for one device interface. getDeviceInstanceId matches entries
    /// by DevicePath and links a service interface to its device through ParentInstanceId.
    /// </summary>
    internal class BLEDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }

        public BLEDeviceInformation()
        {

        }
    }
    /// <summary>
    /// The object can be opened again after Close, because Close drops every handle and resets its
    /// closing flag.
    /// </summary>
    internal abstract class BLEDevice : Win32.Win32Device, IDisposable
    {
        /// <summary>
        /// Seconds between device-status checks in StartConnectionWatcher. The wait is spent in
        /// one-second sleeps, so a Close is noticed within about a second.
        /// </summary>
        private const int CONNECTION_TIMEOUT_IN_SECONDS = 15;
        /// <summary>
        /// Two handles on the same device path. m_hDevice is used to enumerate services, and
        /// m_hGattService, opened once a service with all four characteristics is found, carries
        /// every later GATT call.
        /// </summary>
        SafeFileHandle m_hDevice = null;
        SafeFileHandle m_hGattService = null;
        /// <summary>
        /// Registration handle from BluetoothGATTRegisterEvent. Non-zero means a callback is
        /// registered, and both Close and Dispose unregister it and reset it to zero.
        /// </summary>
        IntPtr m_hGattNotificationEvent = IntPtr.Zero;
        /// <summary>
        /// Changed only through SetState, and only when a state handler was supplied; isConnected
        /// reads it.
        /// </summary>
        bool m_state;
        String m_devicePath;
        String m_deviceID;
        /// <summary>
        /// True only while Close runs, so isConnected reports false during teardown and the watcher
        /// task stops polling.
        /// </summary>
        bool m_closing = false;

        private Guid m_serviceUUID;
        /// <summary>
        /// Guards m_writeCommandQueue. QueueWriteCommandCharacteristicValue and every drain task
        /// take it.
        /// </summary>
        private object m_queueLock = new object();
        private object m_closingLock = new object();

        /// <summary>
        /// Attribute handle of the notification characteristic, set by a successful event
        /// registration. The callback forwards only events whose changed handle equals it, and zero
        /// makes Open skip enabling notifications.
        /// </summary>
        private uint m_hNotificationCharacteristic = 0;
        private uint m_hCardDataCharacteristic = 0;

        /// <summary>
        /// Copies of the four characteristics matched by UUID in GetGattService. They are passed by
        /// value to the descriptor, read and write calls.
        /// </summary>
        private Win32BLE.BthLeGattCharacteristic m_notificationCharacteristic;
        private Win32BLE.BthLeGattCharacteristic m_cardDataCharacteristic;
        private Win32BLE.BthLeGattCharacteristic m_readStatusCharacteristic;
        private Win32BLE.BthLeGattCharacteristic m_commandDataCharacteristic;
        
        /// <summary>
        /// Commands waiting for the command characteristic, drained in enqueue order by
        /// DoWriteCommandQueue.
        /// </summary>
        private Queue<byte[]> m_writeCommandQueue = new Queue<byte[]>();

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable by the garbage
        /// collector for as long as the registration lasts.
        /// </summary>
        public Win32BLE.BthLeGattEventCallback m_gattNotificationEventCallBack;

        /// <summary>
        /// Set by Open. The state handler is called from SetState and the notification handler from
        /// the GATT callback path.
        /// </summary>
        protected Action<bool> m_stateChangedEventHandler;
        protected Action<byte[]> m_cardDataReceivedEventHandler;
        protected Action<byte[]> m_notificationReceivedEventHandler;

        /*********************************************************
        * Dispose
        *********************************************************/
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
		}
        /// <summary>
        /// Releases the registration and both handles whatever bDisposing is. Unlike Close it
        /// neither sleeps between steps nor calls SetState, so the state handler is not told.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                // Dispose managed resources.
            }

            // The event registration goes first, so no callback arrives into a disposed object.
            if (m_hGattNotificationEvent != IntPtr.Zero)
            {
                Win32BLE.BluetoothGATTUnregisterEvent(m_hGattNotificationEvent, 0);
                m_hGattNotificationEvent = IntPtr.Zero;
            }

            if (m_hGattService != null)
            {
                if (!m_hGattService.IsInvalid)
                {
                    m_hGattService.Close();
                }
                m_hGattService = null;
            }

            if (m_hDevice != null)
            {
                if (!m_hDevice.IsInvalid)
                {
                    m_hDevice.Close();
                }
                m_hDevice = null;
            }
        }

        internal BLEDevice()
        {
            m_state = false;
            m_closing = false;
        }
        /// <summary>
        /// Tears down in reverse order of Open: unregister the callback, close the service handle,
        /// then close the device handle. Monitor locks are re-entrant, so the m_closing check only
        /// returns early for a Close called on the same thread during teardown, for example from
        /// the state handler. Another thread blocks on the lock and then makes its own pass over
        /// handles that are already null.
        /// </summary>
        internal bool Close()
        {
            lock (m_closingLock)
            {
                if (m_closing)
                {
                    return true;
                }
                m_closing = true;

                // With all three resources present, the sleeps below make Close block about 1.1
                // seconds (100 + 500 + 500 ms).
                if (m_hGattNotificationEvent != IntPtr.Zero)
                {
                    UInt32 flags = 0;
                    try
                    {
                        uint result = Win32BLE.BluetoothGATTUnregisterEvent(m_hGattNotificationEvent, flags);
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {

                    }
                    // Cleared even when unregistering threw, so a later Close does not unregister
                    // again.
                    m_hGattNotificationEvent = System.IntPtr.Zero;
                }

                if (m_hGattService != null)
                {
                    if (!m_hGattService.IsInvalid)
                    {
                        m_hGattService.Close();
                        m_hGattService = null;
                        Thread.Sleep(500);
                    }
                    m_hGattService = null;
                }

                if (m_hDevice != null)
                {
                    if (!m_hDevice.IsInvalid)
                    {
                        m_hDevice.Close();
                        m_hDevice = null;
                        Thread.Sleep(500);
                    }
                    m_hDevice = null;
                }

                // Reports false while still inside the lock and with m_closing still true, so
                // isConnected stays false if the handler checks it.
                SetState(false);
                // Resetting the flag lets the same object be opened and closed again.
                m_closing = false;

                GC.Collect();
            }
            return true;
        }

        /// <summary>
        /// Stores the path, ID and handlers before any native call, so even a failed attempt leaves
        /// them for Close and SetState. Each step runs only if the previous one succeeded. On
        /// failure, Close releases whatever was opened and reports false to the state handler.
        /// Exceptions are caught and the current bRet is returned.
        /// </summary>
        internal bool Open(Guid serviceGuid, String devicePath, String deviceID,
        Action<bool> stateChangedEventHandler,
        Action<byte[]> cardDataReceivedEventHandler,
        Action<byte[]> notificationReceivedEventHandler
        )
        {
            bool bRet = false;
            m_serviceUUID = serviceGuid;
            m_devicePath = devicePath;
            m_deviceID = deviceID;

            m_stateChangedEventHandler = stateChangedEventHandler;
            m_cardDataReceivedEventHandler = cardDataReceivedEventHandler;
            m_notificationReceivedEventHandler = notificationReceivedEventHandler;

            try
            {
                // Opens the interface path with read/write access. An invalid handle leaves bRet
                // false, and everything skips through to Close.
                m_hDevice = OpenFile(m_devicePath);
                if (!m_hDevice.IsInvalid)
                {
                    bRet = true;
                }

                if (bRet)
                {
                    bRet = GetGattService(m_hDevice, m_deviceID);
                }

                if (bRet)
                {
                    // Registration needs m_hGattService, so it must follow GetGattService. On
                    // success it sets m_hNotificationCharacteristic, which the check on the next
                    // line tests.
                    bRet = RegisterGattNotificationCallback();
                    if (bRet && m_hNotificationCharacteristic != 0)
                    {
                        // Writes the client configuration descriptor to turn notifications on for
                        // the notification characteristic.
                        bRet = SetupCharacteristicNotification(m_notificationCharacteristic, true);
                    }
                }

                if (bRet)
                {
                    // Writes false for the card-data characteristic, so its notification flag is
                    // cleared; its value is fetched through ReadCardData.
                    bRet = SetupCharacteristicNotification(m_cardDataCharacteristic, false);
                }

                if (bRet)
                {
                    // Reports true to the state handler; m_state becomes true only if a handler
                    // was given.
                    SetState(bRet);
                    if (bRet)
                    {
                    }
                }
                else
                {
                    Close();
                }
            }
            catch (System.Exception ex)
            {

            }

            return bRet;
        }

        /// <summary>
        /// Polls isDeviceConnected up to 11 times. After each miss on counts 1 to 10 it sleeps 5
        /// seconds, and count 11 stops. A device that never reports connected therefore blocks the
        /// caller about 50 seconds before false is returned.
        /// </summary>
        internal bool CheckDeviceConnection()
        {
            bool ret = false;
            bool loop = true;
            string instanceId = getDeviceInstanceId();
            int count = 0;
            while (loop)
            {
                count++;
                ret = isDeviceConnected(instanceId);
                if (!ret)
                {
                    if (count > 10)
                        loop = false;
                    else
                        Thread.Sleep(5000);
                }
                else
                    loop = false;
            }
            return ret;
        }

        /// <summary>
        /// Starts a background task that checks the device node every 15 seconds while isConnected
        /// is true. A device reporting disconnected ends the loop, and so does Close or a false
        /// state. Either way the task then calls Close, so losing the device releases the handles
        /// and reports false.
        /// </summary>
        internal void StartConnectionWatcher()
        {
            Task task = Task.Factory.StartNew((obj) =>
            {
                bool isChanged = false;
                // The instance is passed as task state and cast back; a failed cast ends the task
                // without calling Close.
                BLEDevice thisObj = obj as BLEDevice;
                if (thisObj == null)
                    return;

                bool loop = true;
                string instanceId = thisObj.getDeviceInstanceId();
                // isConnected turns false as soon as Close starts or the state handler has been
                // given false.
                while (loop && isConnected())
                {
                    isChanged = thisObj.isDeviceConnected(instanceId);
                    if (!isChanged)
                    {
                        loop = false;
                    }
                    else
                    {
                        for (int i = 0; i < CONNECTION_TIMEOUT_IN_SECONDS; i++)
                        {
                            Thread.Sleep(1000);
                            if (!isConnected())
                            {
                                loop = false;
                                break;
                            }
                        }
                    }
                }
                thisObj.Close();
            }, this);
        }

        /// <summary>
        /// True only after Open has reported true to a state handler, and only while no Close is
        /// running. Without a state handler m_state never becomes true, so this stays false.
        /// </summary>
        internal bool isConnected()
        {
            if (!m_state)
                return false;
            if (m_closing)
                return false;
            return true;
        }

        /// <summary>
        /// Maps the opened service interface back to its parent device. It finds the
        /// service-interface entry whose DevicePath equals m_devicePath, then the device-interface
        /// entry whose InstanceId equals that entry's ParentInstanceId, ignoring case. Only the
        /// first path match is searched, and an empty string comes back when nothing matches.
        /// m_devicePath must already be set by Open, since CompareTo on a null path throws.
        /// </summary>
        internal string getDeviceInstanceId()
        {
            List<BLEDeviceInformation> dev_list = MTBLEDevice.GetDevices(MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE);
            var DeviceCollection = MTBLEDevice.GetDevices(m_serviceUUID);
            if (DeviceCollection.Count > 0)
            {
                foreach (BLEDeviceInformation info in DeviceCollection)
                {
                    if (info != null)
                    {
                        if (m_devicePath.CompareTo(info.DevicePath) == 0)
                        {
                            foreach (BLEDeviceInformation dev_info in dev_list)
                            {
                                if (dev_info != null)
                                {
                                    if (String.Compare(dev_info.InstanceId, info.ParentInstanceId, true) == 0)
                                    {
                                        return dev_info.InstanceId;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Asks SetupAPI for present devices with the device interface, filtered by instanceId, and
        /// looks only at the first entry. Its node status is tested for the DN_DEVICE_DISCONNECTED
        /// bit. For example, a status of 0x0200000A masks to 0x02000000 and gives false, while a
        /// status without that bit gives true. No entry at all also gives false.
        /// </summary>
        internal bool isDeviceConnected(string instanceId)
        {
            bool ret = false;
            Guid DEVICE_INTERFACE_GUID = MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE;
            int devcount = 0;
            IntPtr hDevInfo = Win32Device.SetupDiGetClassDevsW(ref DEVICE_INTERFACE_GUID, instanceId, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);
            try
            {
                Win32Device.DevInfoData devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (uint)Marshal.SizeOf(devInfoData);
                
                // Retrieve information about previously enumerated devices
                if (Win32Device.SetupDiEnumDeviceInfo(hDevInfo, (uint)devcount, ref devInfoData))
                {
                    Win32Device.DevPropKey dpkey = Win32Device.DEVPKEY_Device_Node_Status;
                    uint device_state = Win32DeviceHelper.GetDevicePropertyInt(hDevInfo, ref (devInfoData), ref (dpkey));
                    
                    const uint DN_DEVICE_DISCONNECTED = 0x02000000;
                    if ((device_state & DN_DEVICE_DISCONNECTED) != DN_DEVICE_DISCONNECTED)
                    {
                        ret = true;
                    }
                }
            }
            finally
            {
                // In finally so the device info list is released even when reading the property
                // throws.
                Win32Device.SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            return ret;
        }

        /// <summary>
        /// Without a state handler the call does nothing, not even storing the state. With one,
        /// m_state is updated before the handler runs, so the handler already sees the new value.
        /// </summary>
        private void SetState(bool state)
        {
            if (m_stateChangedEventHandler != null)
            {
                m_state = state;
                m_stateChangedEventHandler(m_state);
            }
        }

        /// <summary>
        /// Opens an existing path for read and write, sharing read and write with other openers.
        /// Callers test IsInvalid on the result instead of expecting an exception.
        /// </summary>
        protected SafeFileHandle OpenFile(string path)
        {
            return Win32Device.CreateFile(path, (uint)Win32Device.EFileAccess.GenericRead | (uint)Win32Device.EFileAccess.GenericWrite,
            (uint)(Win32Device.EFileShare.Read | Win32Device.EFileShare.Write), IntPtr.Zero, (uint)(Win32Device.ECreationDisposition.OpenExisting),
            0, IntPtr.Zero);
        }

        /// <summary>
        /// Uses the two-call pattern throughout: ask for a count with no buffer, then allocate
        /// count times the struct size and call again. Services are tried from the last back to the
        /// first. In each, the four characteristics are matched by UUID, and the first service
        /// holding all four, with a valid second handle, ends the search with true.
        /// </summary>
        protected bool GetGattService(SafeFileHandle hDevice, String deviceID)
        {
            bool bRet = false;

            ushort NumServices = 0;
            uint hResult = Win32BLE.BluetoothGATTGetServices(hDevice, 0, IntPtr.Zero, ref NumServices, Win32BLE.BLUETOOTH_GATT_FLAG_NONE);
			// The count query's return code is not checked; only a non-zero count lets enumeration
			// continue, so zero services yields false.
			if (NumServices>0)
            {
                ushort actual_services = 0;
                int i = 0;
                int j = 0;
                Win32BLE.BthLeGattService[] GattServices = new Win32BLE.BthLeGattService[NumServices];

                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattService)) * NumServices);
                try
                {
                    hResult = Win32BLE.BluetoothGATTGetServices(hDevice, NumServices, buffer, ref actual_services, Win32BLE.BLUETOOTH_GATT_FLAG_NONE);
                    // no problem
                    if (hResult == 0 && actual_services > 0)
                    {
                        for (i = 0; i < actual_services; i++)
                        {
                            // Each native struct sits at i times the struct size from the start of
                            // the unmanaged buffer.
                            IntPtr buffer_offset = buffer + (Marshal.SizeOf(typeof(Win32BLE.BthLeGattService)) * i);
                            GattServices[i] = (Win32BLE.BthLeGattService)Marshal.PtrToStructure(buffer_offset, typeof(Win32BLE.BthLeGattService));
                        }
                    }

                    if (actual_services > 0)
                    {
                        string path;
                        // Walking backward means the last-listed service that qualifies is the one
                        // used.
                        for (i = actual_services - 1; i >= 0; i--)
                        {
                            path = m_devicePath;
							if (!String.IsNullOrEmpty(path))
							{
								ushort NumCharacteristics = 0;
								
								// The characteristics call takes a pointer to the native service
								// struct, so the offset into buffer is passed rather than a
								// managed copy.
								IntPtr buffer_offset = buffer + (Marshal.SizeOf(typeof(Win32BLE.BthLeGattService)) * i);
								hResult = Win32BLE.BluetoothGATTGetCharacteristics(hDevice, buffer_offset, 0, IntPtr.Zero, ref NumCharacteristics, Win32BLE.BLUETOOTH_GATT_FLAG_NONE);
								
								if(NumCharacteristics>0)
								{
									ushort actual_characteristics = 0;
									Win32BLE.BthLeGattCharacteristic[] GattCharacteristics = new Win32BLE.BthLeGattCharacteristic[NumCharacteristics];

									IntPtr buffer_characteristic = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)) * NumCharacteristics);
									try{
										hResult = Win32BLE.BluetoothGATTGetCharacteristics(hDevice, buffer_offset, NumCharacteristics, buffer_characteristic, ref actual_characteristics, Win32BLE.BLUETOOTH_GATT_FLAG_NONE);
										// no problem
										if (hResult == 0 && actual_characteristics > 0)
										{
											bool found_command = false;
											bool found_data = false;
											bool found_notify = false;
											bool found_status = false;
											for (j = 0; j < actual_characteristics; j++)
											{
												IntPtr buffer_characteristic_offset = buffer_characteristic + (Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)) * j);
												GattCharacteristics[j] = (Win32BLE.BthLeGattCharacteristic)Marshal.PtrToStructure(buffer_characteristic_offset, typeof(Win32BLE.BthLeGattCharacteristic));

												// Each match overwrites the stored field. When a
												// service qualifies, all four fields come from it,
												// and partial matches from earlier services remain
												// only when none qualifies.
												if (GattCharacteristics[j].CharacteristicUuid.LongUuid == MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_COMMAND_DATA)
												{
													m_commandDataCharacteristic = GattCharacteristics[j];
													found_command = true;
												}
												if (GattCharacteristics[j].CharacteristicUuid.LongUuid == MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_CARD_DATA)
												{
													m_cardDataCharacteristic = GattCharacteristics[j];
													found_data = true;
												}
												if (GattCharacteristics[j].CharacteristicUuid.LongUuid == MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_NOTIFY_DATA)
												{
													m_notificationCharacteristic = GattCharacteristics[j];
													found_notify = true;
												}
												if (GattCharacteristics[j].CharacteristicUuid.LongUuid == MTBLEDeviceConstants.UUID_SCRA_BLE_DEVICE_READ_STATUS)
												{
													m_readStatusCharacteristic = GattCharacteristics[j];
													found_status = true;
												}
											}
											
											if (found_command && found_data && found_notify && found_status)
											{
												// Second handle on the same path as m_hDevice, used
												// by every later GATT call. If it is not usable, the
												// search continues with the next service.
												m_hGattService = OpenFile(path);
												if (checkSafeFileHandle(m_hGattService))
												{
													bRet = true;
													break;
												}
											}
										}
									}
									finally{
										Marshal.FreeHGlobal(buffer_characteristic);
									}
								}
							}
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            return bRet;
        }

        /// <summary>
        /// Registers one value-changed callback, on the service handle, for the notification
        /// characteristic alone. It depends on m_hGattService and m_notificationCharacteristic from
        /// GetGattService. On success the registration handle and the characteristic's
        /// AttributeHandle are stored for Close, Dispose and the callback filter. On failure
        /// neither changes and false is returned.
        /// </summary>
        protected bool RegisterGattNotificationCallback()
        {
            bool bRet = false;

            Win32BLE.BthLeGattCharacteristic characteristic = m_notificationCharacteristic;

            uint hResult; 
            
            Win32BLE.BluetoothGattValueChangedEventRegistration registrations = new Win32BLE.BluetoothGattValueChangedEventRegistration();
            registrations.NumCharacteristics = 1;
            registrations.Characteristics = characteristic;

            try
            {
                IntPtr hEvent = new IntPtr(0);
                IntPtr BthLeGattEvent = new IntPtr(0);
                const int flags = 0;
                m_gattNotificationEventCallBack = new Win32BLE.BthLeGattEventCallback(GattNotificationEventCallback);
                if (checkSafeFileHandle(m_hGattService))
                {
                    hResult = Win32BLE.BluetoothGATTRegisterEvent(m_hGattService, Win32BLE.BthLeGattEventType.CharacteristicValueChangedEvent, ref registrations, m_gattNotificationEventCallBack, hEvent, ref BthLeGattEvent, flags);
                    if (hResult == 0)
                    {
                        m_hGattNotificationEvent = BthLeGattEvent;
                        m_hNotificationCharacteristic = characteristic.AttributeHandle;
                        bRet = true;
                    }
                    else
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err > 0)
                        {
                        }
                    }
                }
            }
            finally
            {
            }

            return bRet;
        }

        /// <summary>
        /// Finds the characteristic's descriptors with the two-call pattern and writes a client
        /// characteristic configuration value to the first one. Notification is 1 when enable is
        /// true and 0 otherwise, and indication is always 0. If the write with no flags fails, it
        /// is tried once more with flag 2u, the flag the descriptor queries use, and success of
        /// either returns true.
        /// </summary>
        protected bool SetupCharacteristicNotification(Win32BLE.BthLeGattCharacteristic characteristic, bool enable)
        {
            bool bRet = false;
            ushort NumDescriptors = 0;
            IntPtr ptrDescriptors = new IntPtr(0);

            // The characteristic is copied to unmanaged memory because the descriptor API takes a
            // pointer. It is freed at the end, whether or not the handle was usable.
            IntPtr characteristicPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)));
            Marshal.StructureToPtr(characteristic, characteristicPtr, false);

            if (checkSafeFileHandle(m_hGattService))
            {
                // With zero capacity this call only reports how many descriptors exist; none means
                // false.
                uint hResult = Win32BLE.BluetoothGATTGetDescriptors(m_hGattService, characteristicPtr, 0, ptrDescriptors, ref NumDescriptors, 2u);
                if (NumDescriptors > 0)
                {
                    Win32BLE.BthLeGattDescriptor[] Descriptors = new Win32BLE.BthLeGattDescriptor[NumDescriptors];

                    IntPtr ptrDescriptorBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattDescriptor)) * NumDescriptors);

                    try
                    {
                        ushort NumDescriptorsReturned = 0;
                        hResult = Win32BLE.BluetoothGATTGetDescriptors(m_hGattService, characteristicPtr, NumDescriptors, ptrDescriptorBuffer, ref NumDescriptorsReturned, 2u);
                        if (NumDescriptorsReturned > 0)
                        {
							// Only the first descriptor is read and written; any others are left
							// alone.
							Descriptors[0] = (Win32BLE.BthLeGattDescriptor)Marshal.PtrToStructure(ptrDescriptorBuffer, typeof(Win32BLE.BthLeGattDescriptor));
                            Win32BLE.BthLeGattDescriptorValue gattDescriptorValue = new Win32BLE.BthLeGattDescriptorValue();
                            gattDescriptorValue.DescriptorType = Win32BLE.BthLeGattDescriptorType.ClientCharacteristicConfiguration;
                            gattDescriptorValue.ClientCharacteristicConfiguration.IsSubscribeToNotification =
                            (byte)(enable ? 1 : 0);
                            gattDescriptorValue.ClientCharacteristicConfiguration.IsSubscribeToIndication = 0;

                            hResult = Win32BLE.BluetoothGATTSetDescriptorValue(
                                m_hGattService,
                                ref (Descriptors[0]),
                                ref gattDescriptorValue,
                                Win32BLE.BLUETOOTH_GATT_FLAG_NONE);

                            if (hResult != 0)
                            {
                                hResult = Win32BLE.BluetoothGATTSetDescriptorValue(
                                m_hGattService,
                                ref (Descriptors[0]),
                                ref gattDescriptorValue,
                                2u);
                            }
                            if (hResult == 0)
                            {
                                bRet = true;
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptrDescriptorBuffer);
                    }
                }
            }
            Marshal.FreeHGlobal(characteristicPtr);
            return bRet;
        }

        /// <summary>
        /// Reads with the force-read-from-device flag in two calls. The first, with no buffer,
        /// reports the byte size of the value struct, and the second fills a buffer of that size.
        /// DataSize bytes are then copied out of Data into a new array. Null comes back if the
        /// service handle is not usable or the size query reports zero.
        /// </summary>
        public byte[] ReadCharacteristicValue(Win32BLE.BthLeGattCharacteristic characteristic)
        {
            byte[] data = null;
            ushort Size = 0;
            IntPtr attributeInfo = new System.IntPtr(0);

            IntPtr characteristicPtr = Marshal.AllocHGlobal(Marshal.SizeOf(characteristic));
            Marshal.StructureToPtr(characteristic, characteristicPtr, false);

            if (checkSafeFileHandle(m_hGattService))
            {
                uint hResult = Win32BLE.BluetoothGATTGetCharacteristicValue(m_hGattService, characteristicPtr, 0, attributeInfo, ref Size, Win32BLE.BluetoothGattFlagForceReadFromDevice);
                if (Size > 0)
                {
                    Win32BLE.BthLeGattCharacteristicValue gattCharacteristicValue = new Win32BLE.BthLeGattCharacteristicValue();
                    IntPtr gattCharacteristicValuePtr = Marshal.AllocHGlobal(Size);

                    try
                    {
                        ushort CapacityNeeded = 0;
                        hResult = Win32BLE.BluetoothGATTGetCharacteristicValue(m_hGattService, characteristicPtr, Size, gattCharacteristicValuePtr, ref CapacityNeeded, Win32BLE.BluetoothGattFlagForceReadFromDevice);
                        gattCharacteristicValue = (Win32BLE.BthLeGattCharacteristicValue)Marshal.PtrToStructure(gattCharacteristicValuePtr, typeof(Win32BLE.BthLeGattCharacteristicValue));

                        ushort realData = (ushort)gattCharacteristicValue.DataSize;
                        data = new byte[realData];
                        Array.Copy(gattCharacteristicValue.Data, 0, data, 0, realData);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(gattCharacteristicValuePtr);
                    }
                }
            }
            Marshal.FreeHGlobal(characteristicPtr);
            return data;
        }

        /// <summary>
        /// Clones the bytes so the caller may reuse its array, enqueues under the lock and starts a
        /// drain task. The task's first step takes the same lock, so no write starts until this
        /// method has released it. Returns true even if the write later fails, and a null array
        /// throws on Clone.
        /// </summary>
        public bool QueueWriteCommandCharacteristicValue(byte[] data)
        {
            lock (m_queueLock)
            {
                m_writeCommandQueue.Enqueue((byte[])data.Clone());
                DoWriteCommandQueue();
            }
            return true;
        }
        /// <summary>
        /// Each call starts a task that empties the whole queue. When several tasks exist the lock
        /// makes them take turns, and a task that finds the queue empty ends at once. Writes go out
        /// in enqueue order, each followed by the 100 ms pause in WriteCharacteristicValue, and
        /// their results are discarded.
        /// </summary>
        public void DoWriteCommandQueue()
        {
            Task task = Task.Factory.StartNew(() =>
            {
                lock (m_queueLock)
                {
                    while (m_writeCommandQueue.Count > 0)
                    {
                        byte[] data = m_writeCommandQueue.Dequeue();
                        WriteCharacteristicValue(m_commandDataCharacteristic, data);
                    }
                }
            });
        }

        /// <summary>
        /// Null, closed and invalid handles all give false, so callers skip the native call for any
        /// of them.
        /// </summary>
        private bool checkSafeFileHandle(SafeFileHandle handle)
        {
            if (handle == null) return false; 
            if (handle.IsClosed) return false;
			if (handle.IsInvalid) return false;
            return true;
        }
        /// <summary>
        /// Builds the native value layout in one block: a 4-byte length followed by the bytes. For
        /// a 3-byte command totalLen is 4 + 3 = 7, the first four bytes hold 3, and bytes 4 to 6
        /// hold the data. Null or empty data returns false before any allocation. On success the
        /// thread sleeps 100 ms, which spaces out queued writes.
        /// </summary>
        public bool WriteCharacteristicValue(Win32BLE.BthLeGattCharacteristic characteristic, byte[] data)
        {
            bool bRet = false;
            if (data == null)
                return false;
            if (data.Length == 0)
                return false;

            int dataLen = data.Length;
            int totalLen = Marshal.SizeOf(typeof(uint)) + dataLen;
            IntPtr attributeBuffer = Marshal.AllocHGlobal(totalLen);
            try
            {
                Marshal.WriteInt32(attributeBuffer, dataLen);
                IntPtr attributeBufferData = attributeBuffer + Marshal.SizeOf(typeof(uint));
                Marshal.Copy(data, 0, attributeBufferData, dataLen);
                if (checkSafeFileHandle(m_hGattService))
                {
                    uint hResult = Win32BLE.BluetoothGATTSetCharacteristicValue(m_hGattService, ref characteristic, attributeBuffer, 0, 2u);
                    if (hResult == 0)
                    {
                        bRet = true;
                        Thread.Sleep(100);
                    }
                }
                
            }
            finally
            {
                Marshal.FreeHGlobal(attributeBuffer);
            }
            return bRet;
        }
        
        public byte[] ReadCardData()
        {
            return ReadCharacteristicValue(m_cardDataCharacteristic);
        }
        public byte[] ReadCommandData()
        {
            return ReadCharacteristicValue(m_commandDataCharacteristic);
        }
        /// <summary>
        /// Writes straight to the status characteristic, bypassing the command queue, so it is not
        /// ordered with queued commands.
        /// </summary>
        public bool WriteStatus(byte[] data)
        {
            return WriteCharacteristicValue(m_readStatusCharacteristic, data);
        }
        /// <summary>
        /// Goes through the queue, so it returns before the write happens and returns true for any
        /// non-null array.
        /// </summary>
        public bool WriteData(byte[] data)
        {
            return QueueWriteCommandCharacteristicValue(data);
        }
        protected void HandleDeviceRemoved()
        {
        }

        /// <summary>
        /// Lists every present device exposing interfaceUUID, producing one entry per matching
        /// interface. A device with two such interfaces therefore appears twice with the same
        /// InstanceId. Entries whose path comes back blank are skipped.
        /// </summary>
        public static List<BLEDeviceInformation> FindDevices(Guid interfaceUUID)
        {
            List<BLEDeviceInformation> ret = new List<BLEDeviceInformation>();
            int devcount = 0;
            int ifcount = 0;
            // Find the attached devices interface
            IntPtr hDevInfo = Win32Device.SetupDiGetClassDevsW(ref interfaceUUID, null, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);
            try
            {
                Win32Device.DevInfoData devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (uint)Marshal.SizeOf(devInfoData);

                // Variables to hold results
                Win32Device.DeviceInterfaceData devInterfaceData = new Win32Device.DeviceInterfaceData();
                devInterfaceData.Size = Marshal.SizeOf(devInterfaceData);

                string InstanceId = "";
                // Retrieve information about previously enumerated devices
                while (Win32Device.SetupDiEnumDeviceInfo(hDevInfo, (uint)devcount, ref devInfoData))
                {
                    // Get device instance ID
                    uint reqSize = 0;
                    // Fixed 2048-byte buffer for the instance ID. reqSize counts the terminating
                    // null, so reqSize 40 keeps 39 characters.
                    int bufferSize = 2048;
                    IntPtr ptrInstanceBuf = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
                    if (Win32Device.SetupDiGetDeviceInstanceId(hDevInfo, ref devInfoData, ptrInstanceBuf, (uint)bufferSize, ref reqSize))
                    {
                        if (reqSize != 0)
                        {
                            InstanceId = Marshal.PtrToStringAnsi(ptrInstanceBuf, (int)reqSize - 1);
                        }
                    }
                    Marshal.FreeHGlobal(ptrInstanceBuf);

                    // Interface indexes count within the device named by devInfoData, so the index
                    // restarts for each device.
                    ifcount = 0;
                    while (Win32Device.SetupDiEnumDeviceInterfaces(hDevInfo, ref devInfoData, ref interfaceUUID, (uint)ifcount, ref devInterfaceData))
                    {
                        string devicePath = Win32DeviceHelper.GetDevicePath(hDevInfo, ref devInterfaceData);
                        if (!String.IsNullOrWhiteSpace(devicePath))
                        {
                            BLEDeviceInformation newDevice = new BLEDeviceInformation();
                            newDevice.DevicePath = devicePath;
                            newDevice.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfo, ref devInfoData, Win32Device.SPDRP_FRIENDLYNAME);
                            newDevice.HardwareId = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfo, ref devInfoData, Win32Device.SPDRP_HARDWAREID);
                            newDevice.InstanceId = InstanceId;
                            Win32Device.DevPropKey dpkey = Win32Device.DEVPKEY_Device_Parent_InstanceId;
                            newDevice.ParentInstanceId = Win32DeviceHelper.GetDeviceProperty(hDevInfo, ref devInfoData, ref dpkey);
                            ret.Add(newDevice);
                        }
                        ifcount++;
                    }
                    devcount++;
                }
            }
            finally
            {
                // In finally so the list is released even if a property read throws.
                Win32Device.SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            return ret;
        }

        protected void NotificationCharacteristicValueChanged(IntPtr dataValueSize, IntPtr lpDataValue)
        {
            // Both the size pointer and the value pointer must be non-zero. Only non-empty data
            // reaches the handler, and nothing is raised without one.
            if (dataValueSize != IntPtr.Zero && lpDataValue != IntPtr.Zero)
            {
                // Only DataSize bytes are copied, and an empty value gives no Data.
                Win32BLE.BthLeGattCharacteristicValue gattCharacteristicValue = Win32BLE.MarshalIntPtrToCharacteristicValue(lpDataValue);
                byte[] data = gattCharacteristicValue.Data;
                if (m_notificationReceivedEventHandler != null)
                {
                    if (data != null && data.Length!=0)
                    {
                        m_notificationReceivedEventHandler(data);
                    }
                }
            }
        }

        /// <summary>
        /// Called through the native registration made in RegisterGattNotificationCallback. It
        /// reads the event struct from lpEventOutParameter and forwards only value-changed events
        /// whose changed handle equals m_hNotificationCharacteristic. The notification handler runs
        /// on the thread that makes this callback, not the one that called Open.
        /// </summary>
        internal void GattNotificationEventCallback(Win32BLE.BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext)
        {
            if (nEventType == Win32BLE.BthLeGattEventType.CharacteristicValueChangedEvent)
            {
                Win32BLE.BluetoothGattValueChangedEvent gattValueChanged = (Win32BLE.BluetoothGattValueChangedEvent)Marshal.PtrToStructure(lpEventOutParameter, typeof(Win32BLE.BluetoothGattValueChangedEvent));

                if (gattValueChanged.ChangedAttributeHandle == m_hNotificationCharacteristic)
                {
                    NotificationCharacteristicValueChanged(gattValueChanged.CharacteristicValueDataSize, gattValueChanged.CharacteristicValue);
                }
            }
        }

    }
}
