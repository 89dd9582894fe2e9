// Part of the reader stand-ins: the EMV transaction of a simulated reader with the card a
// person presents. Each step goes to the reader's notify callback: "Display" (ASCII), "Select"
// (type, timeout, ASCII title and applications split by NUL), "ARQC" (2-byte length, F9{DFDF25,
// DFDF54, DFDF55, FA{70{EMV data}}}), "Result" (signature flag, 2-byte length, DFDF1A).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class SimulatedTransaction
    {
        /// <summary>
        /// The applications of the card presented; with more than one, the reader asks which to use.
        /// </summary>
        public string[] CardApplications { get; set; } = { "VISA CREDIT" };

        /// <summary>
        /// Whether the card presented asks for the cardholder's signature.
        /// </summary>
        public bool CardNeedsSignature { get; set; }

        readonly Action<string, byte[]> Notify;
        TaskCompletionSource<byte[]> Selection, ARPC;
        volatile bool Stopped;
        bool Running;

        public SimulatedTransaction(Action<string, byte[]> notify)
        {
            Notify = notify;
        }

        /// <summary>
        /// The start command: timeout, card type, option, amount (6), type, cash back (6), currency
        /// (2). False when a transaction runs already.
        /// </summary>
        public bool Start(byte[] start, byte[] dsn, byte[] ksn)
        {
            if (Running) return false;
            Running = true;
            Stopped = false;
            Task.Run(() => Run(start, dsn, ksn));
            return true;
        }

        /// <summary>
        /// The host's choice: 00 and the index.
        /// </summary>
        public void Choose(byte[] choice)
        {
            Selection?.TrySetResult(choice);
        }

        /// <summary>
        /// The host's ARPC: F9{..FA{70{ARPC}}}; false when no ARQC waits for one.
        /// </summary>
        public bool Answer(byte[] arpc)
        {
            return ARPC != null && ARPC.TrySetResult(arpc);
        }

        public void Stop()
        {
            Stopped = true;
            Selection?.TrySetResult(null);
            ARPC?.TrySetResult(null);
        }

        async Task<byte[]> Wait(TaskCompletionSource<byte[]> answer, int seconds)
        {
            if (Stopped) return null;
            return await Task.WhenAny(answer.Task, Task.Delay(seconds * 1000)) == answer.Task ? answer.Task.Result : null;
        }

        static byte[] WithLength(byte[] data)
        {
            return new byte[] { (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray();
        }

        /// <summary>
        /// The amount shown, the application chosen, the ARQC; the ARPC's response code 00 (8A
        /// 3030) approves, another declines; a stop ends it as cancelled by the host.
        /// </summary>
        async Task Run(byte[] start, byte[] dsn, byte[] ksn)
        {
            byte result = 0x02;
            try
            {
                var amount = decimal.Parse(TestDukpt.Hex(start.Skip(3).Take(6).ToArray())) / 100;
                Notify("Display", Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "AMOUNT {0:0.00}", amount)));
                int application = 0;
                if (CardApplications.Length > 1)
                {
                    Selection = new TaskCompletionSource<byte[]>();
                    Notify("Select", new byte[] { 0x00, start[0] }.Concat(Encoding.ASCII.GetBytes("SELECT APPLICATION\0" + string.Join("\0", CardApplications))).ToArray());
                    var chosen = await Wait(Selection, start[0]);
                    if (Stopped) { result = 0x10; return; }
                    if (chosen == null || chosen[1] >= CardApplications.Length) { result = 0x1F; return; }
                    application = chosen[1];
                }
                var emv = Ber.Tlv("9F02", start.Skip(3).Take(6).ToArray()).Concat(Ber.Tlv("9F03", start.Skip(10).Take(6).ToArray())).Concat(Ber.Tlv("9C", new[] { start[9] }))
                    .Concat(Ber.Tlv("5F2A", start.Skip(16).Take(2).ToArray())).Concat(Ber.Tlv("50", Encoding.ASCII.GetBytes(CardApplications[application])))
                    .Concat(Ber.Tlv("9F26", TestDukpt.CbcMac(TestDukpt.BDK, start))).ToArray();
                ARPC = new TaskCompletionSource<byte[]>();
                Notify("ARQC", WithLength(Ber.Tlv("F9", Ber.Tlv("DFDF25", dsn).Concat(Ber.Tlv("DFDF54", ksn)).Concat(Ber.Tlv("DFDF55", new byte[] { 0x01 })).Concat(Ber.Tlv("FA", Ber.Tlv("70", emv))).ToArray())));
                var arpc = await Wait(ARPC, 30);
                if (Stopped) { result = 0x10; return; }
                var code = arpc == null ? null : Ber.Find(Ber.First(arpc), "8A");
                result = (byte)(code == null ? 0x02 : code.SequenceEqual(new byte[] { 0x30, 0x30 }) ? 0x00 : 0x01);
            }
            finally
            {
                Selection = ARPC = null;
                Running = false;
                Notify("Result", new byte[] { (byte)(CardNeedsSignature && result == 0 ? 0x01 : 0x00) }.Concat(WithLength(Ber.Tlv("DFDF1A", new[] { result }))).ToArray());
            }
        }
    }
}
