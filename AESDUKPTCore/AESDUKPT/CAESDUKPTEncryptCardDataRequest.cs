using System;
using System.Collections.Generic;
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    /// <summary>
    /// Implementation of IAESDUKPTEncryptCardDataRequest interface
    /// <seealso cref="IAESDUKPTEncryptCardDataRequest"/>
    /// </summary>
    public class CAESDUKPTEncryptCardDataRequest : IAESDUKPTEncryptCardDataRequest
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
        /// The property of TrackData for encryption
        /// </summary>
        public List<string> TrackData { get; set; }

        /// <summary>
        /// The property of MagnePrint for encryption
        /// </summary>
        public string MagnePrint { get; set; }
    }
}
