/*
 * Runs a diving and swimming mode on top of an exploration world. Start waits for the world to be
 * ready, then takes over the player's transform and CharacterController, hides the player's own
 * visuals, mobs and canvases, and spawns three character variants under the player. It then adds
 * the camera, breath and underwater-view components; DivingEnvironment.Initialize reads
 * cameraControl, so the camera must be created first. Each Update reads keyboard or injected
 * input, uses a raycast to choose between swimming and land physics, moves the controller and
 * picks an animation state name. LateUpdate passes a head-under-water flag to the breath
 * component, while DivingEnvironment fades a fog quad in front of each registered camera and swaps
 * water surfaces for undersides below the waterline.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 150 makes this Update run after scripts with the default order 0.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class DivingControls : MonoBehaviour
    {
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public DivingCamera cameraControl;
        public DivingHud hud;
        public bool third, armor = true, belt = true, weapon = true, dead, swimming, walking;
        public float waterLevel;
        /// <summary>
        /// Current animation state name; SetState pushes it to the active subjects, and SelectThird
        /// reuses it.
        /// </summary>
        public string state = "Idle";
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f;
        public float jumpSpeed = 7.95f, gravity = 19.3f, verticalSpeed;
        public DivingBreath breath;
        public DivingEnvironment underwaterView;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// When false, swimming holds the body near one metre below the water level; when true, the
        /// player moves freely in depth.
        /// </summary>
        private bool freeSwim;
        public bool Ready { get; private set; }
        /// <summary>
        /// The previous runInBackground value is kept so OnDestroy can put it back.
        /// </summary>
        private void Awake() { oldBackground = Application.runInBackground; Application.runInBackground = true; }
        private void OnDestroy() { Application.runInBackground = oldBackground; }
        public Transform Hero { get { return hero; } }
        public bool Grounded { get { return body && body.isGrounded; } }
        private CharacterController body;
        private Transform hero;
        private Canvas[] legacy;
        private Vector3 spawn;
        private Vector3 airVelocity;
        private bool airborne;
        /// <summary>
        /// Time until which an idle landing may still show "Land"; it is set for 0.12 s after
        /// touching ground.
        /// </summary>
        private float landUntil;
        /// <summary>
        /// Seconds since the swim state last changed; head alignment runs only while this is under
        /// 0.7.
        /// </summary>
        private float poseAge;
        private string lastSwimPose;
        private bool oldBackground;
        /// <summary>
        /// When set, Update uses the injected frame in place of the keyboard, even while the HUD
        /// reports typing.
        /// </summary>
        public bool testInput;
        public InputFrame injected;
        [System.Serializable]
        public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse, bothMouse, jump, walk; }
        /// <summary>
        /// Every later step needs world.player, so the coroutine polls once per frame until the
        /// world is ready. Ready is set only after the breath, view and HUD components are
        /// initialized, and Update and LateUpdate do nothing before that.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            spawn = hero.position;
            world.player.enabled = false;
            world.player.ClearTarget();
            // Inactive renderers are included. The subjects are parented only later, so they stay
            // visible.
            foreach (Renderer value in hero.GetComponentsInChildren<Renderer>(true)) value.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob value in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) value.gameObject.SetActive(false);
            ArenaHud arena = hero.GetComponent<ArenaHud>(); if (arena) arena.enabled = false;
            // The canvases are cached so Update and SetSplit can keep them disabled.
            legacy = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas canvas in legacy) canvas.enabled = false;
            // The capsule's bottom sits at center 0.93 minus half of 1.84, which is 0.01 above the
            // pivot.
            body.height = 1.84f; body.center = new Vector3(0f, 0.93f, 0f); body.radius = 0.28f;
            body.stepOffset = 0.32f; body.slopeLimit = 48f;
            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                // Subject 0 goes on layer 30 and the other two on layer 29. These match the layers
                // DivingEnvironment gives its quads and undersides for each camera.
                foreach (Transform item in subjects[i].GetComponentsInChildren<Transform>(true)) item.gameObject.layer = i == 0 ? 30 : 29;
            }
            // This is called before Ready is true, so it only toggles objects and does not set an
            // animation state.
            SelectThird(false);
            Equipment();
            ExplorerCamera restore = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = restore.gameObject.AddComponent<DivingCamera>();
            cameraControl.Initialize(hero, world, restore);
            world.SetSplit(false);
            world.enabled = false;
            // The arena HUD and canvases are disabled again after the world's split and enabled
            // state have been changed.
            if (arena) arena.enabled = false;
            foreach (Canvas canvas in legacy) canvas.enabled = false;
            breath = gameObject.AddComponent<DivingBreath>(); breath.Initialize(this);
            underwaterView = gameObject.AddComponent<DivingEnvironment>(); underwaterView.Initialize(this);
            if (hud) hud.Initialize(this);
            Ready = true;
            Debug.Log("DIVING_CONTROLS_READY");
            // Ready is already true at this point, so the controls run while the pilot is awaited
            // and then disabled.
            SaltrockArtPilot pilot = FindAnyObjectByType<SaltrockArtPilot>();
            if (pilot)
            {
                while (!pilot.Ready) yield return null;
                pilot.enabled = false;
            }
        }
        /// <summary>
        /// Only subjects 1 and 2 swap; subject 0 stays active. Once Ready, the newly shown subject
        /// is set to the current state with zero blend.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects == null) return;
            subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0f, true);
        }
        /// <summary>
        /// The weapon is hidden while swimming. Update calls this on each swim transition so the
        /// visuals follow.
        /// </summary>
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (NewVikingSubject subject in subjects)
            {
                subject.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt; equipment.Apply();
            }
        }
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach (Canvas value in legacy) if (value) value.enabled = false;
            if (hud) hud.Show();
        }
        /// <summary>
        /// The controller is disabled around the move so the new position sticks. All motion is
        /// then reset, and free swim starts if the target is more than 1.3 below the water.
        /// SyncTransforms lets physics queries made later in the same frame see the new position.
        /// </summary>
        public void Teleport(Vector3 p)
        {
            body.enabled = false; hero.position = p; body.enabled = true;
            verticalSpeed = 0f; airborne = false; airVelocity = Vector3.zero; dead = false; landUntil = 0f;
            freeSwim = p.y < waterLevel - 1.3f; poseAge = 0f;
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Sends a release to the camera along with the death state.
        /// </summary>
        public void Die()
        {
            dead = true; SetState("Death");
            cameraControl.Consume(new DivingCamera.PointerFrame { release = true });
        }
        /// <summary>
        /// Restores full health but keeps the current mana and level, and refills the air.
        /// </summary>
        public void Revive()
        {
            Teleport(spawn);
            ExplorerController self = world.player;
            self.ApplyServerVitals(self.MaxHealth, self.Mana, self.Level, self.MaxHealth);
            breath.ResetAir(); SetState("Idle");
        }
        /// <summary>
        /// The early return keeps the 0.15 s crossfade from restarting every frame. Hidden subjects
        /// are skipped; SelectThird brings them up to date when they are shown.
        /// </summary>
        private void SetState(string s)
        {
            if (state == s) return; state = s;
            foreach (NewVikingSubject v in subjects) if (v.gameObject.activeSelf) v.SetState(s, 0.15f, false);
        }
        /// <summary>
        /// Holding the right mouse button turns A/D into strafing, and holding both buttons forces
        /// forward. W with E gives (1,1), which is clamped to about (0.707,0.707).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            Vector2 value = new Vector2(i.strafe + (i.rightMouse ? i.turn : 0f), i.bothMouse ? 1f : i.forward);
            return Vector2.ClampMagnitude(value, 1f);
        }
        private void Update()
        {
            if (!Ready) return;
            if (!dead)
            {
                ExplorerController player = world.player;
                // While alive, mana regenerates at 6 per second, capped at 100.
                player.ApplyServerVitals(player.Health, Mathf.Min(100f, player.Mana + 6f * Time.deltaTime), player.Level, player.MaxHealth);
            }
            // The arena HUD and canvases are re-disabled every frame so nothing else can bring
            // them back.
            ArenaHud arena = hero.GetComponent<ArenaHud>(); if (arena) arena.enabled = false;
            foreach (Canvas value in legacy) if (value) value.enabled = false;
            // While the HUD reports typing, the hotkeys are ignored and the frame below is
            // default, so there is no movement.
            if (!DivingHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            InputFrame frame = testInput ? injected : DivingHud.Typing ? default : new InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld,
                bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space),
                walk = walking
            };
            if (!dead)
            {
                // With the right mouse button, the hero's yaw snaps to the camera; otherwise A/D
                // turn the hero at 180 degrees per second.
                if (frame.rightMouse) hero.rotation = Quaternion.Euler(0f, cameraControl.yaw, 0f);
                else hero.Rotate(0f, frame.turn * 180f * Time.deltaTime, 0f);
            }
            Vector2 move = Movement(frame);
            Vector3 direction = hero.forward * move.y + hero.right * move.x;
            float speed = frame.walk ? walkSpeed : runSpeed;
            // Backward movement is slowed: running backwards is 4.2 × 0.55 = 2.31.
            if (move.y < 0f) speed *= 0.55f;
            if (dead) { direction = Vector3.zero; frame.jump = false; }
            // The ray starts at whichever is higher, 0.9 above the hero or 0.2 above the water,
            // and checks layer 29 only. The area counts as deep if the floor is more than 1.35
            // below the water and the hero is more than 0.05 below it. Example: water 0, floor −2,
            // hero −0.5 gives swimming.
            bool deep = Physics.Raycast(new Vector3(hero.position.x, Mathf.Max(hero.position.y + 0.9f, waterLevel + 0.2f), hero.position.z), Vector3.down, out RaycastHit surface, 400f, 1 << 29, QueryTriggerInteraction.Ignore) && surface.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - 0.05f;
            // On each transition the pose timer resets, free swim starts if deeper than 1.4, and
            // Equipment runs to hide or show the weapon.
            if (deep != swimming)
            {
                swimming = deep;
                poseAge = 0f; lastSwimPose = "";
                freeSwim = swimming && hero.position.y < waterLevel - 1.4f;
                Equipment();
            }
            if (swimming)
            {
                // Land motion is cleared so that leaving the water does not resume an old jump.
                airborne = false; verticalSpeed = 0f; airVelocity = Vector3.zero;
                Vector3 target = direction;
                if (frame.rightMouse)
                {
                    // Aiming with the right mouse button lets forward input follow the camera
                    // pitch, so the player dives where they look.
                    Quaternion aim = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0f);
                    if (Mathf.Abs(move.y) > 0.001f) target = aim * Vector3.forward * move.y + hero.right * move.x;
                }
                if (Mathf.Abs(frame.vertical) > 0.001f) target.y = frame.vertical;
                target = Vector3.ClampMagnitude(target, 1f);
                // Free swim starts when moving downward or when deeper than 1.4 below the surface.
                if (target.y < -0.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                // Free swim ends once the body is within 1.02 of the surface and not descending.
                if (freeSwim && hero.position.y >= waterLevel - 1.02f && target.y >= 0f) freeSwim = false;
                // At the surface, vertical motion pulls toward one metre below the water. Example:
                // water 0, hero at −0.9 gives (−1+0.9)×4 = −0.4; hero at −0.6 gives −1.6, clamped
                // to −1.
                if (!freeSwim) target.y = Mathf.Clamp((waterLevel - 1f - hero.position.y) * 4f, -1f, 1f);
                if (dead) target = Vector3.zero;
                body.Move(target * swimSpeed * Time.deltaTime);
                // The body is never allowed above waterLevel − 1; reaching that limit also ends
                // free swim.
                if (hero.position.y > waterLevel - 1f) { body.Move(Vector3.down * (hero.position.y - (waterLevel - 1f))); freeSwim = false; }
                if (!dead) SetState(target.sqrMagnitude > 0.01f ? "Swim" : "SwimIdle");
                // Body pitch is the negative angle of the move direction, in degrees, with the
                // horizontal part kept at least 0.1. Straight down gives about 84°, which is then
                // clamped to 60.
                float wanted = freeSwim && Mathf.Abs(move.y) > 0.05f
                    ? -Mathf.Atan2(target.y, Mathf.Max(0.1f, Vector3.ProjectOnPlane(target, Vector3.up).magnitude)) * Mathf.Rad2Deg
                    : 0f;
                // A blend of 1 − exp(−6·dt) smooths the pitch at a rate that does not depend on
                // frame rate; at 60 fps it is about 0.095 per frame.
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(wanted, -60f, 60f), 1f - Mathf.Exp(-6f * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0f; }
                poseAge += Time.deltaTime;
                foreach (NewVikingSubject subject in subjects) if (subject.gameObject.activeSelf)
                {
                    subject.transform.localRotation = Quaternion.Euler(swimPitch, 0f, 0f);
                    Transform bone = Head(subject);
                    // For 0.7 s after a pose change, the subject is slid at 2 units per second so
                    // its head sits 1.18 above the hero's pivot.
                    if (bone && !dead && poseAge < 0.7f)
                    {
                        float headHeight = 1.18f - subject.transform.InverseTransformPoint(bone.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.up * headHeight, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                freeSwim = false; swimPitch = 0f;
                // Back on land, pitch is cleared and each subject eases back to its origin at 4
                // units per second.
                foreach (NewVikingSubject subject in subjects) { subject.transform.localRotation = Quaternion.identity; subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.zero, 4f * Time.deltaTime); }
            {
                bool grounded = body.isGrounded;
                // While grounded, a small −2 downward speed keeps the controller pressed to the
                // ground. The first grounded frame after being airborne opens the 0.12 s "Land"
                // window.
                if (grounded && verticalSpeed <= 0f)
                {
                    verticalSpeed = -2f;
                    if (airborne) { airborne = false; landUntil = Time.time + 0.12f; }
                }
                // A jump captures the current horizontal velocity, and it cannot be steered until
                // landing.
                if (frame.jump && grounded && !dead)
                {
                    verticalSpeed = jumpSpeed;
                    airborne = true;
                    airVelocity = direction * speed;
                    landUntil = 0f;
                }
                // This handles walking off a ledge. From −2, one frame of gravity at 60 fps gives
                // about −2.32, which passes −2.1 and captures the velocity as in a jump.
                if (!grounded && !airborne && verticalSpeed < -2.1f)
                {
                    airborne = true;
                    airVelocity = direction * speed;
                }
                Vector3 horizontal = airborne ? airVelocity : direction * speed;
                if (dead) horizontal = Vector3.zero;
                float previousVertical = verticalSpeed;
                verticalSpeed -= gravity * Time.deltaTime;
                // Averaging the old and new vertical speeds integrates gravity exactly. A jump of
                // 7.95 with gravity 19.3 peaks near 7.95²/(2·19.3) ≈ 1.64.
                CollisionFlags flags = body.Move((horizontal + Vector3.up * ((previousVertical + verticalSpeed) * 0.5f)) * Time.deltaTime);
                // Hitting a ceiling cancels the upward speed so the player falls at once.
                if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0f) verticalSpeed = 0f;
                // On the ground, "Land" shows only while idle inside the land window. Walking mode
                // or moving backwards gives "Walk", other movement gives "Run", and no movement
                // gives "Idle". In the air, the state is "Jump" while rising and "Fall" otherwise.
                if (!dead) SetState(!airborne
                    ? Time.time < landUntil && direction.sqrMagnitude < 0.001f ? "Land" : direction.sqrMagnitude > 0.001f ? frame.walk || move.y < 0f ? "Walk" : "Run" : "Idle"
                    : verticalSpeed > 0f ? "Jump" : "Fall");
            }
            }
            // Falling below −30 on land sends the player back to the spawn point.
            if (hero.position.y < -30f && !swimming) Teleport(spawn);
        }
        /// <summary>
        /// Humanoid rigs use the mapped head bone; other rigs are searched by bone name.
        /// </summary>
        public Transform Head(NewVikingSubject s)
        {
            return s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform, "bone_Head");
        }
        private void LateUpdate()
        {
            if (!Ready) return;
            // Only the visible variant, subject 1 or 2, is used. Without a head bone, the head is
            // taken as 1.18 above the hero.
            Transform present = Head(subjects[third ? 2 : 1]);
            float height = present ? present.position.y : hero.position.y + 1.18f;
            // Hysteresis: the head counts as submerged once it is 0.12 below the water and stays
            // so until it is 0.06 above, so the flag does not flicker at the surface.
            submerged = swimming && (submerged ? height < waterLevel + 0.06f : height < waterLevel - 0.12f);
            breath.Tick(submerged, Time.deltaTime);
        }
        /// <summary>
        /// Returns the first match in hierarchy order, or null. Only active children are searched.
        /// </summary>
        private static Transform FindBone(Transform root, string name)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>()) if (candidate.name == name) return candidate;
            return null;
        }
    }
    /// <summary>
    /// The high order makes this LateUpdate run after DivingControls.
    /// </summary>
    [DefaultExecutionOrder(12050)]
    public sealed class DivingEnvironment : MonoBehaviour
    {
        private DivingControls owner;
        private readonly List<View> views = new List<View>();
        /// <summary>
        /// Materials, quads and underside objects created here; OnDestroy destroys them all.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        private readonly List<Renderer> upperSurfaces = new List<Renderer>();
        /// <summary>
        /// Maps each hidden renderer to its earlier forceRenderingOff value so it can be restored.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hiddenSurfaces = new Dictionary<Renderer, bool>();
        private bool surfaces;
        private class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            RestoreSurfaces();
        }
        /// <summary>
        /// Surfaces are first restored, then hidden only for a registered camera more than 0.02
        /// below the water, so each camera decides for itself.
        /// </summary>
        private void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            RestoreSurfaces();
            if (!owner || camera.transform.position.y >= owner.waterLevel - 0.02f || !views.Exists(v => v.camera == camera)) return;
            foreach (Renderer surface in upperSurfaces) if (surface)
            {
                hiddenSurfaces[surface] = surface.forceRenderingOff;
                surface.forceRenderingOff = true;
            }
        }
        /// <summary>
        /// Restoring after every camera stops one view's hiding from leaking into the next.
        /// </summary>
        private void EndCamera(ScriptableRenderContext context, Camera camera) { RestoreSurfaces(); }
        private void RestoreSurfaces()
        {
            foreach (KeyValuePair<Renderer, bool> surface in hiddenSurfaces) if (surface.Key) surface.Key.forceRenderingOff = surface.Value;
            hiddenSurfaces.Clear();
        }
        /// <summary>
        /// Uses the first view, which is the diving camera added first in Initialize.
        /// </summary>
        public bool CameraUnderwater { get { return views.Count > 0 && views[0].blend > .5f; } }
        public void Initialize(DivingControls controls)
        {
            owner = controls;
            Add(controls.cameraControl.GetComponent<Camera>(), 29);
            Add(controls.world.referenceCamera, 30);
        }
        /// <summary>
        /// Adds a 2×2 quad 0.02 past the camera's near plane, starting inactive. Its collider is
        /// removed so it cannot block physics queries. The camera's depth texture is turned on.
        /// </summary>
        private void Add(Camera camera, int layer)
        {
            Material material = new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));
            owned.Add(material);
            var source = GameObject.CreatePrimitive(PrimitiveType.Quad);
            source.name = "Underwater camera medium";
            Destroy(source.GetComponent<Collider>());
            source.layer = layer;
            source.transform.SetParent(camera.transform, false);
            source.transform.localPosition = new Vector3(0f, 0f, camera.nearClipPlane + .02f);
            source.transform.localScale = Vector3.one * 2f;
            var renderer = source.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            source.SetActive(false);
            owned.Add(source);
            camera.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            views.Add(new View { camera = camera, quad = source, material = material });
        }
        private void LateUpdate()
        {
            if (!owner || !owner.Ready) return;
            // The underside copies are built once, as soon as the comparison object reports ready.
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
            foreach (View view in views)
            {
                float depth = owner.waterLevel - view.camera.transform.position.y;
                // Depth −0.02 maps to 0 and 0.22 to 1, with a smoothstep between; a depth of 0.1
                // gives 0.5. At 6 per second, a full fade takes about 0.17 s.
                float target = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.02f, .22f, depth));
                view.blend = Mathf.MoveTowards(view.blend, target, 6f * Time.deltaTime);
                // The quad is shown only for an enabled camera with a visible blend.
                view.quad.SetActive(view.camera.enabled && view.blend > .001f);
                view.material.SetFloat("_Amount", view.blend);
                view.material.SetFloat("_CameraDepth", Mathf.Max(0f, depth));
                view.material.SetFloat("_WaterLevel", owner.waterLevel);
                view.material.SetVector("_OwnerCamera", view.camera.transform.position);
                Rect rect = view.camera.rect;
                view.material.SetVector("_ViewRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
            }
        }
        /// <summary>
        /// The surface renderers are recorded for hiding. Each mesh gets a child copy 0.012 below
        /// it with the underside material, on the given camera layer.
        /// </summary>
        private void Underside(GameObject original, int layer)
        {
            upperSurfaces.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            Material material = new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));
            owned.Add(material);
            foreach (MeshFilter mesh in original.GetComponentsInChildren<MeshFilter>(true))
            {
                GameObject twin = new GameObject("Water underside");
                twin.layer = layer;
                twin.transform.SetParent(mesh.transform, false);
                twin.transform.localPosition = Vector3.down * .012f;
                twin.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                MeshRenderer renderer = twin.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                owned.Add(twin);
            }
        }
        /// <summary>
        /// Destroys everything in the owned list that still exists.
        /// </summary>
        private void OnDestroy() { foreach (Object value in owned) if (value) Destroy(value); }
    }
}
