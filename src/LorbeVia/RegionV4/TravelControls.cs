/*
 * Runs the hero while travelling in a region. Start waits for world.Ready, hides the player's own
 * renderers, mobs and canvases, and parents three NewVikingSubject models to the hero. It then
 * attaches TravelCamera, TravelBreath, TravelEnvironment, the optional TravelVehicles and HUD, and
 * a RegionGodMode. Each Update reads an InputFrame from the keyboard or the injected one, turns
 * the hero and lets vehicles claim the frame. Otherwise it runs swimming or ground movement with
 * gravity through the CharacterController and picks an animation state name. LateUpdate feeds
 * breath whether the head is under water; Ready gates both until Start finishes.
 */
using System.Collections;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4
{
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls:MonoBehaviour
    {
        public RegionWorld world; public NewVikingSubject classicPrefab,nordicPrefab,thirdPrefab; public NewVikingSubject[] subjects;
        public TravelCamera cameraControl; public TravelHud hud; public bool armor=true,belt=true,weapon=true,third,dead,swimming,walking;
        public string state="Idle"; public float walkSpeed=1.6f,runSpeed=4.2f,swimSpeed=2.2f,jumpSpeed=7.95f,gravity=19.3f,waterLevel,verticalSpeed,surfaceJumpSpeed=7.95f;
        /// <summary>
        /// surfaceJumpArmed makes the up or jump input be released before another leap out of the
        /// water. waterLeap stays true during a leap and keeps swimming off until the hero comes
        /// back down.
        /// </summary>
        bool surfaceJumpArmed=true,waterLeap;public bool WaterLeap=>waterLeap;
        public TravelBreath breath; public TravelEnvironment underwaterView; public TravelVehicles vehicles; public bool submerged; bool freeSwim;
        /// <summary>
        /// poseAge is the time since the swim animation state last changed; lastSwimPose holds that
        /// state.
        /// </summary>
        public float swimPitch; float poseAge;string lastSwimPose;
        public Transform Hero=>hero; public bool Grounded=>body&&body.isGrounded;
        public bool testInput,suppressJumpUntilRelease;public InputFrame injected;
        [System.Serializable]
        public struct InputFrame{public float forward,turn,strafe,vertical;public bool rightMouse,bothMouse,jump,walk;}
        /// <summary>
        /// airVelocity freezes horizontal velocity at take-off, so input does not steer a jump.
        /// landUntil is the time until which a standing hero shows Land.
        /// </summary>
        CharacterController body; Transform hero; Canvas[] legacy; Vector3 spawn,airVelocity; bool airborne; float landUntil; public bool Ready{get;private set;}
        bool oldBackground;
        /// <summary>
        /// Keeps the app running when the window loses focus; OnDestroy restores the previous
        /// setting.
        /// </summary>
        void Awake(){oldBackground=Application.runInBackground;Application.runInBackground=true;}
        void OnDestroy(){Application.runInBackground=oldBackground;}
        IEnumerator Start()
        {
            while(!world.Ready)yield return null;
            // spawn is the hero's start position, reused by Revive and the fall-out reset.
            hero=world.player.transform;body=hero.GetComponent<CharacterController>();spawn=hero.position;
            world.player.enabled=false;world.player.ClearTarget();
            foreach(var renderer in hero.GetComponentsInChildren<Renderer>(true))renderer.enabled=false;
            if(world.player.animator)world.player.animator.enabled=false;
            foreach(var mob in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None))mob.gameObject.SetActive(false);
            var oldHud=hero.GetComponent<ArenaHud>();if(oldHud)oldHud.enabled=false;
            legacy=FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);foreach(var canvas in legacy)canvas.enabled=false;
            body.height=1.84f;body.center=new Vector3(0,.93f,0);body.radius=.28f;body.stepOffset=.32f;body.slopeLimit=48;
            subjects=new[]{Instantiate(classicPrefab),Instantiate(nordicPrefab),Instantiate(thirdPrefab)};
            for(int i=0;i<subjects.Length;i++)
            {
                // The first model goes on layer 30 and the others on 29. Under TravelCamera's
                // masks, only the reference camera draws the first model.
                subjects[i].transform.SetParent(hero,false);foreach(var child in subjects[i].GetComponentsInChildren<Transform>(true))child.gameObject.layer=i==0?30:29;
            }
            // Shows the nordic model; Ready is still false here, so no animation state is applied
            // yet.
            SelectThird(false);Equipment();
            var camera=world.player.cameraTransform.GetComponent<ExplorerCamera>();cameraControl=camera.gameObject.AddComponent<TravelCamera>();cameraControl.Initialize(hero,world,camera);
            world.SetSplit(false);if(oldHud)oldHud.enabled=false;foreach(var canvas in legacy)canvas.enabled=false;
            breath=gameObject.AddComponent<TravelBreath>();breath.Initialize(this);
            underwaterView=gameObject.AddComponent<TravelEnvironment>();underwaterView.Initialize(this);
            vehicles=GetComponent<TravelVehicles>();if(vehicles)vehicles.Initialize(this);
            if(hud)hud.Initialize(this);
            Ready=true;
            if(vehicles)vehicles.RestoreSavedBoat();
            var reference=gameObject.AddComponent<RegionGodMode>();
            reference.Initialize(this);
            Debug.Log("TRAVEL_CONTROLS_READY");
        }
        /// <summary>
        /// Hides the first model and shows the second or third. Before setup or while a vehicle is
        /// active it only records the flag. After setup it snaps the shown model to the current
        /// state with no blend.
        /// </summary>
        public void SelectThird(bool value){third=value;if(subjects==null||(vehicles&&vehicles.Active))return; subjects[0].gameObject.SetActive(false);subjects[1].gameObject.SetActive(!value);subjects[2].gameObject.SetActive(value);if(Ready)subjects[value?2:1].SetState(state,0,true);}
        /// <summary>
        /// The weapon is hidden while swimming; Update calls this whenever swimming flips.
        /// </summary>
        public void Equipment(){if(subjects==null)return;foreach(var subject in subjects){subject.SetEquipment(armor,false,weapon&&!swimming);var dress=subject.GetComponent<NewVikingEquipment>();dress.beltEquipped=belt;dress.Apply();}
            if(vehicles)vehicles.RefreshEquipment();}
        public void SetSplit(bool split){world.SetSplit(split);foreach(var canvas in legacy)if(canvas)canvas.enabled=false;if(hud)hud.Show();}
        /// <summary>
        /// The controller is disabled around the position write, since an enabled
        /// CharacterController would override it. Jump, leap, death and landing state is cleared,
        /// and freeSwim starts true when the point is over 1.3 below the water level.
        /// </summary>
        public void Teleport(Vector3 p){body.enabled=false;hero.position=p;body.enabled=true;verticalSpeed=0;airborne=false;airVelocity=Vector3.zero;waterLeap=false;surfaceJumpArmed=true;dead=false;landUntil=0;freeSwim=p.y<waterLevel-1.3f;poseAge=0;Physics.SyncTransforms();}
        /// <summary>
        /// The release frame unlocks the cursor and drops any orbit on death.
        /// </summary>
        public void Die(){if(vehicles)vehicles.ExitForDeathOrRevive();dead=true;SetState("Death");cameraControl.Consume(new TravelCamera.PointerFrame{release=true});}
        /// <summary>
        /// Refills health to maximum while keeping mana and level, refills air and returns to Idle
        /// at spawn.
        /// </summary>
        public void Revive(){if(vehicles)vehicles.ExitForDeathOrRevive();Teleport(spawn);var hero=world.player;hero.ApplyServerVitals(hero.MaxHealth,hero.Mana,hero.Level,hero.MaxHealth);breath.ResetAir();SetState("Idle");}
        /// <summary>
        /// Applies only changes, blending 0.15 s, and only on active models.
        /// </summary>
        void SetState(string s){if(state==s)return;state=s;foreach(var subject in subjects)if(subject.gameObject.activeSelf)subject.SetState(s,.15f,false);}
        void Update()
        {
            if(!Ready)return;
            // Mana regenerates 6 per second up to 100 while alive.
            if(!dead){var player=world.player;player.ApplyServerVitals(player.Health,Mathf.Min(100,player.Mana+6*Time.deltaTime),player.Level,player.MaxHealth);}
            var arenaHud=hero.GetComponent<ArenaHud>();if(arenaHud)arenaHud.enabled=false;
            foreach(var canvas in legacy)if(canvas)canvas.enabled=false;
            if(!TravelHud.Typing&&Input.GetKeyDown(KeyCode.F6))SelectThird(!third);
            if(!TravelHud.Typing&&Input.GetKeyDown(KeyCode.KeypadDivide))walking=!walking;
            // Each axis is +1, 0 or −1 from a key pair; while the HUD is typing every input is
            // zero.
            var i=testInput?injected:TravelHud.Typing?new InputFrame():new InputFrame{
                forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
                strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
                rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,
                jump=Input.GetKeyDown(KeyCode.Space),walk=walking};
            // While set, jump and upward input are dropped until both are released, then the flag
            // clears itself.
            if(suppressJumpUntilRelease){if(!i.jump&&i.vertical<=0)suppressJumpUntilRelease=false;i.jump=false;i.vertical=Mathf.Min(0,i.vertical);}
            if(!dead)
            {
                // Holding right mouse aligns the hero with the camera yaw; otherwise the turn keys
                // rotate 180° per second.
                if(i.rightMouse)hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0);
                else hero.Rotate(0,i.turn*180*Time.deltaTime,0);
            }
            // When vehicles take the frame, no walking or swimming runs; otherwise Approach may
            // still rewrite the input.
            if(vehicles&&vehicles.Tick(i,Time.deltaTime))return;
            if(vehicles)vehicles.Approach(ref i,Time.deltaTime);
            var move=Movement(i);
            Vector3 forward=hero.forward,right=hero.right,direction=forward*move.y+right*move.x;
            // Backing up uses 55% speed, so a run of 4.2 becomes 2.31.
            float speed=i.walk?walkSpeed:runSpeed;if(move.y<0)speed*=.55f;
            if(dead){direction=Vector3.zero;i.jump=false;}
            // Casts down from at least 0.2 above the surface to find the layer-29 bottom under the
            // hero.
            var hasBottom=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out var bottomHit,1000,1<<29,QueryTriggerInteraction.Ignore);
            var dryHere=MineInteriorRegion.IsDry(hero.position+Vector3.up*.6f);
            // Swimming needs the bottom more than 1.35 below the surface, the hero more than 0.05
            // below it, and no dry region here.
            var submergedFloor=!dryHere&&hasBottom&&bottomHit.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;
            if(dryHere)waterLeap=false;
            if(i.vertical<=.01f&&!i.jump)surfaceJumpArmed=true;
            // A leap ends once it is descending and either lands or sinks to 1 below the surface.
            if(waterLeap&&verticalSpeed<=0&&(body.isGrounded||hero.position.y<=waterLevel-1)){waterLeap=false;}
            // A leap out of the water fires from no deeper than 1.08 below the surface when up or
            // jump is pressed and the previous input was released.
            if(submergedFloor&&!waterLeap&&!dead&&surfaceJumpArmed&&hero.position.y>=waterLevel-1.08f&&(i.vertical>.01f||i.jump))
            {
                waterLeap=true;surfaceJumpArmed=false;verticalSpeed=surfaceJumpSpeed;airborne=true;landUntil=0;airVelocity=direction*swimSpeed;
            }
            var canSwim=submergedFloor&&!waterLeap;
            // freeSwim means diving below the surface band; otherwise the hero is held at the
            // surface.
            if(canSwim!=swimming){swimming=canSwim;poseAge=0;lastSwimPose="";freeSwim=swimming&&hero.position.y<waterLevel-1.4f;Equipment();}
            if(swimming)
            {
                airborne=false;verticalSpeed=0;airVelocity=Vector3.zero;
                var swim=direction;
                // With right mouse held, forward motion follows the camera pitch, so the hero can
                // dive or climb.
                if(i.rightMouse&&Mathf.Abs(move.y)>.001f)swim=Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0)*Vector3.forward*move.y+right*move.x;
                if(Mathf.Abs(i.vertical)>.001f)swim.y=i.vertical;
                swim=Vector3.ClampMagnitude(swim,1);
                if(swim.y<-.08f||hero.position.y<waterLevel-1.4f)freeSwim=true;
                if(freeSwim&&hero.position.y>=waterLevel-1.02f&&swim.y>=0)freeSwim=false;
                // Surface swimming springs toward 1 below the water level: at 1.2 below, swim.y is
                // (0.2)*4=0.8, clamped to ±1.
                if(!freeSwim)swim.y=Mathf.Clamp((waterLevel-1-hero.position.y)*4,-1,1);
                if(dead)swim=Vector3.zero;
                body.Move(swim*swimSpeed*Time.deltaTime);
                // While swimming, the body is never allowed above 1 below the surface.
                if(hero.position.y>waterLevel-1){body.Move(Vector3.down*(hero.position.y-(waterLevel-1)));freeSwim=false;}
                if(!dead)SetState(swim.sqrMagnitude>.01f?"Swim":"SwimIdle");
                // The body tilts only when diving with forward input. The 0.1 floor keeps the
                // angle finite: straight down gives 84°, then clamped to 60.
                float goal=freeSwim&&Mathf.Abs(move.y)>.05f?-Mathf.Atan2(swim.y,Mathf.Max(.1f,Vector3.ProjectOnPlane(swim,Vector3.up).magnitude))*Mathf.Rad2Deg:0f;
                swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(goal,-60f,60f),1-Mathf.Exp(-6*Time.deltaTime));
                if(lastSwimPose!=state){lastSwimPose=state;poseAge=0;}
                poseAge+=Time.deltaTime;
                foreach(var subject in subjects)if(subject.gameObject.activeSelf)
                {
                    subject.transform.localRotation=Quaternion.Euler(swimPitch,0,0);
                    var transformedHead=Head(subject);
                    // For 0.7 s after a swim state change, each model slides at up to 2 per second
                    // so its head sits 1.18 above the hero origin.
                    if(transformedHead&&!dead&&poseAge<.7f)
                    {
                        var headOffset=1.18f-subject.transform.InverseTransformPoint(transformedHead.position).y;
                        subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.up*headOffset,2f*Time.deltaTime);
                    }
                }
            }
            else
            {
                freeSwim=false;swimPitch=0;
                // Out of the water, models return to the hero origin at 4 units per second.
                foreach(var subject in subjects){subject.transform.localRotation=Quaternion.identity;subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.zero,4*Time.deltaTime);}
            var grounded=body.isGrounded;
            // Holding -2 while grounded keeps the controller pressed onto the ground; landing from
            // the air opens a 0.12 s Land window.
            if(grounded&&verticalSpeed<=0){verticalSpeed=-2;if(airborne){airborne=false;landUntil=Time.time+.12f;}}
            if(i.jump&&grounded&&!dead&&!waterLeap){verticalSpeed=jumpSpeed;airborne=true;airVelocity=direction*speed;landUntil=0;}
            // Walking off an edge counts as airborne only once falling faster than 2.1, so small
            // steps down stay grounded.
            if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=direction*speed;}
            var horizontalMove=airborne?airVelocity:direction*speed;
            if(dead)horizontalMove=Vector3.zero;
            var previousVertical=verticalSpeed;verticalSpeed-=gravity*Time.deltaTime;
            // Moves by the average of the start and end vertical speed, a trapezoidal step of
            // gravity.
            var verticalMove=(previousVertical+verticalSpeed)*.5f;
            var flags=body.Move((horizontalMove+Vector3.up*verticalMove)*Time.deltaTime);
            if((flags&CollisionFlags.Above)!=0&&verticalSpeed>0)verticalSpeed=0;
            // Jump or Fall in the air; Land briefly when standing just after landing; Walk when
            // walking or backing; else Run if moving, else Idle.
            if(!dead)SetState(airborne?verticalSpeed>0?"Jump":"Fall":Time.time<landUntil&&direction.sqrMagnitude<.001f?"Land":direction.sqrMagnitude>.001f?i.walk||move.y<0?"Walk":"Run":"Idle");
            }
            // Falling below y = -30 outside water resets the hero to spawn.
            if(hero.position.y<-30&&!swimming)Teleport(spawn);
        }
        /// <summary>
        /// Humanoid rigs use the Head bone; other rigs search for a child named bone_Head, which
        /// may yield null.
        /// </summary>
        public Transform Head(NewVikingSubject s){return s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Head):FindBone(s.transform,"bone_Head");}
        void LateUpdate()
        {
            if(!Ready)return;
            // While a vehicle is active the hero never counts as submerged, so breath only
            // recovers.
            if(vehicles&&vehicles.Active)
            {
                submerged=false;
                breath.Tick(false,Time.deltaTime);
                return;
            }
            var rendered=subjects[third?2:1];
            var head=Head(rendered);
            var mouth=head?head.position.y:hero.position.y+1.18f;
            // Hysteresis: going under needs the head 0.12 below the surface and coming up needs it
            // 0.06 above, so the state does not flicker at the waterline.
            submerged=(swimming||waterLeap)&&(submerged?mouth<waterLevel+.06f:mouth<waterLevel-.12f);
            breath.Tick(submerged,Time.deltaTime);
        }
        static Transform FindBone(Transform root,string name){foreach(var child in root.GetComponentsInChildren<Transform>())if(child.name==name)return child;return null;}
        /// <summary>
        /// With right mouse held, the turn keys strafe; holding both buttons forces full forward.
        /// Input is clamped to length 1, so (1,1) becomes about (0.71,0.71).
        /// </summary>
        public static Vector2 Movement(InputFrame i){return Vector2.ClampMagnitude(new Vector2(i.strafe+(i.rightMouse?i.turn:0),i.bothMouse?1:i.forward),1);}
    }
}
