/*
 * Exception whose message constructor prefixes the text with "Error Message: " before passing it
 * to Exception.
 */
using System;
namespace AESDUKPTCore.Common
{
    [Serializable]
    public class AESDUKPTCoreException : Exception
    {
        public AESDUKPTCoreException()
            : base()
        {
        }

        public AESDUKPTCoreException(string errMsg) : base(string.Format("Error Message: {0}", errMsg))
        {
        }
    }
}
