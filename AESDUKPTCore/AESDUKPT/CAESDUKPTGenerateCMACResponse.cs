namespace AESDUKPTCore.AESDUKPT
{
    /// <summary>
    /// Implementation of IAESDUKPTGenerateCMACResponse interface
    /// <seealso cref="IAESDUKPTGenerateCMACResponse"/>
    /// </summary>
    public class CAESDUKPTGenerateCMACResponse : IAESDUKPTGenerateCMACResponse
    {
        /// <summary>
        /// The property of StatusCode
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// The property of StatusDescription
        /// </summary>
        public string StatusDescription { get; set; }

        /// <summary>
        /// The property of MAC
        /// </summary>
        public string MAC { get; set; }
    }
}
