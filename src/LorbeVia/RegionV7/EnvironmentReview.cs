/*
 * Once the world reports ready, sets up the player camera and the optional Cozy weather, then
 * raises its own Ready flag. Separately, instanced foliage batches are drawn each frame, but only
 * for one camera and only while that camera is within 340 units of the foliage bounds.
 */
using System.Collections;
using DistantLands.Cozy;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class RegionEnvironment : MonoBehaviour
    {
        public RegionWorld world;
        public GameObject saltrockWater;
        public GameObject sourceWater;
        public CozyWeather cozy;
        public bool Ready { get; private set; }

        /// <summary>
        /// Polls every frame until world.Ready, because the camera is reached through world.player.
        /// Ready is set only after the camera and Cozy have been configured, so other code can wait
        /// on it.
        /// </summary>
        private IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            var cam = world.player.cameraTransform.GetComponent<Camera>();
            var data = cam.GetUniversalAdditionalCameraData();
            cam.farClipPlane = 4500f;
            data.requiresDepthTexture = true; data.requiresColorTexture = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Cozy is optional. When present it is bound to this camera and its own scene-lighting
            // control is turned off.
            if (cozy)
            {
                cozy.handleSceneLighting = false; cozy.lockToCamera = CozyWeather.LockToCameraStyle.LockWithFixedOffset;
                cozy.cozyCamera = cam; cozy.gameObject.SetActive(true);
            }
            Ready = true;
        }
    }

    public sealed class RegionFoliage : MonoBehaviour
    {
        /// <summary>
        /// One batch is one DrawMeshInstanced call. The matrices length is the instance count, and
        /// that call accepts at most 1023 matrices.
        /// </summary>
        [System.Serializable] public class Batch { public Mesh mesh; public Material material; public int submesh; public Matrix4x4[] matrices; }
        public Batch[] batches;
        public int plants;
        public Bounds bounds;
        private Camera view;
        private void LateUpdate()
        {
            // The camera is found lazily, and found again if it has been destroyed. It falls back
            // to Camera.main when there are no travel controls.
            if (!view)
            {
                var p = FindAnyObjectByType<TravelControls>();
                view = p && p.cameraControl ? p.cameraControl.GetComponent<Camera>() : Camera.main;
            }
            // SqrDistance is zero inside the bounds and is compared with 340² = 115600, which
            // avoids a square root.
            if (batches == null || !view || bounds.SqrDistance(view.transform.position) > 340f * 340f) return;
            foreach (var b in batches)
                if (b.mesh && b.material && b.matrices.Length > 0)
                    Graphics.DrawMeshInstanced(b.mesh, b.submesh, b.material, b.matrices, b.matrices.Length, null, ShadowCastingMode.Off, true, 29, view);
        }
    }
}
