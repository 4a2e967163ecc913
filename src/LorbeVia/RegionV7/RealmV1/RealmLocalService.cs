using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1
{
    /// <summary>
    /// The local realm runs as its own service on 127.0.0.1 (2770 plain, 2771 shared); the client
    /// does not start it. Ensure makes sure it answers its health check before a local connect
    /// asks it for a profile, retrying briefly in case it is still starting.
    /// </summary>
    public static class RealmLocalService
    {
        const int Attempts = 3;
        const float RetryDelay = 1f;

        public static async Task Ensure()
        {
            string failure = "Start the local realm service, then connect.";
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                if (attempt > 0)
                {
                    float resume = Time.realtimeSinceStartup + RetryDelay;
                    while (Time.realtimeSinceStartup < resume) await Task.Yield();
                }
                using (var request = new UnityWebRequest(SaltrockRealm.Endpoint + "/api/health", "GET"))
                {
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.timeout = 4;
                    var operation = request.SendWebRequest();
                    while (!operation.isDone) await Task.Yield();
                    // No reply at all means the service is not up yet; any reply is final.
                    if (request.responseCode == 0) continue;
                    // As with the hosted realm's check, a 200 from the health route means available.
                    if (request.responseCode == 200) return;
                    failure = "The local realm service is not ready (status " + request.responseCode + ").";
                    break;
                }
            }
            throw new Exception(failure);
        }
    }
}
