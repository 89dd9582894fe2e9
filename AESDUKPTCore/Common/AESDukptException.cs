/*
 * Exception used by the DUKPT service; its message constructor prefixes "Error Message: ", so
 * wrapping an existing instance's Message nests the prefix.
 */
using System;
namespace AESDUKPTCore.Common
{
    [Serializable]
    public class AESDukptException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AESDukptException()
            : base()
        {

        }

        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="errMsg"></param>
        public AESDukptException(string errMsg)
            : base(string.Format("Error Message: {0}", errMsg))
        {
        }
    }
}
