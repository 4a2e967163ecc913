/*
 * Turns the arena player into an on-foot and swimming explorer once the world reports ready. Start
 * hides the arena body, mobs, HUDs and canvases, then resizes the CharacterController and parents
 * three character models under the hero. It also installs the camera, breath, underwater and
 * optional vehicle helpers before it sets Ready. Each Update regenerates mana, builds an
 * InputFrame from the keyboard or the injected frame, and rotates the hero. It offers the frame to
 * vehicles first, then runs either the swim branch or the gravity and jump branch and picks an
 * animation state name. LateUpdate uses the visible model's head height to decide whether the hero
 * is submerged for breath.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    /// <summary>Third-person walking/swimming controller for the local exploration with passive mana recovery.</summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        /// <summary>
        /// Filled in Start in the order classic, nordic, third; SelectThird toggles only entries 1
        /// and 2 and never changes entry 0's active state.
        /// </summary>
        public NewVikingSubject[] subjects;
        public TravelCamera cameraControl;
        public TravelHud hud;
        /// <summary>
        /// True shows subjects[2] instead of subjects[1]; LateUpdate measures the head of that same
        /// model.
        /// </summary>
        public bool third;
        public bool dead;
        public bool swimming;
        public bool walking;

        public bool armor = true;
        public bool belt = true;
        public bool weapon = true;
        public string state = "Idle";
        /// <summary>
        /// Horizontal speeds in units per second; swimSpeed also becomes the frozen horizontal
        /// velocity of a leap out of the water.
        /// </summary>
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, jumpSpeed = 7.95f, gravity = 19.3f;
        public float surfaceJumpSpeed = 7.95f;
        /// <summary>
        /// The swim plane sits one unit below waterLevel; verticalSpeed is positive upward and
        /// integrated only in the on-foot branch.
        /// </summary>
        public float waterLevel, verticalSpeed;
        /// <summary>
        /// surfaceJumpArmed re-arms only after jump and up input are both released, so holding
        /// Space cannot chain surface leaps; waterLeap lasts from a surface leap until the hero
        /// comes back down.
        /// </summary>
        bool surfaceJumpArmed = true, waterLeap;
        public bool WaterLeap => waterLeap;

        public TravelBreath breath;
        public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// While false, the swim branch holds the hero on the swim plane; while true, vertical
        /// input moves freely.
        /// </summary>
        bool freeSwim;
        /// <summary>
        /// Seconds since the swim pose name last changed; the head correction runs only during the
        /// first 0.7 s.
        /// </summary>
        float poseAge;
        string lastSwimPose;
        public bool Ready { get; private set; }

        /// <summary>
        /// When true, this class and TravelDirectionalLocomotion both read injected instead of the
        /// keyboard.
        /// </summary>
        public bool testInput;
        /// <summary>
        /// Blocks jump and upward input until both are released, then clears itself in Update.
        /// </summary>
        public bool suppressJumpUntilRelease;
        bool oldBackground;
        void Awake()
        {
            // The previous runInBackground value is restored in OnDestroy.
            oldBackground = Application.runInBackground;
            Application.runInBackground = true;
        }
        void OnDestroy()
        {
            Application.runInBackground = oldBackground;
        }
        /// <summary>
        /// Axes are -1, 0 or 1 from opposing key pairs; jump is the press edge of Space, while
        /// vertical is its held state.
        /// </summary>
        [System.Serializable] public struct InputFrame
        {
            public float forward, turn, strafe, vertical;
            public bool rightMouse, bothMouse, jump, walk;
        }
        public InputFrame injected;
        CharacterController body;
        Transform hero;
        Canvas[] legacy;
        /// <summary>
        /// spawn is captured in Start and used by Revive and by the fall-below -30 check;
        /// airVelocity is the horizontal velocity frozen at take-off.
        /// </summary>
        Vector3 spawn, airVelocity;
        bool airborne;
        /// <summary>
        /// Time.time until which "Land" may be shown after touching down; 0 disables it.
        /// </summary>
        float landUntil;

        public Transform Hero => hero;
        public bool Grounded => body && body.isGrounded;
        /// <summary>
        /// Runs as a coroutine so it can wait for the world before touching the player.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            spawn = hero.position;

            // The projectile root also owns the arena script and cannot orbit or idle as a
            // third-person character. Keep its networking/numeric fields but hide/disable
            // only the model renderers, firing body, arena HUD, and legacy canvases.
            world.player.enabled = false;
            world.player.ClearTarget();
            // The includeInactive flag also catches renderers on currently inactive children.
            foreach (Renderer renderer in hero.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob mob in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) mob.gameObject.SetActive(false);
            ArenaHud arena = hero.GetComponent<ArenaHud>();
            if (arena) arena.enabled = false;
            legacy = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas canvas in legacy) canvas.enabled = false;

            // Match NewViking's Unity CharacterController footprint rather than the projectile body.
            body.height = 1.84f;
            body.center = new Vector3(0, .93f, 0);
            body.radius = .28f;
            body.stepOffset = .32f;
            body.slopeLimit = 48;

            // Parenting with worldPositionStays false puts each model at the hero's local origin;
            // index 0 gets layer 30 and the others layer 29.
            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                foreach (Transform t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Called before Ready is set, so it only switches which model is active and does not
            // push an animation state.
            SelectThird(false);
            Equipment();

            cameraControl = world.player.cameraTransform.GetComponent<ExplorerCamera>().gameObject.AddComponent<TravelCamera>();
            cameraControl.Initialize(hero, world, world.player.cameraTransform.GetComponent<ExplorerCamera>());
            world.SetSplit(false);
            // Arena HUD and canvases are disabled again here, and again each Update and in
            // SetSplit, so anything that re-enables them is undone.
            world.enabled = false;
            if (arena) arena.enabled = false;
            foreach (Canvas canvas in legacy) canvas.enabled = false;
            breath = gameObject.AddComponent<TravelBreath>();
            breath.Initialize(this);
            underwaterView = gameObject.AddComponent<TravelEnvironment>();
            underwaterView.Initialize(this);
            vehicles = GetComponent<TravelVehicles>();
            if (vehicles) vehicles.Initialize(this);
            if (hud) hud.Initialize(this);
            // Ready is set before the saved boat is restored, so SelectThird and Update behave
            // normally from this point.
            Ready = true;
            if (vehicles) vehicles.RestoreSavedBoat();
            gameObject.AddComponent<ExpansionGroundCache>();

            Debug.Log("TRAVEL_CONTROLS_READY");

            // Keep automation, but stop its periodic camera/input retargeting from fighting manual control.
            SaltrockArtPilot pilot = FindAnyObjectByType<SaltrockArtPilot>();
            // The pilot is disabled only after it reports Ready.
            if (pilot)
            {
                while (!pilot.Ready) yield return null;
                pilot.enabled = false;
            }
        }
        /// <summary>
        /// third is stored even when the models are not switched, which happens before Start or
        /// while a vehicle is active.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects == null || (vehicles && vehicles.Active)) return;
            subjects[1].gameObject.SetActive(!value);
            subjects[2].gameObject.SetActive(value);
            // The newly shown model jumps straight to the current state with zero blend time.
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0, true);
        }
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (var s in subjects)
            {
                // The weapon is hidden while swimming; swim transitions call this method to
                // refresh it.
                s.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment e = s.GetComponent<NewVikingEquipment>();
                e.beltEquipped = belt; e.Apply();
            }
            if (vehicles) vehicles.RefreshEquipment();
        }
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach (var c in legacy) if (c) c.enabled = false;
            if (hud) hud.Show();
        }
        public void Teleport(Vector3 p)
        {
            // The CharacterController is disabled around the position write so the move takes
            // effect, then the physics transforms are synced.
            body.enabled = false; hero.position = p; body.enabled = true;
            verticalSpeed = 0; airborne = false; airVelocity = Vector3.zero; waterLeap = false; surfaceJumpArmed = true; dead = false; landUntil = 0;
            // Landing deeper than 1.3 below the surface starts in free swim instead of being
            // pulled to the swim plane.
            freeSwim = p.y < waterLevel - 1.3f; poseAge = 0;
            Physics.SyncTransforms();
        }
        public void Die()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            dead = true;
            SetState("Death");
            // Releases camera pointer capture when the hero dies.
            cameraControl.Consume(new TravelCamera.PointerFrame { release = true });
        }
        public void Revive()
        {
            if (vehicles) vehicles.ExitForDeathOrRevive();
            // Restores full health but keeps the current mana and level.
            Teleport(spawn); world.player.ApplyServerVitals(world.player.MaxHealth, world.player.Mana, world.player.Level, world.player.MaxHealth);
            breath.ResetAir(); SetState("Idle");
        }
        /// <summary>
        /// Returns early when the state is unchanged, so calling it every frame restarts no blend;
        /// only active models receive the state.
        /// </summary>
        void SetState(string s)
        {
            if (state == s) return; state = s;
            foreach (var m in subjects) if (m.gameObject.activeSelf) m.SetState(s, .15f); // avoid retriggering each frame
        }
        /// <summary>
        /// Example: forward 1, turn 1 and right mouse held give (1, 1), which is clamped to about
        /// (0.71, 0.71); with both buttons held, y is forced to 1.
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            // Q/E strafe; with the right mouse held the turn keys strafe too, and both buttons move forward.
            return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0), i.bothMouse ? 1 : i.forward), 1);
        }
        void Update()
        {
            if (!Ready) return;
            // Mana rises by 6 per second, capped at 100; at deltaTime 0.02 that adds 0.12 per
            // frame.
            if (!dead) { var p = world.player; p.ApplyServerVitals(p.Health, Mathf.Min(100, p.Mana + 6 * Time.deltaTime), p.Level, p.MaxHealth); }
            ArenaHud arena = hero.GetComponent<ArenaHud>();
            if (arena) arena.enabled = false;
            foreach (var c in legacy) if (c) c.enabled = false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // While typing, an empty frame stops chat keys from moving the hero.
            InputFrame f = testInput ? injected : (TravelHud.Typing ? new InputFrame() : new InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld, bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space), walk = walking
            });
            if (suppressJumpUntilRelease)
            {
                if (!f.jump && f.vertical <= 0f) suppressJumpUntilRelease = false;
                f.jump = false;
                f.vertical = Mathf.Min(0, f.vertical);
            }
            if (!dead)
            {
                // With the right mouse held, yaw snaps to the camera; otherwise A and D turn the
                // hero at 180 degrees per second.
                if (f.rightMouse) hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
                else hero.Rotate(0, f.turn * 180 * Time.deltaTime, 0);
            }
            // When vehicles.Tick returns true, the vehicle handled this frame and on-foot movement
            // is skipped; Approach may rewrite the frame.
            if (vehicles && vehicles.Tick(f, Time.deltaTime)) return;
            if (vehicles) vehicles.Approach(ref f, Time.deltaTime);
            Vector2 m = Movement(f);
            Vector3 horizontal = hero.forward * m.y + hero.right * m.x;
            float speed = f.walk ? walkSpeed : runSpeed;
            // Backpedaling runs at 55%, so a run speed of 4.2 becomes 2.31.
            if (m.y < 0) speed *= .55f;
            if (dead) { horizontal = Vector3.zero; f.jump = false; }

            // The ray starts at the higher of hero + 0.9 and surface + 0.2 and hits layer 29.
            // Example: with surface 0, ground at -2 and hero at -0.5, this counts as water; ground
            // at -1 would not.
            bool waterNow = Physics.Raycast(new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLevel + .2f), hero.position.z), Vector3.down, out RaycastHit ground, 1000f, 1 << 29, QueryTriggerInteraction.Ignore) && ground.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (f.vertical <= .01f && !f.jump) surfaceJumpArmed = true;
            // A leap ends once the hero is descending and either grounded or back down at the swim
            // plane.
            if (waterLeap && verticalSpeed <= 0 && (body.isGrounded || hero.position.y <= waterLevel - 1)) waterLeap = false;
            // A leap starts only within 0.08 of the swim plane (at or above waterLevel - 1.08) and
            // only when armed.
            if (waterNow && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLevel - 1.08f && ((f.vertical > .01f || f.jump)))
            {
                waterLeap = true; surfaceJumpArmed = false; verticalSpeed = surfaceJumpSpeed; airborne = true; landUntil = 0; airVelocity = horizontal * swimSpeed;
            }
            bool nextSwimming = waterNow && !waterLeap;
            if (nextSwimming != swimming)
            {
                swimming = nextSwimming;
                poseAge = 0; lastSwimPose = "";
                // Entering water deeper than 1.4 below the surface starts in free swim.
                freeSwim = swimming && hero.position.y < waterLevel - 1.4f;
                Equipment();
            }
            if (swimming)
            {
                airborne = false; verticalSpeed = 0; airVelocity = Vector3.zero;
                Vector3 dir = horizontal;
                if (f.rightMouse && Mathf.Abs(m.y) > .001f)
                    dir = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0) * Vector3.forward * m.y + hero.right * m.x;
                if (Mathf.Abs(f.vertical) > .001f) dir.y = f.vertical;
                dir = Vector3.ClampMagnitude(dir, 1);
                // Diving, or sinking below waterLevel - 1.4, frees vertical motion; returning
                // above -1.02 without descending re-locks it.
                if (dir.y < -.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                else if (freeSwim && hero.position.y >= waterLevel - 1.02f && dir.y >= 0) freeSwim = false;
                // When locked, vertical motion pulls toward the swim plane with gain 4: being 0.2
                // below the plane gives 0.8 upward.
                if (!freeSwim) dir.y = Mathf.Clamp((waterLevel - 1f - hero.position.y) * 4, -1, 1);
                if (dead) dir = Vector3.zero;
                body.Move(dir * swimSpeed * Time.deltaTime);
                // The hero is never allowed above the swim plane; any excess is pushed back down
                // at once.
                if (hero.position.y > waterLevel - 1f) { body.Move(Vector3.down * (hero.position.y - (waterLevel - 1f))); freeSwim = false; }
                if (!dead) SetState(dir.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // Pitch the whole model toward the swim direction while swimming freely.
                float target = freeSwim && Mathf.Abs(m.y) > .05f ? -Mathf.Atan2(dir.y, Mathf.Max(.1f, new Vector3(dir.x, 0, dir.z).magnitude)) * Mathf.Rad2Deg : 0;
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(target, -60, 60), 1 - Mathf.Exp(-6 * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0; }
                poseAge += Time.deltaTime;
                foreach (var subject in subjects)
                    if (subject.gameObject.activeSelf)
                    {
                        subject.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                        // Keep the head on the hero's one authoritative swim plane. First
                        // compute the rotation's exact vertical offset, then remove it.
                        Transform head = Head(subject);
                        if (head == null || dead || poseAge >= .7f) continue;
                        // Moves the model so the head sits 1.18 above the hero's origin, at most 2
                        // units per second.
                        float correction = 1.18f - subject.transform.InverseTransformPoint(head.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.up * correction, 2f * Time.deltaTime);
                    }
                return;
            }
            freeSwim = false; swimPitch = 0;
            foreach (var subject in subjects)
            {
                subject.transform.localRotation = Quaternion.identity;
                // Out of the water, pitch is cleared and any head-correction offset eases back to
                // zero at 4 units per second.
                subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
            }

            bool grounded = body.isGrounded;
            if (grounded && verticalSpeed <= 0)
            {
                // The small downward speed keeps the controller pressed to the ground so
                // isGrounded stays true.
                verticalSpeed = -2;
                if (airborne) { airborne = false; landUntil = Time.time + .12f; }
            }
            if (f.jump && grounded && !dead && !waterLeap)
            {
                verticalSpeed = jumpSpeed;
                airborne = true;
                airVelocity = horizontal * speed; // preserve the jump start and fixed travel direction
                landUntil = 0;
            }
            // Walking off a ledge: the grounded frame left verticalSpeed at about -2.3 (−2 minus
            // 19.3 × 0.016), which is below -2.1, so falling starts on the first ungrounded frame
            // with the current heading frozen.
            if (!grounded && !airborne && verticalSpeed < -2.1f)
            {
                airborne = true;
                airVelocity = horizontal * speed;
            }
            Vector3 travel = airborne ? airVelocity : horizontal * speed;
            if (dead) travel = Vector3.zero;
            float previous = verticalSpeed;
            verticalSpeed -= gravity * Time.deltaTime;
            // Using the average of the old and new vertical speed integrates gravity exactly for
            // the frame.
            CollisionFlags flags = body.Move((travel + Vector3.up * ((previous + verticalSpeed) * .5f)) * Time.deltaTime);
            // A hit from above ends the ascent; otherwise the jump would keep its
            // vertical speed while blocked.
            if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0) verticalSpeed = 0;
            // Order of checks: airborne first, then a 0.12 s landing only while standing still,
            // then Walk for walk mode or backpedaling, otherwise Run or Idle.
            if (!dead) SetState(airborne ? (verticalSpeed > 0 ? "Jump" : "Fall") : Time.time < landUntil && horizontal.sqrMagnitude < .001f ? "Land" : horizontal.sqrMagnitude > .001f ? (f.walk || m.y < 0 ? "Walk" : "Run") : "Idle");
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }
        /// <summary>
        /// Humanoid rigs use the mapped head bone; other rigs search for a bone by name.
        /// </summary>
        public Transform Head(NewVikingSubject s)
        {
            return s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform, "bone_Head");
        }
        void LateUpdate()
        {
            if (!Ready) return;
            // While a vehicle is active, the hero never counts as submerged.
            if (vehicles && vehicles.Active) { submerged = false; breath.Tick(false, Time.deltaTime); return; }
            Transform head = Head(subjects[third ? 2 : 1]);
            float headY = head ? head.position.y : hero.position.y + 1.18f;
            // Hysteresis: the hero goes under when the head drops below surface - 0.12 and
            // surfaces only at surface + 0.06 or higher.
            submerged = (swimming || waterLeap) && (submerged ? headY < waterLevel + .06f : headY < waterLevel - .12f);
            breath.Tick(submerged, Time.deltaTime);
        }
        /// <summary>
        /// Returns the first matching transform, searching the root too but skipping inactive
        /// children, or null if none matches.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (t.name == name) return t;
            return null;
        }
    }
}
