using System;
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    /// <summary>
    /// Implementation of IAESDUKPTGenerateCMACRequest interface
    /// <seealso cref="IAESDUKPTGenerateCMACRequest"/>
    /// </summary>
    public class CAESDUKPTGenerateCMACRequest : IAESDUKPTGenerateCMACRequest
    {
        /// <summary>
        /// The property of BaseDerivationKeyID
        /// </summary>
        public string BaseDerivationKeyID { get; set; }

        /// <summary>
        /// The property of WorkingKeyType
        /// </summary>
        public KeyType WorkingKeyType { get; set; }

        /// <summary>
        /// The property of WorkingKeyUsage
        /// </summary>
        public KeyUsage WorkingKeyUsage { get; set; }

        /// <summary>
        /// The property of KSN
        /// </summary>
        public String KSN { get; set; }

        /// <summary>
        /// The property of Data
        /// </summary>
        public string Data { get; set; }
    }
}
