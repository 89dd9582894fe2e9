/*
 * Plain settable properties that carry a decryption's status values and the decrypted data.
 */
namespace AESDUKPTCore.AESDUKPT
{
    public class CAESDukptDecryptResponse : IAESDukptDecryptResponse
    {
        public int StatusCode { get; set; }

        public int StatusText { get; set; }

        public string DecryptedData { get; set; }
    }
}
