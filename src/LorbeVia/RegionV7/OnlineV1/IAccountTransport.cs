using System.Threading.Tasks;

namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    // The account's HTTP seam: OnlineAccount talks through it so the session logic does not
    // depend on UnityWebRequest. body, apiKey and bearer may be null.
    public interface IAccountTransport
    {
        Task<AccountReply> Send(string method, string url, string body, string apiKey, string bearer);
    }
}
