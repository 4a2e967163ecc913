/*
 * Adds an underwater fog quad in front of each registered camera and builds underside copies of
 * two water surfaces, then drives the fog shader every frame from how far each camera sits below
 * the owner's water level. Initialize must run first to register the cameras. LateUpdate waits for
 * the owner to be ready, and once a ready comparison object exists it builds the undersides and
 * records the source water renderers. Around each URP camera render, those renderers are hidden
 * for registered cameras below the surface, then restored when that camera ends and on disable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.ExpansionV2;

// Self-contained ownership of Expansion v2 render presentation:
// - source Stylized Water camera fog cannot show through the same underside
//   from below the free surface;
// - source Travel meshes appearing above during equality rendering are not
//   confused with the preserved native Westfall underside.
[DefaultExecutionOrder(12050)]
public sealed class TravelEnvironment : MonoBehaviour
{
    /// <summary>
    /// Per-camera state, where blend is the smoothed 0–1 fog amount that feeds the shader.
    /// </summary>
    private sealed class View
    {
        public Camera camera;
        public GameObject quad;
        public Material material;
        public float blend;
    }

    private readonly List<View> views = new();
    private readonly List<Object> owned = new();
    private readonly List<Renderer> upperTravels = new();
    /// <summary>
    /// Maps each renderer hidden for the current camera to its earlier forceRenderingOff value, so
    /// restoring keeps any setting made elsewhere.
    /// </summary>
    private readonly Dictionary<Renderer, bool> hiddenTravels = new();
    private TravelControls owner;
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
        RestoreTravels();
    }

    private void BeginCamera(ScriptableRenderContext context, Camera camera)
    {
        // Restoring first ensures one camera's hiding never carries into the next camera's render.
        RestoreTravels();
        // With the water at 10, a camera at y 9.99 is at or above 9.98 and draws normally, while
        // one at 9.97 hides the upper surfaces. Unregistered cameras are never affected.
        if (!owner || camera.transform.position.y >= owner.waterLevel - 0.02f ||
            !views.Exists(v => v.camera == camera)) return;
        foreach (Renderer travel in upperTravels)
        {
            if (!travel) continue;
            // The prior flag is saved before being forced on, so RestoreTravels can put it back.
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
        foreach (KeyValuePair<Renderer, bool> item in hiddenTravels)
            if (item.Key) item.Key.forceRenderingOff = item.Value;
        hiddenTravels.Clear();
    }

    /// <summary>
    /// Only the first registered view, the controls camera, is reported, and only once its blend
    /// passes halfway.
    /// </summary>
    public bool CameraUnderwater => views.Count > 0 && views[0].blend > 0.5f;

    public void Initialize(TravelControls controls)
    {
        owner = controls;
        // Each quad's layer matches the underside layer built for that camera's water: 29 here and
        // 30 for the reference camera.
        Add(controls.cameraControl.GetComponent<Camera>(), 29);
        Add(controls.world.referenceCamera, 30);
    }

    private void Add(Camera camera, int layer)
    {
        var material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
        owned.Add(material);
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "Underwater camera medium";
        Destroy(quad.GetComponent<Collider>());
        quad.layer = layer;
        quad.transform.SetParent(camera.transform, false);
        // The quad sits just past the near clip plane so the camera does not clip it away.
        quad.transform.localPosition = new Vector3(0f, 0f, camera.nearClipPlane + 0.02f);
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

    private void LateUpdate()
    {
        if (!owner || !owner.Ready) return;
        // Underside setup runs once, and is retried each frame until a ready comparison object is
        // found.
        if (!surfaces)
        {
            WestfallEnvironmentComparison comparison = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (comparison && comparison.Ready)
            {
                Underside(comparison.saltrockWater, 29);
                Underside(comparison.sourceWater, 30);
                surfaces = true;
            }
        }

        foreach (View view in views)
        {
            float depth = owner.waterLevel - view.camera.transform.position.y;
            // For example, a depth of 0.1 gives InverseLerp 0.5 and SmoothStep 0.5. Depths of
            // -0.02 or less give 0, and 0.22 or more give 1. Dry mine regions force 0.
            float wanted = MineInteriorRegion.IsDry(view.camera.transform.position) ? 0f :
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.02f, 0.22f, depth));
            // Blend changes by at most 6 per second, so a full change takes about a sixth of a
            // second.
            view.blend = Mathf.MoveTowards(view.blend, wanted, 6f * Time.deltaTime);
            view.quad.SetActive(view.camera.enabled && view.blend > 0.001f);
            view.material.SetFloat("_Amount", view.blend);
            view.material.SetFloat("_CameraDepth", Mathf.Max(0f, depth));
            view.material.SetFloat("_WaterLevel", owner.waterLevel);
            view.material.SetVector("_OwnerCamera", view.camera.transform.position);
            Rect rect = view.camera.rect;
            view.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
        }
    }

    private void Underside(GameObject original, int layer)
    {
        // Every mesh renderer under the original, including inactive ones, joins the set hidden
        // from below.
        upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
        var material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
        owned.Add(material);
        foreach (MeshFilter filter in original.GetComponentsInChildren<MeshFilter>(true))
        {
            var child = new GameObject("Water underside");
            child.layer = layer;
            child.transform.SetParent(filter.transform, false);
            // The copy is offset 0.012 down in the filter's local space so it sits just under the
            // source surface.
            child.transform.localPosition = Vector3.down * 0.012f;
            child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            owned.Add(child);
        }
    }

    private void OnDestroy()
    {
        // Items already destroyed elsewhere are skipped.
        foreach (Object item in owned)
            if (item) Destroy(item);
    }
}
