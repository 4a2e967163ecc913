/*
 * Runs a third-person travel mode. TravelControls waits for the world to be ready, then takes over
 * the existing player: it hides the player's renderers, mobs and canvases, spawns three character
 * models under the hero, and adds a TravelCamera to the old camera object. Each frame TravelCamera
 * turns mouse state into capture flags, orbit angles and zoom. TravelControls reads those flags
 * and the camera yaw to steer, hands the frame to vehicles first, and otherwise moves the
 * CharacterController by walking, jumping or swimming. Both classes accept an injected input frame
 * when testInput is set.
 */
using System.Collections;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Execution order 140 runs this Update before TravelControls (150), so the RightHeld and
    /// BothHeld flags the controls read come from the current frame's mouse input.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour
    {
        /// <summary>
        /// One frame of mouse state; Consume takes it either from live Input or from the injected
        /// field, so capture logic can be driven without a mouse.
        /// </summary>
        public struct PointerFrame
        {
            public bool leftDown, rightDown;
            public bool leftHeld, rightHeld;
            /// <summary>
            /// blocked stops a press from starting a capture or boat click and suppresses zoom;
            /// release makes Consume drop every capture and return at once.
            /// </summary>
            public bool blocked;
            public bool release;
            public Vector3 position;
            public float dx, dy, scroll;
        }

        public Transform target;
        public WestfallFoliageWorld world;
        public float yaw;
        public float pitch = 18f;
        public float distance = 5.5f;
        public float sensitivity = 1.8f;
        public float focusHeight = 1.35f;
        /// <summary>
        /// RightHeld turns on as soon as a valid right press is held, while a left hold only counts
        /// once LeftOrbit is set by dragging. Captured locks the cursor, feeds mouse motion to
        /// Orbit and stops the auto-follow in LateUpdate.
        /// </summary>
        public bool RightHeld { get; private set; }
        public bool BothHeld  { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured => RightHeld || LeftOrbit;

        /// <summary>
        /// boatClick marks a right press that landed on a boat and is still pending. It boards on
        /// release, or is dropped once the summed raw mouse motion in boatDrag passes 1.8 or the
        /// left button is held.
        /// </summary>
        bool boatClick;
        float boatDrag;
        /// <summary>
        /// True only while the current hold began with a press that was not blocked; a button
        /// release clears it.
        /// </summary>
        bool leftValid;
        bool rightValid;
        /// <summary>
        /// Screen position of the last left press, used to measure the drag distance that starts a
        /// left orbit.
        /// </summary>
        Vector3 press;
        Vector3 focus;
        Vector3 lastTarget;
        bool initialized;
        public bool testInput;
        public PointerFrame injected;

        /// <summary>
        /// Copies only yaw from the old camera and resets pitch and distance to their defaults,
        /// then disables the old camera. It seeds focus 1.35 above the hero so the first LateUpdate
        /// does not ease in from the origin. Update and LateUpdate do nothing until this has run.
        /// </summary>
        public void Initialize(Transform hero, WestfallFoliageWorld w, ExplorerCamera old)
        {
            target = hero;
            world = w;
            yaw = old.yaw;
            pitch = 18f;
            distance = 5.5f;
            old.enabled = false;
            focus = hero.position + Vector3.up * 1.35f;
            lastTarget = hero.position;
            initialized = true;
            Release();
        }

        /// <summary>
        /// Clears every hold and pending boat click and frees the cursor. This runs on disable, on
        /// focus loss, on Escape or HUD typing, and on death.
        /// </summary>
        void Release()
        {
            RightHeld = LeftOrbit = boatClick = BothHeld = rightValid = leftValid = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void OnDisable() => Release();
        /// <summary>
        /// Losing focus releases, so the cursor does not stay locked and an orbit does not stay
        /// latched on return.
        /// </summary>
        void OnApplicationFocus(bool active) { if (!active) Release(); }

        void Update()
        {
            if (!initialized) return;
            // HUD typing counts as release, so keys and mouse used while typing never orbit the
            // camera.
            var frame = testInput ? injected : new PointerFrame
            {
                leftDown = Input.GetMouseButtonDown(0),
                rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0),
                rightHeld = Input.GetMouseButton(1),
                blocked = TravelHud.PointerBlocked(),
                release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition,
                dx = Input.GetAxisRaw("Mouse X"),
                dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y
            };
            Consume(frame);
        }

        /// <summary>
        /// Order matters here. The release check runs first, then boat clicks, then press
        /// bookkeeping, then the derived flags, and finally the cursor and zoom. This is because
        /// RightHeld depends on the boatClick value computed just above it.
        /// </summary>
        public void Consume(PointerFrame i)
        {
            if (i.release) { Release(); return; }

            // This is looked up every frame. When no TravelVehicles exists, boat clicks never
            // start.
            var vehicles = Object.FindAnyObjectByType<TravelVehicles>();
            if (i.rightDown && !i.blocked && vehicles != null && vehicles.PointAtBoat(i.position, out _))
            {
                boatClick = true;
                boatDrag = 0f;
            }
            if (boatClick)
            {
                // The press frame's own motion is skipped. Example: deltas 0.5, 0.7 and 0.8 on
                // later frames sum to 2.0 > 1.8 and cancel the click. Because rightValid was
                // already set by the press, the hold then turns into an ordinary right-drag orbit.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
                // Holding left cancels the click. Releasing right before the drag limit boards,
                // and clearing rightValid keeps that release from leaving a stale hold.
                if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
                else if (!i.rightHeld)
                {
                    boatClick = false;
                    rightValid = false;
                    vehicles.RequestBoarding();
                }
            }
            // Each left press resets LeftOrbit, so every new press must drag again before it
            // orbits.
            if (i.leftDown)  { leftValid  = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            // While a boat click is pending, RightHeld stays false, so clicking a boat neither
            // spins the camera nor turns the hero.
            RightHeld = rightValid && i.rightHeld && !boatClick;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            // 36 is a 6-pixel radius squared. Example: a drag of (5, 4) pixels gives 41 > 36 and
            // starts the orbit, while (4, 4) gives 32 and does not.
            if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;

            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Vertical mouse motion is negated before it is added to pitch.
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // The zoom step grows with distance. At 5.5, one notch moves 0.45 + 0.66 = 1.11; at 20
            // it moves 2.85. The result is clamped to 1.6–24.
            if (!i.blocked)
                distance = Mathf.Clamp(distance - i.scroll * (0.45f + distance * 0.12f), 1.6f, 24f);
        }

        /// <summary>
        /// Yaw accumulates without wrapping; pitch is clamped to −65..80 degrees.
        /// </summary>
        public void Orbit(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, -65f, 80f);
        }

        void LateUpdate()
        {
            if (!initialized) return;

            // Only horizontal motion counts, so jumping or falling in place does not start the
            // auto-follow.
            float heroMotion = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
            lastTarget = target.position;

            // While the hero moves and the mouse is free, exponential
            // smoothing eases the camera behind the hero's heading.
            if (!testInput && !Captured && heroMotion > 0.002f)
            {
                // LerpAngle takes the short way across 360°. The factor 1 − e^(−2.6·dt) keeps the
                // easing independent of frame rate; at 60 fps it is about 0.042 per frame.
                yaw = Mathf.LerpAngle(
                    yaw,
                    target.eulerAngles.y,
                    1f - Mathf.Exp(-2.6f * Time.deltaTime));
            }

            // Focus trails the hero's head point with rate 14, about 0.21 of the gap per frame at
            // 60 fps, which smooths steps and landings.
            focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight,
                1f - Mathf.Exp(-14f * Time.deltaTime));

            var orientation = Quaternion.Euler(pitch, yaw, 0f);
            var backward = orientation * Vector3.back;
            float actual = distance;
            // A 0.18-radius sphere swept from the focus toward the camera against layer 29 only,
            // ignoring triggers.
            var ray = Physics.SphereCast(
                focus,
                0.18f,
                backward,
                out var hit,
                distance,
                1 << 29,
                QueryTriggerInteraction.Ignore);
            // On a hit, the camera sits 0.12 short of it but never closer than 0.25. Example: a
            // hit at 3.0 gives 2.88, and a hit at 0.3 gives 0.25.
            if (ray)
                actual = Mathf.Max(0.25f, hit.distance - 0.12f);

            transform.SetPositionAndRotation(focus + backward * actual, orientation);

            var camera = GetComponent<Camera>();
            // The main camera never draws layer 30, which holds the first spawned model.
            camera.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                // The reference camera draws the same layers minus 29 plus 30, so each model set
                // appears in only one of the two views. It copies the main camera's pose and field
                // of view each frame.
                world.referenceCamera.cullingMask =
                    (camera.cullingMask & ~(1 << 29))
                    | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(
                    transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = camera.fieldOfView;
            }

            // Keep the game's own orientation fields coherent after arena
            // scripts run, without permitting ExplorerCamera to apply its old
            // damped chase to the same transform.
            var explorer = GetComponent<ExplorerCamera>();
            explorer.yaw = yaw;
            explorer.pitch = pitch;
            explorer.distance = distance;
        }
    }

    /// <summary>
    /// Execution order 150 runs after TravelCamera, so the camera flags and yaw used for steering
    /// are current.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        /// <summary>
        /// Per-frame movement intent. The axes are −1, 0 or 1 from opposing key pairs, and a test
        /// can inject the whole frame through testInput.
        /// </summary>
        [System.Serializable]
        public struct InputFrame
        {
            public float forward, turn, strafe, vertical;
            /// <summary>
            /// rightMouse turns the turn keys into strafing and faces the hero along the camera
            /// yaw; bothMouse forces full forward.
            /// </summary>
            public bool rightMouse, bothMouse, jump, walk;
        }

        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab;
        public NewVikingSubject nordicPrefab;
        public NewVikingSubject thirdPrefab;
        public NewVikingSubject[] subjects;
        public TravelCamera cameraControl;
        public TravelHud hud;
        /// <summary>
        /// third picks which of the last two spawned models is shown; armor, belt and weapon feed
        /// Equipment.
        /// </summary>
        public bool armor = true, belt = true, weapon = true, third;
        public bool dead, swimming, walking;
        public string state = "Idle";
        public float walkSpeed = 1.6f;
        public float runSpeed = 4.2f;
        public float swimSpeed = 2.2f;
        public float jumpSpeed = 7.95f;
        public float gravity = 19.3f;
        /// <summary>
        /// Swim heights are measured from the hero's root. Floating holds the root at waterLevel −
        /// 1.
        /// </summary>
        public float waterLevel;
        public float verticalSpeed;
        /// <summary>
        /// surfaceJumpArmed needs ascent released before another surface leap. waterLeap keeps a
        /// leap under walking physics until it lands or sinks back.
        /// </summary>
        public float surfaceJumpSpeed = 7.95f;
        bool surfaceJumpArmed = true;
        bool waterLeap;
        public bool WaterLeap => waterLeap;
        public TravelBreath breath;
        public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// True while diving below the float line; otherwise vertical motion is driven back to
        /// floating height.
        /// </summary>
        bool freeSwim;
        /// <summary>
        /// Time since the current swim pose began; the head alignment below runs only for the first
        /// 0.7 s of each pose.
        /// </summary>
        float poseAge;
        string lastSwimPose;
        public bool testInput;
        public InputFrame injected;

        CharacterController body;
        Transform hero;
        /// <summary>
        /// Every canvas found at start; they are disabled again each frame and on split changes.
        /// </summary>
        Canvas[] legacy;
        Vector3 spawn;
        /// <summary>
        /// While airborne, horizontal velocity stays fixed at its take-off value; landUntil ends a
        /// short landing window.
        /// </summary>
        Vector3 airVelocity;
        bool airborne;
        float landUntil;
        bool oldBackground;

        public bool Ready { get; private set; }
        /// <summary>
        /// Keeps the game running while unfocused; OnDestroy restores the previous setting.
        /// </summary>
        void Awake()
        {
            oldBackground = Application.runInBackground;
            Application.runInBackground = true;
        }

        void OnDestroy() => Application.runInBackground = oldBackground;
        public Transform Hero => hero;
        public bool Grounded => body && body.isGrounded;

        /// <summary>
        /// This coroutine runs the setup in order. It waits for the world, hides the original
        /// player, mobs and canvases, and resizes the controller. Then it spawns the models, swaps
        /// in TravelCamera and adds breath and underwater components. Ready is set only after all
        /// of that, and Update and LateUpdate wait for it.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            spawn = hero.position;
            world.player.enabled = false;
            world.player.ClearTarget();
            foreach (var renderer in hero.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (var mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                mob.gameObject.SetActive(false);

            var arenaHud = hero.GetComponent<ArenaHud>();
            if (arenaHud) arenaHud.enabled = false;
            legacy = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var canvas in legacy) canvas.enabled = false;

            // Controller size for the travel models: 1.84 tall, with its center at half height
            // plus a small lift.
            body.height = 1.84f;
            body.center = new Vector3(0f, 0.93f, 0f);
            body.radius = 0.28f;
            body.stepOffset = 0.32f;
            body.slopeLimit = 48f;
            subjects = new[]
            {
                Instantiate(classicPrefab),
                Instantiate(nordicPrefab),
                Instantiate(thirdPrefab)
            };
            // Each model is parented to the hero at its local origin. Index 0 goes on layer 30,
            // visible only to the reference camera; the others go on layer 29, visible only to the
            // main camera.
            for (int index = 0; index < subjects.Length; index++)
            {
                subjects[index].transform.SetParent(hero, false);
                foreach (var child in subjects[index].GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = index == 0 ? 30 : 29;
            }
            // This runs while Ready is still false, so it only toggles visibility without forcing
            // an animation state.
            SelectThird(false);
            Equipment();

            var old = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = old.gameObject.AddComponent<TravelCamera>();
            cameraControl.Initialize(hero, world, old);
            world.SetSplit(false);
            world.enabled = false;
            if (arenaHud) arenaHud.enabled = false;
            foreach (var canvas in legacy) canvas.enabled = false;
            breath = gameObject.AddComponent<TravelBreath>();
            breath.Initialize(this);
            underwaterView = gameObject.AddComponent<TravelEnvironment>();
            underwaterView.Initialize(this);
            vehicles = GetComponent<TravelVehicles>();
            if (vehicles) vehicles.Initialize(this);
            if (hud) hud.Initialize(this);
            Ready = true;
            // This runs after Ready is set, so a restored boat sees fully initialized controls.
            if (vehicles) vehicles.RestoreSavedBoat();
            Debug.Log("TRAVEL_CONTROLS_READY");
            var pilot = Object.FindAnyObjectByType<SaltrockArtPilot>();
            // Waits for the pilot's own readiness before disabling it.
            if (pilot != null)
            {
                while (!pilot.Ready) yield return null;
                pilot.enabled = false;
            }
        }

        /// <summary>
        /// The flag is always stored. The model swap is skipped before spawning or while a vehicle
        /// is active. Once Ready, the newly shown model snaps to the current state with no blend.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects == null || vehicles && vehicles.Active) return;
            subjects[1].gameObject.SetActive(!value);
            subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0f, true);
        }

        /// <summary>
        /// The weapon is hidden while swimming. Every subject needs a NewVikingEquipment component,
        /// and the vehicles refresh their own copies afterward.
        /// </summary>
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (var subject in subjects)
            {
                subject.SetEquipment(armor, false, weapon && !swimming);
                var selected = subject.GetComponent<NewVikingEquipment>();
                selected.beltEquipped = belt;
                selected.Apply();
            }
            if (vehicles) vehicles.RefreshEquipment();
        }

        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach (var canvas in legacy)
                if (canvas) canvas.enabled = false;
            if (hud) hud.Show();
        }

        /// <summary>
        /// The CharacterController is disabled around the position write so the write is not
        /// overridden. All motion and leap state resets, and the hero counts as diving if more than
        /// 1.3 below the water. SyncTransforms lets the same frame's raycasts see the new position.
        /// </summary>
        public void Teleport(Vector3 p)
        {
            body.enabled = false;
            hero.position = p;
            body.enabled = true;
            verticalSpeed = 0f;
            airborne = false;
            airVelocity = Vector3.zero;
            waterLeap = false;
            surfaceJumpArmed = true;
            dead = false;
            landUntil = 0f;
            freeSwim = p.y < waterLevel - 1.3f;
            poseAge = 0f;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Leaves any vehicle, marks the hero dead and releases the camera through a release-only
        /// frame.
        /// </summary>
        public void Die()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            dead = true;
            SetState("Death");
            cameraControl.Consume(new TravelCamera.PointerFrame { release = true });
        }

        /// <summary>
        /// Clears dead through Teleport, refills health to maximum while keeping mana and level,
        /// and refills air.
        /// </summary>
        public void Revive()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            Teleport(spawn);
            var explorer = world.player;
            explorer.ApplyServerVitals(explorer.MaxHealth, explorer.Mana, explorer.Level, explorer.MaxHealth);
            breath.ResetAir();
            SetState("Idle");
        }

        /// <summary>
        /// Repeated states are ignored. Only active models crossfade over 0.15 s; a hidden model
        /// picks up the state when SelectThird shows it.
        /// </summary>
        void SetState(string s)
        {
            if (state == s) return;
            state = s;
            foreach (var subject in subjects)
                if (subject.gameObject.activeSelf) subject.SetState(s, 0.15f, false);
        }

        /// <summary>
        /// Example: forward and strafe both at 1 gives (1, 1), clamped to (0.707, 0.707). Holding
        /// right mouse with D and E gives strafe 1 + turn 1 = 2, clamped to (1, 0).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            return Vector2.ClampMagnitude(new Vector2(
                i.strafe + (i.rightMouse ? i.turn : 0f), i.bothMouse ? 1f : i.forward), 1f);
        }

        void Update()
        {
            if (!Ready) return;
            // Regenerates mana at 6 per second up to 100 and passes health through unchanged.
            if (!dead)
            {
                var explorer = world.player;
                explorer.ApplyServerVitals(explorer.Health,
                    Mathf.Min(100f, explorer.Mana + 6f * Time.deltaTime), explorer.Level,
                    explorer.MaxHealth);
            }
            var ownHud = hero.GetComponent<ArenaHud>();
            if (ownHud) ownHud.enabled = false;
            foreach (var canvas in legacy) if (canvas) canvas.enabled = false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // HUD typing yields an empty frame, so no key moves the hero.
            var i = testInput ? injected : (TravelHud.Typing ? new InputFrame() : new InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld,
                bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space),
                walk = walking
            });

            if (!dead)
            {
                // Right mouse snaps the heading to the camera yaw; otherwise the turn keys rotate
                // at 180 degrees per second.
                if (i.rightMouse) hero.rotation = Quaternion.Euler(0f, cameraControl.yaw, 0f);
                else hero.Rotate(0f, i.turn * 180f * Time.deltaTime, 0f);
            }

            float dt = Time.deltaTime;
            // When the vehicle handles the frame, walking and swimming are skipped. Approach may
            // rewrite the input first.
            if (vehicles && vehicles.Tick(i, dt)) return;
            if (vehicles) vehicles.Approach(ref i, dt);
            var planar = Movement(i);
            var horizontal = hero.forward * planar.y + hero.right * planar.x;
            float speed = i.walk ? walkSpeed : runSpeed;
            // Backing up runs at 55% speed: for example 4.2 × 0.55 = 2.31.
            if (planar.y < 0f) speed *= .55f;
            if (dead) { horizontal = Vector3.zero; i.jump = false; }

            // The ray starts at the higher of hip height and just above the water, so it works
            // from above or below the surface. Example with waterLevel 10: a floor at 8.5 is under
            // 8.65 and the hero at 9.5 is under 9.95, so the hero swims. A floor at 9 keeps the
            // hero walking.
            bool shouldSwim = Physics.Raycast(
                new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLevel + .2f), hero.position.z),
                Vector3.down, out var swimHit, 400f, 1 << 29, QueryTriggerInteraction.Ignore)
                && swimHit.point.y < waterLevel - 1.35f
                && hero.position.y < waterLevel - .05f;
            // Space at the surface is an explicit press, not a held key left
            // over from creeping the character off a deep ledge.  Re-arm only
            // after releasing ascent control while floating.
            if (i.vertical <= .01f && !i.jump) surfaceJumpArmed = true;
            // A surface jump stays an ordinary jump until the player lands or
            // falls back to the surface.
            if (waterLeap && verticalSpeed <= 0f && (body.isGrounded || hero.position.y <= waterLevel - 1f))
                waterLeap = false;
            // A surface leap needs an armed press and the root within 1.08 below the water, which
            // sits near the float line at −1. It launches with jumpSpeed-like vertical speed and
            // swim-speed horizontal momentum.
            if (shouldSwim && !waterLeap && !dead && surfaceJumpArmed
                && hero.position.y >= waterLevel - 1.08f && (i.vertical > .01f || i.jump))
            {
                waterLeap = true;
                surfaceJumpArmed = false;
                verticalSpeed = surfaceJumpSpeed;
                airborne = true;
                landUntil = 0f;
                airVelocity = horizontal * swimSpeed;
            }
            // A leap suppresses swimming so the jump runs through the land physics branch.
            bool shouldSwimItem = shouldSwim && !waterLeap;
            // On entering or leaving water, pose timing resets, dive state is chosen from depth,
            // and equipment is reapplied so the weapon hides or returns.
            if (shouldSwimItem != swimming)
            {
                swimming = shouldSwimItem;
                poseAge = 0f;
                lastSwimPose = "";
                freeSwim = swimming && hero.position.y < waterLevel - 1.4f;
                Equipment();
            }
            if (swimming)
            {
                airborne = false;
                verticalSpeed = 0f;
                airVelocity = Vector3.zero;
                Vector3 swim = horizontal;
                // With right mouse held and forward input, the hero swims along the camera pitch
                // instead of level.
                if (i.rightMouse && Mathf.Abs(planar.y) > .001f)
                    swim = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0f)
                        * Vector3.forward * planar.y + hero.right * planar.x;
                // Space is free straight ascent; the shared X key descends.
                if (Mathf.Abs(i.vertical) > .001f) swim.y = i.vertical;
                swim = Vector3.ClampMagnitude(swim, 1f);
                // Pressing down or sinking past 1.4 below the water starts diving. Rising to
                // within 1.02 of the surface without descending returns to floating.
                if (swim.y < -.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                if (freeSwim && hero.position.y >= waterLevel - 1.02f && swim.y >= 0f) freeSwim = false;
                // Example: the root 0.1 below the float line gives a 0.4 upward push; any gap of
                // 0.25 or more saturates at ±1.
                if (!freeSwim)
                {
                    // Hold the body at the surface height while floating.
                    swim.y = Mathf.Clamp((waterLevel - 1f - hero.position.y) * 4f, -1f, 1f);
                }
                if (dead) swim = Vector3.zero;
                body.Move(swim * swimSpeed * Time.deltaTime);
                // Movement that overshoots the float line is pushed straight back down, so the
                // hero cannot rise out of the water while swimming.
                if (hero.position.y > waterLevel - 1f)
                {
                    body.Move(Vector3.down * (hero.position.y - (waterLevel - 1f)));
                    freeSwim = false;
                }
                if (!dead) SetState(swim.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // The body tilts toward the swim direction. Example: swim (0, 0.6, 0.8) gives
                // −atan2(0.6, 0.8) ≈ −36.9°. The 0.1 floor stops near-vertical motion from
                // flipping the angle, and the result is clamped to ±60°.
                float desiredPitch = freeSwim && Mathf.Abs(planar.y) > .05f
                    ? -Mathf.Atan2(swim.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(swim, Vector3.up).magnitude)) * Mathf.Rad2Deg
                    : 0f;
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(desiredPitch, -60f, 60f),
                    1f - Mathf.Exp(-6f * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0f; }
                poseAge += Time.deltaTime;
                foreach (var subject in subjects)
                {
                    if (!subject.gameObject.activeSelf) continue;
                    subject.transform.localRotation = Quaternion.Euler(swimPitch, 0f, 0f);
                    var head = Head(subject);
                    // For 0.7 s after each swim pose change, the model slides at 2 units per
                    // second so its head sits 1.18 above the hero root.
                    if (head && !dead && poseAge < .7f)
                    {
                        float desired = 1.18f - subject.transform.InverseTransformPoint(head.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(
                            subject.transform.localPosition, Vector3.up * desired, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                // Out of water, the tilt resets and any swim offset eases back to the origin at 4
                // units per second.
                freeSwim = false;
                swimPitch = 0f;
                foreach (var subject in subjects)
                {
                    subject.transform.localRotation = Quaternion.identity;
                    subject.transform.localPosition = Vector3.MoveTowards(
                        subject.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
                }
                bool grounded = body.isGrounded;
                // A small −2 downward speed while grounded keeps isGrounded reliable on slopes.
                // Touching down from the air opens a 0.12 s Land window.
                if (grounded && verticalSpeed <= 0f)
                {
                    verticalSpeed = -2f;
                    if (airborne)
                    {
                        airborne = false;
                        landUntil = Time.time + .12f;
                    }
                }
                if (i.jump && grounded && !dead && !waterLeap)
                {
                    verticalSpeed = jumpSpeed;
                    airborne = true;
                    airVelocity = horizontal * speed;
                    landUntil = 0f;
                }
                // Walking off a ledge: one ungrounded frame of gravity from −2 (about −2.32 at 60
                // fps) passes −2.1 and freezes momentum as a fall.
                if (!grounded && !airborne && verticalSpeed < -2.1f)
                {
                    airborne = true;
                    airVelocity = horizontal * speed;
                }
                Vector3 planarVelocity = airborne ? airVelocity : horizontal * speed;
                if (dead) planarVelocity = Vector3.zero;
                float oldVertical = verticalSpeed;
                verticalSpeed -= gravity * Time.deltaTime;
                // Averaging the vertical speed before and after gravity integrates the arc more
                // evenly. Bumping a ceiling cancels upward speed.
                Vector3 velocity = planarVelocity + Vector3.up * ((oldVertical + verticalSpeed) * 0.5f);
                if ((body.Move((velocity) * Time.deltaTime) & CollisionFlags.Above) != 0 && verticalSpeed > 0f)
                    verticalSpeed = 0f;
                // Airborne picks Jump or Fall by sign. Land shows only during its window with no
                // input. Moving shows Walk when walking or backing up and Run otherwise; anything
                // else is Idle.
                if (!dead)
                    SetState(airborne ? verticalSpeed > 0f ? "Jump" : "Fall"
                        : Time.time < landUntil && horizontal.sqrMagnitude < .001f ? "Land"
                        : horizontal.sqrMagnitude > .001f ? i.walk || planar.y < 0f ? "Walk" : "Run" : "Idle");
            }
            // Falling below −30 outside water respawns the hero.
            if (hero.position.y < -30f && !swimming) Teleport(spawn);
        }

        /// <summary>
        /// Humanoid rigs use the mapped head bone; others search for a transform by name, which can
        /// return null.
        /// </summary>
        public Transform Head(NewVikingSubject s)
        {
            return s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform, "bone_Head");
        }

        /// <summary>
        /// While a vehicle is active the hero is never submerged, so air refills. Otherwise the
        /// shown model's head decides submersion with hysteresis: it enters below waterLevel − 0.12
        /// and leaves only above waterLevel + 0.06, which stops flicker at the surface.
        /// </summary>
        void LateUpdate()
        {
            if (!Ready) return;
            if (vehicles && vehicles.Active)
            {
                submerged = false;
                breath.Tick(false, Time.deltaTime);
                return;
            }
            var head = Head(subjects[third ? 2 : 1]);
            float headY = head ? head.position.y : hero.position.y + 1.18f;
            bool underwater = (swimming || waterLeap) && (submerged
                ? headY < waterLevel + .06f
                : headY < waterLevel - .12f);
            submerged = underwater;
            breath.Tick(submerged, Time.deltaTime);
        }

        /// <summary>
        /// Returns the first active transform with that exact name, or null.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>())
                if (t.name == name) return t;
            return null;
        }
    }
}
