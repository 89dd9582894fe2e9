using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Signature Capture Device Class Interface, 
    /// </summary>
    public interface ISignatureCaptureDevice
    {
        /// <summary>
        /// Impplement onSignatureStatus Event Handler to output signature status.
        /// </summary>
        event EventHandler<IResult> onSignatureStatus;

        /// <summary>
        /// Asynchronous method to request the ISignatureCaptureDevice for a signature captures from the User
        /// </summary>
        /// <param name="TimeOut">Time out of the request</param>
        /// <param name="Option">Option for the Request.  Reserved for Future Use</param>
        /// <returns>IResult.  IResult.IsSuccess() is True if Success, otherwise false</returns>
        Task<IResult> GetSignature(int TimeOut, int Option);
        /// <summary>
        /// Asynchronous method to retrieve the Signature Data for the Signature Id
        /// </summary>
        /// <param name="SignatureId">Signature ID</param>
        /// <returns>IResult with the Signature Data.</returns>
        Task<IResult> GetSignatureData(object SignatureId);
        /// <summary>
        /// Asynchronous method to Cancel a Signature Capture Request
        /// </summary>
        /// <returns>IResult.  IResult.IsSuccess() is True if Success, otherwise false</returns>
        Task<IResult> Cancel();
    }

    /// <summary>
    /// The Signature Data Class Interface
    /// </summary>
    public interface ISignatureData : IData
    {
        /// <summary>
        /// Returns the Signature Image, if an image is available
        /// </summary>
        /// <returns>Returns the Scanned Signature Image captured from the ISignatueCaptureDevice</returns>
        ImageSource  GetImage();
    }


}
