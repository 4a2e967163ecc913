/*
 * Waits in a coroutine until the world reports ready, then sets up the player's camera with a 4500
 * far plane, depth and color textures and a solid-color clear. If a Cozy weather object is
 * assigned, it hands that camera to Cozy with scene lighting off before Ready is raised.
 */
using System.Collections;
using DistantLands.Cozy;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV1
{
    public sealed class RegionEnvironment : MonoBehaviour
    {
        public RegionWorld world;
        public GameObject saltrockWater, sourceWater;
        public CozyWeather cozy;
        public bool Ready { get; private set; }

        /// <summary>
        /// The loop yields one frame at a time, so world.player is only read after world.Ready
        /// turns true.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            Camera cam = world.player.cameraTransform.GetComponent<Camera>();
            cam.farClipPlane = 4500;
            cam.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            cam.GetUniversalAdditionalCameraData().requiresColorTexture = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            if (cozy)
            {
                cozy.handleSceneLighting = false;
                cozy.lockToCamera = CozyWeather.LockToCameraStyle.Position;
                cozy.cozyCamera = cam;
                cozy.gameObject.SetActive(true);
            }
            Ready = true;
        }

    }
}
