/*
 * Runs the local player's travel modes: calling a wolf mount, walking to and boarding a skiff,
 * rowing, and leaving it again. Mode is a small state machine. Tick runs each frame and reads
 * hotkeys, advances timed casts that end in MountNow or BoardNow, passes movement to the boat, and
 * moves the CharacterController itself while mounted. Approach rewrites the input frame so normal
 * movement walks the hero to the hull. Tick and BeginMount do nothing until Initialize has run.
 * Each mode spawns its own wolves and rider poses, and ClearRiders and Dismount destroy them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MeldeMex.LorbeVia.RegionV4;

namespace MeldeMex.LorbeVia.RegionV5
{
    public sealed class TravelVehicles : MonoBehaviour
    {
        /// <summary>
        /// Only Mounted and Rowing count as Active. MountCasting and Boarding are the timed casts
        /// that Tick advances, and Approaching is the walk that comes before Boarding.
        /// </summary>
        public enum Mode { OnFoot, MountCasting, Mounted, Boarding, Rowing, Approaching }
        public TravelControls controls;
        public GameObject nordicWolfPrefab, classicWolfPrefab, boatPrefab;
        public RuntimeAnimatorController ridingController;
        public Mode mode = Mode.OnFoot;
        /// <summary>
        /// A cast completes only after running this many seconds without movement. interactionRange
        /// is the largest distance, measured from a point 0.65 above the hero to the hull's
        /// renderer bounds, at which boarding is still allowed.
        /// </summary>
        public float mountCastSeconds = 1.5f, boardingSeconds = 10f, interactionRange = 3f;
        /// <summary>
        /// Mounted speed is walk or run speed times mountSpeedMultiplier, scaled again by
        /// dazeSpeedMultiplier for dazeSeconds after damage. For example, a run speed of 6 gives
        /// 9.6, or 4.8 while dazed.
        /// </summary>
        public float mountSpeedMultiplier = 1.6f, dazeSeconds = 4, dazeSpeedMultiplier = .5f;
        public TravelBoat boat;
        public float castProgress, mountedSpeed;
        public string message = "";
        /// <summary>
        /// These membership sets are passed to the boat's boarding checks. ToggleTestCompanion adds
        /// and removes the test rower id in Party.
        /// </summary>
        public readonly HashSet<string> Party = new() { "local-player" }, Raid = new();
        /// <summary>
        /// Two-element arrays: index 0 is put on layer 30 and index 1 on layer 29. They are null
        /// while no mount or crew exists.
        /// </summary>
        GameObject[] wolves; Animator[] wolfAnimators; TravelRiderPose[] riders, companions;
        /// <summary>
        /// lastHealth finds damage by comparing health each Tick. dazedUntil is a Time.time
        /// deadline. mountVertical is the mounted vertical speed, reduced by gravity every tick.
        /// </summary>
        CharacterController capsule; float castTime, lastHealth, dazedUntil, mountVertical;
        Vector3 castStart; bool initialized; string wolfState = "";
        /// <summary>
        /// Total time spent approaching, time since the last horizontal progress of more than 0.15,
        /// and the position that progress is measured from.
        /// </summary>
        float approachTime, stuckTime; Vector3 approachProgress;
        public bool Active => mode is Mode.Mounted or Mode.Rowing;
        public bool Casting => mode is Mode.MountCasting or Mode.Boarding;
        public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
        public bool CompanionTest => boat && boat.Crewed;
        public float DazedFor => Mathf.Max(0, dazedUntil - Time.time);
        /// <summary>
        /// The layer-29 rider, or null before riders exist.
        /// </summary>
        public NewVikingSubject VisibleRider => riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null;
        public TravelRiderPose[] Riders => riders;
        public TravelRiderPose[] Companions => companions;
        public GameObject[] Wolves => wolves;
        /// <summary>
        /// Returns BeginBoarding's result if the hull is already in reach, or true when an approach
        /// starts. Calling it again while approaching restarts the approach from the current
        /// position.
        /// </summary>
        public bool RequestBoarding()
        {
            if (boat == null || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching)) { Notify("Return on foot before boarding."); return false; }
            // BeginBoarding accepts only OnFoot, so approaching falls back to that first.
            if (mode == Mode.Approaching) mode = Mode.OnFoot;
            if (WithinReach()) return BeginBoarding();
            mode = Mode.Approaching; approachTime = stuckTime = 0; approachProgress = controls.Hero.position;
            Notify("Approaching skiff. Movement or Escape cancels."); return true;
        }
        /// <summary>
        /// Any player input, or death, cancels the approach. Otherwise the frame is replaced with
        /// forward walking toward the hull, so the normal movement code carries the hero there.
        /// </summary>
        public void Approach(ref TravelControls.InputFrame input, float dt)
        {
            if (mode != Mode.Approaching) return;
            var moving = boat == null || controls.dead || TravelControls.Movement(input).sqrMagnitude > .001f || Mathf.Abs(input.turn) > .001f || Mathf.Abs(input.vertical) > .001f || input.jump || input.rightMouse;
            if (moving) { CancelCast("Approach cancelled."); return; }
            // The frame is cleared on arrival; otherwise the leftover forward input would cancel
            // the boarding cast in the next Tick.
            if (WithinReach()) { mode = Mode.OnFoot; BeginBoarding(); input = default; return; }
            approachTime += dt; stuckTime += dt;
            var delta = Vector3.ProjectOnPlane(controls.Hero.position - approachProgress, Vector3.up);
            // The stuck timer resets only when the hero has moved more than 0.15 horizontally from
            // the anchor, so walking in place against an obstacle still counts as stuck.
            if (delta.magnitude > .15f) { approachProgress = controls.Hero.position; stuckTime = 0; }
            // Gives up after 2.5 s without progress or after 60 s in total.
            if (stuckTime > 2.5f || approachTime > 60f) { CancelCast("The route to the skiff is blocked. Move around the obstacle and try again."); return; }
            var bounds = Find(boat.hull, "Hull").GetComponent<Renderer>().bounds;
            // The heading is the horizontal direction to the closest point of the hull bounds,
            // seen from 0.65 above the hero. Turning is limited to 300 degrees per second.
            var toward = Vector3.ProjectOnPlane(bounds.ClosestPoint(controls.Hero.position + Vector3.up * .65f) - controls.Hero.position, Vector3.up);
            if (toward.sqrMagnitude > .01f) controls.Hero.rotation = Quaternion.RotateTowards(controls.Hero.rotation, Quaternion.LookRotation(toward), 300 * dt);
            input = new TravelControls.InputFrame { forward = 1, walk = controls.walking };
            // A swimming hero more than 1.12 below water level gets upward input, so it surfaces
            // on the way.
            if (controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f) input.vertical = .5f;
        }
        /// <summary>
        /// Seeding lastHealth means the first Tick does not treat the current health as damage.
        /// </summary>
        public void Initialize(TravelControls c)
        { controls = c; capsule = c.Hero.GetComponent<CharacterController>(); lastHealth = c.world.player.Health; initialized = true; }
        public void Notify(string s) { message = s; if (controls.hud) controls.hud.Notify(s); }

        /// <summary>
        /// Works as a toggle: while mounted it dismounts; otherwise it starts the mount cast, which
        /// Tick completes after mountCastSeconds.
        /// </summary>
        public bool BeginMount()
        {
            if (mode == Mode.Mounted) { Dismount(); return true; }
            if (!initialized || controls.dead || controls.swimming || mode != Mode.OnFoot
                || !controls.Grounded) { Notify("Stand on clear land to call your wolf."); return false; }
            // castStart anchors the cast; Tick cancels it if the hero drifts more than 0.25 from
            // here.
            mode = Mode.MountCasting; castTime = 0; castStart = controls.Hero.position; castProgress = 0; return true;
        }
        public bool BeginBoarding()
        {
            if (boat == null || controls.dead || mode != Mode.OnFoot) { Notify("Return on foot before boarding."); return false; }
            if (!WithinReach()) { Notify("Move closer to your skiff."); return false; }
            if (!TravelBoat.MayBoard(boat.Owner, "local-player", Party, Raid)) { Notify("You must belong to the owner's party or raid."); return false; }
            mode = Mode.Boarding; castTime = 0; castProgress = 0; castStart = controls.Hero.position;
            Notify("Boarding skiff — stay still for ten seconds."); return true;
        }
        /// <summary>
        /// The range is measured to the Hull renderer's axis-aligned world bounds rather than the
        /// mesh surface.
        /// </summary>
        public bool WithinReach()
        {
            if (boat == null) return false;
            var body = Find(boat.hull, "Hull").GetComponent<Renderer>().bounds;
            var point = controls.Hero.position + Vector3.up * 0.65f;
            return Vector3.Distance(body.ClosestPoint(point), point) <= interactionRange;
        }
        /// <summary>
        /// In split view, a click on the left half of the screen uses the reference camera. The ray
        /// is set even when there is no boat.
        /// </summary>
        public bool PointAtBoat(Vector2 screenPoint, out Ray ray)
        {
            var camera = controls.cameraControl.GetComponent<Camera>();
            if (controls.world.split && screenPoint.x < Screen.width * .5f) camera = controls.world.referenceCamera;
            ray = camera.ScreenPointToRay(screenPoint);
            if (boat == null) return false;
            // Casts 100 units against all layers, triggers included, and keeps the nearest hit
            // that has no CharacterController, so the hero's own capsule never blocks the boat.
            var hit = Physics.RaycastAll(ray, 100, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider && !h.collider.GetComponent<CharacterController>());
            // A default hit has no transform, so the result is false when nothing was hit.
            return hit.transform?.IsChildOf(boat.transform) == true;
        }
        /// <summary>
        /// Does nothing outside a cast or approach, so callers such as ExitForDeathOrRevive can
        /// call it unconditionally.
        /// </summary>
        public void CancelCast(string reason = "Boarding cancelled.")
        {
            if (!Casting && mode != Mode.Approaching) return;
            mode = Mode.OnFoot; castTime = castProgress = 0; Notify(reason);
        }
        /// <summary>
        /// Creates the boat on first use, then searches rings from 3 to 42 units out in steps of 3,
        /// with twelve bearings 30 degrees apart starting at the hero's facing. It takes the first
        /// spot the boat reports as navigable. The first try is 3 units straight ahead; the
        /// thirteenth is 6 units ahead.
        /// </summary>
        public void SummonBoat()
        {
            if (controls.dead || Active || Casting || mode == Mode.Approaching) { Notify("Leave your current travel state first."); return; }
            if (!boat) CreateBoat();
            if (boat.Piloted) { Notify("The skiff is occupied."); return; }
            bool placed = false; var old = boat.transform.position;
            for (float distance = 3; distance <= 42 && !placed; distance += 3)
            {
                for (int i = 0; i < 12 && !placed; i++)
                {
                    float angle = (controls.Hero.eulerAngles.y + i * 30) * Mathf.Deg2Rad;
                    var position = controls.Hero.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                    position.y = controls.waterLevel;
                    // Whatever bearing it is placed on, the boat faces the hero's heading.
                    var rotation = Quaternion.Euler(0, controls.Hero.eulerAngles.y, 0);
                    if (boat.Navigable(position, rotation)) { boat.transform.SetPositionAndRotation(position, rotation); boat.gameObject.SetActive(true); placed = true; }
                }
            }
            if (!placed) { boat.transform.position = old; Notify("Reach a coast with enough water for the skiff."); return; }
            boat.Save(); Notify("Your skiff is nearby. Right-click its hull to board.");
        }
        /// <summary>
        /// Builds a kinematic, gravity-free root holding two copies of the boat prefab, on layers
        /// 29 and 30. Each copy sits under a child turned 180 degrees. Both hulls get non-convex
        /// mesh colliders, but the layer-30 one excludes every layer from contacts. The boat starts
        /// at a fixed point at water level, and a saved state is then applied if Load finds one.
        /// </summary>
        void CreateBoat()
        {
            GameObject root = new("Owned Crimson Skiff"); Transform Model(string name)
            { var t = new GameObject(name).transform; t.SetParent(root.transform, false); var seat = new GameObject("Forward axis").transform; seat.SetParent(t, false); seat.localRotation = Quaternion.Euler(0, 180, 0); Instantiate(boatPrefab, seat); return t; }
            boat = root.AddComponent<TravelBoat>(); var rb = root.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
            var saltrock = Model("Saltrock skiff"); var westfall = Model("Westfall skiff"); Layer(saltrock, 29); Layer(westfall, 30);
            boat.Initialize(saltrock, westfall, controls.waterLevel);
            foreach (var model in new[] { saltrock, westfall })
            {
                var hull = Find(model, "Hull"); var col = hull.gameObject.AddComponent<MeshCollider>(); col.sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh; col.convex = false;
                if (model == westfall) col.excludeLayers = ~0;
            }
            root.transform.position = new(-165, controls.waterLevel, -190); if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
        }
        public void RestoreSavedBoat()
        {
            // The boat is rebuilt here only if the save file exists under a path relative to
            // Application.dataPath.
            if (File.Exists(Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v05/LocalSave/owned-skiff.json"))) CreateBoat();
        }
        /// <summary>
        /// Spawns two wolves parented to the hero and turned 180 degrees, each with a rider on its
        /// RiderSeat. Clearing wolfState forces the first mounted Tick to cross-fade into an
        /// animation.
        /// </summary>
        void MountNow()
        {
            mode = Mode.Mounted; castProgress = mountVertical = 0; wolfState = ""; dazedUntil = 0;
            wolves = new GameObject[2]; wolfAnimators = new Animator[2]; riders = new TravelRiderPose[2];
            for (int i = 0; i < 2; i++)
            {
                wolves[i] = new GameObject(i == 0 ? "Black wolf mount" : "Nordic wolf mount");
                wolves[i].transform.SetParent(controls.Hero, false); wolves[i].transform.localRotation = Quaternion.Euler(0, 180, 0);
                Instantiate(i == 0 ? classicWolfPrefab : nordicWolfPrefab, wolves[i].transform);
                Layer(wolves[i].transform, i == 0 ? 30 : 29);
                wolfAnimators[i] = wolves[i].GetComponentInChildren<Animator>();
                riders[i] = CreateRider(i == 0, Find(wolves[i].transform, "RiderSeat"), false);
            }
            // The mounted capsule is taller and wider than the on-foot one, which Dismount
            // restores to height 1.84 and radius 0.28.
            HideFoot(); capsule.height = 2.4f; capsule.center = new(0, 1.22f, 0); capsule.radius = .45f;
            controls.state = "Mounted"; controls.cameraControl.focusHeight = 2.1f;
            Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
        }
        /// <summary>
        /// Copies the on-foot character with the current armor and belt, then adds a pose that
        /// follows the seat. Rowing riders take their heading from the boat and face 180 degrees;
        /// mounted riders follow the hero.
        /// </summary>
        TravelRiderPose CreateRider(bool reference, Transform seat, bool rowing)
        {
            var rider = Instantiate(controls.classicPrefab); Layer(rider.transform, reference ? 30 : 29);
            rider.SetEquipment(controls.armor, false, false);
            var equipment = rider.GetComponent<NewVikingEquipment>(); equipment.beltEquipped = controls.belt; equipment.Apply();
            var pose = rider.gameObject.AddComponent<TravelRiderPose>(); pose.Initialize(rider, ridingController);
            pose.seat = seat; pose.heading = rowing ? boat.transform : controls.Hero; pose.rowing = rowing;
            pose.facing = rowing ? 180 : 0; return pose;
        }
        /// <summary>
        /// Skips groups that are null and poses already destroyed.
        /// </summary>
        public void RefreshEquipment()
        {
            foreach (var group in new[] { riders, companions }) if (group != null) foreach (var pose in group)
                    if (pose) { pose.subject.SetEquipment(controls.armor, false, false); var equipment = pose.subject.GetComponent<NewVikingEquipment>(); equipment.beltEquipped = controls.belt; equipment.Apply(); }
        }
        /// <summary>
        /// The cast is cancelled first; then a mount or a rowing state is unwound to OnFoot with
        /// the capsule and foot models restored.
        /// </summary>
        public void ExitForDeathOrRevive()
        {
            CancelCast("Boarding cancelled.");
            if (mode == Mode.Mounted) Dismount();
            if (mode == Mode.Rowing)
            {
                boat.Leave("local-player"); ClearRiders(); mode = Mode.OnFoot; capsule.enabled = true; ShowFoot();
            }
        }
        /// <summary>
        /// Reach and admission are checked again at the end of the cast, because these checks were
        /// last made when the cast began.
        /// </summary>
        void BoardNow()
        {
            string failure;
            if (!WithinReach() || !boat.TryBoard("local-player", Party, Raid, out failure))
            { CancelCast("Boarding is no longer available."); return; }
            // The capsule is disabled because Tick places the hero on the boat's transform while
            // rowing.
            mode = Mode.Rowing; castProgress = 0; capsule.enabled = false; HideFoot(); controls.swimming = controls.submerged = false;
            controls.state = "Rowing"; controls.breath.ResetAir();
            riders = new TravelRiderPose[2];
            // Two rider copies take the seat from Seat(false, …), holding grips from station 1.
            for (int i = 0; i < 2; i++) { riders[i] = CreateRider(i == 0, boat.Seat(false, i == 0), true); riders[i].leftGrip = boat.Grip(1, false, i == 0); riders[i].rightGrip = boat.Grip(1, true, i == 0); }
            controls.cameraControl.focusHeight = 1.15f; controls.cameraControl.yaw = boat.transform.eulerAngles.y;
            Notify("Aboard your skiff. Use Leave Boat to disembark.");
        }
        void HideFoot() { foreach (var subject in controls.subjects) subject.gameObject.SetActive(false); }
        void ShowFoot()
        {
            // The first subject is re-enabled directly, and SelectThird handles the other. Then
            // every active subject is set to Idle.
            controls.state = "Idle"; controls.subjects[0].gameObject.SetActive(true); controls.SelectThird(controls.third);
            controls.Equipment(); foreach (var subject in controls.subjects) if (subject.gameObject.activeSelf) subject.SetState("Idle", 0, true);
            controls.cameraControl.focusHeight = 1.35f;
        }
        /// <summary>
        /// Both arrays are nulled, so Riders, Companions and VisibleRider report no crew
        /// afterwards.
        /// </summary>
        void ClearRiders()
        {
            if (riders != null) foreach (var pose in riders) if (pose) Destroy(pose.gameObject); riders = null;
            if (companions != null) foreach (var pose in companions) if (pose) Destroy(pose.gameObject); companions = null;
        }
        public void Dismount()
        {
            if (mode != Mode.Mounted) return;
            ClearRiders();
            if (wolves != null) foreach (var wolf in wolves) if (wolf) Destroy(wolf);
            wolves = null;
            mode = Mode.OnFoot; capsule.height = 1.84f; capsule.center = new(0, 0.93f, 0); capsule.radius = .28f; ShowFoot(); controls.Teleport(controls.Hero.position); Notify("Dismounted.");
        }
        /// <summary>
        /// Tests spots 1.45 to either side of the boat, at 0, -1.7 and 1.7 along its local z. From
        /// 2 above each spot, a ray of up to 25 units goes down onto layer 29, ignoring the boat. A
        /// spot is rejected if a capsule of radius 0.29 there overlaps anything on layer 29 that is
        /// not part of the hero.
        /// </summary>
        public bool LeaveBoat()
        {
            if (mode != Mode.Rowing) return false;
            Vector3 dry = default; bool found = false;
            foreach (float side in new[] { 1f, -1f })
                foreach (float spot in new[] { 0f, -1.7f, 1.7f })
                {
                    var origin = boat.transform.TransformPoint(new(side * 1.45f, 2.0f, spot));
                    RaycastHit hit = Physics.RaycastAll(origin, Vector3.down, 25, 1 << 29, QueryTriggerInteraction.Ignore)
                        .Where(h => !h.transform.IsChildOf(boat.transform)).OrderBy(h => h.distance).FirstOrDefault();
                    // Stands 0.06 above the ground hit but never lower than 1 below water level. A
                    // hit at water level -3 gives waterLevel - 1; a hit at +0.5 gives +0.56.
                    origin.y = hit.collider ? Mathf.Max(hit.point.y + .06f, controls.waterLevel - 1) : controls.waterLevel - 1;
                    if (Physics.OverlapCapsule(origin + Vector3.up * .32f, origin + Vector3.up * 1.55f, .29f, 1 << 29, QueryTriggerInteraction.Ignore)
                        .Any(c => !c.transform.IsChildOf(controls.Hero))) continue;
                    dry = origin; found = true; break;
                }
            if (!found) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
            // The boat releases the seat before the hero is teleported ashore and shown on foot.
            boat.Leave("local-player"); ClearRiders(); mode = Mode.OnFoot; controls.Teleport(dry); ShowFoot();
            Notify("You left the skiff. Its position and cargo are saved."); return true;
        }
        /// <summary>
        /// Only works while rowing. If a second rower is aboard, its poses and party entry are
        /// removed. Otherwise the test id joins Party before TryBoard, so the membership check can
        /// pass, and two poses are seated with grips from station 0.
        /// </summary>
        public bool ToggleTestCompanion()
        {
            if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
            if (boat.Crewed)
            { boat.Leave(boat.Second); if (companions != null) foreach (var pose in companions) if (pose) Destroy(pose.gameObject); companions = null; Party.Remove("local-test-rower"); return true; }
            Party.Add("local-test-rower");
            if (!boat.TryBoard("local-test-rower", Party, Raid, out var failure)) { Notify(failure); return false; }
            companions = new TravelRiderPose[2];
            for (int i = 0; i < 2; i++) { var pose = CreateRider(i == 0, boat.Seat(true, i == 0), true); pose.leftGrip = boat.Grip(0, false, i == 0); pose.rightGrip = boat.Grip(0, true, i == 0); companions[i] = pose; }
            Notify("Local crew preview: the second station is rowing. This is not online multiplayer."); return true;
        }
        /// <summary>
        /// Damage cancels any cast or approach and dazes a mounted hero for dazeSeconds.
        /// </summary>
        public void OnDamage()
        {
            if (Casting || mode == Mode.Approaching) CancelCast("Interaction interrupted by damage.");
            if (mode == Mode.Mounted) { dazedUntil = Time.time + dazeSeconds; Notify("Dazed — mount speed reduced."); }
        }
        /// <summary>
        /// Returns true when this method placed or moved the hero itself this frame, which happens
        /// while rowing or while still mounted, and false otherwise.
        /// </summary>
        public bool Tick(TravelControls.InputFrame input, float dt)
        {
            if (!initialized) return false;
            // Damage is inferred from a health drop since the last Tick.
            float health = controls.world.player.Health; if (health < lastHealth) OnDamage(); lastHealth = health;
            // Hotkeys are ignored during test input or while HUD text is being typed.
            if (!controls.testInput && !TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.Z)) BeginMount();
                if (Input.GetKeyDown(KeyCode.R)) SummonBoat();
                if (Input.GetKeyDown(KeyCode.Escape) && (Casting || mode == Mode.Approaching)) CancelCast("Boarding cancelled.");
            }

            var moved = TravelControls.Movement(input);
            if (Casting)
            {
                // The cast cancels on movement input, jumping, drifting more than 0.25, death, or,
                // while boarding, falling out of reach.
                if (controls.dead || moved.sqrMagnitude > .001f || input.jump || (Vector3.Distance(castStart, controls.Hero.position) > .25f)
                    || (mode == Mode.Boarding && !WithinReach())) CancelCast("Interaction cancelled by movement.");
                else { castTime += dt; castProgress = Mathf.Clamp01(castTime / (mode == Mode.Boarding ? boardingSeconds : mountCastSeconds)); if (castProgress >= 1) { if (mode == Mode.Boarding) BoardNow(); else MountNow(); } }
            }

            // The boat ticks every frame and receives zero movement unless the hero is rowing.
            if (boat) boat.Tick(mode == Mode.Rowing ? moved : Vector2.zero, controls.Hero.eulerAngles.y, controls.swimSpeed, dt);
            if (mode == Mode.Rowing)
            {
                // Jump while rowing is the leave-boat action. After a successful exit, controls
                // are told to ignore jump until the key is released.
                if (input.jump)
                {
                    if (LeaveBoat()) controls.suppressJumpUntilRelease = true;
                    return true;
                }
                // The disabled capsule means the hero simply copies the boat's pose.
                controls.Hero.SetPositionAndRotation(boat.transform.position, boat.transform.rotation);
                controls.submerged = false; controls.swimming = false;
                return true;
            }
            if (mode != Mode.Mounted) return false;
            if (controls.dead) { ExitForDeathOrRevive(); controls.dead = true; return false; }

            // When grounded, vertical speed is held at -2 rather than building up. A jump starts
            // only from the ground.
            if (capsule.isGrounded && mountVertical < 0) mountVertical = -2; if (input.jump && capsule.isGrounded) mountVertical = controls.jumpSpeed;
            mountVertical -= controls.gravity * dt;
            mountedSpeed = (input.walk ? controls.walkSpeed : controls.runSpeed) * mountSpeedMultiplier * (DazedFor > 0 ? dazeSpeedMultiplier : 1);
            // Backward movement runs at 55%; 9.6 becomes 5.28.
            if (moved.y < 0) mountedSpeed *= .55f;
            var velocity = (controls.Hero.forward * moved.y + controls.Hero.right * moved.x) * mountedSpeed;
            capsule.Move((velocity + Vector3.up * mountVertical) * dt);
            // These strings are used as animator state names for CrossFadeInFixedTime.
            string state = !capsule.isGrounded ? (mountVertical > 0 ? "Jump" : "Fall") : moved.sqrMagnitude < .01f ? "Idle" : (input.walk ? "Walk" : "Run");
            // Cross-fades happen only when the state changes, so a running animation is not
            // restarted every frame.
            if (wolfState != state)
            {
                wolfState = state;
                foreach (var animator in wolfAnimators) animator.CrossFadeInFixedTime(state, .16f, 0, 0);
            }
            // Deep water means more than 0.8 below water level, unless a point 0.6 above the hero
            // is inside a mine interior.
            if (controls.Hero.position.y < controls.waterLevel - .8f && !MineInteriorRegion.IsDry(controls.Hero.position + Vector3.up * .6f))
            { Dismount(); Notify("The wolf dismounts in deep water."); return false; }
            return true;
        }
        /// <summary>
        /// Searches inactive children as well and returns the first match, or null. The hull
        /// lookups rely on a child named "Hull".
        /// </summary>
        public static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        /// <summary>
        /// Sets the layer on the root and every descendant, inactive ones included.
        /// </summary>
        public static void Layer(Transform root, int layer)
        { foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer; }
    }
}
