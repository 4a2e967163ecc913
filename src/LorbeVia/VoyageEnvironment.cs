/*
 * Gives two cameras an underwater look. Each camera gets a fog quad whose blend follows the
 * camera's depth below owner.waterLevel. Once a WestfallEnvironmentComparison fixture is Ready,
 * each of its water meshes gets an underside copy, and the original surfaces are hidden for a
 * camera whose position is below the water. Render pipeline callbacks hide those surfaces at the
 * start of each camera's render and restore them at its end. Order 12050 runs LateUpdate after
 * lower-ordered scripts, VoyageControls among them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia
{
    /// Below the rendered surface, use its opaque underside as the background
    /// and add a full-depth water volume that fades in across a narrow band
    /// at the waterline.
    [DefaultExecutionOrder(12050)]
    public sealed class VoyageEnvironment : MonoBehaviour
    {
        /// <summary>
        /// State for one camera; blend moves between 0 (dry) and 1 (fully under).
        /// </summary>
        class View
        {
            public Camera camera;
            public GameObject quad;
            public Material material;
            public float blend;
        }
        VoyageControls owner;
        readonly List<View> views = new List<View>();
        readonly List<Object> owned = new List<Object>();
        readonly List<Renderer> upperSurfaces = new List<Renderer>();
        /// <summary>
        /// Maps each hidden renderer to its earlier forceRenderingOff value, so restoring keeps any
        /// renderer that was already off hidden.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenSurfaces = new Dictionary<Renderer, bool>();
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
            RestoreSurfaces();
        }
        void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Restoring first means surfaces hidden for one camera never stay hidden for the next.
            RestoreSurfaces();
            // Below the waterline, hide the upper water surfaces for this
            // view; its underside copy takes their place.
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f
                || !views.Exists(v => v.camera == camera)) return;
            foreach (Renderer r in upperSurfaces)
                if (r)
                {
                    hiddenSurfaces[r] = r.forceRenderingOff;
                    r.forceRenderingOff = true;
                }
        }
        void EndCamera(ScriptableRenderContext context, Camera camera) { RestoreSurfaces(); }
        void RestoreSurfaces()
        {
            foreach (KeyValuePair<Renderer, bool> pair in hiddenSurfaces)
                if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            hiddenSurfaces.Clear();
        }
        /// <summary>
        /// Judged from the first view, the player camera, once its blend passes 0.5.
        /// </summary>
        public bool CameraUnderwater { get { return views.Count > 0 && views[0].blend > .5f; } }

        public void Initialize(VoyageControls controls)
        {
            owner = controls;
            // The player camera's quad goes on layer 29, the reference camera's on 30.
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }

        void Add(Camera camera, int layer)
        {
            Material m = new Material(Shader.Find("TORRERIO/Study/UnderwaterFog"));
            owned.Add(m);
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Underwater camera medium";
            Destroy(quad.GetComponent<Collider>());
            quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // Parented to the camera just past its near plane, so it moves with the view.
            quad.transform.localPosition = new Vector3(0, 0, camera.nearClipPlane + .02f);
            quad.transform.localScale = Vector3.one * 2f;
            MeshRenderer r = quad.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            quad.SetActive(false);
            owned.Add(quad);
            // The camera is set to produce a depth texture for the fog material to use.
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = m });
        }

        void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // The fixture is looked up every frame until it is found and Ready, then the
            // undersides are built once.
            if (!surfaces)
            {
                WestfallEnvironmentComparison fixture = FindAnyObjectByType<WestfallEnvironmentComparison>();
                if (fixture && fixture.Ready)
                {
                    Underside(fixture.saltrockWater, 29);
                    Underside(fixture.sourceWater, 30);
                    surfaces = true;
                }
            }
            foreach (View v in views)
            {
                float depth = owner.waterLevel - v.camera.transform.position.y;
                // Depth 0.1 gives InverseLerp 0.5 and smoothstep 0.5; the stored blend then moves
                // at most 6 per second, so a full change takes about 1/6 s.
                float blend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-0.02f, 0.22f, depth));
                v.blend = Mathf.MoveTowards(v.blend, blend, 6 * Time.deltaTime);
                // The quad is off while its camera is disabled or the blend is near zero.
                v.quad.SetActive(v.camera.enabled && v.blend > .001f);
                v.material.SetFloat("_Amount", v.blend);
                v.material.SetFloat("_CameraDepth", Mathf.Max(0, depth));
                v.material.SetFloat("_WaterLevel", owner.waterLevel);
                v.material.SetVector("_OwnerCamera", v.camera.transform.position);
                Rect r = v.camera.rect;
                v.material.SetVector("_ViewRect", new Vector4(r.x, r.y, r.width, r.height));
            }
        }

        /// <summary>
        /// Every MeshRenderer under original is recorded for hiding. Each MeshFilter gets a child
        /// that shares its mesh 0.012 lower with the underside material.
        /// </summary>
        void Underside(GameObject original, int layer)
        {
            upperSurfaces.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            Material m = new Material(Shader.Find("TORRERIO/Study/WaterUnderside"));
            owned.Add(m);
            foreach (MeshFilter f in original.GetComponentsInChildren<MeshFilter>(true))
            {
                GameObject o = new GameObject("Water underside");
                o.layer = layer;
                o.transform.SetParent(f.transform, false);
                o.transform.localPosition = Vector3.down * .012f;
                o.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                MeshRenderer r = o.AddComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                owned.Add(o);
            }
        }

        void OnDestroy()
        {
            // Destroys the materials, quads and underside objects this component created.
            foreach (Object o in owned) if (o) Destroy(o);
        }
    }
}
