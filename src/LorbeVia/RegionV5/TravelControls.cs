/*
 * Runs travel mode for the hero: it waits for the region world, takes over the player by hiding
 * its renderers, mobs, arena HUD and canvases, and parents three character models under it. It
 * also adds a TravelCamera and the breath, environment and god-mode helpers, and initializes
 * vehicles and the HUD if present. Each Update reads keys and the camera's mouse state into an
 * InputFrame, rotates the hero, and lets vehicles consume the frame first. Otherwise it swims or
 * walks and jumps through the CharacterController with its own gravity, setting an animation state
 * on the active models. LateUpdate decides whether the head is underwater and feeds that to
 * breath. Ready gates both updates.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV5 {
/// <summary>
/// Runs after TravelCamera at order 140, so the RightHeld and BothHeld values read in Update come
/// from this frame's Consume.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class TravelControls : MonoBehaviour {
    /// <summary>
    /// The axes come from key pairs and are -1, 0 or 1. With right mouse held, turn becomes
    /// sideways movement, and with both buttons held the hero moves forward.
    /// </summary>
    [System.Serializable] public struct InputFrame {
        public float forward, turn, strafe, vertical;
        public bool rightMouse, bothMouse, jump, walk;
    }
    public RegionWorld world;
    public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
    public NewVikingSubject[] subjects;
    public TravelCamera cameraControl;
    public TravelHud hud;
    public bool third, dead, swimming, walking, armor=true, belt=true, weapon=true;
    public string state="Idle";
    /// <summary>
    /// waterLevel is the world height of the water surface; the swim and leap thresholds are
    /// measured below it.
    /// </summary>
    public float walkSpeed=1.6f, runSpeed=4.2f, swimSpeed=2.2f, jumpSpeed=7.95f, gravity=19.3f, waterLevel, verticalSpeed;
    public float surfaceJumpSpeed=7.95f;
    /// <summary>
    /// surfaceJumpArmed requires the up and jump inputs to be let go before another leap out of the
    /// water.
    /// </summary>
    private bool waterLeap, surfaceJumpArmed=true;
    public TravelBreath breath;
    public TravelEnvironment underwaterView;
    public TravelVehicles vehicles;
    public bool submerged;
    public float swimPitch;
    private bool freeSwim;
    private float poseAge;
    private string lastSwimPose;
    /// <summary>
    /// suppressJumpUntilRelease drops jump and upward input until both have been released.
    /// </summary>
    public bool testInput, suppressJumpUntilRelease;
    public InputFrame injected;
    private CharacterController body;
    private Transform hero;
    private Canvas[] legacy;
    private Vector3 spawn;
    private Vector3 airVelocity;
    private bool airborne;
    private float landUntil;
    private bool oldBackground;
    /// <summary>
    /// Keeps the game running when unfocused, and restores the previous setting when destroyed.
    /// </summary>
    private void Awake() { oldBackground = Application.runInBackground; Application.runInBackground = true; }
    private void OnDestroy() => Application.runInBackground = oldBackground;
    public bool Ready { get; private set; }
    public bool WaterLeap => waterLeap;
    public Transform Hero => hero;
    public bool Grounded => body && body.isGrounded;
    /// <summary>
    /// Yields one frame at a time until the world is ready, then does the takeover in order,
    /// setting Ready only after the camera, breath, environment, vehicles and HUD are initialized.
    /// </summary>
    private System.Collections.IEnumerator Start() {
        while (!world.Ready) yield return null;
        hero = world.player.transform; body = hero.GetComponent<CharacterController>(); spawn = hero.position;
        world.player.enabled = false; world.player.ClearTarget();
        foreach (var renderer in hero.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        if (world.player.animator) world.player.animator.enabled = false;
        foreach (var mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            mob.gameObject.SetActive(false);
        var arena = hero.GetComponent<ArenaHud>(); if (arena) arena.enabled = false;
        legacy = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var canvas in legacy) canvas.enabled = false;
        // A capsule centre of 0.93 with height 1.84 puts its bottom 0.01 above the hero's pivot.
        body.height = 1.84f; body.center = new Vector3(0, 0.93f, 0); body.radius = 0.28f;
        body.stepOffset = 0.32f; body.slopeLimit = 48f;
        subjects = new[] { Instantiate(classicPrefab), Instantiate(nordicPrefab), Instantiate(thirdPrefab) };
        for (int i = 0; i < subjects.Length; i++) {
            subjects[i].transform.SetParent(hero, false);
            foreach (var transform in subjects[i].GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = i == 0 ? 30 : 29;
        }
        SelectThird(false); Equipment();
        var old = world.player.cameraTransform.GetComponent<ExplorerCamera>();
        cameraControl = old.gameObject.AddComponent<TravelCamera>();
        cameraControl.Initialize(hero, world, old); world.SetSplit(false);
        if (arena) arena.enabled = false;
        foreach (var canvas in legacy) canvas.enabled = false;
        breath = gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
        underwaterView = gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
        vehicles = GetComponent<TravelVehicles>();
        if (vehicles) vehicles.Initialize(this);
        if (hud) hud.Initialize(this);
        Ready = true;
        if (vehicles) vehicles.RestoreSavedBoat();
        gameObject.AddComponent<RegionGodMode>().Initialize(this);
        Debug.Log("TRAVEL_CONTROLS_READY");
    }
    public void SelectThird(bool value) {
        third = value;
        // While a vehicle is active only the flag is stored, and the models are left as they are.
        if (subjects == null || vehicles && vehicles.Active) return;
        subjects[0].gameObject.SetActive(false);
        subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
        // Once Ready, the newly shown model jumps straight to the current state with no blend.
        if (Ready) subjects[value ? 2 : 1].SetState(state, 0f, true);
    }
    public void Equipment() { if (subjects == null) return;
        // Weapons are hidden while swimming, and this runs again whenever swimming changes.
        foreach (var s in subjects) { s.SetEquipment(armor, false, weapon && !swimming); var e=s.GetComponent<NewVikingEquipment>(); e.beltEquipped=belt; e.Apply(); }
        if (vehicles) vehicles.RefreshEquipment();
    }
    public void SetSplit(bool split) {
        world.SetSplit(split);
        foreach (var canvas in legacy) if (canvas) canvas.enabled = false;
        if (hud) hud.Show();
    }
    public void Teleport(Vector3 p) {
        // The controller is disabled around the move so it does not keep its old position, and
        // SyncTransforms pushes the new one to physics. Starting more than 1.3 below the surface
        // begins free swimming.
        body.enabled = false; hero.position = p; body.enabled = true; verticalSpeed = 0f; airborne = false;
        airVelocity = Vector3.zero;
        waterLeap = false; surfaceJumpArmed = true;
        dead = false; landUntil = 0f;
        freeSwim = p.y < waterLevel - 1.3f; poseAge = 0;
        Physics.SyncTransforms();
    }
    /// <summary>
    /// A release frame unlocks the cursor and drops any camera orbit on death.
    /// </summary>
    public void Die() { if (vehicles) vehicles.ExitForDeathOrRevive(); dead=true; SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame{release=true}); }
    public void Revive() {
        if (vehicles) vehicles.ExitForDeathOrRevive();
        Teleport(spawn);
        var p = world.player;
        // Restores health to maximum and keeps mana and level.
        p.ApplyServerVitals(p.MaxHealth, p.Mana, p.Level, p.MaxHealth);
        breath.ResetAir(); SetState("Idle");
    }
    /// <summary>
    /// Only a change of state is applied, blended over 0.15 seconds into each active model.
    /// </summary>
    private void SetState(string s) { if (state==s) return; state=s; foreach (var x in subjects) if (x.gameObject.activeSelf) x.SetState(s,.15f,false); }
    /// <summary>
    /// For example, strafe 1 with forward 1 gives (1, 1), which is clamped to about (0.707, 0.707).
    /// </summary>
    public static Vector2 Movement(InputFrame i) {
        return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0f), i.bothMouse ? 1 : i.forward), 1f);
    }
    private void Update() {
        if (!Ready) return;
        if (!dead) {
            var p = world.player;
            // Mana regenerates at 6 per second, up to 100.
            p.ApplyServerVitals(p.Health, Mathf.Min(100f, p.Mana + 6 * Time.deltaTime), p.Level, p.MaxHealth);
        }
        var arena = hero.GetComponent<ArenaHud>(); if (arena) arena.enabled = false;
        foreach (var canvas in legacy) if (canvas) canvas.enabled = false;
        if (!TravelHud.Typing) {
            if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
            if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
        }
        // While typing, the frame is all zeros, so the hero stands still.
        var input = testInput ? injected : TravelHud.Typing ? default(InputFrame) : new InputFrame {
            forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0), turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
            strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0), vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
            rightMouse=cameraControl.RightHeld, bothMouse=cameraControl.BothHeld, jump=Input.GetKeyDown(KeyCode.Space), walk=walking
        };
        if (suppressJumpUntilRelease) {
            if (!input.jump && input.vertical <= 0f) suppressJumpUntilRelease = false;
            // Suppression ends on the first frame with neither input, and that frame's jump is
            // still dropped.
            input.jump = false; input.vertical = Mathf.Min(0f, input.vertical);
        }
        if (!dead) {
            // Right mouse aligns the hero with the camera's yaw; otherwise A and D turn it at 180
            // degrees per second.
            if (input.rightMouse) hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
            else hero.Rotate(0, input.turn * 180 * Time.deltaTime, 0);
        }
        // When Tick returns true the vehicle has used the frame, so the rest of Update is skipped,
        // including the fall respawn.
        if (vehicles && vehicles.Tick(input, Time.deltaTime)) return;
        if (vehicles) vehicles.Approach(ref input, Time.deltaTime);
        var motion=Movement(input); var forward=hero.forward*motion.y+hero.right*motion.x;
        var speed = input.walk ? walkSpeed : runSpeed; if (motion.y < 0) speed *= .55f;
        if (dead) { forward=Vector3.zero; input.jump=false; }
        // The ray starts above both the hero and the surface and looks for ground on layer 29.
        // Swimming needs that ground more than 1.35 below the water level and the hero at least
        // 0.05 under it.
        bool water=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out var surface,1000,1 << 29,QueryTriggerInteraction.Ignore);
        bool dry = MineInteriorRegion.IsDry(hero.position + Vector3.up * 0.6f);
        bool canSwim = !dry && water && surface.point.y < waterLevel - 1.35f && hero.position.y < waterLevel - .05f;
        if (dry) waterLeap = false;
        if (input.vertical <= .01f && !input.jump) surfaceJumpArmed = true;
        // A leap ends once the hero is falling and is either grounded or back 1 below the surface.
        if (waterLeap && verticalSpeed <= 0f && (body.isGrounded || hero.position.y <= waterLevel - 1f)) waterLeap = false;
        // Up or jump within 1.08 of the surface launches the hero out of the water at
        // surfaceJumpSpeed, carrying swim-speed momentum forward.
        if (canSwim && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLevel - 1.08f && (input.vertical > .01f || input.jump)) {
            waterLeap = true; surfaceJumpArmed = false; verticalSpeed = surfaceJumpSpeed; airborne = true; landUntil = 0;
            airVelocity = forward * swimSpeed;
        }
        bool nextSwimming = canSwim && !waterLeap;
        if (nextSwimming != swimming) {
            swimming=nextSwimming; poseAge=0; lastSwimPose=""; freeSwim = swimming && hero.position.y < waterLevel - 1.4f; Equipment();
        }
        if (swimming){
            airborne=false; verticalSpeed=0; airVelocity=Vector3.zero;
            var move=forward;
            // With right mouse held, moving forward follows the camera's pitch, so the hero can
            // dive where it looks.
            if (input.rightMouse && Mathf.Abs(motion.y)>.001f) move=Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0)*Vector3.forward*motion.y+hero.right*motion.x;
            if (Mathf.Abs(input.vertical)>.001f) move.y = input.vertical;
            move=Vector3.ClampMagnitude(move,1);
            // Moving down or going deeper than 1.4 starts free swimming. Rising to within 1.02 of
            // the surface without moving down returns to surface swimming.
            if (move.y<-.08f || hero.position.y < waterLevel - 1.4f) freeSwim = true;
            if(freeSwim && hero.position.y >= waterLevel - 1.02f && move.y >= 0) freeSwim=false;
            // At the surface the hero is steered toward 1 below the water level. For example, 0.2
            // deeper than that gives an upward speed of 0.8.
            if (!freeSwim) move.y=Mathf.Clamp((waterLevel-1-hero.position.y)*4,-1,1);
            if(dead) move=Vector3.zero;
            body.Move(move*swimSpeed*Time.deltaTime);
            // While swimming the hero is never allowed above 1 below the water level.
            if(hero.position.y>waterLevel-1){body.Move(Vector3.down*(hero.position.y-(waterLevel-1)));freeSwim=false;}
            if(!dead) SetState(move.sqrMagnitude>.01f?"Swim":"SwimIdle");
            // Tilts the model by the dive angle. A move of -0.5 down over 0.5 across gives 45
            // degrees, clamped to 60 and eased at rate 6.
            float targetPitch = freeSwim && Mathf.Abs(motion.y)>.05f ? -Mathf.Atan2(move.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(move, Vector3.up).magnitude)) * Mathf.Rad2Deg : 0;
            swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(targetPitch,-60,60),1-Mathf.Exp(-6f*Time.deltaTime));
            if (lastSwimPose != state) { lastSwimPose=state; poseAge=0; }
            poseAge+=Time.deltaTime;
            foreach (var s in subjects) if (s.gameObject.activeSelf) {
                s.transform.localRotation=Quaternion.Euler(swimPitch,0,0);
                var head = Head(s);
                // For 0.7 seconds after each swim pose change, the model slides vertically at up
                // to 2 per second toward an offset built from the head's distance from 1.18.
                if (head && !dead && poseAge < .7f) {
                    float error = 1.18f - s.transform.InverseTransformPoint(head.position).y;
                    s.transform.localPosition = Vector3.MoveTowards(s.transform.localPosition,
                        Vector3.up*error, 2f*Time.deltaTime);
                }
            }
        }
        else { freeSwim = false; swimPitch=0;
            // On land the models lose their tilt and slide back to zero offset at 4 per second.
            foreach(var s in subjects){s.transform.localRotation=Quaternion.identity;s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.zero,4*Time.deltaTime);}
            {
            // A grounded hero is held at -2 vertical speed to keep the controller on the ground.
            // Landing from the air shows Land for 0.12 seconds.
            bool grounded=body.isGrounded; if(grounded && verticalSpeed<=0){verticalSpeed=-2f; if(airborne){airborne=false;landUntil=Time.time+.12f;}}
            if(input.jump&&grounded&&!dead&&!waterLeap){verticalSpeed=jumpSpeed;airborne=true;airVelocity=forward*speed;landUntil=0;}
            // Walking off a ledge becomes airborne once falling faster than 2.1, keeping the
            // current horizontal velocity.
            if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=forward*speed;}
            var horizontal = airborne ? airVelocity : forward * speed; if(dead) horizontal=Vector3.zero;
            // Uses the average of the old and new vertical speed for this frame's displacement.
            float old=verticalSpeed; verticalSpeed-=gravity*Time.deltaTime;
            var flags=body.Move((horizontal+Vector3.up*(old+verticalSpeed)*.5f)*Time.deltaTime);
            if((flags & CollisionFlags.Above)!=0 && verticalSpeed>0) verticalSpeed=0;
            if(!dead) SetState(airborne ? (verticalSpeed>0?"Jump":"Fall") : (Time.time<landUntil&&forward.sqrMagnitude<.001f?"Land":forward.sqrMagnitude>.001f?(input.walk||motion.y<0?"Walk":"Run"):"Idle"));
        } }
        // Falling below -30 on land teleports the hero back to spawn.
        if (hero.position.y<-30 && !swimming) Teleport(spawn);
    }
    /// <summary>
    /// Humanoid rigs use the head bone, and others search for a child named bone_Head.
    /// </summary>
    public Transform Head(NewVikingSubject s) {
        return s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform,"bone_Head");
    }
    private void LateUpdate() { if(!Ready)return;
        if (vehicles && vehicles.Active) { submerged=false;breath.Tick(false,Time.deltaTime);return; }
        // If the active model has no head, the hero's height plus 1.18 is used instead.
        var head=Head(subjects[third?2:1]);float y=head?head.position.y:hero.position.y+1.18f;
        // Submersion starts when the head is 0.12 under the surface and lasts until it is 0.06
        // above it.
        submerged = (swimming || waterLeap) && (submerged ? y < waterLevel + .06f : y < waterLevel - .12f);
        breath.Tick(submerged,Time.deltaTime);
    }
    /// <summary>
    /// Searches only active children and returns the first with that exact name, or null.
    /// </summary>
    private static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}
}
}
