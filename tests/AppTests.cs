/*
 * Drives the application's EMV tags and CAPK tabs against a device opened through the device
 * models, checking what lands in each tab's log and tag list. Commands finish in the background,
 * so each step sets tab properties, executes a command and then polls with Until for the log or
 * list to change. Attach must finish before any Send, and each device test initialises Global
 * first and closes its device at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.ViewModels;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.oDynamo;
using TelsaLio.Core.Models.V5;
using Xunit;

namespace TelsaLio.Tests
{
    // The application's actions, through its tab view models attached to a device as
    // MainWindowViewModel.LoadTabs attaches them. MainWindowViewModel itself cannot run under Mono:
    // its Open names MessageBox, and WPF's PresentationFramework is not there.
    public class AppTests
    {
        /// <summary>
        /// Polls every 20 ms up to 500 times, about ten seconds, then asserts the condition once
        /// more, so a timeout fails the test instead of passing silently.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
                await Task.Delay(20);
            Assert.True(done());
        }

        // The attach ends when the slot list shows a selected slot; until then the tab would send
        // to slot 0.
        static async Task Attach(IEMVTagViewModel tab, IDevice device)
        {
            tab.AttachDevice(device);
            await Until(() => tab.Slots != null && tab.Slots.Contains(tab.SelectedSlot));
        }

        static async Task<string> Send(IEMVTagViewModel tab, string operation, string tag = null)
        {
            tab.SelectedOperation = operation;
            ((ApolloEMVTagsTabViewModel)tab).SelectedOperation = operation;
            tab.TagToAccess = tag;
            // Tags are cleared and the log remembered so completion shows as either a tag list or
            // new log text; only that new text is returned, so an empty string means the command
            // logged nothing.
            tab.Tags.Clear();
            var log = tab.Log ?? "";
            tab.SendCommand.Execute(null);
            await Until(() => tab.Tags.Tags != null || (tab.Log ?? "") != log);
            return (tab.Log ?? "").Substring(log.Length);
        }

        [Fact]
        public void TheWindowThatAppStartsIsCompiledIn()
        {
            // The compiled XAML main window must be present in the assembly's g.resources as
            // mainwindow.baml.
            using (var reader = new System.Resources.ResourceReader(typeof(Global).Assembly.GetManifestResourceStream("ApolloDTE.g.resources")))
                Assert.Contains("mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(x => (string)x.Key));
        }

        [Fact]
        public async Task EMVTagsTabRunsEveryOperationOnV5()
        {
            Global.Init();
            var device = new V5DeviceInstance();
            Assert.True((await device.Open("USB", "V5")).IsSuccess());
            var tab = new ApolloEMVTagsTabViewModel(device);
            await Attach(tab, device);

            // Resetting the contact database first makes the reads below see the default tags,
            // with 9F1A holding two bytes.
            tab.ResetDatabaseCommand.Execute(null);
            await Until(() => (tab.Log ?? "").Contains("Reset database(Contact) successfully"));

            Assert.Equal("", await Send(tab, "Get All Terminal Tags"));
            var row = tab.Tags.Tags.Single(x => x.Tag == "9F1A");
            Assert.Equal("Terminal Country Code", row.Description);
            Assert.Equal("2", row.Length);
            // Tag data is written as TLV: tag 9F1A, length 02, value 0124, which the next read
            // must return.
            Assert.Contains("successfully", await Send(tab, "Set Terminal Tag", "9F1A020124"));
            await Send(tab, "Get Terminal Tag", "9F1A");
            Assert.Equal("0124", tab.Tags.Tags.Single().Value);

            Assert.Equal("", await Send(tab, "Get All Application Tags"));
            Assert.Contains(tab.Tags.Tags, x => x.Tag == "9F06");
            Assert.Contains("successfully", await Send(tab, "Set Application Tag", "5F2A020840"));
            await Send(tab, "Get Application Tag", "5F2A");
            Assert.Equal("0840", tab.Tags.Tags.Single().Value);

            Assert.Equal("", await Send(tab, "Get All DRL Tags"));
            Assert.Equal("DFDF40", tab.Tags.Tags.Single().Tag);
            // Tag DFDF40, length 06, then six value bytes.
            Assert.Contains("successfully", await Send(tab, "Set DRL Tag", "DFDF4006000000050000"));
            await Send(tab, "Get DRL Tag", "DFDF40");
            Assert.Equal("000000050000", tab.Tags.Tags.Single().Value);

            // Clear drops the tag list to null and empties the log.
            tab.ClearCommand.Execute(null);
            Assert.Null(tab.Tags.Tags);
            Assert.Equal("", tab.Log);
            await device.Close();
        }

        [Fact]
        public async Task EMVTagsTabOnODynamo()
        {
            Global.Init();
            var device = await ODynamoTests.Open();
            var tab = new ApolloEMVTagsTabViewModel(device);
            await Attach(tab, device);

            // Here the write comes before Get All, so the listed 9F1A must show the written value.
            Assert.Contains("successfully", await Send(tab, "Set Terminal Tag", "9F1A020124"));
            Assert.Equal("", await Send(tab, "Get All Terminal Tags"));
            Assert.Equal("0124", tab.Tags.Tags.Single(x => x.Tag == "9F1A").Value);
            Assert.Equal("", await Send(tab, "Get Application Tag", "9F06"));
            // A DRL read is not run on this device; the tab reports that in its log.
            Assert.Contains("No DRL for oDynamo", await Send(tab, "Get All DRL Tags"));
            tab.ResetDatabaseCommand.Execute(null);
            await Until(() => (tab.Log ?? "").Contains("Reset database(Contact) successfully"));
            await device.Close();
        }

        [Fact]
        public async Task CAPKTabReadsAndRemovesKeys()
        {
            Global.Init();
            var device = new V5DeviceInstance();
            Assert.True((await device.Open("USB", "V5")).IsSuccess());
            var capk = (ICAPKAccess)device.GetFunctionModel(typeof(ICAPKAccess));
            // Keys are loaded from the data file first, so Read All on database 1 has keys to
            // list.
            Assert.True(await capk.LoadkeysToDevice(Global.Hsm, CAPK.CAPKeys.fromFile("data/CAPKeys.xml")));
            var tab = new ApolloCAPKTabViewModel(device);
            tab.AttachDevice(device);
            await Until(() => tab.Databases != null);
            tab.SelectedDatabase = tab.Databases.Single(x => x.Value == 1);

            tab.SelectedOperation = "Read All";
            tab.SendCommand.Execute(null);
            await Until(() => tab.CaKeys != null);
            // The read must list exactly the CA indexes 92 and 95, in that order.
            Assert.Equal(new[] { "92", "95" }, tab.CaKeys.Cast<CADisplayItem>().Select(x => x.caIndex));

            // The first key is removed, then all keys; each step waits for its own result line in
            // the log.
            tab.SelectedCaKey = tab.CaKeys.First();
            tab.SelectedOperation = "Remove Select CA Public Key";
            tab.SendCommand.Execute(null);
            await Until(() => tab.Log.Contains("Remove Key (PayPass,1) -> True"));

            tab.SelectedOperation = "Remove All CA Public Keys";
            tab.SendCommand.Execute(null);
            await Until(() => tab.Log.Contains("Clear CAPK for PayPass -> True"));
            // After Remove All, reading database 1 through the device model returns no keys.
            Assert.Empty(await capk.ReadAllKeys(Global.Hsm, 1));
            await device.Close();
        }
    }
}
