/*
 * Gives cameras an underwater look. A fog quad in front of each registered camera fades in as the
 * camera drops below the owner's waterLevel. An underside copy of the water surface is built, and
 * the original surface renderers are hidden while an underwater camera renders. Initialize must
 * run first. LateUpdate then waits for the controls, and once for the region environment, before
 * building the underside. BeginCamera and EndCamera share hiddenTravels to hide and restore
 * renderers around each camera's render. Everything this component creates goes into owned and is
 * destroyed with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV3
{
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Per-camera state. blend is the eased fog amount from 0 to 1.
        /// </summary>
        private sealed class View
        {
            public Camera camera;
            public GameObject quad;
            public Material material;
            public float blend;
        }
        private TravelControls owner;
        private readonly List<View> views = new List<View>();
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private readonly List<Renderer> upperTravels = new List<Renderer>();
        /// <summary>
        /// Maps each renderer hidden for the current camera to its earlier forceRenderingOff value,
        /// so restoring puts back what was there instead of false.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hiddenTravels = new Dictionary<Renderer, bool>();
        private bool surfaces;
        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            // Restoring on disable keeps surfaces from staying hidden if the component is turned
            // off between a begin and an end callback.
            RestoreTravels();
        }
        private void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Restoring first clears anything hidden for an earlier camera, so hiding applies only
            // to the camera now rendering.
            RestoreTravels();
            // Surfaces are hidden only for registered cameras more than 0.02 below waterLevel.
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f
                || !views.Exists(v => v.camera == camera)) return;
            foreach (Renderer travel in upperTravels)
                if (travel)
                {
                    hiddenTravels[travel] = travel.forceRenderingOff;
                    travel.forceRenderingOff = true;
                }
        }
        private void EndCamera(ScriptableRenderContext context, Camera camera)
        {
            RestoreTravels();
        }
        private void RestoreTravels()
        {
            foreach (KeyValuePair<Renderer, bool> restore in hiddenTravels)
                if (restore.Key) restore.Key.forceRenderingOff = restore.Value;
            hiddenTravels.Clear();
        }
        /// <summary>
        /// Reads the first view, which is the control camera added first in Initialize. Returns
        /// false before Initialize.
        /// </summary>
        public bool CameraUnderwater => views.Count > 0 && views[0].blend > 0.5f;
        public void Initialize(TravelControls controls)
        {
            owner = controls;
            // Each camera's fog quad is put on its own layer.
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        private void Add(Camera camera, int layer)
        {
            Material material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
            owned.Add(material);
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Underwater camera medium";
            // Removes the primitive's collider so the quad takes no part in physics.
            Destroy(quad.GetComponent<Collider>());
            quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            quad.transform.localPosition = new Vector3(0, 0, camera.nearClipPlane + 0.02f);
            quad.transform.localScale = Vector3.one * 2;
            MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Starts inactive; LateUpdate turns it on once blend rises.
            quad.SetActive(false);
            owned.Add(quad);
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }
        private void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // The underside is built once, after the region environment reports ready. Until then
            // the lookup is retried every frame.
            if (!surfaces)
            {
                RegionEnvironment environment = FindAnyObjectByType<RegionEnvironment>();
                if (environment && environment.Ready)
                {
                    Underside(environment.saltrockWater, 29);
                    surfaces = true;
                }
            }
            foreach (View view in views)
            {
                // depth is positive when the camera is below the water level.
                float depth = owner.waterLevel - view.camera.transform.position.y;
                bool cameraInMine = MineInteriorRegion.IsDry(view.camera.transform.position);
                // Fog targets 0 at depth -0.02 or less and 1 at 0.22 or more. Depth 0.10 gives
                // InverseLerp 0.12/0.24 = 0.5, and SmoothStep keeps 0.5. Cameras in a dry mine
                // interior target 0.
                float target = cameraInMine ? 0
                    : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.02f, .22f, depth));
                // Moves at most 6 per second, so a full fade takes about a sixth of a second.
                view.blend = Mathf.MoveTowards(view.blend, target, 6 * Time.deltaTime);
                view.quad.SetActive(view.camera.enabled && view.blend > 0.001f);
                view.material.SetFloat("_Amount", view.blend);
                view.material.SetFloat("_CameraDepth", Mathf.Max(0, depth));
                view.material.SetFloat("_WaterLevel", owner.waterLevel);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                Rect rect = view.camera.rect;
                // The viewport rect is passed so the shader can match cameras that draw to only
                // part of the screen.
                view.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }
        /// <summary>
        /// Every MeshRenderer under the surface is recorded for hiding. Each MeshFilter gets a
        /// child 0.012 units below it that shares its mesh and a single underside material.
        /// </summary>
        private void Underside(GameObject original, int layer)
        {
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            Material material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
            owned.Add(material);
            foreach (MeshFilter source in original.GetComponentsInChildren<MeshFilter>(true))
            {
                GameObject under = new GameObject("Water underside");
                under.layer = layer;
                under.transform.SetParent(source.transform, false);
                under.transform.localPosition = Vector3.down * 0.012f;
                under.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                MeshRenderer renderer = under.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                owned.Add(under);
            }
        }
        /// <summary>
        /// Destroys the materials and objects created here: the quads parented to cameras and the
        /// undersides parented to the water.
        /// </summary>
        private void OnDestroy()
        {
            foreach (UnityEngine.Object resource in owned)
                if (resource) Destroy(resource);
        }
    }
}
