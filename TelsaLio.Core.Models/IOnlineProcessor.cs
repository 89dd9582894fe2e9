using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Online Processor Class Interface to connect with an Online Processor / Payment Processor
    /// </summary>
    public interface IOnlineProcessor
    {
        /// <summary>
        /// Asynchronous method to connect with the Payment Processor by sending ARQC and retuning the TC (Transaction Certificate) if the ARQC is Approved.
        /// </summary>
        /// <param name="ARQC">IData Item</param>
        /// <returns>Returns the IData configured TC (Transaction Certificate) object, after the Payment Process agrees to the ARQV Transaction.  Returns null if declined.</returns>
        Task<IData> ProcessARQC(IData ARQC);
    }
}
