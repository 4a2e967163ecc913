/*
 * Adds an underwater look to two cameras taken from the TravelControls passed to Initialize. Each
 * camera gets a hidden quad with a fog material, parented just past its near clip plane. Each
 * LateUpdate eases a per-camera blend toward how far that camera sits below owner.waterLevel,
 * toggles the quad and feeds the material. Once a WestfallEnvironmentComparison reports Ready, its
 * two water objects get mirrored underside meshes, and their own renderers are switched off only
 * while a tracked camera renders from below the surface. Everything created here is destroyed with
 * the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        sealed class View
        {
            public Camera camera;
            public GameObject quad;
            public Material material;
            public float blend;
        }

        readonly List<View> views = new();
        readonly List<UnityEngine.Object> owned = new();
        readonly List<Renderer> upperTravels = new();
        /// <summary>
        /// Maps each renderer hidden for the current camera to its earlier forceRenderingOff value,
        /// so RestoreTravels can put it back.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenTravels = new();
        TravelControls owner;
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
            // Restoring first keeps hiding from stacking across cameras; otherwise an already
            // hidden renderer would be saved as true and stay hidden.
            RestoreTravels();
            // Hides only for tracked cameras strictly below the 0.02 margin: with waterLevel 5, a
            // camera at y 4.99 still sees the surfaces, one at 4.97 does not.
            if (!owner || camera.transform.position.y >= owner.waterLevel - 0.02f ||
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
            foreach (var saved in hiddenTravels)
                if (saved.Key) saved.Key.forceRenderingOff = saved.Value;
            hiddenTravels.Clear();
        }

        /// <summary>
        /// Reads only the first view, the camera from cameraControl.
        /// </summary>
        public bool CameraUnderwater => views.Count > 0 && views[0].blend > 0.5f;

        public void Initialize(TravelControls controls)
        {
            owner = controls;
            // These layers match those given to the underside meshes: 29 for saltrockWater, 30 for
            // sourceWater.
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }

        void Add(Camera camera, int layer)
        {
            var material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
            owned.Add(material);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Underwater camera medium";
            Destroy(quad.GetComponent<Collider>());
            quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // Sits 0.02 beyond the near clip plane so the camera does not clip it away.
            quad.transform.localPosition = new(0, 0, camera.nearClipPlane + 0.02f);
            quad.transform.localScale = Vector3.one * 2;
            var renderer = quad.GetComponent<MeshRenderer>();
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
            if (!owner || !owner.Ready) return;
            // Underside setup runs once; until the comparison is Ready, it is searched for every
            // frame.
            if (!surfaces)
            {
                var comparison = FindAnyObjectByType<WestfallEnvironmentComparison>();
                if (comparison && comparison.Ready)
                {
                    Underside(comparison.saltrockWater, 29);
                    Underside(comparison.sourceWater, 30);
                    surfaces = true;
                }
            }
            foreach (var view in views)
            {
                var depth = owner.waterLevel - view.camera.transform.position.y;
                // Depth maps from -0.02 to 0.22 onto 0..1 with smoothing; depth 0.10 gives
                // InverseLerp 0.5 and SmoothStep 0.5.
                var target = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.02f, .22f, depth));
                // Blend changes by at most 6 per second, so a full switch takes about a sixth of a
                // second.
                view.blend = Mathf.MoveTowards(view.blend, target, 6 * Time.deltaTime);
                view.quad.SetActive(view.camera.enabled && view.blend > .001f);
                view.material.SetFloat("_Amount", view.blend);
                // Clamped so a camera above water passes 0, not a negative depth.
                view.material.SetFloat("_CameraDepth", Mathf.Max(0, depth));
                view.material.SetFloat("_WaterLevel", owner.waterLevel);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                var rect = view.camera.rect;
                view.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }

        void Underside(GameObject original, int layer)
        {
            // Includes inactive children; these are the renderers BeginCamera hides.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
            owned.Add(material);
            foreach (var filter in original.GetComponentsInChildren<MeshFilter>(true))
            {
                var mirror = new GameObject("Water underside");
                mirror.layer = layer;
                mirror.transform.SetParent(filter.transform, false);
                // A copy sharing the same mesh, offset 0.012 down in the water mesh's local space.
                mirror.transform.localPosition = Vector3.down * .012f;
                mirror.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = mirror.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                owned.Add(mirror);
            }
        }

        void OnDestroy()
        {
            // Covers the materials, quads and underside objects made by Add and Underside.
            foreach (var o in owned) if (o) Destroy(o);
        }
    }
}
