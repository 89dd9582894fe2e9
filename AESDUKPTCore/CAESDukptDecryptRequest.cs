namespace AESDUKPTCore
{
    /// <summary>
    /// Implementation of IAESDukptDecryptRequest interface
    /// <seealso cref="IAESDukptDecryptRequest"/>
    /// </summary>
    public class CAESDukptDecryptRequest : IAESDukptDecryptRequest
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
        /// The property of EncryptedData
        /// </summary>
        public string EncryptedData { get; set; }
    }
}
