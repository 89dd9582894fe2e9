/*
 * Drives the simulated oDynamo reader through card-facing flows: a swipe decoded with a LocalHSM,
 * EMV transactions that end with an outcome code, script calls to the reader, and a pin pad key
 * exchange. Each test opens the device through ODynamoTests.Open and closes it at the end.
 * Transactions reuse the Screen, Processor, Options and Within helpers from V5FlowTests. The
 * simulator named oDynamo is shared and is configured before each start, so the signature setting
 * changed for one test is put back in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CrypteraPinPad;
using DTE.HSM;
using MTCMS;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.oDynamo;
using Xunit;
using static TelsaLio.Tests.V5FlowTests;

namespace TelsaLio.Tests
{
    public class ODynamoFlowTests
    {
        [Fact]
        public async Task SwipeGivesCardDataThatDecodes()
        {
            var device = await ODynamoTests.Open();
            var msr = (IMSR)device.GetFunctionModel(typeof(IMSR));
            var card = new TaskCompletionSource<IMSRData>();
            // A card state change carries no tracks. The handler asks for the MSR data, which then
            // arrives through OnMSRData, and TrySetResult keeps a second event from throwing.
            msr.OnCardStateChanged += async (s, e) => await msr.GetMSRData();
            msr.OnMSRData += (s, e) => card.TrySetResult(e);

            SimulatedODynamoReader.Get("oDynamo").Swipe("%B4111111111111111^CARD/TEST^2512101?", ";4111111111111111=2512101?", "");

            var data = await Within(card.Task);
            // Masking keeps the first six and last four digits of the card number, 411111 and
            // 1111, with zeros between them.
            Assert.Equal(";4111110000001111=2512101?", data.GetMaskTrack2());
            Assert.StartsWith("FFFF9876543210E", data.GetMSRKSN());
            // An object that is not an HSM cannot decode the track.
            await Assert.ThrowsAsync<NullReferenceException>(() => data.GetDecodedTrack1(new object()));
            var hsm = new LocalHSM();
            Assert.Equal(";4111111111111111=2512101?", await data.GetDecodedTrack2(hsm));
            Assert.Equal("%B4111111111111111^CARD/TEST^2512101?", await data.GetDecodedTrack1(hsm));
            await device.Close();
        }

        /// <summary>
        /// Sets the simulated card's applications before building the transaction, then wires a new
        /// screen, processor and options into it. It returns a task that completes on
        /// EndOfTransaction data. The amount 9F02 of 000000002500 reads as 25.00 on the screen.
        /// </summary>
        static (ITransaction, Screen, Processor, Task<IData>) Transaction(oDynamoDevice device, string arpc, params string[] applications)
        {
            SimulatedODynamoReader.Get("oDynamo").Transaction.CardApplications = applications;
            var transaction = (ITransaction)device.GetFunctionModel(typeof(ITransaction));
            var screen = new Screen();
            var processor = new Processor { ARPC = arpc };
            var options = new Options();
            options.SetOption("9F02", "000000002500");
            options.SetOption("TransactionTime", "02");
            transaction.Screens.Add(screen);
            transaction.Processor = processor;
            transaction.Options = options;
            var end = new TaskCompletionSource<IData>();
            // This is subscribed before Start so the end event cannot be missed.
            transaction.DataArrived += (s, e) => { if (e.Type == "EndOfTransaction") end.TrySetResult(e); };
            return (transaction, screen, processor, end.Task);
        }

        [Fact]
        public async Task TransactionRunsToItsBatch()
        {
            var device = await ODynamoTests.Open();
            // The flag lives on the shared simulator, so the finally block below clears it even
            // when an assertion fails.
            SimulatedODynamoReader.Get("oDynamo").Transaction.CardNeedsSignature = true;
            try
            {
                var (transaction, screen, processor, end) = Transaction(device, "8A023030", "VISA CREDIT", "VISA DEBIT");
                // The choice is set before Start, so the selection prompt returns index 0 at once
                // and VISA CREDIT reaches the processor in tag 50.
                screen.Choice.SetResult(0);
                var batch = new TaskCompletionSource<IData>();
                transaction.DataArrived += (s, e) => { if (e.Type == "Batch") batch.TrySetResult(e); };

                Assert.True(await transaction.Start());

                // DFDF1A of 0 is what this completed run ends with; the later cases expect other
                // values.
                Assert.Equal(0, ((TransactionOutComeData)await Within(end)).DFDF1A);
                Assert.Equal(new[] { "AMOUNT 25.00", "SELECT APPLICATION:VISA CREDIT,VISA DEBIT" }, screen.Messages.Take(2));
                Assert.Equal("VISA CREDIT", utils.HexToASCIIString(((TLVData)processor.Requests.Single()).GetTagValue("50")));
                // the batch is the result data whose signature flag GetSignature reads (drawing the
                // signature itself takes WPF, which Mono lacks)
                var result = await Within(batch.Task);
                // The property is read by reflection, and ?. turns a missing property into null so
                // the assertion fails instead of throwing.
                Assert.Equal(true, result.GetType().GetProperty("SignatureRequired")?.GetValue(result));
                ((IDisposable)transaction).Dispose();
            }
            finally
            {
                SimulatedODynamoReader.Get("oDynamo").Transaction.CardNeedsSignature = false;
            }

            // a selection nobody makes times out; a stop ends a waiting transaction
            var (timedOut, _, _, timeoutEnd) = Transaction(device, "8A023030", "VISA CREDIT", "VISA DEBIT");
            Assert.True(await timedOut.Start());
            Assert.Equal(0x1F, ((TransactionOutComeData)await Within(timeoutEnd)).DFDF1A);
            ((IDisposable)timedOut).Dispose();

            var (stopped, _, _, stopEnd) = Transaction(device, "8A023030", "VISA CREDIT", "VISA DEBIT");
            Assert.True(await stopped.Start());
            // Stop succeeds while the transaction waits on the same unanswered selection, and the
            // outcome is 0x10.
            Assert.True(await stopped.Stop());
            Assert.Equal(0x10, ((TransactionOutComeData)await Within(stopEnd)).DFDF1A);
            await device.Close();
        }

        [Fact]
        public async Task ScriptSendsCommandsAndBigBlocks()
        {
            var device = await ODynamoTests.Open();
            var script = (IScript)device.GetFunctionModel(typeof(IScript));

            await script.Eval("sn = $SendCommand(C00101C10100C20128); big = $SendBigBlockData(C00101C10107C20108C403010F00, 10)");

            // Tag C4 of the SendCommand reply holds the reader's serial number as ASCII in hex.
            Assert.Equal("B5D0006", utils.HexToASCIIString(TLV.getTagValue(TLV.parseTLVData(script.GetObject("sn")), "C4")));
            // The reply carries C1 07 and C2 08 from the request, with C0 02 in place of 01.
            Assert.Equal("020708", oDynamoId(script.GetObject("big")));
            await device.Close();
        }

        /// <summary>
        /// Joins the values of tags C0, C1 and C2 of a reply into one string for comparison.
        /// </summary>
        static string oDynamoId(string message)
        {
            var tlvs = TLV.parseTLVData(message);
            return TLV.getTagValue(tlvs, "C0") + TLV.getTagValue(tlvs, "C1") + TLV.getTagValue(tlvs, "C2");
        }

        /// <summary>
        /// A minimal holder for the link key secret handed to LoadLinkKey.
        /// </summary>
        class LinkKey : IKeyExchangeKCV
        {
            public string Secret { get; set; }
            public string KCV { get; set; }
        }

        [Fact]
        public async Task PinPadKeyExchange()
        {
            var device = await ODynamoTests.Open();
            var receiver = (IKeyExchangeReceiver)device.GetFunctionModel(typeof(IKeyExchangeReceiver));

            // An empty token is refused. Loading a link key before any exchange throws, so the
            // exchange has to come first.
            await Assert.ThrowsAsync<ResultException>(() => receiver.ExchangeToken(new CrypteraKeyExchangeToken("")));
            await Assert.ThrowsAsync<Exception>(() => receiver.LoadLinkKey(new LinkKey { Secret = "0123456789ABCDEFFEDCBA9876543210" }));

            // After a successful exchange the order is link key, then PEK. The returned token has
            // 16 characters and the KCV 6.
            var token = await receiver.ExchangeToken(new CrypteraKeyExchangeToken("0011223344556677"));
            Assert.Equal(16, token.ToString().Length);
            var kcv = await receiver.LoadLinkKey(new LinkKey { Secret = "0123456789ABCDEFFEDCBA9876543210" });
            Assert.Equal(6, kcv.KCV.Length);
            Assert.True(await receiver.LoadPEK(new CrypteraKeyExchangeToken("8899AABBCCDDEEFF")));
            await device.Close();
        }
    }
}
