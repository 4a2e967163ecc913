/*
 * Contains three unrelated components: a hip-turning step for walking characters, a line-drawn UI
 * icon, and an underwater tint for cameras below the water line. TravelDirectionalLocomotion saves
 * bone rotations in LateUpdate and puts them back in the next Update, so each frame's turn starts
 * from the animated pose. TravelEnvironment needs Initialize before it does anything. Its
 * LateUpdate then updates each camera's tint quad. Its render-pipeline callbacks hide the water
 * surface's top meshes for each pass of a below-water camera and restore them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV5
{
    /// Turns the hips toward the travel direction while walking or running; the spine keeps the upper body
    /// facing forward up to 65 degrees. The animated pose is restored every frame before animation runs.
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour
    {
        public TravelControls controls; public float response = 12, strideYaw, lowerRotation, upperRotation; public bool treatment = true;
        public Vector2 localTravel;
        Vector3 previous; bool ready;
        sealed class Pose { public NewVikingSubject subject; public Transform hips, spine; public Quaternion hipsBefore, spineBefore; public bool applied; }
        readonly List<Pose> poses = new List<Pose>();
        void Update() => Restore();
        void OnDisable() => Restore();
        /// <summary>
        /// Only poses marked applied are reset. If this ran on rotations that were never saved, it
        /// would write stale values.
        /// </summary>
        void Restore() { foreach (var b in poses) if (b.applied && b.hips && b.spine) { b.hips.localRotation = b.hipsBefore; b.spine.localRotation = b.spineBefore; b.applied = false; } }
        void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            // Bones are looked up once, on the first frame the controls are ready. Subjects added
            // later are never picked up.
            if (!ready)
            {
                foreach (var s in controls.subjects)
                {
                    Transform Find(string name) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                    Transform hips = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    Transform spine = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    // This fallback also applies to humanoid rigs whose Spine bone is unmapped.
                    if (!spine) spine = Find("bone_SpineUp");
                    if (hips && spine) poses.Add(new Pose { subject = s, hips = hips, spine = spine });
                }
                // Seeding previous here makes the first frame's delta zero instead of a jump from
                // the origin.
                previous = controls.Hero.position; ready = true;
            }
            var delta = controls.Hero.position - previous; previous = controls.Hero.position;
            // The Max guards against dividing by a zero deltaTime. localTravel holds sideways
            // speed in x and forward speed in y, both in the hero's local space.
            var vel = controls.Hero.InverseTransformDirection(delta / Mathf.Max(.0001f, Time.deltaTime)); localTravel = new Vector2(vel.x, vel.z);
            // Injected test input takes priority. While the HUD is typing, input is neutral.
            // Otherwise W/S, D/A and E/Q give forward, turn and strafe.
            var input = controls.testInput ? controls.injected : (TravelHud.Typing ? default : new TravelControls.InputFrame { forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0), turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0), rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld });
            Vector2 move = TravelControls.Movement(input); bool walking = controls.state == "Walk" || controls.state == "Run"; float target = 0;
            // The target is the movement angle from forward. For example, move (1,1) gives 45 and
            // pure strafe (1,0) gives 90. Backward movement, or input under magnitude 0.1, targets
            // 0, so the hips swing back.
            if (treatment && walking && move.sqrMagnitude > .01f && move.y >= 0.0f) target = Mathf.Clamp(Mathf.Atan2(move.x, move.y) * Mathf.Rad2Deg, -90, 90);
            // This is frame-rate-independent easing. At 60 fps with response 12, about 18% of the
            // remaining gap closes each frame. Leaving Walk/Run snaps the yaw to zero.
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime)); if (!walking) strideYaw = 0;
            foreach (var p in poses)
            {
                // Skipped poses keep applied false, so Restore leaves them alone next frame.
                if (!p.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < .01f) continue;
                p.hipsBefore = p.hips.localRotation; p.spineBefore = p.spine.localRotation; p.applied = true;
                Quaternion oldH = p.hips.rotation, oldS = p.spine.rotation;
                p.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * p.hips.rotation;
                // The spine's world rotation is rebuilt from its pre-turn value, so the upper body
                // holds still against the hips. It turns only by the excess over 65: a yaw of 80
                // turns the spine 15.
                float upper = strideYaw - Mathf.Clamp(strideYaw, -65, 65); p.spine.rotation = Quaternion.AngleAxis(upper, controls.Hero.up) * oldS;
                // These are readouts only, and each pose overwrites them, so the last pose in the
                // list wins.
                lowerRotation = Quaternion.Angle(oldH, p.hips.rotation); upperRotation = Quaternion.Angle(oldS, p.spine.rotation);
            }
        }
    }

    /// A small line-drawn icon; kind selects which of three fixed glyphs is drawn.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // Glyph coordinates are fractions of the smaller rect side, measured from the pivot.
            v.Clear(); float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                // Each segment becomes a quad 1.7 units wide whatever the size. A zero-length
                // segment normalizes to zero and gives a flat quad.
                a *= size; b *= size; Vector2 n = Vector2.Perpendicular((b - a).normalized) * .85f; int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero); v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 c, float radius)
            {
                // The circle is drawn as 16 straight chords of 22.5 degrees each.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8, b = (i + 1) * Mathf.PI / 8;
                    Line(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
                }
            }
            // Any kind other than 0 or 1 draws the third glyph.
            if (kind == 0) {
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                // s runs through -1 and 1 only, mirroring the same strokes on both sides of the
                // vertical line.
                for (int s = -1; s <= 1; s += 2) {
                    Line(new Vector2(0, .30f), new Vector2(s * .40f, .40f)); Line(new Vector2(s * .40f, .40f), new Vector2(s * .40f, -.28f)); Line(new Vector2(s * .40f, -.28f), new Vector2(0, -.36f));
                    Line(new Vector2(s * .08f, .10f), new Vector2(s * .30f, .16f)); Line(new Vector2(s * .08f, -.08f), new Vector2(s * .30f, -.02f));
                }
            }
            else if (kind == 1) {
                Line(new Vector2(-.30f, -.38f), new Vector2(-.30f, .40f)); Line(new Vector2(-.30f, .40f), new Vector2(.30f, .40f)); Line(new Vector2(.30f, .40f), new Vector2(.30f, -.38f)); Line(new Vector2(.30f, -.38f), new Vector2(-.30f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f)); Line(new Vector2(-.18f, 0), new Vector2(.18f, 0)); Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            }
            else {
                Circle(new Vector2(0, .23f), .17f);
                Line(new Vector2(-.28f, -.35f), new Vector2(-.25f, -.06f)); Line(new Vector2(-.25f, -.06f), new Vector2(0, .01f));
                Line(new Vector2(0, .01f), new Vector2(.25f, -.06f)); Line(new Vector2(.25f, -.06f), new Vector2(.28f, -.35f)); Line(new Vector2(-.28f, -.35f), new Vector2(.28f, -.35f));
            }
        }
    }

    /// Underwater camera medium: one fixed quad per relevant camera, plus an underside copy of the
    /// water surface whose upper side is hidden while a camera renders from below it.
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        /// <summary>
        /// blend is the smoothed underwater amount, from 0 to 1, that drives the quad.
        /// </summary>
        sealed class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
        TravelControls owner;
        readonly List<View> views = new List<View>();
        /// <summary>
        /// Materials and GameObjects created here are destroyed in OnDestroy.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// These are the surface's original renderers that get hidden for below-water passes. The
        /// underside copies are not in this list.
        /// </summary>
        readonly List<Renderer> upperTravels = new List<Renderer>();
        /// <summary>
        /// This maps each hidden renderer to its prior forceRenderingOff value, so restoring
        /// returns it to its own state.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenTravels = new Dictionary<Renderer, bool>();
        bool surfaces;
        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; RestoreTravels(); }
        void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Restoring first covers a previous pass whose end callback did not run.
            RestoreTravels();
            // The 0.02 margin means a camera level with the surface still sees the top. Cameras
            // not registered in views are never affected.
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f || !views.Exists(v => v.camera == camera)) return;
            // A below-surface camera must not see the opaque above-water Saltrock mesh as a floating
            // surface. Hide only those meshes, only for this pass; the underside copies stay visible.
            foreach (var r in upperTravels)
                if (r) { hiddenTravels[r] = r.forceRenderingOff; r.forceRenderingOff = true; }
        }
        void EndCamera(ScriptableRenderContext context, Camera camera) => RestoreTravels();
        void RestoreTravels()
        {
            foreach (var kv in hiddenTravels) if (kv.Key) kv.Key.forceRenderingOff = kv.Value;
            hiddenTravels.Clear();
        }
        /// <summary>
        /// This reads the first view, which is the camera-control camera that Initialize adds
        /// first.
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
            var material = new Material(Shader.Find("RUNEWARD/Region/HabitatUnderwaterFog")); owned.Add(material);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name = "Underwater camera medium";
            // Removing the collider keeps the quad out of physics and raycasts.
            Destroy(quad.GetComponent<Collider>()); quad.layer = layer; quad.transform.SetParent(camera.transform, false);
            // The quad sits just past the near plane so it stays inside the view. It starts hidden
            // until LateUpdate turns it on.
            quad.transform.localPosition = new Vector3(0, 0, camera.nearClipPlane + .02f); quad.transform.localScale = Vector3.one * 2;
            var r = quad.GetComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            quad.SetActive(false); owned.Add(quad);
            // The medium needs the camera's depth texture.
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }
        void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // The underside is built once, after RegionEnvironment reports ready. Until then it is
            // retried every frame.
            if (!surfaces) {
                var environment = FindAnyObjectByType<RegionEnvironment>();
                if (environment && environment.Ready) {
                    Underside(environment.saltrockWater, 29);
                    surfaces = true;
                }
            }
            foreach (var v in views)
            {
                float depth = owner.waterLevel - v.camera.transform.position.y;
                // Dry spots force no tint. Otherwise the tint ramps from 0.02 above to 0.22 below
                // the water level: a depth of 0.1 gives 0.5.
                float target = MineInteriorRegion.IsDry(v.camera.transform.position) ? 0 : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.02f, .22f, depth));
                // At 6 per second, a full change from 0 to 1 takes about a sixth of a second.
                v.blend = Mathf.MoveTowards(v.blend, target, 6 * Time.deltaTime);
                v.quad.SetActive(v.camera.enabled && v.blend > .001f);
                v.material.SetFloat("_Amount", v.blend); v.material.SetFloat("_CameraDepth", Mathf.Max(0, depth));
                v.material.SetFloat("_WaterLevel", owner.waterLevel);
                v.material.SetVector("_OwnerCamera", v.camera.transform.position);
                Vector3 p = v.camera.transform.position;
                // This is an elliptical distance around (-640, -440) with radii 400 and 260. The
                // camera at that point gives 0.
                float mine = new Vector2((p.x + 640) / 400, (p.z + 440) / 260).magnitude;
                // A distance of 0.8 or less gives 1, so density scale is 0.52. At 1.15 or more the
                // scale is 1.
                float dryPocket = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.8f, 1.15f, mine));
                v.material.SetFloat("_DensityScale", Mathf.Lerp(1, .52f, dryPocket));
                // The viewport rect is passed on for cameras that draw to only part of the screen.
                Rect rect = v.camera.rect; v.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }
        void Underside(GameObject original, int layer)
        {
            // The renderers are captured before any copies exist. The copies become children of
            // these meshes and would otherwise be hidden too.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside")); owned.Add(material);
            foreach (var earlier in original.GetComponentsInChildren<MeshFilter>(true)) {
                var copy = new GameObject("Water underside"); copy.layer = layer; copy.transform.SetParent(earlier.transform, false);
                // The small downward offset keeps the copy from sitting at the same depth as the
                // top surface.
                copy.transform.localPosition = Vector3.down * .012f;
                copy.AddComponent<MeshFilter>().sharedMesh = earlier.sharedMesh;
                var renderer = copy.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                owned.Add(copy);
            }
        }
        void OnDestroy() { foreach (var o in owned) if (o) Destroy(o); }
    }
}
