using UnityEngine;

using MeldeMex.Net;

namespace MeldeMex
{
    /// <summary>
    /// Switches the scene's presentation between online and offline: the legacy
    /// weather and directional lights run only online, while the offline content
    /// shows only offline, where the hero starts at a fixed spawn.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class SaltrockAtmosphere : MonoBehaviour
    {
        public GameObject offlineContent;
        public WeatherDirector legacyWeather;
        public Light[] legacyDirectionalLights;
        public Transform hero;
        public ExplorerCamera followCamera;
        public Vector3 offlineSpawn;

        bool online;

        /// <summary>
        /// The class runs at order -10000, so the content switch and hero placement happen before
        /// other scripts run.
        /// </summary>
        void Awake()
        {
            Apply();
            // Placement happens only at wake. A later switch to offline changes the content but
            // doesn't move the hero.
            if (!online && hero)
            {
                // Facing 90° yaw, which is along +X.
                hero.SetPositionAndRotation(offlineSpawn, Quaternion.Euler(0, 90, 0));
                if (followCamera)
                {
                    followCamera.yaw = 65;
                    followCamera.pitch = 40;
                    followCamera.distance = 19;
                }
            }
        }

        void Update()
        {
            // Reapplies only when the online state changes.
            if (online != NetSession.Online) Apply();
        }

        void Apply()
        {
            online = NetSession.Online;
            if (offlineContent) offlineContent.SetActive(!online);
            if (legacyWeather) legacyWeather.enabled = online;
            // With no light array, the lights are left as they are.
            if (legacyDirectionalLights == null) return;
            foreach (var light in legacyDirectionalLights)
                if (light) light.enabled = online;
        }
    }
}
