/*
 * Runs the hero's travel states: summoning and riding a pair of wolf mounts, and summoning,
 * walking to, boarding and rowing an owned skiff. The mode field is the single state machine. Each
 * frame, Tick advances casts, steers the boat and moves the mounted capsule, and returns true when
 * it handled movement itself. Approach may rewrite the caller's input frame to walk the hero
 * toward the hull. Initialize must run first, since Tick and BeginMount return early without it.
 * The wolf, rider and companion arrays exist only while mounted or rowing and are destroyed by
 * ClearRiders and Dismount.
 */
using DistantLands.Cozy; using System;
using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine; using UnityEngine.InputSystem;

namespace MeldeMex.LorbeVia.RegionV4
{
    public sealed class TravelVehicles : MonoBehaviour
    {
        /// <summary>
        /// MountCasting and Boarding are timed casts that Tick cancels on movement. Approaching
        /// walks the hero toward the skiff. Mounted and Rowing are the Active states.
        /// </summary>
        public enum Mode { OnFoot, MountCasting, Mounted, Boarding, Rowing, Approaching }
        public TravelControls controls;
        public GameObject nordicWolfPrefab, classicWolfPrefab, boatPrefab;
        public RuntimeAnimatorController ridingController;
        public Mode mode;
        public float mountCastSeconds = 1.5f, boardingSeconds = 10f, interactionRange = 3f;
        public float mountSpeedMultiplier = 1.6f, dazeSeconds = 4, dazeSpeedMultiplier = .5f;
        public TravelBoat boat;
        /// <summary>
        /// Membership sets passed to TravelBoat.MayBoard and TryBoard. The local player starts in
        /// its own party, and ToggleTestCompanion adds or removes the test rower.
        /// </summary>
        public readonly HashSet<string> Party = new HashSet<string> { "local-player" }, Raid = new HashSet<string>();
        public float castProgress, mountedSpeed;
        public string message = "";
        /// <summary>
        /// In each pair, index 0 is the classic copy on layer 30 and index 1 the nordic copy on
        /// layer 29.
        /// </summary>
        GameObject[] wolves; Animator[] wolfAnimators; TravelRiderPose[] riders, companions;
        CharacterController capsule; float castTime, lastHealth = -1, dazedUntil, mountVertical;
        Vector3 castStart;
        bool initialized;
        string wolfState = "";
        /// <summary>
        /// approachProgress is the last position where the hero had moved more than 0.15 units
        /// horizontally, and stuckTime counts the seconds since then.
        /// </summary>
        float approachTime, stuckTime; Vector3 approachProgress;
        public bool Active => mode == Mode.Mounted || mode == Mode.Rowing; public bool Casting => mode is Mode.MountCasting or Mode.Boarding;
        public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
        public bool CompanionTest => boat && boat.Crewed; public float DazedFor => Mathf.Max(0f, dazedUntil - Time.time);
        /// <summary>
        /// Returns the layer-29 rider at index 1, or null when fewer than two riders exist or that
        /// rider was destroyed.
        /// </summary>
        public NewVikingSubject VisibleRider { get { return riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null; } }
        public TravelRiderPose[] Riders => riders; public TravelRiderPose[] Companions => companions; public GameObject[] Wolves => wolves;

        /// <summary>
        /// Boards at once when already in reach; otherwise it switches to Approaching so Approach
        /// can walk the hero over. A repeat call while approaching first resets mode to OnFoot, so
        /// BeginBoarding's OnFoot check passes and the attempt restarts.
        /// </summary>
        public bool RequestBoarding()
        {
            if (!boat || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching)) { Notify("Return on foot before boarding."); return false; }
            if (mode == Mode.Approaching) mode = Mode.OnFoot;
            if (WithinReach()) return BeginBoarding();
            mode = Mode.Approaching; approachTime = stuckTime = 0; approachProgress = controls.Hero.position;
            Notify("Approaching skiff. Movement or Escape cancels.");
            return true;
        }

        /// <summary>
        /// Any player input cancels the approach. On reaching range it starts the boarding cast and
        /// clears input so the hero stops. Otherwise it gives up after 2.5 s without 0.15 units of
        /// horizontal progress or 60 s overall. It turns the hero toward the nearest hull point at
        /// up to 300 degrees per second and replaces input with a forward press.
        /// </summary>
        public void Approach(ref TravelControls.InputFrame input, float dt)
        {
            if (mode != Mode.Approaching) return;
            if (controls.dead || !boat || TravelControls.Movement(input).sqrMagnitude > .001f || Mathf.Abs(input.turn) > .001f || Mathf.Abs(input.vertical) > .001f || input.jump || input.rightMouse)
            { CancelCast("Approach cancelled."); return; }
            if (WithinReach()) { mode = Mode.OnFoot; BeginBoarding(); input = default; return; }
            approachTime += dt; stuckTime += dt;
            var progress = Vector3.ProjectOnPlane(controls.Hero.position - approachProgress, Vector3.up);
            if (progress.magnitude > .15f) { approachProgress = controls.Hero.position; stuckTime = 0; }
            if (stuckTime > 2.5f || approachTime > 60f) { CancelCast("The route to the skiff is blocked. Move around the obstacle and try again."); return; }
            var hull = Find(boat.hull, "Hull").GetComponent<Renderer>().bounds;
            var eye = controls.Hero.position + Vector3.up * .65f;
            var toward = Vector3.ProjectOnPlane(hull.ClosestPoint(eye) - controls.Hero.position, Vector3.up);
            if (toward.sqrMagnitude > .01f) controls.Hero.rotation = Quaternion.RotateTowards(controls.Hero.rotation, Quaternion.LookRotation(toward), 300f * dt);
            input = new TravelControls.InputFrame { forward = 1, walk = controls.walking };
            // While swimming deeper than 1.12 below the water level, a half vertical input is
            // added on top of the forward press.
            if (controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f) input.vertical = .5f;
        }
        public void Initialize(TravelControls c)
        {
            controls=c; capsule=c.Hero.GetComponent<CharacterController>(); lastHealth=c.world.player.Health; initialized=true;
        }
        public void Notify(string s) { message=s; if (controls.hud) controls.hud.Notify(s); }
        /// <summary>
        /// Acts as a toggle, dismounting when already mounted. Starting the cast records castStart,
        /// so Tick can cancel it once the hero drifts more than 0.25 units.
        /// </summary>
        public bool BeginMount()
        {
            if (mode==Mode.Mounted) { Dismount(); return true; }
            if (!initialized || controls.dead || controls.swimming || mode!=Mode.OnFoot || !controls.Grounded) { Notify("Stand on clear land to call your wolf."); return false; }
            mode=Mode.MountCasting; castTime=0; castStart=controls.Hero.position; castProgress=0; return true;
        }
        public bool BeginBoarding()
        {
            if (!boat || controls.dead || mode!=Mode.OnFoot) { Notify("Return on foot before boarding."); return false; }
            if (!WithinReach()) { Notify("Move closer to your skiff."); return false; }
            if (!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)) { Notify("You must belong to the owner's party or raid."); return false; }
            // Tick completes this cast after boardingSeconds (10 by default) of standing still
            // within reach, and BoardNow then checks access again.
            mode=Mode.Boarding; castTime=0; castProgress=0; castStart=controls.Hero.position; Notify("Boarding skiff — stay still for ten seconds."); return true;
        }
        public bool WithinReach()
        {
            if (!boat) return false;
            var r=Find(boat.hull,"Hull").GetComponent<Renderer>(); Vector3 eye=controls.Hero.position+Vector3.up*.65f;
            // Measured from a point 0.65 above the hero's feet to the closest point on the Hull
            // renderer bounds. With interactionRange 3, a hull edge 2.9 away is in reach and one
            // 3.1 away is not.
            return Vector3.Distance(r.bounds.ClosestPoint(eye),eye)<=interactionRange;
        }
        public bool PointAtBoat(Vector2 screenPoint,out Ray ray)
        {
            // In split view, a click on the left half of the screen casts through the world's
            // reference camera instead of the follow camera.
            var cam=controls.cameraControl.GetComponent<Camera>(); if (controls.world.split && screenPoint.x<Screen.width*.5f) cam=controls.world.referenceCamera;
            ray=cam.ScreenPointToRay(screenPoint);
            if (!boat) return false;
            // Takes the nearest hit, triggers included, skipping character controllers so the
            // hero's own capsule cannot hide the hull.
            var hit = Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).FirstOrDefault(h => h.collider && !h.collider.GetComponent<CharacterController>());
            return hit.transform != null && hit.transform.IsChildOf(boat.transform);
        }
        public void CancelCast(string reason="Boarding cancelled.")
        {
            if (!Casting && mode!=Mode.Approaching) return;
            mode=Mode.OnFoot; castTime=castProgress=0; Notify(reason);
        }
        public void SummonBoat()
        {
            if (controls.dead || Active || Casting || mode==Mode.Approaching) { Notify("Leave your current travel state first."); return; }
            if (!boat) CreateBoat(); if (boat.Piloted) { Notify("The skiff is occupied."); return; }
            bool placed = false; var old = boat.transform.position;
            // Searches rings from 3 to 42 units in 3-unit steps, each with 12 directions 30
            // degrees apart starting at the hero's facing, and keeps the first navigable spot at
            // water level. That is at most 14 × 12 = 168 candidates, nearest ring first.
            for (float d = 3f; d <= 42f && !placed; d += 3f)
                for (int i = 0; i < 12 && !placed; i++)
                {
                    float a = (controls.Hero.eulerAngles.y + i * 30) * Mathf.Deg2Rad;
                    var p = controls.Hero.position + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * d; p.y = controls.waterLevel;
                    var rot = Quaternion.Euler(0, controls.Hero.eulerAngles.y, 0);
                    if (boat.Navigable(p, rot)) { boat.transform.SetPositionAndRotation(p, rot); boat.gameObject.SetActive(true); placed = true; }
                }
            // When nothing fits, the boat returns to where it was before the search.
            if (!placed) { boat.transform.position = old; Notify("Reach a coast with enough water for the skiff."); return; }
            boat.Save(); Notify("Your skiff is nearby. Right-click its hull to board.");
        }
        void CreateBoat()
        {
            // Builds two copies of the skiff model under one kinematic root, one on layer 29 and
            // one on layer 30, matching the layer split used for wolves and riders. Both hulls get
            // non-convex mesh colliders, but the layer-30 copy excludes every layer, so only the
            // layer-29 hull collides.
            var root = new GameObject("Owned Crimson Skiff");
            // The Forward axis child turns the instantiated prefab 180 degrees about Y inside each
            // model.
            Transform Model(string name) { var m=new GameObject(name).transform; m.SetParent(root.transform,false); var axis=new GameObject("Forward axis").transform; axis.SetParent(m,false); axis.localRotation=Quaternion.Euler(0,180,0); Instantiate(boatPrefab, axis); return m; }
            boat=root.AddComponent<TravelBoat>(); var body=root.AddComponent<Rigidbody>(); body.isKinematic=true; body.useGravity=false;
            var saltrock=Model("Saltrock skiff"); var westfall=Model("Westfall skiff"); Layer(saltrock,29); Layer(westfall,30);
            boat.Initialize(saltrock,westfall,controls.waterLevel);
            foreach (var m in new[]{saltrock,westfall}) { var hull=Find(m,"Hull"); var col=hull.gameObject.AddComponent<MeshCollider>(); col.sharedMesh=hull.GetComponent<MeshFilter>().sharedMesh; col.convex=false; if (m==westfall) col.excludeLayers=~0; }
            root.transform.position=new Vector3(-165,controls.waterLevel,-190);
            if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
        }
        /// <summary>
        /// Creates the skiff only when a save file exists at a path relative to the project data
        /// folder.
        /// </summary>
        public void RestoreSavedBoat() { if (File.Exists(Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v04/LocalSave/owned-skiff.json"))) CreateBoat(); }
        void MountNow()
        {
            // Clearing wolfState forces Tick to cross-fade both animators on the first mounted
            // frame, and the daze and vertical speed start at zero.
            mode=Mode.Mounted; castProgress=0; mountVertical=0; wolfState=""; dazedUntil=0; wolves=new GameObject[2]; wolfAnimators=new Animator[2]; riders=new TravelRiderPose[2];
            for (int i=0;i<2;i++)
            {
                wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount"); wolves[i].transform.SetParent(controls.Hero,false); wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);
                Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform); Layer(wolves[i].transform,i==0?30:29);
                wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>(); riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);
            }
            // Enlarges the character capsule for the mount (height 2.4, radius 0.45); Dismount
            // restores height 1.84 and radius 0.28.
            HideFoot(); capsule.height=2.4f; capsule.center=new Vector3(0,1.22f,0); capsule.radius=.45f; controls.state="Mounted"; controls.cameraControl.focusHeight=2.1f;
            Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
        }
        TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing)
        {
            var r=Instantiate(controls.classicPrefab); Layer(r.transform,reference?30:29); r.SetEquipment(controls.armor,false,false);
            var eq=r.GetComponent<NewVikingEquipment>(); eq.beltEquipped=controls.belt; eq.Apply();
            // Rowing riders face 180 degrees and take their heading from the boat; mounted riders
            // follow the hero.
            var pose=r.gameObject.AddComponent<TravelRiderPose>(); pose.Initialize(r,ridingController); pose.seat=seat; pose.heading=rowing?boat.transform:controls.Hero; pose.rowing=rowing; pose.facing=rowing?180:0; return pose;
        }
        public void RefreshEquipment()
        {
            foreach (var group in new[]{riders,companions}) if (group != null) foreach (var p in group) if (p)
            {
                p.subject.SetEquipment(controls.armor,false,false); var eq=p.subject.GetComponent<NewVikingEquipment>(); eq.beltEquipped=controls.belt; eq.Apply();
            }
        }
        /// <summary>
        /// Cancels any cast or approach, then unwinds the mounted or rowing state. When rowing,
        /// unlike LeaveBoat, it re-enables the capsule without searching for an exit spot.
        /// </summary>
        public void ExitForDeathOrRevive()
        {
            CancelCast("Boarding cancelled.");
            if (mode==Mode.Mounted) { Dismount(); }
            if (mode==Mode.Rowing) { boat.Leave("local-player"); ClearRiders(); mode=Mode.OnFoot; capsule.enabled=true; ShowFoot(); }
        }
        void BoardNow()
        {
            // The owner may have moved away while the ten-second cast was in progress.  Revalidate at the moment
            // of boarding rather than relying solely on the BeginBoarding() reach test.
            if (!WithinReach() || !boat.TryBoard("local-player",Party,Raid,out var deny))
            { CancelCast("Boarding is no longer available."); return; }
            // The capsule is disabled because Tick pins the hero transform to the boat while
            // rowing. Swimming flags and breath are reset.
            mode=Mode.Rowing; castProgress=0; capsule.enabled=false; HideFoot(); controls.swimming=controls.submerged=false; controls.state="Rowing"; controls.breath.ResetAir();
            // The player's riders use the seats and grips of station 1, while ToggleTestCompanion
            // uses station 0.
            riders=new TravelRiderPose[2]; for(int i=0;i<2;i++) { riders[i]=CreateRider(i==0,boat.Seat(false,i==0),true); riders[i].leftGrip=boat.Grip(1,false,i==0); riders[i].rightGrip=boat.Grip(1,true,i==0); }
            controls.cameraControl.focusHeight=1.15f; controls.cameraControl.yaw=boat.transform.eulerAngles.y; Notify("Aboard your skiff. Use Leave Boat to disembark.");
        }
        void HideFoot() { foreach (var s in controls.subjects) s.gameObject.SetActive(false); }
        void ShowFoot() { controls.state="Idle"; controls.subjects[0].gameObject.SetActive(true); controls.SelectThird(controls.third); controls.Equipment(); foreach (var s in controls.subjects) if (s.gameObject.activeSelf) s.SetState("Idle",0); controls.cameraControl.focusHeight=1.35f; }
        void ClearRiders()
        {
            if (riders != null) foreach (var r in riders) if (r) Destroy(r.gameObject); riders=null;
            if (companions != null) foreach (var r in companions) if (r) Destroy(r.gameObject); companions=null;
        }
        public void Dismount()
        {
            if (mode!=Mode.Mounted) return; ClearRiders();
            if (wolves!=null) foreach (var w in wolves) if (w) Destroy(w); wolves=null;
            // Teleporting to the current position after shrinking the capsule keeps the hero where
            // the mount stood.
            mode=Mode.OnFoot; capsule.height=1.84f; capsule.center=new Vector3(0,.93f,0); capsule.radius=.28f; ShowFoot(); controls.Teleport(controls.Hero.position); Notify("Dismounted.");
        }
        public bool LeaveBoat()
        {
            if (mode!=Mode.Rowing) return false;
            Vector3 exit=default; bool clear=false;
            // Samples six points, 1.45 out on either side of the hull and at its middle, 1.7 back
            // and 1.7 forward, starting 2 units up. Each point drops to the nearest non-boat
            // layer-29 surface within 25 units plus 0.06, but never lower than 1 below the water
            // level.
            foreach (var side in new float[]{1,-1}) foreach (var off in new float[]{0,-1.7f,1.7f})
            {
                var p=boat.transform.TransformPoint(new Vector3(side*1.45f,2,off)); var hit=Physics.RaycastAll(p,Vector3.down,25,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(boat.transform)).OrderBy(h=>h.distance).FirstOrDefault(); p.y=hit.collider?Mathf.Max(hit.point.y+.06f,controls.waterLevel-1):controls.waterLevel-1;
                // A point is accepted when a 0.29-radius capsule from 0.32 to 1.55 above it
                // overlaps nothing on layer 29 except the hero.
                if (!Physics.OverlapCapsule(p+Vector3.up*.32f,p+Vector3.up*1.55f,.29f,1<<29,QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(controls.Hero))) { exit=p; clear=true; break; }
            }
            if (!clear) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
            boat.Leave("local-player"); ClearRiders(); mode=Mode.OnFoot; controls.Teleport(exit); ShowFoot(); Notify("You left the skiff. Its position and cargo are saved."); return true;
        }
        public bool ToggleTestCompanion()
        {
            if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
            // With a second rower aboard, the call removes them and their riders; otherwise it
            // adds the test rower to the party so TryBoard admits them.
            if (boat.Crewed)
            {
                boat.Leave(boat.Second);
                if (companions != null) foreach (var p in companions) if (p) Destroy(p.gameObject);
                companions=null; Party.Remove("local-test-rower"); return true;
            }
            Party.Add("local-test-rower");
            if (!boat.TryBoard("local-test-rower",Party,Raid,out var deny)) { Notify(deny); return false; }
            companions=new TravelRiderPose[2];
            for(int i=0;i<2;i++) { var p=CreateRider(i==0,boat.Seat(true,i==0),true); p.leftGrip=boat.Grip(0,false,i==0); p.rightGrip=boat.Grip(0,true,i==0); companions[i]=p; }
            Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");
            return true;
        }
        /// <summary>
        /// Damage interrupts casts and approaches. While mounted it also starts a daze of
        /// dazeSeconds, which halves speed with the default dazeSpeedMultiplier of 0.5.
        /// </summary>
        public void OnDamage() { if (Casting || mode==Mode.Approaching) CancelCast("Interaction interrupted by damage."); if (mode==Mode.Mounted) { dazedUntil=Time.time+dazeSeconds; Notify("Dazed — mount speed reduced."); } }
        public bool Tick(TravelControls.InputFrame input,float dt)
        {
            if (!initialized) return false;
            // Damage is detected as any drop in player health since the previous frame.
            float hp=controls.world.player.Health; if(hp<lastHealth) OnDamage(); lastHealth=hp;
            if (!controls.testInput && !TravelHud.Typing) { if(Input.GetKeyDown(KeyCode.Z)) BeginMount(); if (Input.GetKeyDown(KeyCode.R)) SummonBoat(); if(Input.GetKeyDown(KeyCode.Escape) && (Casting || mode==Mode.Approaching)) CancelCast("Boarding cancelled."); }
            Vector2 move=TravelControls.Movement(input);
            if (Casting)
            {
                // The distance check is against castStart, so any displacement over 0.25 cancels,
                // not only input. Progress is castTime over the cast length: a 1.5 s mount cast at
                // 0.75 s shows 0.5.
                if (controls.dead || move.sqrMagnitude>.001f || input.jump || Vector3.Distance(castStart,controls.Hero.position)>.25f || (mode==Mode.Boarding && !WithinReach())) CancelCast("Interaction cancelled by movement.");
                else { castTime+=dt; castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds)); if (castProgress>=1) { if(mode==Mode.Boarding) BoardNow(); else MountNow(); } }
            }
            // The boat ticks every frame but only receives movement while rowing, using the hero's
            // yaw and swimSpeed.
            if (boat) boat.Tick(mode==Mode.Rowing?move:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
            if (mode==Mode.Rowing)
            {
                if (input.jump) { if (LeaveBoat()) controls.suppressJumpUntilRelease = true; return true; }
                // Pins the hero to the boat and returns true to report that travel handled this
                // frame.
                controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation); controls.submerged=controls.swimming=false; return true;
            }
            if (mode!=Mode.Mounted) return false;
            if (controls.dead) { ExitForDeathOrRevive(); controls.dead=true; return false; }
            // Downward speed is held at -2 while grounded rather than accumulating; a grounded
            // jump sets jumpSpeed, and then gravity is applied.
            if (capsule.isGrounded && mountVertical<0) mountVertical=-2; if (input.jump&&capsule.isGrounded) mountVertical=controls.jumpSpeed; mountVertical-=controls.gravity*dt;
            float baseSpeed = input.walk ? controls.walkSpeed : controls.runSpeed;
            // With runSpeed 6, mounted speed is 6 × 1.6 = 9.6, or 4.8 while dazed; moving backward
            // multiplies it by 0.55 again, e.g. 9.6 → 5.28.
            mountedSpeed=baseSpeed*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1);
            if(move.y<0) mountedSpeed*=.55f;
            Vector3 mount=controls.Hero.forward*move.y*mountedSpeed+controls.Hero.right*move.x*mountedSpeed; capsule.Move((mount+Vector3.up*mountVertical)*dt);
            bool moving = move.sqrMagnitude >= .01f;
            string s=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):(!moving?"Idle":(input.walk?"Walk":"Run"));
            // Both wolves are cross-faded only when the chosen state name changes.
            if(wolfState!=s) { wolfState=s; foreach(var a in wolfAnimators) a.CrossFadeInFixedTime(s,.16f,0,0f); }

            // Moving is the only horizontal locomotion command.  The wolves follow it; releasing the movement
            // keys stops them exactly as it stops walking or running.
            if (controls.Hero.position.y < controls.waterLevel - .8f && !MineInteriorRegion.IsDry(controls.Hero.position + Vector3.up * .6f)) { Dismount(); Notify("The wolf dismounts in deep water."); return false; }
            // Reached only when the deep-water check did not dismount. That check compares a point
            // 0.6 above the feet against 0.8 below the water level and ignores mine interiors.
            return true;
        }
        /// <summary>
        /// Searches the root and all descendants, inactive ones included, and returns null when no
        /// name matches exactly.
        /// </summary>
        public static Transform Find(Transform root,string name)=>root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
        /// <summary>
        /// Sets the layer on the root and every descendant, inactive ones included.
        /// </summary>
        public static void Layer(Transform root,int layer) { foreach(var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer=layer; }
    }
}
