using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Manual Card Data Class Interface
    /// </summary>
    public interface IManualCardData : IResult , IData
    {
        /// <summary>
        /// Retrieve the Cardholder Name is available
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Cardholder Name</returns>
        string GetName(object HSM);
        /// <summary>
        /// Retrieve the PAN of the Manual Card Entry 
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>PAN</returns>
        string GetPAN(object HSM);
        /// <summary>
        /// Retrieve the Expiration Date of the Manual Card Entry 
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Expiration Date</returns>
        string GetDate(object HSM);
        /// <summary>
        /// Retrieve the CVC Code of the Manual Card Entry 
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>CVC Code</returns>
        string GetCVC(object HSM);
    }

    /// <summary>
    /// The Manual Card Entry Class Interface
    /// </summary>
    public interface IManualCardEntry
    {
        /// <summary>
        /// Exposed Event Handler to return IManualCardData Data, Once Requested ManualCardEntry
        /// </summary>
        event EventHandler<IManualCardData> OnManualCardData;
        
        /// <summary>
        /// Asynchronous Function to enable the Device to capture a the card data manually from the device keypad.
        /// </summary>
        /// <param name="Timeout">Timeout Value in Secs.</param>
        /// <param name="PanLengthMode">Lenght Mode Enumeration</param>
        /// <param name="FieldOptions">Field Option Enumeration</param>
        /// <param name="UsePanForPinBlock"></param>
        /// <param name="QwickCodeMode"></param>
        /// <param name="BeeperMode"></param>
        /// <returns></returns>
        Task<IResult> RequestManualCard(int Timeout, int PanLengthMode, int FieldOptions, bool UsePanForPinBlock, bool QwickCodeMode, int BeeperMode);
        /// <summary>
        /// Sets a Transaction option for the request
        /// </summary>
        /// <param name="option">Transaction Option Object</param>
        void SetOption(ITransactionOptions option);
        /// <summary>
        /// Sets a Transaction option for the request
        /// </summary>
        /// <param name="Key">Transaction Option Key</param>
        /// <param name="Value">Transaction Option Vaule for the Key</param>
        void SetOption(string Key, string Value);

    }
}
