using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    /// Instantiate this class to get list of devices and start using from it as well
    /// </summary>
    public class V5DeviceInstance : IDevice
    {
        /// <summary>
        /// This class handles the Device Enumeration
        /// </summary>
        private V5Device Enumerator = new V5Device();

        /// <summary>
        /// The reference to instantiated device
        /// </summary>
        private V5Device Instance;

        /// <summary>
        /// Serializes the connection state notifications
        /// </summary>
        private SemaphoreSlim deviceConnectedLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Returns 'true' if the device is connected and 'false' otherwise
        /// </summary>
        public bool Opened { get { return Instance != null && Instance.Opened; } }

        /// <summary>
        /// Returns the Device Product Name
        /// </summary>
        public string ProductName => "V5";


        /// <summary>
        /// Device Data transfer event
        /// </summary>
        public event EventHandler<IData> DataArrived;

        /// <summary>
        /// The state of connection with the Device changed
        /// </summary>
        public event EventHandler<bool> ConnectionStateChanged;

        /// <summary>
        /// Display data processor
        /// </summary>
        public event EventHandler<string> RequestDisplay;

        /// <summary>
        /// The selection request data
        /// </summary>
        public event EventHandler<ISelectionRequestData> RequestSelect;



        /// <summary>
        /// Close the device connection
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Close()
        {
            var Result = true;
            if (Instance != null)
            {
                Result = await Instance.Close();
                Instance = null;
            }
            return Result;
        }

        /// <summary>
        /// Retrieve List of Device Connection Types
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return Enumerator.GetDeviceConnectionType();
        }

        /// <summary>
        /// Retrieve List of USB Connections
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "")
        {
            return Enumerator.GetDeviceList(ConnectionType);
        }

        /// <summary>
        /// Returns the Device Function Model
        /// </summary>
        /// <param name="FunctionType"></param>
        /// <returns></returns>
        public object GetFunctionModel(Type FunctionType)
        {
            if (Instance != null)
            {
                return Instance.GetFunctionModel(FunctionType);
            }
            return null;
        }

        /// <summary>
        /// Open a connection to the device
        /// </summary>
        /// <param name="ConnectionType"></param>
        /// <param name="DeviceName"></param>
        /// <returns></returns>
        public async Task<IResult> Open(string ConnectionType, string DeviceName)
        {
            if (Instance == null)
            {
                // A generic V5Device is created first only to read the product ID through
                // SetDeviceName; when a model-specific class replaces it, that first object is
                // dropped without being closed.
                Instance = new V5Device();
                Instance.DevicesInfo = Enumerator.DevicesInfo;
                bool Named;
                try
                {
                    Named = await Instance.SetDeviceName(ConnectionType, DeviceName);
                }
                catch (Exception ex)
                {
                    // An unlisted name or an unknown connection type fails as V5Device.Open reports it.
                    Instance = null;
                    return ex is ResultException Rex ? Rex.Result : new BasicResult(ex);
                }
                if (Named)
                {
                    // Known product IDs map to model-specific classes; 001D and any unknown ID
                    // keep the generic V5Device.
                    if (Instance.ProductID == "001C") //tDynamo
                    {
                        Instance = null;
                        Instance = new TelsaLio.Core.Models.V5.tDynamo.tDynamo();
                    }
                    else if (Instance.ProductID == "001D")
                    {
                        // this product keeps the generic V5 device
                    }
                    else if (Instance.ProductID == "001E")
                    {
                        Instance = new TelsaLio.Core.Models.V5.DynaWave.DynaWave();
                    }
                    else if (Instance.ProductID == "0019")
                    {
                        Instance = new TelsaLio.Core.Models.V5.eDynamo.eDynamo();
                    }
                    else if (Instance.ProductID == "001A")
                    {
                        Instance = new TelsaLio.Core.Models.V5.eDynamo.mDynamo();
                    }
                    // The handlers and DevicesInfo are attached after the class swap, so they land
                    // on the instance that is actually opened.
                    Instance.ConnectionStateChanged += Instance_ConnectionStateChanged;
                    Instance.DataArrived += Instance_DataArrived;
                    Instance.DevicesInfo = Enumerator.DevicesInfo;
                    var Temp = await Instance.Open(ConnectionType, DeviceName);
                    if (Temp.ResultCode != ResultCode.Success)
                    {
                        // A failed open clears Instance, so the next Open call repeats detection
                        // instead of reusing a half-opened device.
                        Instance = null;
                    }
                    return Temp;
                }
                else
                {
                    Instance = null;
                    return BasicResult.Failed;
                }
            }
            // When a device is already held, the arguments go to its Open call as they are, and no
            // new detection runs even if they name another device.
            return await Instance.Open(ConnectionType, DeviceName);
        }

        private void Instance_DataArrived(object sender, IData e)
        {
            DataArrived?.Invoke(this, e);
        }

        private void Instance_ConnectionStateChanged(object sender, bool e)
        {
            // This blocks synchronously so that connection notifications reach subscribers one at
            // a time; a subscriber that raises this event again on the same thread would deadlock.
            deviceConnectedLock.Wait();
            try
            {
                ConnectionStateChanged?.Invoke(this, e);
            }
            finally
            {
                deviceConnectedLock.Release();
            }
        }

        /// <summary>
        /// Reset the device
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Reset(bool Reopen = true)
        {
            if (Instance != null)
            {
                return await Instance.Reset(Reopen);
            }
            throw new InvalidOperationException("Device is not opened!");
        }

        /// <summary>
        /// Send a command to the device
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public async Task<IResult> SendCommand(IData Command)
        {
            if (Instance != null)
            {
                return await Instance.SendCommand(Command);
            }
            // Calls made before Open return an error result instead of throwing, unlike Reset,
            // which throws.
            return new BasicResult(ResultCode.DeviceNotOpened, "Device is not opened!");
        }

        /// <summary>
        /// Handle the command response considering that secure result may be delayed for a unplicitly defined amount of time.
        /// The host machine must analyze the noncemessage and either send it to HSM or send it to a remote KMS system for 
        /// analysis. This analysis must be done without any clock synchronization with the device, therefore, the timeout of 
        /// secure command may need to be variable. This method sends a cpmmand and waits for the Device data to arrive.
        /// If the data arrived is an unencrypted Handler data it then redirects the command to HSM or KMS whichever assigened to
        /// An HSM Context Identifier is sent with the command. The Device returns a GUID which then would be sent completely to the KMS/HSM the KMS will only examine the USN part of the command. However, the KMS service might keep a copy of the whole command message in a memory buffer for usage during a 
        /// certain amount of time
        /// </summary>
        /// <returns></returns>
        public async Task<IResult> SendSecureCommand(IData Command, object HSM = null)
        {
            if (Instance != null)
            {
                return await Instance.SendSecureCommand(Command, HSM);
            }
            return new BasicResult(ResultCode.DeviceNotOpened, "Device is not opened!");
        }
    }
}
