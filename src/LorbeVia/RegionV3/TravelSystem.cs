/*
 * MineInteriorRegion keeps a static set of enabled regions, so IsDry can ask whether a point lies
 * inside any enclosed shell. RegionEnvironment waits for the world to report ready, then sets up
 * the player camera, hands it to the Cozy weather system and raises Ready.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV3
{
    public sealed class MineInteriorRegion : MonoBehaviour
    {
        private static readonly System.Collections.Generic.HashSet<MineInteriorRegion> regions = new System.Collections.Generic.HashSet<MineInteriorRegion>();
        public MeshCollider shell;
        void OnEnable() => regions.Add(this);
        void OnDisable() => regions.Remove(this);
        /// <summary>
        /// A point counts as inside only if it lies within the enabled shell's bounds, a downward
        /// ray within 60 units hits a mostly upward-facing surface (normal y above 0.35), and an
        /// upward ray also hits the shell. The shell therefore needs both a floor and a ceiling.
        /// </summary>
        public bool Contains(Vector3 p) => shell && shell.enabled && shell.bounds.Contains(p) && shell.Raycast(new Ray(p, Vector3.down), out var down, 60f) && down.normal.y > 0.35f && shell.Raycast(new Ray(p, Vector3.up), out _, 60f);
        public static bool IsDry(Vector3 p) { foreach (var r in regions) if (r && r.Contains(p)) return true; return false; }
    }

    public sealed class RegionEnvironment : MonoBehaviour
    {
        public RegionWorld world;
        public GameObject saltrockWater, sourceWater;
        public DistantLands.Cozy.CozyWeather cozy;
        public bool Ready { get; private set; }
        System.Collections.IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            // Depth and colour textures are requested from URP, and the far plane is pushed to
            // 4500 before Cozy takes over the camera.
            var cam = world.player.cameraTransform.GetComponent<Camera>(); cam.farClipPlane=4500; cam.GetUniversalAdditionalCameraData().requiresDepthTexture=true; cam.GetUniversalAdditionalCameraData().requiresColorTexture=true; cam.clearFlags=CameraClearFlags.SolidColor;
            if (cozy) { cozy.handleSceneLighting=false; cozy.lockToCamera=DistantLands.Cozy.CozyWeather.LockToCameraStyle.useCameraHeight; cozy.cozyCamera=cam; cozy.gameObject.SetActive(true); }
            Ready = true;
        }
    }
}
