/*
 * Runs the hero's travel states: calling a wolf mount, walking to and boarding a skiff, rowing it,
 * and returning on foot. `Tick` drives everything each frame. It treats a drop in health as
 * damage, reads the Z, R and Escape keys, and advances the timed casts. It also moves the boat and
 * the mounted capsule, and returns true while travel owns the hero's movement. `mode` is the
 * shared state. `BeginMount` and `BeginBoarding` start casts, `MountNow` and `BoardNow` complete
 * them, and `Dismount`, `LeaveBoat`, `CancelCast` and `ExitForDeathOrRevive` undo them.
 * `Initialize` must run first, because `Tick` does nothing until it has.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MeldeMex.LorbeVia.ExpansionV1;

namespace MeldeMex.LorbeVia.ExpansionV2
{
    public sealed class TravelVehicles : MonoBehaviour
    {
        /// <summary>
        /// `Approaching` is the automatic walk toward the skiff before `Boarding`. `MountCasting`
        /// and `Boarding` are the timed casts that `Casting` reports.
        /// </summary>
        public enum Mode { OnFoot, MountCasting, Mounted, Boarding, Rowing, Approaching }
        public TravelControls controls;
        public GameObject nordicWolfPrefab;
        public GameObject classicWolfPrefab;
        public GameObject boatPrefab;
        public RuntimeAnimatorController ridingController;
        public Mode mode = Mode.OnFoot;
        public float mountCastSeconds = 1.5f;
        public float boardingSeconds = 10f;
        public float interactionRange = 3f;
        public float mountSpeedMultiplier = 1.6f;
        public float dazeSeconds = 4f;
        public float dazeSpeedMultiplier = 0.5f;
        public TravelBoat boat;
        /// <summary>
        /// Fraction from 0 to 1 of the cast in progress, written by `Tick` and reset whenever a
        /// cast starts, ends or is cancelled.
        /// </summary>
        public float castProgress;
        public float mountedSpeed;
        public string message = "";
        /// <summary>
        /// Starts with "local-player". `ToggleTestCompanion` adds and removes "local-test-rower".
        /// Both sets are handed to the boat's board checks.
        /// </summary>
        public readonly HashSet<string> Party = new HashSet<string> { "local-player" };
        public readonly HashSet<string> Raid = new HashSet<string>();
        private GameObject[] wolves;
        private Animator[] wolfAnimators;
        private TravelRiderPose[] riders;
        private TravelRiderPose[] companions;
        private CharacterController capsule;
        private float castTime;
        /// <summary>
        /// Compared with the player's health on every `Tick`; any decrease since the last frame
        /// calls `OnDamage`.
        /// </summary>
        private float lastHealth;
        /// <summary>
        /// Absolute `Time.time` at which the daze ends; `DazedFor` turns it into remaining seconds,
        /// never below zero.
        /// </summary>
        private float dazedUntil;
        /// <summary>
        /// Vertical velocity of the mounted capsule, integrated with gravity in `Tick` and reset to
        /// zero on mounting.
        /// </summary>
        private float mountVertical;
        private Vector3 castStart;
        private bool initialized;
        private string wolfState = "";
        private float approachTime;
        private float stuckTime;
        /// <summary>
        /// Hero position at the last moment the approach made measurable progress; `stuckTime`
        /// counts from it.
        /// </summary>
        private Vector3 approachProgress;

        public bool Active => mode == Mode.Mounted || mode == Mode.Rowing;
        public bool Casting => mode == Mode.MountCasting || mode == Mode.Boarding;
        public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
        public bool CompanionTest => boat && boat.Crewed;
        public float DazedFor => Mathf.Max(0f, dazedUntil - Time.time);
        /// <summary>
        /// Index 1 is the rider created with `reference` false, so this is the rider on layer 29.
        /// </summary>
        public NewVikingSubject VisibleRider => riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null;
        public TravelRiderPose[] Riders => riders;
        public TravelRiderPose[] Companions => companions;
        public GameObject[] Wolves => wolves;

        public bool RequestBoarding()
        {
            if (!boat || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching))
            { Notify("Return on foot before boarding."); return false; }
            // A repeated request during an approach drops back to `OnFoot` first, so that
            // `BeginBoarding`'s `OnFoot` check can pass if the hero is already in reach.
            if (mode == Mode.Approaching)
            { mode = Mode.OnFoot; }
            if (WithinReach()) return BeginBoarding();
            mode = Mode.Approaching;
            approachTime = stuckTime = 0f;
            approachProgress = controls.Hero.position;
            Notify("Approaching skiff. Movement or Escape cancels.");
            return true;
        }

        /// <summary>
        /// Walks the hero to the hull by rewriting the caller's input frame through `ref`. Any real
        /// movement, turn, vertical, jump or right-mouse input cancels the approach.
        /// </summary>
        public void Approach(ref TravelControls.InputFrame input, float dt)
        {
            if (mode != Mode.Approaching) return;
            if (!boat || controls.dead ||
                TravelControls.Movement(input).sqrMagnitude > .001f ||
                Mathf.Abs(input.turn) > .001f || Mathf.Abs(input.vertical) > .001f ||
                input.jump || input.rightMouse)
            { CancelCast("Approach cancelled."); return; }
            // The input is cleared so the synthesized forward step does not move the hero during
            // the frame boarding starts.
            if (WithinReach()) { mode = Mode.OnFoot; BeginBoarding(); input = default; return; }
            approachTime += dt; stuckTime += dt;
            Vector3 progress = Vector3.ProjectOnPlane(
                controls.Hero.position - approachProgress, Vector3.up);
            // Moving more than 0.15 m horizontally since the checkpoint resets the stuck timer. So
            // 2.5 s without that much progress, or 60 s in total, ends the approach.
            if (progress.magnitude > .15f) { approachProgress = controls.Hero.position; stuckTime = 0f; }
            if (stuckTime > 2.5f || approachTime > 60f)
            { CancelCast("The route to the skiff is blocked. Move around the obstacle and try again."); return; }
            Bounds bounds = Find(boat.hull, "Hull").GetComponent<Renderer>().bounds;
            Vector3 chest = controls.Hero.position + Vector3.up * .65f;
            // Target is the point of the Hull renderer's bounds box closest to a spot 0.65 m above
            // the hero's position.
            Vector3 point = bounds.ClosestPoint(chest);
            Vector3 look = Vector3.ProjectOnPlane(
                point - controls.Hero.position, Vector3.up);
            if (look.sqrMagnitude > .01f)
            {
                // Yaw turns toward the target at up to 300 degrees per second. The target is
                // flattened so the hero never pitches.
                controls.Hero.rotation = Quaternion.RotateTowards(
                    controls.Hero.rotation, Quaternion.LookRotation(look), 300f * dt);
            }
            // The forward input is synthesized. It adds an upward 0.5 only while swimming more
            // than 1.12 m below water level.
            input = new TravelControls.InputFrame {
                forward = 1f, walk = controls.walking,
                vertical = controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f ? 0.5f : 0f
            };
        }

        /// <summary>
        /// Caches the capsule and the starting health. It sets `initialized`, which `Tick` and
        /// `BeginMount` require.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c;
            capsule = c.Hero.GetComponent<CharacterController>();
            lastHealth = c.world.player.Health;
            initialized = true;
        }
        public void Notify(string s)
        {
            message = s;
            if (controls.hud) controls.hud.Notify(s);
        }
        public bool BeginMount()
        {
            // Works as a toggle: calling it while mounted dismounts and reports success.
            if (mode == Mode.Mounted) { Dismount(); return true; }
            if (!initialized || controls.dead || controls.swimming || mode != Mode.OnFoot || !controls.Grounded)
            { Notify("Stand on clear land to call your wolf."); return false; }
            // `castStart` lets `Tick` cancel the cast if the hero drifts more than 0.25 m.
            mode = Mode.MountCasting; castTime = 0; castStart = controls.Hero.position; castProgress = 0;
            return true;
        }
        public bool BeginBoarding()
        {
            if (!boat || controls.dead || mode != Mode.OnFoot)
            { Notify("Return on foot before boarding."); return false; }
            if (!WithinReach()) { Notify("Move closer to your skiff."); return false; }
            // Ownership check: the local player must pass `MayBoard` against the boat owner's
            // party and raid.
            if (!TravelBoat.MayBoard(boat.Owner, "local-player", Party, Raid))
            { Notify("You must belong to the owner's party or raid."); return false; }
            mode = Mode.Boarding; castTime = 0; castProgress = 0; castStart = controls.Hero.position;
            Notify("Boarding skiff — stay still for ten seconds.");
            return true;
        }
        /// <summary>
        /// Measures from a point 0.65 m above the hero to the nearest point of the Hull renderer's
        /// world-space bounds, against `interactionRange` (3 m by default). The bounds are
        /// axis-aligned, so a turned hull reaches a little wider.
        /// </summary>
        public bool WithinReach()
        {
            if (!boat) return false;
            Vector3 chest = controls.Hero.position + Vector3.up * .65f;
            return Vector3.Distance(
                Find(boat.hull, "Hull").GetComponent<Renderer>().bounds.ClosestPoint(chest), chest
            ) <= interactionRange;
        }
        public bool PointAtBoat(Vector2 screenPoint, out Ray ray)
        {
            // In split view, clicks on the left half of the screen use the world's reference
            // camera instead of the follow camera.
            Camera camera = controls.cameraControl.GetComponent<Camera>();
            if (controls.world.split && screenPoint.x < Screen.width * .5f)
                camera = controls.world.referenceCamera;
            // The ray is produced before the boat check, so callers receive it even when there is
            // no boat.
            ray = camera.ScreenPointToRay(screenPoint);
            if (!boat) return false;
            // The nearest hit, triggers included, that is not a `CharacterController` wins. Only
            // if that collider sits under the boat's transform does the click count as on the
            // boat.
            RaycastHit first = Physics.RaycastAll(
                    ray, 100f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider && !h.collider.GetComponent<CharacterController>());
            return first.transform && first.transform.IsChildOf(boat.transform);
        }
        public void CancelCast(string reason = "Boarding cancelled.")
        {
            if (!Casting && mode != Mode.Approaching) return;
            mode = Mode.OnFoot; castTime = castProgress = 0; Notify(reason);
        }
        public void SummonBoat()
        {
            if (controls.dead || Active || Casting || mode == Mode.Approaching)
            { Notify("Leave your current travel state first."); return; }
            if (!boat) CreateBoat();
            if (boat.Piloted) { Notify("The skiff is occupied."); return; }
            bool placed = false;
            Vector3 original = boat.transform.position;
            // Searches rings 3, 6 ... 42 m out, 14 rings of 12 headings spaced 30 degrees from the
            // hero's facing, and stops at the first navigable spot, so nearer rings win. With the
            // hero facing 90 degrees, the second sample lies at 120 degrees.
            for (float distance = 3f; distance <= 42f && !placed; distance += 3f)
            for (int sample = 0; sample < 12 && !placed; sample++)
            {
                float angle = (controls.Hero.eulerAngles.y + sample * 30) * Mathf.Deg2Rad;
                Vector3 point = controls.Hero.position + new Vector3(
                    Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                point.y = controls.waterLevel;
                // Every candidate shares the hero's yaw, whichever direction the sample lies in.
                Quaternion rotation = Quaternion.Euler(0f, controls.Hero.eulerAngles.y, 0f);
                if (!boat.Navigable(point, rotation)) continue;
                boat.transform.SetPositionAndRotation(point, rotation);
                boat.gameObject.SetActive(true);
                placed = true;
            }
            if (!placed)
            {
                // A failed search puts the boat back where it was before the search.
                boat.transform.position = original;
                Notify("Reach a coast with enough water for the skiff."); return;
            }
            boat.Save();
            Notify("Your skiff is nearby. Right-click its hull to board.");
        }
        /// <summary>
        /// Builds one root holding two copies of the skiff prefab. Each copy hangs under a "Forward
        /// axis" child turned 180 degrees. The Rigidbody is kinematic without gravity, so the boat
        /// moves only through its transform.
        /// </summary>
        private void CreateBoat()
        {
            GameObject root = new GameObject("Owned Crimson Skiff");
            Transform Model(string name)
            {
                Transform model = new GameObject(name).transform;
                model.SetParent(root.transform, false);
                Transform align = new GameObject("Forward axis").transform;
                align.SetParent(model, false);
                align.localRotation = Quaternion.Euler(0f, 180f, 0f);
                Instantiate(boatPrefab, align);
                return model;
            }
            boat = root.AddComponent<TravelBoat>();
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;
            Transform first = Model("Saltrock skiff"), second = Model("Westfall skiff");
            // The first copy goes on layer 29 and the second on layer 30, matching the layers
            // given to the two riders in `CreateRider`.
            Layer(first, 29); Layer(second, 30);
            boat.Initialize(first, second, controls.waterLevel);
            foreach (Transform model in new[] { first, second })
            {
                Transform hull = Find(model, "Hull");
                MeshCollider mesh = hull.gameObject.AddComponent<MeshCollider>();
                mesh.sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
                mesh.convex = false;
                // The second copy's collider excludes every layer, leaving collisions to the first
                // copy's hull.
                if (model == second) mesh.excludeLayers = ~0;
            }
            // Spawn position used unless `Load` restores a saved one.
            root.transform.position = new Vector3(-165, controls.waterLevel, -190);
            if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
        }
        /// <summary>Restore only an already-owned skiff.</summary>
        public void RestoreSavedBoat()
        {
            // Looks for the save file relative to the folder above `Application.dataPath`. Without
            // the file, no boat is created here.
            if (File.Exists(Path.Combine(Application.dataPath, "../AssetsRaw/WestfallExpansion/v02/LocalSave/owned-skiff.json")))
                CreateBoat();
        }
        /// <summary>
        /// Builds two wolves parented to the hero, each turned 180 degrees. Side 0 takes the
        /// classic prefab on layer 30 with the reference rider; side 1 takes the Nordic prefab on
        /// layer 29. Each rider sits on its wolf's "RiderSeat".
        /// </summary>
        private void MountNow()
        {
            mode = Mode.Mounted; castProgress = 0; mountVertical = 0; wolfState = "";
            dazedUntil = 0;
            wolves = new GameObject[2];
            wolfAnimators = new Animator[2];
            riders = new TravelRiderPose[2];
            for (int side = 0; side < 2; side++)
            {
                wolves[side] = new GameObject(side == 0 ? "Black wolf mount" : "Nordic wolf mount");
                wolves[side].transform.SetParent(controls.Hero, false);
                wolves[side].transform.localRotation = Quaternion.Euler(0, 180f, 0);
                Instantiate(side == 0 ? classicWolfPrefab : nordicWolfPrefab, wolves[side].transform);
                Layer(wolves[side].transform, side == 0 ? 30 : 29);
                wolfAnimators[side] = wolves[side].GetComponentInChildren<Animator>();
                riders[side] = CreateRider(side == 0, Find(wolves[side].transform, "RiderSeat"), false);
            }
            HideFoot();
            // The capsule grows to wolf size; `Dismount` restores 1.84 m height, 0.93 centre and
            // 0.28 radius.
            capsule.height = 2.4f; capsule.center = new Vector3(0, 1.22f, 0); capsule.radius = .45f;
            controls.state = "Mounted";
            controls.cameraControl.focusHeight = 2.1f;
            Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
        }
        /// <summary>
        /// Rowing riders face 180 degrees and take their heading from the boat. Mounted riders face
        /// forward and follow the hero.
        /// </summary>
        private TravelRiderPose CreateRider(bool reference, Transform seat, bool rowing)
        {
            NewVikingSubject rider = Instantiate(controls.classicPrefab);
            Layer(rider.transform, reference ? 30 : 29);
            rider.SetEquipment(controls.armor, false, false);
            NewVikingEquipment equipment = rider.GetComponent<NewVikingEquipment>();
            equipment.beltEquipped = controls.belt;
            equipment.Apply();
            var pose = rider.gameObject.AddComponent<TravelRiderPose>();
            pose.Initialize(rider, ridingController);
            pose.seat = seat;
            pose.heading = rowing ? boat.transform : controls.Hero;
            pose.rowing = rowing;
            pose.facing = rowing ? 180 : 0;
            return pose;
        }

        /// <summary>Applies armour changes made after mounting.</summary>
        public void RefreshEquipment()
        {
            // Walks both the rider and the companion arrays, skipping null arrays and destroyed
            // poses.
            foreach (var poses in new[] { riders, companions })
                if (poses != null) foreach (TravelRiderPose pose in poses)
                {
                    if (!pose) continue;
                    pose.subject.SetEquipment(controls.armor, false, false);
                    NewVikingEquipment equipment = pose.subject.GetComponent<NewVikingEquipment>();
                    equipment.beltEquipped = controls.belt;
                    equipment.Apply();
                }
        }

        /// <summary>Prevents a hidden saddle or boat state surviving death.</summary>
        public void ExitForDeathOrRevive()
        {
            // Does nothing unless a cast or approach is running.
            CancelCast("Boarding cancelled.");
            if (mode == Mode.Mounted) Dismount();
            if (mode == Mode.Rowing)
            {
                // The rowing exit does not relocate the hero; it only frees the seat, removes the
                // riders and re-enables the capsule.
                boat.Leave("local-player");
                ClearRiders();
                mode = Mode.OnFoot; capsule.enabled = true; ShowFoot();
            }
        }
        private void BoardNow()
        {
            // Reach and board permission are checked again when the 10-second cast completes,
            // because either may have changed during it.
            if (!WithinReach() || !boat.TryBoard("local-player", Party, Raid, out _))
            { CancelCast("Boarding is no longer available."); return; }
            // The capsule is disabled while rowing; `Tick` snaps the hero onto the boat transform
            // each frame instead.
            mode = Mode.Rowing; castProgress = 0; capsule.enabled = false;
            HideFoot(); controls.swimming = false; controls.submerged = false;
            controls.state = "Rowing"; controls.breath.ResetAir();
            riders = new TravelRiderPose[2];
            for (int side = 0; side < 2; side++)
            {
                riders[side] = CreateRider(side == 0, boat.Seat(false, side == 0), true);
                // The player holds grip set 1; the test companion in `ToggleTestCompanion` holds
                // set 0.
                riders[side].leftGrip = boat.Grip(1, false, side == 0);
                riders[side].rightGrip = boat.Grip(1, true, side == 0);
            }
            controls.cameraControl.focusHeight = 1.15f;
            controls.cameraControl.yaw = boat.transform.eulerAngles.y;
            Notify("Aboard your skiff. Use Leave Boat to disembark.");
        }
        private void HideFoot()
        {
            foreach (NewVikingSubject s in controls.subjects) s.gameObject.SetActive(false);
        }
        private void ShowFoot()
        {
            controls.state = "Idle";
            // Only the first subject is reactivated directly; the rest depend on `SelectThird` and
            // `Equipment`.
            controls.subjects[0].gameObject.SetActive(true);
            controls.SelectThird(controls.third);
            controls.Equipment();
            foreach (NewVikingSubject s in controls.subjects) if (s.gameObject.activeSelf) s.SetState("Idle", 0f, true);
            controls.cameraControl.focusHeight = 1.35f;
        }
        private void ClearRiders()
        {
            if (riders != null) foreach (TravelRiderPose r in riders) if (r) Destroy(r.gameObject);
            riders = null;
            if (companions != null) foreach (TravelRiderPose r in companions) if (r) Destroy(r.gameObject);
            companions = null;
        }
        public void Dismount()
        {
            if (mode != Mode.Mounted) return;
            ClearRiders();
            if (wolves != null) foreach (GameObject wolf in wolves) if (wolf) Destroy(wolf);
            wolves = null;
            mode = Mode.OnFoot;
            capsule.height = 1.84f; capsule.center = new Vector3(0, .93f, 0); capsule.radius = .28f;
            ShowFoot();
            // Re-places the hero at its own position once the capsule has shrunk back.
            controls.Teleport(controls.Hero.position);
            Notify("Dismounted.");
        }
        public bool LeaveBoat()
        {
            if (mode != Mode.Rowing) return false;
            Vector3 found = default;
            bool ok = false;
            // Probes six spots: side +1 and then −1, each at 1.45 m out and 2 m up, at midships
            // and 1.7 m aft and fore in boat space.
            foreach (float side in new[] { 1f, -1f })
            foreach (float lengthwise in new[] { 0f, -1.7f, 1.7f })
            {
                Vector3 probe = boat.transform.TransformPoint(new Vector3(
                    side * 1.45f, 2f, lengthwise 
                ));
                // Casts down 25 m against layer 29 only, ignoring the boat's own colliders, and
                // keeps the nearest hit.
                RaycastHit ground = Physics.RaycastAll(
                        probe, Vector3.down, 25f,
                        1 << 29, QueryTriggerInteraction.Ignore
                    ).Where(h => !h.transform.IsChildOf(boat.transform))
                    .OrderBy(h => h.distance)
                    .FirstOrDefault();
                // Standing height is the ground plus 0.06 m, but never lower than 1 m below water
                // level. With no ground hit, it is exactly that floor.
                probe.y = ground.collider
                    ? Mathf.Max(ground.point.y + .06f, controls.waterLevel - 1f)
                    : controls.waterLevel - 1f;
                // A 0.29 m capsule from 0.32 to 1.55 m above the spot must touch nothing on layer
                // 29 except the hero's own colliders.
                bool overlap = Physics.OverlapCapsule(
                    probe + Vector3.up * .32f, probe + Vector3.up * 1.55f, .29f,
                    1 << 29, QueryTriggerInteraction.Ignore
                ).Any(c => !c.transform.IsChildOf(controls.Hero));
                if (overlap) continue;
                found = probe; ok = true; break;
            }
            if (!ok) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
            boat.Leave("local-player"); ClearRiders();
            mode = Mode.OnFoot;
            controls.Teleport(found);
            ShowFoot(); Notify("You left the skiff. Its position and cargo are saved.");
            return true;
        }

        /// <summary>
        /// Local preview of a second rower: a test crew member joins the party and takes the
        /// second rowing station. This is not online multiplayer.
        /// </summary>
        public bool ToggleTestCompanion()
        {
            if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
            // A crewed boat toggles off: the second occupant leaves, the companion riders are
            // destroyed and the test rower leaves the party.
            if (boat.Crewed)
            {
                boat.Leave(boat.Second);
                if (companions != null) foreach (TravelRiderPose r in companions) if (r) Destroy(r.gameObject);
                companions = null;
                Party.Remove("local-test-rower");
                return true;
            }
            // Added to the party before `TryBoard` so that the membership check can pass.
            Party.Add("local-test-rower");
            if (!boat.TryBoard("local-test-rower", Party, Raid, out string reason))
            { Notify(reason); return false; }
            companions = new TravelRiderPose[2];
            for (int side = 0; side < 2; side++)
            {
                TravelRiderPose rider = CreateRider(side == 0, boat.Seat(true, side == 0), true);
                rider.leftGrip = boat.Grip(0, false, side == 0);
                rider.rightGrip = boat.Grip(0, true, side == 0);
                companions[side] = rider;
            }
            Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");
            return true;
        }

        /// <summary>Interrupts casting and dazes a mounted rider when damage is taken.</summary>
        public void OnDamage()
        {
            // Damage interrupts casts and approaches in every mode, but only a mounted rider is
            // dazed.
            if (Casting || mode == Mode.Approaching) CancelCast("Interaction interrupted by damage.");
            if (mode == Mode.Mounted)
            {
                dazedUntil = Time.time + dazeSeconds;
                Notify("Dazed — mount speed reduced.");
            }
        }

        /// <summary>
        /// Returns true when rowing or mounted, meaning this class has moved the hero this frame;
        /// false leaves movement to the caller.
        /// </summary>
        public bool Tick(TravelControls.InputFrame input, float dt)
        {
            if (!initialized) return false;
            float health = controls.world.player.Health;
            if (health < lastHealth) OnDamage();
            lastHealth = health;
            // Hotkeys are ignored under test input and while the HUD is taking typed text.
            if (!controls.testInput && !TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.Z)) BeginMount();
                if (Input.GetKeyDown(KeyCode.R)) SummonBoat();
                if (Input.GetKeyDown(KeyCode.Escape) && (Casting || mode == Mode.Approaching))
                    CancelCast("Boarding cancelled.");
            }
            Vector2 move = TravelControls.Movement(input);
            if (Casting)
            {
                // Any movement input, a jump, drifting 0.25 m from the cast start, or losing reach
                // while boarding cancels the cast.
                if (controls.dead || move.sqrMagnitude > .001f || input.jump ||
                    Vector3.Distance(castStart, controls.Hero.position) > .25f ||
                    (mode == Mode.Boarding && !WithinReach())) CancelCast("Interaction cancelled by movement.");
                else
                {
                    castTime += dt;
                    // The fraction is taken against the duration for the current cast. With the
                    // defaults, 4 s into boarding gives 0.4, and a mount completes after 1.5 s.
                    castProgress = Mathf.Clamp01(castTime / (mode == Mode.Boarding ? boardingSeconds : mountCastSeconds));
                    if (castProgress >= 1f) { if (mode == Mode.Boarding) BoardNow(); else MountNow(); }
                }
            }
            // The boat ticks every frame it exists, but receives movement only while rowing.
            if (boat) boat.Tick(mode == Mode.Rowing ? move : Vector2.zero, controls.Hero.eulerAngles.y, controls.swimSpeed, dt);
            if (mode == Mode.Rowing)
            {
                // Jump tries to leave the boat. On success the held jump is suppressed until
                // release so it does not also fire on foot.
                if (input.jump) { if (LeaveBoat()) controls.suppressJumpUntilRelease = true; return true; }
                controls.Hero.SetPositionAndRotation(boat.transform.position, boat.transform.rotation);
                controls.submerged = false; controls.swimming = false;
                return true;
            }
            if (mode != Mode.Mounted) return false;
            // After the exit, `dead` is set true again for the rest of the frame's handling.
            if (controls.dead) { ExitForDeathOrRevive(); controls.dead = true; return false; }
            // Once grounded, downward velocity is held at −2 instead of accumulating.
            if (capsule.isGrounded && mountVertical < 0) mountVertical = -2f;
            if (input.jump && capsule.isGrounded) mountVertical = controls.jumpSpeed;
            mountVertical -= controls.gravity * dt;
            // Example: with a run speed of 6, the mounted speed is 6 × 1.6 = 9.6, or 4.8 while
            // dazed. Backward input then multiplies it by 0.55, giving 2.64.
            mountedSpeed = (input.walk ? controls.walkSpeed : controls.runSpeed)
                * mountSpeedMultiplier * (DazedFor > 0 ? dazeSpeedMultiplier : 1f);
            if (move.y < 0) mountedSpeed *= .55f;
            Vector3 velocity = (controls.Hero.forward * move.y + controls.Hero.right * move.x) * mountedSpeed;
            capsule.Move((velocity + Vector3.up * mountVertical) * dt);
            // Off the ground the state is Jump while rising and Fall otherwise; on the ground it
            // is Idle, Walk or Run from the input.
            string state = !capsule.isGrounded
                ? (mountVertical > 0 ? "Jump" : "Fall")
                : move.sqrMagnitude < .01f ? "Idle" : input.walk ? "Walk" : "Run";
            // The cross-fade of 0.16 s is issued only when the state name changes, so animations
            // are not restarted every frame.
            if (wolfState != state)
            {
                wolfState = state;
                foreach (Animator wolfAnimator in wolfAnimators)
                    wolfAnimator.CrossFadeInFixedTime(state, .16f, 0, 0);
            }
            // Deeper than 0.8 m below water level forces a dismount, unless `MineInteriorRegion`
            // reports the spot 0.6 m above the hero as dry.
            if (controls.Hero.position.y < controls.waterLevel - .8f && !MineInteriorRegion.IsDry(controls.Hero.position + Vector3.up * .6f))
            { Dismount(); Notify("The wolf dismounts in deep water."); return false; }
            return true;
        }

        public static Transform Find(Transform root, string name)
        {
            // Searches inactive children too and returns the first transform with that exact name,
            // or null when none matches.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }
        public static void Layer(Transform root, int layer)
        {
            // Sets the layer on the root and every descendant, inactive ones included.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
        }
    }
}
