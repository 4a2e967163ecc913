/*
 * Takes over the region's player and drives it with keyboard and mouse for walking, jumping,
 * swimming and surface leaps. Start waits for the world, hides the old player visuals and HUD,
 * spawns three character models under the hero, and attaches the camera, breath, environment and
 * optional vehicle helpers. Each Update builds an InputFrame, gives vehicles first claim on it,
 * then runs either the swim branch or the ground/air branch, moving the CharacterController and
 * choosing an animation state name. LateUpdate measures eye height against the water and feeds the
 * result to the breath component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    /// <summary>
    /// Order 150 runs after TravelCamera's 140, so RightHeld, BothHeld and yaw are already current
    /// for this frame when Update reads them.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        /// <summary>
        /// Axes run from -1 to 1; rightMouse and bothMouse come from the camera's capture state.
        /// </summary>
        [System.Serializable] public struct InputFrame { public float forward, turn, strafe, vertical; public bool rightMouse, bothMouse, jump, walk; }
        public RegionWorld world; public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects; public TravelCamera cameraControl; public TravelHud hud;
        public bool third, dead, swimming, walking, armor = true, belt = true, weapon = true;
        public float waterLevel, walkSpeed=1.6f, runSpeed=4.2f, swimSpeed=2.2f, jumpSpeed=7.95f, gravity=19.3f, verticalSpeed;
        /// <summary>
        /// True from a surface leap until the hero falls back to ground or to one unit below
        /// waterLevel.
        /// </summary>
        bool waterLeap; public bool WaterLeap { get { return waterLeap; } }
        public TravelBreath breath; public TravelEnvironment underwaterView; public TravelVehicles vehicles; public bool submerged;
        /// <summary>
        /// Cleared by a leap and re-armed only when both up and jump are released, so holding Space
        /// leaps once.
        /// </summary>
        public float surfaceJumpSpeed=7.95f; bool surfaceJumpArmed=true;
        /// <summary>
        /// freeSwim lets the swimmer leave the fixed depth; poseAge times how long the current swim
        /// pose has run.
        /// </summary>
        public float swimPitch; bool freeSwim; float poseAge; string lastSwimPose;
        public string state="Idle"; public bool testInput; public bool suppressJumpUntilRelease; public InputFrame injected;
        CharacterController body; Transform hero; Canvas[] legacy; Vector3 spawn; Vector3 airVelocity; bool airborne;
        float landUntil; bool oldBackground;
        public bool Ready { get; private set; }
        /// <summary>
        /// Keeps the game updating while unfocused; OnDestroy restores the previous setting.
        /// </summary>
        void Awake()
        { oldBackground=Application.runInBackground; Application.runInBackground=true; }

        void OnDestroy()
        { Application.runInBackground=oldBackground; }
        public Transform Hero { get { return hero; } }
        public bool Grounded { get { return body && body.isGrounded; } }

        /// <summary>
        /// Ready becomes true only at the end, so Update and LateUpdate do nothing until the hero,
        /// models and helpers exist.
        /// </summary>
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform; body = hero.GetComponent<CharacterController>(); spawn = hero.position; world.player.enabled = false;
            world.player.ClearTarget();
            foreach (var child in hero.GetComponentsInChildren<Renderer>(true)) child.enabled=false;
            if (world.player.animator) world.player.animator.enabled=false;
            foreach (var mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None)) mob.gameObject.SetActive(false);
            var oldHud=hero.GetComponent<ArenaHud>(); if (oldHud) oldHud.enabled=false;
            legacy=Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);
            foreach (var canvas in legacy) canvas.enabled=false;
            body.height=1.84f; body.center=new Vector3(0f,.93f,0f); body.radius=.28f; body.stepOffset=.32f; body.slopeLimit=48f;
            subjects=new[]{Object.Instantiate(classicPrefab),Object.Instantiate(nordicPrefab),Object.Instantiate(thirdPrefab)};
            // Model 0 goes on layer 30, which only the reference camera draws. Models 1 and 2 go
            // on layer 29, which the reference camera excludes and the main camera's sphere cast
            // tests.
            for (int i=0;i<subjects.Length;i++) { subjects[i].transform.SetParent(hero,false); foreach (var t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer=i==0?30:29; }
            SelectThird(false); Equipment();
            var oldCamera=world.player.cameraTransform.GetComponent<ExplorerCamera>();
            cameraControl=oldCamera.gameObject.AddComponent<TravelCamera>(); cameraControl.Initialize(hero,world,oldCamera);
            // Disables the old HUD and canvases again after SetSplit.
            world.SetSplit(false); if (oldHud) oldHud.enabled=false;
            foreach (var canvas in legacy) canvas.enabled=false;
            breath=gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
            underwaterView=gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
            vehicles=GetComponent<TravelVehicles>(); if (vehicles) vehicles.Initialize(this);
            if (hud) hud.Initialize(this);
            // Ready is set before the boat is restored.
            Ready=true; if (vehicles) vehicles.RestoreSavedBoat();
            Debug.Log("TRAVEL_CONTROLS_READY");
        }

        /// <summary>
        /// The flag is stored even when the swap is skipped while a vehicle is active. Once Ready,
        /// the newly shown model jumps to the current state with no fade.
        /// </summary>
        public void SelectThird(bool value)
        {
            third=value; if (subjects==null || (vehicles && vehicles.Active)) return;
            subjects[0].gameObject.SetActive(false); subjects[1].gameObject.SetActive(!value); subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value?2:1].SetState(state,0f,true);
        }
        public void Equipment()
        {
            if (subjects==null) return;
            // The weapon is hidden while swimming; the belt is applied through NewVikingEquipment.
            foreach (var s in subjects) { s.SetEquipment(armor,false,weapon&&!swimming); var e=s.GetComponent<NewVikingEquipment>(); e.beltEquipped=belt; e.Apply(); }
            if (vehicles) vehicles.RefreshEquipment();
        }
        public void SetSplit(bool split)
        {
            world.SetSplit(split); foreach(var c in legacy) if(c) c.enabled=false;
            if(hud) hud.Show();
        }
        /// <summary>
        /// The controller is disabled while the transform moves so the new position sticks. All
        /// jump, leap and landing state is reset, and SyncTransforms makes physics see the move at
        /// once.
        /// </summary>
        public void Teleport(Vector3 p)
        {
            body.enabled=false; hero.position=p; body.enabled=true; verticalSpeed=0f;
            airborne=false; airVelocity=Vector3.zero; waterLeap=false; surfaceJumpArmed=true; dead=false;
            landUntil=0f; freeSwim=p.y<waterLevel-1.3f; poseAge=0f; Physics.SyncTransforms();
        }
        /// <summary>
        /// Sending a release frame frees any mouse capture so the cursor is usable after death.
        /// </summary>
        public void Die() { if (vehicles) vehicles.ExitForDeathOrRevive(); dead=true; SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame{release=true}); }
        /// <summary>
        /// Restores full health while keeping mana and level, then refills breath.
        /// </summary>
        public void Revive()
        { if (vehicles) vehicles.ExitForDeathOrRevive(); Teleport(spawn); var p=world.player; p.ApplyServerVitals(p.MaxHealth,p.Mana,p.Level,p.MaxHealth); breath.ResetAir(); SetState("Idle"); }
        /// <summary>
        /// Repeat calls with the same name do nothing; only active models crossfade, over 0.15 s.
        /// </summary>
        void SetState(string s)
        {
            if (state==s) return; state=s;
            foreach (var child in subjects) if (child.gameObject.activeSelf) child.SetState(s,.15f,false);
        }
        /// <summary>
        /// With the right button held, turn becomes strafe; holding both buttons forces full
        /// forward. For example, W plus E gives (1,1), clamped to about (0.707, 0.707).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        { return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0f), i.bothMouse ? 1f : i.forward), 1f); }

        void Update()
        {
            if (!Ready) return;
            // Mana regenerates at 6 per second up to 100, but only while alive.
            if (!dead) { var p=world.player; p.ApplyServerVitals(p.Health, Mathf.Min(100f,p.Mana+6f*Time.deltaTime), p.Level, p.MaxHealth); }
            var oldHud=hero.GetComponent<ArenaHud>(); if(oldHud) oldHud.enabled=false;
            foreach(var canvas in legacy) if(canvas) canvas.enabled=false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking=!walking;
            }
            InputFrame i = testInput ? injected : (TravelHud.Typing ? default(InputFrame) : new InputFrame {
                forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),
                turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
                strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),
                vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),
                rightMouse=cameraControl.RightHeld, bothMouse=cameraControl.BothHeld, jump=Input.GetKeyDown(KeyCode.Space), walk=walking
            });
            // Blocks jump and upward input until both are released, then clears itself.
            if (suppressJumpUntilRelease) { if (!i.jump && i.vertical<=0f) suppressJumpUntilRelease=false; i.jump=false; i.vertical=Mathf.Min(0f,i.vertical); }

            if (!dead)
            {
                // While steering with the camera, the hero faces the camera's yaw; otherwise A/D
                // turn it at 180° per second.
                if (i.rightMouse) hero.rotation=Quaternion.Euler(0f,cameraControl.yaw,0f);
                else hero.Rotate(0f,i.turn*180f*Time.deltaTime,0f);
            }
            // A true result from Tick means the vehicle handled this frame, so walking and
            // swimming are skipped.
            if (vehicles && vehicles.Tick(i, Time.deltaTime)) return;
            if (vehicles) vehicles.Approach(ref i, Time.deltaTime);
            Vector2 m=Movement(i);
            Vector3 move=hero.forward*m.y + hero.right*m.x;
            // Moving backward runs at 55% speed.
            float speed=i.walk?walkSpeed:runSpeed; if(m.y<0f) speed*=.55f;
            if (dead) { move=Vector3.zero; i.jump=false; }

            // Casts down on layer 29 from at least 0.2 above waterLevel. Swimming needs that hit
            // more than 1.35 below the water, the hero more than 0.05 below it, and a region that
            // is not dry.
            bool hasWater=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out RaycastHit surface,1000f,1<<29,QueryTriggerInteraction.Ignore), dryRegion=MineInteriorRegion.IsDry(hero.position+Vector3.up*.6f);
            bool touchingSurface=!dryRegion && hasWater && surface.point.y<waterLevel-1.35f && hero.position.y<waterLevel-.05f;
            if (dryRegion) waterLeap=false;
            if (i.vertical<=.01f && !i.jump) surfaceJumpArmed=true;
            // A leap ends once the hero is descending and either grounded or back at swim depth.
            if (waterLeap && verticalSpeed<=0f && (body.isGrounded || hero.position.y<=waterLevel-1f)) waterLeap=false;
            // A leap fires only near the surface (no deeper than 1.08 below waterLevel) and keeps
            // the current swim direction as fixed air velocity.
            if (touchingSurface && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLevel-1.08f && (i.vertical>.01f || i.jump))
            { waterLeap=true; surfaceJumpArmed=false; verticalSpeed=surfaceJumpSpeed; airborne=true; landUntil=0f; airVelocity=move*swimSpeed; }
            bool shouldSwim=touchingSurface && !waterLeap;
            // Entering or leaving water resets pose tracking and re-equips, which shows or hides
            // the weapon.
            if (shouldSwim!=swimming) { swimming=shouldSwim; poseAge=0f; lastSwimPose=""; freeSwim=swimming && hero.position.y<waterLevel-1.4f; Equipment(); }

            if (swimming)
            {
                airborne=false; verticalSpeed=0f; airVelocity=Vector3.zero; Vector3 swimMove=move;
                // Forward input follows the camera's pitch, so looking down while steering swims
                // downward.
                if (i.rightMouse && Mathf.Abs(m.y)>.001f) swimMove=Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0f)*Vector3.forward*m.y+hero.right*m.x;
                if (Mathf.Abs(i.vertical)>.001f) swimMove.y=i.vertical;
                swimMove=Vector3.ClampMagnitude(swimMove,1f);
                // Diving down or sinking past 1.4 below waterLevel starts free swimming; rising
                // back above 1.02 below ends it.
                if (swimMove.y<-.08f || hero.position.y<waterLevel-1.4f) freeSwim=true;
                if (freeSwim && hero.position.y>=waterLevel-1.02f && swimMove.y>=0f) freeSwim=false;
                // Out of free swimming, the hero is held at one unit below waterLevel: at 1.2
                // below, y = 0.2 × 4 = 0.8 upward.
                if (!freeSwim) swimMove.y=Mathf.Clamp((waterLevel-1f-hero.position.y)*4f,-1f,1f);
                if (dead) swimMove=Vector3.zero;
                body.Move(swimMove*swimSpeed*Time.deltaTime);
                // Caps the hero at swim depth so it can never rise above waterLevel - 1 while
                // swimming.
                if (hero.position.y>waterLevel-1f) { body.Move(Vector3.down*(hero.position.y-(waterLevel-1f))); freeSwim=false; }
                if (!dead) SetState(swimMove.sqrMagnitude>.01f?"Swim":"SwimIdle");
                // Points the nose along the swim direction: moving (0, -0.5, 0.5) gives
                // -atan2(-0.5, 0.5) = 45° nose-down, clamped to ±60° and eased at rate 6.
                float wanted = freeSwim && Mathf.Abs(m.y)>.05f
                    ? -Mathf.Atan2(swimMove.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(swimMove, Vector3.up).magnitude)) * Mathf.Rad2Deg : 0f;
                swimPitch=Mathf.Lerp(swimPitch, Mathf.Clamp(wanted,-60f,60f), 1f-Mathf.Exp(-6f*Time.deltaTime));
                if (lastSwimPose!=state) { lastSwimPose=state; poseAge=0f; }
                poseAge += Time.deltaTime;
                foreach (var s in subjects) if (s.gameObject.activeSelf)
                {
                    s.transform.localRotation=Quaternion.Euler(swimPitch,0f,0f);
                    Transform head=Head(s);
                    // For the first 0.7 s of each swim pose, the model slides at 2 units/s so its
                    // head settles 1.18 above the hero's origin.
                    if (head && !dead && poseAge<.7f)
                    {
                        float target=1.18f-s.transform.InverseTransformPoint(head.position).y;
                        s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.up*target,2f*Time.deltaTime);
                    }
                }
            }
            else
            {
                freeSwim=false; swimPitch=0f;
                foreach(var s in subjects) { s.transform.localRotation=Quaternion.identity; s.transform.localPosition=Vector3.MoveTowards(s.transform.localPosition,Vector3.zero,4f*Time.deltaTime); }
                bool wasGrounded=body.isGrounded;
                if (wasGrounded && verticalSpeed<=0f)
                {
                    // A small constant downward speed keeps the controller pressed to the ground;
                    // landing opens a 0.12 s Land window.
                    verticalSpeed=-2f;
                    if (airborne) { airborne=false; landUntil=Time.time+.12f; }
                }
                if (i.jump && wasGrounded && !dead && !waterLeap)
                {
                    verticalSpeed=jumpSpeed;
                    airborne=true;
                    airVelocity=move*speed;
                    landUntil=0f;
                }
                // Walking off a ledge counts as airborne once the fall is faster than the -2
                // ground value, and the horizontal velocity is frozen at that point.
                if (!wasGrounded && !airborne && verticalSpeed < -2.1f)
                { airborne=true; airVelocity=move*speed; }
                Vector3 horizontal=airborne?airVelocity:move*speed;
                if(dead) horizontal=Vector3.zero;
                // Moves by the average of the old and new vertical speeds. Hitting a ceiling while
                // rising zeroes the upward speed.
                float before=verticalSpeed; verticalSpeed-=gravity*Time.deltaTime;
                if ((body.Move((horizontal+Vector3.up*((before+verticalSpeed)*.5f))*Time.deltaTime)&CollisionFlags.Above)!=0 && verticalSpeed>0f) verticalSpeed=0f;
                // Land shows only inside the window and when standing still; walking or backing up
                // shows Walk instead of Run.
                if (!dead) SetState(airborne?(verticalSpeed>0f?"Jump":"Fall"):(Time.time<landUntil && move.sqrMagnitude<.001f?"Land":(move.sqrMagnitude>.001f?(i.walk||m.y<0f?"Walk":"Run"):"Idle")));
            }
            // Falling below y = -30 on land respawns the hero.
            if (hero.position.y<-30f && !swimming) Teleport(spawn);
        }

        public Transform Head(NewVikingSubject s)
        {
            // Non-humanoid rigs use the first transform named bone_Head.
            if (!s.animator.isHuman) return FindBone(s.transform,"bone_Head");
            return s.animator.GetBoneTransform(HumanBodyBones.Head);
        }
        void LateUpdate()
        {
            if (!Ready) return;
            // While in a vehicle the hero is never submerged, but breath still ticks.
            if (vehicles && vehicles.Active) { submerged=false; breath.Tick(false,Time.deltaTime); return; }
            Transform head=Head(subjects[third?2:1]);
            float eyeY=head?head.position.y:hero.position.y+1.18f;
            // Hysteresis stops flicker: the eyes must drop 0.12 below the water to submerge but
            // only rise 0.06 above it to surface.
            submerged=(swimming||waterLeap) && (submerged ? eyeY<waterLevel+.06f : eyeY<waterLevel-.12f);
            breath.Tick(submerged,Time.deltaTime);
        }
        static Transform FindBone(Transform root,string name)
        { foreach(var t in root.GetComponentsInChildren<Transform>()) if(t.name==name) return t; return null; }
    }
}
