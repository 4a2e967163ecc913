/*
 * Once the shared world reports ready, takes over its player: hides the player's renderers,
 * animator, mobs, HUD and every canvas, reshapes the CharacterController, and parents three new
 * character models under the player transform. The first model always stays visible, while
 * SelectThird shows either the second or the third. Each frame Update turns keys or the test
 * fields into a camera-relative direction, chooses between swimming and ground movement, moves the
 * controller, and sends a state name to the active models through SetState, which skips repeats.
 * Ready gates Update and OnGUI, so neither does anything until Start's coroutine has finished
 * setup.
 */
namespace MeldeMex.LorbeVia
{
    using System.Collections;

    using UnityEngine;

    [DefaultExecutionOrder(150)]
    public sealed class NewVikingWorld : MonoBehaviour
    {
        /// <summary>
        /// Set true only at the end of Start; Update, OnGUI and the state push in SelectThird all
        /// check it.
        /// </summary>
        public bool Ready { get; private set; }
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab;
        public NewVikingSubject nordicPrefab;
        public NewVikingSubject thirdPrefab;
        /// <summary>
        /// Filled in Start with the classic, nordic and third instances at indices 0, 1 and 2, and
        /// SelectThird depends on that order.
        /// </summary>
        public NewVikingSubject[] subjects;
        public bool third;
        public bool armor = true, weapon = true, belt = true, cloak;
        /// <summary>
        /// waterLevel is the surface height used both for the swim test and for holding the hero
        /// and the models' heads near the surface.
        /// </summary>
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, waterLevel;
        /// <summary>
        /// Last state name sent to the models; SetState compares against it so the same state is
        /// not sent twice.
        /// </summary>
        public string state = "Idle";
        public bool dead, swimming;
        public float verticalSpeed;
        /// <summary>
        /// Scripted input: a non-zero testDirection replaces keyboard movement, testRun acts like
        /// Shift, and testJump fires one jump and is cleared in the same frame.
        /// </summary>
        public Vector3 testDirection;
        public bool testRun, testJump;

        CharacterController body;
        Transform hero;
        ExplorerCamera follow;
        Canvas[] legacyCanvases;
        /// <summary>
        /// airborneAt marks when a jump started, or a back-dated fall start, and landUntil ends the
        /// short Land state; both are compared with Time.time.
        /// </summary>
        float airborneAt, landUntil;
        bool airborne;
        /// <summary>
        /// Position captured in Start; falling below y -30 teleports the hero back here.
        /// </summary>
        Vector3 spawn;

        /// <summary>
        /// Waits one frame at a time until world is ready, because everything below reads
        /// world.player and its camera.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready)
                yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            follow = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            // The original player script is switched off and its target cleared, so only this
            // component moves the controller from here on.
            world.player.enabled = false;
            world.player.ClearTarget();
            foreach (Renderer r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob mob in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                mob.gameObject.SetActive(false);
            ArenaHud hud = hero.GetComponent<ArenaHud>();
            if (hud) hud.enabled = false;
            // The found canvases are kept so Update can switch off any that get turned back on.
            legacyCanvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas c in legacyCanvases) c.enabled = false;

            // Sizes the capsule for a 1.84-tall figure; a center of .93 puts the capsule bottom at
            // .93 - .92 = .01 above the transform origin.
            body.height = 1.84f;
            body.center = new Vector3(0, .93f, 0);
            body.radius = .28f;
            body.stepOffset = .32f;
            body.slopeLimit = 48;
            spawn = hero.position;
            subjects = new[]
            {
                Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab)
            };
            for (int i = 0; i < subjects.Length; i++)
            {
                // Passing false keeps each prefab's local pose, so every model sits at the hero's
                // origin.
                subjects[i].transform.SetParent(hero, false);
                // Index 0 and all its children go to layer 30; the other two models go to layer
                // 29.
                foreach (Transform child in subjects[i].GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Ready is still false here, so this only toggles the visibility of subjects 1 and 2
            // and sends no state.
            SelectThird(false);
            Equipment();
            follow.distance = 5.5f;
            follow.pitch = 18f;
            follow.minDistance = 2.2f;
            follow.maxDistance = 16f;
            follow.enabled = true;
            world.SetSplit(true);
            Ready = true;
            Debug.Log("NORDIC_MOVEMENT_WORLD_READY");
        }

        /// <summary>
        /// Exactly one of subjects 1 and 2 is active afterwards, and subject 0 is left alone.
        /// Before setup, subjects is null and only the flag is stored. Once ready, the newly shown
        /// model is given the current state straight away, with 0 passed where SetState below
        /// passes .15.
        /// </summary>
        public void SelectThird(bool enabled)
        {
            third = enabled;
            if (subjects == null) return;
            subjects[1].gameObject.SetActive(!enabled);
            subjects[2].gameObject.SetActive(enabled);
            if (Ready) subjects[enabled ? 2 : 1].SetState(state, 0, true);
        }

        /// <summary>
        /// Applies the toggles to all three models, active or not, so a model that gets swapped in
        /// already matches. The weapon is hidden while swimming, which is why Update calls this
        /// whenever swimming changes.
        /// </summary>
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (NewVikingSubject subject in subjects)
            {
                subject.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt;
                equipment.Apply();
            }
        }

        /// <summary>
        /// The controller is disabled around the position write because an enabled
        /// CharacterController can override a directly set transform. SyncTransforms then pushes
        /// the new position to physics. Fall and death state are also cleared, so falling out of
        /// the world revives the hero.
        /// </summary>
        public void Teleport(Vector3 position)
        {
            body.enabled = false;
            hero.position = position;
            body.enabled = true;
            verticalSpeed = 0;
            airborne = false;
            dead = false;
            landUntil = 0;
            Physics.SyncTransforms();
        }

        public void Die() { dead = true; SetState("Death"); }
        public void Revive() { dead = false; SetState("Idle"); }

        /// <summary>
        /// Only active models receive the change; a model that becomes active later gets the state
        /// from SelectThird.
        /// </summary>
        void SetState(string value)
        {
            if (state == value) return;
            state = value;
            foreach (NewVikingSubject subject in subjects)
                if (subject.gameObject.activeSelf) subject.SetState(value, .15f, false);
        }

        void Update()
        {
            if (!Ready) return;
            // The HUD and legacy canvases are switched off again every frame in case something
            // re-enables them.
            ArenaHud hud = hero.GetComponent<ArenaHud>();
            if (hud && hud.enabled) hud.enabled = false;
            foreach (Canvas c in legacyCanvases) if (c && c.enabled) c.enabled = false;
            if (Input.GetKeyDown(KeyCode.K)) Die();
            if (Input.GetKeyDown(KeyCode.R)) Revive();
            if (Input.GetKeyDown(KeyCode.Alpha3)) SelectThird(!third);

            // Each axis is -1, 0 or 1, and opposite keys cancel. Normalizing before rotating keeps
            // diagonals as fast as straight moves; W+D gives (0.707, 0, 0.707).
            Vector2 raw = new Vector2(
                (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            // Only the camera's yaw is used, so W moves along the camera's flat forward direction.
            Quaternion orientation = Quaternion.Euler(0, follow.yaw, 0);
            Vector3 direction = orientation * new Vector3(raw.x, 0, raw.y).normalized;
            if (testDirection.sqrMagnitude > 0) direction = testDirection.normalized;
            bool run = Input.GetKey(KeyCode.LeftShift) || testRun;
            bool jump = Input.GetKeyDown(KeyCode.Space) || testJump;
            testJump = false;
            // Swimming needs a water-mask hit from 3 units above the hero with its point more than
            // 1.35 below waterLevel, and the hero more than .05 under waterLevel. With waterLevel
            // 0, a hit at -2 and the hero at -0.5 gives swimming, while a hit at -1 does not.
            bool nextSwim = Physics.Raycast(hero.position + Vector3.up * 3, Vector3.down,
                out RaycastHit water, 100, WestfallFoliageWorld.WaterMask, QueryTriggerInteraction.Ignore)
                && water.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (nextSwim != swimming) { swimming = nextSwim; Equipment(); }
            if (dead) { direction = Vector3.zero; jump = false; }
            // Turns at most 540 degrees per second toward the move direction; when the squared
            // magnitude is .01 or less, the current facing is kept.
            if (direction.sqrMagnitude > .01f && !dead)
                hero.rotation = Quaternion.RotateTowards(hero.rotation,
                    Quaternion.LookRotation(direction), 540 * Time.deltaTime);

            if (swimming)
            {
                verticalSpeed = 0;
                airborne = false;
                // The vertical term pulls the hero toward one unit below waterLevel at 5 per unit
                // of error, capped at ±3; being 2 units too deep gives 10, which is clamped to 3.
                body.Move((direction * swimSpeed + Vector3.up *
                    Mathf.Clamp((waterLevel - 1 - hero.position.y) * 5, -3, 3)) * Time.deltaTime);
                if (!dead) SetState(direction.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                foreach (NewVikingSubject model in subjects)
                {
                    // Humanoid rigs give the head bone through the Avatar; other rigs are searched
                    // for a transform named bone_Head.
                    Transform head = model.animator.isHuman
                        ? model.animator.GetBoneTransform(HumanBodyBones.Head)
                        : FindBone(model.transform, "bone_Head");
                    if (head && model.gameObject.activeSelf)
                    {
                        // Moves each active model by at most .08 per frame toward having its head
                        // .18 above waterLevel, so larger errors close over several frames.
                        float correction = waterLevel + .18f - head.position.y;
                        model.transform.localPosition += Vector3.up *
                            Mathf.Clamp(correction, -.08f, .08f);
                    }
                }
            }
            else
            {
                // Out of water, any swim offset eases back to the hero's origin at 4 units per
                // second.
                foreach (NewVikingSubject model in subjects)
                    model.transform.localPosition = Vector3.MoveTowards(model.transform.localPosition,
                        Vector3.zero, 4 * Time.deltaTime);
                bool grounded = body.isGrounded;
                if (grounded && verticalSpeed < 0)
                {
                    // A small steady downward speed keeps the controller pressed to the ground,
                    // and landing after being airborne opens a .24-second Land window.
                    verticalSpeed = -2;
                    if (airborne)
                    {
                        airborne = false;
                        landUntil = Time.time + .24f;
                    }
                }
                if (jump && grounded && !dead)
                {
                    verticalSpeed = 6.2f;
                    airborne = true;
                    airborneAt = Time.time;
                    landUntil = 0;
                }
                // For walking off a ledge: once falling faster than 2.1 without a jump, airborneAt
                // is set .31 seconds in the past, so the state goes straight to Fall instead of
                // Jump, whose threshold is .30.
                if (!grounded && !airborne && verticalSpeed < -2.1f)
                {
                    airborne = true;
                    airborneAt = Time.time - .31f;
                }
                verticalSpeed += Physics.gravity.y * Time.deltaTime;
                body.Move((direction * (run ? runSpeed : walkSpeed) + Vector3.up * verticalSpeed) * Time.deltaTime);
                // Priority order is airborne (Jump for the first .30 seconds, then Fall), then the
                // Land window, then Run or Walk while moving, else Idle. When dead this is
                // skipped, so Death stays.
                if (!dead) SetState(airborne
                    ? Time.time - airborneAt < .30f ? "Jump" : "Fall"
                    : Time.time < landUntil ? "Land"
                    : direction.sqrMagnitude > .01f ? run ? "Run" : "Walk" : "Idle");
            }
            if (hero.position.y < -30) Teleport(spawn);
        }

        /// <summary>
        /// Returns the first transform named name among root and its active descendants, or null
        /// when there is none.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        {
            foreach (Transform transform in root.GetComponentsInChildren<Transform>())
                if (transform.name == name) return transform;
            return null;
        }

        void OnGUI()
        {
            if (!Ready) return;
            GUI.skin.label.fontSize = 14;
            GUI.Box(new Rect(12, Screen.height - 122, Screen.width - 24, 78), "");
            GUI.Label(new Rect(24, Screen.height - 116, 900, 24),
                "NEW MODULAR VIKING • WASD move · Shift run · Space jump · walk into deep water to swim · K death · R revive");
            GUI.Label(new Rect(24, Screen.height - 91, 900, 24),
                "Westfall: Classic skeleton + Classic clips    |    Saltrock: " +
                (third ? "Classic skeleton + purchased clips" : "Nordic skeleton + purchased clips") +
                "    |    " + state);
            if (GUI.Button(new Rect(Screen.width - 290, Screen.height - 112, 265, 30),
                third ? "Use Nordic rig (3)" : "Try Classic rig + purchased clips (3)")) SelectThird(!third);
            bool a = GUI.Toggle(new Rect(24, Screen.height - 66, 125, 22), armor, " Body armor");
            bool b = GUI.Toggle(new Rect(158, Screen.height - 66, 90, 22), belt, " Belt");
            bool w = GUI.Toggle(new Rect(264, Screen.height - 66, 110, 22), weapon, " Sword");
            // One change applies all three toggle values and then reapplies equipment once.
            if (a != armor || b != belt || w != weapon) { armor = a; belt = b; weapon = w; Equipment(); }
        }
    }
}
