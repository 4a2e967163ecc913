/*
 * Drives the on-foot and swimming movement of a hero that sits on top of an existing world. Start
 * waits for world.Ready, hides the world's own player visuals, mobs and canvases, and places three
 * subject models under the hero. It then wires the camera, breath, underwater view, vehicles and
 * HUD to this component before setting Ready. Each Update builds an InputFrame, turns the hero,
 * lets vehicles take the frame or rewrite it, then moves through the CharacterController and sets
 * an animation state string on the active subjects. LateUpdate derives submersion from head height
 * and feeds it to breath.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2 {
[DefaultExecutionOrder(150)]
public sealed class TravelControls : MonoBehaviour {
    /// <summary>
    /// When read from keys, forward, turn, strafe and vertical are each -1, 0 or 1. When testInput
    /// is set, the injected frame replaces the keys and may carry any values.
    /// </summary>
    [System.Serializable] public struct InputFrame {
        public float forward,turn,strafe,vertical;
        public bool rightMouse,bothMouse,jump,walk;
    }
    public WestfallFoliageWorld world; public NewVikingSubject classicPrefab,nordicPrefab,thirdPrefab;
    public NewVikingSubject[] subjects; public TravelCamera cameraControl; public TravelHud hud;
    public bool third,dead,swimming,walking;
    /// <summary>
    /// waterLevel is the surface height that every swim test measures against. verticalSpeed is
    /// integrated each frame and reset to 0 by swimming and Teleport.
    /// </summary>
    public float waterLevel,verticalSpeed;
    /// <summary>
    /// Set during a leap out of the water, and it keeps the swim branch off so gravity acts. It
    /// clears once the hero is falling and is either grounded or back at one unit below waterLevel.
    /// </summary>
    private bool waterLeap;
    public TravelBreath breath;
    public TravelEnvironment underwaterView;
    public TravelVehicles vehicles;
    public bool submerged; public float swimPitch;
    /// <summary>
    /// poseAge and lastSwimPose time how long the current swim state has lasted, so the head-height
    /// correction acts only during its first 0.7 seconds.
    /// </summary>
    private bool freeSwim; private float poseAge; private string lastSwimPose;
    public bool armor=true,belt=true,weapon=true,testInput; public string state="Idle";
    public TravelControls.InputFrame injected;
    public float walkSpeed=1.6f,runSpeed=4.2f,swimSpeed=2.2f,jumpSpeed=7.95f,gravity=19.3f;
    public float surfaceJumpSpeed=7.95f;
    /// <summary>
    /// Re-armed only after jump and upward vertical input are both released, so holding Space
    /// cannot chain surface leaps.
    /// </summary>
    private bool surfaceJumpArmed=true;
    public bool suppressJumpUntilRelease;
    private CharacterController body; private Transform hero; private Canvas[] legacy;
    /// <summary>
    /// landUntil is a Time.time deadline during which a grounded hero that is not moving shows
    /// Land.
    /// </summary>
    private Vector3 spawn,airVelocity; private bool airborne; private float landUntil;
    private bool oldBackground;
    public bool Ready { get; private set; }
    public bool WaterLeap => waterLeap;
    /// <summary>
    /// Keeps the app running while unfocused for as long as this component exists. OnDestroy puts
    /// back the value saved here.
    /// </summary>
    private void Awake(){ oldBackground=Application.runInBackground; Application.runInBackground=true; }
    private void OnDestroy(){ Application.runInBackground=oldBackground; }
    public Transform Hero => hero;
    public bool Grounded => body && body.isGrounded;
    /// <summary>
    /// The hero, body and camera all come from world.player, so nothing can start until the world
    /// is ready. Subjects must exist before SelectThird and Equipment run. Vehicles are initialized
    /// before Ready is set, but the saved boat is restored only after it.
    /// </summary>
    private System.Collections.IEnumerator Start(){
        while(!world.Ready) yield return null;
        hero=world.player.transform; body=hero.GetComponent<CharacterController>(); spawn=hero.position;
        world.player.enabled=false; world.player.ClearTarget();
        foreach(var r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled=false;
        if(world.player.animator) world.player.animator.enabled=false;
        foreach(ExplorationMob m in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None)) m.gameObject.SetActive(false);
        var old=hero.GetComponent<ArenaHud>(); if(old) old.enabled=false;
        // Captures every Canvas once, inactive ones included. Update and SetSplit keep disabling
        // this same array, so a canvas created later is not covered.
        legacy=Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);
        foreach(var c in legacy) c.enabled=false;
        body.height=1.84f; body.center=new Vector3(0,.93f,0); body.radius=.28f; body.stepOffset=.32f; body.slopeLimit=48;
        // Only indices 1 and 2 are swapped by SelectThird and read by LateUpdate; index 0 keeps
        // its instantiated active state. Index 0's whole hierarchy goes to layer 30 and the others
        // go to layer 29.
        subjects=new[]{Object.Instantiate(classicPrefab),Object.Instantiate(nordicPrefab),Object.Instantiate(thirdPrefab)};
        for(int i=0;i<subjects.Length;i++){ subjects[i].transform.SetParent(hero,false);
            foreach(var t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer=i==0?30:29;}
        SelectThird(false); Equipment();
        var cam=world.player.cameraTransform.GetComponent<ExplorerCamera>(); cameraControl=cam.gameObject.AddComponent<TravelCamera>(); cameraControl.Initialize(hero,world,cam);
        world.SetSplit(false); world.enabled=false;
        if(old) old.enabled=false; foreach(var c in legacy) c.enabled=false;
        breath=gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
        underwaterView=gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
        vehicles=GetComponent<TravelVehicles>(); if(vehicles) vehicles.Initialize(this);
        if(hud) hud.Initialize(this); Ready=true; if(vehicles) vehicles.RestoreSavedBoat();
        Debug.Log("TRAVEL_CONTROLS_READY");
        // After reporting ready, waits for any SaltrockArtPilot to become Ready and then disables
        // it.
        var pilot=Object.FindAnyObjectByType<SaltrockArtPilot>(); if(pilot){ while(!pilot.Ready) yield return null; pilot.enabled=false; }
    }
    /// <summary>
    /// Stores the choice even when it cannot be shown yet, either before Start or while a vehicle
    /// is active. Once Ready, the newly shown subject is snapped to the current state with a zero
    /// blend.
    /// </summary>
    public void SelectThird(bool value){ third=value; if(subjects==null||vehicles&&vehicles.Active) return;
        subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
        if(Ready) subjects[value?2:1].SetState(state,0,true); }
    /// <summary>
    /// The weapon is hidden while swimming, which is why Update calls this again each time swimming
    /// toggles.
    /// </summary>
    public void Equipment(){ if(subjects==null)return; foreach(var s in subjects){s.SetEquipment(armor,false,weapon&&!swimming); var e=s.GetComponent<NewVikingEquipment>();
        e.beltEquipped=belt; e.Apply();} if(vehicles)vehicles.RefreshEquipment(); }
    public void SetSplit(bool split) {
        world.SetSplit(split);
        foreach(var canvas in legacy) if(canvas) canvas.enabled=false;
        if(hud) hud.Show();
    }
    /// <summary>
    /// Disables the CharacterController around the direct position write so the controller does not
    /// override it. It then clears all jump and leap state, and SyncTransforms lets physics queries
    /// see the new position at once. freeSwim starts set when the target is more than 1.3 below the
    /// surface.
    /// </summary>
    public void Teleport(Vector3 p){ body.enabled=false; hero.position=p; body.enabled=true; verticalSpeed=0; airborne=false;
        airVelocity=Vector3.zero; waterLeap=false; surfaceJumpArmed=true; dead=false; landUntil=0;
        freeSwim=p.y<waterLevel-1.3f; poseAge=0; Physics.SyncTransforms(); }
    public void Die(){ if(vehicles)vehicles.ExitForDeathOrRevive(); dead=true; SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame{release=true}); }
    public void Revive(){ if(vehicles)vehicles.ExitForDeathOrRevive();
        // Restores full health but keeps the current mana and level.
        Teleport(spawn); var c=world.player; c.ApplyServerVitals(c.MaxHealth,c.Mana,c.Level,c.MaxHealth); breath.ResetAir(); SetState("Idle"); }
    /// <summary>
    /// An unchanged state returns early so blends are not restarted every frame. Only active
    /// subjects are updated, which is why SelectThird resyncs a subject when it is shown.
    /// </summary>
    private void SetState(string s){ if(state==s)return; state=s; foreach(var v in subjects)if(v.gameObject.activeSelf)v.SetState(s,.15f,false); }
    /// <summary>
    /// While right mouse is held, the turn keys strafe instead of turning. Both buttons held force
    /// full forward. The result is clamped to length 1, so forward plus strafe gives (0.707, 0.707)
    /// rather than (1, 1).
    /// </summary>
    public static Vector2 Movement(InputFrame i) => Vector2.ClampMagnitude(new Vector2(i.strafe+(i.rightMouse?i.turn:0),i.bothMouse?1:i.forward),1);
    private void Update(){ if(!Ready)return;
        // Regenerates 6 mana per second while alive, capped at 100.
        if(!dead){var c=world.player;c.ApplyServerVitals(c.Health,Mathf.Min(100,c.Mana+6*Time.deltaTime),c.Level,c.MaxHealth);} 
        var old=hero.GetComponent<ArenaHud>(); if(old)old.enabled=false; foreach(var c in legacy)if(c)c.enabled=false;
        if(!TravelHud.Typing){ if(Input.GetKeyDown(KeyCode.F6))SelectThird(!third); if(Input.GetKeyDown(KeyCode.KeypadDivide))walking=!walking;}
        // While HUD text entry has focus, all movement input is zero.
        InputFrame input=testInput?injected:(TravelHud.Typing?new InputFrame():new InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
            rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,jump=Input.GetKeyDown(KeyCode.Space),walk=walking});
        if(suppressJumpUntilRelease){ if(!input.jump&&input.vertical<=0)suppressJumpUntilRelease=false; input.jump=false; input.vertical=Mathf.Min(0,input.vertical); }
        // Right mouse snaps the hero's yaw to the camera's yaw; otherwise the turn keys rotate it
        // at 180 degrees per second.
        if(!dead){ if(input.rightMouse)hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0); else hero.Rotate(0,input.turn*180*Time.deltaTime,0); }
        // A vehicle Tick that returns true consumes the whole frame and skips all on-foot
        // movement.
        if(vehicles&&vehicles.Tick(input,Time.deltaTime))return;
        if(vehicles)vehicles.Approach(ref input,Time.deltaTime);
        // Backing up runs at 55% speed, so a run of 4.2 backwards gives 2.31.
        Vector2 m=Movement(input); Vector3 move=hero.forward*m.y+hero.right*m.x; float speed=input.walk?walkSpeed:runSpeed; if(m.y<0)speed*=.55f;
        if(dead){move=Vector3.zero;input.jump=false;}
        // Swimming needs a downward ray, cast from at least 0.2 above the surface against layer 29
        // only, to hit a floor more than 1.35 below waterLevel. The hero must also be more than
        // 0.05 below the surface. No hit within 400 means no swimming.
        bool wantSwim=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out RaycastHit waterFloor,400,1<<29,QueryTriggerInteraction.Ignore)&&waterFloor.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;
        if(input.vertical<=.01f&&!input.jump)surfaceJumpArmed=true;
        if(waterLeap&&verticalSpeed<=0&&(body.isGrounded||hero.position.y<=waterLevel-1))waterLeap=false;
        // A surface leap fires only within 1.08 of the surface, when armed and pressing up or
        // jump. It launches at surfaceJumpSpeed and carries the horizontal move scaled by
        // swimSpeed.
        if(wantSwim&&!waterLeap&&!dead&&surfaceJumpArmed&&hero.position.y>=waterLevel-1.08f&&(input.vertical>.01f||input.jump)){
            waterLeap=true; surfaceJumpArmed=false; verticalSpeed=surfaceJumpSpeed; airborne=true;
            landUntil=0; airVelocity=move*swimSpeed;
        }
        bool swim=wantSwim&&!waterLeap;
        // Entering or leaving the water resets pose timing and reapplies equipment. Entering
        // deeper than 1.4 below the surface begins in free swim.
        if(swim!=swimming){swimming=swim;poseAge=0;lastSwimPose="";freeSwim=swimming&&hero.position.y<waterLevel-1.4f;Equipment();}
        if(swimming){airborne=false;verticalSpeed=0;airVelocity=Vector3.zero;Vector3 mover=move;
            // With right mouse held, forward motion follows the camera's pitch, so looking down
            // dives.
            if(input.rightMouse&&Mathf.Abs(m.y)>.001f)mover=(Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0)*Vector3.forward*m.y+hero.right*m.x);
            if(Mathf.Abs(input.vertical)>.001f)mover.y=input.vertical;mover=Vector3.ClampMagnitude(mover,1);
            if(mover.y<-.08f||hero.position.y<waterLevel-1.4f)freeSwim=true;
            if(freeSwim&&hero.position.y>=waterLevel-1.02f&&mover.y>=0)freeSwim=false;
            // Outside free swim, a spring holds the hero at waterLevel-1. For example, 0.1 below
            // that depth gives mover.y = 0.4, and 0.25 or more below gives the full 1.
            if(!freeSwim)mover.y=Mathf.Clamp((waterLevel-1-hero.position.y)*4,-1,1);
            if(dead)mover=Vector3.zero;body.Move(mover*swimSpeed*Time.deltaTime);
            // Caps the hero at waterLevel-1 while swimming, so swimming upward alone cannot reach
            // the surface.
            if(hero.position.y>waterLevel-1){body.Move(Vector3.down*(hero.position.y-(waterLevel-1)));freeSwim=false;}
            if(!dead)SetState(mover.sqrMagnitude>.01f?"Swim":"SwimIdle");
            // Pitch follows the dive angle only in free swim with forward input. Horizontal speed
            // is floored at 0.1, so straight-up motion gives about -84 degrees before the ±60
            // clamp.
            float target=freeSwim&&Mathf.Abs(m.y)>.05f?-Mathf.Atan2(mover.y,Mathf.Max(.1f,Vector3.ProjectOnPlane(mover,Vector3.up).magnitude))*Mathf.Rad2Deg:0;
            // Exponential smoothing at rate 6, so the speed of the turn does not depend on frame
            // rate.
            swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(target,-60,60),1-Mathf.Exp(-6*Time.deltaTime));
            if(lastSwimPose!=state){lastSwimPose=state;poseAge=0;}poseAge+=Time.deltaTime;
            foreach(var s in subjects)if(s.gameObject.activeSelf){
                s.transform.localRotation=Quaternion.Euler(swimPitch,0,0);
                // Slides the subject vertically, at up to 2 per second, so its head sits about
                // 1.18 above the hero origin.
                Transform head=Head(s);if(head&&!dead&&poseAge<.7f){
                    float needed=1.18f-s.transform.InverseTransformPoint(head.position).y;
                    s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.up*needed,2*Time.deltaTime);}
            }
        }else{freeSwim=false;swimPitch=0;foreach(var s in subjects){s.transform.localRotation=Quaternion.identity;
                    s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.zero,4*Time.deltaTime);}
        // A grounded hero that is not rising is pinned to -2 so the controller keeps pressing into
        // the ground. The first grounded frame after being airborne opens a 0.12 second landing
        // window.
        bool grounded=body.isGrounded; if(grounded&&verticalSpeed<=0){verticalSpeed=-2f; if(airborne){airborne=false;landUntil=Time.time+.12f;}}
        // A jump freezes the current horizontal velocity as airVelocity, so steering has no effect
        // until landing.
        if(input.jump&&grounded&&!dead&&!waterLeap){verticalSpeed=jumpSpeed;airborne=true;airVelocity=move*speed;landUntil=0;}
        if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=move*speed;}
        // Vertical displacement uses the average of the old and new speeds. A jump of 7.95 against
        // gravity 19.3 therefore peaks near 7.95²/(2·19.3) ≈ 1.64 at any frame rate.
        Vector3 velocity=airborne?airVelocity:move*speed; if(dead)velocity=Vector3.zero; float from=verticalSpeed; verticalSpeed-=gravity*Time.deltaTime;
        // Hitting a ceiling kills upward speed. The state checks run in order: Jump or Fall while
        // airborne, Land inside the window when not moving, Walk in walk mode or when backing up,
        // then Run, and otherwise Idle.
        if((body.Move((velocity+Vector3.up*((from+verticalSpeed)*.5f))*Time.deltaTime)&CollisionFlags.Above)!=0&&verticalSpeed>0)verticalSpeed=0; if(!dead)SetState(airborne?(verticalSpeed>0?"Jump":"Fall"):Time.time<landUntil&&move.sqrMagnitude<.001f?"Land":move.sqrMagnitude>.001f?(input.walk||m.y<0?"Walk":"Run"):"Idle");}
        // Falling below -30 while out of the water sends the hero back to spawn.
        if(hero.position.y<-30&&!swimming)Teleport(spawn);
    }
    /// <summary>
    /// Humanoid rigs use the mapped Head bone; other rigs search by name.
    /// </summary>
    public Transform Head(NewVikingSubject s) => s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Head):FindBone(s.transform,"bone_Head");
    /// <summary>
    /// While a vehicle is active, submersion is forced off. Otherwise the head of the shown subject
    /// is measured: index 2 in third person, else index 1.
    /// </summary>
    private void LateUpdate(){ if(!Ready)return; if(vehicles&&vehicles.Active){submerged=false;breath.Tick(false,Time.deltaTime);return;} var active=Head(subjects[third?2:1]);
        float height=active?active.position.y:hero.position.y+1.18f;
        // Hysteresis keeps bobbing at the surface from flickering the state. The head must drop
        // below waterLevel-0.12 to submerge, and it stays submerged until it rises to
        // waterLevel+0.06.
        submerged=(swimming||waterLeap)&&(submerged?height<waterLevel+.06f:height<waterLevel-.12f);
        breath.Tick(submerged,Time.deltaTime); }
    /// <summary>
    /// Returns the first match in hierarchy order and searches active children only.
    /// </summary>
    private static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}
}
}
