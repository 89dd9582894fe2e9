/*
 * Wraps one card-reader driver object behind the IDevice interface. It subscribes to the driver's
 * callbacks and turns them into DataArrived and ConnectionStateChanged events. It also creates
 * feature helper objects that each receive this device and are handed out by interface. Requests
 * are made synchronous by storing a fresh TaskCompletionSource in a shared field before each
 * request; the matching driver callback completes it, and the caller blocks on it with a timeout.
 * Open first runs device discovery (GetDeviceList, then SetDeviceName) before calling openDevice.
 * Reset sends a command, closes, waits and reopens while holding back connection events.
 */
using TelsaLio;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static TelsaLio.utils;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    /// The IDevice implementation for the V5 reader. Short commands get a length byte inserted
    /// after their first byte. Extended commands return a status/length/data frame, which
    /// SendExtCommand unpacks.
    /// </summary>
    public class V5Device : IDevice
    {
        /// <summary>
        /// Feature helpers, built in Init with this device as their owner. GetFunctionModel returns
        /// them by the interface the caller asks for.
        /// </summary>
        internal V5DeviceInfo _DeviceInfo;
        internal V5MSR _MSR;
        internal V5CAPK _CAPKAccess;
        internal V5EMVTags _EMVTagsAccess;
        internal V5EMVTransaction _Transaction;
        internal V5Configuration _Configuration;
        internal V5FirmwareUpdate _FirmwareUpdate;
        internal V5Script _Script;

        /// <summary>
        /// Reset sets this for its whole run so that the connection changes caused by its own close
        /// and reopen are not forwarded to ConnectionStateChanged. Reset's finally block clears it
        /// again.
        /// </summary>
        private bool willReopen;

        /// <summary>
        /// Maps the connection names accepted by Open and GetDeviceList to driver connection types.
        /// GetDeviceConnectionType returns its keys. ConnectionTypeFromString matches these keys
        /// without regard to case, so "usb" and "USB" both select USB.
        /// </summary>
        private static Dictionary<string, FENLAFEN.MTConnectionType> ConnectionTypes = new Dictionary<string, FENLAFEN.MTConnectionType>
        {
            { "USB", FENLAFEN.MTConnectionType.USB },
            { "Bluetooth LE EMV", FENLAFEN.MTConnectionType.DynaProLE },
            { "Bluetooth LE EMVT", FENLAFEN.MTConnectionType.EMVT_BLEHID },
            { "Serial", FENLAFEN.MTConnectionType.Serial },
        };

        /// <summary>
        /// Raises when Device Received Data
        /// </summary>
        public event EventHandler<IData> DataArrived;

        /// <summary>
        /// Rasies when Connection State Changed
        /// </summary>
        public event EventHandler<bool> ConnectionStateChanged;

        /// <summary>
        /// Raises when Device Displays a String
        /// </summary>
        public event EventHandler<string> RequestDisplay;

        /// <summary>
        /// Raises when Device Requests a Selection
        /// </summary>
        public event EventHandler<ISelectionRequestData> RequestSelect;

        /// <summary>
        /// Asks the driver on every read rather than caching a flag, so the value follows the
        /// driver's own connection state.
        /// </summary>
        public bool Opened
        {
            get
            {
                return scra.isDeviceConnected();
            }
        }

        /// <summary>
        /// Device Name of a Device
        /// </summary>
        public string ProductName
        {
            get
            {
                return "V5";
            }
        }

        public string DeviceURI { get; set; }

        protected int ResultCode { get; set; }

        /// <summary>
        /// Sends short command "15" through the blocking path and returns the response data after
        /// the first two bytes. It blocks the calling thread for up to CommandDelayTime
        /// milliseconds and throws TimeoutException when no response arrives.
        /// </summary>
        protected string GetSecurityLevel()
        {
            return SendCommandSync("15");
        }
        
        /// <summary>
        /// Every read of this property sends a device command, so it can block and can throw
        /// TimeoutException.
        /// </summary>
        public string SecurityLevel
        {
            get
            {
                return GetSecurityLevel();
            }
        }

        /// <summary>
        /// SetDeviceName sets this to the discovered product id as four upper-case hex digits. When
        /// discovery finds nothing, it is set to the raw device name instead.
        /// </summary>
        public string ProductID { get; internal set; }

        /// <summary>
        /// Open records this so that Reset can reopen over the same connection type.
        /// </summary>
        internal string CurrentConnectionType { get; set; }

        /// <summary>
        /// A blank string selects USB. Otherwise the map is scanned for a key that matches without
        /// regard to case. An unknown name throws ResultException with InvalidParameter, which Open
        /// returns as its result.
        /// </summary>
        private static FENLAFEN.MTConnectionType ConnectionTypeFromString(string ConnectionTypeString)
        {
            if (string.IsNullOrWhiteSpace(ConnectionTypeString))
            {
                return FENLAFEN.MTConnectionType.USB;
            }
            foreach (var ConnectionType in ConnectionTypes)
            {
                if (string.Compare(ConnectionType.Key, ConnectionTypeString, true) == 0)
                {
                    return ConnectionType.Value;
                }
            }
            throw new ResultException(Core.Models.ResultCode.InvalidParameter, "Invalid Connection Type for V5", ConnectionTypeString);
        }


        /// <summary>
        /// The driver instance whose events Init subscribes to. The copy constructor takes over the
        /// other device's instance instead of making a new one.
        /// </summary>
        private MTSCRANET.MTSCRA scra = new MTSCRANET.MTSCRA();

        /// <summary>
        /// Each completion source is replaced just before its request is issued, and the matching
        /// driver callback completes it with TrySetResult. A second callback after completion is
        /// therefore ignored, and a response that arrives before the replacement is lost for the
        /// new request.
        /// </summary>
        protected TaskCompletionSource<String> DeviceResponseCompleted = new TaskCompletionSource<String>();

        protected TaskCompletionSource<String> DeviceExtendedResponseCompleted = new TaskCompletionSource<string>();

        /// <summary>
        /// Replaced by GetDeviceList before each discovery request and completed by
        /// Scra_OnDeviceList.
        /// </summary>
        protected TaskCompletionSource<List<FENLAFEN.MTDeviceInformation>> RequestDeviceListCompleted = new TaskCompletionSource<List<FENLAFEN.MTDeviceInformation>>();

        /// <summary>
        /// Replaced by Open before openDevice. A Connected state sets it to true and a Disconnected
        /// state sets it to false.
        /// </summary>
        protected TaskCompletionSource<bool> OpenDeviceCompleted = new TaskCompletionSource<bool>();

        /// <summary>
        /// Holds only the latest discovery result. Scra_OnDeviceList clears the map before storing,
        /// so it has at most one entry, and SetDeviceName reads that entry with First().
        /// </summary>
        internal Dictionary<FENLAFEN.MTConnectionType, List<FENLAFEN.MTDeviceInformation>> DevicesInfo = new Dictionary<FENLAFEN.MTConnectionType, List<FENLAFEN.MTDeviceInformation>>();

        private ActionQueue<String> commandQueue = new ActionQueue<String>();

        /// <summary>
        /// Cache for GetUIKeyInfo. A blank value makes the next call query the device again.
        /// </summary>
        private string _UIKeyInfo = "";

        /// <summary>
        /// Milliseconds Reset waits after closing before it checks that the device is closed.
        /// </summary>
        public int ResetDelayTime { get; set; }

        /// <summary>
        /// Milliseconds each short or extended command waits for its response before throwing
        /// TimeoutException.
        /// </summary>
        public int CommandDelayTime { get; set; }

        /// <summary>
        /// Creates a device with its own driver instance and default delays of 5000 ms.
        /// </summary>
        public V5Device()
        {
            ResetDelayTime = 5000;
            CommandDelayTime = 5000;
            Init();
        }

        /// <summary>
        /// Takes over the other device's driver. This instance subscribes before the other
        /// unsubscribes, so the driver never loses its handlers during the handover. The other
        /// device keeps its helper objects and completion sources, while this one gets fresh ones.
        /// </summary>
        public V5Device(V5Device Dev)
        {
            ResetDelayTime = 5000;
            CommandDelayTime = 5000;
            this.scra = Dev.scra;
            Init();
            Dev.Deinit();
        }

        /// <summary>
        /// Waits one second, then reads the security level with a blocking command and logs it. A
        /// missing response throws TimeoutException out of this task.
        /// </summary>
        protected virtual async Task AfterDeviceConnected()
        {
            await Task.Delay(1000);
            var SLString = this.GetSecurityLevel();
            Logger.Default.Log(TelsaLio.LoggerFlags.Debug, "V5 SL=" + SLString);
        }

        /// <summary>
        /// Unsubscribes this instance's handlers from the driver when it is collected.
        /// </summary>
        ~V5Device()
        {
            Deinit();
        }

        /// <summary>
        /// Subscribes all driver handlers first and then builds the helpers. The handler list must
        /// stay identical to the one in Deinit, or a handler would stay attached to the driver.
        /// </summary>
        protected void Init()
        {
            scra.OnDeviceList += Scra_OnDeviceList;
            scra.OnDeviceConnectionStateChanged += Scra_OnDeviceConnectionStateChanged;
            scra.OnCardDataState += Scra_OnCardDataState;
            scra.OnDataReceived += Scra_OnDataReceived;
            scra.OnDeviceResponse += Scra_OnDeviceResponse;
            scra.OnDeviceExtendedResponse += Scra_OnDeviceExtendedResponse;
            scra.OnARQCReceived += Scra_OnARQCReceived;
            scra.OnTransactionResult += Scra_OnTransactionResult;
            scra.OnDisplayMessageRequest += Scra_OnDisplayMessageRequest;
            scra.OnUserSelectionRequest += Scra_OnUserSelectionRequest;

            _Script = new V5Script(this);
            _DeviceInfo = new V5DeviceInfo(this);
            _MSR = new V5MSR(this);
            _CAPKAccess = new V5CAPK(this);
            _EMVTagsAccess = new V5EMVTags(this);
            _Transaction = new V5EMVTransaction(this);
            _Configuration = new V5Configuration(this);
            _FirmwareUpdate = new V5FirmwareUpdate(this);
        }

        /// <summary>
        /// These string-based variants convert a hex string to bytes and forward it to the matching
        /// byte-array handler below.
        /// </summary>
        private void Scra_onTransactionResult(string extendedResponse)
        {
            Scra_OnTransactionResult(this, HexStringToByteArray(extendedResponse));
        }
        private void Scra_onUserSelectionRequest(string extendedResponse)
        {
            Scra_OnUserSelectionRequest(this, HexStringToByteArray(extendedResponse));
        }
        private void Scra_onARQCReceived(string extendedResponse)
        {
            Scra_OnARQCReceived(this, HexStringToByteArray(extendedResponse));
        }
        private void Scra_onDisplayMessageRequest(string extendedResponse)
        {
            Scra_OnDisplayMessageRequest(this, HexStringToByteArray(extendedResponse));
        }
        /// <summary>
        /// Removes exactly the handlers Init added.
        /// </summary>
        protected void Deinit()
        {
            scra.OnDeviceList -= Scra_OnDeviceList;
            scra.OnDeviceConnectionStateChanged -= Scra_OnDeviceConnectionStateChanged;
            scra.OnCardDataState -= Scra_OnCardDataState;
            scra.OnDataReceived -= Scra_OnDataReceived;
            scra.OnDeviceResponse -= Scra_OnDeviceResponse;
            scra.OnDeviceExtendedResponse -= Scra_OnDeviceExtendedResponse;
            scra.OnARQCReceived -= Scra_OnARQCReceived;
            scra.OnTransactionResult -= Scra_OnTransactionResult;
            scra.OnDisplayMessageRequest -= Scra_OnDisplayMessageRequest;
            scra.OnUserSelectionRequest -= Scra_OnUserSelectionRequest;
        }

        /// <summary>
        /// Stores the list under its connection type, then completes GetDeviceList's pending wait.
        /// The null-conditional skips completion when no source is set.
        /// </summary>
        private void Scra_OnDeviceList(object sender, FENLAFEN.MTConnectionType connectionType, List<FENLAFEN.MTDeviceInformation> deviceList)
        {
            DevicesInfo.Clear();
            DevicesInfo[connectionType] = deviceList;
            RequestDeviceListCompleted?.TrySetResult(deviceList);
        }
        /// <summary>
        /// This handler and the three below convert the driver's bytes to hex, log them, and raise
        /// DataArrived. Each tags its data with a type name ("Select", "Display", "Batch", "ARQC")
        /// so subscribers can tell the data apart.
        /// </summary>
        private void Scra_OnUserSelectionRequest(object sender, byte[] data)
        {
            string DataString = ByteArrayToHexString(data);
            Logger.Default.Log(LoggerFlags.InOut, "Scra_onUserSelectionRequest : " + DataString);
            DataArrived?.Invoke(this, new HexData(DataString, "Select"));
        }
        private void Scra_OnDisplayMessageRequest(object sender, byte[] data)
        {
            string DataString = ByteArrayToHexString(data);
            Logger.Default.Log(LoggerFlags.InOut, "Scra_onDisplayMessageRequest : " + DataString);
            DataArrived?.Invoke(this, new HexData(DataString, "Display"));
        }
        private void Scra_OnTransactionResult(object sender, byte[] data)
        {
            string DataString = ByteArrayToHexString(data);
            Logger.Default.Log(LoggerFlags.InOut, "Scra_onTransactionResult : " + DataString);
            DataArrived?.Invoke(this, new HexData(DataString, "Batch"));
        }
        private void Scra_OnARQCReceived(object sender, byte[] data)
        {
            string DataString = ByteArrayToHexString(data);
            Logger.Default.Log(LoggerFlags.InOut, "Scra_onARQCReceived : " + DataString);
            DataArrived?.Invoke(this, new HexData(DataString, "ARQC"));
        }

        /// <summary>
        /// Completes the pending SendExtendedCommand first and then raises DataArrived on the
        /// driver's callback thread, tagged "EXTENDED".
        /// </summary>
        private void Scra_OnDeviceExtendedResponse(object sender, String data)
        {
            Logger.Default.Log(LoggerFlags.InOut, "Scra_onDeviceExtendedResponse : " + data);
            DeviceExtendedResponseCompleted.TrySetResult(data);
            DataArrived?.Invoke(this, new HexData(data, "EXTENDED"));

        }

        /// <summary>
        /// Unblocks the waiting SendCommand first. DataArrived is then raised on the thread pool,
        /// so a subscriber's handler does not run on the driver's callback thread.
        /// </summary>
        private void Scra_OnDeviceResponse(object sender, string data)
        {
            Logger.Default.Log(LoggerFlags.InOut, "Scra_OnDeviceResponse : " + data);
            DeviceResponseCompleted.TrySetResult(data);
            Task.Run(() => DataArrived?.Invoke(this, new HexData(data, "HEX")));
        }

        /// <summary>
        /// Only the completion state produces an event; every other card data state is ignored.
        /// </summary>
        private void Scra_OnCardDataState(object sender, FENLAFEN.MTCardDataState state)
        {
            if (state == FENLAFEN.MTCardDataState.CardDataStatusComplete)
            {
                var rawString = Newtonsoft.Json.JsonConvert.SerializeObject("");

                DataArrived?.Invoke(this, new StringData(rawString, "MSR"));
            }
        }

        /// <summary>
        /// Forwards the driver's card data object to subscribers wrapped in V5MSRData.
        /// </summary>
        private void Scra_OnDataReceived(object sender, FENLAFEN.IMTCardData cardData)
        {
            DataArrived?.Invoke(this, new V5MSRData(cardData));
        }

        private async void Scra_OnDeviceConnectionStateChanged(object sender, FENLAFEN.MTConnectionState state)
        {

            if (state == FENLAFEN.MTConnectionState.Connected)
            {
                // This completes the open request whether or not the change came from Open. Open
                // makes a fresh source for each request, so it waits for its own result.
                OpenDeviceCompleted?.TrySetResult(true);
                // During Reset the event is held back; Reset reports a failed reopen itself.
                if (!willReopen)
                {
                    ConnectionStateChanged?.Invoke(this, true);
                }
            }
            else if (state == FENLAFEN.MTConnectionState.Disconnected)
            {
                // Completing with false lets a pending Open return Failed at once instead of
                // waiting out its 30-second timeout.
                OpenDeviceCompleted?.TrySetResult(false);
                if (!willReopen)
                {
                    ConnectionStateChanged?.Invoke(this, false);
                }
            }
        }

        /// <summary>
        /// Calls closeDevice only while connected. The returned task yields true unless closeDevice
        /// throws, and the state change itself arrives later through the driver's callback.
        /// </summary>
        public Task<bool> Close()
        {
            if (this.Opened)
            {
                scra.closeDevice();
            }
            return Task.Run(() =>
            {
                return true;
            });
        }

        public virtual Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return Task.Run(() =>
            {
                return ConnectionTypes.Keys.AsEnumerable();
            });
        }

        /// <summary>
        /// A blank type means USB. Discovery waits at most 5000 ms; on a timeout or any exception,
        /// including an unknown connection type, the result is an empty list rather than an error.
        /// </summary>
        public virtual Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "")
        {
            if (string.IsNullOrWhiteSpace(ConnectionType))
            {
                ConnectionType = "USB";
            }

            return Task.Run(() =>
            {
                List<string> DeviceList = new List<string>();
                try
                {

                    // A fresh source is needed so that the list from an earlier request is not
                    // returned again.
                    RequestDeviceListCompleted = new TaskCompletionSource<List<FENLAFEN.MTDeviceInformation>>();
                    scra.setConnectionType(ConnectionTypeFromString(ConnectionType));
                    scra.requestDeviceList(ConnectionTypeFromString(ConnectionType));
                    if (RequestDeviceListCompleted.Task.Wait(5000))
                    {
                        var res = RequestDeviceListCompleted.Task.Result;
                        DeviceList.AddRange(res.Select(x => x.Name));
                    }
                }
                catch
                {

                }

                return DeviceList.AsEnumerable();
            });
        }

        /// <summary>
        /// Each check passes when the requested type is the interface itself or a type that
        /// interface can be assigned to. The first match in this order wins. For example,
        /// typeof(object) matches the IDeviceInfo check and returns _DeviceInfo. An unmatched type
        /// returns null.
        /// </summary>
        public virtual object GetFunctionModel(Type FunctionType)
        {
            if (FunctionType.IsAssignableFrom(typeof(IDeviceInfo)))
            {
                return _DeviceInfo;
            }
            if (FunctionType.IsAssignableFrom(typeof(IMSR)))
            {
                return _MSR;
            }
            if (FunctionType.IsAssignableFrom(typeof(ICAPKAccess)))
            {
                return _CAPKAccess;
            }
            if (FunctionType.IsAssignableFrom(typeof(IEMVTagsAccess)))
            {
                return _EMVTagsAccess;
            }
            if (FunctionType.IsAssignableFrom(typeof(ITransaction)))
            {
                return _Transaction;
            }
            if (FunctionType.IsAssignableFrom(typeof(IDeviceConfiguration)))
            {
                return _Configuration;
            }
            if (FunctionType.IsAssignableFrom(typeof(IFirmwareUpdate)))
            {
                return _FirmwareUpdate;
            }
            if (FunctionType.IsAssignableFrom(typeof(IScript)))
            {
                return _Script;
            }
            return null;
        }

        /// <summary>
        /// Runs discovery and then points the driver at one device. A blank name picks the first
        /// discovered device. A given name must equal a discovered Name exactly, or First throws
        /// InvalidOperationException, which Open reports as Unknown. With no devices found, the
        /// name is used directly as address, id and ProductID. The method returns true whenever it
        /// does not throw.
        /// </summary>
        internal async Task<bool> SetDeviceName(string ConnectionType, string DeviceName)
        {
            var DeviceList = await GetDeviceList(ConnectionType);

            if (string.IsNullOrWhiteSpace(DeviceName) && DeviceList.Count() > 0)
            {
                var FirstConnection = DevicesInfo.First();
                var FirstDevice = FirstConnection.Value.First();
                scra.setConnectionType(FirstConnection.Key);
                scra.setAddress(FirstDevice.Address);
                scra.setDeviceID(FirstDevice.Id);

                // "X4" pads to four hex digits; for example, product id 0x2A becomes "002A".
                this.ProductID = FirstDevice.ProductId.ToString("X4").ToUpper();
            }
            else if (DeviceList.Count() > 0)
            {
                var FirstConnection = DevicesInfo.First();
                var Device = FirstConnection.Value.First(x => x.Name == DeviceName);
                scra.setConnectionType(FirstConnection.Key);
                scra.setAddress(Device.Address);
                scra.setDeviceID(Device.Id);
                this.ProductID = Device.ProductId.ToString("X4").ToUpper();
            }
            else
            {
                scra.setConnectionType(ConnectionTypeFromString(ConnectionType));
                scra.setAddress(DeviceName);
                scra.setDeviceID(DeviceName);
                this.ProductID = DeviceName;
            }
            return true;
        }


        /// <summary>
        /// Open V5 Device
        /// </summary>
        /// <returns></returns>
        public async Task<IResult> Open(string ConnectionType, string DeviceName)
        {
            // Open's result comes from three checks: true from the connection callback gives
            // Success, false gives Failed, and no callback within 30 seconds gives DeviceTimeout.
            // A ResultException, such as an invalid connection type, is returned as its own
            // result, and any other exception becomes Unknown.
            try
            {
                CurrentConnectionType = ConnectionType;
                if (await SetDeviceName(ConnectionType, DeviceName))
                {
                    // The source is replaced before openDevice, so a completed result from an
                    // earlier connection cannot be mistaken for this one.
                    OpenDeviceCompleted = new TaskCompletionSource<bool>();
                    scra.openDevice();
                    // Wait blocks the calling thread here; the async method does not yield while
                    // it waits.
                    if (OpenDeviceCompleted.Task.Wait(30000))
                    {
                        if (OpenDeviceCompleted.Task.Result)
                        {
                            return BasicResult.Success;
                        }
                        else
                        {
                            return BasicResult.Failed;
                        }
                    }
                    else
                    {
                        return new BasicResult(Core.Models.ResultCode.DeviceTimeout, "Timeout in open device.", null);
                    }
                }
                else
                {
                    return BasicResult.Failed;
                }
            }
            catch (ResultException ex)
            {
                return ex.Result;
            }
            catch (Exception ex)
            {
                return new BasicResult(Core.Models.ResultCode.Unknown, ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends "0200" and continues only when the result code is 0; otherwise it returns false
        /// without closing. After closing it waits ResetDelayTime and requires the device to report
        /// closed. When Reopen is set, it reopens the first discovered device on the saved
        /// connection type. Any exception gives false.
        /// </summary>
        public async Task<bool> Reset(bool Reopen = true)
        {
            try
            {
                this.willReopen = Reopen;
                await this.SendCommand("0200");
                var res = this.GetResultCode() == 0;
                if (res)
                {
                    await this.Close();
                    await Task.Delay(ResetDelayTime);
                    res = !this.Opened;
                    if (res && Reopen)
                    {
                        res = (await Open(CurrentConnectionType, "")).ResultCode == Core.Models.ResultCode.Success;
                    }
                    if (!res)
                    {
                        // Raised directly because willReopen is still set and has held back the
                        // callback's own event.
                        ConnectionStateChanged?.Invoke(this, false);
                    }
                }
                return res;
            }
            catch
            {
            }
            finally
            {

                this.willReopen = false;
            }
            return false;
        }

        /// <summary>
        /// Inserts a length byte after the first byte that counts the bytes after it. For example,
        /// "0200" becomes 02 01 00. Of the response, the first byte becomes ResultCode and the
        /// first four hex characters are dropped, so "00021234" gives code 0 and "1234". The count
        /// is cast to a byte, so 257 trailing bytes wrap to 1. No await happens, so the caller is
        /// blocked until the response or the timeout.
        /// </summary>
        public async Task<string> SendCommand(string Command)
        {
            DeviceResponseCompleted = new TaskCompletionSource<String>();
            Logger.Default.Log(LoggerFlags.RequestResponse, "V5Device - SendCommand(" + Command + ")");

            List<byte> CMDList = HexStringToByteArray(Command).ToList();
            CMDList.Insert(1, (byte)(CMDList.Count - 1));
            var SendDataString = ByteArrayToHexString(CMDList.ToArray());

            scra.sendCommandToDevice(SendDataString);
            if (DeviceResponseCompleted.Task.Wait(CommandDelayTime))
            {
                var res = DeviceResponseCompleted.Task.Result;

                Logger.Default.Log(LoggerFlags.RequestResponse, "V5Device - SendCommand(" + Command + ") --> " + res);

                this.ResultCode = int.Parse(res.Substring(0, 2), NumberStyles.HexNumber);

                return res.Substring(4);
            }

            throw new TimeoutException($"Timeout in V5.SendCommand({Command})");
        }

        /// <summary>
        /// For commands that already carry a length byte: removes hex characters 2–3 so that
        /// SendCommandSync can insert a freshly computed one. For example, "0102AABB" becomes
        /// "01AABB" and is sent as 01 02 AA BB.
        /// </summary>
        public string SendCommandWithLengthSync(String Command)
        {
            return SendCommandSync(Command.Remove(2,2));
        }

        /// <summary>
        /// Same framing and parsing as SendCommand(string), with a plain string return. Both share
        /// DeviceResponseCompleted and ResultCode.
        /// </summary>
        public string SendCommandSync(String Command)
        {
            DeviceResponseCompleted = new TaskCompletionSource<String>();
            Logger.Default.Log(LoggerFlags.RequestResponse, "V5Device - SendCommandSync(" + Command + ")");

            List<byte> CMDList = HexStringToByteArray(Command).ToList();

            CMDList.Insert(1, (byte)(CMDList.Count - 1));
            var SendDataString = ByteArrayToHexString(CMDList.ToArray());

            scra.sendCommandToDevice(SendDataString);
            if (DeviceResponseCompleted.Task.Wait(CommandDelayTime))
            {
                var res = DeviceResponseCompleted.Task.Result;
                Logger.Default.Log(LoggerFlags.RequestResponse, "V5Device - SendCommandSync(" + Command + ") --> " + res);

                this.ResultCode = int.Parse(res.Substring(0, 2), NumberStyles.HexNumber);

                return res.Substring(4);
            }
            throw new TimeoutException($"V5.SendCommandSync({Command})");
        }

        /// <summary>
        /// Returns the code left by the most recent command of either kind: two hex digits for
        /// short commands and four for extended ones.
        /// </summary>
        public int GetResultCode()
        {
            return this.ResultCode;
        }

        /// <summary>
        /// Unpacks the frame returned by SendExtendedCommand: a big-endian 16-bit status, a
        /// big-endian 16-bit length, then the data. "0000000212AB" gives success with "12AB".
        /// "0102000155" gives a failure with SubErrorCode 258 and data "55". Bytes past the
        /// declared length are ignored. Frames under four bytes or shorter than the declared length
        /// fail.
        /// </summary>
        internal async Task<IResult> SendExtCommand(string ExtendedCommand)
        {
            try
            {
                var res = await this.SendExtendedCommand(ExtendedCommand);
                if (string.IsNullOrWhiteSpace(res))
                {
                    return new FailedResult("Empty response", res);
                }
                var response = utils.HexStringToByteArray(res);
                if (response.Length < 4)
                {
                    return new FailedResult("Error format", res);
                }
                var RespStatus = response[0] * 256 + response[1];
                var RespDataLen = response[2] * 256 + response[3];
                if (response.Length < RespDataLen + 4)
                {
                    return new FailedResult("Data missing", res);
                }
                if (RespStatus == 0)
                {
                    return new SuccessResult(utils.ByteArrayToHexString(response.Skip(4).Take(RespDataLen).ToArray()));
                }
                return new FailedResult(
                    utils.ByteArrayToHexString(response.Skip(4).Take(RespDataLen).ToArray()))
                { SubErrorCode = (uint)RespStatus };

            }
            catch (TimeoutException ex)
            {
                return new BasicResult(Core.Models.ResultCode.DeviceTimeout, ex.Message, ex);
            }
            catch (ResultException ex)
            {
                return ex.Result;
            }
            catch (Exception ex)
            {
                return new BasicResult(ex);
            }
        }

        /// <summary>
        /// A nonzero driver return code throws before any wait. The first four hex characters of
        /// the response become ResultCode, and the whole response, header included, is returned for
        /// SendExtCommand to unpack.
        /// </summary>
        public async Task<string> SendExtendedCommand(string ExtendedCommand)
        {
            DeviceExtendedResponseCompleted = new TaskCompletionSource<string>();
            Logger.Default.Log(LoggerFlags.RequestResponse, $"V5Device - SendExtendedCommand({ExtendedCommand})");

            int ret = this.scra.sendExtendedCommand(ExtendedCommand);
            Logger.Default.Log(LoggerFlags.RequestResponse, $"V5Device - SendExtendedCommand({ExtendedCommand}) --> Return Code - {ret}");
            if (ret != 0)
            {
                throw new InvalidOperationException($"V5Device - SendExtendedCommand({ExtendedCommand}) --> Return Code - {ret}");
            }

            if (DeviceExtendedResponseCompleted.Task.Wait(CommandDelayTime))
            {
                var res = DeviceExtendedResponseCompleted.Task.Result;
                this.ResultCode = int.Parse(res.Substring(0, 4), System.Globalization.NumberStyles.HexNumber);

                return res;
            }

            throw new TimeoutException($"Timeout on extended command {ExtendedCommand}");

        }

        /// <summary>
        /// StringData, and HexData typed "HEX" or "COMMAND", go through the short-command path,
        /// where a nonzero result code becomes a FailedResult carrying that code. HexData typed
        /// "EXTENDEDCOMMAND" goes through SendExtCommand. Anything else throws here; this method
        /// does not catch it.
        /// </summary>
        public virtual async Task<IResult> SendCommand(IData Command)
        {
            if (Command is StringData)
            {
                var res = await this.SendCommand(Command.Value);
                var ResultCode = this.GetResultCode();
                if (ResultCode != 0)
                {
                    return new FailedResult((uint)ResultCode, "ERROR in V5.SendCommand", res);
                }
                return new SuccessResult(new HexData(res, "HEX"));
            }
            if (Command is HexData)
            {
                if (Command.Type == "HEX" || Command.Type == "COMMAND")
                {
                    var res = await this.SendCommand(Command.Value);
                    var ResultCode = this.GetResultCode();
                    if (ResultCode != 0)
                    {
                        return new FailedResult((uint)ResultCode, "ERROR in V5.SendCommand", res);
                    }
                    return new SuccessResult(new HexData(res, "HEX"));
                }
                if (Command.Type == "HEX" || Command.Type == "EXTENDEDCOMMAND")
                {
                    return await SendExtCommand(Command.Value);
                }
            }
            throw new InvalidOperationException("Invalid Data to Send!");
        }

        /// <summary>
        /// Builds a MAC over a command through the supplied HSM and sends the command with the MAC
        /// appended. Every exception, including the "Invalid Data to Send!" throw for other inputs,
        /// is turned into a returned result.
        /// </summary>
        public virtual async Task<IResult> SendSecureCommand(IData Command, object HSM = null)
        {
            try
            {
                if (Command is HexData)
                {
                    

                    if (Command.Type == "MAC")
                    {
                        if (HSM is IV5HSM)
                        {
                            //* Support MSR command only. 
                            var Hsm = HSM as IV5HSM;

                            var KSNData = await this._DeviceInfo.GetInfo("DUKPTKSN");
                            // A key serial number beginning with seven zeros is rejected before
                            // the HSM is called.
                            if (KSNData.Value.StartsWith("0000000"))
                            {
                                throw new InvalidOperationException("Need Inject Dukpt Key First!");
                            }
                            var HSMKSN = KSNData.Value.Substring(0, 7);
                            var HWKSN = KSNData.Value;
                            var Cmd = Command.Value.Substring(2);
                            // Rebuilds the command with a length byte of 4 plus the data bytes.
                            // For example, "1A0102" becomes "1A060102". That length byte is
                            // removed again before sending, because SendCommand inserts its own.
                            var CmdBeforeMac = Command.Value.Substring(0, 2) + ((4 + Cmd.Length / 2).ToString("X2")) + Cmd;
                            var MACString = await Hsm.MACRdrMsg(null, HSMKSN, HWKSN, CmdBeforeMac);

                            return await this.SendCommand(new HexData(CmdBeforeMac.Remove(2, 2) + MACString, "HEX"));

                        }
                        else
                        {
                            throw new InvalidOperationException("Invalid HSM");
                        }
                    }
                    else if (Command.Type == "MSCK")
                    {
                        // There is no type check on this branch: a non-IV5HSM object leaves Hsm
                        // null, and the resulting exception is returned as a BasicResult.
                        var Hsm = HSM as IV5HSM;

                        var SLRes = await this.SendCommand("19");
                        // Takes hex characters 32–51 of the "19" response, converts them to ASCII
                        // and trims them. The response must be at least 52 characters long or
                        // Substring throws.
                        var DSNString = HexToASCIIString(SLRes.Substring(32, 20)).Trim();

                        string Cmd = "0000000000000000";
                        // Values shorter than two characters, and the exact value "91", keep the
                        // sixteen-zero default. Other values are rebuilt with a length byte of 4
                        // plus the data bytes, as in the MAC branch.
                        if (Command.Value.Length >= 2 && Command.Value != "91")
                        {
                            var CMD = Command.Value.Substring(0, 2);
                            var data = Command.Value.Substring(2);
                            Cmd = CMD + ((data.Length / 2 + 4).ToString("X2")) + data;
                        }
                        var MACString = await Hsm.MACKeyLoad(null, DSNString, SLRes, Cmd);

                        return await this.SendCommand(new HexData(Command.Value+MACString, "HEX"));


                    }
                }
                throw new InvalidOperationException("Invalid Data to Send!");
            }
            catch (ResultException ex)
            {
                return ex.Result;
            }
            catch (Exception ex)
            {
                return new BasicResult(ex);
            }
        }

        /// <summary>
        /// Fetches the "UIKey" info once and caches it. On failure the cache is reset to blank, so
        /// the next call queries the device again, and the blank value is returned.
        /// </summary>
        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_UIKeyInfo))
                {
                    this._UIKeyInfo = (await new V5DeviceInfo(this).GetInfo("UIKey")).Value;

                }

            }
            catch
            {
                this._UIKeyInfo = "";
            }
            return _UIKeyInfo;
        }
        /// <summary>
        /// Returns the first 32 hex characters of the cached info. A blank or shorter value makes
        /// Substring throw.
        /// </summary>
        public virtual async Task<string> GetDSN()
        {
            var UIKeyInfo = (await this.GetUIKeyInfo());
            return UIKeyInfo.Substring(0, 32);
        }
        /// <summary>
        /// Returns hex characters 32–51 (ten bytes) of the cached info, which is then used as the
        /// key serial number.
        /// </summary>
        protected async Task<string> GetUIKKSN()
        {
            var UIKeyInfo = (await this.GetUIKeyInfo());
            return UIKeyInfo.Substring(32, 20);
        }
        /// <summary>
        /// Needs at least ten bytes. It sets byte 9 to 01 and byte 8 to 00, and keeps only the top
        /// three bits of byte 7. For example, bytes 3F 12 34 at positions 7–9 become 20 00 01.
        /// </summary>
        protected string KSN2InitialKSN(string KSN)
        {
            byte[] KsnBytes = HexStringToByteArray(KSN);
            KsnBytes[9] = 0x01;
            KsnBytes[8] = 0x00;
            KsnBytes[7] &= 0xE0;
            return ByteArrayToHexString(KsnBytes);
        }
        /// <summary>
        /// Requires an IHSM; anything else throws InvalidProgramException. The data is zero-padded
        /// on the right to a multiple of 16 hex characters. For example, 20 characters grow to
        /// (20+15)/16*16 = 32, while an exact multiple is left unchanged. Only the first eight hex
        /// characters of the HSM's MAC are returned.
        /// </summary>
        public virtual async Task<string> CBCMAC(string Data, object HSM)
        {
            if (HSM is IHSM)
            {
                var Hsm = HSM as IHSM;

                var DSN = await this.GetDSN();
                var ksn = await this.GetUIKKSN();
                var HSMKSN = ksn.Substring(0, 7);
                var InitialKSN = this.KSN2InitialKSN(ksn);
                var Identifier = "01";
                var DataLen = (Data.Length + 15) / 16 * 16;
                Data = Data.PadRight(DataLen, '0');
                var MAC = await Hsm.CBCMAC(null, HSMKSN, Identifier, InitialKSN, Data);
                return MAC.Substring(0, 8);

            }
            throw new InvalidProgramException("Unsupport HSM!");
        }
    }

}
