/*
 * Fades an underwater fog quad in front of each registered camera as it drops below the owner's
 * water level, and gives the water surface a downward-facing copy that can be seen from below.
 * Initialize must run first: it registers the gameplay camera and the reference camera, and until
 * then LateUpdate does nothing. Each frame LateUpdate eases every view's blend and feeds its fog
 * material. Around each render of a submerged registered camera, the original surface renderers
 * are hidden and then restored. Materials and objects created here are tracked and destroyed with
 * the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV1
{
    // Meio subaquático diante das câmeras e face inferior da água vista de baixo.
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        /// <summary>
        /// blend is the eased 0 to 1 amount of underwater medium for one camera.
        /// </summary>
        sealed class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
        TravelControls owner;
        readonly List<View> views = new();
        readonly List<Object> owned = new();
        readonly List<Renderer> upperTravels = new();
        /// <summary>
        /// Maps each hidden surface renderer to its forceRenderingOff value from before hiding, so
        /// restoring brings back whatever state it had.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenTravels = new();
        bool surfaces;

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }
        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            RestoreTravels();
        }
        void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Restoring first keeps a previous camera's hiding from carrying over into this one.
            RestoreTravels();
            // Surface renderers are hidden only for registered cameras more than 0.02 below the
            // water, so from there only the underside copy draws.
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f ||
                !views.Exists(v => v.camera == camera)) return;
            foreach (var travel in upperTravels)
                if (travel)
                {
                    hiddenTravels[travel] = travel.forceRenderingOff;
                    travel.forceRenderingOff = true;
                }
        }
        void EndCamera(ScriptableRenderContext context, Camera camera) => RestoreTravels();
        void RestoreTravels()
        {
            foreach (var travel in hiddenTravels)
                if (travel.Key) travel.Key.forceRenderingOff = travel.Value;
            hiddenTravels.Clear();
        }
        /// <summary>
        /// Reads only the first view, which Initialize fills with the gameplay camera.
        /// </summary>
        public bool CameraUnderwater => views.Count > 0 && views[0].blend > .5f;
        public void Initialize(TravelControls controls)
        {
            owner = controls;
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        void Add(Camera camera, int layer)
        {
            // Each camera gets its own material instance, so its blend and position values stay
            // separate.
            var material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
            owned.Add(material);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Underwater camera medium";
            // Removing the primitive's collider keeps the quad out of physics.
            Destroy(quad.GetComponent<Collider>());
            quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // Placed 0.02 beyond the near clip plane so it is not clipped, and it moves with the
            // camera.
            quad.transform.localPosition = new(0, 0, camera.nearClipPlane + .02f);
            quad.transform.localScale = Vector3.one * 2;
            var renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Starts hidden; LateUpdate shows it once blend rises.
            quad.SetActive(false);
            owned.Add(quad);
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }
        void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // Surface copies are built once, on the first frame a ready RegionEnvironment is
            // found. Until then the search repeats every frame.
            if (!surfaces)
            {
                var environment = FindAnyObjectByType<RegionEnvironment>();
                if (environment && environment.Ready)
                {
                    Underside(environment.saltrockWater, 29);
                    surfaces = true;
                }
            }
            foreach (var view in views)
            {
                var depth = owner.waterLevel - view.camera.transform.position.y;
                // Interior seco: sem meio subaquático, mesmo abaixo da cota da água.
                var dry = MineInteriorRegion.IsDry(view.camera.transform.position);
                // Depth -0.02 (camera 0.02 above the water) gives 0 and depth 0.22 gives 1. At
                // 0.1, InverseLerp gives 0.5 and SmoothStep keeps 0.5. Dry interiors force 0.
                var target = dry ? 0f : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.02f, .22f, depth));
                // At a rate of 6 per second, a full fade takes about a sixth of a second at any
                // frame rate.
                view.blend = Mathf.MoveTowards(view.blend, target, 6 * Time.deltaTime);
                // The quad is hidden on disabled cameras and at near-zero blend, so it is not
                // drawn when it would show nothing.
                view.quad.SetActive(view.camera.enabled && view.blend > .001f);
                view.material.SetFloat("_Amount", view.blend);
                // Clamped so a camera above the water reports depth 0.
                view.material.SetFloat("_CameraDepth", Mathf.Max(0, depth));
                view.material.SetFloat("_WaterLevel", owner.waterLevel);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                var viewport = view.camera.rect;
                view.material.SetVector("_ViewRect", new(viewport.x, viewport.y, viewport.width, viewport.height));
            }
        }
        void Underside(GameObject original, int layer)
        {
            // The originals are kept so BeginCamera can hide them while a camera is submerged.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
            owned.Add(material);
            foreach (var mesh in original.GetComponentsInChildren<MeshFilter>(true))
            {
                var copy = new GameObject("Water underside");
                copy.layer = layer;
                copy.transform.SetParent(mesh.transform, false);
                // Each copy reuses the original mesh, sits 0.012 below it on the given layer, and
                // shares one underside material.
                copy.transform.localPosition = Vector3.down * .012f;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                owned.Add(copy);
            }
        }
        void OnDestroy()
        {
            // Items that were already destroyed compare as null and are skipped.
            foreach (var item in owned) if (item) Destroy(item);
        }
    }
}
