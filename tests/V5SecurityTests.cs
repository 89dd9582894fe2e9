/*
 * Exercises the MAC, CMAC and ECDSA secure-command paths, the encrypted swipe data, and the
 * configuration and key-slot models of simulated V5 and DynaGlass readers. Each test opens a
 * reader by name and sends commands with a `LocalHSM` supplying the keys. It checks results by
 * reading values back through plain commands or the function models the device returns. The
 * configuration test also detaches the other simulated readers for its whole run and reattaches
 * them in a `finally` block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DTE.HSM;
using MTSCRANET;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.V5;
using TelsaLio.Core.Models.V5.DynaGlass;
using Xunit;
using static TelsaLio.CAPK;

namespace TelsaLio.Tests
{
    public class V5SecurityTests
    {
        /// <summary>
        /// Fails the test on the spot if the reader cannot be opened, so every later step can
        /// assume an opened device.
        /// </summary>
        static async Task<V5DeviceInstance> Open(string name)
        {
            var device = new V5DeviceInstance();
            Assert.True((await device.Open("USB", name)).IsSuccess());
            return device;
        }

        /// <summary>
        /// Plain command replies carry an `IData` whose `Value` is the reply payload as hex.
        /// </summary>
        static string Data(IResult result)
        {
            return ((IData)result.AttachedObject).Value;
        }

        [Fact]
        public async Task SecureCommandsCarryTheirMAC()
        {
            var device = await Open("V5");
            var hsm = new LocalHSM();

            // Each secure write through 0107 is checked by reading it back with plain command
            // 0007, which must return the value just written. This is done once with MAC and once
            // with MSCK.
            Assert.True((await device.SendSecureCommand(new HexData("0107" + utils.ASCIIStringToHex("05050Y"), "MAC"), hsm)).IsSuccess());
            Assert.Equal("05050Y", utils.HexToASCIIString(Data(await device.SendCommand(new HexData("0007", "HEX")))));
            Assert.True((await device.SendSecureCommand(new HexData("0107" + utils.ASCIIStringToHex("04040Y"), "MSCK"), hsm)).IsSuccess());
            Assert.Equal("04040Y", utils.HexToASCIIString(Data(await device.SendCommand(new HexData("0007", "HEX")))));

            // Error paths: an HSM object of the wrong type and data that is not `HexData` are each
            // refused with a message rather than an exception.
            Assert.Equal("Invalid HSM", (await device.SendSecureCommand(new HexData("0107", "MAC"), new object())).Message);
            Assert.Equal("Invalid Data to Send!", (await device.SendSecureCommand(new StringData("0107"), hsm)).Message);

            // The bare `V5Device` is opened separately so its `CBCMAC` can be called directly. The
            // MAC is 8 characters long, and a string given in place of an HSM throws
            // `InvalidProgramException`.
            var v5 = new V5Device();
            Assert.True((await v5.Open("USB", "V5")).IsSuccess());
            Assert.Equal(8, (await v5.CBCMAC("0102", hsm)).Length);
            await Assert.ThrowsAsync<InvalidProgramException>(() => v5.CBCMAC("0102", "no HSM"));
            await v5.Close();
            await device.Close();
        }

        [Fact]
        public async Task SwipeRaisesCardDataThatDecodes()
        {
            var device = await Open("eDynamo");
            var msr = (IMSR)device.GetFunctionModel(typeof(IMSR));
            var states = new List<IData>();
            var cards = new List<IMSRData>();
            // Handlers are attached before the swipe so each raised event is counted: exactly one
            // card-state change and one card-data event are expected.
            msr.OnCardStateChanged += (s, e) => states.Add(e);
            msr.OnMSRData += (s, e) => cards.Add(e);

            SimulatedV5Reader.Get("eDynamo").Swipe("%B4111111111111111^CARD/TEST^2512101?", ";4111111111111111=2512101?", "");

            Assert.Single(states);
            var card = cards.Single();
            // Masked tracks keep the first four and last four PAN digits and zero the rest, so
            // 4111111111111111 becomes 4111000000001111.
            Assert.Equal(";4111000000001111=2512101?", card.GetMaskTrack2());
            Assert.Equal("%B4111000000001111^CARD/TEST^2512101?", card.GetMaskTrack1());
            // The swipe's KSN keeps the prefix seen in the reader's UIKey but must not end in
            // 00000, so the reader did not report its initial KSN unchanged.
            Assert.StartsWith("FFFF9876543210E", card.GetMSRKSN());
            Assert.NotEqual("FFFF9876543210E00000", card.GetMSRKSN());
            var hsm = new LocalHSM();
            // Decoding with the HSM recovers the exact swiped tracks. An empty track 3 decodes to
            // an empty string, and a null HSM throws instead of returning.
            Assert.Equal(";4111111111111111=2512101?", await card.GetDecodedTrack2(hsm));
            Assert.Equal("%B4111111111111111^CARD/TEST^2512101?", await card.GetDecodedTrack1(hsm));
            Assert.Equal("", await card.GetDecodedTrack3(hsm));
            Assert.Equal(16, (await card.GetMangePrintData(hsm)).Length);
            await Assert.ThrowsAsync<InvalidOperationException>(() => card.GetDecodedTrack2(null));
            await device.Close();

            device = await Open("mDynamo");
            // mDynamo offers no `IMSR` model, so `GetFunctionModel` returns null for it.
            Assert.Null(device.GetFunctionModel(typeof(IMSR)));
            await device.Close();
        }

        [Fact]
        public async Task ConfigurationGetsAndSetsEveryItem()
        {
            // Boot Loader Mode reopens "the first reader listed": only this one is plugged in.
            var others = new[] { "V5", "tDynamo", "eDynamo", "mDynamo" }.Select(SimulatedV5Reader.Get).ToList();
            // The simulated readers are shared across tests, so they must be reattached in
            // `finally` even when an assertion fails midway.
            others.ForEach(x => x.Attached = false);
            try
            {
                var device = await Open("DynaWave");
                var config = (IDeviceConfiguration)device.GetFunctionModel(typeof(IDeviceConfiguration));
                var hsm = new LocalHSM();
                var ids = (await config.GetConfigurationID()).ToList();
                // DynaWave exposes 14 configuration items, and every one must be readable before
                // any is changed.
                Assert.Equal(14, ids.Count);
                foreach (var id in ids)
                    Assert.True((await config.GetConfiguration(id)).IsSuccess(), id);

                async Task Set(string id, string value)
                {
                    Assert.True((await config.SetConfiguration(id, new StringData(value), hsm)).IsSuccess(), id);
                }
                async Task<string> Get(string id)
                {
                    return (await config.GetConfiguration(id)).AttachedObject as string;
                }

                await Set("Date and Time", "2024-03-05 14:07:09");
                Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), DateTime.Parse(await Get("Date and Time")));
                await Set("Polling Interval", "05");
                Assert.Equal("05", await Get("Polling Interval"));
                await Set("Serial Number", "B5W0003");
                // The configuration accepts "serialnumber" for the item set as "Serial Number".
                // Device info lookups reject that spelling (see `DeviceInfoOffersItsIds`).
                Assert.Equal("B5W0003", await Get("serialnumber"));
                await Set("ISO Leading", "6");
                // A one-digit leading value is stored zero-padded to two digits. The same setting
                // then appears as the first two characters of the mask returned by command 0007.
                Assert.Equal("06", await Get("ISO Leading"));
                Assert.Equal("06040Y", utils.HexToASCIIString(Data(await device.SendCommand(new HexData("0007", "HEX")))));
                await Set("ISO Mask", "04040Y");

                await Set("MSCK", "MSCKPRD001");
                // The configuration value is hex whose first 32 characters are the DSN. Characters
                // 32 to 51 are 20 hex digits, which decode to the 10-character MSCK name
                // "MSCKPRD001".
                Assert.Equal("MSCKPRD001", utils.HexToASCIIString(((string)(await config.GetConfiguration("MSCK")).AttachedObject).Substring(32, 20)));
                await Set("UIKey", "FFFF1111111111E");
                Assert.StartsWith("FFFF111", ((string)(await config.GetConfiguration("UIKey")).AttachedObject).Substring(32));

                // zeroized, the MSR key is gone and MACed commands are refused until one is loaded
                await Set("Zeroize Device", "");
                // After zeroizing, the DUKPT value past the DSN starts with zeros. Command 1504
                // then fails until a new key is injected on the next line.
                Assert.StartsWith("0000000", ((string)(await config.GetConfiguration("DUKPT")).AttachedObject).Substring(32));
                Assert.Equal("Need Inject Dukpt Key First!", (await device.SendSecureCommand(new HexData("1504", "MAC"), hsm)).Message);
                await Set("DUKPT", "FFFF2222222222E");
                Assert.StartsWith("FFFF2222222222E", ((string)(await config.GetConfiguration("DUKPT")).AttachedObject).Substring(32));
                await Set("Security Level", "04");
                Assert.Equal("04", await Get("Security Level"));
                // 04 was accepted for Security Level, but the item reports 05 as not acceptable.
                Assert.False(await config.GetConfigurationItem("Security Level").IsAcceptableValue("05"));

                await Set("Boot Loader Mode", "True");
                Assert.Equal("True", await Get("Boot Loader Mode"));
                await Set("Boot Loader Mode", "False");
                Assert.Equal("False", await Get("Boot Loader Mode"));

                // Resetting through configuration closes the device, unlike `Reset(true)`, which
                // leaves it opened. The loop waits until the simulated DynaWave reports itself
                // present again before continuing.
                await Set("Reset Device", "");
                await Task.Delay(200);
                Assert.False(device.Opened);
                while (!SimulatedV5Reader.Get("DynaWave").Present)
                    await Task.Delay(50);
                Assert.Throws<EntryPointNotFoundException>(() => config.GetConfigurationItem("Volume"));
            }
            finally
            {
                others.ForEach(x => x.Attached = true);
            }
        }

        [Fact]
        public async Task DynaGlassKeySlotsSecureCommandsAndModels()
        {
            // DynaGlass connects over Serial only and lists a single reader named DynaGlass.
            var device = new DynaGlassDevice();
            Assert.Equal(new[] { "Serial" }, await device.GetDeviceConnectionType());
            Assert.Equal(new[] { "DynaGlass" }, await device.GetDeviceList("Serial"));
            Assert.True((await device.Open("Serial", "DynaGlass")).IsSuccess());
            var hsm = new LocalHSM();

            var info = new DynaGlassDeviceInfo(device);
            // Device info offers 19 IDs. A dotted ID such as "MFRQMKINFO.KEYID" returns one field
            // of a key-info block.
            Assert.Equal(19, (await info.GetInfoID()).Count());
            Assert.Equal("123456789012345600000001", (await info.GetInfo("MFRQMKINFO.KEYID")).Value);
            Assert.Contains("Algorithm=AES128", (await info.GetInfo("MFRQMK INFO")).Value);
            var mtk = await new DynaGlassKeyInfo(device, "MTK INFO", 0x1001).GetDetailInfo();
            Assert.Equal("TDEA_2", mtk["Algorithm"]);
            // The DKPTM0 slot reports Empty, and the dotted key-ID query for that slot throws.
            Assert.Equal("Empty", (await new DynaGlassKeyInfo(device, "DKPTM0 INFO", 0x2000).GetDetailInfo())["KeySlotStatus"]);
            await Assert.ThrowsAsync<InvalidOperationException>(() => info.GetInfo("DKPTM0INFO.KEYID"));

            // CMAC: the reader's clock set through the MACed extended command
            var dsn = await device.GetDSN();
            // The CMAC command embeds the reader's DSN. Reading back with extended command 030D
            // returns exactly the trailing 14 hex characters that followed it.
            var cmac = await device.SendSecureCommand(new HexData("030C0018" + "00" + dsn + "0305" + "0E0709" + "0010", "CMAC"), hsm);
            Assert.True(cmac.IsSuccess(), cmac.ToString());
            Assert.Equal("0305" + "0E0709" + "0010", (string)(await device.SendCommand(new HexData("030D0000", "EXTENDEDCOMMAND"))).AttachedObject);
            // CMAC with a non-HSM object is refused with the same "Invalid HSM" message as the MAC
            // path. ECDSA signing of a plain 0107 write succeeds.
            Assert.Equal("Invalid HSM", (await device.SendSecureCommand(new HexData("030E000100", "CMAC"), new object())).Message);
            Assert.True((await device.SendSecureCommand(new HexData("0107" + utils.ASCIIStringToHex("04040Y"), "ECDSA"), hsm)).IsSuccess());

            var config = (IDeviceConfiguration)device.GetFunctionModel(typeof(IDeviceConfiguration));
            // DynaGlass configuration has 3 items, against 14 on DynaWave.
            Assert.Equal(3, (await config.GetConfigurationID()).Count());
            Assert.Equal("B5G0007", (await config.GetConfiguration("Serial Number")).AttachedObject);

            var capk = (ICAPKAccess)device.GetFunctionModel(typeof(ICAPKAccess));
            Assert.Equal(6, (await capk.GetDatabases(hsm)).Count);
            var key = CAPKeys.fromFile("data/CAPKeys.xml").PKey[0];
            Assert.True(await capk.ClearAllKeys(hsm, 2));
            // A key loaded into database 2 reads back from slot 1 and compares equal, with
            // `CompareTo` returning 0.
            Assert.True(await capk.LoadKeyToDevice(hsm, 2, 7, key));
            Assert.Equal(0, (await capk.ReadKeyFromDevice(hsm, 2, 1, null)).CompareTo(key));
            // On DynaGlass, a non-HSM object passed to `CBCMAC` throws `ResultException`, where
            // `V5Device` throws `InvalidProgramException`.
            await Assert.ThrowsAsync<ResultException>(() => device.CBCMAC("00", new object()));
            await device.Close();
        }
    }
}
