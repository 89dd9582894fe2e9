/*
 * Status codes with Description attributes giving their display text; NO_ERR is zero.
 */
using System.ComponentModel;
namespace AESDUKPTCore.Common
{
    public enum ErrorCodes
    {
        [Description("OK")]
        NO_ERR = 0,
        [Description("Unable to decrypt track data")]
        ERR_DECRYPT_TRACK_DATA = 1,
        [Description("Unknown Error")]
        ERR_UNKNOWN = 2,
    }
}
