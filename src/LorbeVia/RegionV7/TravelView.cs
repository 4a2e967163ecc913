/*
 * Fades a screen-space underwater fog quad in and out for each registered camera, and hides the
 * upper water surface while a submerged camera renders. It also draws several flat UI icons, poses
 * a seated rider with two-bone IK, and holds survival readout values. TravelEnvironment needs
 * Initialize to set its owner and create the camera quads. After that, LateUpdate blends each quad
 * by the camera's depth below the owner's water height and builds the underside meshes once the
 * region environment reports ready. The render-pipeline camera callbacks share one dictionary of
 * prior renderer states, so every hide is undone before the next camera renders and after each one
 * ends.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7
{
    /// <summary>
    /// A high execution order runs this LateUpdate after scripts with lower order values, so the
    /// camera positions it samples already include their moves for this frame.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per camera passed to Add. Index 0 is the gameplay camera from
        /// Initialize, which CameraUnderwater reads.
        /// </summary>
        readonly System.Collections.Generic.List<View> views = new System.Collections.Generic.List<View>();
        /// <summary>
        /// Holds every material, fog quad and underside object created here. OnDestroy destroys
        /// them, and UseExtension toggles the GameObjects among them.
        /// </summary>
        readonly System.Collections.Generic.List<Object> owned = new System.Collections.Generic.List<Object>();
        /// <summary>
        /// Holds the renderers of the surface water hierarchy, filled once by Underside, which
        /// BeginCamera hides from submerged cameras.
        /// </summary>
        readonly System.Collections.Generic.List<Renderer> upperTravels = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Maps each renderer hidden for the current camera to its previous forceRenderingOff
        /// value; RestoreTravels writes these back and then empties the map.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Renderer, bool> hiddenTravels =
            new System.Collections.Generic.Dictionary<Renderer, bool>();
        /// <summary>
        /// surfaces turns true once the underside meshes exist, so LateUpdate searches for the
        /// region environment only until then.
        /// </summary>
        TravelControls owner; bool surfaces;
        public bool ExtensionActive { get; private set; }

        public void UseExtension(bool value)
        {
            // Repeated calls with the same value return early, so the restore and toggling below
            // run once per change.
            if (ExtensionActive == value) return;
            ExtensionActive = value;
            RestoreTravels();
            foreach (Object o in owned)
                if (o is GameObject g && g)
                {
                    // Materials are skipped by the GameObject pattern. Underside copies are hidden
                    // while the extension is active and shown again when it ends. Fog quads are
                    // only switched off here, because LateUpdate turns them back on as their blend
                    // requires.
                    if (g.name == "Water underside") g.SetActive(!value);
                    else if (value) g.SetActive(false);
                }
        }
        void OnEnable()
        {
            // Subscribing on enable and unsubscribing in OnDisable keeps exactly one handler pair
            // registered while the component is active.
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }
        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            // Restoring on disable keeps surface renderers from staying forced off if the
            // component stops between the start and end of a camera render.
            RestoreTravels();
        }
        void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Undoes any hiding left from an earlier camera, so each camera starts from the
            // renderers' own state.
            RestoreTravels();
            // Hides nothing when the extension is active, no owner is set, the camera is not a
            // registered view, or it is at or above the water height minus 0.02. For example, with
            // water at 5.00 a camera at 4.99 still counts as above, since 4.99 >= 4.98.
            if (ExtensionActive || !owner || camera.transform.position.y >= owner.WaterAt(camera.transform.position) - 0.02f
                || !views.Exists(v => v.camera == camera)) return;
            // Hide the upper water surface from an underwater camera and remember
            // each renderer's prior state for restoration.
            foreach (Renderer boat in upperTravels)
                if (boat)
                {
                    // The value is stored before forcing, so a renderer that was already forced
                    // off stays off after restoration.
                    hiddenTravels[boat] = boat.forceRenderingOff;
                    boat.forceRenderingOff = true;
                }
        }
        /// <summary>
        /// Restoring after every camera lets other cameras in the same frame still see the surface.
        /// </summary>
        void EndCamera(ScriptableRenderContext context, Camera camera) { RestoreTravels(); }
        /// <summary>
        /// Skips renderers that have been destroyed, and clearing afterwards makes a second call do
        /// nothing.
        /// </summary>
        void RestoreTravels()
        {
            foreach (var restore in hiddenTravels)
                if (restore.Key) restore.Key.forceRenderingOff = restore.Value;
            hiddenTravels.Clear();
        }
        /// <summary>
        /// With the extension active, it compares the gameplay camera directly with the water
        /// height. Otherwise it uses the first view's smoothed blend, so it flips only once the
        /// fade passes halfway, and it is false before any view exists.
        /// </summary>
        public bool CameraUnderwater => ExtensionActive
            ? owner.cameraControl.transform.position.y < owner.WaterAt(owner.cameraControl.transform.position)
            : views.Count > 0 && views[0].blend > .5f;

        public void Initialize(TravelControls controls)
        {
            owner = controls;
            // The gameplay camera's fog quad goes on layer 29 and the reference camera's on layer
            // 30. Until this runs, owner is null and LateUpdate does nothing.
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        /// <summary>
        /// Each camera gets its own material instance, so every view's blend, depth and viewport
        /// values are set independently.
        /// </summary>
        void Add(Camera camera, int layer)
        {
            var material = new Material(Shader.Find("TORRERIO/Region/HabitatUnderwaterFog")); owned.Add(material);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name = "Underwater camera medium";
            // The collider is removed so the quad takes no part in physics.
            Destroy(quad.GetComponent<Collider>()); quad.layer = layer;
            quad.transform.SetParent(camera.transform, false);
            // Parented to the camera and placed 0.02 past its near clip plane, the quad moves with
            // the view and is not clipped away.
            quad.transform.localPosition = new Vector3(0, 0, camera.nearClipPlane + .02f);
            quad.transform.localScale = Vector3.one * 2f;
            var renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Starts inactive; LateUpdate enables it once the blend exceeds 0.001.
            renderer.receiveShadows = false; quad.SetActive(false);
            owned.Add(quad);
            // Requests a URP depth texture for this camera, which the quad's shader can then read.
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = quad, material = material });
        }

        void LateUpdate()
        {
            // Nothing runs until the owner exists and reports ready, so WaterAt is only queried
            // after that.
            if (!owner || !owner.Ready) return;
            // In extension mode the quads are forced off every frame and no blending runs, so each
            // view's blend keeps its last value.
            if (ExtensionActive) { foreach (var view in views) view.quad.SetActive(false); return; }
            if (!surfaces)
            {
                var environment = Object.FindAnyObjectByType<RegionEnvironment>();
                // Underside copies are built once, from the environment's saltrockWater object,
                // and only after the environment is ready; until then the search repeats every
                // frame.
                if (environment && environment.Ready) { Underside(environment.saltrockWater, 29); surfaces = true; }
            }
            foreach (var view in views)
            {
                float water = owner.WaterAt(view.camera.transform.position);
                // amount is the camera's depth below the water height and is negative above water.
                float amount = water - view.camera.transform.position.y, target;
                // Outside dry spots, depth maps through -0.02..0.22 onto 0..1 with smoothstep
                // easing. For example, depth 0.10 gives InverseLerp 0.5 and a target of 0.5, while
                // depth 0.04 gives 0.25 and a target of 0.15625.
                if (MineInteriorRegion.IsDry(view.camera.transform.position))
                    target = 0f; // ore caverns never borrow the lake's screen volume.
                else
                    target = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.02f, .22f, amount));
                // The blend moves at most 6 units per second toward the target, so a full fade
                // from 0 to 1 takes about a sixth of a second.
                view.blend = Mathf.MoveTowards(view.blend, target, 6f * Time.deltaTime);
                // The quad shows only for enabled cameras with a visible blend.
                view.quad.SetActive(view.camera.enabled && view.blend > .001f);
                view.material.SetFloat("_Amount", view.blend);
                // Depth is clamped at zero, so above water the material receives 0 rather than a
                // negative value.
                view.material.SetFloat("_CameraDepth", Mathf.Max(0f, amount));
                view.material.SetFloat("_WaterLevel", water);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                Vector3 p = view.camera.transform.position;
                // travel is an elliptical normalized distance from the point (-640, -440), with
                // radius 400 along x and 260 along z. For example, a camera at x = -240, z = -440
                // gives (1, 0) and travel 1.0.
                float travel = new Vector2((p.x + 640f) / 400f, (p.z + 440f) / 260f).magnitude;
                // This value is 1 up to travel 0.80 and falls smoothly to 0 by 1.15. At travel 1.0
                // the InverseLerp gives about 0.571, so the value is about 0.39.
                float northShore = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.80f, 1.15f, travel));
                // Density scale is 0.52 inside the inner region and 1 beyond it; at travel 1.0 it
                // is about 1 - 0.48 × 0.39 ≈ 0.81.
                view.material.SetFloat("_DensityScale", Mathf.Lerp(1f, .52f, northShore));
                Rect viewRect = view.camera.rect;
                // Passes the camera's normalized viewport rectangle so the material can account
                // for a partial viewport.
                view.material.SetVector("_ViewRect", new Vector4(viewRect.x, viewRect.y, viewRect.width, viewRect.height));
            }
        }
        void Underside(GameObject original, int layer)
        {
            // Searches that include inactive children also collect disabled parts of the surface.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var material = new Material(Shader.Find("TORRERIO/Study/WaterUnderside")); owned.Add(material);
            foreach (var filter in original.GetComponentsInChildren<MeshFilter>(true))
            {
                // UseExtension matches this exact name to toggle the copies, so the two must stay
                // equal.
                var copy = new GameObject("Water underside"); copy.layer = layer;
                // Each copy is a child of its source mesh, sits 0.012 below it and reuses its mesh
                // with one shared underside material.
                copy.transform.SetParent(filter.transform, false); copy.transform.localPosition = Vector3.down * .012f;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = copy.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                owned.Add(copy);
            }
        }
        /// <summary>
        /// Skips objects that are already destroyed.
        /// </summary>
        void OnDestroy() { foreach (Object o in owned) if (o) Destroy(o); }

        /// <summary>
        /// blend is the smoothed 0..1 underwater amount carried from frame to frame.
        /// </summary>
        sealed class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
    }

    /// <summary>
    /// Draws a flat boat icon: a hull from two triangles and a sail from one, with points given as
    /// fractions of the rect size around the local origin.
    /// </summary>
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            Vector2[] p =
            {
                new Vector2(-.48f,-.08f),new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f),
                new Vector2(.48f,-.08f),new Vector2(-.05f,-.05f),new Vector2(-.05f,.46f),new Vector2(.34f,.04f)
            };
            // Scaling by width and height means a 100×50 rect puts the first hull point at (-48,
            // -4).
            foreach (var point in p)
                v.AddVert(new Vector3(point.x * r.width, point.y * r.height), color, Vector2.zero);
            v.AddTriangle(0,1,2); v.AddTriangle(0,2,3); v.AddTriangle(4,5,6);
        }
    }

    /// <summary>
    /// Runs in LateUpdate, after the Animator has posed the bones, so the rotations set here
    /// override the Ride pose for this frame.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing;
        /// <summary>
        /// Yaw offset in degrees, added to the heading or seat yaw.
        /// </summary>
        public float facing;
        /// <summary>
        /// Distance from each palm point to its grip after solving; it updates only while rowing
        /// with that grip set.
        /// </summary>
        public float leftError, rightError;
        Transform hips, chest, spine;
        Transform[] arms, elbows, hands, thighs, knees, feet;

        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            // Bones are found by exact name among all children, including inactive ones. A missing
            // bone is null, and the limb code below checks for null bones before solving.
            System.Func<string, Transform> find = n =>
                s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            subject = s;
            var weapon = s.GetComponent<TwoHandSwordFit>();
            if (weapon) weapon.enabled = false; // the ordinary avatar's sword must not rotate with this body
            s.animator.runtimeAnimatorController = controller;
            s.state = "Ride"; s.animator.Play("Ride", 0, 0);
            // Root motion is off and culling is disabled, so the animator neither moves the root
            // nor stops evaluating when offscreen.
            s.animator.applyRootMotion = false;
            s.animator.cullingMode = UnityEngine.AnimatorCullingMode.AlwaysAnimate;
            // A missing lower spine falls back to the upper spine bone for the trunk lean.
            hips = find("bone_Waist"); chest = find("bone_SpineUp"); spine = find("bone_SpineLow") ?? chest;
            arms = new[] { find("bone_ArmL"), find("bone_ArmR") };
            elbows = new[] { find("bone_ForearmL"), find("bone_ForearmR") };
            hands = new[] { find("bone_HandL"), find("bone_HandR") };
            thighs = new[] { find("bone_LegL"), find("bone_LegR") };
            knees = new[] { find("bone_CalfL"), find("bone_CalfR") };
            feet = new[] { find("bone_FootL"), find("bone_FootR") };
        }

        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            // Yaw comes from heading when it is set, otherwise from the seat, plus facing.
            float yaw = (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing;
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            Vector3 desiredHips = seat.position + Vector3.up * .10f;
            // The root is moved by the hip error rather than placing the hips directly, so the
            // whole skeleton follows the hips to 0.10 above the seat.
            transform.position += desiredHips - hips.position;

            // Lean the trunk toward the midpoint of the two grips.
            if (rowing && leftGrip && rightGrip)
            {
                Vector3 grips = (leftGrip.position + rightGrip.position) * .5f;
                // The pitch angle has a tangent equal to the grips' forward distance minus 0.1,
                // divided by 0.55, and is clamped to -8..42 degrees. For example, grips 0.65 ahead
                // give atan2(0.55, 0.55) = 45, which clamps to 42.
                float bodyPitch = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(grips - hips.position, transform.forward) - .1f, .55f) * Mathf.Rad2Deg, -8f, 42f);
                var trunkRotation = Quaternion.AngleAxis(bodyPitch, transform.right);
                // The spine pose is captured before the hips turn, so the spine can be rotated
                // about the hips by the same trunk rotation.
                Vector3 spineOrigin = spine.position;
                Quaternion spineRotation = spine.rotation;
                hips.rotation = trunkRotation * hips.rotation;
                spine.SetPositionAndRotation(hips.position + trunkRotation * (spineOrigin - hips.position), trunkRotation * spineRotation);
            }
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                // When rowing, foot targets lie 0.22 to the side, 0.52 ahead and 0.21 down from
                // the seat; otherwise they lie 0.38, 0.18 and 0.62.
                Vector3 target = seat.position + transform.right * side * (rowing ? .22f : .38f)
                               + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i])
                    Solve(thighs[i], knees[i], feet[i], target, feet[i].rotation, transform.forward);
                Transform grip = i == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[i])
                {
                    // Place the palm, slightly above the hand bone, on the grip.
                    Vector3 palm = hands[i].up * .035f;
                    // The hand is aimed so that the point 0.035 along its up axis reaches the
                    // grip. Elbows bend forward and outward by 0.4 toward each side.
                    Solve(arms[i], elbows[i], hands[i], grip.position - palm, hands[i].rotation, transform.forward + transform.right * side * .4f);
                    // Shows how far the palm point still is from the grip after solving, for
                    // example when the grip lies beyond the arm's clamped reach.
                    float error = Vector3.Distance(hands[i].position + hands[i].up * .035f, grip.position);
                    if (i == 0) leftError = error; else rightError = error;
                }
            }
            // Runs after every bone change of the frame.
            subject.RefreshPose();
        }

        // Two-bone IK: the middle joint bends toward the given direction, and the
        // end bone receives the supplied rotation.
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return;
            Vector3 a = upper.position, b = lower.position; float l1 = Vector3.Distance(a,b), l2 = Vector3.Distance(b,end.position);
            Vector3 axis = goal - a; if (axis.sqrMagnitude < .000001f) return;
            // The target distance is clamped inside the reachable range with a 0.002 margin. For
            // example, bones of 0.3 and 0.25 limit reach to 0.052..0.548.
            float reach = Mathf.Clamp(axis.magnitude, Mathf.Abs(l1 - l2) + .002f, l1 + l2 - .002f); axis.Normalize();
            Vector3 pole = Vector3.ProjectOnPlane(bend, axis).normalized;
            // A normalized projection has length 0 or 1, so this catches a bend hint parallel to
            // the limb and uses the upper bone's right axis instead.
            if (pole.sqrMagnitude < .1f) pole = Vector3.ProjectOnPlane(upper.right, axis).normalized;
            // By the law of cosines, x is the middle joint's distance along the limb axis and y
            // its offset toward the pole. For example, l1 = l2 = 0.3 with reach 0.36 give x = 0.18
            // and y = 0.24.
            float x = (l1*l1 + reach*reach - l2*l2) / (2*reach), y = Mathf.Sqrt(Mathf.Max(0, l1*l1 - x*x));
            Vector3 newMiddle = a + axis * x + pole * y;
            // The upper bone turns so its child reaches the new middle point; the lower bone then
            // turns so the end points at a + axis × reach.
            upper.rotation = Quaternion.FromToRotation(b - a, newMiddle - a) * upper.rotation;
            Vector3 endAxis = end.position - lower.position;
            lower.rotation = Quaternion.FromToRotation(endAxis, (a + axis * reach) - lower.position) * lower.rotation;
            end.rotation = rotation;
        }
    }

    /// <summary>
    /// Draws one of five glyphs chosen by kind, in fixed pixel coordinates around the local origin;
    /// any other kind draws nothing.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class EquipmentSlotGlyph : MaskableGraphic
    {
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
#pragma warning disable CS0618
            // Fills a polygon by fanning triangles from the average of its points. Indices start
            // after the vertices already added, so several shapes can share one mesh.
            void Poly(Vector2[] points)
            {
                int center = v.currentVertCount; Vector2 sum = Vector2.zero;
                foreach (var p in points) sum += p; sum /= points.Length;
                v.AddVert(sum, color, Vector2.zero);
                foreach (var p in points) v.AddVert(p, color, Vector2.zero);
                for (int i = 0; i < points.Length; i++) v.AddTriangle(center, center+1+i, center+1+(i+1)%points.Length);
            }
            // Draws an axis-aligned rectangle centred on (x, y); for example, Box(0,4,4,37) spans
            // x -2..2 and y -14.5..22.5.
            void Box(float x, float y, float w, float h) => Poly(new[] {
                new Vector2(x-w/2,y-h/2), new Vector2(x+w/2,y-h/2), new Vector2(x+w/2,y+h/2), new Vector2(x-w/2,y+h/2)
            });
            v.Clear();
            switch (kind)
            {
                case 0: Poly(new[] { new Vector2(-23,-16), new Vector2(-22,11), new Vector2(-10,23), new Vector2(10,23),
                    new Vector2(22,11), new Vector2(23,-16), new Vector2(9,-9), new Vector2(8,4), new Vector2(-8,4), new Vector2(-9,-9) });
                    Box(0,4,4,37); break;
                case 1: Poly(new[] { new Vector2(-9,23), new Vector2(-23,18), new Vector2(-30,0), new Vector2(-20,-5), new Vector2(-15,5),
                    new Vector2(-16,-24), new Vector2(16,-24), new Vector2(15,5), new Vector2(20,-5), new Vector2(30,0), new Vector2(23,18), new Vector2(9,23), new Vector2(6,14), new Vector2(-6,14) });
                    break;
                case 2: Poly(new[] { new Vector2(-5,24), new Vector2(5,24), new Vector2(12,16), new Vector2(24,-25), new Vector2(4,-20), new Vector2(0,-26), new Vector2(-5,-20), new Vector2(-24,-25), new Vector2(-12,16) }); break;
                case 3: Box(0,0,56,17); Box(0,0,21,29); break;
                case 4: Poly(new[] { new Vector2(-3,28), new Vector2(6,20), new Vector2(5,-11), new Vector2(-4,-11), new Vector2(-5,20) });
                    Box(0,-10,28,5); Box(0,-19,5,18); Box(0,-27,11,5); break;
                default: break;
            }
#pragma warning restore CS0618
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Stroke points are fractions of the smaller rect side, which keeps the icon square,
            // while the 1.5 thickness is not scaled.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                // Fork and knife.
                Line(new Vector2(-.20f,-.42f), new Vector2(-.20f,.42f), 1.5f);
                Line(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f), 1.5f);
                Line(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f), 1.5f);
                Line(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f), 1.5f);
                Line(new Vector2(.25f,-.42f), new Vector2(.25f,.42f), 1.5f);
                Line(new Vector2(.25f,.42f), new Vector2(.38f,0), 1.5f);
                Line(new Vector2(.38f,0), new Vector2(.25f,0), 1.5f);
            }
            else
            {
                // Six-armed snowflake with a chevron on every arm.
                for (int i = 0; i < 6; i++)
                {
                    // Arms are 60 degrees apart. Each arm draws a spoke out to 0.44 and two
                    // branches from 0.26 out to 0.37, offset 0.12 to either side.
                    float angle = i * Mathf.PI / 3;
                    var tip = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var normal = Vector2.Perpendicular(tip);
                    Line(Vector2.zero, tip * .44f, 1.5f);
                    Line(tip * .26f, tip * .37f + normal * .12f, 1.5f);
                    Line(tip * .26f, tip * .37f - normal * .12f, 1.5f);
                }
            }
            // Each stroke is a quad of two triangles, widened by half the thickness on each side
            // of the segment.
            void Line(Vector2 a, Vector2 b, float thickness = 1.5f)
            {
                a *= size; b *= size;
                var n = Vector2.Perpendicular((b - a).normalized) * thickness / 2;
                int vertex = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(vertex, vertex + 1, vertex + 2);
                v.AddTriangle(vertex, vertex + 2, vertex + 3);
            }
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            // An arrowhead with a notched tail, made of two triangles that share the tip and the
            // notch and scaled to the rect.
            var points = new[] { new Vector2(0,.5f), new Vector2(-.38f,-.42f), new Vector2(0,-.2f), new Vector2(.38f,-.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(points[i].x * r.width, points[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0,1,2); v.AddTriangle(0,2,3);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var points = new[] { new Vector2(-.40f,.40f), new Vector2(.40f,.40f), new Vector2(.35f,-.10f),
                new Vector2(0,-.5f), new Vector2(-.35f,-.10f) };
            var r = rectTransform.rect;
            // A centre vertex at the local origin fans five triangles to the outline; the modulo
            // closes the last edge back to the point at index 1.
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var point in points)
                v.AddVert(new Vector3(point.x * r.width, point.y * r.height), color, Vector2.zero);
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, (i + 1) % 5 + 1);
        }
    }

    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        public bool HasData, MockData = true, ColdDanger, HungerDanger;
        [Range(0,1)] public float ColdExposure, FoodRemaining;
        public float ProtectionPoints;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";
        /// <summary>
        /// Only the availability and danger flags are reset; every other value keeps its last
        /// setting.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        public void SetPreview(bool danger = false)
        {
            // Fixed demonstration values. danger switches to high exposure and low food, and
            // MockData marks the values as previews.
            HasData = true; MockData = true;
            ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold"; HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
