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

    /// <summary>
    /// The DUKPT key for UIK
    /// </summary>
    class V5DupktKey : Core.Models.DeviceConfiguration.IKeyConfigurationItem
    {
        /// <summary>
        /// The device of this key
        /// </summary>
        V5Device Device;

        /// <summary>
        /// Label
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// KeyBlock Data
        /// </summary>
        public string KeyBlockData { get; set; }

        /// <summary>
        /// KCV
        /// </summary>
        public string KCV { get; set; }

        /// <summary>
        /// The key name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Update action
        /// </summary>
        public Action<object> UpdateAction { get; set; }

        /// <summary>
        /// Key load commnd
        /// </summary>
        string LoadKeyCommand;

        /// <summary>
        /// Cosntructor
        /// </summary>
        /// <param name="LoadKeyCommandBase"></param>
        public V5DupktKey(V5Device Device, string LoadKeyCommandBase = "22", string Name = "DUKPT")
        {
            this.Device = Device;
            this.LoadKeyCommand = LoadKeyCommandBase;
            this.Name = Name;
        }

        /// <summary>
        /// AUTHENTICATION
        /// </summary>
        /// <param name="Hsm"></param>
        /// <param name="Context"></param>
        /// <returns></returns>
        public Task<bool> Authenticate(object Hsm, object Context)
        {
            return Task.Run(() =>
            {
                // Authentication only checks the HSM type; Context is ignored.
                return Hsm is IV5HSM;
            });
        }

        /// <summary>
        /// Get Key block 
        /// </summary>
        /// <returns></returns>
        public async Task<IResult> Get()
        {
            var Response = await Device.SendCommand(this.LoadKeyCommand);
            if (Device.GetResultCode() == ResultCode.Success)
            {
                // The label is taken from 20 characters at offset 32, trimmed, then cut to its
                // first 7 characters; a trimmed label shorter than 7 characters, or a response
                // shorter than 58 characters, makes Substring throw.
                Label = Response.Substring(32, 20).Trim().Substring(0, 7);
                KeyBlockData = Response;
                // The KCV is the 6 characters that follow the 20-character label field, at offset
                // 52.
                KCV = Response.Substring(32 + 20, 6);
                return new SuccessResult(Response);
            }
            return BasicResult.Failed;
        }

        /// <summary>
        /// No predefined values are offered for this key
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() =>
            {
                return (new string[] { }).AsEnumerable();
            });
        }

        /// <summary>
        /// Any value is accepted
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(() => { return true; });
        }

        /// <summary>
        /// Set the value for this key
        /// First - send MSCI command to the device
        ///         then send the MSCI response to UpdateDukpt to get RKL command 
        ///         then send the RKL response to Device to load the keys 
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public async Task<IResult> Set(string Value, object HSM)
        {
            try
            {
                // Command 19 starts MSCI; its response is the input the HSM needs to build the key
                // load command.
                var MSCICommand = await Device.SendCommand("19");
                if (string.IsNullOrWhiteSpace(MSCICommand))
                {
                    throw new InvalidOperationException("Cannot start MSCI");
                }
                return await UpdateDukpt(HSM, MSCICommand, Value) ? BasicResult.Success : BasicResult.Failed;
            }
            catch (Exception ex)
            {
                // Any exception from the device or the HSM is returned as a result, so callers
                // never see it thrown.
                return new BasicResult(ex);
            }
        }

        /// <summary>
        /// Asks the HSM for the key load command built from the MSCI response and sends it to the device
        /// Note: this method NEEDS HSM object
        /// </summary>
        /// <param name="MSCI"></param> 
        /// <param name="KSID"></param>
        /// <returns>
        /// true if the device accepted the key load</returns>
        protected async Task<bool> UpdateDukpt(object HSM, string MSCI, string KSID)
        {
            var hsm = HSM as IV5HSM;
            // The first 14 hex characters of the MSCI response, which is 7 bytes, are decoded as
            // ASCII to give the current KSID.
            var OldKSID = utils.HexToASCIIString(MSCI.Substring(0, 14));
            // The new KSID is the requested value, then the old KSID, then "000000". For example,
            // Value "AB" with old KSID "1234567" gives "AB1234567000000".
            var NewKSID = KSID + OldKSID + "000000";
            // A non-IV5HSM object makes hsm null, so this line throws; Set catches that and
            // returns it as a failed result.
            string Response = await hsm.UpdateDukpt(null, new string[] { MSCI, KSID, NewKSID });
            if (!string.IsNullOrWhiteSpace(Response))
            {
                // The HSM response is appended to the same base command used to read the key, and
                // success is judged from the device result code, not from the response text.
                await Device.SendCommand(LoadKeyCommand + Response);
                return Device.GetResultCode() == ResultCode.Success;
            }
            return false;            
        }
    }
}
