using System;
using System.Collections.Generic;
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    /// <summary>
    /// Implementation of IAESDUKPTEncryptCardDataResponse interface
    /// <seealso cref="IAESDUKPTEncryptCardDataResponse"/>
    /// </summary>
    public class CAESDUKPTEncryptCardDataResponse : IAESDUKPTEncryptCardDataResponse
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
        /// The property of EncryptedTrackData
        /// </summary>
        public List<string> EncryptedTrackData { get; set; }

        /// <summary>
        /// The property of EncryptedMagnePrint
        /// </summary>
        public string EncryptedMagnePrint { get; set; }

        /// <summary>
        /// The property of StatusCode
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// The property of StatusDescription
        /// </summary>
        public string StatusDescription { get; set; }
    }
}
