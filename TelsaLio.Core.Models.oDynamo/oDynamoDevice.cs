/*
 * Wraps an MTDevice reader as an IDevice: commands go out as hex TLV strings, and replies come
 * back through the OnDeviceDataString callback. Each incoming string is handed to onDataQueue and
 * given a message id built from tags C0, C1 and C2. It is then passed to the registered handlers
 * and to any task waiting on that id, and finally raised raw through DataArrived. SendCommand
 * registers a waiter keyed 02 + C1 + C2 before sending, so the reply completes the task it
 * returns. GetDeviceList must run before Open, because Open looks the device up in the list the
 * callback last stored, then waits up to five seconds for the connection callback.
 */
using TelsaLio;
using MTCMS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using CrypteraPinPad;

namespace TelsaLio.Core.Models.oDynamo
{
    /// <summary>
    /// GetFunctionModel passes this instance to each object it builds, so those objects send
    /// through the same command queue and waiter list.
    /// </summary>
    public class oDynamoDevice : IDevice
    {
        /// <summary>
        /// Raised with the raw message as HexData for every incoming string, and also by the
        /// handlers for ids 030411 and 020412.
        /// </summary>
        public event EventHandler<IData> DataArrived;
        private MTDevice Device = new MTDevice();
        /// <summary>
        /// A handler receives the parsed C3 result code and the C4 value, or the E0 value when C4
        /// is blank.
        /// </summary>
        protected delegate void IncommingMessageHandler(int C3, string C4orE0);
        /// <summary>
        /// Handlers stay registered for the object's lifetime, and several may share an id; every
        /// handler whose id matches runs for each message.
        /// </summary>
        protected List<KeyValuePair<string, IncommingMessageHandler>> IncommingMessageHandlerList = new List<KeyValuePair<string, IncommingMessageHandler>>();
        /// <summary>
        /// Holds the C3 result code, read as hex, of the most recently received message; every
        /// message overwrites it, unsolicited ones included.
        /// </summary>
        private int m_ResultCode;
        /// <summary>
        /// Stored by Open so that Reset can reopen the same device.
        /// </summary>
        internal string CurrentConnectionType { get; set; }
        internal string CurrentDeviceName { get; set; }

        protected void RegisterIncommingMessageHandler(string messageId, IncommingMessageHandler handler)
        {
            IncommingMessageHandlerList.Add(new KeyValuePair<string, IncommingMessageHandler>(messageId, handler));
        }

        /// <summary>
        /// Registers a one-shot waiter. The next message whose id equals msgId, or matches it with
        /// 02 and 03 swapped, completes the task with the whole raw reply string. Register before
        /// sending so that a fast reply is not missed.
        /// </summary>
        public Task<string> registerIncommingMessage(string msgId)
        {
            var t = new TaskCompletionSource<string>();
            lock (lockobject) identifiedTasks.Add(new KeyValuePair<string, TaskCompletionSource<string>>(msgId, t));
            return t.Task;
        }

        /// <summary>
        /// Removes the waiter that owns this task and leaves the task incomplete; removing a task
        /// that is already gone does nothing.
        /// </summary>
        public void cancelIncommingMessageTask(Task<string> task)
        {
            lock (lockobject) identifiedTasks.RemoveAll(x => x.Value.Task == task);
        }

        /// <summary>
        /// GetDeviceList replaces this before each request, so Device_OnDeviceList completes the
        /// fresh one.
        /// </summary>
        private TaskCompletionSource<string[]> deviceArrivedTask = new TaskCompletionSource<string[]>();
        private List<MTDeviceInformation> deviceList = new List<MTDeviceInformation>();
        /// <summary>
        /// Open replaces this before calling openDevice; it completes with true on connect and
        /// false on disconnect.
        /// </summary>
        private TaskCompletionSource<bool> deviceConnectionStateChangedTask = new TaskCompletionSource<bool>();

        private TaskCompletionSource<bool> deviceDisconnectionStateChangedTask = new TaskCompletionSource<bool>();

        private void SendBackData(IData Data)
        {
            DataArrived?.Invoke(this, Data);
        }

        /// <summary>
        /// Handler for id 030411: forwards the message value as HexData labelled MSR.
        /// </summary>
        private void Msg030411(int C3, string C4orE0)
        {
            SendBackData(new HexData(C4orE0, "MSR"));
        }

        /// <summary>
        /// Handler for id 020412: forwards the message value as TLVData labelled MSR.
        /// </summary>
        private void Msg020412(int C3, string C4orE0)
        {
            SendBackData(new TLVData(C4orE0, "MSR"));
        }

        /// <summary>
        /// Wires the three MTDevice callbacks and the two built-in message handlers; nothing is
        /// opened until Open.
        /// </summary>
        public oDynamoDevice()
        {
            Device.OnDeviceList += Device_OnDeviceList;
            Device.OnDeviceConnectionStateChanged += Device_OnDeviceConnectionStateChanged;
            Device.OnDeviceDataString += Device_OnDeviceDataString;

            RegisterIncommingMessageHandler("030411", Msg030411);
            RegisterIncommingMessageHandler("020412", Msg020412);
        }

        public bool Opened => Device.isDeviceConnected();

        public event EventHandler<bool> ConnectionStateChanged;
        public event EventHandler<string> RequestDisplay;
        public event EventHandler<ISelectionRequestData> RequestSelect;

        public string ProductName => "oDynamo";

        internal Int32 ResultCode => m_ResultCode;

        /// <summary>
        /// Holds the pieces of an incoming 030110 big block, keyed by block index, so they can be
        /// joined in index order even if they arrive out of order. It is cleared only when a new
        /// index 0 header arrives.
        /// </summary>
        private Dictionary<UInt16, String> bigBlockBuffer = new Dictionary<UInt16, string>();

        /// <summary>
        /// The total byte count announced by the index 0 header; receivedBlockDataLength sums the
        /// sizes of the pieces added since that header.
        /// </summary>
        private UInt64 bigBlockDataSize;
        private UInt64 receivedBlockDataLength;

        /// <summary>
        /// One-shot reply waiters keyed by message id; they are read and changed only under
        /// lockobject.
        /// </summary>
        protected List<KeyValuePair<string, TaskCompletionSource<string>>> identifiedTasks = new List<KeyValuePair<string, TaskCompletionSource<string>>>();

        /// <summary>
        /// Builds the id the same way the receive path does; for example, C0=03, C1=04 and C2=11
        /// give 030411.
        /// </summary>
        static internal string GetMessageId(string Message)
        {
            var RawList = TLV.parseTLVData(Message);
            return TLV.getTagValue(RawList, "C0") + TLV.getTagValue(RawList, "C1") + TLV.getTagValue(RawList, "C2");
        }
        static internal string GetMessageData(string Message)
        {
            var RawList = TLV.parseTLVData(Message);
            var c4 = TLV.getTagValue(RawList, "C4");
            var e0 = TLV.getTagValue(RawList, "E0");

            return string.IsNullOrWhiteSpace(c4) ? e0 : c4;
        }

        /// <summary>
        /// Each callback string is queued here rather than handled inside the MTDevice callback
        /// itself.
        /// </summary>
        ActionQueue onDataQueue = new ActionQueue();
        object lockobject = new object();

        /// <summary>
        /// Only queues the work; reassembled big blocks re-enter here as well.
        /// </summary>
        private void Device_OnDeviceDataString(object sender, string dataString)
        {
            onDataQueue.Queue(() => Device_OnDeviceDataStringAsync(sender, dataString));
        }

        /// <summary>
        /// Handlers and waiters share one try block, and big-block reassembly has its own, so a
        /// failure in one step does not stop the steps after it; DataArrived is raised last.
        /// </summary>
        private void Device_OnDeviceDataStringAsync(object sender, string dataString)
        {
            Logger logger = Logger.Default;
            logger.Log(LoggerFlags.oDeviceRawData,  "oDynamo Receive Data: " + dataString);
            var RawList = TLV.parseTLVData(dataString);
            var msgId = TLV.getTagValue(RawList, "C0") + TLV.getTagValue(RawList, "C1") + TLV.getTagValue(RawList, "C2");
            try
            {
                // If C3 is absent or is not hex, TryParse stores 0 in m_ResultCode, and the assert
                // fails only in debug builds.
                var success = int.TryParse(TLV.getTagValue(RawList, "C3"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out m_ResultCode);
                Debug.Assert(success);

                var C4 = TLV.getTagValue(RawList, "C4");

                var E0 = TLV.getTagValue(RawList, "E0");

                // ToList takes a snapshot, so a handler that registers another handler does not
                // change the list being walked. A handler that throws does not keep the waiters
                // below from their reply.
                try { IncommingMessageHandlerList.Where(x => x.Key == msgId).ToList().ForEach(x => x.Value(this.m_ResultCode, string.IsNullOrWhiteSpace(C4) ? E0 : C4)); } catch { }

                List<KeyValuePair<string, TaskCompletionSource<string>>> TaskList;
                // The waiter list is read and changed under the lock that senders register under.
                lock (lockobject)
                {
                    TaskList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    // A reply may come back with 03 where the sender waited for 02, or the other
                    // way round. When no waiter has the exact id, the swapped id is tried; for
                    // example, a reply 030110 completes a waiter registered as 020110. The exact
                    // id wins whenever it has a waiter.
                    if (TaskList.Count == 0 && msgId.StartsWith("03") && identifiedTasks.Any(x => x.Key == ("02" + msgId.Substring(2))))
                    {
                        msgId = "02" + msgId.Substring(2);
                        TaskList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    }
                    else if (TaskList.Count == 0 && msgId.StartsWith("02") && identifiedTasks.Any(x => x.Key == ("03" + msgId.Substring(2))))
                    {
                        msgId = "03" + msgId.Substring(2);
                        TaskList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    }
                    // Every waiter with the chosen id is removed, so one reply completes all of
                    // them and none of them sees a second reply.
                    identifiedTasks.RemoveAll(x => x.Key == msgId);
                }
                // Results are set after the lock is released, since continuations of these tasks
                // may run synchronously on this thread.
                TaskList.ForEach(x => x.Value.SetResult(dataString));
            }
            catch{ }

            try
            {
                // Id 030110 carries one big-block piece in C4. The first four hex characters are
                // the block index as a little-endian 16-bit value, the same layout
                // BuildBigBlockCommands writes.
                if (msgId == "030110")
                {
                    var rawData = TLV.getTagValue(RawList, "C4");
                    UInt16 Index = utils.GetLittleEndianU16(rawData.Substring(0, 4));
                    // Index 0 is the header: the total byte count is read little-endian from
                    // character 8 onward, and any earlier partial buffer is dropped.
                    if (Index == 0)
                    {
                        bigBlockDataSize = utils.GetLittleEndianU32(rawData.Substring(8));
                        receivedBlockDataLength = 0;

                        bigBlockBuffer.Clear();
                    }
                    else
                    {
                        // Characters 4 to 7 give this piece's byte count, and its data starts at
                        // character 8.
                        UInt16 BlockSize = utils.GetLittleEndianU16(rawData.Substring(4, 4));
                        // Add throws on a repeated index. The catch below then drops that piece,
                        // before its size is counted.
                        bigBlockBuffer.Add(Index, rawData.Substring(8));
                        receivedBlockDataLength += BlockSize;
                        logger.Log(LoggerFlags.oDeviceStreamIO, $"BIG BLOCK DATA SIZE {bigBlockDataSize} : Current Size {receivedBlockDataLength} : Last block size {BlockSize}");
                        // Reassembly runs only when the summed piece sizes equal the announced
                        // total exactly. For example, a total of 50 with pieces of 48 and 2 bytes
                        // completes on the second piece.
                        if (receivedBlockDataLength == bigBlockDataSize)
                        {
                            var fullBlock = string.Join("", bigBlockBuffer.OrderBy(x => x.Key).Select(x => x.Value));
                            logger.Log(LoggerFlags.oDeviceStreamIO, "BIG BLOCK DATA : " + fullBlock);
                            // The joined string goes back through the normal receive path as a new
                            // message, so its own id reaches handlers and waiters like any other
                            // device message.
                            Task.Run(() => Device_OnDeviceDataString(this, fullBlock));
                        }
                    }
                }
            }
            catch { }

            // Every message, each big-block piece included, is raised raw here.
            SendBackData(new HexData(dataString));
        }

        /// <summary>
        /// Both state tasks are completed with TrySetResult, so a callback for a task that has
        /// already finished changes nothing.
        /// </summary>
        private async void Device_OnDeviceConnectionStateChanged(object sender, MTConnectionState state)
        {
            if (state == MTConnectionState.MT_CONNECTION_STATE_CONNECTED)
            {
                // On connect, a pending Open sees true and a disconnect waiter sees false.
                this.deviceConnectionStateChangedTask?.TrySetResult(true);
                this.deviceDisconnectionStateChangedTask?.TrySetResult(false);

                // This command is sent on every connect, before listeners are told that the device
                // is connected; its failure is logged and they are told all the same.
                try { await this.SendCommand("C00101C10101C20150C4020100"); }
                catch (Exception e) { Logger.Default.Log(LoggerFlags.oDeviceCommand, "Connect command failed - " + e.Message); }

                ConnectionStateChanged?.Invoke(this, true);
            }

            if (state == MTConnectionState.MT_CONNECTION_STATE_DISCONNECTED)
            {
                // This mirrors the connect case: disconnect waiters see true, and a pending Open
                // sees false, which Open turns into BasicResult.Failed.
                this.deviceDisconnectionStateChangedTask?.TrySetResult(true);
                this.deviceConnectionStateChangedTask?.TrySetResult(false);

                ConnectionStateChanged?.Invoke(this, false);
            }
        }

        private void Device_OnDeviceList(object sender, MTCMS.MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            // Keeps the full information list for Open and completes GetDeviceList with just the
            // device names.
            this.deviceList = deviceList;
            this.deviceArrivedTask.TrySetResult(deviceList.Select(x => x.Name).ToArray());
        }

        /// <summary>
        /// Runs closeDevice on a pool thread; the result is true unless closeDevice throws.
        /// </summary>
        public Task<bool> Close()
        {
            return Task.Run(() => { Device.closeDevice(); return true; });
        }

        public Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return Task.Run<IEnumerable<string>>(() => new string[] { "USB", "Serial", "IP" });
        }

        /// <summary>
        /// A blank value or a case-insensitive USB selects USB HID, and Serial and IP map to their
        /// own types; anything else throws before any request is made.
        /// </summary>
        public async Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "")
        {
            MTConnectionType converted;

            if (string.IsNullOrWhiteSpace(ConnectionType))
            {
                converted = MTConnectionType.MT_CONNECTION_TYPE_USBHID;
            }
            else if (String.Compare("USB", ConnectionType, true) == 0)
            {
                converted = MTConnectionType.MT_CONNECTION_TYPE_USBHID;
            }
            else if (String.Compare("Serial", ConnectionType, true) == 0)
            {
                converted = MTConnectionType.MT_CONNECTION_TYPE_SERIAL;
            }
            else if (String.Compare("IP", ConnectionType, true) == 0)
            {
                converted = MTConnectionType.MT_CONNECTION_TYPE_IP;
            }
            else
            {
                throw new InvalidOperationException("Invalid Connection Type");
            }


            // The task is replaced before the request so that the list callback completes it; the
            // await returns only when Device_OnDeviceList runs.
            deviceArrivedTask = new TaskCompletionSource<string[]>();
            Device.setConnectionType(converted);
            Device.requestDeviceList(converted);
            return await deviceArrivedTask.Task;
        }

        public async Task<IResult> Open(string ConnectionType, string DeviceName)
        {
            try
            {
                this.CurrentConnectionType = ConnectionType;
                this.CurrentDeviceName = DeviceName;

                // First throws when the name is not in the list stored by the last GetDeviceList,
                // and the catch below turns that into a failed result.
                var found = deviceList.First(x => x.Name == DeviceName);
                Device.setDeviceID(found.Id);
                Device.setAddress(found.Address);
                deviceConnectionStateChangedTask = new TaskCompletionSource<bool>();
                // The cached DSN and EMV key index are cleared so they are read again from the
                // device now being opened.
                hexDSN = "";
                _EMVKey = "";
                Device.openDevice();

                // Waits at most 5000 ms. For example, a connect callback after 200 ms returns
                // Success, a disconnect that comes first returns Failed, and no callback within 5
                // seconds returns DeviceTimeout.
                if (await Task.WhenAny(Task.Delay(5000), deviceConnectionStateChangedTask.Task) ==
                    deviceConnectionStateChangedTask.Task
                    && deviceConnectionStateChangedTask.Task.IsCompleted)
                {
                    if (deviceConnectionStateChangedTask.Task.Result)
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
                    return new BasicResult(Core.Models.ResultCode.DeviceTimeout, "Timeout in open " + DeviceName, null);
                }
            }
            catch (Exception ex)
            {
                return new BasicResult(ex);
            }
        }

        ActionQueue<string> cmdQueue = new ActionQueue<string>();
        /// <summary>
        /// The one-millisecond delay makes this method always return to the caller before sending.
        /// Commands then pass one at a time through cmdQueue: each is sent after the one before
        /// has its reply.
        /// </summary>
        public async Task<string> SendCommand(string Command)
        {
            await Task.Delay(1);
            Logger logger = Logger.Default;
            logger.Log(LoggerFlags.oDeviceCommand, $"SendCommand({Command})");
            string toReturn = await cmdQueue.Queue(() => SendCommandTask(Command));
            logger.Log(LoggerFlags.oDeviceCommand, $"SendCommand({Command})->{toReturn}");
            return toReturn;
        }

        /// <summary>
        /// EMV key index cached by GetUIKeyInfo; blank means it has not been read yet.
        /// </summary>
        private string _EMVKey = "";
        /// <summary>
        /// Hex C4 value cached by GetDSN; blank means it has not been read yet.
        /// </summary>
        protected string hexDSN = "";

        /// <summary>
        /// Returns the waiter task without waiting for it. The task completes when a reply with id
        /// 02 + the command's C1 + C2 arrives, or its 03 form; the command's C0 is not part of that
        /// id. For example, C00101C10100C20128 waits for 020028.
        /// </summary>
        protected Task<string> SendCommandTask(string Command)
        {
            Logger logger = Logger.Default;
            logger.Log(LoggerFlags.oDeviceCommand, $"SendCommandTask({Command})");
            var RawList = TLV.parseTLVData(Command);
            var msgId = "02" + TLV.getTagValue(RawList, "C1") + TLV.getTagValue(RawList, "C2");
            // The lock spans both registering and sending, so the receive path cannot scan the
            // waiter list in between. The lock is re-entrant, which is why the nested lock in
            // registerIncommingMessage works.
            lock (lockobject)
            {

                var sendTask = registerIncommingMessage(msgId);
                try
                {
                    var iRetCode = Device.sendDataString(Command);
                    // A nonzero return means the send failed. The waiter is removed so it cannot
                    // catch a later reply meant for another sender, and the code is reported in
                    // hex.
                    if (iRetCode != 0)
                    {
                        cancelIncommingMessageTask(sendTask);
                        throw new InvalidOperationException("SendCommand - " + Command + " failed with 0x" + iRetCode.ToString("X"));
                    }

                    return sendTask;
                }
                catch (Exception ex)
                {
                    // This also covers exceptions thrown by sendDataString itself; removing a
                    // waiter that is already gone does nothing.
                    cancelIncommingMessageTask(sendTask);
                    throw ex;
                }
            }
        }

        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                // The key index is fetched once and cached. After a failure it stays blank, so the
                // next call tries again, and the failure goes to the caller.
                if (string.IsNullOrWhiteSpace(_EMVKey))
                {
                    var emvKeyIndex = await new oDynamoDeviceInfo(this).GetInfo("EMV Key");
                    _EMVKey = emvKeyIndex.Value;
                }
            }
            catch
            {
                _EMVKey = "";
                throw;
            }
            return _EMVKey;
        }

        /// <summary>
        /// The reply's C4 is kept as hex and cached until the next Open; GetSerialNumber sends the
        /// same command but returns the value through HexToASCIIString.
        /// </summary>
        public async Task<string> GetDSN()
        {
            if (string.IsNullOrWhiteSpace(hexDSN))
            {
                var RawData = await SendCommand("C00101C10100C20128");
                var RawTLV = TLV.parseTLVData(RawData);
                var TaggedData = TLV.getTagValue(RawTLV, "C4");
                hexDSN = TaggedData;
            }

            return hexDSN;
        }

        /// <summary>
        /// Fetches the DSN and the EMV key index, each cached after its first success, and calls
        /// the HSM's IPAD_CBCMAC with the key name Test/ plus that index. Only the last 8
        /// characters of the reply are returned; for example, a 16-character reply yields
        /// characters 8 to 15. Any object that is not an IHSM, null included, throws.
        /// </summary>
        public async Task<string> CBCMAC(string DataToMac, object HSM)
        {
            if (HSM is IHSM)
            {
                var Hsm = HSM as IHSM;
                var dsn = await GetDSN();
                var emvKeyIndex = await GetUIKeyInfo();

                var cbcResult = await Hsm.IPAD_CBCMAC(null, "Test/" + emvKeyIndex, DataToMac);
                return cbcResult.Substring(cbcResult.Length - 8, 8);
            }
            else
            {
                throw new InvalidProgramException("Unsupport HSM!");
            }
        }

        /// <summary>
        /// Splits a hex command into big-block messages that share the prefix C00101C10101C20110
        /// and carry their payload in tag C4. Element 0 is the header: index 0000, then 0400, then
        /// the command's byte count as 8 hex digits passed through HexStringSwapOrder. Each later
        /// element holds an index, a piece byte count and up to blockDataSize bytes. For example, a
        /// 100-character command with blockDataSize 48 gives three messages, with pieces of 48 and
        /// 2 bytes. An empty command yields only the header.
        /// </summary>
        public static string[] BuildBigBlockCommands(string command, int blockDataSize)
        {
            List<string> ret = new List<string>();

            string prefix = "C00101C10101C20110";

            // The byte count is Length / 2, so an odd trailing hex digit is not counted.
            string startingBlock = "00000400" + (command.Length / 2).ToString("X8").HexStringSwapOrder();
            ret.Add(prefix + new TLV("C4", startingBlock));

            Int32 blockIndex = 1;
            var commandRemaining = command;
            // blockDataSize must be positive for the remainder to shrink on each pass.
            while (commandRemaining.Length > 0)
            {
                string blockData = "";
                if (commandRemaining.Length > blockDataSize * 2)
                {
                    blockData = commandRemaining.Substring(0, blockDataSize * 2);
                    commandRemaining = commandRemaining.Substring(blockDataSize * 2);
                }
                else
                {
                    blockData = commandRemaining;
                    commandRemaining = "";
                }

                // The index and length are each formatted as 4 hex digits, so both must stay below
                // 65536.
                string theBlock = (blockIndex.ToString("X4").HexStringSwapOrder()) + ((blockData.Length / 2).ToString("X4").HexStringSwapOrder()) + (blockData);
                ret.Add(prefix + new TLV("C4", theBlock));
                blockIndex += 1;
            }
            return ret.ToArray();
        }

        /// <summary>
        /// The waiter for the final reply uses the id of the whole command, 02 + its C1 + C2. It is
        /// registered before the first piece goes out, because that reply can arrive as soon as the
        /// last piece is accepted. Each piece goes through SendCommand and must be answered with C3
        /// 00; otherwise the waiter is removed and the exception carries that piece's reply.
        /// </summary>
        public async Task<string> SendBigBlockString(string bigBlockString, int blockSize = 48)
        {
            var RawList = TLV.parseTLVData(bigBlockString);
            var msgId = "02" + TLV.getTagValue(RawList, "C1") + TLV.getTagValue(RawList, "C2");
            string[] commandList = BuildBigBlockCommands(bigBlockString, blockSize);
            if (commandList.Length == 0) throw new InvalidOperationException("Invalid parameter");

            Task<string> incommingMessageTask = registerIncommingMessage(msgId); try
            {

                var @index = 0;
                foreach (var cmd in commandList)
                {
                    var result = await SendCommand(cmd);
                    ++@index;

                    if (TLV.getTagValue(TLV.parseTLVData(result), "C3") != "00")
                    {
                        throw new InvalidOperationException("Command response - " + result);
                    }
                }

                return await incommingMessageTask;
            }
            catch (Exception ex)
            {
                cancelIncommingMessageTask(incommingMessageTask);
                throw ex;
            }
        }

        /// <summary>
        /// Only HexData of type HEX or COMMAND is sent, and the reply string comes back wrapped in
        /// a HexData SuccessResult. Any other input returns InvalidParameter without contacting the
        /// device.
        /// </summary>
        public async Task<IResult> SendCommand(IData Command)
        {
            if (Command is HexData)
            {
                if (Command.Type == "HEX" || Command.Type == "COMMAND")
                {
                    var r = await SendCommand(Command.Value);
                    return new SuccessResult(new HexData(r));
                }
            }

            return new BasicResult(Core.Models.ResultCode.InvalidParameter, $"Invalid Command Type {Command.Type}, expect 'HEX' or 'COMMAND'", Command);
        }

        public Task<IResult> SendSecureCommand(IData Command, object HSM = null)
        {
            return Task.Run<IResult>(() =>
            {
                return BasicResult.NotImplemented;
            });
        }

        /// <summary>
        /// Reopening uses the type and name stored by the last Open, and that name must still be in
        /// the stored device list; with Reopen set to false, the device is only closed.
        /// </summary>
        public async Task<bool> Reset(bool Reopen = true)
        {
            bool ret = await Close();
            if (ret && Reopen)
            {
                ret = (await Open(this.CurrentConnectionType, this.CurrentDeviceName)).ResultCode == Core.Models.ResultCode.Success;
            }

            return ret;
        }

        /// <summary>
        /// Returns a new object on each call, for the first interface in this order that the
        /// requested type is assignable from. For example, typeof(object) matches the first branch
        /// and yields oDynamoDeviceInfo. No match returns null.
        /// </summary>
        public Object GetFunctionModel(Type FunctionType)
        {
            if (FunctionType.IsAssignableFrom(typeof(IDeviceInfo)))
            {
                return new oDynamoDeviceInfo(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(IMSR)))
            {
                return new oDynamoMSR(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(IScript)))
            {
                return new oDynamoScript(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(ICAPKAccess)))
            {
                return new oDynamoCAPK(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(IEMVTagsAccess)))
            {
                return new oDynamoEMVTags(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(ITransaction)))
            {
                return new oDynamoEMVTransaction(this);
            }
            else if (FunctionType.IsAssignableFrom(typeof(IKeyExchangeReceiver)))
            {
                return new EPPKeyReceiver(this);
            } 
            else
            {
                return null;
            }
        }
    }
}
