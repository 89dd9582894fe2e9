namespace AESDUKPTCore
{
    /// <summary>
    /// Implementation of IAESDukptEncryptRequest interface
    /// <seealso cref="IAESDukptEncryptRequest"/>
    /// </summary>
    public class CAESDukptEncryptRequest : IAESDukptEncryptRequest
    {
        /// <summary>
        /// The property of BaseDerivationKeyName
        /// </summary>
        public string BaseDerivationKeyName { get; set; }

        /// <summary>
        /// The property of KeySize
        /// </summary>
        public int KeySize { get; set; }

        /// <summary>
        /// The property of KSN
        /// </summary>
        public string KSN { get; set; }

        /// <summary>
        /// The property of ClearData
        /// </summary>
        public string ClearData { get; set; }
    }
}
