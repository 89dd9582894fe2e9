using System.Threading.Tasks;

namespace TelsaLio.Core.Models.Models
{
    /// <summary>
    /// The PIN Device Class Interface
    /// </summary>
    public interface IPinDevice
    {
        /// <summary>
        /// Asynchronous method to request the User to enter a PIN
        /// </summary>
        /// <param name="TimeOut">Time out of the request</param>
        /// <returns>IResult.  IResult.IsSuccess() is True if Success, otherwise false</returns>
        Task<IResult> RequestPin(int TimeOut);
        /// <summary>
        /// Asynchronous method to retrieve the PIN after the request
        /// </summary>
        /// <returns>PIN Request Result</returns>
        Task<IPinRequestResult> GetPIN();
    }
}
