/*
 * A result that also exposes a serial number and a token as hex strings.
 */
namespace TelsaLio.Core.Models
{
    public interface IChallengeResult : IResult
    {
        string HexSerialNumber { get; }
        string HexToken { get; }
        string Reserved { get; }
    }
}
