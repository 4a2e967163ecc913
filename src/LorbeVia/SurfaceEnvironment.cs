/*
 * Gives two cameras an underwater look. Each camera gets a fog quad just past its near plane, and
 * the compared water meshes get duplicated undersides once the comparison reports ready.
 * LateUpdate eases each camera's fog amount from its depth below owner.waterLevel. While a
 * registered camera below the surface renders, its top water renderers are hidden. Nothing happens
 * until Initialize runs, and created objects are destroyed with this component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia
{
    [DefaultExecutionOrder(12050)]
    public sealed class SurfaceEnvironment : MonoBehaviour
    {
        sealed class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
        SurfaceControls owner;
        readonly List<View> views = new List<View>();
        readonly List<Object> owned = new List<Object>();
        readonly List<Renderer> upperSurfaces = new List<Renderer>();
        /// <summary>
        /// Keeps each hidden renderer's previous forceRenderingOff, so restoring puts back that
        /// value rather than false.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenSurfaces = new Dictionary<Renderer, bool>();
        bool surfaces;
        void OnEnable() { RenderPipelineManager.beginCameraRendering += BeginCamera; RenderPipelineManager.endCameraRendering += EndCamera; }
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; RestoreSurfaces(); }
        void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Clears hiding left from the previous camera, so a camera above water never inherits
            // hidden surfaces.
            RestoreSurfaces();
            // Hiding starts only once a camera is more than .02 below the water, while fog starts
            // .02 above it, so in between fog fades in over a visible top surface.
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f || !views.Exists(v => v.camera == camera))
            {
                return;
            }
            foreach (Renderer r in upperSurfaces)
            {
                if (r)
                {
                    hiddenSurfaces[r] = r.forceRenderingOff;
                    r.forceRenderingOff = true;
                }
            }
        }
        void EndCamera(ScriptableRenderContext context, Camera camera)
        {
            RestoreSurfaces();
        }
        void RestoreSurfaces()
        {
            foreach (KeyValuePair<Renderer, bool> state in hiddenSurfaces)
            {
                if (state.Key)
                {
                    state.Key.forceRenderingOff = state.Value;
                }
            }
            hiddenSurfaces.Clear();
        }
        /// <summary>
        /// Reads the first view, the control camera added by Initialize.
        /// </summary>
        public bool CameraUnderwater { get { return views.Count > 0 && views[0].blend > .5f; } }
        public void Initialize(SurfaceControls controls)
        {
            owner = controls;
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        void Add(Camera camera, int layer)
        {
            Material material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
            owned.Add(material);
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Underwater camera medium";
            Destroy(quad.GetComponent<Collider>());
            quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // A unit quad scaled to 2 and placed .02 past the near plane sits in front of the
            // camera's scene geometry.
            quad.transform.localPosition = new Vector3(0f, 0f, camera.nearClipPlane + .02f);
            quad.transform.localScale = Vector3.one * 2f;
            MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            quad.SetActive(false);
            owned.Add(quad);
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }
        void LateUpdate()
        {
            if (!owner || !owner.Ready)
            {
                return;
            }
            // Undersides are built once, on the first frame the comparison exists and is ready;
            // until then the search repeats each frame.
            if (!surfaces)
            {
                WestfallEnvironmentComparison compare = FindAnyObjectByType<WestfallEnvironmentComparison>();
                if (compare && compare.Ready)
                {
                    Underside(compare.saltrockWater, 29);
                    Underside(compare.sourceWater, 30);
                    surfaces = true;
                }
            }
            foreach (View view in views)
            {
                float depth = owner.waterLevel - view.camera.transform.position.y;
                // Example: depth .1 gives InverseLerp .5 and SmoothStep .5; depth at or below -.02
                // gives 0, at or above .22 gives 1.
                float target = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.02f, .22f, depth));
                // At 6 per second a full change from 0 to 1 takes about a sixth of a second.
                view.blend = Mathf.MoveTowards(view.blend, target, 6f * Time.deltaTime);
                view.quad.SetActive(view.camera.enabled && view.blend > .001f);
                view.material.SetFloat("_Amount", view.blend);
                view.material.SetFloat("_CameraDepth", Mathf.Max(0f, depth));
                view.material.SetFloat("_WaterLevel", owner.waterLevel);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                Rect rect = view.camera.rect;
                view.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }
        void Underside(GameObject original, int layer)
        {
            // Originals are gathered before any underside child exists, so the copies are never
            // among the renderers BeginCamera hides.
            upperSurfaces.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            Material material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
            owned.Add(material);
            foreach (MeshFilter source in original.GetComponentsInChildren<MeshFilter>(true))
            {
                GameObject surface = new GameObject("Water underside");
                surface.layer = layer;
                surface.transform.SetParent(source.transform, false);
                // Each copy shares the source mesh and sits .012 below it in the source's local
                // space.
                surface.transform.localPosition = Vector3.down * .012f;
                surface.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                owned.Add(surface);
            }
        }
        void OnDestroy()
        {
            foreach (Object item in owned)
            {
                if (item)
                {
                    Destroy(item);
                }
            }
        }
    }
}
