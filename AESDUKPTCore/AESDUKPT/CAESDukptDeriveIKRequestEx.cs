/*
 * Carries an initial-key derivation request whose base key is given directly as hex.
 */
using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    public class CAESDukptDeriveIKRequestEx : IAESDukptDeriveIKRequestEx
    {
        public string BaseKey { get; set; }
        public KeyType keyType { get; set; }
        public string InitialKeyID { get; set; }
    }
}
