/*
 * Ties results to exceptions. FailedResult builds a failed BasicResult, optionally with a
 * sub-error code. ResultException carries an IResult so that catch blocks can return it directly.
 */
using System;

namespace TelsaLio.Core.Models
{
    public class FailedResult:BasicResult
    {
        public FailedResult(object x) : base(Core.Models.ResultCode.Failed, "", x) { }

        public FailedResult(string s, object x) : base(Core.Models.ResultCode.Failed, s, x) { }

        /// <summary>
        /// The uint goes into SubErrorCode; the main result code stays Failed.
        /// </summary>
        public FailedResult(uint code,string s, object x) : base(Core.Models.ResultCode.Failed, s, x) { SubErrorCode = code; }
    }

    public class ResultException : Exception
    {

        public IResult Result { get; internal set; }

        public ResultException(int Code, string Message, object Object = null) : base(Message)
        {
            Result = new BasicResult(Code, Message, Object);
        }

        public ResultException(IResult Result) : base(Result.Message)
        {
            this.Result = Result;
        }

        /// <summary>
        /// Shows the carried result instead of the exception's message and stack trace.
        /// </summary>
        public override string ToString()
        {
            return Result.ToString();
        }
    }
}
