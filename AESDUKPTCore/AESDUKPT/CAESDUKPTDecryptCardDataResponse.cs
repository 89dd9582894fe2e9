/*
 * Plain settable properties that carry the key details and the KSN, the decrypted tracks as a list
 * of strings, the MagnePrint, and a status code with its description.
 */
using System.Collections.Generic;
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    public class CAESDUKPTDecryptCardDataResponse : IAESDUKPTDecryptCardDataResponse
    {
        public string BaseDerivationKeyID { get; set; }

        public KeyType WorkingKeyType { get; set; }

        public KeyUsage WorkingKeyUsage { get; set; }

        public string KSN { get; set; }

        public List<string> DecryptedTrackData { get; set; }

        public string DecryptedMagnePrint { get; set; }

        public int StatusCode { get; set; }

        public string StatusDescription { get; set; }
    }
}
