using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Processs Data Class Interface.
    /// </summary>
    public interface IProcessData
    {
        /// <summary>
        /// Asynchronous command to process the card data for the transaction
        /// </summary>
        /// <param name="Data">Data to be Processed</param>
        /// <returns></returns>
        Task ProcessData(IData Data);
    }
}
