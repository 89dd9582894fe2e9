namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The PIN Request Result Class Interface
    /// </summary>
    public interface IPinRequestResult
    {
        /// <summary>
        /// Returns the Status of the Acquisition of the PIN after the Request was performed.
        /// </summary>
        PinRequestStatus Status { get;  }
        /// <summary>
        /// Sequence of the PIN Number  
        /// </summary>
        string SequenceNo { get; }
        /// <summary>
        /// Encrypted PIN Block.  The PIN in Encrypted in format for the Payment Processor to Receive
        /// </summary>
        string EPB { get; }
        
    }

    /// <summary>
    /// PIN Request Status Enumeration
    /// </summary>
    public enum PinRequestStatus 
    {
        /// <summary>
        /// Error : An Error Occured.  May be due to Request Pin was not requested when calling the GetPin method
        /// </summary>
        Error = -1,
        /// <summary>
        /// Success : The PIN was Entered by the User and Received by the Device
        /// </summary>
        PinEntered = 0,
        /// <summary>
        /// The Use Cancelled  
        /// </summary>
        UserCancelled = 1,
        /// <summary>
        /// The Host / Process Cancelled the request
        /// </summary>
        HostCancelled = 2,
        /// <summary>
        /// The User did not enter the PIN before the Time out value set during the Request.  
        /// </summary>
        TimeOut = 3
    }
}
