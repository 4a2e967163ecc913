using System;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1
{
    /// <summary>
    /// The local realm runs as its own service on 127.0.0.1 (2770 plain, 2771 shared); the client
    /// does not start it. Ensure makes sure it answers its health check before a local connect
    /// asks it for a profile.
    /// </summary>
    public static class RealmLocalService
    {
        public static async Task Ensure()
        {
            using (var request = new UnityWebRequest(SaltrockRealm.Endpoint + "/api/health", "GET"))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 4;
                var operation = request.SendWebRequest();
                while (!operation.isDone) await Task.Yield();
                // As with the hosted realm's check, a 200 from the health route means available;
                // no reply at all means the service is not running.
                if (request.responseCode == 200) return;
                throw new Exception(request.responseCode == 0 ? "Start the local realm service, then connect."
                    : "The local realm service is not ready (status " + request.responseCode + ").");
            }
        }
    }
}
