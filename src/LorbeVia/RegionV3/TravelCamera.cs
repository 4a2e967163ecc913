/*
 * Drives the region's travel mode. A follow camera orbits the hero, and a character controller
 * walks, jumps, swims and leaps out of deep water. TravelControls.Start waits for the world, then
 * takes over the existing player. It hides that player's models and UI, spawns three rider models
 * under the hero and adds TravelCamera next to the old ExplorerCamera. Each frame TravelCamera
 * turns mouse input into capture flags. TravelControls then reads those flags into its own input
 * frame for movement. In LateUpdate the camera is placed, and the controls decide whether the head
 * is underwater and tick breath. Both classes accept injected input frames when testInput is set.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3 {
    /// <summary>
    /// Order 140 runs this Update before TravelControls (150), so the RightHeld and BothHeld flags
    /// it reads come from the same frame.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour {
        public Transform target; public RegionWorld world; public float yaw;
        public float pitch=18f; public float distance=5.5f; public float sensitivity=1.8f;
        public float focusHeight=1.35f; public KeyCode birdsEyeKey=KeyCode.V;
        /// <summary>
        /// savedView packs yaw, pitch and distance into x, y and z, so they can be restored when
        /// bird's-eye ends.
        /// </summary>
        public bool BirdsEye { get; private set; } Vector3 savedView;
        /// <summary>
        /// transition counts down from .45 seconds, and fromPitch and fromDistance are the values
        /// LateUpdate blends away from.
        /// </summary>
        float transition; float fromPitch; float fromDistance;
        public bool RightHeld{ get; private set; } public bool BothHeld{ get; private set; }
        public bool LeftOrbit{ get; private set; } public bool Captured => RightHeld || LeftOrbit;
        /// <summary>
        /// boatClick marks a right press that began on a boat, and boatDrag sums mouse motion since
        /// then. leftValid and rightValid mark presses that started off the HUD, and press is where
        /// the left press began.
        /// </summary>
        bool boatClick; float boatDrag; bool leftValid, rightValid; Vector3 press;
        Vector3 focus, lastTarget; bool initialized;
        public bool testInput; public PointerFrame injected;
        public struct PointerFrame { public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release; public Vector3 position; public float dx, dy, scroll; }
        /// <summary>
        /// Takes the yaw from the old camera and disables it, then snaps focus to head height so
        /// the first LateUpdate does not ease in from a stale point.
        /// </summary>
        public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old) {
            target=hero; world=w; yaw=old.yaw; pitch=18f; distance=5.5f; old.enabled=false;
            focus=hero.position+Vector3.up*1.35f; lastTarget=hero.position; initialized=true; Release();
        }
        /// <summary>
        /// Clears every button and orbit flag and frees the cursor, so nothing stays captured
        /// across toggles, deaths or focus loss.
        /// </summary>
        void Release() { leftValid=rightValid=LeftOrbit=boatClick=RightHeld=BothHeld=false; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
        // Restore the OS pointer the moment focus leaves the game window or the
        // app is backgrounded while cursor-locked.
        void OnDisable() { Release(); }
        void OnApplicationFocus(bool active) { if (!active) Release(); }
        void Update() {
            if (!initialized) return;
            if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
            // Typing in the HUD or pressing Escape becomes a release frame, and a pointer over the
            // HUD is marked blocked.
            Consume(testInput?injected:new PointerFrame{leftDown=Input.GetMouseButtonDown(0),rightDown=Input.GetMouseButtonDown(1),leftHeld=Input.GetMouseButton(0),rightHeld=Input.GetMouseButton(1),blocked=TravelHud.PointerBlocked(),release=TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),position=Input.mousePosition,dx=Input.GetAxisRaw("Mouse X"),dy=Input.GetAxisRaw("Mouse Y"),scroll=Input.mouseScrollDelta.y});
        }
        public void Consume(PointerFrame i) {
            // A release frame returns early, so that frame neither orbits nor zooms.
            if (i.release) { Release(); return; }
            var veh = FindAnyObjectByType<TravelVehicles>();
            if (i.rightDown && !i.blocked && veh && veh.PointAtBoat(i.position,out _)) { boatClick=true; boatDrag=0; }
            if (boatClick) {
                // Drag is counted only after the press frame. With threshold 1.8, small jitter
                // still counts as a click.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx)+Mathf.Abs(i.dy);
                // Too much drag or a left button cancels the boarding click, and the right button
                // then falls through to normal orbiting. Releasing right with little drag boards
                // the boat and clears rightValid, so the release causes no orbit.
                if (boatDrag>1.8f || i.leftHeld) boatClick=false;
                else if (!i.rightHeld) { boatClick=false; rightValid=false; veh.RequestBoarding(); }
            }
            // A left press on the HUD is never valid, and each new press restarts the orbit
            // decision.
            if (i.leftDown) { leftValid=!i.blocked; press=i.position; LeftOrbit=false; }
            if (i.rightDown) rightValid=!i.blocked;
            if (!i.leftHeld) { leftValid=false; LeftOrbit=false; }
            if (!i.rightHeld) rightValid=false;
            // RightHeld stays false while a boat click is pending. BothHeld needs both presses to
            // have started off the HUD.
            RightHeld=rightValid && i.rightHeld && !boatClick; BothHeld=RightHeld && leftValid && i.leftHeld;
            // A left drag becomes an orbit only after moving more than 6 pixels, because 36 is 6
            // squared.
            if (leftValid && i.leftHeld && (i.position-press).sqrMagnitude>36f) LeftOrbit=true;
            // dy is negated, so moving the mouse up lowers the pitch.
            if (Captured) { Cursor.lockState=CursorLockMode.Locked; Cursor.visible=false; Orbit(i.dx*sensitivity,-i.dy*sensitivity); }
            else { Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
            // The zoom step grows with distance: at 5.5 one scroll notch moves .45+.66=1.11.
            // Normal range is 1.6 to 24, and bird's-eye is 45 to 160.
            if (!i.blocked) distance=Mathf.Clamp(distance-i.scroll*(.45f+distance*.12f),BirdsEye?45f:1.6f,BirdsEye?160:24);
        }
        /// <summary>
        /// The current pitch and distance become the start of a fresh .45 second blend. Entering
        /// saves the view and jumps to pitch 70 and distance 95, while leaving restores it. Yaw is
        /// set directly and is not blended.
        /// </summary>
        public void ToggleBirdsEye() {
            fromPitch=pitch; fromDistance=distance; transition=.45f; Release();
            if (!BirdsEye) { savedView=new Vector3(yaw,pitch,distance); BirdsEye=true; pitch=70; distance=95; }
            else { BirdsEye=false; yaw=savedView.x; pitch=savedView.y; distance=savedView.z; }
        }
        /// <summary>
        /// Pitch limits are -65 to 80 normally and 50 to 85 in bird's-eye.
        /// </summary>
        public void Orbit(float horizontal,float vertical) { yaw+=horizontal; pitch=Mathf.Clamp(pitch+vertical,BirdsEye?50:-65,BirdsEye?85:80); }
        void LateUpdate() {
            if (!initialized) return;
            // Only horizontal motion of the target counts, so falling or bobbing does not trigger
            // auto-follow.
            float targetMove=Vector3.ProjectOnPlane(target.position-lastTarget,Vector3.up).magnitude;
            lastTarget=target.position;
            // When not captured and the hero moves, yaw eases toward the hero's heading. The
            // factor 1-exp(-2.6dt) is about .042 per frame at 60 fps and does not depend on frame
            // rate.
            if (!testInput && !Captured && targetMove>.002f) yaw=Mathf.LerpAngle(yaw,target.eulerAngles.y,1f-Mathf.Exp(-2.6f*Time.deltaTime));
            // Focus follows much faster (rate 14), so the camera trails the hero only slightly.
            focus=Vector3.Lerp(focus,target.position+Vector3.up*focusHeight,1f-Mathf.Exp(-14f*Time.deltaTime));
            transition=Mathf.Max(0,transition-Time.deltaTime);
            // k rises from 0 to 1 as transition falls from .45 to 0. With .225 left, k =
            // SmoothStep(.5) = .5. Once transition is 0, k is 1 and the current values equal pitch
            // and distance.
            float k=Mathf.SmoothStep(0,1,1f-transition/.45f);
            float currentPitch=Mathf.Lerp(fromPitch,pitch,k);
            float currentDistance=Mathf.Lerp(fromDistance,distance,k);
            var rotation=Quaternion.Euler(currentPitch,yaw,0);
            Vector3 direction=rotation*Vector3.back;
            float safe=currentDistance;
            // A sphere cast of radius .18 against layer 29 pulls the camera in front of blocking
            // geometry, .12 short of the hit and never nearer than .25.
            if (Physics.SphereCast(focus,.18f,direction,out var hit,currentDistance,1<<29,QueryTriggerInteraction.Ignore)) safe=Mathf.Max(.25f,hit.distance-.12f);
            transform.SetPositionAndRotation(focus+direction*safe,rotation);
            // Layer 30 is removed from this camera. The reference camera draws layer 30 instead of
            // layer 29, copying this camera's pose and field of view.
            var cam=GetComponent<Camera>(); cam.cullingMask&=~(1<<30);
            if(world.referenceCamera){ world.referenceCamera.cullingMask=(cam.cullingMask&~(1<<29))|(1<<30); world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation);world.referenceCamera.fieldOfView=cam.fieldOfView;}
            // Mirrors the view into the disabled ExplorerCamera on the same object.
            var old=GetComponent<ExplorerCamera>(); old.yaw=yaw;old.pitch=pitch;old.distance=distance;
        }
    }

    /// <summary>
    /// Order 150 runs after TravelCamera, so the camera's button flags are current.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour {
        public RegionWorld world; public NewVikingSubject classicPrefab,nordicPrefab,thirdPrefab;
        public NewVikingSubject[] subjects; public TravelCamera cameraControl; public TravelHud hud;
        /// <summary>
        /// state is the animation state name last sent to the models, and SetState compares against
        /// it.
        /// </summary>
        public bool armor=true,belt=true,weapon=true,third; public string state="Idle";
        public bool dead; public bool swimming,walking;
        public float waterLevel; public float walkSpeed=1.6f,runSpeed=4.2f,swimSpeed=2.2f,jumpSpeed=7.95f,gravity=19.3f,verticalSpeed;
        /// <summary>
        /// surfaceJumpArmed forces up or jump to be released between two water leaps.
        /// </summary>
        public float surfaceJumpSpeed=7.95f; bool surfaceJumpArmed=true;
        bool waterLeap; public bool WaterLeap=>waterLeap;
        public TravelBreath breath; public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        /// <summary>
        /// freeSwim means diving below the surface hold. poseAge and lastSwimPose time the current
        /// swim state for head correction.
        /// </summary>
        public bool submerged; public float swimPitch; bool freeSwim; float poseAge; string lastSwimPose;
        /// <summary>
        /// suppressJumpUntilRelease blocks jump and upward input until both are released.
        /// </summary>
        public bool testInput; public bool suppressJumpUntilRelease; public InputFrame injected;
        CharacterController body; Transform hero; Canvas[] legacy;
        /// <summary>
        /// spawn is the respawn point. airVelocity is the horizontal velocity fixed at takeoff, and
        /// landUntil ends the short Land pose.
        /// </summary>
        Vector3 spawn; Vector3 airVelocity; bool airborne; float landUntil; bool oldBackground;
        public bool Ready{get;private set;}
        [System.Serializable] public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse,bothMouse,jump,walk; }
        void Awake()
        {
            // A region must keep its particles, water and lighting while the editor or
            // player window is behind another window; Unity's default pauses the game.
            oldBackground=Application.runInBackground;
            Application.runInBackground=true;
        }
        void OnDestroy(){Application.runInBackground=oldBackground;}
        public Transform Hero=>hero;
        public bool Grounded=>body && body.isGrounded;
        /// <summary>
        /// Waits for the world, then disables the player's own controller, models, animator, mobs,
        /// arena HUD and canvases before installing travel components.
        /// </summary>
        System.Collections.IEnumerator Start() {
            while(!world.Ready) yield return null;
            hero=world.player.transform; body=hero.GetComponent<CharacterController>(); spawn=hero.position;
            world.player.enabled=false; world.player.ClearTarget();
            foreach(var r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled=false;
            if(world.player.animator) world.player.animator.enabled=false;
            foreach(var mob in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None)) mob.gameObject.SetActive(false);
            var arena=hero.GetComponent<ArenaHud>(); if(arena) arena.enabled=false;
            legacy=FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);
            foreach(var c in legacy) c.enabled=false;
            body.height=1.84f; body.center=new Vector3(0,.93f,0); body.radius=.28f;
            body.stepOffset=.32f; body.slopeLimit=48f;
            // Index order matters: 0 classic, 1 nordic, 2 third. Model 0 goes on layer 30 and the
            // others on layer 29.
            subjects=new[]{Instantiate(classicPrefab),Instantiate(nordicPrefab),Instantiate(thirdPrefab)};
            for(int i=0;i<subjects.Length;i++){subjects[i].transform.SetParent(hero,false);foreach(var t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer=i==0?30:29;}
            // Called before Ready, so no state is pushed to the models yet.
            SelectThird(false); Equipment();
            // TravelCamera is added to the ExplorerCamera's object, and its LateUpdate relies on
            // finding ExplorerCamera there.
            var old=world.player.cameraTransform.GetComponent<ExplorerCamera>(); cameraControl=old.gameObject.AddComponent<TravelCamera>(); cameraControl.Initialize(hero,world,old);
            world.SetSplit(false);
            if(arena) arena.enabled=false; foreach(var c in legacy) c.enabled=false;
            breath=gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
            underwaterView=gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
            vehicles=GetComponent<TravelVehicles>(); if(vehicles) vehicles.Initialize(this);
            // Ready is set before the saved boat is restored.
            if(hud) hud.Initialize(this); Ready=true; if(vehicles) vehicles.RestoreSavedBoat();
            gameObject.AddComponent<RegionGodMode>().Initialize(this);
            Debug.Log("TRAVEL_CONTROLS_READY");
        }
        public void SelectThird(bool value){
            // The flag is always stored, but the model swap is skipped before spawn or while a
            // vehicle is active. Model 0 is never shown here.
            third=value; if(subjects==null || (vehicles && vehicles.Active)) return;
            subjects[0].gameObject.SetActive(false); subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
            // The new model snaps to the current state with no crossfade.
            if(Ready)subjects[value?2:1].SetState(state,0,true);}
        public void Equipment() {
            if(subjects==null)return;
            // The weapon is hidden while swimming.
            foreach(var s in subjects){s.SetEquipment(armor,false,weapon && !swimming);var e=s.GetComponent<NewVikingEquipment>();e.beltEquipped=belt;e.Apply();}
            if(vehicles)vehicles.RefreshEquipment();}
        public void SetSplit(bool split) { world.SetSplit(split); foreach(var c in legacy) if(c) c.enabled=false; if(hud)hud.Show(); }
        /// <summary>
        /// The CharacterController is disabled so the position write is not overridden. All motion
        /// state is cleared, and freeSwim starts if the destination is more than 1.3 below water.
        /// SyncTransforms lets physics queries see the new spot at once.
        /// </summary>
        public void Teleport(Vector3 p){body.enabled=false;hero.position=p;body.enabled=true;verticalSpeed=0;airborne=false;airVelocity=Vector3.zero;waterLeap=false;surfaceJumpArmed=true;dead=false;landUntil=0;freeSwim=p.y<waterLevel-1.3f;poseAge=0;Physics.SyncTransforms();}
        /// <summary>
        /// A release frame frees the cursor and stops orbiting on death.
        /// </summary>
        public void Die(){if(vehicles)vehicles.ExitForDeathOrRevive();dead=true;SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame{release=true});}
        public void Revive(){if(vehicles)vehicles.ExitForDeathOrRevive();Teleport(spawn);var p=world.player;p.ApplyServerVitals(p.MaxHealth,p.Mana,p.Level,p.MaxHealth);breath.ResetAir();SetState("Idle");}
        void SetState(string s){if(state==s)return;state=s;foreach(var m in subjects)if(m.gameObject.activeSelf)m.SetState(s,.15f,false);}
        /// <summary>
        /// With right mouse held, A and D strafe instead of turn. Both buttons force forward 1, and
        /// clamping keeps diagonals at length 1, so (1,1) becomes about (.71,.71).
        /// </summary>
        public static Vector2 Movement(InputFrame i)=>Vector2.ClampMagnitude(new Vector2(i.strafe+(i.rightMouse?i.turn:0),i.bothMouse?1:i.forward),1);
        void Update() { if(!Ready) return;
            // While alive, mana regains 6 per second up to 100. The arena HUD and old canvases are
            // forced off every frame.
            if(!dead){var p=world.player;p.ApplyServerVitals(p.Health,Mathf.Min(100f,p.Mana+6*Time.deltaTime),p.Level,p.MaxHealth);} var arena=hero.GetComponent<ArenaHud>(); if(arena) arena.enabled=false; foreach(var c in legacy) if(c)c.enabled=false;
            if(!TravelHud.Typing){if(Input.GetKeyDown(KeyCode.F6))SelectThird(!third); if(Input.GetKeyDown(KeyCode.KeypadDivide))walking=!walking;}
            // Typing yields an all-zero frame, so the hero stands still.
            var i=testInput?injected:TravelHud.Typing?new InputFrame():new InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,jump=Input.GetKeyDown(KeyCode.Space),walk=walking};
            if(suppressJumpUntilRelease){if(!i.jump&&i.vertical<=0)suppressJumpUntilRelease=false;i.jump=false;i.vertical=Mathf.Min(0,i.vertical);}
            // With right mouse the hero faces the camera yaw. Otherwise A and D turn at 180
            // degrees per second.
            if(!dead){if(i.rightMouse)hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0);else hero.Rotate(0,i.turn*180*Time.deltaTime,0);}
            // A true result means a vehicle handled this frame, so on-foot movement is skipped.
            if(vehicles && vehicles.Tick(i,Time.deltaTime))return;
            if(vehicles)vehicles.Approach(ref i,Time.deltaTime);
            // Moving backward runs at .55 speed, so 4.2 becomes 2.31.
            var m=Movement(i);var move=hero.forward*m.y+hero.right*m.x;float speed=i.walk?walkSpeed:runSpeed;if(m.y<0)speed*=.55f;if(dead){move=Vector3.zero;i.jump=false;}
            // The ray starts at least .2 above the water and .9 above the hero, then casts down
            // onto layer 29.
            var up=new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z);
            bool overWater=Physics.Raycast(up,Vector3.down,out var wetHit,1000f,1<<29,QueryTriggerInteraction.Ignore);
            bool dryMine=MineInteriorRegion.IsDry(hero.position+Vector3.up*.6f);
            // Deep water means ground more than 1.35 below the surface with the hero below it.
            // With waterLevel 10, ground at 8.6 counts and the hero must be under 9.95.
            bool deepGround=!dryMine && overWater && wetHit.point.y<waterLevel-1.35f && hero.position.y<waterLevel-.05f;
            if(dryMine)waterLeap=false;
            if(i.vertical<=.01f&&!i.jump)surfaceJumpArmed=true;
            // A falling leap ends on landing or once sunk 1 below the surface.
            if(waterLeap&&verticalSpeed<=0){
                if(body.isGrounded || hero.position.y<=waterLevel-1f)waterLeap=false;
            }
            // A leap starts only near the surface. The swim hold sits at waterLevel-1, which
            // passes the -1.08 check.
            bool startLeap=deepGround && !waterLeap && !dead && surfaceJumpArmed && hero.position.y>=waterLevel-1.08f && (i.vertical>.01f || i.jump);
            if(startLeap){
                waterLeap=true;surfaceJumpArmed=false;verticalSpeed=surfaceJumpSpeed;airborne=true;landUntil=0;airVelocity=move*swimSpeed;
            }
            bool shouldSwim=deepGround && !waterLeap;
            // On entering or leaving swim, pose timing resets and freeSwim starts if deeper than
            // 1.4. Equipment re-runs so the weapon hides or shows.
            if(shouldSwim!=swimming){swimming=shouldSwim;poseAge=0;lastSwimPose="";freeSwim=swimming && hero.position.y<waterLevel-1.4f;Equipment();}
            if(swimming){
                airborne=false;verticalSpeed=0;airVelocity=Vector3.zero;var swimMove=move;
                // With right mouse, forward swimming follows the camera pitch.
                if(i.rightMouse&&Mathf.Abs(m.y)>.001f)swimMove=Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0)*Vector3.forward*m.y+hero.right*m.x;
                if(Mathf.Abs(i.vertical)>.001f)swimMove.y=i.vertical;
                swimMove=Vector3.ClampMagnitude(swimMove,1);
                if(swimMove.y<-.08f||hero.position.y<waterLevel-1.4f)freeSwim=true;
                // Return fully to the surface hold only after a true upward arrival,
                // not while descending through the same vertical band.
                if(freeSwim&&hero.position.y>=waterLevel-1.02f&&swimMove.y>=0)freeSwim=false;
                // The surface hold is a spring toward waterLevel-1 with gain 4, clamped to ±1. At
                // .1 below, it rises at .4.
                if(!freeSwim)swimMove.y=Mathf.Clamp((waterLevel-1-hero.position.y)*4,-1,1);
                if(dead)swimMove=Vector3.zero;
                // The hero is pushed back down so it never sits above waterLevel-1 while swimming.
                body.Move(swimMove*swimSpeed*Time.deltaTime); if(hero.position.y>waterLevel-1){body.Move(Vector3.down*(hero.position.y-(waterLevel-1)));freeSwim=false;}
                if(!dead)SetState(swimMove.sqrMagnitude>.01f?"Swim":"SwimIdle");
                // Pitch the body along the swim direction: moving down nose-down, moving up nose-up.
                float targetPitch=freeSwim&&Mathf.Abs(m.y)>.05f?-Mathf.Atan2(swimMove.y,Mathf.Max(.1f,Vector3.ProjectOnPlane(swimMove,Vector3.up).magnitude))*Mathf.Rad2Deg:0;
                // The .1 floor keeps straight-up swimming finite, giving atan2(1,.1) ≈ 84 degrees,
                // which is then clamped to 60.
                swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(targetPitch,-60,60),1-Mathf.Exp(-6*Time.deltaTime));
                if(lastSwimPose!=state) { lastSwimPose=state; poseAge=0; }
                poseAge+=Time.deltaTime;
                // Head correction only runs in the first .7 seconds of each swim state.
                foreach(var s in subjects) if(s.gameObject.activeSelf) {
                    s.transform.localRotation=Quaternion.Euler(swimPitch,0,0);
                    var bone=Head(s);
                    if(bone&&!dead&&poseAge<.7f) {
                        // Keep the head above the water as the pitched body rotates.
                        float target=1.18f-s.transform.InverseTransformPoint(bone.position).y;
                        s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.up*target,2*Time.deltaTime);
                    }
                }
            }
            else { freeSwim=false; swimPitch=0;
                // Out of the water, models unpitch at once and slide back to zero offset at 4
                // units per second.
                foreach(var s in subjects) { s.transform.localRotation=Quaternion.identity; s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.zero,4*Time.deltaTime); }
            // Grounded vertical speed is pinned at -2 to keep contact. Landing opens a .12 second
            // Land window.
            bool grounded=body.isGrounded; if(grounded && verticalSpeed<=0){verticalSpeed=-2;if(airborne){airborne=false;landUntil=Time.time+.12f;}}
            if(i.jump&&grounded&&!dead&&!waterLeap){verticalSpeed=jumpSpeed;airborne=true;airVelocity=move*speed;landUntil=0;}
            // Walking off a ledge turns airborne only once gravity has pulled the speed below the
            // grounded -2.
            if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=move*speed;}
            var flightMove=airborne?airVelocity:move*speed; if(dead)flightMove=Vector3.zero;
            float old=verticalSpeed;
            verticalSpeed-=gravity*Time.deltaTime;
            // Moving with the average of the old and new vertical speeds integrates gravity
            // evenly. Hitting a ceiling cancels upward speed.
            bool hitCeiling=((body.Move((flightMove+Vector3.up*((old+verticalSpeed)*.5f))*Time.deltaTime) & CollisionFlags.Above)!=0);if(hitCeiling && verticalSpeed>0)verticalSpeed=0;
            if(!dead)SetState(airborne?verticalSpeed>0?"Jump":"Fall":(Time.time<landUntil&&move.sqrMagnitude<.001f?"Land":move.sqrMagnitude>.001f?(i.walk||m.y<0?"Walk":"Run"):"Idle"));
            }
            // Falling below -30 while not swimming respawns the hero.
            if(hero.position.y<-30f&&!swimming)Teleport(spawn);
        }
        public Transform Head(NewVikingSubject s) {
            // Non-humanoid rigs are searched by bone name, and humanoids use the avatar's head
            // bone.
            if(!s.animator.isHuman)return FindBone(s.transform,"bone_Head");
            return s.animator.GetBoneTransform(HumanBodyBones.Head);
        }
        void LateUpdate() {
            // In a vehicle the hero is never submerged, but breath still ticks.
            if(!Ready)return;if(vehicles&&vehicles.Active){submerged=false;breath.Tick(false,Time.deltaTime);return;}
            // Hysteresis keeps submersion stable. It starts when the head is .12 below the surface
            // and ends only when it is .06 above. With no head bone, 1.18 above the hero is used.
            var bone=Head(subjects[third?2:1]);float headY=bone?bone.position.y:hero.position.y+1.18f;submerged=(swimming||waterLeap)&&(submerged?headY<waterLevel+.06f:headY<waterLevel-.12f);breath.Tick(submerged,Time.deltaTime);
        }
        /// <summary>
        /// Returns the first match among active descendants, including root itself, or null if none
        /// is found.
        /// </summary>
        static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}
    }
}
