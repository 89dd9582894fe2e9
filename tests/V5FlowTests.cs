/*
 * Runs V5 readers through the simulator: EMV transactions with selection, stop and decline,
 * firmware updates, and script commands. Screen, Processor and Options stand in for the caller's
 * side of a transaction, and ODynamoFlowTests shares them together with Within. The Transaction
 * helper opens a new V5DeviceInstance on the named simulated reader, and Ended polls until the
 * transaction reports that it has stopped. The firmware tests run inside Alone, which detaches the
 * other listed simulated readers while they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DTE.HSM;
using MTSCRANET;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.V5;
using Xunit;

namespace TelsaLio.Tests
{
    public class V5FlowTests
    {
        // The caller's parts of a transaction: the screen, the online processor, the options.
        internal class Screen : IEMVHostScreen
        {
            public List<string> Messages = new List<string>();
            /// <summary>
            /// Select returns this task, so a transaction waits at the selection prompt until the
            /// test sets an index.
            /// </summary>
            public TaskCompletionSource<int> Choice = new TaskCompletionSource<int>();
            /// <summary>
            /// Records the title and options as "title:a,b" and hands back the pending choice.
            /// </summary>
            public Task<int> Select(string Title, IEnumerable<string> Options) { Messages.Add(Title + ":" + string.Join(",", Options)); return Choice.Task; }
            public Task<IPinRequestResult> InputPIN(string Title) { return Task.FromResult<IPinRequestResult>(null); }
            public Task<bool> DisplayMessage(string Information) { Messages.Add(Information); return Task.FromResult(true); }
            public Task<bool> Clear() { return Task.FromResult(true); }
            public Task<string> GetSignature() { return Task.FromResult(""); }
        }

        internal class Processor : IOnlineProcessor
        {
            public string ARPC;
            public List<IData> Requests = new List<IData>();
            /// <summary>
            /// Records each ARQC and answers with the fixed ARPC as HexData of type ARPC.
            /// </summary>
            public Task<IData> ProcessARQC(IData ARQC) { Requests.Add(ARQC); return Task.FromResult<IData>(new HexData(ARPC, "ARPC")); }
        }

        internal class Options : ITransactionOptions
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public IEnumerable<KeyValuePair<string, string>> GetOptions() { return Values; }
            public bool SetOption(string Key, string Value) { Values[Key] = Value; return true; }
        }

        /// <summary>
        /// Fails the test if the task has not finished within the given seconds, 30 by default,
        /// instead of hanging. The second await only unwraps a task that has already finished.
        /// </summary>
        internal static async Task<T> Within<T>(Task<T> task, int seconds = 30)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(seconds * 1000)));
            return await task;
        }

        /// <summary>
        /// Sets the simulated card's applications before opening, then wires the screen, processor
        /// and options into the transaction. The amount 000000000150 shows on screen as AMOUNT
        /// 1.50, and the returned task completes on EndOfTransaction.
        /// </summary>
        static async Task<(V5DeviceInstance, ITransaction, Screen, Processor, Task<IData>)> Transaction(string reader, string arpc, params string[] applications)
        {
            SimulatedV5Reader.Get(reader).Transaction.CardApplications = applications;
            var device = new V5DeviceInstance();
            Assert.True((await device.Open("USB", reader)).IsSuccess());
            var transaction = (ITransaction)device.GetFunctionModel(typeof(ITransaction));
            var screen = new Screen();
            var processor = new Processor { ARPC = arpc };
            var options = new Options();
            options.SetOption("9F02", "000000000150");
            options.SetOption("9C", "00");
            options.SetOption("5F2A", "0840");
            transaction.Screens.Add(screen);
            transaction.Processor = processor;
            transaction.Options = options;
            var end = new TaskCompletionSource<IData>();
            // This is subscribed before Start so the end event is caught.
            transaction.DataArrived += (s, e) => { if (e.Type == "EndOfTransaction") end.TrySetResult(e); };
            return (device, transaction, screen, processor, end.Task);
        }

        static async Task Ended(ITransaction transaction)
        {
            // Polls every 50 ms, up to 100 times or about five seconds, for Started to turn false.
            for (int i = 0; i < 100 && transaction.Started; i++)
                await Task.Delay(50);
            Assert.False(transaction.Started);
        }

        [Fact]
        public async Task TransactionSelectsSendsTheARPCAndEnds()
        {
            var (device, transaction, screen, processor, end) = await Transaction("V5", "8A023030", "VISA CREDIT", "VISA DEBIT");

            Assert.True(await transaction.Start());
            Assert.True(transaction.Started);
            // Waits for both the amount and the selection prompt before answering, so the
            // selection is already pending when the choice is set.
            for (int i = 0; i < 100 && screen.Messages.Count < 2; i++)
                await Task.Delay(50);
            Assert.Equal(new[] { "AMOUNT 1.50", "SELECT APPLICATION:VISA CREDIT,VISA DEBIT" }, screen.Messages);
            // Index 1 picks VISA DEBIT, which the ARQC then carries in tag 50.
            screen.Choice.SetResult(1);

            var outcome = (TransactionOutComeData)await Within(end);
            Assert.Equal(0, outcome.DFDF1A);
            var arqc = (TLVData)processor.Requests.Single();
            Assert.Equal("000000000150", arqc.GetTagValue("9F02"));
            Assert.Equal("VISA DEBIT", utils.HexToASCIIString(arqc.GetTagValue("50")));
            await Ended(transaction);
            await device.Close();
        }

        [Fact]
        public async Task StopEndsATransaction()
        {
            var (device, transaction, screen, processor, end) = await Transaction("V5", "8A023030", "VISA CREDIT", "VISA DEBIT");

            Assert.True(await transaction.Start());
            Assert.True(transaction.Started);
            // A second Start while one transaction runs returns false and leaves the first one
            // running.
            Assert.False(await transaction.Start());
            Assert.True(transaction.Started);
            Assert.True(await transaction.Stop());
            Assert.False(transaction.Started);

            // The stopped transaction ends with 0x10, and the processor gets no request.
            Assert.Equal(0x10, ((TransactionOutComeData)await Within(end)).DFDF1A);
            Assert.Empty(processor.Requests);
            await Ended(transaction);
            await device.Close();
        }

        [Fact]
        public async Task TDynamoTransactionIsDeclined()
        {
            // The same flow with a different ARPC and one application ends with outcome 1, after
            // exactly one ARQC has gone out.
            var (device, transaction, screen, processor, end) = await Transaction("tDynamo", "8A023035", "VISA CREDIT");

            Assert.True(await transaction.Start());

            Assert.Equal(1, ((TransactionOutComeData)await Within(end)).DFDF1A);
            Assert.Single(processor.Requests);
            await device.Close();
        }

        /// <summary>
        /// A reopen after the boot loader takes the first reader listed: only this one is plugged in.
        /// </summary>
        static async Task Alone(string reader, Func<Task> test)
        {
            // Detaches the other four listed simulated readers, leaving only the named one
            // attached.
            var others = new[] { "V5", "tDynamo", "DynaWave", "eDynamo", "mDynamo" }.Where(x => x != reader).Select(SimulatedV5Reader.Get).ToList();
            others.ForEach(x => x.Attached = false);
            try
            {
                await test();
            }
            finally
            {
                others.ForEach(x => x.Attached = true);
                // Waits until the named reader is present again before another test uses it.
                while (!SimulatedV5Reader.Get(reader).Present)
                    await Task.Delay(50);
            }
        }

        [Fact]
        public async Task FirmwareUpdatesWriteEveryPage()
        {
            var hsm = new LocalHSM();
            var image = File.ReadAllBytes("data/firmware.hex");
            var progress = new List<float>();

            await Alone("tDynamo", async () =>
            {
                var device = new V5DeviceInstance();
                Assert.True((await device.Open("USB", "tDynamo")).IsSuccess());
                var update = (IFirmwareUpdate)device.GetFunctionModel(typeof(IFirmwareUpdate));
                update.ProgressUpdated += (s, e) => progress.Add(e.Progress);
                // The tDynamo offers HEAD and ODM, and MAIN is refused as an invalid parameter.
                Assert.Equal(new[] { "HEAD", "ODM" }, update.GetTargets());
                Assert.Equal(ResultCode.InvalidParameter, (await update.Update(image, hsm, "MAIN")).ResultCode);

                Assert.True((await update.Update(image, hsm, "HEAD")).IsSuccess());
                var reader = SimulatedV5Reader.Get("tDynamo");
                // The HEAD image fills the pages at 0x00 and 0x40, page 0 holds the 32 values 0 to
                // 31, and the last progress report is 100.
                Assert.Equal(new uint[] { 0x00, 0x40 }, reader.Pages.Keys);
                Assert.Equal(Enumerable.Range(0, 32).Select(x => (byte)x), reader.Pages[0]);
                Assert.Equal(100, progress.Last());

                // an image of fewer than 80 chunks, through the ODM boot loader
                var odm = Enumerable.Range(0, 100).Select(x => (byte)x).ToArray();
                var result = await update.Update(odm, hsm, "ODM");
                Assert.True(result.IsSuccess(), result.ToString());
                // The 100 bytes arrive in order, and the stored firmware is 4 bytes longer than
                // the image.
                Assert.Equal(odm, reader.OdmFirmware.Take(100));
                Assert.Equal(104, reader.OdmFirmware.Length);
            });

            await Alone("eDynamo", async () =>
            {
                var device = new V5DeviceInstance();
                Assert.True((await device.Open("USB", "eDynamo")).IsSuccess());
                var update = (IFirmwareUpdate)device.GetFunctionModel(typeof(IFirmwareUpdate));
                Assert.Equal(new[] { "MAIN" }, update.GetTargets());

                // a page beyond the reader's flash is refused; the reader stays in its boot loader
                Assert.False((await update.Update(File.ReadAllBytes("data/firmware-beyond.hex"), hsm)).IsSuccess());
                var result = await update.Update(image, hsm, "MAIN", 1);
                Assert.True(result.IsSuccess(), result.ToString());
                Assert.Equal(new uint[] { 0x00, 0x40 }, SimulatedV5Reader.Get("eDynamo").Pages.Keys);
            });
        }

        [Fact]
        public async Task ScriptDrivesTheReader()
        {
            var device = new V5DeviceInstance();
            Assert.True((await device.Open("USB", "V5")).IsSuccess());
            var script = (IScript)device.GetFunctionModel(typeof(IScript));
            script.SetHSM(new LocalHSM());

            await script.ExecuteConfiguration(
                "sn = $SendCommand(000103)\n" +
                "clock = $SendExtendedCommand(030D0000)\n" +
                "secure = $SendSecureCommand(0003, MAC)\n" +
                "set = $SetConfiguration(Polling Interval, 03)\n" +
                "get = $GetConfiguration(Polling Interval)\n" +
                "prop = $SetProperty(07, " + utils.ASCIIStringToHex("04040Y") + ")\n" +
                "capk = $LoadCAPK(data/CAPKeys.xml)\n" +
                "vcapk = $VerifyCAPK(data/CAPKeys.xml)\n" +
                "tags = $LoadEMVTags(data/TAGconfig.xml)\n" +
                "vtags = $VerifyTags(data/TAGconfig.xml)\n" +
                "ics = $SetEMVICS(2)");

            // The reply to 000103 is the length 0007 followed by the seven ASCII characters of the
            // serial number, in hex.
            Assert.Equal("0007" + utils.ASCIIStringToHex("B5V0001"), script.GetObject("sn"));
            Assert.StartsWith("00000007", script.GetObject("clock"));
            // The secure command's result is the serial number alone, without the length.
            Assert.Equal(utils.ASCIIStringToHex("B5V0001"), script.GetObject("secure"));
            Assert.Equal("TRUE", script.GetObject("set"));
            // GetConfiguration reads back the 03 written by SetConfiguration.
            Assert.Equal("03", script.GetObject("get"));
            foreach (var name in new[] { "prop", "capk", "vcapk", "tags", "vtags", "ics" })
                Assert.Equal("TRUE", script.GetObject(name));
            // A function the script environment does not provide throws NotImplementedException.
            await Assert.ThrowsAsync<NotImplementedException>(() => script.Eval("x = $Calibrate(1)"));
            await device.Close();
        }
    }
}
