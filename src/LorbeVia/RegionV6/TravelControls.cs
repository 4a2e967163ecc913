/*
 * Drives the hero through region travel on foot, swimming and leaping out of water. Start waits
 * for the world, hides the world player's own renderers, animator, HUD, hostile mobs and all
 * canvases, spawns three character models under the hero and installs the travel camera, breath,
 * underwater view, vehicle and god-mode components. Each Update builds an InputFrame from keys and
 * the camera's mouse flags, or uses the injected one, turns the hero, lets vehicles handle the
 * frame, then moves the CharacterController in either swim mode against waterLevel or ground mode
 * with its own gravity, and sends an animation state name to the visible models. LateUpdate judges
 * from the active model's head height whether the hero is submerged and ticks breath. Teleport,
 * Die and Revive reset the motion state.
 */
using System.Collections;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV6
{
    /// <summary>
    /// Order 150 runs after TravelCamera's 140, so camera mouse flags read here belong to this
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        public RegionWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public TravelCamera cameraControl;
        public TravelHud hud;
        bool oldBackground;
        /// <summary>
        /// Forces running in the background and puts the previous setting back on destroy.
        /// </summary>
        void Awake(){oldBackground=Application.runInBackground;Application.runInBackground=true;}
        void OnDestroy(){Application.runInBackground=oldBackground;}
        public bool armor=true,belt=true,weapon=true;
        /// <summary>
        /// third picks subjects[2] over subjects[1]; walking is toggled by keypad divide and fed
        /// into InputFrame.walk.
        /// </summary>
        public bool third,dead,swimming,walking;
        public float waterLevel;
        public float verticalSpeed;
        /// <summary>
        /// Set from launch of a jump out of water until the hero lands or sinks back to waterLevel
        /// - 1; while set the hero is not treated as swimming.
        /// </summary>
        bool waterLeap;
        public TravelBreath breath;
        public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        public bool submerged;
        public float swimPitch;
        /// <summary>
        /// When false, vertical swim movement is steered to hold the hero at waterLevel - 1; when
        /// true the hero can dive.
        /// </summary>
        bool freeSwim;
        /// <summary>
        /// Seconds since the swim pose last changed; head alignment runs only during its first 0.7
        /// seconds.
        /// </summary>
        float poseAge;
        string lastSwimPose;
        /// <summary>
        /// suppressJumpUntilRelease blocks jump and upward vertical input until both are released.
        /// </summary>
        public bool testInput, suppressJumpUntilRelease;
        public InputFrame injected;
        public string state = "Idle";
        Transform hero;
        CharacterController body;
        Vector3 spawn, airVelocity;
        bool airborne;
        /// <summary>
        /// Time until which a standing hero shows Land after touchdown.
        /// </summary>
        float landUntil;
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, jumpSpeed = 7.95f, gravity = 19.3f;
        public float surfaceJumpSpeed = 7.95f;
        /// <summary>
        /// Re-armed only once vertical and jump input are released, so holding Space in water gives
        /// one leap per press.
        /// </summary>
        bool surfaceJumpArmed = true;
        Canvas[] legacy;
        public bool Ready { get; private set; }
        public bool WaterLeap => waterLeap;
        [System.Serializable] public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse, bothMouse, jump, walk; }
        public Transform Hero => hero;
        public bool Grounded => body && body.isGrounded;

        /// <summary>
        /// Polls each frame until world.Ready, since the hero, player and camera come from the
        /// world.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform;
            body = hero.GetComponent<CharacterController>();
            spawn = hero.position;
            world.player.enabled = false;world.player.ClearTarget();
            foreach (var renderer in hero.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (var hostile in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                hostile.gameObject.SetActive(false);
            var authored=hero.GetComponent<ArenaHud>(); if(authored) authored.enabled=false;
            legacy = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var canvas in legacy) canvas.enabled = false;
            body.height = 1.84f; body.center = new Vector3(0, .93f, 0); body.radius = .28f;
            body.stepOffset = .32f; body.slopeLimit = 48;
            subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
            // Subject 0 goes on layer 30, which only the reference camera draws; subjects 1 and 2
            // go on layer 29.
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                foreach (var child in subjects[i].GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Called before Ready is set, so it only toggles models and sends no state.
            SelectThird(false);
            Equipment();
            var oldCamera = world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl = oldCamera.gameObject.AddComponent<TravelCamera>();
            cameraControl.Initialize(hero, world, oldCamera);
            world.SetSplit(false);
            // The HUD and canvases are disabled again after the split change, and Update repeats
            // this every frame.
            if (authored) authored.enabled=false;
            foreach (var canvas in legacy) canvas.enabled=false;
            breath = gameObject.AddComponent<TravelBreath>();
            breath.Initialize(this);
            underwaterView = gameObject.AddComponent<TravelEnvironment>();
            underwaterView.Initialize(this);
            vehicles = GetComponent<TravelVehicles>();
            if (vehicles) vehicles.Initialize(this);
            if (hud) hud.Initialize(this);
            // Ready is set before the saved boat is restored.
            Ready = true;
            if(vehicles)vehicles.RestoreSavedBoat();
            gameObject.AddComponent<RegionGodMode>().Initialize(this);
            Debug.Log("TRAVEL_CONTROLS_READY");
        }
        /// <summary>
        /// Stores the flag even when models are not built or a vehicle is active; only then are
        /// models left unswapped. Subject 0 is always hidden here, and once Ready the newly shown
        /// model jumps straight into the current state.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;if(subjects==null || (vehicles&&vehicles.Active)) return;
            subjects[0].gameObject.SetActive(false);
            subjects[1].gameObject.SetActive(!value);subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value?2:1].SetState(state,0,true);
        }
        public void Equipment()
        {
            if (subjects == null) return;
            foreach (var subject in subjects)
            {
                // The weapon is hidden while swimming; Update calls this whenever swimming
                // changes.
                subject.SetEquipment(armor, false, weapon && !swimming);
                var equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt; equipment.Apply();
            }
            if(vehicles)vehicles.RefreshEquipment();
        }
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            foreach(var canvas in legacy) if(canvas) canvas.enabled=false;
            if(hud) hud.Show();
        }
        public void Teleport(Vector3 p)
        {
            // The controller is disabled while the position is set so it takes the new position,
            // and SyncTransforms pushes it to physics at once.
            body.enabled = false; hero.position = p; body.enabled = true; verticalSpeed = 0;
            airborne = false;airVelocity = Vector3.zero;
            waterLeap = false;
            surfaceJumpArmed=true;
            dead = false; landUntil = 0;
            // Landing more than 1.3 below waterLevel starts in dive mode.
            freeSwim = p.y < waterLevel - 1.3f;poseAge=0;
            Physics.SyncTransforms();
        }
        public void Die()
        {
            if(vehicles)vehicles.ExitForDeathOrRevive();
            dead = true; SetState("Death");
            // A release frame frees the cursor and drops any orbit capture.
            cameraControl.Consume(new TravelCamera.PointerFrame { release = true });
        }
        public void Revive()
        {
            if(vehicles)vehicles.ExitForDeathOrRevive();
            // Restores health to MaxHealth while keeping mana and level.
            Teleport(spawn); world.player.ApplyServerVitals(world.player.MaxHealth, world.player.Mana, world.player.Level, world.player.MaxHealth);
            breath.ResetAir(); SetState("Idle");
        }
        void SetState(string s)
        {
            // Repeating the current state is ignored so the animation does not restart.
            if (state == s) return; state = s;
            foreach (var subject in subjects) if (subject.gameObject.activeSelf) subject.SetState(s, .15f);
        }
        public static Vector2 Movement(InputFrame i)
        {
            // With right mouse held the hero faces the camera, so turn keys act as strafe; both
            // buttons force full forward. Strafe 1 plus turn 1 and forward 1 gives (2, 1), clamped
            // to about (0.894, 0.447).
            return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0), i.bothMouse ? 1 : i.forward), 1);
        }
        void Update()
        {
            if (!Ready) return;
            // While alive, mana regenerates 6 per second up to 100; health, level and MaxHealth
            // are passed through unchanged.
            if (!dead) { var player=world.player;player.ApplyServerVitals(player.Health,Mathf.Min(100f,player.Mana+6f*Time.deltaTime),player.Level,player.MaxHealth); }
            var authored=hero.GetComponent<ArenaHud>(); if(authored) authored.enabled=false;
            foreach(var canvas in legacy) if(canvas) canvas.enabled=false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // Typing yields an empty frame; vertical is Space up and X down.
            var raw =testInput ? injected : (TravelHud.Typing ? new InputFrame() : new InputFrame {
                forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),
                turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
                strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),
                vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
                rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,
                jump=Input.GetKeyDown(KeyCode.Space), walk=walking});
            InputFrame i = raw;
            if (suppressJumpUntilRelease)
            {
                if (!i.jump && i.vertical <= 0f) suppressJumpUntilRelease = false;
                i.jump = false;
                i.vertical = Mathf.Min(0f, i.vertical);
            }
            // Right mouse snaps the hero to camera yaw; otherwise turn keys rotate at 180 degrees
            // per second.
            if (!dead) { if (i.rightMouse) hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0); else hero.Rotate(0, i.turn * 180f * Time.deltaTime, 0); }
            // When Tick returns true the rest of this frame, including the fall reset, is skipped;
            // Approach may change the input.
            if(vehicles&&vehicles.Tick(i,Time.deltaTime)) return;
            if (vehicles) vehicles.Approach(ref i, Time.deltaTime);
            var move = Movement(i);
            var forward = hero.forward * move.y + hero.right * move.x;
            float speed = i.walk ? walkSpeed : runSpeed;
            // Backing up runs at 55%: 4.2 becomes 2.31.
            if (move.y < 0) speed *= .55f;
            if (dead) { forward = Vector3.zero; i.jump = false; }
            // Casts down from at least waterLevel + 0.2 on layer 29; water needs ground more than
            // 1.35 below waterLevel, the hero under waterLevel - 0.05 and no dry mine interior.
            bool atSurface=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out RaycastHit surfaceHit,1000f,1<<29,QueryTriggerInteraction.Ignore);
            bool inCave=MineInteriorRegion.IsDry(hero.position+Vector3.up*.6f);
            bool water=!inCave&&atSurface&&surfaceHit.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;
            if(inCave) waterLeap=false;
            if(i.vertical<=.01f&&!i.jump) surfaceJumpArmed=true;
            if(waterLeap&&verticalSpeed<=0)
            {
                // The leap ends on the way down, on landing or on sinking back to waterLevel - 1.
                if(body.isGrounded||hero.position.y<=waterLevel-1f)waterLeap=false;
            }
            // A leap needs the hero at or above waterLevel - 1.08, so a hero resting at the held
            // depth of waterLevel - 1 qualifies; horizontal speed is carried at swimSpeed.
            if(water&&!waterLeap&&!dead&&surfaceJumpArmed&&hero.position.y>=waterLevel-1.08f&&(i.vertical>.01f||i.jump))
            { waterLeap=true;surfaceJumpArmed=false;verticalSpeed=surfaceJumpSpeed;airborne=true;landUntil=0;airVelocity=forward*swimSpeed; }
            bool nextSwimming=water&&!waterLeap;
            // On entering water more than 1.4 below the surface, the hero starts in dive mode.
            if (nextSwimming != swimming) { swimming = nextSwimming; poseAge=0;lastSwimPose="";freeSwim=swimming&&hero.position.y<waterLevel-1.4f; Equipment(); }
            if (swimming)
            {
                airborne = false; verticalSpeed = 0; airVelocity = Vector3.zero;
                Vector3 movement=forward;
                // With right mouse, forward swimming follows camera pitch, so looking down dives.
                if(i.rightMouse&&Mathf.Abs(move.y)>.001f) movement=Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0f)*Vector3.forward*move.y+hero.right*move.x;
                if(Mathf.Abs(i.vertical)>.001f) movement.y=i.vertical;
                movement=Vector3.ClampMagnitude(movement,1);
                // Dive mode starts when descending faster than 0.08 or below waterLevel - 1.4, and
                // ends at waterLevel - 1.02 or higher when not descending.
                if(movement.y<-.08f || hero.position.y<waterLevel-1.4f) freeSwim=true;
                if(freeSwim&&hero.position.y>=waterLevel-1.02f&&movement.y>=0) freeSwim=false;
                // Steers toward waterLevel - 1 at four times the error: 0.1 below gives 0.4
                // upward, clamped to 1.
                if(!freeSwim) movement.y=Mathf.Clamp((waterLevel-1f-hero.position.y)*4,-1,1);
                if (dead) movement=Vector3.zero;
                body.Move(movement * swimSpeed * Time.deltaTime);
                // Keeps the hero no higher than waterLevel - 1 while swimming.
                if (hero.position.y>waterLevel-1f) { body.Move(Vector3.down*(hero.position.y-(waterLevel-1f))); freeSwim=false; }
                if (!dead) SetState(movement.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // Tilts the model nose-down when descending: moving 0.5 down and 0.5 across gives
                // 45 degrees, clamped to 60 and eased at rate 6.
                float target=freeSwim&&Mathf.Abs(move.y)>.05f?-Mathf.Atan2(movement.y,Mathf.Max(.1f,Vector3.ProjectOnPlane(movement,Vector3.up).magnitude))*Mathf.Rad2Deg:0;
                swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(target,-60,60),1-Mathf.Exp(-6*Time.deltaTime));
                if(lastSwimPose!=state){lastSwimPose=state;poseAge=0;}poseAge+=Time.deltaTime;
                // Shifts each active model along the hero's up axis toward placing its head about
                // 1.18 above the hero, at 2 units per second.
                foreach(var subject in subjects) if(subject.gameObject.activeSelf){subject.transform.localRotation=Quaternion.Euler(swimPitch,0,0);var head=Head(subject);if(head&&!dead&&poseAge<.7f){float need=1.18f-subject.transform.InverseTransformPoint(head.position).y;subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.up*need,2*Time.deltaTime);}}
            }
            else
            {
                freeSwim=false;swimPitch=0;
                // Out of water, models are untilted at once and slide back to the hero's origin at
                // 4 units per second.
                foreach(var subject in subjects){subject.transform.localRotation=Quaternion.identity;subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.zero,4*Time.deltaTime);}
                bool grounded = body.isGrounded;
                if (grounded && verticalSpeed <= 0)
                {
                    // Holding -2 while grounded keeps the controller pressed to the ground;
                    // touching down after air opens a 0.12 second Land window.
                    verticalSpeed = -2;
                    if (airborne) { airborne = false; landUntil = Time.time + .12f; }
                }
                if (i.jump && grounded && !dead && !waterLeap)
                { verticalSpeed = jumpSpeed; airborne = true; airVelocity = forward * speed; landUntil = 0; }
                // Walking off an edge turns airborne only once falling faster than 2.1, freezing
                // horizontal speed at that moment.
                if (!grounded && !airborne && verticalSpeed < -2.1f) { airborne = true; airVelocity = forward * speed; }
                var motion = airborne ? airVelocity : forward * speed;
                if (dead) motion = Vector3.zero;
                float previousSpeed = verticalSpeed;
                verticalSpeed -= gravity * Time.deltaTime;
                // Moves by the average of old and new vertical speed: a 7.95 jump at 60 fps rises
                // about 0.130 on its first frame.
                var flags = body.Move((motion + Vector3.up * ((previousSpeed + verticalSpeed) * 0.5f)) * Time.deltaTime);
                // Hitting a ceiling cancels upward speed.
                if ((flags & CollisionFlags.CollidedAbove) != 0 && verticalSpeed > 0) verticalSpeed = 0;
                // Land shows only while standing still; walking or backing up gives Walk, other
                // movement Run.
                if (!dead) SetState(airborne ? verticalSpeed > 0 ? "Jump" : "Fall"
                    : Time.time < landUntil && forward.sqrMagnitude < .001f ? "Land"
                    : forward.sqrMagnitude > .001f ? (i.walk || move.y < 0 ? "Walk" : "Run") : "Idle");
            }
            // Falling below -30 on land returns the hero to spawn.
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }
        /// <summary>
        /// Uses the humanoid head bone when the rig is human, otherwise searches for a transform
        /// named bone_Head.
        /// </summary>
        public Transform Head(NewVikingSubject s)
            => s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform, "bone_Head");
        void LateUpdate()
        {
            if (!Ready) return;
            // While a vehicle is active the hero is never submerged, but breath still ticks.
            if (vehicles && vehicles.Active) { submerged = false; breath.Tick(false, Time.deltaTime); return; }
            var head = Head(subjects[third ? 2 : 1]);
            // Without a head bone the head is assumed 1.18 above the hero.
            float headY = head ? head.position.y : hero.position.y + 1.18f;
            // Hysteresis: going under needs the head below waterLevel - 0.12, and staying under
            // lasts until it rises above waterLevel + 0.06.
            submerged = (swimming || waterLeap) && (submerged ? headY < waterLevel + .06f : headY < waterLevel - .12f);
            breath.Tick(submerged, Time.deltaTime);
        }
        /// <summary>
        /// Returns the first active transform with the given name, the root included, or null if
        /// none matches.
        /// </summary>
        static Transform FindBone(Transform root, string name)
        { foreach (var t in root.GetComponentsInChildren<Transform>()) if (t.name == name) return t; return null; }
    }
}
