/*
 * Plain settable properties that carry a derived initial key as a string, with its status values.
 */
namespace AESDUKPTCore.AESDUKPT
{
    public class CAESDukptDeriveIKResponse : IAESDukptDeriveIKResponse
    {
        public int StatusCode { get; set; }

        public int StatusText { get; set; }

        public string DerivedInitialKey { get; set; }
    }
}
