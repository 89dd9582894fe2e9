using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Base class of an EMV Transaction
    /// </summary>
    public abstract class EMVTransactionBase : ITransaction, IDisposable
    {
        /// <summary>
        /// The device
        /// </summary>
        protected IDevice Device;

        /// <summary>
        /// Transaction started or not
        /// </summary>
        protected bool _Started;

        /// <summary>
        /// Time interval between each transaction. Default is no delay.
        /// </summary>
        protected int _TransactionInterval;

        /// <summary>
        /// Transaction test mode flag.
        /// </summary>
        [ConfigurationKeyAttribute("TestMode")]
        protected string TestMode { get; set; }

        /// <summary>
        /// An event fired when transaction data arrived.
        /// </summary>
        public event EventHandler<IData> DataArrived;

        /// <summary>
        /// A delegate function used to get PIN.
        /// </summary>
        protected Func<string, Task<string>> GetPinFunction;

        /// <summary>
        /// Transaction options
        /// </summary>
        public ITransactionOptions Options { get; set; }

        /// <summary>
        /// The object that process the request.
        /// </summary>
        public IOnlineProcessor Processor { get; set; }

        /// <summary>
        /// The raw data process list.
        /// </summary>
        public List<IProcessData> DataProcessor { get; set; }

        /// <summary>
        /// List of the screens
        /// </summary>
        public List<IEMVHostScreen> Screens { get; set; }

        public bool Started
        {
            get
            {
                return _Started;
            }
        }

        /// <summary>
        /// Transaction interval in seconds.
        /// </summary>
        [ConfigurationKeyAttribute("Interval")]
        protected string TransactionInterval
        {
            get { return _TransactionInterval.ToString(); }
            set { int.TryParse(value, out _TransactionInterval); }
        }

        /// <summary>
        /// Number of transactions should be made.
        /// </summary>
        [ConfigurationKeyAttribute("Count")]
        protected virtual string TransactionCount
        {
            get { return _TransactionCount.ToString(); }
            set { int.TryParse(value, out _TransactionCount); }
        }

        protected int _TransactionCount = 1;

        /// <summary>
        /// The time for EMV process time out second.
        /// </summary>
        [ConfigurationKeyAttribute("TransactionTime")]
        protected string FlowTime { get; set; }

        /// <summary>
        /// EMV card types to be supported.
        /// </summary>
        [ConfigurationKeyAttribute("CardType")]
        protected string CardType { get; set; }

        /// <summary>
        /// Other EMV settings for the transaction.
        /// </summary>
        [ConfigurationKeyAttribute("TransactionOption")]
        protected string Option { get; set; }

        /// <summary>
        /// The amount of transaction, for quick chip.
        /// </summary>
        [ConfigurationKeyAttribute("9F02")]
        protected string Amount { get; set; }

        /// <summary>
        /// The type of transaction
        /// </summary>
        [ConfigurationKeyAttribute("9C")]
        protected string TransactionType { get; set; }

        /// <summary>
        /// The cashback to customer.
        /// </summary>
        [ConfigurationKeyAttribute("9F03")]
        protected string Cashback { get; set; }

        /// <summary>
        /// Currency code of this transaction
        /// </summary>
        [ConfigurationKeyAttribute("5F2A")]
        protected string CurrencyCode { get; set; }

        /// <summary>
        /// Maps configuration key names to setters and is filled by reflection in
        /// InitConfigurationItem; a key declared twice throws on Add during construction.
        /// </summary>
        protected Dictionary<string, Func<string, string, Task<bool>>> _SetItemMap = new Dictionary<string, Func<string, string, Task<bool>>>();

        /// <summary>
        /// Indicate if EMV process need send back AARQC data.
        /// </summary>
        public bool NeedARPC = true;

        /// <summary>
        /// A HSM object.
        /// </summary>
        public object Hsm { get; set; }

        /// <summary>
        /// A queue for the data process.
        /// </summary>
        ActionQueue dataProcessQueue = new ActionQueue();

        /// <summary>
        /// Contructor with the specified device.
        /// Each different class has to be unique.
        /// </summary>
        /// <param name="Device">The device.</param>
        public EMVTransactionBase(IDevice Device)
        {
            this.Device = Device;
            // Must run before the defaults below, because the map lookup is built from the runtime
            // type's members.
            InitConfigurationItem();
            CurrencyCode = "0000";
            TransactionType = "00";
            Amount = "000000000000";
            Cashback = "000000000000";
            FlowTime = "64";
            CardType = "07";
            Option = "00";
            TestMode = false.ToString();
            DataProcessor = new List<IProcessData>();
            Screens = new List<IEMVHostScreen>();

            // Every arriving item is passed to all of these handlers, and each one ignores the
            // types it does not own.
            DataProcessor.Add(new ProcessDataAction(ProcessARQC));
            DataProcessor.Add(new ProcessDataAction(ProcessBatch));
            DataProcessor.Add(new ProcessDataAction(Select));
            DataProcessor.Add(new ProcessDataAction(Display));
            DataProcessor.Add(new ProcessDataAction(GetSignature));
            DataProcessor.Add(new ProcessDataAction(ProcessEnterPIN));
            DataProcessor.Add(new ProcessDataAction(ProcessEndOfTransaction));

            Device.DataArrived += Device_DataArrived;
        }

        /// <summary>
        /// The finalizer only unhooks the device event, and any failure during that is swallowed.
        /// </summary>
        ~EMVTransactionBase()
        {
            Dispose();
        }

        public void Dispose()
        {
            try
            {
                Device.DataArrived -= Device_DataArrived;
            }
            catch { }
        }
        /// <summary>
        /// Process the data from device.
        /// Data could be ARQC, EMV capk, EMV capk revocation, APDU, etc.
        /// </summary>
        /// <param name="sender">The sender of the data.</param>
        /// <param name="e">The data arrived from device.</param>
        protected virtual void Device_DataArrived(object sender, IData e)
        {
            try
            {
                // Items are handled one at a time through the queue, which keeps device data in
                // order; exceptions thrown inside the queued work are not caught by this try.
                dataProcessQueue.Queue(() => 
                {
                    var data = ProcessDeviceData(e, Hsm);

                    if (data != null)
                    {
                        Logger.Default.Log(LoggerFlags.Information, "EMV Data (" + data.Type + ") - " + data.Value);
                        ProcessData(data);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Default.Log(LoggerFlags.Failure, ex.Message);
            }
        }

        protected virtual void ProcessData(IData e)
        {
            // The handlers run in parallel, so none may depend on another having run first. ForAll
            // starts each async handler but does not wait for it to finish.
            DataProcessor.AsParallel().ForAll((x) => x.ProcessData(e));

            // Only these types reach outside subscribers; all others are handled internally.
            switch (e.Type)
            {
                case "ARQC":
                case "Batch":
                case "APDU":
                case "EndOfTransaction":
                    DataArrived?.Invoke(this, e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Initialize the configuration items, find all methods including ConfigurationKeyAttribute.
        /// </summary>
        private void InitConfigurationItem()
        {
            var ms = GetType().GetMethods(BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in ms)
            {
                foreach (var attr in method.GetCustomAttributes(false))
                {
                    // The check passes only for ConfigurationKeyAttribute itself or a base type of
                    // it, so subclasses of the attribute are not matched.
                    if (attr.GetType().IsAssignableFrom(typeof(ConfigurationKeyAttribute)))
                    {
                        var key = (ConfigurationKeyAttribute)attr;
                        // A void method receives only the value, while any other method must take
                        // key and value and return Task<bool>.
                        if (method.ReturnType == typeof(void))
                        {
                            _SetItemMap.Add(key.Name, (x, y) =>
                            {
                                return Task.Run(() =>
                                {
                                    method.Invoke(this, new object[] { y });
                                    return true;
                                });
                            });
                        }
                        else
                        {
                            _SetItemMap.Add(key.Name, async (k, v) =>
                            {
                                return await (Task<bool>)method.Invoke(this, new object[] { k, v });
                            });
                        }
                    }
                }
            }   //  foreach method
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var prop in props)
            {
                foreach (var attr in prop.GetCustomAttributes(false))
                {
                    if (attr.GetType().IsAssignableFrom(typeof(ConfigurationKeyAttribute)))
                    {
                        var key = (ConfigurationKeyAttribute)attr;
                        // The setter is called on a worker thread; a property that has the
                        // attribute but no setter fails only when the key is applied.
                        _SetItemMap.Add(key.Name, (x, y) =>
                        {
                            return Task.Run(() =>
                            {
                                prop.SetMethod.Invoke(this, new object[] { y });
                                return true;
                            });
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Get the configuration
        /// </summary>
        /// <param name="Tag">A string for the tag</param>
        /// <returns>Return the configration value as string</returns>
        public virtual Task<string> GetConfig(string Tag)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Set a configuration item.
        /// </summary>
        /// <param name="Tag"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public virtual async Task<bool> SetConfig(string Tag, string Value)
        {
            Logger.Default.Log(LoggerFlags.Information, "Apply transaction setting ( " + Tag + "-" + Value + " ).");
            // The key lookup ignores case, but the original Tag is passed on to the setter.
            if (_SetItemMap.Keys.Any(x => string.Compare(x, Tag, true) == 0))
                return await _SetItemMap.First(x => string.Compare(x.Key, Tag, true) == 0).Value(Tag, Value);
            return false;
        }

        protected virtual Task ConfigCompleted()
        {
            return Task.Run(() =>
            {
            });
        }

        /// <summary>
        /// Start a transaction by send start command to device.
        /// Before sending the command, the configurations will be written to the device.
        /// </summary>
        /// <returns>Return true if succeeded, otherwise return false.</returns>
        public virtual async Task<bool> Start()
        {
            try
            {
                if (Options != null)
                    foreach (var i in Options.GetOptions())
                    {
                        // Stops at the first option that is unknown or rejected.
                        if (!await SetConfig(i.Key, i.Value))
                            return false;
                    }
                // Throws on non-numeric text, and this is then logged and returns false, even
                // though the setters ignore parse failures.
                _TransactionCount = int.Parse(TransactionCount);
                _TransactionInterval = int.Parse(TransactionInterval);
                NeedARPC = true;

                await ConfigCompleted();
                var r = await SendStartCommand();
                _Started |= r == 0;
                if (r == 0)
                    return true;
                else
                    Logger.Default.Log(LoggerFlags.Exception, string.Format("Startemv command failed with result code : {0:X}", r));
            }
            catch (ResultException e)
            {
                // Result and timeout exceptions reach the caller, while any other failure is only
                // logged.
                throw e;
            }
            catch (TimeoutException e)
            {
                throw e;
            }
            catch (Exception ex)
            {
                Logger.Default.Log(LoggerFlags.Exception, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Stop the current transaction, send stop command to device.
        /// </summary>
        /// <returns>Return true if succeeded, otherwise return false.</returns>
        public virtual async Task<bool> Stop()
        {
            try
            {
                // Zeroing the count prevents ProcessEndOfTransaction from starting another
                // transaction.
                _TransactionCount = 0;
                bool stopped = await SendStopCommand();
                _Started &= !stopped;
                return stopped;
            }
            catch (ResultException e)
            {
                // Only communication errors are rethrown; any other result error becomes false.
                if (e.Result.ResultCode == ResultCode.DataCommunicationError)
                    throw e;
                else
                    Logger.Default.Log(LoggerFlags.Failure, e.Message);
            }
            catch (TimeoutException e)
            {
                throw e;
            }
            catch (Exception ex)
            {
                Logger.Default.Log(LoggerFlags.Failure, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Clear transaction data.
        /// </summary>
        /// <returns>Return tue if success, otherwise return false.</returns>
        protected virtual Task<bool> ClearTransaction()
        {
            return Task.Run(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// Process ARQC:
        ///     Pass ARQC to the processor object;
        ///     Get ARPC from the processor object;
        ///     Pass the ARPC data to device by calling SendARPC.
        /// </summary>
        /// <param name="ARQCData">A string of ARQC HEX, start with DFDF23</param>
        protected virtual async Task ProcessARQC(IData ARQCData)
        {
            if (ARQCData.Type != "ARQC") return;
            var e = ARQCData as TLVData;

            Logger.Default.Log(LoggerFlags.Request, "Send ARQC to Processor");
            if (Processor == null)
                Logger.Default.Log(LoggerFlags.Failure, "No processor available!");
            else
            {                
                var arpc = await Processor.ProcessARQC(e);
                Logger.Default.Log(LoggerFlags.Request, "Get ARPC from Processor");
                Logger.Default.Log(LoggerFlags.Information, "ARPC - " + arpc.Value);
                // The ARPC also goes through the processor list so that its type can be handled or
                // forwarded.
                ProcessData(arpc);
                if (!string.IsNullOrWhiteSpace(arpc.Value))
                    if (NeedARPC)
                        await SendARPC(ARQCData, arpc);
            }
            // This check runs even when no processor exists, so quick chip still produces an
            // outcome.
            if (!NeedARPC)
                Device_DataArrived(this, TransactionOutComeData.QuickChip);
        }

        /// <summary>
        /// Override this method when ARPC has to send to device
        /// </summary>
        /// <param name="ARQCData"></param>
        /// <param name="ARPC"></param>
        protected abstract Task<bool> SendARPC(IData ARQCData, IData ARPC);

        protected virtual async Task ProcessBatch(IData BatchData)
        {
            if (BatchData.Type == "Batch")
            {
                var b = BatchData as TLVData;
                var btype = b == null ? "" : b.GetTagValue("DFDF1A", null);

                Device_DataArrived(this, new TransactionOutComeData(btype));
            }
        }

        protected virtual async Task ProcessEndOfTransaction(IData EOT)
        {
            if (EOT.Type == "EndOfTransaction")
            {
                if (!await ClearTransaction())
                {
                    Logger.Default.Log(LoggerFlags.Failure, "Fail to clear transaction data.");
                    return;
                }

                // The count is decremented before the check; a count of 3 gives two automatic
                // restarts after the first transaction.
                if (--_TransactionCount > 0)
                {
                    Device_DataArrived(this, new StringData(_TransactionCount.ToString(), "PrepareNewTransaction"));
                    Logger.Default.Log(LoggerFlags.Information, string.Format("{0} transactions left.", _TransactionCount));
                    Logger.Default.Log(LoggerFlags.Information, string.Format("Delay {0} seconds.", _TransactionInterval));
                    // Interval is given in seconds; 0 restarts at once.
                    await Task.Delay(1000 * _TransactionInterval);
                    Logger.Default.Log(LoggerFlags.Request, "Start a new transaction.");
                    await SendStartCommand();
                }
                else
                {
                    _Started = false;
                    Logger.Default.Log(LoggerFlags.Information, "Transaction Ended.");
                }
                    
            }
        }

        /// <summary>
        /// Send start command to device.
        /// </summary>
        /// <returns>Return the result code. 0 means success.</returns>
        protected abstract Task<int> SendStartCommand();

        /// <summary>
        /// Send stop command to device.
        /// </summary>
        /// <returns>Return true if success, otherwise return false</returns>
        protected abstract Task<bool> SendStopCommand();

        /// <summary>
        /// Pre-process device data,
        /// If further process in needed, return and IData object,Otherwise null.
        /// </summary>
        /// <param name="Raw"></param>
        /// <returns></returns>
        protected abstract IData ProcessDeviceData(IData Raw, object HSM);
        protected abstract Task Select(IData Options);

        protected virtual async Task<int> ScreenSelect(byte SelectionType, byte TimeOut, string Options)
        {
            // Options are separated by NUL characters: the first item is the title and the rest
            // are choices, which are language codes when SelectionType is 1.
            var items = Options.Split('\0');
            var Title = items[0];
            var opt = SelectionType == 0x01 ? items.Skip(1).Select<string, string>(x => LangCode.GetLanguage(x)) : items.Skip(1);
            var t = Screens.Select(x => x.Select(Title, opt));
            // The timeout adds a competing task that returns -1; a TimeOut of 0 waits for a screen
            // with no limit.
            if (TimeOut > 0)
            {
                var task = Task.Run<int>(async () =>
                {
                    await Task.Delay(1000 * TimeOut);
                    return -1;
                });
                t = t.Concat(new Task<int>[] { task });
            }
            // The first finished task wins, so one screen's answer decides for all; with no
            // screens and no timeout, WhenAny throws.
            var r = await await Task.WhenAny(t.ToArray());
            Logger.Default.Log(LoggerFlags.Information, string.Format("Select index {0}", r));

            return r;
        }

        protected async Task ClearScreen()
        {
            await Task.WhenAll(Screens.Select(x => x.Clear()));
        }

        protected virtual async Task Display(IData Info)
        {
            if (Info.Type != "Display") return;
            if (Info is StringData)
            {
                await Display(Info.Value);
            }
        }

        protected virtual async Task<bool> Display(string Info)
        {
            return (await Task.WhenAll(Screens.Select(x => x.DisplayMessage(Info)))).All(x => x);
        }

        protected abstract Task GetSignature(IData Info);

        protected virtual async Task ScreenGetSignature()
        {
            // Takes the first screen that returns a signature; the message display is not awaited.
            var d = await await Task.WhenAny(Screens.Select(x => x.GetSignature()));
            Display("Thank You");
            var signature = new InkStrokesSignature(d);
            ProcessData(signature);
            await Task.WhenAll(Screens.Select(x => x.Clear()));
            Logger.Default.Log(LoggerFlags.Information, "ScreenGetSignature " + d);
        }

        protected virtual async Task ProcessEnterPIN(IData Data)
        {
            if (Data.Type != "EnterPIN") return;
            if (Data is StringData)
            {
                var result = await EnterPIN(Data.Value);
                var pindata = ProcessPinData(result);
                if (pindata != null)
                    DataArrived?.Invoke(this, pindata);
            }
        }

        /// <summary>
        /// Process PIN data, store the encrypted PIN Block before return.
        /// </summary>
        /// <param name="pinResult">The result of the PIN request.</param>
        protected virtual IData ProcessPinData(IPinRequestResult pinResult)
        {
            return null;
        }

        protected virtual async Task<IPinRequestResult> ScreenEnterPIN(string Info)
        {
            var r = await await Task.WhenAny(Screens.Select(x => x.InputPIN(Info)));
            Logger.Default.Log(LoggerFlags.Information, $"ScrrenEnterPin {r}");
            return r;
        }

        protected abstract Task<IPinRequestResult> EnterPIN(string Info);

        public virtual Task<bool> Init()
        {
            return Task.Run(() =>
            {
                return true;
            });
        }
    }
}
