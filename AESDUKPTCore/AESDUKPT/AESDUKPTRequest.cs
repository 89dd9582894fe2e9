/*
 * Plain settable properties that carry one DUKPT request's base key ID, working key type and
 * usage, KSN and data.
 */
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    public class AESDUKPTRequest : IAESDUKPTRequest
    {
        public string BaseDerivationKeyID { get; set; }

        public KeyType WorkingKeyType { get; set; }

        public KeyUsage WorkingKeyUsage { get; set; }

        public string KSN { get; set; }

        public string Data { get; set; }
    }
}
