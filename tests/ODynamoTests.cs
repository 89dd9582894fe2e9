/*
 * Exercises oDynamoDevice against its simulated reader: listing, opening and closing, raw commands
 * and big-block sends, device info, EMV tag database access and CAPK access. ODynamoFlowTests also
 * uses the static Open helper. Each test works on one device from Open onward. The EMV tag test
 * resets database 0 at the start, and after the second reset application slot 2 is back to its two
 * tags.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DTE.HSM;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.oDynamo;
using Xunit;
using static TelsaLio.EMVTagXML;

namespace TelsaLio.Tests
{
    public class ODynamoTests
    {
        // Opened as a user sees it: the reader is listed, opens, and reports itself connected,
        // which it does after its own connect command has been answered.
        internal static async Task<oDynamoDevice> Open()
        {
            var device = new oDynamoDevice();
            var connected = new TaskCompletionSource<bool>();
            // This is subscribed before Open, so the connected event raised once the connect
            // command is answered cannot be lost.
            device.ConnectionStateChanged += (s, e) => connected.TrySetResult(e);
            Assert.Equal(new[] { "oDynamo" }, await device.GetDeviceList("USB"));
            Assert.True((await device.Open("USB", "oDynamo")).IsSuccess());
            Assert.True(await connected.Task);
            return device;
        }

        [Fact]
        public async Task ListsOpensAndCloses()
        {
            var device = await Open();
            Assert.True(device.Opened);
            Assert.Equal(new[] { "USB", "Serial", "IP" }, await device.GetDeviceConnectionType());
            Assert.True(await device.Close());
            Assert.False(device.Opened);

            // An unknown reader name gives result code -1 instead of throwing, while an unknown
            // connection type throws.
            Assert.Equal(-1, (await device.Open("USB", "no such reader")).ResultCode);
            await Assert.ThrowsAsync<InvalidOperationException>(() => device.GetDeviceList("Parallel"));
        }

        [Fact]
        public async Task SendsCommandsAndBigBlocks()
        {
            var device = await Open();

            var reply = await device.SendCommand("C00101C10100C20128");
            Assert.Equal("B5D0006", utils.HexToASCIIString(TLV.getTagValue(TLV.parseTLVData(reply), "C4")));
            // A HexData command wraps the reply in AttachedObject as IData, and its TLVs are read
            // back through TLVData.
            var result = await device.SendCommand(new HexData("C00101C10100C20116", "HEX"));
            Assert.Equal("00", TLV.getTagValue(((TLVData)new TLVData(((IData)result.AttachedObject).Value)).GetTLVs(), "C3"));
            // The same command sent as StringData instead of HexData gives result code 1.
            Assert.Equal(1, (await device.SendCommand(new StringData("C00101C10100C20116"))).ResultCode);

            // a read sent in blocks of four bytes
            var big = TLV.parseTLVData(await device.SendBigBlockString("C00101C10107C20108" + new TLV("C4", "010F00"), 4));
            // The first four hex characters of the C4 reply value are skipped, and the rest parses
            // as TLV that contains 9F06.
            Assert.Equal("A0000000031011", TLV.getTagValue(TLV.parseTLVData(TLV.getTagValue(big, "C4").Substring(4)), "9F06"));

            // The simulator rejects a C2 of 99 and answers with C3 01.
            var refused = await device.SendCommand("C00101C10107C20199");
            Assert.Equal("01", TLV.getTagValue(TLV.parseTLVData(refused), "C3"));
            await device.Close();
        }

        [Fact]
        public async Task DeviceInfo()
        {
            var device = await Open();
            var info = (IDeviceInfo)device.GetFunctionModel(typeof(IDeviceInfo));

            Assert.Equal(new[] { "SerialNumber", "FirmwareVersion", "EMV Key", "MSR Key" }, await info.GetInfoID());
            Assert.Equal("B5D0006", (await info.GetInfo("SerialNumber")).Value);
            Assert.Equal("oDynamo 1.00", (await info.GetInfo("FirmwareVersion")).Value);
            Assert.Equal("EMVKEY01", (await info.GetInfo("EMV Key")).Value);
            Assert.Equal("MSRKEY01", (await info.GetInfo("MSR Key")).Value);
            // key reads at once share a message id, and each gets its own reply
            var keys = await Task.WhenAll(Enumerable.Range(0, 20).Select(i => info.GetInfo(i % 2 == 0 ? "EMV Key" : "MSR Key")));
            Assert.Equal(Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? "EMVKEY01" : "MSRKEY01"), keys.Select(x => x.Value));
            await device.Close();
        }

        [Fact]
        public async Task EMVTagsReadWriteResetLoadAndCompare()
        {
            var device = await Open();
            var tags = (IEMVTagsAccess)device.GetFunctionModel(typeof(IEMVTagsAccess));
            var hsm = new LocalHSM();
            // Starting from a reset database 0 keeps values written by other tests out of these
            // reads.
            Assert.True(await tags.ResetDatabase(hsm, 0));

            Assert.Equal(new[] { 1 }, await tags.GetReaderSlots(hsm, 0));
            Assert.Equal(16, (await tags.GetApplicationSlots(hsm, 0)).Count);
            // Reader slot 1 is the only reader slot, and 9F1A is picked by tag from all of its
            // reader tags.
            Assert.Equal("0840", (await tags.ReadAllReaderTags(hsm, 0, 1)).Single(x => x.Value.Tag == "9F1A").Value.TagValue);
            Assert.Equal("A0000000031013", (await tags.ReadApplicationTag(hsm, 0, 3, new[] { new TagCfg { Tag = "9F06" } }))[0].TagValue);

            // A tag of 130 bytes read back and written again keeps its two-byte BER length.
            var long130 = string.Concat(Enumerable.Repeat("00112233445566778899", 13));
            Assert.True(await tags.WriteReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120", TagLen = "8182", TagValue = long130 } }));
            var read = await tags.ReadReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120" } });
            // Writing the read result back checks that the read kept the two-byte length form.
            Assert.True(await tags.WriteReaderTag(hsm, 0, 1, read));
            Assert.Equal(long130, (await tags.ReadReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120" } }))[0].TagValue);
            // a tag of 250 bytes, whose read comes back in big blocks
            var value = string.Concat(Enumerable.Repeat("0123456789", 50));
            Assert.True(await tags.WriteApplicationTag(hsm, 0, 2, new[] { new TagCfg { Tag = "DF8121", TagLen = "81FA", TagValue = value } }));
            Assert.Equal(value, (await tags.ReadAllApplicationTags(hsm, 0, 2)).Last().Value.TagValue);

            var config = TAGconfig.fromFile("data/TAGconfig-oDynamo.xml");
            // Before loading, 9F1A and the key 3-9F09 differ from the file; after LoadTagsToDevice
            // nothing differs.
            Assert.Equal(new[] { "9F1A", "3-9F09" }, (await tags.CompareTagsWithDevice(hsm, config)).Keys);
            Assert.True(await tags.LoadTagsToDevice(hsm, config));
            Assert.Empty(await tags.CompareTagsWithDevice(hsm, config));

            Assert.True(await tags.ResetDatabase(hsm, 0));
            // After the reset, application slot 2 holds two tags again, without the DF8121 written
            // above.
            Assert.Equal(2, (await tags.ReadAllApplicationTags(hsm, 0, 2)).Count());
            // The oDynamo has no DRL slots, so DRL access throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => tags.GetDRLSlots(hsm, 0));
            await Assert.ThrowsAsync<InvalidOperationException>(() => tags.ReadAllDRLTags(hsm, 0, 1));
            await device.Close();
        }

        [Fact]
        public async Task CAPKClearsAndRefusesTheRest()
        {
            var device = await Open();
            var capk = (ICAPKAccess)device.GetFunctionModel(typeof(ICAPKAccess));

            // These CAPK calls take null as their first argument. Clearing works, but reading keys
            // is not supported.
            Assert.Equal("Contact", (await capk.GetDatabases(null))[0]);
            Assert.True(await capk.ClearAllKeys(null, 0));
            await Assert.ThrowsAsync<NotSupportedException>(() => capk.ReadAllKeys(null, 0));
            await device.Close();
        }
    }
}
