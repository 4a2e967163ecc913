/*
 * Sends one HTTP request per call through UnityWebRequest and returns its status code and body
 * text, leaving the meaning of each status to OnlineAccount.
 */
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    public sealed class UnityAccountTransport : IAccountTransport
    {
        public async Task<AccountReply> Send(string method, string url, string body, string apiKey, string bearer)
        {
            using (var request = new UnityWebRequest(url, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                // The timeout is in seconds, and redirects are not followed.
                request.timeout = 12;
                request.redirectLimit = 0;
                // A null body sends no upload data and no JSON content type, as for the GET calls.
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(apiKey)) request.SetRequestHeader("apikey", apiKey);
                if (!string.IsNullOrEmpty(bearer)) request.SetRequestHeader("Authorization", "Bearer " + bearer);
                var operation = request.SendWebRequest();
                while (!operation.isDone) await Task.Yield();
                // Only network and data-processing failures throw. HTTP error statuses come back
                // as normal replies so callers can map them to messages.
                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError)
                    throw new AccountFailure("Cannot reach the online service. Check your connection and try again.");
                return new AccountReply { status = (int)request.responseCode, body = request.downloadHandler.text };
            }
        }
    }
}
