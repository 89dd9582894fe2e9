/*
 * Runs the EMV tag tab: it reads, writes, resets, loads and verifies tag data on an attached
 * device through that device's IEMVTagsAccess model. The constructor fills a table that maps
 * operation names to actions, and Send runs the selected one. AttachDevice fetches the database
 * list. Choosing a database or an operation reloads the slot list through GetSlots, which picks
 * the slot kind from words in the operation name. Every device call passes Global.Hsm and the
 * selected database id; messages go to Log and read results replace the Tags list.
 */
using TelsaLio;
using TelsaLio.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ApolloDTE.ViewModels
{
    class ApolloEMVTagsTabViewModel : IEMVTagViewModel
    {
        /// <summary>
        /// Hides the base Enabled, which is always true; this one stays false until a device with
        /// tag access is attached and opened.
        /// </summary>
        public bool Enabled { get { return Device != null && Device.Opened; } }
        IDevice Device;
        /// <summary>
        /// Null until AttachDevice finds the model; actions called before that throw inside their
        /// try blocks, so the failure only shows in the log.
        /// </summary>
        IEMVTagsAccess TagAccess;
        public ApolloEMVTagsTabViewModel(IDevice Device)
        {
            Title = "EMV Tags";
            Tags = new EMVTagListViewModel();
            // Each key is both the text in the operation list and the lookup key for Send;
            // GetSlots also looks for Terminal, DRL or Application inside it, so renaming a key
            // changes which slots load.
            OperationActions.Add("Get All Terminal Tags", GetAllTermianlTags);
            OperationActions.Add("Get Terminal Tag", GetTerminalTag);
            // Write actions are added only if Global.Hsm exists at construction; they are not
            // added if it is set later.
            if (Global.Hsm != null) { OperationActions.Add("Set Terminal Tag", SetTerminalTag); }
            OperationActions.Add("Get All Application Tags", GetAllApplicationTags);
            OperationActions.Add("Get Application Tag", GetApplicationTag);
            if (Global.Hsm != null) { OperationActions.Add("Set Application Tag", SetApplicationTag); }
            OperationActions.Add("Get All DRL Tags", GetAllDRLTags);
            OperationActions.Add("Get DRL Tag", GetDRLTag);
            if (Global.Hsm != null) { OperationActions.Add("Set DRL Tag", SetDRLTag); }
            SendCommand = new BaseCommand(Send);
            LoadFromFileCommand = new BaseCommand(LoadTagsFromFile);
            ClearCommand = new BaseCommand(Clear);
            ResetDatabaseCommand = new BaseCommand(ResetDatabase);
            VerifyWithFileCommand = new BaseCommand(VerifyTagsWithFile);
            // Operations is the table's key view, so it is assigned after all the additions.
            // Selecting the first key runs the SelectedOperation setter, whose GetSlots call does
            // nothing yet because TagAccess is still null.
            Operations = OperationActions.Keys;
            SelectedOperation = Operations.First();
        }
        public override async void AttachDevice(IDevice Device)
        {
            this.Device = Device;
            TagAccess = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            // A device without a tag-access model is dropped, so Enabled stays false.
            if (TagAccess == null) this.Device = null;
            else
            {
                try
                {
                    // AttachDevice returns to its caller here; Update and GetSlots below run only
                    // after this await finishes or fails.
                    var db = await TagAccess.GetDatabases(Global.Hsm);
                    // Swaps keys and values so each entry maps a database name to its id, e.g. {3:
                    // "A"} becomes {"A": 3}; a repeated name throws before the assignment, so the
                    // old list stays.
                    Databases = db.ToDictionary(x => x.Value, x => x.Key);
                    // First throws on an empty database list, which is logged below; the setter
                    // also starts a slot query, so slots are then fetched twice with GetSlots below.
                    SelectedDatabase = Databases.First();
                    Change("Databases");
                    Change("SelectedDatabase");
                }
                catch (Exception e) { LogText("GetDatabases failed - " + e.Message); }
            }
            Update();
            GetSlots();
        }
        protected async void GetSlots()
        {
            try
            {
                // TagAccess is tested first, so a null SelectedOperation is never read before a
                // device is attached. The names are checked in the order Terminal, DRL,
                // Application, and one matching none leaves Slots unchanged.
                if (TagAccess != null && SelectedOperation.Contains("Terminal"))
                {
                    // Before any database is chosen, SelectedDatabase is the default pair, so the
                    // id sent is 0.
                    var ret = await TagAccess.GetReaderSlots(Global.Hsm, SelectedDatabase.Value);
                    Slots = ret;
                    Change("Slots");
                    // When the device returns no slots, SelectedSlot goes back to 0, the value
                    // before any slot was loaded.
                    SelectedSlot = Slots != null ? Slots.FirstOrDefault() : 0;
                    Change("SelectedSlot");
                }
                else if (TagAccess != null && SelectedOperation.Contains("DRL"))
                {
                    var ret = await TagAccess.GetDRLSlots(Global.Hsm, SelectedDatabase.Value);
                    Slots = ret;
                    Change("Slots");
                    SelectedSlot = Slots != null ? Slots.FirstOrDefault() : 0;
                    Change("SelectedSlot");
                }
                else if (TagAccess != null && SelectedOperation.Contains("Application"))
                {
                    var ret = await TagAccess.GetApplicationSlots(Global.Hsm, SelectedDatabase.Value);
                    Slots = ret;
                    Change("Slots");
                    SelectedSlot = Slots != null ? Slots.FirstOrDefault() : 0;
                    Change("SelectedSlot");
                }
            }
            catch(Exception e) { LogText("GetSlots failed - " + e.Message); }
        }
        protected void LogText(string Info)
        {
            // The first message starts from a null Log, which the concatenation treats as empty.
            Log += Info + "\n";
            Change("Log");
        }
        void Clear()
        {
            // The list is set to null rather than emptied, so the view shows no rows.
            Tags.Clear();
            Log = "";
            Change("Log");
        }
        void Update()
        {
            Change("Enabled");
        }
        /// <summary>
        /// A selection that is not a key throws here and is logged. The actions are async void, so
        /// failures after their first await cannot reach this catch, and each action logs its own.
        /// </summary>
        void Send() { try { OperationActions[SelectedOperation](); } catch(Exception e) { LogText("Exception - " + e.Message); } }
        Dictionary<string, Action> OperationActions = new Dictionary<string, Action>();
        protected KeyValuePair<string, int> _selectedDatabase;
        /// <summary>
        /// Hides the base property so that a new choice notifies and reloads slots; code holding
        /// this object as IEMVTagViewModel reads the base property, which has its own storage.
        /// </summary>
        public new KeyValuePair<string, int> SelectedDatabase
        {
            get { return _selectedDatabase; }
            set
            {
                _selectedDatabase = value;
                Change("SelectedDatabase");
                // GetSlots is not awaited, so SelectedSlot keeps the old slot until the reload
                // finishes.
                GetSlots();
            }
        }
        protected string _selectedOperation;
        public new string SelectedOperation
        {
            get { return _selectedOperation; }
            set
            {
                _selectedOperation = value;
                Change("SelectedOperation");
                GetSlots();
            }
        }
        async void LoadTagsFromFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            if (ofd.ShowDialog() == true) {
                try {
                    // A null result is reported as a format error without contacting the device;
                    // parse and device errors go to the catch with the file name.
                    var config = EMVTagXML.TAGconfig.fromFile(ofd.FileName);
                    if (config != null)
                    {
                        LogText("Load Tags from " + ofd.FileName);
                        var ret = await TagAccess.LoadTagsToDevice(Global.Hsm, config);
                        LogText(ret ? "Success!" : "Failed!");
                    }
                    else
                        LogText("Incorrect xml file format " + ofd.FileName + " : no EMV Tags found");

                } catch(Exception e) { LogText("Load Tags from " + ofd.FileName + " exception : " + e.Message); }
            }
        }
        async void VerifyTagsWithFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            if (ofd.ShowDialog() == true)
            {
                try
                {
                    var config = EMVTagXML.TAGconfig.fromFile(ofd.FileName);
                    if (config != null)
                    {
                        LogText("Load Tags from " + ofd.FileName);
                        var ret = await TagAccess.CompareTagsWithDevice(Global.Hsm, config);

                        // An empty result counts as a pass; each returned entry is logged as its
                        // key and value.
                        bool Passed = (ret.Count == 0);
                        LogText("Compare Tags with " + ofd.FileName + " " + (Passed ? "Success!" : "Failed!"));
                        foreach (var kvp in ret)
                            LogText("Error Item : "+kvp.Key+"  ->  "+kvp.Value);
                    }
                    else
                        LogText("Incorrect xml file format " + ofd.FileName + " : no EMV Tags found");

                }
                catch (Exception e) { LogText("Load Tags from " + ofd.FileName + " exception : " + e.Message); }
            }
        }
        async void ResetDatabase()
        {
            try
            {
                // The database is reset by its id, and the log names it by its Key text.
                var ret = await TagAccess.ResetDatabase(Global.Hsm, SelectedDatabase.Value);
                LogText("Reset database(" + SelectedDatabase.Key + ") " + (ret ? "successfully" : "failed"));
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetAllTermianlTags()
        {
            try
            {
                var ret = await TagAccess.ReadAllReaderTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);
                // The read-all results are pairs whose values hold Tag and TagValue; they become
                // TLV rows that replace the whole list.
                var tags = ret.Select(x => new TLV(x.Value.Tag, x.Value.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void SetTerminalTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                tagCfg.Tag = TagToAccess != null? TagToAccess : "";
                // The tag box holds the whole TLV (tag, length and value), which the write sends
                // as Tag + TagLen + TagValue.
                var ret = await TagAccess.WriteReaderTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                LogText("Set reader tag " + (ret? "successfully" : "failed"));
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetTerminalTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                // Only Tag is filled from the tag box, with null sent as an empty string; the
                // matching entries that come back replace the list.
                tagCfg.Tag = TagToAccess != null ? TagToAccess : "";
                var ret = await TagAccess.ReadReaderTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                var tags = ret.Select(x => new TLV(x.Tag, x.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetAllApplicationTags()
        {
            try
            {
                var ret = await TagAccess.ReadAllApplicationTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);
                var tags = ret.Select(x => new TLV(x.Value.Tag, x.Value.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void SetApplicationTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                tagCfg.Tag = TagToAccess != null ? TagToAccess : "";
                // This sends the same single-entry request as SetTerminalTag, aimed at the
                // selected application slot.
                var ret = await TagAccess.WriteApplicationTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                LogText("Set reader tag " + (ret ? "successfully" : "failed"));
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetApplicationTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                tagCfg.Tag = TagToAccess != null ? TagToAccess : "";
                var ret = await TagAccess.ReadApplicationTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                var tags = ret.Select(x => new TLV(x.Tag, x.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetAllDRLTags()
        {
            try
            {
                // The slot comes from the DRL list that GetSlots loads when a DRL operation is
                // selected.
                var ret = await TagAccess.ReadAllDRLTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);
                var tags = ret.Select(x => new TLV(x.Value.Tag, x.Value.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void SetDRLTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                tagCfg.Tag = TagToAccess != null ? TagToAccess : "";
                var ret = await TagAccess.WriteDRLTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                LogText("Set reader tag " + (ret ? "successfully" : "failed"));
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
        async void GetDRLTag()
        {
            try
            {
                var tagCfg = new EMVTagXML.TagCfg();
                tagCfg.Tag = TagToAccess != null ? TagToAccess : "";
                var ret = await TagAccess.ReadDRLTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new EMVTagXML.TagCfg[] { tagCfg });
                var tags = ret.Select(x => new TLV(x.Tag, x.TagValue));
                Tags.SetTags(tags);
            }
            catch (Exception e) { LogText("Exception - " + e.Message); }
        }
    }
}
