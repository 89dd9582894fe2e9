/*
 * Covers the general `V5DeviceInstance` surface against simulated USB readers: listing and opening
 * each reader family, open errors, reset, plain and extended commands, device info, CAPK
 * management and EMV tag databases. Every test opens a reader by name and closes it at the end.
 * Because the simulated readers keep state between tests, the tests that change keys or tags first
 * clear or reset the relevant database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DTE.HSM;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.V5;
using Xunit;
using static TelsaLio.CAPK;
using static TelsaLio.EMVTagXML;

// The simulated readers are shared by every test: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaLio.Tests
{
    public class V5Tests
    {
        /// <summary>
        /// Puts the failed result's text into the assertion message, so an open failure shows the
        /// reader's reason.
        /// </summary>
        static async Task<V5DeviceInstance> Open(string name)
        {
            var device = new V5DeviceInstance();
            var result = await device.Open("USB", name);
            Assert.True(result.IsSuccess(), result.ToString());
            return device;
        }

        [Fact]
        public async Task ListsOpensEachFamilyAsItsClassAndCloses()
        {
            var device = new V5DeviceInstance();
            Assert.Contains("Bluetooth LE EMV", await device.GetDeviceConnectionType());
            // The USB list comes back in a fixed order with the five simulated families.
            Assert.Equal(new[] { "V5", "tDynamo", "DynaWave", "eDynamo", "mDynamo" }, await device.GetDeviceList("USB"));

            var models = new Dictionary<string, string>();
            foreach (var name in new[] { "V5", "tDynamo", "DynaWave", "eDynamo", "mDynamo" })
            {
                device = await Open(name);
                Assert.True(device.Opened);
                // Builds one string per reader from the CAPK model's class name, the transaction
                // model's class name, and whether an MSR model exists. Each family is then checked
                // against its expected combination.
                models[name] = device.GetFunctionModel(typeof(ICAPKAccess)).GetType().Name + "," + device.GetFunctionModel(typeof(ITransaction)).GetType().Name + "," + (device.GetFunctionModel(typeof(IMSR)) != null);
                Assert.True(await device.Close());
                Assert.False(device.Opened);
            }

            Assert.Equal("V5CAPK,V5EMVTransaction,True", models["V5"]);
            Assert.Equal("V5CAPK,TDynamoEMVTransaction,True", models["tDynamo"]);
            Assert.Equal("DynaWaveCAPK,V5EMVTransaction,True", models["DynaWave"]);
            Assert.Equal("eDynamoCAPK,V5EMVTransaction,True", models["eDynamo"]);
            Assert.Equal("eDynamoCAPK,V5EMVTransaction,False", models["mDynamo"]);
        }

        [Fact]
        public async Task OpenErrors()
        {
            var device = new V5DeviceInstance();
            // An unknown connection type gives result code 1, and an unknown reader name gives -1.
            // Neither leaves the instance opened, and the same instance can still open a real
            // reader afterwards.
            Assert.Equal(1, (await device.Open("Parallel", "")).ResultCode);
            Assert.Equal(-1, (await device.Open("USB", "no such reader")).ResultCode);
            Assert.False(device.Opened);
            Assert.True((await device.Open("USB", "DynaWave")).IsSuccess());
            Assert.Equal("DynaWaveCAPK", device.GetFunctionModel(typeof(ICAPKAccess)).GetType().Name);
            await device.Close();
            // A never-opened instance answers any command with `DeviceNotOpened` instead of
            // throwing.
            Assert.Equal(ResultCode.DeviceNotOpened, (await new V5DeviceInstance().SendCommand(new HexData("0000", "HEX"))).ResultCode);
        }

        [Fact]
        public async Task ResetReopensTheReader()
        {
            var device = await Open("V5");

            // `Reset(true)` reopens the reader, so it is still opened and accepts commands right
            // away.
            Assert.True(await device.Reset(true));

            Assert.True(device.Opened);
            Assert.True((await device.SendCommand(new HexData("0003", "HEX"))).IsSuccess());
            await device.Close();
        }

        [Fact]
        public async Task SendsPlainAndExtendedCommands()
        {
            var device = await Open("V5");

            var plain = await device.SendCommand(new HexData("0003", "HEX"));
            Assert.Equal("B5V0001", utils.HexToASCIIString(((IData)plain.AttachedObject).Value));
            // A value written with 0102 reads back through 0002. `SendCommand` also accepts
            // `StringData`, which `SendSecureCommand` refuses.
            Assert.True((await device.SendCommand(new HexData("0102" + "05", "HEX"))).IsSuccess());
            Assert.Equal("05", ((IData)(await device.SendCommand(new StringData("0002"))).AttachedObject).Value);

            var extended = await device.SendCommand(new HexData("030D0000", "EXTENDEDCOMMAND"));
            // The extended 030D reply is 14 hex characters, which is 7 bytes.
            Assert.Equal(14, ((string)extended.AttachedObject).Length);

            var refused = await device.SendCommand(new HexData("0099", "HEX"));
            Assert.False(refused.IsSuccess());
            // Unknown commands fail with sub-error 1 on the plain path and sub-error 2 on the
            // extended path.
            Assert.Equal(1u, refused.SubErrorCode);
            Assert.Equal(2u, (await device.SendCommand(new HexData("07990000", "EXTENDEDCOMMAND"))).SubErrorCode);
            await device.Close();
        }

        [Fact]
        public async Task DeviceInfoOffersItsIds()
        {
            var device = await Open("eDynamo");
            var info = (IDeviceInfo)device.GetFunctionModel(typeof(IDeviceInfo));

            var ids = (await info.GetInfoID()).ToList();
            Assert.Contains("Version - PayWave Kernel", ids);
            Assert.Equal("B5E0004", (await info.GetInfo("SerialNumber")).Value);
            Assert.Equal("eDynamo 1.00", (await info.GetInfo("FirmwareVersion")).Value);
            // The DSN is the serial number in hex, right-padded with zeros to 32 characters.
            // "B5E0004" gives 14 hex digits plus 18 zeros.
            Assert.Equal(utils.ASCIIStringToHex("B5E0004").PadRight(32, '0'), (await info.GetInfo("DSN")).Value);
            Assert.Equal("03", (await info.GetInfo("SecurityLevel")).Value);
            // The UIKey value is the DSN followed by the initial KSN ending in 00000.
            Assert.StartsWith((await info.GetInfo("DSN")).Value + "FFFF9876543210E00000", (await info.GetInfo("UIKey")).Value);
            foreach (var id in ids)
                Assert.NotNull((await info.GetInfo(id)).Value);
            // Info IDs must be spelled exactly. The lowercase form that configuration accepts
            // throws here.
            await Assert.ThrowsAsync<InvalidOperationException>(() => info.GetInfo("serialnumber"));
            await device.Close();
        }

        [Fact]
        public async Task CAPKReadLoadRemoveClearAndCompare()
        {
            var device = await Open("V5");
            var capk = (ICAPKAccess)device.GetFunctionModel(typeof(ICAPKAccess));
            var hsm = new LocalHSM();
            var keys = CAPKeys.fromFile("data/CAPKeys.xml");

            Assert.Equal(6, (await capk.GetDatabases(hsm)).Count);
            Assert.True(await capk.ClearAllKeys(hsm, 1));
            Assert.Empty(await capk.ReadAllKeys(hsm, 1));
            // Both keys of one RID are missing.
            Assert.Equal(new[] { "A00000000392", "a00000000395" }, (await capk.CompareKeysWithDevice(hsm, keys)).Keys);

            Assert.True(await capk.LoadkeysToDevice(hsm, keys));
            var read = (await capk.ReadAllKeys(hsm, 1)).ToList();
            // After loading, database 1 holds keys in slots 1 and 2, and slot 1 equals the first
            // key in the file.
            Assert.Equal(new[] { 1, 2 }, read.Select(x => x.Key));
            Assert.Equal(0, read[0].Value.CompareTo(keys.PKey[0]));
            Assert.Empty(await capk.CompareKeysWithDevice(hsm, keys));

            // Removing slot 2 leaves it reading as null, and the comparison then reports only the
            // RID whose key was removed.
            Assert.True(await capk.RemoveKeyFromDevice(hsm, 1, 2, null));
            Assert.Null(await capk.ReadKeyFromDevice(hsm, 1, 2, null));
            Assert.Equal(new[] { "a00000000395" }, (await capk.CompareKeysWithDevice(hsm, keys)).Keys);
            // With a null HSM, `ClearAllKeys` returns false rather than throwing, unlike the swipe
            // decoder.
            Assert.False(await capk.ClearAllKeys(null, 1));
            await device.Close();
        }

        [Fact]
        public async Task EMVTagsReadWriteResetLoadAndCompare()
        {
            var device = await Open("V5");
            var tags = (IEMVTagsAccess)device.GetFunctionModel(typeof(IEMVTagsAccess));
            var hsm = new LocalHSM();
            // Resetting first gives the test the default tag database, whatever earlier tests
            // wrote.
            Assert.True(await tags.ResetDatabase(hsm, 0));

            Assert.Equal(new[] { 1 }, await tags.GetReaderSlots(hsm, 0));
            Assert.Equal(new[] { 1, 2, 3, 4 }, await tags.GetApplicationSlots(hsm, 0));
            Assert.Equal(new[] { 1, 2 }, await tags.GetDRLSlots(hsm, 0));
            // Reader tags are keyed by slot index, and each entry's `Value` holds the tag, its
            // length and its value.
            Assert.Equal("0840", (await tags.ReadAllReaderTags(hsm, 0, 1)).Single(x => x.Value.Tag == "9F1A").Value.TagValue);
            Assert.Equal("A0000000031012", (await tags.ReadApplicationTag(hsm, 0, 2, new[] { new TagCfg { Tag = "9F06" } }))[0].TagValue);
            Assert.Single(await tags.ReadAllDRLTags(hsm, 0, 2));

            // A tag of 130 bytes read back and written again keeps its two-byte BER length.
            var long130 = string.Concat(Enumerable.Repeat("00112233445566778899", 13));
            // The value is 13 × 20 = 260 hex characters, so 130 bytes (0x82). Because 130 is above
            // 127, the BER length takes the long form 81 82.
            Assert.True(await tags.WriteReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120", TagLen = "8182", TagValue = long130 } }));
            var read = await tags.ReadReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120" } });
            Assert.True(await tags.WriteReaderTag(hsm, 0, 1, read));
            Assert.Equal(long130, (await tags.ReadReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "DF8120" } }))[0].TagValue);

            var config = TAGconfig.fromFile("data/TAGconfig.xml");
            // The file's tags differ from the reset database until they are loaded, and then they
            // compare equal.
            Assert.NotEmpty(await tags.CompareTagsWithDevice(hsm, config));
            Assert.True(await tags.LoadTagsToDevice(hsm, config));
            Assert.Empty(await tags.CompareTagsWithDevice(hsm, config));
            Assert.Equal("000000010000", (await tags.ReadAllDRLTags(hsm, 0, 1)).Single().Value.TagValue);

            // A value that differs under the same tag is reported.
            Assert.True(await tags.WriteApplicationTag(hsm, 0, 2, new[] { new TagCfg { Tag = "9F06", TagLen = "07", TagValue = "A0000000041010" } }));
            // A changed value is reported under a key made of the application slot and the tag,
            // joined by a hyphen.
            Assert.Equal(new[] { "2-9F06" }, (await tags.CompareTagsWithDevice(hsm, config)).Keys);

            Assert.True(await tags.ResetDatabase(hsm, 0));
            // A second reset drops DF811B from the reader slot. Reading 5F2A from that slot then
            // throws instead of returning an empty list.
            Assert.DoesNotContain(await tags.ReadAllReaderTags(hsm, 0, 1), x => x.Value.Tag == "DF811B");
            await Assert.ThrowsAnyAsync<Exception>(() => tags.ReadReaderTag(hsm, 0, 1, new[] { new TagCfg { Tag = "5F2A" } }));
            await device.Close();
        }
    }
}
