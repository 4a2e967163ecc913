/*
 * Drives a hero and its third-person camera in a region. TravelControls waits for the world to be
 * ready, takes over the existing player object, hides its renderers and old canvases, and parents
 * three instantiated character models under it. Each frame TravelCamera runs first (order 140
 * before 150) and turns mouse buttons, drags and scroll into orbit angles, cursor capture, zoom
 * and boat-boarding requests. TravelControls then reads RightHeld, BothHeld, yaw and pitch to
 * steer the hero through vehicles, a swim model near the water level, or a grounded
 * jump-and-gravity model, and pushes the chosen animation state to the active models. In
 * LateUpdate the camera is placed short of a sphere-cast hit, and eye height against the water
 * decides the breath state; both classes take injected frames when testInput is set.
 */
using System.Collections;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV2
{
    /// <summary>
    /// Running before TravelControls means the RightHeld and BothHeld computed here are already
    /// current when the hero reads them in the same frame.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour
    {
        public Transform target;
        public RegionWorld world;
        public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f;
        public float focusHeight = 1.35f;
        public KeyCode birdsEyeKey = KeyCode.V;
        public bool BirdsEye { get; private set; }
        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured { get { return RightHeld || LeftOrbit; } }
        /// <summary>
        /// savedView packs yaw, pitch and distance into x, y and z for leaving birds-eye; focus is
        /// the smoothed look-at point; lastTarget is the hero position from the previous
        /// LateUpdate.
        /// </summary>
        private Vector3 savedView, focus, lastTarget;
        /// <summary>
        /// transition counts down from 0.45 seconds after a birds-eye toggle, and fromPitch and
        /// fromDistance are the values LateUpdate blends away from.
        /// </summary>
        private float transition, fromPitch, fromDistance;
        /// <summary>
        /// leftValid and rightValid record whether a press began off the HUD, so a press that
        /// started over UI never steers even if the pointer later leaves it.
        /// </summary>
        private bool boatClick, leftValid, rightValid, initialized;
        /// <summary>
        /// Sum of absolute mouse-axis deltas since a right press landed on a boat; above 1.8 the
        /// click counts as a drag instead of a boarding request.
        /// </summary>
        private float boatDrag;
        private Vector3 press;
        public bool testInput;
        public PointerFrame injected;
        public struct PointerFrame
        {
            public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
            public Vector3 position;
            public float dx, dy, scroll;
        }
        /// <summary>
        /// Copies the old camera's yaw, resets pitch and distance, disables it, and seeds focus and
        /// lastTarget at the hero so the first LateUpdate does not ease in from the world origin;
        /// initialized gates Update and LateUpdate.
        /// </summary>
        public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18f; distance = 5.5f; old.enabled = false;
            focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position; initialized = true;
            Release();
        }
        /// <summary>
        /// After this, a button still held does nothing until it is pressed again, because
        /// RightHeld and LeftOrbit both need the valid flags that only a fresh press sets.
        /// </summary>
        void Release()
        {
            boatClick = leftValid = RightHeld = BothHeld = LeftOrbit = rightValid = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        void OnDisable() { Release(); }
        void OnApplicationFocus(bool active) { if (!active) Release(); }
        void Update()
        {
            if (!initialized) return;
            if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
            // release is raised while typing or on Escape, which frees the cursor for that frame;
            // blocked is whatever TravelHud.PointerBlocked reports.
            PointerFrame frame = testInput ? injected : new PointerFrame
            {
                leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1), blocked = TravelHud.PointerBlocked(),
                release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y
            };
            Consume(frame);
        }
        /// <summary>
        /// Applies one frame of pointer input. The boat test comes first so RightHeld stays false
        /// for the whole click; button validity is then updated from press and hold flags, and only
        /// after that are capture, orbit and zoom applied.
        /// </summary>
        public void Consume(PointerFrame i)
        {
            Vector3 position = i.position;
            if (i.release) { Release(); return; }
            TravelVehicles vehicles = Object.FindAnyObjectByType<TravelVehicles>(); Ray boat;
            if (i.rightDown && !i.blocked && vehicles && vehicles.PointAtBoat(position, out boat)) { boatClick = true; boatDrag = 0f; }
            if (boatClick)
            {
                // The pressing frame's own delta is not counted. Example: deltas of 1.0 on each of
                // two frames give 2.0 > 1.8 and cancel boarding; releasing before that boards the
                // boat and clears rightValid.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
                if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
                else if (!i.rightHeld) { boatClick = false; rightValid = false; vehicles.RequestBoarding(); }
            }
            // A left press becomes an orbit only after the pointer moves more than 6 pixels from
            // the press point (squared length 36), so a plain click never locks the cursor.
            if (i.leftDown) { leftValid = !i.blocked; press = position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            // BothHeld, which TravelControls treats as run-forward, needs valid right steering and
            // a valid left hold together.
            RightHeld = rightValid && i.rightHeld && !boatClick;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            if (leftValid && i.leftHeld && (position - press).sqrMagnitude > 36f) LeftOrbit = true;
            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The zoom step grows with distance: at 5.5 one notch gives 0.45 + 0.66 = 1.11,
            // leaving 4.39. Limits are 1.6–24 normally and 45–160 in birds-eye, and scroll over
            // the HUD is ignored.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll * (0.45f + distance * 0.12f), BirdsEye ? 45f : 1.6f, BirdsEye ? 160 : 24);
        }
        /// <summary>
        /// Restarts the 0.45 second blend from the current pitch and distance. Yaw is not blended;
        /// leaving birds-eye restores the saved yaw directly, discarding orbiting done while
        /// overhead.
        /// </summary>
        public void ToggleBirdsEye()
        {
            fromPitch = pitch; fromDistance = distance; transition = 0.45f; Release();
            if (!BirdsEye)
            {
                savedView = new Vector3(yaw, pitch, distance); BirdsEye = true; pitch = 70; distance = 95;
            }
            else
            {
                BirdsEye = false; yaw = savedView.x; pitch = savedView.y; distance = savedView.z;
            }
        }
        /// <summary>
        /// Yaw accumulates without wrapping; pitch is clamped to 50–85 degrees in birds-eye and
        /// -65–80 otherwise.
        /// </summary>
        public void Orbit(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, BirdsEye ? 50f : -65f, BirdsEye ? 85f : 80f);
        }
        void LateUpdate()
        {
            if (!initialized) return;
            // Only horizontal movement counts, so rising or sinking in water does not swing the
            // camera.
            float moved = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude; lastTarget = target.position;
            // Eases yaw toward the hero's facing with a frame-rate independent factor: at 60 fps 1
            // - e^(-2.6/60) ≈ 0.042 of the gap per frame.
            if (!testInput && !Captured && moved > 0.002f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-2.6f * Time.deltaTime));
            // Same form with rate 14, about 0.21 of the gap per frame at 60 fps, so the focus
            // trails the hero only slightly.
            focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1f - Mathf.Exp(-14f * Time.deltaTime));
            transition = Mathf.Max(0, transition - Time.deltaTime);
            // Outside a toggle transition is 0, blend is 1, and p and d equal pitch and distance.
            float blend = Mathf.SmoothStep(0, 1, 1f - transition / 0.45f);
            float p=Mathf.Lerp(fromPitch, pitch, blend), d=Mathf.Lerp(fromDistance, distance, blend);
            Quaternion rotation = Quaternion.Euler(p, yaw, 0);
            Vector3 direction = rotation * -Vector3.forward; float actual = d;
            RaycastHit hit;
            // A 0.18 radius sphere cast on layer 29 from the focus toward the camera puts it 0.12
            // in front of the first hit, never closer than 0.25.
            if (Physics.SphereCast(focus, 0.18f, direction, out hit, d, 1 << 29, QueryTriggerInteraction.Ignore))
                actual = Mathf.Max(0.25f, hit.distance - 0.12f);
            transform.SetPositionAndRotation(focus + direction * actual, rotation);
            // The main camera drops layer 30, while the reference camera renders layer 30 instead
            // of 29 from the same pose and field of view.
            Camera cam = GetComponent<Camera>(); cam.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                world.referenceCamera.cullingMask = (cam.cullingMask & ~(1 << 29)) | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = cam.fieldOfView;
            }
            // Keeps the disabled ExplorerCamera's fields in step with the target values used here.
            ExplorerCamera old = GetComponent<ExplorerCamera>(); old.yaw = yaw; old.pitch = pitch; old.distance = distance;
        }
    }
    /// <summary>
    /// Runs after TravelCamera so the same frame's mouse state drives movement.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        public bool armor=true, belt=true, weapon=true;
        public RegionWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public TravelCamera cameraControl; public TravelHud hud;
        public bool third, dead, swimming, walking;
        public string state = "Idle";
        public float walkSpeed=1.6f, runSpeed=4.2f, swimSpeed=2.2f, jumpSpeed=7.95f, gravity=19.3f, waterLevel;
        public float verticalSpeed, surfaceJumpSpeed = 7.95f;
        bool surfaceJumpArmed = true;
        public bool WaterLeap { get { return waterLeap; } }
        bool waterLeap;
        /// <summary>
        /// airVelocity is the horizontal velocity fixed at takeoff and kept until landing; spawn is
        /// the hero position when controls took over, reused for revive and falls.
        /// </summary>
        CharacterController body; Transform hero; Canvas[] legacy; Vector3 spawn; Vector3 airVelocity; bool airborne;
        /// <summary>
        /// Time until which the Land state may show after touching down.
        /// </summary>
        float landUntil;
        bool oldBackground;
        void Awake()
        {
            oldBackground = Application.runInBackground;
            Application.runInBackground = true;
        }
        void OnDestroy() { Application.runInBackground = oldBackground; }
        public TravelBreath breath; public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        public bool Ready { get; private set; }
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// freeSwim lets the hero dive; when false the swimmer is held near waterLevel - 1.
        /// </summary>
        bool freeSwim;
        float poseAge; string lastSwimPose;
        public Transform Hero { get { return hero; } }
        public bool Grounded { get { return body && body.isGrounded; } }
        public bool testInput;
        /// <summary>
        /// While set, jump and upward input are ignored until a frame with neither, so a held key
        /// does not trigger an immediate jump.
        /// </summary>
        public bool suppressJumpUntilRelease;
        public InputFrame injected;
        [System.Serializable] public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse, bothMouse, jump, walk; }
        /// <summary>
        /// Waits for the world, then takes over the player object. Model 0 goes on layer 30 and the
        /// others on 29, which decides which camera sees them. Canvases are disabled again after
        /// world.SetSplit, and Ready becomes true before the saved boat is restored; Update and
        /// LateUpdate do nothing until then.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform; body = hero.GetComponent<CharacterController>(); spawn = hero.position;
            world.player.enabled = false; world.player.ClearTarget();
            foreach (Renderer r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob m in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) m.gameObject.SetActive(false);
            ArenaHud old = hero.GetComponent<ArenaHud>(); if (old) old.enabled = false;
            legacy = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas c in legacy) c.enabled = false;
            // Capsule center 0.93 minus half of 1.84 puts its bottom 0.01 above the hero origin.
            body.height = 1.84f; body.center = new Vector3(0, .93f, 0); body.radius = .28f; body.stepOffset = .32f; body.slopeLimit = 48;
            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                foreach (Transform t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29;
            }
            SelectThird(false); Equipment();
            ExplorerCamera old3 = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = old3.gameObject.AddComponent<TravelCamera>(); cameraControl.Initialize(hero, world, old3);
            world.SetSplit(false); if (old) old.enabled = false; foreach (Canvas c in legacy) c.enabled = false;
            breath = gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
            underwaterView = gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
            vehicles = GetComponent<TravelVehicles>();
            if (vehicles) vehicles.Initialize(this);
            if (hud) hud.Initialize(this); Ready = true;
            if (vehicles) vehicles.RestoreSavedBoat();
            gameObject.AddComponent<RegionGodMode>().Initialize(this);
            Debug.Log("TRAVEL_CONTROLS_READY");
        }
        /// <summary>
        /// third is stored even when returning early. Model 0 is always hidden here, and the shown
        /// model gets the current state with no fade.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value; if (subjects == null || (vehicles && vehicles.Active)) return;
            subjects[0].gameObject.SetActive(false); subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0, true);
        }
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (NewVikingSubject s in subjects)
            {
                // The weapon is shown only while not swimming, which is why the swim transition
                // calls Equipment.
                s.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment equipment = s.GetComponent<NewVikingEquipment>(); equipment.beltEquipped = belt; equipment.Apply();
            }
            if (vehicles) vehicles.RefreshEquipment();
        }
        public void SetSplit(bool split)
        {
            world.SetSplit(split); foreach (Canvas c in legacy) if (c) c.enabled = false;
            if (hud) hud.Show();
        }
        /// <summary>
        /// The CharacterController is disabled while moving so the new position is not overridden,
        /// air and leap state are cleared, and SyncTransforms lets physics queries this frame see
        /// the new spot; a destination more than 1.3 below the surface starts in free swim.
        /// </summary>
        public void Teleport(Vector3 p)
        {
            body.enabled = false; hero.position = p; body.enabled = true; verticalSpeed = 0; airborne = false; airVelocity = Vector3.zero; waterLeap = false; surfaceJumpArmed = true; dead = false; landUntil = 0;
            freeSwim = p.y < waterLevel - 1.3f; poseAge = 0; Physics.SyncTransforms();
        }
        public void Die()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            // A frame with only release set frees the cursor and clears any steering.
            dead = true; SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame { release = true });
        }
        public void Revive()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            Teleport(spawn);
            // Refills health to MaxHealth while mana and level stay unchanged.
            ExplorerController e = world.player; e.ApplyServerVitals(e.MaxHealth, e.Mana, e.Level, e.MaxHealth);
            breath.ResetAir(); SetState("Idle");
        }
        void SetState(string s)
        {
            // Repeated states are ignored, so the 0.15 crossfade starts only on a real change and
            // only on active models.
            if (state == s) return; state = s;
            foreach (NewVikingSubject subject in subjects) if (subject.gameObject.activeSelf) subject.SetState(s, 0.15f, false);
        }
        public static Vector2 Movement(InputFrame i)
        {
            // With the right mouse held, turn keys strafe; both buttons force full forward.
            // Example: forward 1 plus strafe 1 gives (1, 1), clamped to about (0.71, 0.71).
            return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0), i.bothMouse ? 1 : i.forward), 1);
        }
        void Update()
        {
            if (!Ready) return;
            // Mana regenerates 6 per second up to 100, not while dead.
            if (!dead) { ExplorerController e0 = world.player; e0.ApplyServerVitals(e0.Health, Mathf.Min(100, e0.Mana + 6f * Time.deltaTime), e0.Level, e0.MaxHealth); }
            ArenaHud old = hero.GetComponent<ArenaHud>(); if (old) old.enabled = false;
            foreach (Canvas c in legacy) if (c) c.enabled = false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // While typing the frame is empty, so the hero stops. Space sets both vertical and, on
            // its press frame, jump.
            InputFrame input = testInput ? injected : TravelHud.Typing ? new InputFrame() : new InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld, bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space), walk = walking
            };
            if (suppressJumpUntilRelease)
            {
                if (!input.jump && input.vertical <= 0) suppressJumpUntilRelease = false;
                input.jump = false; input.vertical = Mathf.Min(0, input.vertical);
            }
            if (!dead)
            {
                // With the right mouse held the hero snaps to camera yaw; otherwise turn keys
                // rotate at 180 degrees per second.
                if (input.rightMouse) hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
                else hero.Rotate(0, input.turn * 180f * Time.deltaTime, 0);
            }
            // When Tick reports the vehicle handled this frame the walking and swimming code is
            // skipped; Approach may rewrite the input first.
            if (vehicles && vehicles.Tick(input, Time.deltaTime)) return;
            if (vehicles) vehicles.Approach(ref input, Time.deltaTime);
            Vector2 planar = Movement(input);
            Vector3 direction = hero.forward * planar.y + hero.right * planar.x;
            float groundSpeed = input.walk ? walkSpeed : runSpeed;
            // Backing up is slower: run speed 4.2 becomes 2.31.
            if (planar.y < 0) groundSpeed *= 0.55f;
            if (dead) { direction = Vector3.zero; input.jump = false; }
            RaycastHit hit;
            // The ray starts above both the hero and the surface so it can reach the ground below
            // the water on layer 29.
            bool water = Physics.Raycast(new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLevel + .2f), hero.position.z),
                Vector3.down, out hit, 1000, 1 << 29, QueryTriggerInteraction.Ignore);
            bool interior = MineInteriorRegion.IsDry(hero.position + Vector3.up * .6f);
            // Swimming needs ground more than 1.35 below the surface and the hero below it.
            // Example: waterLevel 10, ground at 8, hero at 9.5 gives 8 < 8.65 and 9.5 < 9.95.
            bool wade = !interior && water && hit.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (interior) waterLeap = false;
            // Re-arms the surface leap only after up and jump are both released, so holding Space
            // leaps once.
            if (input.vertical <= .01f && !input.jump) surfaceJumpArmed = true;
            // A leap ends once falling and either grounded or back at waterLevel - 1.
            if (waterLeap && verticalSpeed <= 0 && (body.isGrounded || hero.position.y <= waterLevel - 1f)) waterLeap = false;
            // A leap needs the hero within 1.08 of the surface and keeps the swim-speed heading as
            // its horizontal velocity.
            if (wade && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLevel - 1.08f && (input.vertical > .01f || input.jump))
            { waterLeap = true; surfaceJumpArmed = false; verticalSpeed = surfaceJumpSpeed; airborne = true; landUntil = 0; airVelocity = direction * swimSpeed; }
            bool nowSwimming = wade && !waterLeap;
            if (nowSwimming != swimming)
            {
                swimming = nowSwimming; poseAge = 0; lastSwimPose = "";
                freeSwim = swimming && hero.position.y < waterLevel - 1.4f; Equipment();
            }
            if (swimming)
            {
                airborne = false; verticalSpeed = 0; airVelocity = Vector3.zero;
                Vector3 swimDirection = direction;
                // While steering with the right mouse, forward swims along camera pitch, so
                // looking down from above dives.
                if (input.rightMouse && Mathf.Abs(planar.y) > .001f)
                    swimDirection = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0) * Vector3.forward * planar.y + hero.right * planar.x;
                if (Mathf.Abs(input.vertical) > .001f) swimDirection.y = input.vertical;
                swimDirection = Vector3.ClampMagnitude(swimDirection, 1);
                // Heading down past -0.08 or sinking below waterLevel - 1.4 starts a dive; rising
                // back to within 1.02 of the surface without heading down ends it.
                if (swimDirection.y < -.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                if (freeSwim && hero.position.y >= waterLevel - 1.02f && swimDirection.y >= 0) freeSwim = false;
                // Outside a dive the vertical speed springs toward waterLevel - 1: 0.1 below gives
                // 0.4 upward, capped at ±1.
                if (!freeSwim) swimDirection.y = Mathf.Clamp((waterLevel - 1f - hero.position.y) * 4f, -1, 1);
                if (dead) swimDirection = Vector3.zero;
                body.Move(swimDirection * swimSpeed * Time.deltaTime);
                // Anything above waterLevel - 1 is pushed back down, so the swimmer never rises
                // higher.
                if (hero.position.y > waterLevel - 1f) { body.Move(Vector3.down * (hero.position.y - (waterLevel - 1f))); freeSwim = false; }
                if (!dead) SetState(swimDirection.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // Body tilt follows the swim heading during a dive: heading (0, -0.5, 0.5) gives
                // atan2 of -45 degrees, negated to +45, clamped to ±60 and eased at rate 6.
                float targetPitch = freeSwim && Mathf.Abs(planar.y) > .05f
                    ? -Mathf.Atan2(swimDirection.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(swimDirection, Vector3.up).magnitude)) * Mathf.Rad2Deg : 0;
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(targetPitch, -60f, 60f), 1f - Mathf.Exp(-6f * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0; }
                poseAge += Time.deltaTime;
                foreach (NewVikingSubject s in subjects)
                {
                    if (!s.gameObject.activeSelf) continue;
                    s.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                    Transform h = Head(s);
                    if (h && !dead && poseAge < .7f)
                    {
                        // For 0.7 seconds after a swim pose change, the model is shifted so its
                        // head sits 1.18 above the hero origin, at 2 units per second.
                        float target = 1.18f - s.transform.InverseTransformPoint(h.position).y;
                        s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition, Vector3.up * target, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                // Out of water the tilt is dropped and the models slide back to the hero origin at
                // 4 units per second.
                freeSwim = false; swimPitch = 0;
                foreach (NewVikingSubject s in subjects)
                {
                    s.transform.localRotation = Quaternion.identity;
                    s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
                }
            {
                // Grounded downward speed is held at -2 so the controller stays pressed to slopes;
                // touching down after air time opens a 0.12 second landing window.
                bool grounded = body.isGrounded; if (grounded && verticalSpeed <= 0)
                {
                    verticalSpeed = -2f;
                    if (airborne) { airborne = false; landUntil = Time.time + .12f; }
                }
                if (input.jump && grounded && !dead && !waterLeap) { verticalSpeed = jumpSpeed; airborne=true; airVelocity = direction * groundSpeed; landUntil = 0; }
                // Walking off a ledge turns airborne once speed passes -2.1; one frame of gravity
                // after the -2 hold gives -2.32 at 60 fps.
                if (!grounded && !airborne && verticalSpeed < -2.1f) { airborne = true; airVelocity = direction * groundSpeed; }
                Vector3 velocity = airborne ? airVelocity : direction * groundSpeed; if (dead) velocity = Vector3.zero;
                float before = verticalSpeed; verticalSpeed -= gravity * Time.deltaTime;
                // Vertical motion uses the average of the speeds before and after gravity: a jump
                // at 7.95 with dt 0.02 ends at 7.564 and moves 0.155.
                CollisionFlags flags = body.Move((velocity + Vector3.up * ((before + verticalSpeed) * 0.5f)) * Time.deltaTime);
                // Hitting a ceiling cancels upward speed so the hero starts falling at once.
                if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0) verticalSpeed = 0;
                // Land shows only while standing still; backing up or walk mode picks Walk over
                // Run.
                if (!dead)
                    SetState(airborne ? (verticalSpeed > 0 ? "Jump" : "Fall") :
                        Time.time < landUntil && direction.sqrMagnitude < .001f ? "Land" : direction.sqrMagnitude > .001f ? input.walk || planar.y < 0 ? "Walk" : "Run" : "Idle");
            }
            }
            // Falling below y -30 outside water returns the hero to spawn.
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }
        public Transform Head(NewVikingSubject s)
        {
            // Rigs that are not humanoid are searched for a transform named bone_Head.
            if (!s.animator.isHuman) return FindBone(s.transform, "bone_Head");
            return s.animator.GetBoneTransform(HumanBodyBones.Head);
        }
        void LateUpdate()
        {
            if (!Ready) return;
            // In a vehicle the hero never counts as submerged, but breath still ticks.
            if (vehicles && vehicles.Active) { submerged = false; breath.Tick(false, Time.deltaTime); return; }
            Transform head = Head(subjects[third ? 2 : 1]);
            float eyes = head ? head.position.y : hero.position.y + 1.18f;
            // Hysteresis: submersion starts when the eyes drop 0.12 below the surface and ends
            // only once they rise 0.06 above it, which keeps the state from flickering at the
            // surface.
            submerged = (swimming || waterLeap) && (submerged ? eyes < waterLevel + .06f : eyes < waterLevel - .12f);
            breath.Tick(submerged, Time.deltaTime);
        }
        static Transform FindBone(Transform root, string name)
        {
            // Returns the first match in hierarchy order, including the root; inactive children
            // are not searched.
            foreach (Transform t in root.GetComponentsInChildren<Transform>()) if (t.name == name) return t;
            return null;
        }
    }
}
