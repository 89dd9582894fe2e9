/*
 * Host-side screen that the EMV flow asks for a selection index, PIN entry, a message, clearing,
 * or a signature.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IEMVHostScreen
    {
        Task<int> Select(string Title, IEnumerable<string> Options);
        Task<IPinRequestResult> InputPIN(string Title);
        Task<bool> DisplayMessage(string Information);
        Task<bool> Clear();
        Task<string> GetSignature();
    }
}
