/*
 * Plain settable properties that carry encrypted data as a string, with its status values.
 */
namespace AESDUKPTCore.AESDUKPT
{
    public class CAESDukptEncryptResponse : IAESDukptEncryptResponse
    {
        public int StatusCode { get; set; }

        public int StatusText { get; set; }

        public string EncryptedData { get; set; }
    }
}
