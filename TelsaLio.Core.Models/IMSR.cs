using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Magnetic Card Reader Class Interface
    /// </summary>
    public interface IMSR
    {
        /// <summary>
        /// Impplement OnCardStateChanged Event Handler to return IData object, when the Magneti Card has been Inserted or Removed.
        /// </summary>
        event EventHandler<IData> OnCardStateChanged;
        /// <summary>
        /// Impplement OnMSRData Event Handler to return IMSRData object, when new Magnetic Card has been Read.
        /// </summary>
        event EventHandler<IMSRData> OnMSRData;

        /// <summary>
        /// Command to Arm the device, once it has been Disarm.  Bool True (Success) otherwise False (Error)
        /// </summary>
        /// <returns>Bool true if Success, otherwise Failed</returns>
        bool Arm();

        /// <summary>
        /// Returns a Bool flag if the device requires Arming.
        /// </summary>
        bool NeedArm { get; }

        /// <summary>
        /// Enables the Telsalio Card Reader to be Read a Magnetic Card.
        /// </summary>
        /// <returns>Bool - True if Success.  False otherwise.</returns>
        Task<Boolean> GetMSRData();       
    }
}
