using System;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Basic result class
    /// </summary>
    public class BasicResult : IResult
    {
        /// <summary>
        /// Result code
        /// </summary>
        public int ResultCode { get; set; }

        /// <summary>
        /// Result message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The Exception object attached with this result.
        /// </summary>
        public object AttachedObject { get; set; }

        /// <summary>
        /// Sub error code.
        /// </summary>
        public uint SubErrorCode { get; set; }

        /// <summary>
        /// Constructor with result code, message, and attached object
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Message"></param>
        /// <param name="Object"></param>
        public BasicResult(int Code, string Message, object Object = null)
        {
            this.ResultCode = Code;
            this.Message = Message;
            this.AttachedObject = Object;
        }

        /// <summary>
        /// Constructor with a exception
        /// </summary>
        /// <param name="e"></param>
        public BasicResult(Exception e)
        {
            this.ResultCode = -1;
            Message = e.Message;
            AttachedObject = e;
        }

        /// <summary>
        /// Convert to string for debug
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The attached object is appended on a new line only when one is present.
            return string.Format("Result ({0}), Message ({1}), Sub Error ({2})", ResultCode, Message, SubErrorCode) + (AttachedObject == null ? "" : string.Format("\r\n + Attached Object - {0}", AttachedObject));
        }

        /// <summary>
        /// The success instance
        /// </summary>
        public static BasicResult Success = new BasicResult(Core.Models.ResultCode.Success, "Success");
        public static BasicResult Failed = new BasicResult(Core.Models.ResultCode.Failed, "Failed");
        /// <summary>
        /// Shares its code with NotSupported, so the two can only be told apart by the message.
        /// </summary>
        public static BasicResult NotImplemented = new BasicResult(Core.Models.ResultCode.NotSupport, "Not implemented");
        public static BasicResult NotSupported = new BasicResult(Core.Models.ResultCode.NotSupport, "Not supported");

        /// <summary>
        /// Check if this result object meanings success by
        /// if result code is 0.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsSuccess()
        {
            // Success means only code 0; SubErrorCode is ignored.
            return ResultCode == Core.Models.ResultCode.Success;
        }
    }
}
