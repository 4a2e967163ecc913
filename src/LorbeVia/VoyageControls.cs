/*
 * Moves a character over the world's terrain and through water, taking over the world's player
 * object. Start waits for world.Ready, hides the player's own renderers, mobs, HUD and canvases,
 * sizes its CharacterController, parents three model instances under it, then adds the camera,
 * breath and underwater-view components before setting Ready. Each Update builds an InputFrame
 * from the keyboard and camera mouse state, or from the injected frame. It then picks swimming or
 * ground movement with a downward raycast, moves the controller and pushes an animation state name
 * to the active models through SetState. LateUpdate tests the visible model's head against
 * waterLevel and feeds the result to breath.Tick.
 */
using System.Collections;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 150 runs this Update after scripts that keep the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class VoyageControls : MonoBehaviour
    {
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public VoyageCamera cameraControl;
        public VoyageHud hud;
        public bool third, dead, swimming, walking;
        public float waterLevel;
        /// <summary>
        /// With these defaults a jump peaks at 7.95² / (2 × 19.3) ≈ 1.64 m, about 0.41 s after
        /// takeoff.
        /// </summary>
        public float verticalSpeed, jumpSpeed = 7.95f, gravity = 19.3f;
        public bool armor = true, belt = true, weapon = true;
        public string state = "Idle";
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f;
        public VoyageBreath breath;
        public VoyageEnvironment underwaterView;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// While false, swimming pulls the body's vertical position toward waterLevel - 1 instead
        /// of following the input.
        /// </summary>
        bool freeSwim;
        /// <summary>
        /// Seconds since the swim pose last changed; the model's head is eased only while this is
        /// under 0.7.
        /// </summary>
        float poseAge;
        string lastSwimPose;
        public bool Ready { get; private set; }
        /// <summary>
        /// Value of Application.runInBackground before Awake, put back in OnDestroy.
        /// </summary>
        bool oldBackground;

        void Awake()
        {
            // The model must keep animating while the window is not focused.
            oldBackground = Application.runInBackground;
            Application.runInBackground = true;
        }
        void OnDestroy() { Application.runInBackground = oldBackground; }

        public Transform Hero { get { return hero; } }
        /// <summary>
        /// Stays false until Start has found the controller.
        /// </summary>
        public bool Grounded { get { return body && body.isGrounded; } }
        /// Deterministic harness input. When set, the injected frame replaces
        /// the live keyboard and mouse input.
        public bool testInput;
        /// <summary>
        /// forward, turn, strafe and vertical each come from a pair of opposing keys, so each is
        /// -1, 0 or 1 from live input.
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
        Vector3 spawn;
        Vector3 airVelocity;
        bool airborne;
        /// <summary>
        /// Time.time up to which an idle character shows "Land" after touching down.
        /// </summary>
        float landUntil;

        /// <summary>
        /// world.player is read only after world.Ready, so nothing here runs until the world has
        /// finished loading.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            spawn = hero.position;
            world.player.enabled = false;
            world.player.ClearTarget();
            foreach (Renderer r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob m in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                m.gameObject.SetActive(false);
            ArenaHud oldHud = hero.GetComponent<ArenaHud>();
            if (oldHud) oldHud.enabled = false;
            legacy = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas c in legacy) c.enabled = false;

            // The capsule's bottom is at 0.93 - 1.84 / 2 = 0.01 above the hero's pivot.
            body.height = 1.84f;
            body.center = new Vector3(0, 0.93f, 0);
            body.radius = 0.28f;
            body.stepOffset = 0.32f;
            body.slopeLimit = 48;

            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                // Model 0 and every one of its children go on layer 30 and the other two models on
                // 29, the same layers VoyageEnvironment gives the reference camera's and the
                // player camera's water objects.
                foreach (Transform t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Ready is still false here, so SelectThird only toggles visibility and sets no
            // animation state.
            SelectThird(false); Equipment();

            ExplorerCamera ex = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = ex.gameObject.AddComponent<VoyageCamera>();
            cameraControl.Initialize(hero, world, ex);
            world.SetSplit(false);
            world.enabled = false;
            // The HUD and canvases are disabled again after the world's SetSplit and disable
            // calls.
            if (oldHud) oldHud.enabled = false;
            foreach (Canvas c in legacy) c.enabled = false;
            breath = gameObject.AddComponent<VoyageBreath>();
            breath.Initialize(this);
            underwaterView = gameObject.AddComponent<VoyageEnvironment>();
            underwaterView.Initialize(this);
            if (hud) hud.Initialize(this);
            Ready = true;
            Debug.Log("DIVING_CONTROLS_READY");
            // Ready is already true, so Update runs while this waits for the pilot; the pilot is
            // disabled only once it reports Ready.
            SaltrockArtPilot pilot = FindAnyObjectByType<SaltrockArtPilot>();
            if (pilot)
            {
                while (!pilot.Ready) yield return null;
                pilot.enabled = false;
            }
        }

        /// <summary>
        /// Only models 1 and 2 take part; model 0 keeps its active state. Once Ready, the newly
        /// shown model jumps straight to the current state with no fade.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects == null) return;
            subjects[1].gameObject.SetActive(!value);
            subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0, true);
        }

        public void Equipment()
        {
            if (subjects == null) return;
            foreach (NewVikingSubject s in subjects)
            {
                // The weapon is hidden whenever swimming is true, which is why Update calls this
                // on every swim transition.
                s.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment w = s.GetComponent<NewVikingEquipment>();
                w.beltEquipped = belt;
                w.Apply();
            }
        }

        /// <summary>
        /// Canvases may have been destroyed since Start, hence the null test.
        /// </summary>
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach (Canvas c in legacy) if (c) c.enabled = false;
            if (hud) hud.Show();
        }

        /// <summary>
        /// The controller is switched off so the position write is not overridden, and
        /// SyncTransforms lets physics queries see the new position straight away. A target more
        /// than 1.3 below waterLevel starts in free swim.
        /// </summary>
        public void Teleport(Vector3 p)
        {
            body.enabled = false;
            hero.position = p;
            body.enabled = true;
            verticalSpeed = 0;
            airborne = false;
            airVelocity = Vector3.zero;
            dead = false;
            landUntil = 0;
            freeSwim = p.y < waterLevel - 1.3f;
            poseAge = 0;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// dead is set first so Update stops overriding the Death state; the release frame tells
        /// the camera to let go of the pointer.
        /// </summary>
        public void Die()
        {
            dead = true;
            SetState("Death");
            cameraControl.Consume(new VoyageCamera.PointerFrame { release = true });
        }

        /// <summary>
        /// Health is refilled to MaxHealth while mana and level stay as they are; SetState("Idle")
        /// takes effect because the state is still "Death".
        /// </summary>
        public void Revive()
        {
            Teleport(spawn);
            ExplorerController m = world.player;
            m.ApplyServerVitals(m.MaxHealth, m.Mana, m.Level, m.MaxHealth);
            breath.ResetAir();
            SetState("Idle");
        }

        /// <summary>
        /// Repeating the current state does nothing, so calling this every frame does not restart
        /// the 0.15 s crossfade. Hidden models are skipped; SelectThird brings a model up to date
        /// when it is shown.
        /// </summary>
        void SetState(string s)
        {
            if (state == s) return;
            state = s;
            foreach (NewVikingSubject a in subjects)
                if (a.gameObject.activeSelf) a.SetState(s, .15f, false);
        }

        /// <summary>
        /// With the right mouse held, turn input becomes strafe; with both buttons held, forward is
        /// forced to 1. For example, W and D with the right mouse give (1, 1), which is clamped to
        /// about (0.71, 0.71).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            float strafe = i.strafe + (i.rightMouse ? i.turn : 0);
            float forward = i.bothMouse ? 1 : i.forward;
            return Vector2.ClampMagnitude(new Vector2(strafe, forward), 1);
        }

        void Update()
        {
            if (!Ready) return;
            // Slowly regenerate mana while alive.
            if (!dead)
            {
                ExplorerController m = world.player;
                // Mana rises 6 per second up to 100, which is 0.1 per frame at 60 fps.
                m.ApplyServerVitals(m.Health, Mathf.Min(100, m.Mana + 6 * Time.deltaTime), m.Level, m.MaxHealth);
            }
            ArenaHud oldHud = hero.GetComponent<ArenaHud>();
            if (oldHud) oldHud.enabled = false;
            foreach (Canvas c in legacy) if (c) c.enabled = false;
            // While the HUD is taking typed text, hotkeys and live input are ignored, though an
            // injected frame still applies.
            if (!VoyageHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            InputFrame i;
            if (testInput)
                i = injected;
            else if (VoyageHud.Typing)
                i = new InputFrame();
            else
            i = new InputFrame { forward =
                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld, bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space), walk = walking };
            if (!dead)
            {
                // With the right mouse held, the hero snaps to the camera's yaw; otherwise turn
                // keys rotate it at 180 degrees per second.
                if (i.rightMouse)
                    hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
                else
                    hero.Rotate(0, i.turn * 180 * Time.deltaTime, 0);
            }

            Vector2 mv = Movement(i);
            Vector3 desired = hero.forward * mv.y + hero.right * mv.x;
            float speed = i.walk ? walkSpeed : runSpeed;
            // Backward motion runs at 55 percent speed, so 4.2 becomes 2.31.
            if (mv.y < 0) speed *= .55f;
            // A dead character loses horizontal input and jumping, but gravity still acts in the
            // ground branch.
            if (dead) { desired = Vector3.zero; i.jump = false; }

            // The character swims only where deep enough ground lies below the waterline.
            bool nowSwimming = Physics.Raycast(
                new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLevel + .2f), hero.position.z),
                Vector3.down, out RaycastHit waterHit, 400f, 1 << 29, QueryTriggerInteraction.Ignore)
                && waterHit.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (nowSwimming != swimming)
            {
                swimming = nowSwimming;
                poseAge = 0;
                lastSwimPose = "";
                // Entering water already deeper than 1.4 below the surface starts in free swim.
                freeSwim = swimming && hero.position.y < waterLevel - 1.4f;
                Equipment();
            }

            if (swimming)
            {
                airborne = false;
                verticalSpeed = 0;
                airVelocity = Vector3.zero;
                Vector3 swimMove = desired;
                // With the right mouse held, forward swim input follows the camera's pitch as well
                // as its yaw.
                if (i.rightMouse && Mathf.Abs(mv.y) > .001f)
                    swimMove = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0) * Vector3.forward * mv.y
                               + hero.right * mv.x;
                if (Mathf.Abs(i.vertical) > .001f) swimMove.y = i.vertical;
                swimMove = Vector3.ClampMagnitude(swimMove, 1);
                // Free trajectory when the player aims down or dives. Release
                // spring as soon as the capsule is back at/above the surface.
                if (swimMove.y < -.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
                // Free swim ends once the body is back within 1.02 of the surface and the input is
                // not heading down.
                if (freeSwim && hero.position.y >= waterLevel - 1.02f && swimMove.y >= 0) freeSwim = false;
                if (!freeSwim)
                    swimMove.y = Mathf.Clamp((waterLevel - 1f - hero.position.y) * 4f, -1, 1);
                if (dead) swimMove = Vector3.zero;
                body.Move(swimMove * swimSpeed * Time.deltaTime);
                // Keep the torso at the idle surface height while swimming.
                if (hero.position.y > waterLevel - 1f) { body.Move(Vector3.down * (hero.position.y - (waterLevel - 1f))); freeSwim = false; }
                if (!dead) SetState(swimMove.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // The goal tilts the model along its swim direction. Straight down gives
                // -atan2(-1, 0.1) ≈ 84 degrees, which is clamped to 60.
                float swimPitchGoal = freeSwim && Mathf.Abs(mv.y) > .05f
                    ? -Mathf.Atan2(swimMove.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(swimMove, Vector3.up).magnitude)) * Mathf.Rad2Deg
                    : 0;
                // Frame-rate-independent smoothing at rate 6 per second: about 9.5 percent of the
                // gap closes per frame at 60 fps.
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(swimPitchGoal, -60, 60), 1 - Mathf.Exp(-6 * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0; }
                poseAge += Time.deltaTime;
                foreach (NewVikingSubject s in subjects)
                {
                    if (!s.gameObject.activeSelf) continue;
                    s.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                    // For 0.7 s after a pose change, ease the model so its
                    // head sits at a fixed height above the root.
                    Transform head = Head(s);
                    if (head && !dead && poseAge < .7f)
                    {
                        // The head's height is measured in the model's own space, so the offset
                        // target puts the head 1.18 above the hero pivot; it moves at most 2 m/s.
                        float delta = 1.18f - s.transform.InverseTransformPoint(head.position).y;
                        s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition, Vector3.up * delta, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                // On land, models return to upright and slide back to zero offset at 4 m/s.
                freeSwim = false;
                swimPitch = 0;
                foreach (NewVikingSubject s in subjects)
                {
                    s.transform.localRotation = Quaternion.identity;
                    s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
                }
            bool grounded = body.isGrounded;
            if (grounded && verticalSpeed <= 0)
            {
                // A small downward speed keeps the controller touching the ground. Touching down
                // after being airborne opens a 0.12 s Land window.
                verticalSpeed = -2;
                if (airborne) { airborne = false; landUntil = Time.time + .12f; }
            }
            if (i.jump && grounded && !dead)
            {
                verticalSpeed = jumpSpeed;
                airborne = true;
                // Horizontal velocity is fixed at takeoff; input has no effect until landing.
                airVelocity = desired * speed;
                landUntil = 0;
            }
            // After grounding, speed sits at -2, and one ungrounded frame of gravity takes it
            // below -2.1 (-2.32 at 60 fps), so this catches walking off an edge.
            if (!grounded && !airborne && verticalSpeed < -2.1f)
            {
                // Sprinting over a lip is a jump, not a teleport to fall
                // speed. Preserve only the horizontal launch momentum.
                airborne = true;
                airVelocity = desired * speed;
            }
            Vector3 move = airborne ? airVelocity : desired * speed;
            if (dead) move = Vector3.zero;
            float oldVertical = verticalSpeed;
            verticalSpeed -= gravity * Time.deltaTime;
            // Averaging the old and new vertical speed applies gravity's full change over the
            // frame, giving a steadier jump height.
            CollisionFlags f = body.Move((move + Vector3.up * ((oldVertical + verticalSpeed) * .5f)) * Time.deltaTime);
            // Hitting a ceiling stops upward motion at once.
            if ((f & CollisionFlags.Above) != 0 && verticalSpeed > 0) verticalSpeed = 0;
            // "Land" shows only when standing still inside the landing window; backward motion
            // counts as "Walk" even when running.
            if (!dead) SetState(airborne
                ? (verticalSpeed > 0 ? "Jump" : "Fall")
                : (Time.time < landUntil && desired.sqrMagnitude < .001f
                    ? "Land"
                    : desired.sqrMagnitude > .001f ? (i.walk || mv.y < 0 ? "Walk" : "Run") : "Idle"));
            }
            // Falling below y = -30 outside water returns the hero to spawn.
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }

        /// <summary>
        /// Non-humanoid rigs are searched for a bone named "bone_Head"; humanoid rigs use the
        /// animator's head bone.
        /// </summary>
        public Transform Head(NewVikingSubject s)
        {
            if (!s.animator.isHuman) return FindBone(s.transform, "bone_Head");
            return s.animator.GetBoneTransform(HumanBodyBones.Head);
        }
        void LateUpdate()
        {
            if (!Ready) return;
            // Only the visible model 1 or 2 is measured; without a head, 1.18 above the pivot is
            // used, the same height the swim easing targets.
            Transform h = Head(subjects[third ? 2 : 1]);
            float y = h ? h.position.y : hero.position.y + 1.18f;
            // The test uses hysteresis: the head goes under once it is 0.12 below the surface and
            // comes back up only above 0.06. This 0.18 band stops flicker at the waterline.
            submerged = swimming && (submerged ? y < waterLevel + .06f : y < waterLevel - .12f);
            breath.Tick(submerged, Time.deltaTime);
        }

        /// <summary>
        /// Inactive children are not searched; the first match in hierarchy order is returned.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>()) if (t.name == name) return t;
            return null;
        }
    }
}
