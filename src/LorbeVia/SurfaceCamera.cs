/*
 * Three components drive a third-person character over land and water. SurfaceControls waits for
 * the world to be ready and takes over the player's transform and CharacterController. It spawns
 * three subject rigs under that transform and swaps the ExplorerCamera for a SurfaceCamera, then
 * each frame turns keys and mouse capture into turning, walking, jumping, swimming and surface
 * leaps. SurfaceCamera turns mouse buttons into capture flags that the controls read, then places
 * itself behind the hero with sphere-cast pull-in. SurfaceDirectionalLocomotion runs last and
 * twists the hips and spine toward the travel direction, undoing the twist in the next Update.
 */
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 140 runs this Update before SurfaceControls (150), so the RightHeld and BothHeld
    /// values the controls read come from the same frame's mouse state.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class SurfaceCamera : MonoBehaviour
    {
        public Transform target;
        /// <summary>
        /// Angles are in degrees. Orbit keeps pitch in -65..80 and Consume keeps distance in
        /// 1.6..24, while yaw is never wrapped. Sensitivity scales the raw mouse deltas.
        /// </summary>
        public float pitch = 18f, distance = 5.5f, yaw, sensitivity = 1.8f;
        public WestfallFoliageWorld world;
        public bool RightHeld { get; private set; } // primary third-person view/movement burst
        public bool BothHeld { get; private set; } // RMB then LMB; moves the body forward
        public bool LeftOrbit { get; private set; } // LMB drags and orbits; it never virtually presses RMB
        public bool Captured => RightHeld || LeftOrbit;
        /// <summary>
        /// A valid flag records that its button's press began over an unblocked pointer. press is
        /// the screen position of the last left press, focus is the smoothed look-at point, and
        /// lastTarget is the hero position at the previous LateUpdate.
        /// </summary>
        bool leftValid, rightValid; Vector3 press, focus, lastTarget;
        bool initialized;

        /// <summary>
        /// Down flags are press edges and held flags are the current button state. release drops
        /// all capture and ends the frame's processing.
        /// </summary>
        public struct PointerFrame
        {
            public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
            public Vector3 position; public float dx, dy, scroll;
        }

        /// <summary>
        /// Update and LateUpdate do nothing until this runs. Copying the old camera's yaw keeps the
        /// view heading, and seeding focus at 1.35 above the hero keeps the first smoothing step
        /// from sweeping in from the origin.
        /// </summary>
        public void Initialize(Transform hero, WestfallFoliageWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18f; distance = 5.5f;
            old.enabled = false; focus = hero.position + Vector3.up * 1.35f;
            lastTarget = hero.position;
            initialized = true;
            Release();
        }
        /// <summary>
        /// Clears every capture flag and frees the cursor. It runs on Initialize, on disable, when
        /// the application loses focus and on any release frame.
        /// </summary>
        void Release()
        {
            RightHeld = BothHeld = LeftOrbit = rightValid = leftValid = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        void OnDisable() { Release(); }
        void OnApplicationFocus(bool active) { if (!active) Release(); }

        /// <summary>
        /// When testInput is set, Update feeds the injected field to Consume each frame as it
        /// stands, so its down edges repeat until it is changed.
        /// </summary>
        public bool testInput;
        public PointerFrame injected;

        void Update()
        {
            if (!initialized) return;
            var edge = testInput ? injected : new PointerFrame {
                leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
                blocked = SurfaceHud.PointerBlocked(), release = SurfaceHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition,
                dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y };
            Consume(edge);
        }

        /// <summary>
        /// A button becomes valid only on its down edge and stays so only while held. A press that
        /// begins over blocked UI therefore stays invalid for its whole hold, even after the
        /// pointer leaves that UI.
        /// </summary>
        public void Consume(PointerFrame i)
        {
            // Returning here also drops the frame's scroll and mouse deltas.
            if (i.release) { Release(); return; }
            if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            RightHeld = rightValid && i.rightHeld;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            // 36 is a squared distance, so a left drag of more than 6 pixels starts orbiting. From
            // (100,100), (104,105) gives 41 and starts it, while (103,104) gives 25 and does not.
            // It stays on until left is released or pressed again.
            if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;
            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                // Mouse Y is negated so moving the mouse up lowers pitch.
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // Each scroll step scales with the current distance: at 5.5 one unit of scroll moves
            // 0.45+0.66=1.11 closer, and at 20 it moves 2.85. Scroll over blocked UI is ignored.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll * (0.45f + distance * 0.12f), 1.6f, 24f);
        }

        public void Orbit(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, -65f, 80f);
        }

        /// <summary>
        /// LateUpdate runs after SurfaceControls has moved the hero in Update.
        /// </summary>
        void LateUpdate()
        {
            if (!initialized) return;
            // Only horizontal movement counts, so jumping or falling in place does not start the
            // yaw follow.
            float moved = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
            lastTarget = target.position;
            // While the mouse is not captured and the hero walks, yaw eases toward the hero's
            // facing at a frame-rate independent rate. At 60 fps 1-exp(-2.6/60) is about 0.042 of
            // the gap per frame.
            if (!Captured && moved > .002f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1-Mathf.Exp(-2.6f*Time.deltaTime));
            // Rate 14 closes about 21% of the gap per frame at 60 fps, which smooths jumps and
            // steps.
            focus = Vector3.Lerp(focus, target.position+Vector3.up*1.35f, 1-Mathf.Exp(-14f*Time.deltaTime));
            // Positive pitch turns the back vector upward, so the camera sits above the focus and
            // looks down.
            var rotation = Quaternion.Euler(pitch, yaw, 0); var direction = rotation * Vector3.back;
            float safe = distance;
            // A sphere of radius 0.18 is cast only against layer 29, ignoring triggers. On a hit
            // the camera stops 0.12 short, but no nearer than 0.25: a hit at 3.0 gives 2.88, and a
            // hit at 0.3 gives 0.25.
            if (Physics.SphereCast(focus, .18f, direction, out var hit, distance, 1 << 29, QueryTriggerInteraction.Ignore))
                safe = Mathf.Max(.25f, hit.distance - .12f);
            transform.SetPositionAndRotation(focus + direction * safe, rotation);
            // Layer 30 is removed from this camera's mask every frame.
            var cam = GetComponent<Camera>(); cam.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                // The reference camera sees this camera's layers without 29 and with 30, from the
                // same pose and field of view. Since SurfaceControls puts subject 0 on layer 30
                // and the other subjects on 29, subject 0 is drawn only by the reference camera
                // and the others only by this one.
                world.referenceCamera.cullingMask = (cam.cullingMask & ~(1 << 29)) | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = cam.fieldOfView;
            }
            // Writes the view back to the disabled ExplorerCamera on the same GameObject, which
            // Initialize was handed when the controls added this component there.
            var old = GetComponent<ExplorerCamera>(); old.yaw = yaw; old.pitch = pitch; old.distance = distance;
        }
    }

    /// <summary>
    /// Order 150 places this after SurfaceCamera's input step and before
    /// SurfaceDirectionalLocomotion (180).
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class SurfaceControls : MonoBehaviour
    {
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public SurfaceCamera cameraControl;
        public SurfaceHud hud;
        /// <summary>
        /// armor, belt and weapon feed Equipment, third picks which of subjects 1 and 2 is shown,
        /// and dead freezes movement and jumps.
        /// </summary>
        public bool armor = true, belt = true, weapon = true, third, dead;
        public bool swimming; public bool walking;
        /// <summary>
        /// Speeds are in units per second and gravity in units per second squared. With jumpSpeed
        /// 7.95 and gravity 19.3, a jump peaks near 7.95²/(2·19.3), about 1.64 units.
        /// </summary>
        public float waterLevel, walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, jumpSpeed = 7.95f, gravity = 19.3f;
        public float surfaceJumpSpeed = 7.95f, verticalSpeed;
        /// <summary>
        /// A surface leap needs the armed flag, and it rearms only after upward input and jump are
        /// released. waterLeap stays true from the launch until the hero descends to the ground or
        /// to waterLevel-1.
        /// </summary>
        bool surfaceJumpArmed = true;
        bool waterLeap;

        // Keep running in the background; the previous setting is restored on destroy.
        bool oldBackground;
        void Awake() { oldBackground = Application.runInBackground; Application.runInBackground = true; }
        void OnDestroy() { Application.runInBackground = oldBackground; }
        public bool WaterLeap => waterLeap;
        public SurfaceBreath breath;
        public SurfaceEnvironment underwaterView;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// While freeSwim is false, swimming holds the hero at waterLevel-1. poseAge counts seconds
        /// since the swim state last changed and limits head correction to the first 0.7 s.
        /// </summary>
        bool freeSwim;
        float poseAge;
        string lastSwimPose;
        public bool Ready { get; private set; }
        CharacterController body;
        Transform hero;
        Canvas[] legacy;
        /// <summary>
        /// airVelocity is the horizontal velocity fixed at takeoff. landUntil is the time before
        /// which an idle hero shows Land.
        /// </summary>
        Vector3 spawn, airVelocity;
        bool airborne;
        float landUntil;
        public Transform Hero => hero;
        public bool Grounded => body && body.isGrounded;
        public string state = "Idle";

        public bool testInput;
        /// <summary>
        /// forward, turn, strafe and vertical are -1, 0 or 1 from key pairs. jump is a press edge,
        /// and the mouse flags are copied from SurfaceCamera.
        /// </summary>
        [System.Serializable] public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse, bothMouse, jump, walk; }
        public InputFrame injected;

        /// <summary>
        /// Update and LateUpdate stay idle until Ready is set at the end of this coroutine. It
        /// hides the original player's renderers and animator and deactivates mobs and canvases.
        /// Then it resizes the capsule, spawns the subjects, selects one, equips all of them, swaps
        /// the camera and adds the breath and underwater components.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform; body = hero.GetComponent<CharacterController>(); spawn = hero.position;
            world.player.enabled = false; world.player.ClearTarget();
            foreach (var r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (var m in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) m.gameObject.SetActive(false);
            var old = hero.GetComponent<ArenaHud>(); if (old) old.enabled = false;
            legacy = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var c in legacy) c.enabled = false;
            // With height 1.84 the half height is 0.92, so a center of 0.93 puts the capsule
            // bottom 0.01 above the hero's pivot.
            body.height = 1.84f; body.center = new Vector3(0,.93f,0); body.radius = .28f; body.stepOffset = .32f; body.slopeLimit = 48f;
            // Index 0 is never deactivated here and goes on layer 30. SelectThird toggles indices
            // 1 and 2, which go on layer 29.
            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            for (int i=0;i<subjects.Length;i++)
            {
                subjects[i].transform.SetParent(hero,false);
                foreach (var t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Ready is still false here, so SelectThird only toggles active states without setting
            // an animation.
            SelectThird(false); Equipment();
            var old2 = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = old2.gameObject.AddComponent<SurfaceCamera>();
            cameraControl.Initialize(hero, world, old2);
            world.SetSplit(false); world.enabled = false;
            if (old) old.enabled = false;
            foreach (var c in legacy) c.enabled = false;
            breath = gameObject.AddComponent<SurfaceBreath>(); breath.Initialize(this);
            underwaterView = gameObject.AddComponent<SurfaceEnvironment>();
            underwaterView.Initialize(this);
            if (hud) hud.Initialize(this);
            Ready = true;
            Debug.Log("DIVING_CONTROLS_READY");

            // Once the scene's art pilot is ready, disable it so it does not compete with these controls.
            var art = Object.FindAnyObjectByType<SaltrockArtPilot>();
            if (art)
            {
                while (!art.Ready) yield return null;
                art.enabled = false;
            }
        }

        /// <summary>
        /// Before subjects exist, only the flag is stored. Once Ready, the newly shown rig jumps
        /// straight into the current state with zero blend.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects is null) return;
            subjects[1].gameObject.SetActive(!value);
            subjects[2].gameObject.SetActive(value);
            if (Ready)
                subjects[value ? 2 : 1].SetState(state, 0f, true);
        }
        /// <summary>
        /// The weapon is shown only out of water, so this reruns whenever swimming changes. Each
        /// subject needs a NewVikingEquipment component for the belt.
        /// </summary>
        public void Equipment()
        {
            if (subjects is null) return;
            foreach (var subject in subjects)
            {
                subject.SetEquipment(armor, false, weapon && !swimming);
                var equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt; equipment.Apply();
            }
        }
        /// <summary>
        /// After the world split changes, the legacy canvases are disabled again, skipping
        /// destroyed ones, and the HUD is shown.
        /// </summary>
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach (var c in legacy) if (c) c.enabled = false;
            if (hud) hud.Show();
        }
        public void Teleport(Vector3 p)
        {
            // The controller is disabled around the write so the new position takes effect.
            body.enabled = false; hero.position = p; body.enabled = true;
            verticalSpeed = 0; airborne = false; airVelocity = Vector3.zero; waterLeap = false;
            surfaceJumpArmed = true; dead = false;
            // Landing more than 1.3 below the surface starts in dive mode. SyncTransforms lets
            // physics queries in the same frame see the new position.
            landUntil = 0; freeSwim = p.y < waterLevel - 1.3f; poseAge = 0;
            Physics.SyncTransforms();
        }
        /// <summary>
        /// The release frame unlocks the cursor and clears the camera's capture flags.
        /// </summary>
        public void Die() { dead = true; SetState("Death"); cameraControl.Consume(new SurfaceCamera.PointerFrame { release = true }); }
        public void Revive()
        {
            Teleport(spawn);
            // Health returns to its maximum, while mana and level stay as they are.
            var hp = world.player; hp.ApplyServerVitals(hp.MaxHealth, hp.Mana, hp.Level, hp.MaxHealth);
            breath.ResetAir(); SetState("Idle");
        }
        /// <summary>
        /// An unchanged state returns early so the animation is not restarted every frame. Only
        /// active subjects blend in, over 0.15 s.
        /// </summary>
        void SetState(string s) { if (state == s) return; state = s; foreach (var v in subjects) if(v.gameObject.activeSelf) v.SetState(s, .15f, false); }
        /// <summary>
        /// With right mouse held the hero faces the camera, so A/D strafe instead of turning.
        /// Holding both buttons forces full forward. Strafe 1 with forward 1 gives (1,1), clamped
        /// to about (0.71,0.71), and E plus D with right mouse gives (2,0), clamped to (1,0).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            float local = i.rightMouse ? i.turn : 0f;
            return Vector2.ClampMagnitude(new Vector2(i.strafe + local, i.bothMouse ? 1f : i.forward), 1);
        }
        void Update()
        {
            if (!Ready) return;
            // Slowly refill mana while alive.
            if (!dead) {
                // Mana rises 6 per second up to 100, while the other vitals pass through
                // unchanged.
                var manaPlayer = world.player;
                manaPlayer.ApplyServerVitals(manaPlayer.Health,
                    Mathf.Min(100f, manaPlayer.Mana + 6f * Time.deltaTime),
                    manaPlayer.Level, manaPlayer.MaxHealth);
            }
            // Keep the legacy overlay and canvases disabled every frame.
            var old = hero.GetComponent<ArenaHud>(); if (old) old.enabled = false;
            foreach (var c in legacy) if (c) c.enabled = false;
            if (!SurfaceHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // While typing every input is zero. In test mode the injected frame is used as it
            // stands.
            var raw = testInput ? injected : SurfaceHud.Typing ? default : new InputFrame {
                forward = (Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0), turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
                strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0), vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
                rightMouse=cameraControl.RightHeld, bothMouse=cameraControl.BothHeld,
                jump=Input.GetKeyDown(KeyCode.Space), walk=walking };
            var i = raw;

            if (!dead)
            {
                // Right mouse snaps the hero to the camera yaw. Otherwise A/D turn it 180 degrees
                // per second.
                if (i.rightMouse) hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
                else hero.Rotate(0, i.turn*180*Time.deltaTime, 0);
            }
            var move = Movement(i); var dir = hero.forward*move.y+hero.right*move.x;
            // Backward travel uses 0.55 of the speed, so running back moves at 4.2·0.55=2.31.
            float speed = i.walk ? walkSpeed : runSpeed; if (move.y < 0) speed *= .55f;
            if (dead) { dir = Vector3.zero; i.jump = false; }
            // The ray starts at or above waterLevel+0.2 and hits only layer 29. The hero counts as
            // in water only if the floor below lies more than 1.35 under the surface and the hero
            // is more than 0.05 below it. With the floor at waterLevel-1, the hero walks.
            bool inWater = Physics.Raycast(new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLevel + .2f), hero.position.z), Vector3.down, out var floor, 400f, 1 << 29, QueryTriggerInteraction.Ignore) && floor.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (i.vertical <= .01f && !i.jump) surfaceJumpArmed = true;
            // The leap ends once the hero is descending and is either grounded or back at swim
            // depth.
            if (waterLeap && verticalSpeed <= 0 && (body.isGrounded || hero.position.y <= waterLevel - 1)) waterLeap = false;
            // Surface swimming holds the hero at waterLevel-1, inside the 1.08 band, so pressing
            // up or jump there launches a leap. The horizontal velocity is fixed at swim speed.
            if (inWater && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLevel - 1.08f && (i.vertical > .01f || i.jump))
            {
                waterLeap = true; surfaceJumpArmed = false; verticalSpeed = surfaceJumpSpeed;
                airborne = true; landUntil = 0; airVelocity = dir * swimSpeed;
            }
            // Leaving out leaps means the land branch, with gravity, runs through the whole arc.
            bool aquatic = inWater && !waterLeap;
            if (aquatic != swimming)
            {
                // Entering or leaving water resets the swim pose, starts diving if already deeper
                // than 1.4 and re-equips to hide or show the weapon.
                swimming = aquatic; poseAge = 0; lastSwimPose = ""; freeSwim = swimming && hero.position.y < waterLevel - 1.4f; Equipment();
            }
            if (swimming)
            {
                airborne = false; verticalSpeed = 0; airVelocity = Vector3.zero;
                var require = dir;
                // With right mouse held, forward input is tilted by the camera pitch, so looking
                // down and pressing W swims downward.
                if (i.rightMouse && Mathf.Abs(move.y) > .001f) require = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0) * Vector3.forward*move.y + hero.right*move.x;
                if (Mathf.Abs(i.vertical) > .001f) require.y = i.vertical; require = Vector3.ClampMagnitude(require, 1);
                if (require.y < -.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                if (freeSwim && hero.position.y >= waterLevel - 1.02f && require.y >= 0) freeSwim = false;
                // In surface mode the vertical steer is four times the depth error, clamped to ±1.
                // At waterLevel-1.2 it is 0.8 upward.
                if (!freeSwim) require.y = Mathf.Clamp((waterLevel - 1 - hero.position.y) * 4, -1, 1);
                if (dead) require = Vector3.zero;
                body.Move(require * swimSpeed * Time.deltaTime);
                // The hero is never left above waterLevel-1 while swimming. Any excess is pushed
                // back down, which also ends diving.
                if (hero.position.y > waterLevel - 1) { body.Move(Vector3.down * (hero.position.y - (waterLevel - 1))); freeSwim = false; }
                if (!dead) SetState(require.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // Pitch the visible children rather than the CharacterController root,
                // whose capsule must remain vertical.
                float target = freeSwim && Mathf.Abs(move.y) > .05f ? -Mathf.Atan2(require.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(require, Vector3.up).magnitude)) * Mathf.Rad2Deg : 0;
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(target, -60, 60), 1 - Mathf.Exp(-6 * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0; }
                poseAge += Time.deltaTime;
                foreach (var subject in subjects) if (subject.gameObject.activeSelf)
                {
                    subject.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                    var head = Head(subject);
                    // For the first 0.7 s of each swim pose, the rig is nudged at 2 units per
                    // second so the head sits 1.18 above the subject's origin.
                    if (head && !dead && poseAge < .7f)
                    {
                        float correction = 1.18f - subject.transform.InverseTransformPoint(head.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.up * correction, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                // Out of water, the swim pitch is dropped and any head-correction offset eases
                // back at 4 units per second.
                freeSwim = false; swimPitch = 0;
                foreach (var subject in subjects)
                {
                    subject.transform.localRotation = Quaternion.identity;
                    subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.zero, 4f*Time.deltaTime);
                }
                bool grounded = body.isGrounded;
                // A grounded hero keeps a small downward speed of -2 so the controller keeps
                // touching the ground. The first grounded frame after a flight opens a 0.12 s Land
                // window.
                if (grounded && verticalSpeed <= 0) { verticalSpeed = -2; if (airborne) { airborne = false; landUntil = Time.time + .12f; } }
                if (i.jump && grounded && !dead && !waterLeap) { verticalSpeed = jumpSpeed; airborne = true; airVelocity = dir*speed; landUntil = 0; }
                // Walking off a ledge becomes airborne only once the fall passes 2.1, just beyond
                // the -2 ground hold, and freezes the horizontal velocity.
                if (!grounded && !airborne && verticalSpeed < -2.1f) { airborne = true; airVelocity = dir*speed; }
                var move3 = airborne ? airVelocity : dir*speed;
                if (dead) move3 = Vector3.zero;
                // The mean of the old and new vertical speeds gives the exact distance for
                // constant gravity over the frame.
                float oldVerticalSpeed = verticalSpeed;
                verticalSpeed -= gravity*Time.deltaTime;
                // Hitting a ceiling cancels any remaining upward speed.
                if ((body.Move((move3+Vector3.up*((oldVerticalSpeed+verticalSpeed)*.5f))*Time.deltaTime)&CollisionFlags.Above)!=0 && verticalSpeed>0)
                    verticalSpeed=0;
                // Priority is Jump or Fall by vertical sign while airborne, then Land in its
                // window with no input, then Walk (walk toggle or backward) or Run, then Idle.
                if (!dead) SetState(airborne ? (verticalSpeed>0?"Jump":"Fall") : Time.time < landUntil && dir.sqrMagnitude < .001f ? "Land" : dir.sqrMagnitude>.001f ? (i.walk || move.y<0 ? "Walk" : "Run") : "Idle");
            }
            // Falling below y -30 on land returns the hero to spawn.
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }
        /// <summary>
        /// Returns null when a humanoid avatar maps no head or no child is named bone_Head. Callers
        /// then skip head correction or fall back to a fixed eye height.
        /// </summary>
        public Transform Head(NewVikingSubject s)
        {
            // Humanoid rigs use the avatar's head bone; generic rigs are searched by name.
            return s.animator.isHuman
                ? s.animator.GetBoneTransform(HumanBodyBones.Head)
                : FindBone(s.transform, "bone_Head");
        }
        void LateUpdate()
        {
            if (!Ready) return;
            var head = Head(subjects[third ? 2 : 1]);
            // Without a head bone, the eye is taken as 1.18 above the hero.
            float eyeHeight = head ? head.position.y : hero.position.y + 1.18f;
            // Hysteresis keeps the submerged flag from flickering at the surface.
            submerged = (swimming || waterLeap) && (submerged ? eyeHeight < waterLevel + .06f : eyeHeight < waterLevel - .12f);
            // The flag turns on once the eye drops below waterLevel-0.12 and stays on until it
            // rises above waterLevel+0.06.
            breath.Tick(submerged, Time.deltaTime);
        }
        /// <summary>
        /// The search covers only active descendants and returns the first match in hierarchy
        /// order.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>()) if (t.name == name) return t;
            return null;
        }
    }

    /// <summary>
    /// Order 180 runs after SurfaceControls has moved the hero and set its state for the frame.
    /// </summary>
    [DefaultExecutionOrder(180)]
    public sealed class SurfaceDirectionalLocomotion : MonoBehaviour
    {
        public SurfaceControls controls;
        public bool treatment = true;
        /// <summary>
        /// response is the easing rate of strideYaw in degrees. lowerRotation and upperRotation
        /// hold the last measured hip and spine twist.
        /// </summary>
        public float response = 12, strideYaw, lowerRotation, upperRotation;
        public Vector2 localTravel;
        /// <summary>
        /// Holds the local rotations from before the twist so Restore can put them back.
        /// </summary>
        class Pose
        {
            public NewVikingSubject subject; public Transform hips, spine;
            public Quaternion hipsBefore, spineBefore; public bool applied;
        }
        readonly System.Collections.Generic.List<Pose> poses = new System.Collections.Generic.List<Pose>();
        Vector3 previous;
        bool ready;

        /// <summary>
        /// Undoing last frame's twist here, before the animation runs again, keeps the twist from
        /// building up on bones the animator leaves alone.
        /// </summary>
        void Update()
        {
            Restore();
        }
        void OnDisable() { Restore(); }
        void Restore()
        {
            foreach (var pose in poses)
                if (pose.applied && pose.hips && pose.spine)
                {
                    pose.hips.localRotation = pose.hipsBefore;
                    pose.spine.localRotation = pose.spineBefore;
                    pose.applied = false;
                }
        }

        void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            // Bones are found once, on the first frame that controls are ready, including inactive
            // children. A generic rig without bone_SpineLow uses bone_SpineUp, and a subject
            // missing either bone gets no twist.
            if (!ready)
            {
                foreach (var subject in controls.subjects)
                {
                    Transform Find(string name) => subject.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name == name);
                    var hips = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    var lower = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    if (!lower) lower = Find("bone_SpineUp");
                    if (hips && lower) poses.Add(new Pose { subject = subject, hips = hips, spine = lower });
                }
                previous = controls.Hero.position; ready = true;
            }
            var delta = controls.Hero.position - previous; previous = controls.Hero.position;
            // Travel is converted to a hero-space velocity, with the frame time kept at least
            // 0.0001 to avoid dividing by zero.
            var local = controls.Hero.InverseTransformDirection(delta / Mathf.Max(.0001f, Time.deltaTime));
            localTravel = new Vector2(local.x, local.z);
            // Rebuilt like the controls' frame, but only the fields Movement reads are filled.
            var i = controls.testInput ? controls.injected : SurfaceHud.Typing ? default : new SurfaceControls.InputFrame {
                forward = (Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),
                turn = (Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
                strafe = (Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),
                rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld };
            var move = SurfaceControls.Movement(i);
            // Reverse travel gets no pelvis twist; only forward steps do.
            bool locomoting = controls.state == "Walk" || controls.state == "Run";
            float target = 0;
            // atan2(x,y) gives the twist: diagonal (0.71,0.71) gives 45 and pure strafe (1,0)
            // gives 90. Backward input gets none.
            if (treatment && locomoting && move.sqrMagnitude > .01f && move.y >= 0) target = Mathf.Clamp(Mathf.Atan2(move.x, move.y) * Mathf.Rad2Deg, -90, 90);
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime));
            // Outside Walk and Run the twist snaps to zero instead of easing.
            if (!locomoting) strideYaw = 0;
            foreach (var pose in poses)
            {
                // Skipped poses keep applied false, so Restore leaves their bones alone.
                if (!pose.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < .01f) continue;
                pose.hipsBefore = pose.hips.localRotation;
                pose.spineBefore = pose.spine.localRotation;
                pose.applied = true;
                var hipsAnimated = pose.hips.rotation;
                var spineAnimated = pose.spine.rotation;
                // The hips turn by the full twist about the hero's up axis in world space.
                pose.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * pose.hips.rotation;
                // The spine's world facing is set from its pre-twist world rotation, so it turns
                // only by the excess over 65. A twist of 45 leaves the spine facing as animated,
                // and 90 turns it 25.
                float upper = strideYaw - Mathf.Clamp(strideYaw, -65, 65);
                pose.spine.rotation = Quaternion.AngleAxis(upper, controls.Hero.up) * spineAnimated;
                // With several active rigs, these fields end up holding the last processed pose.
                lowerRotation = Quaternion.Angle(hipsAnimated, pose.hips.rotation);
                upperRotation = Quaternion.Angle(spineAnimated, pose.spine.rotation);
            }
        }
    }
}
