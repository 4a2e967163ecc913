/*
 * Renders the look of being underwater for two cameras and shows the water surface from below.
 * Initialize registers the control camera and the world's reference camera, and gives each one a
 * hidden fog quad just in front of it. Each LateUpdate moves a per-camera blend toward how far
 * that camera sits below the water level and feeds the blend to its quad's material. Once the
 * region environment is ready, underside copies of the water meshes are made; while a tracked
 * camera is under the surface, render-pipeline callbacks switch the original surface renderers off
 * for that camera and restore them afterwards. Every material and object it creates is destroyed
 * with it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV6
{
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        /// <summary>
        /// blend runs from 0 above water to 1 when fully submerged, and it eases over time rather
        /// than jumping.
        /// </summary>
        private class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
        private TravelControls owner;
        private readonly System.Collections.Generic.List<View> views = new System.Collections.Generic.List<View>();
        private readonly System.Collections.Generic.List<Object> owned = new System.Collections.Generic.List<Object>();
        private readonly System.Collections.Generic.List<Renderer> upperTravels = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Maps each hidden renderer to its forceRenderingOff value from before, so restoring puts
        /// back whatever was set and not just false.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Renderer, bool> hiddenTravels = new System.Collections.Generic.Dictionary<Renderer, bool>();
        private bool surfaces;

        // While a tracked camera is below the water level, the upper water surface is hidden for that camera only.
        private void OnEnable() { RenderPipelineManager.beginCameraRendering += BeginCamera; RenderPipelineManager.endCameraRendering += EndCamera; }
        private void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; RestoreTravels(); }
        private void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Clearing first means a camera never inherits surfaces hidden for the camera drawn
            // before it.
            RestoreTravels();
            // The 0.02 margin matches the point where the fog blend starts to rise; cameras this
            // component did not register are left untouched.
            if (!owner || camera.transform.position.y >= owner.waterLevel - 0.02f ||
                !views.Exists(v => v.camera == camera)) return;
            foreach (var travel in upperTravels)
                if (travel) { hiddenTravels[travel] = travel.forceRenderingOff; travel.forceRenderingOff = true; }
        }
        private void EndCamera(ScriptableRenderContext context, Camera camera) { RestoreTravels(); }
        private void RestoreTravels()
        {
            foreach (var saved in hiddenTravels)
                if (saved.Key) saved.Key.forceRenderingOff = saved.Value;
            hiddenTravels.Clear();
        }

        /// <summary>
        /// Reads only the first registered view, the control camera, and counts it as underwater
        /// once its blend passes halfway.
        /// </summary>
        public bool CameraUnderwater { get { return views.Count > 0 && views[0].blend > 0.5f; } }
        /// <summary>
        /// Must run before LateUpdate can do anything, because owner stays null until then.
        /// </summary>
        public void Initialize(TravelControls controls)
        {
            owner = controls;
            // The layer passed in is set on that camera's quad.
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        private void Add(Camera camera, int layer)
        {
            var shader = Shader.Find("TORRERIO/Region/HabitatUnderwaterFog");
            var material = new Material(shader); owned.Add(material);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name = "Underwater camera medium";
            Destroy(quad.GetComponent<Collider>()); quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // Just beyond the camera's near plane.
            quad.transform.localPosition = new Vector3(0f, 0f, camera.nearClipPlane + 0.02f);
            quad.transform.localScale = Vector3.one * 2f;
            var renderer = quad.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; quad.SetActive(false);
            owned.Add(quad);
            // Asks URP to produce a depth texture for this camera.
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }
        private void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // Retried every frame until a ready RegionEnvironment exists, then built only once.
            if (!surfaces) { var e = FindAnyObjectByType<RegionEnvironment>(); if (e && e.Ready) { Underside(e.saltrockWater, 29); surfaces = true; } }
            foreach (var v in views)
            {
                // Positive when the camera is below the water level.
                float depth = owner.waterLevel - v.camera.transform.position.y;
                // Example: a depth of 0.1 gives InverseLerp 0.5 and a target of 0.5; a depth at or
                // under -0.02 gives 0, and 0.22 or more gives 1. Dry positions force 0.
                float target = MineInteriorRegion.IsDry(v.camera.transform.position) ? 0f :
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.02f, 0.22f, depth));
                // At 6 per second, a full change from 0 to 1 takes about a sixth of a second.
                v.blend = Mathf.MoveTowards(v.blend, target, 6f * Time.deltaTime);
                // The quad also stays hidden while its camera is disabled.
                v.quad.SetActive(v.camera.enabled && v.blend > 0.001f);
                v.material.SetFloat("_Amount", v.blend); v.material.SetFloat("_CameraDepth", Mathf.Max(0f, depth));
                v.material.SetFloat("_WaterLevel", owner.waterLevel);
                v.material.SetVector("_OwnerCamera", v.camera.transform.position);
                Vector3 p = v.camera.transform.position;
                Vector2 map = new Vector2((p.x + 640f) / 400f, (p.z + 440f) / 260f);
                // Example: a camera at x -640, z -440 gives map (0, 0), an edge of 1 and a density
                // scale of 0.52; at a map length of 1.15 or more the edge is 0 and the scale is 1.
                float playbackEdge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.8f, 1.15f, map.magnitude));
                v.material.SetFloat("_DensityScale", Mathf.Lerp(1f, .52f, playbackEdge));
                var rect = v.camera.rect; v.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }
        private void Underside(GameObject original, int layer)
        {
            // Collected before the underside objects are added under the same hierarchy, so the
            // copies are never among the renderers hidden below water.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var mat = new Material(Shader.Find("TORRERIO/Study/WaterUnderside")); owned.Add(mat);
            foreach (var filter in original.GetComponentsInChildren<MeshFilter>(true))
            {
                var g = new GameObject("Water underside"); g.layer = layer; g.transform.SetParent(filter.transform, false);
                // Sits 0.012 below its source mesh and shares the same mesh asset.
                g.transform.localPosition = Vector3.down * .012f; g.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var r = g.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; owned.Add(g);
            }
        }
        /// <summary>
        /// Covers the materials, fog quads and underside objects; entries already destroyed are
        /// skipped.
        /// </summary>
        private void OnDestroy() { foreach (var o in owned) if (o) Destroy(o); }
    }
}
