namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Basic pin request class
    /// </summary>
    public class BasicPinRequestResult : IPinRequestResult
    {
        /// <summary>
        /// Pin request status
        /// </summary>
        public PinRequestStatus Status { get; set; }

        /// <summary>
        /// The sequence number.
        /// </summary>
        public string SequenceNo { get; set; }

        /// <summary>
        /// The encrypted PIN Block
        /// </summary>
        public string EPB { get; set; }

        /// <summary>
        /// Constructor with status, sequence no, and epb.
        /// </summary>
        /// <param name="Status"></param>
        /// <param name="SN"></param>
        /// <param name="EPB"></param>
        public BasicPinRequestResult(PinRequestStatus Status, string SN, string EPB)
        {
            this.Status = Status;
            this.SequenceNo = SN;
            this.EPB = EPB;
        }

        /// <summary>
        /// To string for debug
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The encrypted PIN block is included in this text.
            return string.Format("Status - {0}, SN - {1}, EPB - {2}", Status, SequenceNo, EPB);
        }
    }
}
