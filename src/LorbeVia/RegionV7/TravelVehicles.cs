/*
 * Runs the player's travel vehicles, a summoned wolf mount and a rowable skiff, by moving the hero
 * between the on-foot, casting, mounted, boarding, rowing and approaching modes. Offline, Tick
 * runs the timed casts, skiff movement and mounted locomotion locally. In shared play, actions go
 * out as realm commands, and SyncSharedVehicles rebuilds the local pose from the realm's boat
 * records and the self entry. The first shared sync hides the offline skiff and
 * RestoreSharedVehicles brings it back. Initialize must run before Tick or sync do anything.
 */
using System;
using System.Collections;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Random=UnityEngine.Random;
namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class TravelVehicles:MonoBehaviour
    {
        /// <summary>
        /// Casting covers MountCasting and Boarding, and Active covers Mounted and Rowing.
        /// Approaching is the walk-to-skiff state that Approach drives.
        /// </summary>
        public enum Mode{OnFoot,MountCasting,Mounted,Boarding,Rowing,Approaching}
        public TravelControls controls;
        public GameObject nordicWolfPrefab,classicWolfPrefab,boatPrefab;
        public RuntimeAnimatorController ridingController;
        /// <summary>
        /// Keyed by the realm's boat record id. SyncSharedVehicles creates, updates and destroys
        /// these entries to mirror realm.Environment.boats.
        /// </summary>
        readonly Dictionary<string,TravelBoat>sharedBoats=new Dictionary<string,TravelBoat>();
        TravelBoat offlineBoat;
        /// <summary>
        /// sharedSaved is set while the offline skiff is stashed. While sharedLocalOperation is
        /// true, SharedMode reads false, so calls such as Dismount take their local path instead of
        /// sending commands.
        /// </summary>
        bool sharedSaved,offlineBoatVisible,sharedLocalOperation;
        /// <summary>
        /// Vehicle id the shared rowing pose was built for. It is empty when not aboard, which lets
        /// the next sync detect a change of skiff.
        /// </summary>
        string aboardId="";
        float nextBoatInput,sharedHeading;
        bool sharedBoardingPending;
        /// <summary>
        /// Generation counter. Any increment makes a running BoardWhenSettled coroutine stop at its
        /// next check.
        /// </summary>
        int sharedBoardingRequest;
        public Mode mode=Mode.OnFoot;
        /// <summary>
        /// Durations are in seconds. Shared code multiplies them by 1000 to compare against the
        /// realm's server timestamps.
        /// </summary>
        public float mountCastSeconds=1.5f,boardingSeconds=10f,interactionRange=3,mountSpeedMultiplier=1.6f,dazeSeconds=4,dazeSpeedMultiplier=.5f;
        /// <summary>
        /// riders and companions each hold two poses. Index 0 is built as the reference copy on
        /// layer 30 and index 1 on layer 29, the same split the skiff models and wolves use.
        /// </summary>
        public TravelBoat boat;GameObject[]wolves;Animator[]wolfAnimators;TravelRiderPose[]riders,companions;CharacterController capsule;
        /// <summary>
        /// wolfState holds the last animator state crossfaded into, so a crossfade is issued only
        /// when the state changes.
        /// </summary>
        public float castProgress,mountedSpeed;float castTime,lastHealth,dazedUntil,mountVertical;Vector3 castStart;bool initialized;string wolfState="",message="";
        /// <summary>
        /// Party starts with the local player so it may board its own skiff. The boarding checks
        /// consult both sets.
        /// </summary>
        public readonly HashSet<string>Party=new HashSet<string>{"local-player"},Raid=new HashSet<string>();
        /// <summary>
        /// Only acts while mounted. A "Land" motion is shown as Idle, and a repeated motion is
        /// ignored.
        /// </summary>
        public void PresentInputMount(string motion)
        {
            if(mode!=Mode.Mounted||wolfAnimators==null)return;
            var requested=motion=="Land"?"Idle":motion;
            if(wolfState==requested)return;
            wolfState=requested;
            foreach(var animator in wolfAnimators)if(animator)animator.CrossFadeInFixedTime(requested,.16f,0,0f);
        }
        SaltrockRealm SharedRealm=>SaltrockRealm.Shared;
        /// <summary>
        /// Shared only when a shared realm exists, reports a shared world, and ClearSharedPose is
        /// not running.
        /// </summary>
        public bool SharedMode=>!sharedLocalOperation&&SharedRealm&&SharedRealm.SharedWorld;
        /// <summary>
        /// In shared mode this is the first shared skiff owned by the local player's id; offline it
        /// is the single local skiff.
        /// </summary>
        public TravelBoat MapBoat=>SharedMode?sharedBoats.Values.FirstOrDefault(b=>b&&b.Owner==SharedRealm.Self.id):boat;
        float SharedMovementScale=>controls?controls.SharedMovementScale:1;
        public IEnumerable<TravelBoat>SharedBoats=>sharedBoats.Values;
        /// <summary>
        /// Returns null for a null or empty id, or for an id with no mirrored skiff.
        /// </summary>
        public TravelBoat SharedBoat(string id){TravelBoat boat;return string.IsNullOrEmpty(id)||!sharedBoats.TryGetValue(id,out boat)?null:boat;}
        public void SyncSharedVehicles(SaltrockRealm realm)
        {
            if(!initialized||realm.Environment==null)return;
            // The first sync after Initialize hides the offline skiff and stores it with its
            // visibility, so RestoreSharedVehicles can put it back exactly.
            if(!sharedSaved)
            {
                offlineBoat=boat;
                offlineBoatVisible=boat&&boat.gameObject.activeSelf;
                if(boat)boat.gameObject.SetActive(false);
                boat=null;
                sharedSaved=true;
            }
            var ids=new HashSet<string>();
            foreach(var record in realm.Environment.boats)
            {
                ids.Add(record.id);
                TravelBoat item;
                // New or destroyed entries are rebuilt. CreateBoat writes the boat field, so the
                // previous value is held in offline and put back afterwards.
                if(!sharedBoats.TryGetValue(record.id,out item)||!item)
                {
                    var offline=boat;CreateBoat(true);item=boat;boat=offline;item.name="Shared Crimson Skiff";item.transform.SetParent(transform,false);sharedBoats[record.id]=item;
                }
                item.ApplyShared(record,realm.ServerNow,Time.deltaTime,controls);
            }
            // Keys are copied to an array because entries are removed while iterating. Skiffs with
            // no matching record are destroyed.
            foreach(var id in sharedBoats.Keys.ToArray())if(!ids.Contains(id)){if(sharedBoats[id])Destroy(sharedBoats[id].gameObject);sharedBoats.Remove(id);}
            var self=realm.Self;var own=SharedBoat(self.vehicle);
            if(own)
            {
                // The rowing pose is rebuilt only when the player switched to another skiff or was
                // not yet rowing. Otherwise the boat field is just re-pointed.
                if(aboardId!=self.vehicle||mode!=Mode.Rowing)
                {
                    ClearSharedPose();boat=own;aboardId=self.vehicle;mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();
                    controls.swimming=controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();
                    // Riders sit on the side that matches the player's role on the skiff. When the
                    // player is the boat's Second they take grips from station 0, otherwise from
                    // station 1.
                    var operatorSeat=own.Second==self.id;riders=new TravelRiderPose[2];var otherSeat=operatorSeat?0:1;
                    for(var i=0;i<2;i++){riders[i]=CreateRider(i==0,own.Seat(operatorSeat,i==0),true);riders[i].leftGrip=own.Grip(otherSeat,false,i==0);riders[i].rightGrip=own.Grip(otherSeat,true,i==0);}
                    controls.cameraControl.focusHeight=1.15f;sharedHeading=own.transform.eulerAngles.y;
                }
                else boat=own;
                // The hero follows the skiff every sync, so the camera and interaction checks
                // track the hull.
                controls.Hero.SetPositionAndRotation(own.transform.position,own.transform.rotation);
            }
            else if(self.mounted)
            {
                if(mode!=Mode.Mounted){ClearSharedPose();MountNow();}
            }
            else
            {
                if(mode==Mode.Mounted||mode==Mode.Rowing)ClearSharedPose();
                // Progress comes from server time left. With 10 s boarding, 4000 ms left gives 1 -
                // 4000/10000 = 0.6.
                if(self.boarding!=null){mode=Mode.Boarding;boat=SharedBoat(self.boarding.boat);castProgress=Mathf.Clamp01((float)(1-(self.boarding.until-realm.ServerNow)/(boardingSeconds*1000)));}
                else if(self.mountAt>realm.ServerNow){mode=Mode.MountCasting;castProgress=Mathf.Clamp01((float)(1-(self.mountAt-realm.ServerNow)/(mountCastSeconds*1000)));}
                else if(Casting&&!sharedBoardingPending){mode=Mode.OnFoot;castProgress=0;}
            }
            // Falls back to a shared skiff owned by the player, so summon and board targeting keep
            // a boat when not aboard.
            if(!boat)boat=sharedBoats.Values.FirstOrDefault(b=>b.Owner==self.id);
            foreach(var player in realm.snapshot.players)if(player.id!=self.id)realm.UpdateTravelPeer(player);
        }
        /// <summary>
        /// Tears down any mounted or rowing pose using local code paths. Incrementing the request
        /// counter also cancels a pending BoardWhenSettled.
        /// </summary>
        void ClearSharedPose()
        {
            sharedBoardingPending=false;
            sharedBoardingRequest++;
            sharedLocalOperation=true;
            // The full Dismount and ShowFoot path runs only when the hero, camera, capsule and
            // every subject still exist. Otherwise only riders and wolves are destroyed.
            var liveRider=controls&&controls.Hero&&controls.cameraControl&&capsule&&controls.subjects!=null&&controls.subjects.All(s=>s);
            try
            {
                if(mode==Mode.Mounted&&liveRider)Dismount();
                else
                {
                ClearRiders();if(wolves!=null)foreach(var wolf in wolves)if(wolf)Destroy(wolf);wolves=null;mode=Mode.OnFoot;if(capsule)capsule.enabled=true;if(liveRider)ShowFoot();
                }
                aboardId="";
            }
            finally{sharedLocalOperation=false;}
        }
        /// <summary>
        /// Starts a local settle wait instead of sending boarding at once, because the server
        /// checks the position it last received.
        /// </summary>
        bool BeginSharedBoarding()
        {
            if(!boat||!boat.SharedView||sharedBoardingPending)return false;
            sharedBoardingPending=true;mode=Mode.Boarding;castProgress=0;
            StartCoroutine(BoardWhenSettled(++sharedBoardingRequest,boat.SharedId));
            return true;
        }
        /// <summary>
        /// Sends boat-board after the hero has stayed horizontally still for 0.2 s and is within
        /// 0.08 units of the server's x/z for the player. It gives up after 3 unscaled seconds.
        /// </summary>
        IEnumerator BoardWhenSettled(int request,string id)
        {
            var previous=controls.Hero.position;float stable=0;
            var deadline=Time.unscaledTime+3;
            while(sharedBoardingPending&&request==sharedBoardingRequest&&SharedMode&&Time.unscaledTime<deadline)
            {
                yield return null;
                if(!sharedBoardingPending||request!=sharedBoardingRequest||!SharedMode||!controls||!controls.Hero)yield break;
                var position=controls.Hero.position;
                var delta=Vector3.ProjectOnPlane(position-previous,Vector3.up);
                // Any frame with more than 0.01 units of horizontal motion (squared 0.0001) resets
                // the stillness timer. At 60 fps that means about 12 still frames in a row.
                previous=position;stable=delta.sqrMagnitude<.0001f?stable+Time.unscaledDeltaTime:0;
                var self=SharedRealm.Self;var distance=Vector2.Distance(new Vector2(position.x,position.z),new Vector2(self.x,self.z));
                if(stable>=.2f&&distance<=.08f)
                {
                    sharedBoardingPending=false;
                    SharedRealm.Command("boat-board",("boat",(object)id));
                    yield break;
                }
            }
            // The timeout message and reset apply only if no newer request or cancel replaced this
            // one.
            if(request==sharedBoardingRequest&&sharedBoardingPending)
            {
                sharedBoardingPending=false;mode=Mode.OnFoot;
                Notify("Stand still beside the skiff before boarding.");
            }
        }
        /// <summary>
        /// Reverses the first-sync stash: clears the pose, destroys every mirrored skiff and
        /// restores the offline skiff with its earlier visibility.
        /// </summary>
        public void RestoreSharedVehicles()
        {
            if(!sharedSaved)return;
            ClearSharedPose();
            foreach(var item in sharedBoats.Values)if(item)Destroy(item.gameObject);
            sharedBoats.Clear();boat=offlineBoat;if(boat)boat.gameObject.SetActive(offlineBoatVisible);
            offlineBoat=null;sharedSaved=false;
        }
        /// <summary>
        /// Builds a throwaway skiff only to test Navigable and sends every valid spot to the
        /// server. It searches 14 rings from radius 3 to 42, each with 12 directions 30° apart
        /// starting at the hero's facing, and stops at 64 candidates.
        /// </summary>
        void SummonSharedBoat()
        {
            if(controls.dead||Active||Casting){Notify("Leave your current travel state first.");return;}
            var offline=boat;CreateBoat(true);var candidate=boat;boat=offline;var placements=new List<Dictionary<string,object>>();
            for(float radius=3;radius<=42&&placements.Count<64;radius+=3)
            {
                for(int k=0;k<12&&placements.Count<64;k++)
                {
                    var d=(controls.Hero.eulerAngles.y+k*30)*Mathf.Deg2Rad;
                    var p=controls.Hero.position+new Vector3(Mathf.Sin(d),0,Mathf.Cos(d))*radius;p.y=controls.waterLevel;
                    if(candidate.Navigable(p,Quaternion.Euler(0,controls.Hero.eulerAngles.y,0)))placements.Add(new Dictionary<string,object>{{"x",p.x},{"z",p.z},{"yaw",controls.Hero.eulerAngles.y}});
                }
            }
            // The probe skiff is destroyed whether or not any spot was found.
            Destroy(candidate.gameObject);
            if(placements.Count==0){Notify("Reach a coast with enough water for the skiff.");return;}
            SharedRealm.Command("boat-summon",("candidates",(object)placements));
        }

        /// <summary>
        /// Caches the hero's CharacterController and the current health, which Tick compares
        /// against to detect damage.
        /// </summary>
        public void Initialize(TravelControls c){controls=c;capsule=c.Hero.GetComponent<CharacterController>();lastHealth=c.world.player.Health;initialized=true;}
        public void Notify(string s){message=s;if(controls.hud)controls.hud.Notify(s);}
        public bool BeginMount()
        {
            // Shared play only sends the toggle; the resulting state arrives through
            // SyncSharedVehicles.
            if(SharedMode){SharedRealm.Command(mode==Mode.Mounted?"dismount":"mount");return true;}
            if(mode==Mode.Mounted){Dismount();return true;}
            if(!initialized||controls.dead||controls.swimming||mode!=Mode.OnFoot||!controls.Grounded){Notify("Stand on clear land to call your wolf.");return false;}
            // castStart is kept so Tick can cancel the cast if the hero drifts more than 0.25
            // units.
            mode=Mode.MountCasting;castTime=0;castStart=controls.Hero.position;castProgress=0;return true;
        }
        public bool BeginBoarding()
        {
            if(SharedMode)return BeginSharedBoarding();
            if(!boat||controls.dead||mode!=Mode.OnFoot){Notify("Return on foot before boarding.");return false;}
            if(!WithinReach()){Notify("Move closer to your skiff.");return false;}
            if(!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)){Notify("You must belong to the owner's party or raid.");return false;}
            mode=Mode.Boarding;castTime=0;castProgress=0;castStart=controls.Hero.position;Notify("Boarding skiff — stay still for ten seconds.");return true;
        }
        /// <summary>
        /// Measures from a point 0.65 above the hero's origin to the closest point on the hull
        /// renderer's bounding box. It passes within interactionRange (3 by default).
        /// </summary>
        public bool WithinReach()
        {
            if(!boat)return false;var hull=Find(boat.hull,"Hull").GetComponent<Renderer>();var center=controls.Hero.position+Vector3.up*.65f;
            return Vector3.Distance(hull.bounds.ClosestPoint(center),center)<=interactionRange;
        }
        public bool PointAtBoat(Vector2 screenPoint,out Ray ray)
        {
            // In split screen, clicks on the left half of the screen are cast through the
            // reference camera.
            var camera=controls.cameraControl.GetComponent<Camera>();if(controls.world.split&&screenPoint.x<Screen.width*.5f)camera=controls.world.referenceCamera;ray=camera.ScreenPointToRay(screenPoint);
            if(SharedMode)
            {
                // Takes the nearest hit within 100 units, including triggers and skipping
                // CharacterController colliders, so the hero's own capsule never blocks the pick.
                var hit=Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>());
                var candidate=hit.collider?hit.collider.GetComponentInParent<TravelBoat>():null;
                // In shared mode, clicking any shared skiff makes it the current boat target.
                if(candidate&&candidate.SharedView){boat=candidate;return true;}
                return false;
            }
            if(!boat)return false;
            var nearest=Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>());
            // Offline, the pick counts only if the nearest hit belongs to the current skiff's
            // hierarchy.
            return nearest.transform!=null&&nearest.transform.IsChildOf(boat.transform);
        }
        /// <summary>
        /// Does nothing unless casting or approaching. Shared play also invalidates the settle wait
        /// and tells the server to cancel.
        /// </summary>
        public void CancelCast(string reason="Boarding cancelled."){if(!Casting&&mode!=Mode.Approaching)return;if(SharedMode){sharedBoardingPending=false;sharedBoardingRequest++;SharedRealm.Command("travel-cancel");}mode=Mode.OnFoot;castTime=castProgress=0;Notify(reason);}

        public void SummonBoat()
        {
            if(SharedMode){SummonSharedBoat();return;}
            if(controls.dead||Active||Casting||mode==Mode.Approaching){Notify("Leave your current travel state first.");return;}
            if(!boat)CreateBoat();
            if(boat.Piloted){Notify("The skiff is occupied.");return;}
            bool placed=false;var oldPosition=boat.transform.position;
            // Same ring search as the shared summon, but the skiff moves to the first navigable
            // spot, tried nearest ring first and facing direction first, and is turned to the
            // hero's yaw.
            for(float radius=3;radius<=42&&!placed;radius+=3)
                for(int k=0;k<12&&!placed;k++)
                {
                    var d=(controls.Hero.eulerAngles.y+k*30)*Mathf.Deg2Rad;
                    var p=controls.Hero.position+new Vector3(Mathf.Sin(d),0,Mathf.Cos(d))*radius;p.y=controls.waterLevel;
                    var q=Quaternion.Euler(0,controls.Hero.eulerAngles.y,0);
                    if(!boat.Navigable(p,q))continue;
                    boat.transform.SetPositionAndRotation(p,q);boat.gameObject.SetActive(true);placed=true;
                }
            // On failure the skiff returns to its earlier position. On success the placement is
            // saved.
            if(!placed){boat.transform.position=oldPosition;Notify("Reach a coast with enough water for the skiff.");return;}
            boat.Save();Notify("Your skiff is nearby. Right-click its hull to board.");
        }
        /// <summary>
        /// Sets the boat field to the new skiff, so callers that must keep the old one save and
        /// restore it around this call.
        /// </summary>
        void CreateBoat(bool shared=false)
        {
            var root=new GameObject("Owned Crimson Skiff");
            Transform Model(string name)
            {
                var wrapper=new GameObject(name).transform;wrapper.SetParent(root.transform,false);
                var axis=new GameObject("Forward axis").transform;axis.SetParent(wrapper,false);
                // Each model sits under an axis turned 180°, so the prefab's front lines up with
                // the wrapper's forward.
                axis.localRotation=Quaternion.Euler(0,180,0);
                Instantiate(boatPrefab,axis);return wrapper;
            }
            boat=root.AddComponent<TravelBoat>();var rigidbody=root.AddComponent<Rigidbody>();rigidbody.isKinematic=true;rigidbody.useGravity=false;
            // Two copies of the skiff are built, one on layer 29 and one on layer 30, and both are
            // passed to TravelBoat.Initialize.
            var local=Model("Saltrock skiff");var reference=Model("Westfall skiff");Layer(local,29);Layer(reference,30);boat.Initialize(local,reference,controls.waterLevel);
            foreach(var model in new[]{local,reference})
            {
                var hull=Find(model,"Hull");var collider=hull.gameObject.AddComponent<MeshCollider>();collider.sharedMesh=hull.GetComponent<MeshFilter>().sharedMesh;collider.convex=false;
                // The layer-30 hull collider excludes every layer, so only the layer-29 copy takes
                // part in physics contacts.
                if(model==reference)collider.excludeLayers=~0;
            }
            root.transform.position=new Vector3(-165,controls.waterLevel,-190);
            if(shared)boat.MakeShared();
            // Only an offline skiff tries to load saved state, and the player is told when that
            // succeeds.
            if(!shared&&boat.Load())Notify("Your saved skiff and cargo are restored.");
        }
        /// <summary>
        /// Offline only: a skiff is created, and loads itself, only when the local save file
        /// exists.
        /// </summary>
        public void RestoreSavedBoat(){if(SaltrockRealm.SharedEntry)return;if(File.Exists(Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v07/LocalSave/owned-skiff.json")))CreateBoat();}

        void MountNow()
        {
            mode=Mode.Mounted;castProgress=0;mountVertical=0;wolfState="";dazedUntil=0;
            // Two wolves, one per layer, each carrying its own rider. All of them are parented to
            // the hero, so they move with the CharacterController.
            wolves=new GameObject[2];wolfAnimators=new Animator[2];riders=new TravelRiderPose[2];
            for(int i=0;i<2;i++)
            {
                wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount");wolves[i].transform.SetParent(controls.Hero,false);
                wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform);Layer(wolves[i].transform,i==0?30:29);
                wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>();
                riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);
            }
            // The capsule is enlarged for the wolf. Dismount restores the on-foot height 1.84,
            // center 0.93 and radius 0.28.
            HideFoot();capsule.height=2.4f;capsule.center=new Vector3(0,1.22f,0);capsule.radius=.45f;controls.state="Mounted";controls.cameraControl.focusHeight=2.1f;
            Notify("Mounted. Space or Z dismounts; movement controls are unchanged.");
        }
        /// <summary>
        /// reference picks layer 30 over 29. A rowing rider takes its heading from the skiff and
        /// faces 180°, otherwise it follows the hero.
        /// </summary>
        TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing)
        {
            var rider=UnityEngine.Object.Instantiate(controls.classicPrefab);Layer(rider.transform,reference?30:29);
            rider.SetEquipment(controls.armor,false,false);var equipment=rider.GetComponent<NewVikingEquipment>();equipment.beltEquipped=controls.belt;equipment.Apply();
            var pose=rider.gameObject.AddComponent<TravelRiderPose>();
            pose.Initialize(rider,ridingController);pose.seat=seat;pose.heading=rowing?boat.transform:(Transform)controls.Hero;pose.rowing=rowing;
            pose.facing=rowing?180:0;return pose;
        }
        /// <summary>
        /// Reapplies the current armor and belt to every rider and companion pose still alive.
        /// </summary>
        public void RefreshEquipment()
        {
            foreach(var group in new[]{riders,companions})if(group!=null)foreach(var rider in group)if(rider){rider.subject.SetEquipment(controls.armor,false,false);var equipment=rider.subject.GetComponent<NewVikingEquipment>();equipment.beltEquipped=controls.belt;equipment.Apply();}
        }
        /// <summary>
        /// Cancels any cast, dismounts, then leaves the skiff directly, without the exit-spot
        /// search LeaveBoat does.
        /// </summary>
        public void ExitForDeathOrRevive()
        {
            CancelCast("Boarding cancelled.");
            if(mode==Mode.Mounted)Dismount();
            if(mode==Mode.Rowing){boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;capsule.enabled=true;ShowFoot();}
        }
        void BoardNow()
        {
            // Reach and boarding permission are checked again at the end of the cast, because they
            // may have changed over the ten seconds.
            string why;if(!WithinReach()||!boat.TryBoard("local-player",Party,Raid,out why)){CancelCast("Boarding is no longer available.");return;}
            mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();controls.swimming=false;controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();
            // The local player rows from Seat(false) with grips from station 1. The test companion
            // uses the opposite pair.
            riders=new TravelRiderPose[2];for(int i=0;i<2;i++){riders[i]=CreateRider(i==0,boat.Seat(false,i==0),true);riders[i].leftGrip=boat.Grip(1,false,i==0);riders[i].rightGrip=boat.Grip(1,true,i==0);}
            controls.cameraControl.focusHeight=1.15f;controls.cameraControl.yaw=boat.transform.eulerAngles.y;
            Notify("Aboard your skiff. Press Space or use Leave Boat to disembark.");
        }
        void HideFoot(){foreach(var s in controls.subjects)s.gameObject.SetActive(false);}
        void ShowFoot()
        {
            controls.state="Idle";controls.subjects[0].gameObject.SetActive(true);controls.SelectThird(controls.third);controls.Equipment();
            foreach(var subject in controls.subjects)if(subject.gameObject.activeSelf)subject.SetState("Idle",0,true);
            controls.cameraControl.focusHeight=1.35f;
        }
        void ClearRiders(){if(riders!=null)foreach(var r in riders)if(r)Destroy(r.gameObject);riders=null;if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;}
        public void Dismount()
        {
            if(SharedMode){SharedRealm.Command("dismount");return;}
            // Only acts while mounted. It destroys the riders and wolves, restores the on-foot
            // capsule and teleports in place so the new capsule settles.
            if(mode!=Mode.Mounted)return;ClearRiders();if(wolves!=null)foreach(var wolf in wolves)if(wolf)Destroy(wolf);wolves=null;mode=Mode.OnFoot;
            capsule.height=1.84f;capsule.center=new Vector3(0,.93f,0);capsule.radius=.28f;ShowFoot();controls.Teleport(controls.Hero.position);Notify("Dismounted.");
        }
        public bool LeaveBoat()
        {
            if(SharedMode)
            {
                if(mode!=Mode.Rowing)return false;
                SharedRealm.Command("boat-leave");
                return true;
            }
            if(mode!=Mode.Rowing)return false;

            Vector3 exit=default;bool found=false;
            var hull=boat.hull;var origin=hull.position;var rotation=boat.transform.rotation;
            // Tries 18 exits in order: 1.8, 2.5 and then 3.2 units out, right side before left,
            // and abreast before astern and ahead. The first spot that passes every test is used.
            foreach(float outside in new[]{1.8f,2.5f,3.2f})foreach(float side in new[]{1,-1})foreach(float along in new[]{0,-1.7f,1.7f})
            {
                if(found)break;
                var world=origin+rotation*new Vector3(side*outside,0,along);var water=controls.WaterAt(world);
                // The ground probe starts 3 units above the higher of the hull and the water
                // surface, and casts 45 units down on layer 29.
                var probe=world;probe.y=Mathf.Max(origin.y,water)+3;
                var terrain=Physics.RaycastAll(probe,Vector3.down,45,1<<29,QueryTriggerInteraction.Ignore)
                    .Where(h=>Ground(h.collider)).OrderBy(h=>h.distance).FirstOrDefault();
                // Counts as shore when the surface is flatter than about 57° (normal y above 0.55)
                // and no more than 0.6 below the water. Otherwise the exit is 1 unit under the
                // water surface.
                bool shore=terrain.collider&&terrain.normal.y>.55f&&terrain.point.y>=water-.6f;
                world.y=shore?terrain.point.y+.06f:water-1;
                // Shore more than 1.8 units above or below the hull is rejected.
                if(shore&&Mathf.Abs(world.y-origin.y)>1.8f)continue;
                if(Physics.OverlapCapsule(world+Vector3.up*.32f,world+Vector3.up*1.55f,.29f,1<<29,QueryTriggerInteraction.Ignore).Any(Ground))continue;
                var headFrom=origin+Vector3.up*.95f;var headTo=world+Vector3.up*.95f;var sweep=headTo-headFrom;
                // Rejects exits where the standing capsule would overlap ground, or where a
                // head-height sphere swept from the hull to the exit hits ground on the way.
                if(Physics.SphereCastAll(headFrom,.29f,sweep.normalized,sweep.magnitude,1<<29,QueryTriggerInteraction.Ignore).Any(h=>Ground(h.collider)))continue;
                exit=world;found=true;
            }
            if(!found){Notify("No clear place to disembark. Move the skiff away from obstacles.");return false;}
            boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;controls.Teleport(exit);ShowFoot();
            Notify("You left the skiff. It anchors after three seconds.");return true;
        }
        /// <summary>
        /// Any live collider counts as ground unless it belongs to the current skiff or the hero.
        /// </summary>
        bool Ground(Collider c){return c&&!c.transform.IsChildOf(boat.transform)&&!c.transform.IsChildOf(controls.Hero);}
        public bool ToggleTestCompanion()
        {
            if(SharedMode){Notify("Invite another player to your party, then have them board the second seat.");return false;}
            if(mode!=Mode.Rowing){Notify("Board first to test the second rowing station.");return false;}
            if(boat.Crewed)
            {
                boat.Leave(boat.Second);if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;Party.Remove("local-test-rower");
                return true;
            }
            Party.Add("local-test-rower");string why;if(!boat.TryBoard("local-test-rower",Party,Raid,out why)){Notify(why);return false;}
            companions=new TravelRiderPose[2];
            for(int i=0;i<2;i++){var r=CreateRider(i==0,boat.Seat(true,i==0),true);r.leftGrip=boat.Grip(0,false,i==0);r.rightGrip=boat.Grip(0,true,i==0);companions[i]=r;}
            Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");
            return true;
        }
        /// <summary>
        /// Damage breaks any cast or approach. Mounted, it dazes for dazeSeconds, which TickMounted
        /// uses to slow the wolf.
        /// </summary>
        public void OnDamage(){if(Casting||mode==Mode.Approaching)CancelCast("Interaction interrupted by damage.");if(mode==Mode.Mounted){dazedUntil=Time.time+dazeSeconds;Notify("Dazed — mount speed reduced.");}}
        /// <summary>
        /// Returns true while rowing or while TickMounted handled the hero this frame, and false
        /// otherwise.
        /// </summary>
        public bool Tick(TravelControls.InputFrame input,float dt)
        {
            if(SharedMode)return TickShared(input,dt);
            if(!initialized)return false;
            // Damage is detected as a drop in health since the previous tick.
            float health=controls.world.player.Health;if(health<lastHealth)OnDamage();lastHealth=health;
            if(!controls.testInput&&!TravelHud.Typing)
            {
                if(Input.GetKeyDown(KeyCode.Z))BeginMount();
                if(Input.GetKeyDown(KeyCode.R))SummonBoat();
                if(Input.GetKeyDown(KeyCode.Escape)&&(Casting||mode==Mode.Approaching))CancelCast();
            }
            var move=TravelControls.Movement(input);
            if(Casting)
            {
                var delta=controls.Hero.position-castStart;
                if(mode==Mode.Boarding)delta=Vector3.ProjectOnPlane(delta,Vector3.up);
                // Any movement, jump or vertical input cancels the cast, as does drift over 0.25
                // units from castStart. Boarding ignores vertical drift but also needs the skiff
                // in reach.
                if(controls.dead||move.sqrMagnitude>.001f||input.jump||Mathf.Abs(input.vertical)>.001f||delta.magnitude>.25f||(mode==Mode.Boarding&&!WithinReach()))CancelCast("Interaction cancelled by movement.");
                else
                {
                    // For example, with mountCastSeconds 1.5, progress is 0.5 after 0.75 s. At 1
                    // the mount or boarding completes.
                    castTime+=dt;castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds));
                    if(castProgress>=1){if(mode==Mode.Boarding)BoardNow();else MountNow();}
                }
            }
            // The skiff ticks every frame and gets zero input unless rowing, so a parked skiff
            // still updates.
            if(boat)boat.Tick(mode==Mode.Rowing?move:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
            if(mode==Mode.Rowing)
            {if(input.jump){if(LeaveBoat())controls.suppressJumpUntilRelease=true;return true;}controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.submerged=false;controls.swimming=false;return true;}
            return TickMounted(input,move,dt);
        }
        /// <summary>
        /// In shared play there is no local cast timer. Sync sets progress from server times, and
        /// local input only cancels.
        /// </summary>
        bool TickShared(TravelControls.InputFrame input,float dt)
        {
            if(!initialized||SharedRealm.Self==null)return false;
            float health=controls.world.player.Health;if(health<lastHealth)OnDamage();lastHealth=health;
            if(!controls.testInput&&!TravelHud.Typing)
            {
                if(Input.GetKeyDown(KeyCode.Z))BeginMount();
                if(Input.GetKeyDown(KeyCode.R))SummonBoat();
                if(Input.GetKeyDown(KeyCode.Escape)&&(Casting||mode==Mode.Approaching))CancelCast();
            }
            var move=TravelControls.Movement(input);
            if(Casting&&(move.sqrMagnitude>.001f||input.jump||Mathf.Abs(input.vertical)>.001f))CancelCast("Interaction cancelled by movement.");
            if(mode==Mode.Rowing&&boat)
            {
                if(input.jump&&!controls.InputAuthority){LeaveBoat();controls.suppressJumpUntilRelease=true;return true;}
                // Holding right mouse steers toward the camera yaw. Otherwise the turn input
                // rotates the heading at up to 180° per second.
                if(input.rightMouse)sharedHeading=controls.cameraControl.yaw;else sharedHeading+=input.turn*180*dt;
                // Only the pilot sends throttle and heading, at most once every 0.05 s, or about
                // 20 times per second.
                if(boat.Pilot==SharedRealm.Self.id&&Time.unscaledTime>=nextBoatInput)
                {nextBoatInput=Time.unscaledTime+.05f;SharedRealm.SendBoatInput(move.y,sharedHeading);}
                controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.swimming=controls.submerged=false;
                return true;
            }
            // When the controls hold input authority, mounted motion is not simulated here; it
            // only reports whether the player is mounted.
            if(controls.InputAuthority)return mode==Mode.Mounted;
            return TickMounted(input,move,dt);
        }

        public bool Active=>mode==Mode.Mounted||mode==Mode.Rowing;
        public bool Casting=>mode==Mode.MountCasting||mode==Mode.Boarding;
        public string CastLabel=>mode==Mode.Boarding?"Boarding skiff":"Calling wolf";
        public bool CompanionTest=>boat&&boat.Crewed;
        public float DazedFor=>Mathf.Max(0,dazedUntil-Time.time);
        public NewVikingSubject VisibleRider=>riders!=null&&riders.Length>1&&riders[1]?riders[1].subject:null;
        public TravelRiderPose[] Riders=>riders;
        public TravelRiderPose[] Companions=>companions;
        public GameObject[] Wolves=>wolves;
        /// <summary>
        /// Boards at once when in reach. Otherwise it enters Approaching, and Approach walks the
        /// hero to the hull.
        /// </summary>
        public bool RequestBoarding()
        {
            if(!boat||controls.dead||(mode!=Mode.OnFoot&&mode!=Mode.Approaching)){Notify("Return on foot before boarding.");return false;}
            if(mode==Mode.Approaching)mode=Mode.OnFoot;
            if(WithinReach())return BeginBoarding();
            mode=Mode.Approaching;approachTime=stuckTime=0;approachProgress=controls.Hero.position;
            Notify("Approaching skiff. Movement or Escape cancels.");return true;
        }
        float approachTime,stuckTime;Vector3 approachProgress;
        /// <summary>
        /// Replaces the player's input with a forward walk while turning the hero toward the hull
        /// at 300° per second. Any player input cancels the approach.
        /// </summary>
        public void Approach(ref TravelControls.InputFrame input,float dt)
        {
            if(mode!=Mode.Approaching)return;
            if(!boat||controls.dead||TravelControls.Movement(input).sqrMagnitude>.001f||Mathf.Abs(input.turn)>.001f||Mathf.Abs(input.vertical)>.001f||input.jump||input.rightMouse){CancelCast("Approach cancelled.");return;}
            // The frame's input is cleared so the hero does not keep walking after boarding
            // starts.
            if(WithinReach()){mode=Mode.OnFoot;BeginBoarding();input=new TravelControls.InputFrame();return;}
            approachTime+=dt;stuckTime+=dt;
            var moved=Vector3.ProjectOnPlane(controls.Hero.position-approachProgress,Vector3.up);
            if(moved.magnitude>.15f){approachProgress=controls.Hero.position;stuckTime=0;}
            // Gives up if the hero moves less than 0.15 units horizontally within 2.5 s, or after
            // 60 s in total.
            if(stuckTime>2.5f||approachTime>60){CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");return;}
            var hull=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;
            var center=controls.Hero.position+Vector3.up*.65f;var toBoat=Vector3.ProjectOnPlane(hull.ClosestPoint(center)-controls.Hero.position,Vector3.up);
            if(toBoat.sqrMagnitude>.01f)controls.Hero.rotation=Quaternion.RotateTowards(controls.Hero.rotation,Quaternion.LookRotation(toBoat),300*dt);
            input=new TravelControls.InputFrame{forward=1,walk=controls.walking};
            // While swimming more than 1.12 below the surface, upward input is added so the hero
            // rises while heading for the hull.
            if(controls.swimming&&controls.Hero.position.y<controls.WaterAt(controls.Hero.position)-1.12f)input.vertical=.5f;
        }
        /// <summary>
        /// Searches inactive children as well and returns the first transform with that name, or
        /// null.
        /// </summary>
        public static Transform Find(Transform root,string name){return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);}
        public static void Layer(Transform root,int layer){foreach(var t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
        bool TickMounted(TravelControls.InputFrame input,Vector2 movement,float dt)
        {
            if(mode!=Mode.Mounted)return false;
            if(controls.dead){ExitForDeathOrRevive();controls.dead=true;return false;}
            if(input.jump){Dismount();controls.suppressJumpUntilRelease=true;return true;}
            // Grounded descent is held at -2 so the capsule stays pressed to the ground. Gravity
            // then adds to the descent each frame.
            if(capsule.isGrounded&&mountVertical<0)mountVertical=-2;mountVertical-=controls.gravity*dt;
            // Run or walk speed times 1.6, halved while dazed, then scaled for shared movement.
            // With a run speed of 6 that gives 9.6, or 4.8 when dazed. Moving backward multiplies
            // the result by 0.55.
            mountedSpeed=(input.walk?controls.walkSpeed:controls.runSpeed)*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1)*SharedMovementScale;
            if(movement.y<0)mountedSpeed*=.55f;
            var velocity=(controls.Hero.forward*movement.y+controls.Hero.right*movement.x)*mountedSpeed;capsule.Move((velocity+Vector3.up*mountVertical)*dt);
            var state=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):movement.sqrMagnitude<.01f?"Idle":(input.walk?"Walk":"Run");
            if(wolfState!=state){wolfState=state;foreach(var a in wolfAnimators)a.CrossFadeInFixedTime(state,.16f,0,0f);}
            // Deep means more than 0.8 below the water level, unless MineInteriorRegion reports a
            // point 0.6 above the hero as dry.
            bool deep=controls.Hero.position.y<controls.waterLevel-.8f&&!MineInteriorRegion.IsDry(controls.Hero.position+Vector3.up*.6f);
            if(deep){Dismount();Notify("The wolf dismounts in deep water.");return false;}
            return true;
        }
    }
}
