/*
 * Runs the local player's wolf mount and rowing skiff as a state machine in mode, driven each
 * frame by Tick with an input frame from TravelControls. Mount and boarding requests start a timed
 * cast that movement, jumping, damage or Escape cancel. When castProgress reaches 1, MountNow or
 * BoardNow spawns paired wolves and rider puppets and hides the on-foot subjects. Approach steers
 * the hero toward the skiff hull before boarding. Dismount, LeaveBoat and ExitForDeathOrRevive
 * reverse this, destroying the puppets and restoring the foot capsule and camera; Tick and
 * BeginMount do nothing until Initialize has run.
 */
using System.IO;
using System.Linq;
using MeldeMex.LorbeVia.RegionV1;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV2
{
    /// <summary>Local traversal. It owns dismount/wolf/boat state.</summary>
    public sealed class TravelVehicles : MonoBehaviour
    {
        /// <summary>
        /// A mount or boarding cast can start only from OnFoot. MountCasting and Boarding are the
        /// timed casts (Casting), Mounted and Rowing count as Active, and Approaching is the
        /// automatic walk to the skiff before Boarding.
        /// </summary>
        public enum Mode
        {
            OnFoot,
            MountCasting,
            Mounted,
            Boarding,
            Rowing,
            Approaching,
        }

        public TravelControls controls;
        public GameObject nordicWolfPrefab, classicWolfPrefab, boatPrefab;
        public RuntimeAnimatorController ridingController;
        public Mode mode = Mode.OnFoot;
        public float mountCastSeconds = 1.5f;
        public float boardingSeconds = 10;
        public float interactionRange = 3;
        public float mountSpeedMultiplier = 1.6f;
        /// <summary>
        /// Damage while mounted scales mount speed by dazeSpeedMultiplier for dazeSeconds; see
        /// OnDamage and the speed formula in Tick.
        /// </summary>
        public float dazeSeconds = 4;
        public float dazeSpeedMultiplier = 0.5f;
        public TravelBoat boat;
        /// <summary>
        /// Share of the current cast from 0 to 1, recomputed each Tick from castTime and reset to 0
        /// when a cast starts, completes or is cancelled.
        /// </summary>
        public float castProgress;
        public float mountedSpeed;
        public string message = "";
        /// <summary>
        /// Seeded with the local player's id; TravelBoat.MayBoard and TryBoard receive these sets,
        /// and ToggleTestCompanion adds and removes its test rower id here.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<string> Party = new System.Collections.Generic.HashSet<string> { "local-player" };
        public readonly System.Collections.Generic.HashSet<string> Raid = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// wolves, wolfAnimators and riders are parallel two-element arrays: index 0 is the classic
        /// wolf with the reference rider on layer 30, index 1 the nordic wolf on layer 29. While
        /// rowing, riders and companions each hold two puppets for one station.
        /// </summary>
        GameObject[] wolves;
        Animator[] wolfAnimators;
        TravelRiderPose[] riders;
        TravelRiderPose[] companions;
        CharacterController capsule;
        /// <summary>
        /// castTime counts seconds of the current cast; lastHealth is last frame's health for
        /// damage detection; dazedUntil is a Time.time deadline; mountVertical is the mount's
        /// vertical speed integrated in Tick.
        /// </summary>
        float castTime, lastHealth, dazedUntil, mountVertical;
        Vector3 castStart;
        bool initialized;
        string wolfState = "";
        /// <summary>
        /// approachTime caps an approach at 60 seconds. stuckTime resets whenever the hero gets
        /// more than 0.15 units horizontally from approachProgress.
        /// </summary>
        float approachTime;
        float stuckTime;
        Vector3 approachProgress;

        public bool Active => mode == Mode.Mounted || mode == Mode.Rowing;
        public bool Casting => mode == Mode.MountCasting || mode == Mode.Boarding;
        public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
        public bool CompanionTest => boat && boat.Crewed;
        public float DazedFor => Mathf.Max(0, dazedUntil - Time.time);
        /// <summary>
        /// Returns only the second rider (index 1), and only once both riders exist.
        /// </summary>
        public NewVikingSubject VisibleRider => riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null;
        public TravelRiderPose[] Riders => riders;
        public TravelRiderPose[] Companions => companions;
        public GameObject[] Wolves => wolves;
        /// <summary>
        /// Boarding request from any distance: within reach it goes straight to BeginBoarding,
        /// otherwise it switches to Approaching with fresh counters and returns true.
        /// </summary>
        public bool RequestBoarding()
        {
            if (!boat || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching))
            {
                Notify("Return on foot before boarding.");
                return false;
            }
            // BeginBoarding accepts only OnFoot, so a running approach is reset first; out of
            // reach, the approach restarts from the hero's current position.
            if (mode == Mode.Approaching) mode = Mode.OnFoot;
            if (WithinReach()) return BeginBoarding();
            mode = Mode.Approaching;
            approachTime = stuckTime = 0;
            approachProgress = controls.Hero.position;
            Notify("Approaching skiff. Movement or Escape cancels.");
            return true;
        }
        /// <summary>
        /// Rewrites the frame's input while approaching. Any player movement, turn, vertical input,
        /// jump or right mouse cancels; otherwise the hero walks forward and turns toward the hull
        /// at up to 300 degrees per second.
        /// </summary>
        public void Approach(ref TravelControls.InputFrame input, float dt)
        {
            if (mode != Mode.Approaching) return;
            if (!boat || controls.dead || TravelControls.Movement(input).sqrMagnitude > 0.001f ||
                Mathf.Abs(input.turn) > 0.001f || Mathf.Abs(input.vertical) > 0.001f ||
                input.jump || input.rightMouse)
            {
                CancelCast("Approach cancelled.");
                return;
            }
            if (WithinReach())
            {
                mode = Mode.OnFoot;
                BeginBoarding();
                // Blanking the input keeps the hero still on this frame, since movement would
                // cancel the new boarding cast in Tick.
                input = new TravelControls.InputFrame();
                return;
            }
            approachTime += dt;
            stuckTime += dt;
            // Example: a hero moving 0.1 units per frame passes 0.15 on the second frame and
            // resets stuckTime; a hero pinned against a wall for 2.5 seconds cancels.
            if (Vector3.ProjectOnPlane(controls.Hero.position - approachProgress, Vector3.up).magnitude > 0.15f)
            {
                approachProgress = controls.Hero.position;
                stuckTime = 0;
            }
            if (stuckTime > 2.5f || approachTime > 60)
            {
                CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");
                return;
            }
            Bounds hull = Find(boat.hull, "Hull").GetComponent<Renderer>().bounds;
            Vector3 hero = controls.Hero.position + Vector3.up * 0.65f;
            // Aims at the nearest point of the hull's render bounds to a spot 0.65 above the feet,
            // flattened to the horizontal so the hero stays upright.
            Vector3 toward = Vector3.ProjectOnPlane(hull.ClosestPoint(hero) - controls.Hero.position, Vector3.up);
            if (toward.sqrMagnitude > 0.01f)
                controls.Hero.rotation = Quaternion.RotateTowards(controls.Hero.rotation, Quaternion.LookRotation(toward), 300 * dt);
            input = new TravelControls.InputFrame { forward = 1, walk = controls.walking };
            // Adds a vertical input of 0.5 while the hero swims more than 1.12 units below the
            // water level.
            if (controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f) input.vertical = .5f;
        }
        /// <summary>
        /// Stores the controls, caches the hero's CharacterController, which mounting resizes and
        /// boarding disables, and seeds lastHealth so the first Tick sees no false health drop.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c;
            capsule = c.Hero.GetComponent<CharacterController>();
            lastHealth = c.world.player.Health;
            initialized = true;
        }
        /// <summary>
        /// The latest text is kept in message even when no HUD is assigned.
        /// </summary>
        public void Notify(string s) { message = s; if (controls.hud) controls.hud.Notify(s); }
        /// <summary>
        /// Acts as a toggle, dismounting while mounted. A new cast needs an initialized, living,
        /// grounded hero on foot and out of water; castStart lets Tick cancel if the hero drifts
        /// more than 0.25 units.
        /// </summary>
        public bool BeginMount()
        {
            if (mode == Mode.Mounted) { Dismount(); return true; }
            if (!initialized || controls.dead || controls.swimming || mode != Mode.OnFoot || !controls.Grounded)
            {
                Notify("Stand on clear land to call your wolf.");
                return false;
            }
            mode = Mode.MountCasting;
            castTime = 0;
            castStart = controls.Hero.position;
            castProgress = 0;
            return true;
        }
        /// <summary>
        /// Checks in order that the boat exists with a living hero on foot, that the hull is within
        /// interactionRange, and the party or raid rule, then starts the boardingSeconds cast;
        /// BoardNow repeats the ownership check through TryBoard.
        /// </summary>
        public bool BeginBoarding()
        {
            if (!boat || controls.dead || mode != Mode.OnFoot) { Notify("Return on foot before boarding."); return false; }
            if (!WithinReach()) { Notify("Move closer to your skiff."); return false; }
            if (!TravelBoat.MayBoard(boat.Owner, "local-player", Party, Raid))
            {
                Notify("You must belong to the owner's party or raid.");
                return false;
            }
            mode = Mode.Boarding;
            castTime = 0;
            castProgress = 0;
            castStart = controls.Hero.position;
            Notify("Boarding skiff — stay still for ten seconds.");
            return true;
        }
        /// <summary>
        /// Measures from 0.65 above the feet to the nearest point of the hull's bounding box, so a
        /// hero inside the box is at distance 0. With interactionRange 3, a hero 2.9 from the box
        /// is in reach.
        /// </summary>
        public bool WithinReach()
        {
            if (!boat) return false;
            Renderer r = Find(boat.hull, "Hull").GetComponent<Renderer>();
            Vector3 hero = controls.Hero.position + Vector3.up * 0.65f;
            return Vector3.Distance(r.bounds.ClosestPoint(hero), hero) <= interactionRange;
        }
        /// <summary>
        /// In split view, points on the left half of the screen use the world's reference camera.
        /// The ray is set before the boat check, and character controllers are skipped so the
        /// hero's capsule can't block the hull. With no hits, the default hit has no transform and
        /// the result is false.
        /// </summary>
        public bool PointAtBoat(Vector2 screenPoint, out Ray ray)
        {
            Camera viewCamera = controls.cameraControl.GetComponent<Camera>();
            if (controls.world.split && screenPoint.x < Screen.width * .5f) viewCamera = controls.world.referenceCamera;
            ray = viewCamera.ScreenPointToRay(screenPoint);
            if (!boat) return false;
            RaycastHit hit = Physics.RaycastAll(ray, 100, ~0, QueryTriggerInteraction.Collide)
                .Where(h => h.collider && !h.collider.GetComponent<CharacterController>())
                .OrderBy(h => h.distance)
                .FirstOrDefault();
            return hit.transform?.IsChildOf(boat.transform) == true;
        }
        /// <summary>
        /// A no-op outside a cast or approach, so callers such as ExitForDeathOrRevive and OnDamage
        /// can call it without checking.
        /// </summary>
        public void CancelCast(string reason = "Boarding cancelled.")
        {
            if (!Casting && mode != Mode.Approaching) return;
            mode = Mode.OnFoot;
            castTime = castProgress = 0;
            Notify(reason);
        }
        /// <summary>
        /// Searches 14 rings from 3 to 42 units out, with 12 headings 30 degrees apart on each,
        /// starting from the hero's facing, at the water level and facing the hero's heading.
        /// Example: the first probe is 3 units straight ahead, the 13th is 6 units ahead.
        /// </summary>
        public void SummonBoat()
        {
            if (controls.dead || Active || Casting || mode == Mode.Approaching) { Notify("Leave your current travel state first."); return; }
            if (!boat) CreateBoat();
            if (boat.Piloted) { Notify("The skiff is occupied."); return; }
            bool found = false;
            Vector3 previous = boat.transform.position;
            for (float distance = 3; distance <= 42 && !found; distance += 3)
            {
                for (int step = 0; step < 12 && !found; step++)
                {
                    float angle = (controls.Hero.eulerAngles.y + step * 30) * Mathf.Deg2Rad;
                    Vector3 p = controls.Hero.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                    p.y = controls.waterLevel;
                    Quaternion q = Quaternion.Euler(0, controls.Hero.eulerAngles.y, 0);
                    if (boat.Navigable(p, q))
                    {
                        boat.transform.SetPositionAndRotation(p, q);
                        boat.gameObject.SetActive(true);
                        found = true;
                    }
                }
            }
            // On failure the skiff goes back to its previous position; only a successful placement
            // is saved.
            if (!found) { boat.transform.position = previous; Notify("Reach a coast with enough water for the skiff."); return; }
            boat.Save();
            Notify("Your skiff is nearby. Right-click its hull to board.");
        }
        /// <summary>
        /// Builds the skiff root with a kinematic, gravity-free Rigidbody and two prefab copies on
        /// layers 29 and 30, then gives each Hull a non-convex mesh collider. boat.Load runs after
        /// the default position is set, with a notice when it returns true.
        /// </summary>
        void CreateBoat()
        {
            GameObject root = new GameObject("Owned Crimson Skiff");
            // Each copy sits under a child axis turned 180 degrees, flipping the prefab's facing
            // relative to the root.
            Transform Model(string name)
            {
                Transform parent = new GameObject(name).transform;
                parent.SetParent(root.transform, false);
                Transform axis = new GameObject("Forward axis").transform;
                axis.SetParent(parent, false);
                axis.localRotation = Quaternion.Euler(0, 180, 0);
                Instantiate(boatPrefab, axis);
                return parent;
            }
            boat = root.AddComponent<TravelBoat>();
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            Transform saltrock = Model("Saltrock skiff"), westfall = Model("Westfall skiff");
            Layer(saltrock, 29);
            Layer(westfall, 30);
            boat.Initialize(saltrock, westfall, controls.waterLevel);
            foreach (Transform model in new[] { saltrock, westfall })
            {
                Transform hull = Find(model, "Hull");
                MeshCollider mesh = hull.gameObject.AddComponent<MeshCollider>();
                mesh.sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
                mesh.convex = false;
                // Setting excludeLayers to all bits makes the Westfall hull collider exclude
                // contacts with every layer.
                if (model == westfall) mesh.excludeLayers = ~0;
            }
            root.transform.position = new Vector3(-165, controls.waterLevel, -190);
            if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
        }
        /// <summary>
        /// Builds the skiff only when the save file exists at this path relative to the data
        /// folder; CreateBoat then loads it.
        /// </summary>
        public void RestoreSavedBoat()
        {
            if (File.Exists(Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v02/LocalSave/owned-skiff.json")))
                CreateBoat();
        }
        /// <summary>
        /// Spawns two wolves as children of the hero, each turned 180 degrees with a rider on its
        /// RiderSeat, and enlarges the capsule to height 2.4 and radius 0.45; Dismount restores
        /// 1.84 and 0.28. Clearing wolfState makes the first mounted Tick cross-fade the animators.
        /// </summary>
        void MountNow()
        {
            mode = Mode.Mounted;
            castProgress = 0;
            mountVertical = 0;
            wolfState = "";
            dazedUntil = 0;
            wolves = new GameObject[2];
            wolfAnimators = new Animator[2];
            riders = new TravelRiderPose[2];
            for (int i = 0; i < 2; i++)
            {
                wolves[i] = new GameObject(i == 0 ? "Black wolf mount" : "Nordic wolf mount");
                wolves[i].transform.SetParent(controls.Hero, false);
                wolves[i].transform.localRotation = Quaternion.Euler(0, 180, 0);
                Instantiate(i == 0 ? classicWolfPrefab : nordicWolfPrefab, wolves[i].transform);
                Layer(wolves[i].transform, i == 0 ? 30 : 29);
                wolfAnimators[i] = wolves[i].GetComponentInChildren<Animator>();
                riders[i] = CreateRider(i == 0, Find(wolves[i].transform, "RiderSeat"), false);
            }
            HideFoot();
            capsule.height = 2.4f;
            capsule.center = new Vector3(0, 1.22f, 0);
            capsule.radius = .45f;
            controls.state = "Mounted";
            controls.cameraControl.focusHeight = 2.1f;
            Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
        }
        /// <summary>
        /// Instantiates the classic character with the current armor and belt and binds a
        /// TravelRiderPose to the seat. Rowing riders take their heading from the boat and face 180
        /// degrees, so a boat must exist; mounted riders follow the hero.
        /// </summary>
        TravelRiderPose CreateRider(bool reference, Transform seat, bool rowing)
        {
            NewVikingSubject actor = Instantiate(controls.classicPrefab);
            Layer(actor.transform, reference ? 30 : 29);
            actor.SetEquipment(controls.armor, false, false);
            NewVikingEquipment attachments = actor.GetComponent<NewVikingEquipment>();
            attachments.beltEquipped = controls.belt;
            attachments.Apply();
            TravelRiderPose pose = actor.gameObject.AddComponent<TravelRiderPose>();
            pose.Initialize(actor, ridingController);
            pose.seat = seat;
            pose.heading = rowing ? boat.transform : controls.Hero;
            pose.rowing = rowing;
            pose.facing = rowing ? 180 : 0;
            return pose;
        }
        /// <summary>
        /// Reapplies the current armor and belt to every live rider and companion puppet, skipping
        /// null groups and destroyed poses.
        /// </summary>
        public void RefreshEquipment()
        {
            foreach (var group in new[] { riders, companions })
                if (group != null) foreach (TravelRiderPose pose in group) if (pose)
                {
                    pose.subject.SetEquipment(controls.armor, false, false);
                    NewVikingEquipment attachments = pose.subject.GetComponent<NewVikingEquipment>();
                    attachments.beltEquipped = controls.belt;
                    attachments.Apply();
                }
        }
        /// <summary>
        /// Cancels any cast, then dismounts or leaves the skiff where it is, with no search for a
        /// landing spot, and re-enables the capsule BoardNow disabled.
        /// </summary>
        public void ExitForDeathOrRevive()
        {
            CancelCast("Boarding cancelled.");
            if (mode == Mode.Mounted) Dismount();
            if (mode == Mode.Rowing)
            {
                boat.Leave("local-player");
                ClearRiders();
                mode = Mode.OnFoot;
                capsule.enabled = true;
                ShowFoot();
            }
        }
        /// <summary>
        /// Reach and TryBoard are checked again because conditions can change during the cast. On
        /// success the capsule is disabled while Tick pins the hero to the boat, swimming is
        /// cleared and air refilled, and both riders get the boat's seat and oar grips.
        /// </summary>
        void BoardNow()
        {
            string reason;
            if (!WithinReach() || !boat.TryBoard("local-player", Party, Raid, out reason))
            {
                CancelCast("Boarding is no longer available.");
                return;
            }
            mode = Mode.Rowing;
            castProgress = 0;
            capsule.enabled = false;
            HideFoot();
            controls.swimming = controls.submerged = false;
            controls.state = "Rowing";
            controls.breath.ResetAir();
            riders = new TravelRiderPose[2];
            for (int i = 0; i < 2; i++)
            {
                riders[i] = CreateRider(i == 0, boat.Seat(false, i == 0), true);
                riders[i].leftGrip = boat.Grip(1, false, i == 0);
                riders[i].rightGrip = boat.Grip(1, true, i == 0);
            }
            controls.cameraControl.focusHeight = 1.15f;
            controls.cameraControl.yaw = boat.transform.eulerAngles.y;
            Notify("Aboard your skiff. Use Leave Boat to disembark.");
        }
        void HideFoot() { foreach (NewVikingSubject actor in controls.subjects) actor.gameObject.SetActive(false); }
        /// <summary>
        /// Reactivates the first subject, calls SelectThird with the stored value and Equipment,
        /// then sets every subject active afterward to Idle.
        /// </summary>
        void ShowFoot()
        {
            controls.state = "Idle";
            controls.subjects[0].gameObject.SetActive(true);
            controls.SelectThird(controls.third);
            controls.Equipment();
            foreach (NewVikingSubject actor in controls.subjects)
                if (actor.gameObject.activeSelf) actor.SetState("Idle", 0, true);
            controls.cameraControl.focusHeight = 1.35f;
        }
        /// <summary>
        /// Destroys both puppet sets and nulls the arrays, which RefreshEquipment and VisibleRider
        /// check.
        /// </summary>
        void ClearRiders()
        {
            if (riders != null) foreach (TravelRiderPose pose in riders) if (pose) Destroy(pose.gameObject);
            riders = null;
            if (companions != null) foreach (TravelRiderPose pose in companions) if (pose) Destroy(pose.gameObject);
            companions = null;
        }
        public void Dismount()
        {
            if (mode != Mode.Mounted) return;
            ClearRiders();
            if (wolves != null) foreach (GameObject wolf in wolves) if (wolf) Destroy(wolf);
            wolves = null;
            mode = Mode.OnFoot;
            capsule.height = 1.84f;
            capsule.center = new Vector3(0, .93f, 0);
            capsule.radius = .28f;
            ShowFoot();
            // The hero is teleported to its own position after the capsule returns to foot size.
            controls.Teleport(controls.Hero.position);
            Notify("Dismounted.");
        }
        /// <summary>
        /// Candidate exits lie 1.45 units to each side of the boat at its middle and 1.7 units fore
        /// and aft. Each drops from 2 units up onto the nearest layer-29 surface below that isn't
        /// part of the boat. It qualifies when a 0.29-radius capsule there overlaps nothing but the
        /// hero.
        /// </summary>
        public bool LeaveBoat()
        {
            if (mode != Mode.Rowing) return false;
            Vector3 exit = default;
            bool found = false;
            foreach (float side in new[] { 1f, -1f }) foreach (float z in new[] { 0f, -1.7f, 1.7f })
            {
                Vector3 above = boat.transform.TransformPoint(new Vector3(side * 1.45f, 2f, z));
                RaycastHit hit = Physics.RaycastAll(above, Vector3.down, 25f, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(boat.transform)).OrderBy(h => h.distance).FirstOrDefault();
                // With no ground hit, or ground deeper than one unit below the water level, the
                // exit sits at that depth; otherwise it sits 0.06 above the hit.
                above.y = hit.collider ? Mathf.Max(hit.point.y + 0.06f, controls.waterLevel - 1) : controls.waterLevel - 1;
                if (!Physics.OverlapCapsule(above + Vector3.up * .32f, above + Vector3.up * 1.55f, .29f, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Any(c => !c.transform.IsChildOf(controls.Hero)))
                {
                    exit = above;
                    found = true;
                    break;
                }
            }
            if (!found) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
            boat.Leave("local-player");
            ClearRiders();
            mode = Mode.OnFoot;
            controls.Teleport(exit);
            ShowFoot();
            Notify("You left the skiff. Its position and cargo are saved.");
            return true;
        }
        /// <summary>
        /// Works only while rowing. A crewed second station is emptied, its puppets destroyed and
        /// the test rower removed from Party. Otherwise the test rower joins Party first so
        /// TryBoard's party rule passes, and two companion puppets are seated.
        /// </summary>
        public bool ToggleTestCompanion()
        {
            if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
            if (boat.Crewed)
            {
                boat.Leave(boat.Second);
                if (companions != null) foreach (TravelRiderPose pose in companions) if (pose) Destroy(pose.gameObject);
                companions = null;
                Party.Remove("local-test-rower");
                return true;
            }
            Party.Add("local-test-rower");
            if (!boat.TryBoard("local-test-rower", Party, Raid, out string reason)) { Notify(reason); return false; }
            companions = new TravelRiderPose[2];
            for (int i = 0; i < 2; i++)
            {
                TravelRiderPose pose = CreateRider(i == 0, boat.Seat(true, i == 0), true);
                pose.leftGrip = boat.Grip(0, false, i == 0);
                pose.rightGrip = boat.Grip(0, true, i == 0);
                companions[i] = pose;
            }
            Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");
            return true;
        }
        /// <summary>
        /// Tick calls this when health drops. Casts and approaches are cancelled, and while mounted
        /// the daze deadline is reset to dazeSeconds from now, so repeated hits extend rather than
        /// stack.
        /// </summary>
        public void OnDamage()
        {
            if (Casting || mode == Mode.Approaching) CancelCast("Interaction interrupted by damage.");
            if (mode == Mode.Mounted)
            {
                dazedUntil = Time.time + dazeSeconds;
                Notify("Dazed — mount speed reduced.");
            }
        }
        /// <summary>
        /// Returns true while rowing or after moving the mount this frame, false in every other
        /// case, including a death or deep-water exit.
        /// </summary>
        public bool Tick(TravelControls.InputFrame input, float dt)
        {
            if (!initialized) return false;
            float health = controls.world.player.Health;
            if (health < lastHealth) OnDamage();
            lastHealth = health;
            // Keyboard shortcuts are read only for real input and while the HUD isn't taking text.
            if (!controls.testInput && !TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.Z)) BeginMount();
                if (Input.GetKeyDown(KeyCode.R)) SummonBoat();
                if (Input.GetKeyDown(KeyCode.Escape) && (Casting || mode == Mode.Approaching)) CancelCast("Boarding cancelled.");
            }
            Vector2 move = TravelControls.Movement(input);
            if (Casting)
            {
                // A cast cancels on death, movement input, a jump, drifting more than 0.25 units
                // from castStart, or, when boarding, leaving reach.
                if (controls.dead || move.sqrMagnitude > 0.001f || input.jump || Vector3.Distance(castStart, controls.Hero.position) > 0.25f
                    || (mode == Mode.Boarding && !WithinReach()))
                {
                    CancelCast("Interaction cancelled by movement.");
                }
                else
                {
                    castTime += dt;
                    // Example: with mountCastSeconds 1.5, progress is 0.5 after 0.75 seconds;
                    // boarding divides by boardingSeconds instead.
                    castProgress = Mathf.Clamp01(castTime / (mode == Mode.Boarding ? boardingSeconds : mountCastSeconds));
                    if (castProgress >= 1)
                    {
                        if (mode == Mode.Boarding) BoardNow();
                        else MountNow();
                    }
                }
            }
            // The boat ticks every frame but gets movement input only while rowing.
            if (boat) boat.Tick(mode == Mode.Rowing ? move : Vector2.zero, controls.Hero.eulerAngles.y, controls.swimSpeed, dt);
            if (mode == Mode.Rowing)
            {
                if (input.jump)
                {
                    if (LeaveBoat()) controls.suppressJumpUntilRelease = true;
                    return true;
                }
                // While rowing, the hidden hero is pinned to the boat's pose and kept out of the
                // swimming state.
                controls.Hero.SetPositionAndRotation(boat.transform.position, boat.transform.rotation);
                controls.submerged = false;
                controls.swimming = false;
                return true;
            }
            if (mode != Mode.Mounted) return false;
            if (controls.dead)
            {
                ExitForDeathOrRevive();
                controls.dead = true;
                return false;
            }
            // Landing clamps downward speed to -2, a grounded jump sets it to jumpSpeed, and
            // gravity is subtracted every frame.
            if (capsule.isGrounded && mountVertical < 0) mountVertical = -2;
            if (input.jump && capsule.isGrounded) mountVertical = controls.jumpSpeed;
            mountVertical -= controls.gravity * dt;
            // Speed is walk or run speed times mountSpeedMultiplier, times dazeSpeedMultiplier
            // while dazed, times 0.55 when backing up. A run speed of 5 gives 8, 4 dazed, and 2.2
            // dazed and reversing.
            mountedSpeed = (input.walk ? controls.walkSpeed : controls.runSpeed) * mountSpeedMultiplier * (DazedFor > 0 ? dazeSpeedMultiplier : 1);
            if (move.y < 0) mountedSpeed *= .55f;
            Vector3 velocity = (controls.Hero.forward * move.y + controls.Hero.right * move.x) * mountedSpeed;
            capsule.Move((velocity + Vector3.up * mountVertical) * dt);
            // Airborne picks Jump or Fall from vertical speed; grounded picks Idle, Walk or Run.
            // Animators cross-fade only when the name changes.
            string next = !capsule.isGrounded ? (mountVertical > 0 ? "Jump" : "Fall") : move.sqrMagnitude < .01f ? "Idle" : input.walk ? "Walk" : "Run";
            if (wolfState != next)
            {
                wolfState = next;
                foreach (Animator animator in wolfAnimators) animator.CrossFadeInFixedTime(next, .16f);
            }
            // Sinking more than 0.8 units below the water level dismounts, unless a point 0.6
            // above the feet lies inside a mine interior region.
            if (controls.Hero.position.y < controls.waterLevel - .8f && !MineInteriorRegion.IsDry(controls.Hero.position + Vector3.up * .6f))
            {
                Dismount();
                Notify("The wolf dismounts in deep water.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Searches the whole hierarchy, inactive children included, and returns the first
        /// transform with that name, or null.
        /// </summary>
        public static Transform Find(Transform root, string name)
        {
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }
        /// <summary>
        /// Sets the layer on the root and every descendant, inactive ones included.
        /// </summary>
        public static void Layer(Transform root, int layer)
        {
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = layer;
        }
    }
}
