// Stand-in for the PIN pad key-exchange types (CrypteraPinPad) that the oDynamo models hand
// their key exchange through: the called members only.
using System.Threading.Tasks;

namespace CrypteraPinPad
{
    public interface IKeyExchangeToken
    {
    }

    public interface IKeyExchangeKCV
    {
        string Secret { get; set; }
        string KCV { get; set; }
    }

    public interface IKeyExchangeReceiver
    {
        Task<IKeyExchangeToken> ExchangeToken(IKeyExchangeToken Token);
        Task<IKeyExchangeKCV> LoadLinkKey(IKeyExchangeKCV Key);
        Task<bool> LoadPEK(IKeyExchangeToken Token);
    }

    /// <summary>
    /// A token as hex; ToString gives the hex.
    /// </summary>
    public class CrypteraKeyExchangeToken : IKeyExchangeToken
    {
        readonly string hex;

        public CrypteraKeyExchangeToken(string hex)
        {
            this.hex = hex;
        }

        public override string ToString()
        {
            return hex;
        }
    }
}
