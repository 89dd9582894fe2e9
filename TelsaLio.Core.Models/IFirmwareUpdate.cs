using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Firmware Update Class Interface
    /// </summary>
    public interface IFirmwareUpdate
    {
        /// <summary>
        /// Impplement ProgressUpdate Event Handler to output progress of the Firmware Update.
        /// </summary>
        event EventHandler<FirmwareUpdateEventArgs> ProgressUpdated;
        /// <summary>
        /// A Flag used to indicate if the Firmware Update can be cancelled.
        /// </summary>
        bool CanCancel { get; }
        /// <summary>
        /// Array of strings indicate the List of valaible Targets of the Firmware Update.
        /// </summary>
        /// <returns>String Array of Targets</returns>
        string[] GetTargets();

        /// <summary>
        /// Asynchronous Firmware Update Class Method.   
        /// </summary>
        /// <param name="Data">Byte Array of Firmware Update File </param>
        /// <param name="HSM">HSM Object</param>
        /// <param name="Target">Optional: Select the Target Device to Update the Firmware</param>
        /// <param name="Option">Option: Reserved Parameter</param>
        /// <returns>IResult Items displaying Success.  IResult.IsSuccess() returns true, otherwise failed.
        /// Failed message can be found in IResult.Message </returns>
        Task<IResult> Update(Byte[] Data, object HSM, string Target = "", int Option = 0);
       /// <summary>
       /// Asynchronous Command to Cancel the Firmware Update
       /// </summary>
       /// <returns>true if success, false otherwise</returns>
        Task<bool> Cancel();
    }
}
