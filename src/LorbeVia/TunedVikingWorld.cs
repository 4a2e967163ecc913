/*
 * Replaces the exploration player with a viking movement test rig once the shared world reports
 * ready. The player's script, renderers, animator, mobs, HUD and canvases are switched off, and
 * three character prefabs are parented under the player transform. Update turns keyboard or test
 * input into walking, jumping, falling or swimming through the existing CharacterController and
 * sends one state name to active subjects. SetTuning swaps the animator controller on subjects 1
 * and 2 between tunedController and originalController. While tuning is on, those two float by
 * pelvis height in LateUpdate instead of the head correction used for subject 0.
 */
using System.Collections;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 250 makes this component's Update and LateUpdate run after scripts with lower orders
    /// in the same frame.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class TunedVikingWorld : MonoBehaviour
    {
        public WestfallFoliageWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        /// <summary>
        /// Filled by Start in the order classic, nordic, third; index 0 is never hidden, and
        /// indices 1 and 2 are shown one at a time.
        /// </summary>
        public NewVikingSubject[] subjects;
        public bool third = false;
        public bool cloak = false, armor = true, weapon = true, belt = true;
        /// <summary>
        /// These are the two controllers SetTuning chooses between for subjects 1 and 2; subject 0
        /// keeps whatever controller its prefab has.
        /// </summary>
        public RuntimeAnimatorController tunedController, originalController;
        /// <summary>
        /// Start never calls SetTuning, so subjects begin with their prefab controllers even though
        /// this flag starts true.
        /// </summary>
        public bool tuning = true;
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, waterLevel;
        /// <summary>
        /// Last state name sent to the subjects; SetState, SelectThird and SetTuning all read it.
        /// </summary>
        public string state = "Idle";
        public bool dead, swimming;
        public float verticalSpeed = 0f;
        public Vector3 testDirection;
        /// <summary>
        /// testDirection overrides the keyboard when non-zero; testJump is cleared after one frame,
        /// while testRun stays set.
        /// </summary>
        public bool testRun, testJump;
        public bool Ready { get; private set; }
        CharacterController body;
        Transform hero;
        ExplorerCamera follow;
        Canvas[] legacyCanvases;
        /// <summary>
        /// airborneAt is the moment the Jump/Fall timing counts from; landUntil is when the Land
        /// window ends.
        /// </summary>
        float airborneAt, landUntil;
        bool airborne;
        Vector3 spawn;
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform; body = hero.GetComponent<CharacterController>();
            follow = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            world.player.enabled = false; world.player.ClearTarget();
            // This runs before the subjects are parented, so only the player's original renderers
            // are hidden.
            foreach (Renderer r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (ExplorationMob mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) mob.gameObject.SetActive(false);
            ArenaHud hud = hero.GetComponent<ArenaHud>(); if (hud) hud.enabled = false;
            legacyCanvases = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Canvas canvas in legacyCanvases) canvas.enabled = false;
            // With height 1.84 and center 0.93, the capsule spans 0.01 to 1.85 above the hero's
            // pivot.
            body.height = 1.84f; body.center = new Vector3(0, 0.93f, 0); body.radius = .28f; body.stepOffset = .32f; body.slopeLimit = 48f;
            spawn = hero.position;
            subjects = new[] { Object.Instantiate(classicPrefab), Object.Instantiate(nordicPrefab), Object.Instantiate(thirdPrefab) };
            // Local poses are kept relative to the hero; subject 0's whole hierarchy gets layer
            // 30, the others get layer 29.
            for (int i = 0; i < subjects.Length; i++) { subjects[i].transform.SetParent(hero, false); foreach (Transform t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29; }
            // Ready is still false, so SelectThird only sets visibility here.
            SelectThird(false); Equipment();
            follow.distance = 5.5f; follow.pitch = 18; follow.minDistance = 2.2f; follow.maxDistance = 16f;
            follow.enabled = true; world.SetSplit(true); Ready = true;
            Debug.Log("NORDIC_MOVEMENT_WORLD_READY");
        }
        public void SelectThird(bool enabled)
        {
            third = enabled;
            if (subjects == null) return;
            subjects[1].gameObject.SetActive(!enabled); subjects[2].gameObject.SetActive(enabled);
            // A newly shown subject is pushed the current state with the arguments 0 and true,
            // since SetState(string) ignores unchanged names and inactive subjects.
            if (Ready) subjects[enabled ? 2 : 1].SetState(state, 0, true);
        }
        public void SetTuning(bool enabled)
        {
            tuning = enabled;
            if (subjects == null) return;
            for (int i = 1; i < subjects.Length; i++)
            {
                Animator animator = subjects[i].animator; bool active = animator.gameObject.activeInHierarchy;
                // The current layer-0 normalized time is saved before the swap and replayed with
                // Play, so an active subject continues mid-clip; an inactive one gets phase 0 and
                // no Play.
                float phase = active ? animator.GetCurrentAnimatorStateInfo(0).normalizedTime : 0; animator.runtimeAnimatorController = tuning ? tunedController : originalController;
                if (active) animator.Play(state, 0, phase);
            }
        }
        public void Equipment()
        {
            if (subjects == null)
                return;
            foreach (NewVikingSubject subject in subjects)
            {
                // The sword is requested only out of water, and the second argument is always
                // false.
                subject.SetEquipment(armor, false, weapon && !swimming);
                NewVikingEquipment equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt;
                equipment.Apply();
            }
        }
        public void Teleport(Vector3 position)
        {
            // The controller is disabled around the direct position write so that it does not
            // override the new position; SyncTransforms updates physics at once.
            body.enabled = false; hero.position = position; body.enabled = true;
            verticalSpeed = 0; airborne = false; dead = false; landUntil = 0; Physics.SyncTransforms();
        }
        public void Die() { dead = true; SetState("Death"); }
        public void Revive() { dead = false; SetState("Idle"); }
        void SetState(string value)
        {
            if (state==value) return;
            state=value;
            // Only subjects active themselves receive the change, with the arguments .15f and
            // false.
            foreach(var s in subjects) if(s.gameObject.activeSelf) s.SetState(value,.15f,false);
        }
        void Update()
        {
            if (!Ready) return;
            // The HUD and canvases are forced off every frame; destroyed canvases fail the null
            // test and are skipped.
            ArenaHud hud = hero.GetComponent<ArenaHud>(); if (hud && hud.enabled) hud.enabled = false;
            foreach (Canvas canvas in legacyCanvases) if (canvas && canvas.enabled) canvas.enabled = false;
            if (Input.GetKeyDown(KeyCode.K)) Die();
            if (Input.GetKeyDown(KeyCode.R)) Revive();
            if (Input.GetKeyDown(KeyCode.Alpha3)) SelectThird(!third);
            var move = new Vector2((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            Quaternion cam = Quaternion.Euler(0, follow.yaw, 0);
            // Each axis is -1, 0 or 1 and the vector is normalized, so diagonal input keeps length
            // 1, rotated by the camera yaw only.
            Vector3 direction = cam * new Vector3(move.x, 0, move.y).normalized;
            if (testDirection.sqrMagnitude > 0) direction = testDirection.normalized;
            bool run = Input.GetKey(KeyCode.LeftShift) || testRun, jump = Input.GetKeyDown(KeyCode.Space) || testJump;
            testJump = false;
            // The ray starts 3 above the hero and hits only layer 29. With waterLevel 10, a hit at
            // 8.5 and the hero at 9.9 mean swimming; a hit at 8.7 means walking.
            bool deepWater = Physics.Raycast(hero.position + Vector3.up * 3, Vector3.down, out RaycastHit water, 100, 1 << 29, QueryTriggerInteraction.Ignore) && water.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
            if (deepWater != swimming){ swimming=deepWater; Equipment(); }
            if (dead) { direction = Vector3.zero; jump = false; }
            if (direction.sqrMagnitude > .01f && !dead) hero.rotation = Quaternion.RotateTowards(hero.rotation, Quaternion.LookRotation(direction), 540 * Time.deltaTime);
            if (swimming)
            {
                verticalSpeed = 0; airborne = false;
                // The vertical term seeks 1 below the surface: at waterLevel 10 and y 8.5 it gives
                // 2.5 up per second, capped at ±3.
                body.Move((direction * swimSpeed + Vector3.up * Mathf.Clamp((waterLevel - 1f - hero.position.y) * 5f, -3, 3)) * Time.deltaTime);
                if (!dead) SetState(direction.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                foreach(var subject in subjects)
                {
                    // With tuning on, only subject 0 gets this head correction; subjects 1 and 2
                    // are floated in LateUpdate.
                    if (tuning && subject != subjects[0]) continue;
                    Transform head = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(subject.transform,"bone_Head");
                    if (head && subject.gameObject.activeSelf)
                    {
                        // Targets the head 0.18 above the water, moving at most 0.08 per frame,
                        // not scaled by time.
                        float error = waterLevel + .18f - head.position.y;
                        subject.transform.localPosition += Vector3.up * Mathf.Clamp(error, -.08f, .08f);
                    }
                }
            }
            else
            {
                // Out of water, all swim offsets return to zero at 4 units per second.
                foreach(var s in subjects) s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition, Vector3.zero, 4 * Time.deltaTime);
                // Grounded falling speed is held at -2; leaving the airborne phase opens a 0.24 s
                // Land window.
                bool ground = body.isGrounded; if (ground && verticalSpeed < 0) { verticalSpeed = -2; if (airborne) { airborne = false; landUntil = Time.time + .24f; } }
                // Starting at 6.2 under -18 gravity, the apex comes after about 0.34 s, at a
                // height near 1.07.
                if (jump && ground && !dead) { verticalSpeed = 6.2f; airborne = true; airborneAt = Time.time; landUntil = 0; }
                // A fall from -2 passes -2.1 on the first ungrounded frame; backdating by 0.31
                // makes the state Fall rather than Jump.
                if (!ground && !airborne && verticalSpeed < -2.1f) { airborne = true; airborneAt = Time.time - .31f; }
                verticalSpeed += -18 * Time.deltaTime;
                body.Move((direction * (run ? runSpeed : walkSpeed) + Vector3.up * verticalSpeed) * Time.deltaTime);
                // Priority is Jump for 0.3 s, then Fall, Land, Run or Walk, then Idle; the Death
                // state is left alone while dead.
                if (!dead) SetState(airborne ? (Time.time-airborneAt<.3f?"Jump":"Fall") : Time.time<landUntil?"Land":direction.sqrMagnitude>.01f?(run?"Run":"Walk"):"Idle");
            }
            if (hero.position.y < -30) Teleport(spawn);
        }
        static Transform FindBone(Transform root,string name)
        {
            // Returns the first exact name match in GetComponentsInChildren order, or null.
            foreach(Transform t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;
        }
        void LateUpdate()
        {
            // Runs after animation has posed the bones this frame, so the hips position read below
            // is the current pose.
            if(!Ready||!swimming||!tuning||dead)return;
            for(int i=1;i<subjects.Length;i++)
            {
                NewVikingSubject subject=subjects[i];
                if(subject.gameObject.activeSelf)
                {
                    Transform pelvis=subject.animator.GetBoneTransform(HumanBodyBones.Hips);
                    if(pelvis)
                    {
                        // The hips are aimed at 0.015 below the water while moving and 0.07 below
                        // while idle.
                        float local=state=="Swim"?-.015f:-.07f;
                        float delta=waterLevel+local-pelvis.position.y;
                        // The factor 1-exp(-9·dt) closes about 14% of the gap per frame at 60 fps,
                        // independent of frame rate.
                        subject.transform.localPosition += Vector3.up * delta * (1f-Mathf.Exp(-9f*Time.deltaTime));
                    }
                }
            }
        }
        void OnGUI()
        {
            if (!Ready) return; GUI.skin.label.fontSize = 14;
            GUI.Box(new Rect(12, Screen.height - 122, Screen.width - 24, 78), "");
            GUI.Label(new Rect(24, Screen.height - 116, 1100, 24), "SALTROCK MOVEMENT REVIEW • WASD move · Shift run · Space jump · enter deep water to swim · K death · R revive");
            GUI.Label(new Rect(24, Screen.height - 91, 900, 24), "Westfall: Classic skeleton + Classic clips    |    Saltrock: " + (third ? "Classic skeleton + purchased clips" : "Nordic skeleton + purchased clips") + "    |    " + state);
            if (GUI.Button(new Rect(Screen.width - 290, Screen.height - 112, 265, 30), (third?"Use Nordic rig (3)":"Try Classic rig + purchased clips (3)"))) SelectThird(!third);
            // Tuning and rig choice are independent toggles, so any of the four combinations can
            // be shown.
            if (GUI.Button(new Rect(Screen.width - 550, Screen.height - 76, 250, 27), (tuning ? "Motion: tuned — show previous" : "Motion: previous — show tuned"))) SetTuning(!tuning);
            bool newArmor = GUI.Toggle(new Rect(24, Screen.height - 66, 125, 22), armor, " Body armor");
            bool newBelt = GUI.Toggle(new Rect(158, Screen.height - 66, 90, 22), belt, " Belt");
            bool newWeapon = GUI.Toggle(new Rect(264, Screen.height - 66, 110, 22), weapon, " Sword");
            // Equipment runs only when a toggle actually changed.
            if (newArmor != armor || newBelt != belt || newWeapon != weapon) { armor=newArmor; belt=newBelt; weapon=newWeapon; Equipment(); }
        }
    }
}
