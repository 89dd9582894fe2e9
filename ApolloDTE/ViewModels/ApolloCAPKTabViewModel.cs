/*
 * Backs the CA public key tab. CADisplayItem flattens a slot and key read from the device into
 * bindable strings. The view model gets its device and CAPK access only through AttachDevice,
 * which also fills the database list. Each operation passes the selected database's value and
 * Global.Hsm to the CAPK access, logs its start and result to Log, and catches its own exceptions.
 * Send runs the selected named operation, while separate commands load keys from a file onto the
 * device or compare a file against it.
 */
using TelsaLio.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApolloDTE.ViewModels
{
    public class CADisplayItem
    {
        public byte caSlot { get; set; }
        public String caRID { get; set; }
        public String caIndex { get; set; }
        public String caExp { get; set; }
        public String caModulus { get; set; }
        public String caCheckSum { get; set; }

        public CADisplayItem(int slot, TelsaLio.CAPK.CAPKItem key)
        {
            // The slot is cut to one byte, so slot 300 shows as 44; Remove matches on this byte.
            caSlot = (byte)slot;
            caRID = key.RID;
            caIndex = key.RIDKeyIndex;
            caModulus = key.Modulus;
            caExp = key.Exponent;
            caCheckSum = key.CheckSum;
        }
    }

    class ApolloCAPKTabViewModel : ICAPKViewModel
    {
        /// <summary>
        /// Stays false until AttachDevice has fetched the CAPK access and the device reports it is
        /// open. Connection changes raise it again.
        /// </summary>
        public bool Enabled { get { return Device != null && _capk != null && Device.Opened; } }

        IDevice Device;
        /// <summary>
        /// Maps the operation names shown in the UI to the methods that Send runs.
        /// </summary>
        Dictionary<string, Action> OperationActions = new Dictionary<string, Action>();
        /// <summary>
        /// Slot and key pairs from the last ReadAll, so Remove can find the full key behind a
        /// displayed row.
        /// </summary>
        List<KeyValuePair<int, TelsaLio.CAPK.CAPKItem>> CurrentKeys = new List<KeyValuePair<int, TelsaLio.CAPK.CAPKItem>>();

        public ApolloCAPKTabViewModel(IDevice Device)
        {
            this.Title = "CA Public Key";
            OperationActions.Add("Read All", ReadAll);
            // The remove operations are listed only when an HSM object exists.
            if (Global.Hsm != null)
            {
                OperationActions.Add("Remove Select CA Public Key", Remove);
                OperationActions.Add("Remove All CA Public Keys", RemoveAll);                
            }

            this.SendCommand = new BaseCommand(Send);

            this.Operations = OperationActions.Keys;
            this.SelectedOperation = Operations.First();

            this.LoadFromFileCommand = new BaseCommand(LoadCAPKFromFile);
            this.VerifyWithFileCommand = new BaseCommand(VerifyCAPKWithFile);            
        }

        public override async void AttachDevice(IDevice Device)
        {
            this.Device = Device;
            _capk = (TelsaLio.Core.Models.ICAPKAccess)Device.GetFunctionModel(typeof(TelsaLio.Core.Models.ICAPKAccess));
            try
            {
                var dbs = await _capk.GetDatabases(Global.Hsm);
                // Swaps each pair, so the dictionary key is the text that is logged and the
                // dictionary value is what gets passed to the device. A duplicate value throws
                // before Databases is set, and an empty list throws at First, leaving no
                // selection; both are swallowed.
                Databases = dbs.ToDictionary(x => x.Value, x => x.Key);
                SelectedDatabase = Databases.First();
                Change("Databases");
                Change("SelectedDatabase");
            }
            catch { }
            // Outside the try, so Enabled keeps following the connection even when reading the
            // databases failed.
            Device.ConnectionStateChanged += Device_ConnectionStateChanged;
        }

        protected void LogText(string Info)
        {
            // Appends one line per call and raises Log so the bound text updates.
            Log += Info + "\n";
            Change("Log");
        }

        private async void ReadAll()
        {
            try
            {
                LogText("Read All from database (" + this.SelectedDatabase.Key + ")");
                var keys = await _capk.ReadAllKeys(Global.Hsm, SelectedDatabase.Value);
                CurrentKeys.Clear();
                CurrentKeys.AddRange(keys);
                // A deferred LINQ projection, so new CADisplayItem objects are built each time the
                // list is enumerated. Remove therefore matches by slot, not by object.
                CaKeys = keys.Select(x => new CADisplayItem(x.Key, x.Value));
                LogText("Read All from database (" + this.SelectedDatabase.Key + ") -> Done");
                Change("CaKeys");
            }
            catch(Exception e)
            {
                LogText("Exception in read all CAPK. " + e.Message);
            }
        }

        private async void Remove()
        {
            if (this.SelectedCaKey != null)
            {
                try
                {
                    CADisplayItem Key = this.SelectedCaKey as CADisplayItem;
                    // Throws when no stored key has the row's slot, and the catch below logs it.
                    var SelectKey = CurrentKeys.First(x => x.Key == Key.caSlot);
                    LogText(String.Format("Remove Key ({0},{1})", this.SelectedDatabase.Key, SelectKey.Key));
                    var retVal = await _capk.RemoveKeyFromDevice(Global.Hsm, this.SelectedDatabase.Value, SelectKey.Key, SelectKey.Value);
                    LogText(String.Format("Remove Key ({0},{1}) -> {2}", this.SelectedDatabase.Key, SelectKey.Key, retVal));
                }
                catch(Exception e)
                {
                    LogText("Remove Key : " + e.Message);
                }
            }
        }

        private async void RemoveAll()
        {
            try
            {
                LogText("Clear CAPK for " + this.SelectedDatabase.Key);
                var retVal = await _capk.ClearAllKeys(Global.Hsm, SelectedDatabase.Value);
                LogText(String.Format("Clear CAPK for {0} -> {1}", this.SelectedDatabase.Key, retVal));
            }
            catch(Exception e)
            {
                LogText("Exception in remove all CAPK. " + e.Message);
            }
        }

        private void Send()
        {
            try
            {
                // An unknown operation name throws KeyNotFoundException and is logged. The actions
                // are async void, so any failure after an await has to be caught inside each of
                // them.
                OperationActions[SelectedOperation]();                
            }
            catch(Exception e)
            {                
                LogText("Exception in " + SelectedOperation + " " + e.Message);
            }
        }

        private void Device_ConnectionStateChanged(object sender, bool e)
        {
            Update();
        }

        private void Update()
        {
            Change("Enabled");
        }

        private async void LoadCAPKFromFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // ShowDialog returns a nullable bool, so cancelling gives false or null and nothing
            // happens.
            if (ofd.ShowDialog()== true)
            {
                try
                {
                    var keys = TelsaLio.CAPK.CAPKeys.fromFile(ofd.FileName);
                    LogText("Load CAPK from " + ofd.FileName);
                    var retVal = await _capk.LoadkeysToDevice(Global.Hsm, keys);
                    LogText(String.Format("Load CAPK from {0} -> {1}", ofd.FileName, retVal));
                }
                catch(Exception e)
                {
                    LogText("Load CAPK from " + ofd.FileName + " exception : " + e.Message);
                }
            }
        }

        private async void VerifyCAPKWithFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            if (ofd.ShowDialog() == true)
            {
                try
                {
                    var keys = TelsaLio.CAPK.CAPKeys.fromFile(ofd.FileName);
                    LogText("Load CAPK from " + ofd.FileName);
                    var retDic = await _capk.CompareKeysWithDevice(Global.Hsm, keys);                    
                    // An empty result means every key matched; each remaining entry is logged as a
                    // mismatch.
                    var success = retDic.Count == 0;                                        
                    LogText(String.Format("Compare CAPK from {0} -> {1}", ofd.FileName, success));
                    foreach (var item in retDic)
                    {
                        LogText("Error Item : " + item.Key + "  ->  " + item.Value);
                    }
                    
                }
                catch (Exception e)
                {
                    LogText("Compare CAPK with " + ofd.FileName + " exception : " + e.Message);
                }
            }
        }
    }
}
