/*
 * IData for the end-of-transaction outcome, built from a one-byte code and an optional second
 * byte. The description comes from an explicit argument or, failing that, from the static outcome
 * table. The constructors set Value to the code as two uppercase hex digits. GetTLVs rebuilds the
 * DFDF1A entry, and DFDF1B when HasAdditionalData is true, from the stored bytes rather than by
 * parsing Value. Two shared static instances hold the manual-entry and quick-chip codes.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models{
    public class TransactionOutComeData : IData
    {
        /// <summary>
        /// Lookup from outcome code to text. A code that is not listed leaves Description null
        /// unless text is passed in.
        /// </summary>
        private static Dictionary<byte, string> DynaProOutCome = new Dictionary<byte, string>() {
            { 0, "Approved" },
            { 1, "Declined" },
            { 2, "Error" },
            { 3, "Timeout" },
            { 0x10, "Cancelled by Host" },
            { 0x11, "Confirm Amount No" },
            { 0x12, "Confirm Amount Timeout" },
            { 0x13, "Confirm Amount Cancel" },
            { 0x14, "MSR Select Credit" },
            { 0x15, "MSR Select Debit" },
            { 0x16, "MSR Select Credit/Debit Timeout" },
            { 0x17, "MSR Select Credit/Debit Cancel" },
            { 0x18, "Signature Capture Cancelled by Host" },
            { 0x19, "Signature Capture Timeout" },
            { 0x1A, "Signature Capture Cancelled by Cardholder" },
            { 0x1B, "PIN Entry Cancelled by Host" },
            { 0x1C, "PIN Entry Timeout" },
            { 0x1D, "PIN Entry Cancelled by Cardholder" },
            { 0x1E, "Manual Selection Cancelled by Host" },
            { 0x1F, "Manual Selection Timeout" },
            { 0x20, "Manual Selection Cancelled by Cardholder" },
            { 0x21, "Waiting For Card Cancelled by Host" },
            { 0x22, "Waiting For Card Timeout" },
            { 0x23, "Waiting For Card Cancelled by Cardholder" },
            { 0x24, "Waiting For Card ICC Seated" },
            { 0x25, "Waiting For Card MSR Swiped" },
            {0xF0, "Manual Card Entry"},
            {0xF1,"Quick Chip"},
            { 0xff, "Unknown" },
        };

        /// <summary>
        /// Shared static instances with public setters and a public field, so any change made
        /// through one reference is seen by every user.
        /// </summary>
        public static TransactionOutComeData QuickChip = new TransactionOutComeData("F1");

        public static TransactionOutComeData ManualCardEntry = new TransactionOutComeData("F0");

        /// <summary>
        /// Decides whether GetTLVs emits DFDF1B; only the two-byte constructor sets it true.
        /// </summary>
        public bool HasAdditionalData = false;

        public string Type { get { return "EndOfTransaction"; } }

        /// <summary>
        /// 1A byte (0-0xff) of DFDF1A tag
        /// </summary>
        public string Value { get; internal set; }

        public bool IsTLV { get { return true; } }

        /// <summary>
        /// 1A byte (0-0xff) of DFDF1A tag
        /// </summary>
        public byte DFDF1A { get; set; }

        /// <summary>
        /// 1B byte (0-0xff) of DFDF1B tag, if presents
        /// </summary>
        public byte DFDF1B { get; set; }

        /// <summary>
        /// Description of DFDF1A code
        /// </summary>
        public string Description { get; internal set; }

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            var x = new List<TLV>();
            // Entries come from the byte properties on each call, so a later assignment to DFDF1A
            // shows up here but not in Value.
            x.Add(new TLV("DFDF1A", DFDF1A.ToString("X2"), -1));
            if (HasAdditionalData)
                x.Add(new TLV("DFDF1B", DFDF1B.ToString("X2"), -1));
            return x;
        }

        public TransactionOutComeData(byte DFDF1A, string Description)
        {
            HasAdditionalData = false;
            SetDFDF1A(DFDF1A, Description);
        }

        /// <summary>
        /// Only the first converted byte is used: "1C" gives 0x1C, "PIN Entry Timeout". Any
        /// exception during conversion or indexing falls back to 0xFF, "Unknown".
        /// </summary>
        public TransactionOutComeData(string DFDF1A)
        {
            try
            {
                byte[] x = utils.HexStringToByteArray(DFDF1A);
                SetDFDF1A(x[0]);
            }
            catch
            {
                SetDFDF1A(0xff);
            }
        }

        /// <summary>
        /// Description defaults to empty, so the table text is used unless text is given.
        /// </summary>
        public TransactionOutComeData(byte DFDF1A, byte DFDF1B, string Description="")
        {
            HasAdditionalData = true;
            this.DFDF1B = DFDF1B;
            SetDFDF1A(DFDF1A, Description);
        }

        /// <summary>
        /// A blank Description falls back to the table. A code missing from the table keeps
        /// whatever Description held before.
        /// </summary>
        private void SetDFDF1A(byte DFDF1A, string Description = "")
        {
            this.DFDF1A = DFDF1A;
            if (string.IsNullOrWhiteSpace(Description))
            {
                if (DynaProOutCome.ContainsKey(DFDF1A))
                    this.Description = DynaProOutCome[DFDF1A];
            }
            else
                this.Description = Description;
            // "X2" pads to two uppercase digits: 0x1A becomes "1A" and 5 becomes "05".
            Value = DFDF1A.ToString("X2");
        }
    }
}
