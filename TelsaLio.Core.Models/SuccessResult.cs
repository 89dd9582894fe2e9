/*
 * Shorthand for a BasicResult with the Success code, an empty message and an attached object.
 */
namespace TelsaLio.Core.Models
{
    public class SuccessResult:BasicResult
    {
        public SuccessResult(object x) : base(Core.Models.ResultCode.Success, "", x) { }
    }
}
