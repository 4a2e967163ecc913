/*
 * Runs a local travel state machine for a hero who can walk, call a two-model wolf mount, or board
 * and row an owned skiff. Initialize must be called first, because Tick does nothing until it runs
 * and most methods read controls and capsule. Each frame the caller may pass its input through
 * Approach, which can replace it with an automatic walk toward the hull, and then calls Tick. Tick
 * detects damage, handles keys, advances the mount or boarding cast and ticks the boat. While
 * rowing or mounted it moves the hero itself and returns true so the caller can skip normal
 * movement. Riders, wolves and both boat models are built in pairs on layers 30 and 29.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1 {
public sealed class TravelVehicles : MonoBehaviour {
    /// <summary>
    /// Mounted and Rowing count as Active, while MountCasting and Boarding count as Casting and
    /// share castTime, castStart and castProgress.
    /// </summary>
    public enum Mode { OnFoot, MountCasting, Mounted, Boarding, Rowing, Approaching }

    public TravelControls controls;
    public GameObject nordicWolfPrefab;
    public GameObject classicWolfPrefab;
    public GameObject boatPrefab;
    public RuntimeAnimatorController ridingController;
    public Mode mode;
    /// <summary>
    /// Membership sets passed to TravelBoat.MayBoard and TryBoard; the local player is always
    /// present, and ToggleTestCompanion adds and removes its extra rower id here.
    /// </summary>
    public readonly HashSet<string> Party = new() { "local-player" };
    public readonly HashSet<string> Raid = new();
    public float mountCastSeconds = 1.5f, boardingSeconds = 10f, interactionRange = 3f;
    public float mountSpeedMultiplier = 1.6f, dazeSeconds = 4f, dazeSpeedMultiplier = 0.5f;
    public TravelBoat boat;
    /// <summary>
    /// castProgress is the finished fraction of the current cast, from 0 to 1, and mountedSpeed is
    /// the speed Tick last computed while mounted.
    /// </summary>
    public float castProgress, mountedSpeed;
    public string message = "";

    /// <summary>
    /// Two-element arrays: index 0 is the classic wolf on layer 30 and index 1 the Nordic wolf on
    /// layer 29; riders is rebuilt for either mounting or rowing.
    /// </summary>
    GameObject[] wolves;
    Animator[] wolfAnimators;
    TravelRiderPose[] riders;
    TravelRiderPose[] companions;
    CharacterController capsule;
    /// <summary>
    /// lastHealth is the previous frame's health, used to detect damage; dazedUntil is a Time.time
    /// deadline; mountVertical is the mounted vertical speed.
    /// </summary>
    float castTime, lastHealth, dazedUntil, mountVertical;
    Vector3 castStart;
    bool initialized;
    string wolfState = "";
    /// <summary>
    /// approachTime counts total seconds of approach; stuckTime counts seconds since the hero last
    /// moved 0.15 m horizontally from approachProgress.
    /// </summary>
    float approachTime, stuckTime;
    Vector3 approachProgress;

    public bool Active => mode is Mode.Mounted or Mode.Rowing;
    public bool Casting => mode is Mode.MountCasting or Mode.Boarding;
    public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
    public bool CompanionTest => boat && boat.Crewed;
    public float DazedFor => Mathf.Max(0, dazedUntil - Time.time);
    /// <summary>
    /// Index 1 is the rider created with reference false, so it sits on layer 29.
    /// </summary>
    public NewVikingSubject VisibleRider => riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null;
    public TravelRiderPose[] Riders => riders;
    public TravelRiderPose[] Companions => companions;
    public GameObject[] Wolves => wolves;

    // A non-modal request for the extra client-side path lets normal mouse look
    // proceed. WASD, jump/escape, right-drag, travel death, or a 2.5 s lack of
    // progress cancels the client request before any boarding eligibility is used.
    public bool RequestBoarding() {
        // Requests are accepted only from OnFoot or Approaching, so a repeat request during an
        // approach restarts it from scratch.
        if (!boat || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching)) {
            Notify("Return on foot before boarding."); return false;
        }
        // BeginBoarding requires OnFoot, so the approach is dropped before the direct-boarding
        // attempt.
        if (mode == Mode.Approaching) mode = Mode.OnFoot;
        if (WithinReach()) return BeginBoarding();
        mode = Mode.Approaching; approachTime = stuckTime = 0;
        approachProgress = controls.Hero.position;
        Notify("Approaching skiff. Movement or Escape cancels.");
        return true;
    }

    /// <summary>
    /// Called each frame with the caller's input; any movement, turn, vertical, jump or right-mouse
    /// input cancels, otherwise the input is replaced by an automatic forward walk that the caller
    /// sees through ref.
    /// </summary>
    public void Approach(ref TravelControls.InputFrame input, float dt) {
        if (mode != Mode.Approaching) return;
        if (!boat || controls.dead ||
            TravelControls.Movement(input).sqrMagnitude > .001f ||
            Mathf.Abs(input.turn) > .001f || Mathf.Abs(input.vertical) > .001f ||
            input.jump || input.rightMouse) { CancelCast("Approach cancelled."); return; }
        // Once in range the boarding cast starts, and the cleared input stops the hero that frame;
        // if BeginBoarding refuses, for example on the party check, the mode stays OnFoot.
        if (WithinReach()) { mode = Mode.OnFoot; BeginBoarding(); input = default; return; }
        approachTime += dt;
        stuckTime += dt;
        Vector3 progress = Vector3.ProjectOnPlane(controls.Hero.position - approachProgress, Vector3.up);
        // Only horizontal gain counts: moving 0.2 m resets the stuck timer, but creeping 0.1 m
        // every 3 s never crosses 0.15 m, so stuckTime passes 2.5 s and cancels.
        if (progress.magnitude > .15f) { approachProgress = controls.Hero.position; stuckTime = 0; }
        if (stuckTime > 2.5f || approachTime > 60) {
            CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");
            return;
        }
        var hull = Find(boat.hull, "Hull").GetComponent<Renderer>();
        // The target point is measured from 0.65 m above the hero, the same offset WithinReach
        // uses, then flattened so the turn is yaw only.
        var toward = hull.bounds.ClosestPoint(controls.Hero.position + Vector3.up * .65f) - controls.Hero.position;
        toward = Vector3.ProjectOnPlane(toward, Vector3.up);
        if (toward.sqrMagnitude > .01f)
            controls.Hero.rotation = Quaternion.RotateTowards(controls.Hero.rotation, Quaternion.LookRotation(toward), 300 * dt);
        input = new TravelControls.InputFrame { forward = 1, walk = controls.walking };
        // A swimming hero more than 1.12 m below waterLevel is also given a vertical input of 0.5.
        if (controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f) input.vertical = .5f;
    }

    public void Initialize(TravelControls c) {
        controls = c;
        capsule = c.Hero.GetComponent<CharacterController>();
        // Seeding lastHealth here keeps the first Tick from reading the current health as a drop.
        lastHealth = c.world.player.Health;
        initialized = true;
    }

    /// <summary>
    /// message always keeps the latest text, even when no HUD is attached.
    /// </summary>
    public void Notify(string s) { message = s; if (controls.hud) controls.hud.Notify(s); }

    public bool BeginMount() {
        // The same call toggles, so pressing Z while mounted dismounts instead of starting a cast.
        if (mode == Mode.Mounted) { Dismount(); return true; }
        if (!initialized || controls.dead || controls.swimming || mode != Mode.OnFoot || !controls.Grounded) {
            Notify("Stand on clear land to call your wolf."); return false;
        }
        mode = Mode.MountCasting;
        castTime = 0;
        // castStart is the origin for the 0.25 m movement check in Tick.
        castStart = controls.Hero.position;
        castProgress = 0;
        return true;
    }

    public bool BeginBoarding() {
        if (!boat || controls.dead || mode != Mode.OnFoot) {
            Notify("Return on foot before boarding."); return false;
        }
        if (!WithinReach()) {
            Notify("Move closer to your skiff."); return false;
        }
        // The skiff's owner id and both membership sets decide eligibility before any cast starts.
        if (!TravelBoat.MayBoard(boat.Owner, "local-player", Party, Raid)) {
            Notify("You must belong to the owner's party or raid."); return false;
        }
        mode = Mode.Boarding;
        castTime = 0;
        castProgress = 0;
        castStart = controls.Hero.position;
        Notify("Boarding skiff — stay still for ten seconds.");
        return true;
    }

    /// <summary>
    /// Measures from a point 0.65 m above the hero to the nearest point of the hull renderer's
    /// world-space bounding box; a gap of 2.8 m against the default range of 3 counts as in reach.
    /// </summary>
    public bool WithinReach() {
        if (!boat) return false;
        var hullRenderer = Find(boat.hull, "Hull").GetComponent<Renderer>();
        Vector3 hero = controls.Hero.position + Vector3.up * .65f;
        return Vector3.Distance(hullRenderer.bounds.ClosestPoint(hero), hero) <= interactionRange;
    }

    public bool PointAtBoat(Vector2 screenPoint, out Ray ray) {
        var cam = controls.cameraControl.GetComponent<Camera>();
        // In split view, clicks on the left half of the screen are cast from the world's reference
        // camera.
        if (controls.world.split && screenPoint.x < Screen.width * .5f) cam = controls.world.referenceCamera;
        ray = cam.ScreenPointToRay(screenPoint);
        if (!boat) return false;
        // Hits include triggers and are sorted nearest first, and any collider carrying a
        // CharacterController is skipped so the hero's own capsule does not block the click.
        var hit = Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance)
            .FirstOrDefault(h => h.collider && !h.collider.GetComponent<CharacterController>());
        // With no qualifying hit the default RaycastHit has no transform, so the result is false;
        // ray is set even when there is no boat.
        return hit.transform && hit.transform.IsChildOf(boat.transform);
    }

    public void CancelCast(string reason = "Boarding cancelled.") {
        // Does nothing outside a cast or approach, so ExitForDeathOrRevive can call it
        // unconditionally without overwriting message.
        if (!Casting && mode != Mode.Approaching) return;
        mode = Mode.OnFoot;
        castTime = castProgress = 0;
        Notify(reason);
    }

    // Existing placeholder button: press R to summon, then right-click the
    // visible hull. Creation is local-only; no online account/world entity exists.
    public void SummonBoat() {
        if (controls.dead || Active || Casting || mode == Mode.Approaching) {
            Notify("Leave your current travel state first."); return;
        }
        if (!boat) CreateBoat();
        if (boat.Piloted) { Notify("The skiff is occupied."); return; }
        bool placed = false; Vector3 oldPosition = boat.transform.position;
        // Searches rings from 3 m to 42 m in 3 m steps, 12 headings 30 degrees apart starting at
        // the hero's facing, which gives at most 168 candidates; a hero facing 90 degrees tries
        // 90, 120, 150 and so on.
        for (float distance = 3; distance <= 42 && !placed; distance += 3)
            for (int i = 0; i < 12 && !placed; i++) {
                float angle = (controls.Hero.eulerAngles.y + i * 30) * Mathf.Deg2Rad;
                Vector3 candidate = controls.Hero.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                candidate.y = controls.waterLevel;
                // The skiff is always oriented along the hero's yaw, whichever direction the
                // candidate lies in.
                var rotation = Quaternion.Euler(0, controls.Hero.eulerAngles.y, 0);
                if (boat.Navigable(candidate, rotation)) {
                    boat.transform.SetPositionAndRotation(candidate, rotation);
                    boat.gameObject.SetActive(true);
                    placed = true;
                }
            }
        // A failed search leaves the skiff where it was and skips saving.
        if (!placed) {
            boat.transform.position = oldPosition;
            Notify("Reach a coast with enough water for the skiff.");
            return;
        }
        // Save runs only after a successful placement.
        boat.Save();
        Notify("Your skiff is nearby. Right-click its hull to board.");
    }

    /// <summary>
    /// Builds a root with TravelBoat and a kinematic Rigidbody plus two prefab copies, each under
    /// its own child; both copies need a child named Hull with a MeshFilter.
    /// </summary>
    void CreateBoat() {
        var root = new GameObject("Owned Crimson Skiff");
        // Inserts a Forward axis child turned 180 degrees about Y between each model and its
        // prefab instance, so the prefab faces the opposite way inside the model.
        Transform Model(string name) {
            var t = new GameObject(name).transform;
            t.SetParent(root.transform, false);
            var axis = new GameObject("Forward axis").transform;
            axis.SetParent(t, false);
            axis.localRotation = Quaternion.Euler(0, 180, 0);
            Instantiate(boatPrefab, axis);
            return t;
        }
        boat = root.AddComponent<TravelBoat>();
        var kinematicBody = root.AddComponent<Rigidbody>();
        // Kinematic with no gravity, so physics never moves the skiff and only code sets its
        // transform.
        kinematicBody.isKinematic = true;
        kinematicBody.useGravity = false;
        var saltrock = Model("Saltrock skiff");
        var westfall = Model("Westfall skiff");
        Layer(saltrock, 29);
        Layer(westfall, 30);
        // Initialize receives both models before their hull colliders are added.
        boat.Initialize(saltrock, westfall, controls.waterLevel);
        foreach (var model in new[] { saltrock, westfall }) {
            var hull = Find(model, "Hull");
            var colliderTarget = hull.gameObject;
            var mesh = colliderTarget.AddComponent<MeshCollider>();
            mesh.sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
            mesh.convex = false;
            // Explicit cross-region boarding opt-in: Saltrock players may materialize only
            // the standalone Westfall skiff. It remains a lite local aggregate, not a live
            // onlooker object or online Westfall assignment.
            if (model == westfall) mesh.excludeLayers = ~0;
        }
        // This default spot applies first; Load only decides whether the restore notice is shown.
        root.transform.position = new Vector3(-165, controls.waterLevel, -190);
        if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
    }

    public void RestoreSavedBoat() {
        // A skiff is created only when the save file exists at this path relative to the data
        // folder; CreateBoat's Load call then restores it.
        var deck = Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v01/LocalSave/owned-skiff.json");
        if (File.Exists(deck)) CreateBoat();
    }

    /// <summary>
    /// Completes the mount cast by parenting both wolves to the hero, turned 180 degrees, each with
    /// a rider at its RiderSeat child; the two wolf animators are driven together by Tick.
    /// </summary>
    void MountNow() {
        mode = Mode.Mounted;
        castProgress = 0;
        mountVertical = 0;
        wolfState = "";
        dazedUntil = 0;
        wolves = new GameObject[2];
        wolfAnimators = new Animator[2];
        riders = new TravelRiderPose[2];
        for (int i = 0; i < 2; i++) {
            wolves[i] = new GameObject(i == 0 ? "Black wolf mount" : "Nordic wolf mount");
            wolves[i].transform.SetParent(controls.Hero, false);
            wolves[i].transform.localRotation = Quaternion.Euler(0, 180, 0);
            Instantiate(i == 0 ? classicWolfPrefab : nordicWolfPrefab, wolves[i].transform);
            Layer(wolves[i].transform, i == 0 ? 30 : 29);
            wolfAnimators[i] = wolves[i].GetComponentInChildren<Animator>();
            riders[i] = CreateRider(i == 0, Find(wolves[i].transform, "RiderSeat"), false);
        }
        HideFoot();
        // Enlarges the capsule for the mount; Dismount restores the on-foot height 1.84, center
        // 0.93 and radius 0.28.
        capsule.height = 2.4f; capsule.center = new Vector3(0, 1.22f, 0); capsule.radius = .45f;
        controls.state = "Mounted"; controls.cameraControl.focusHeight = 2.1f;
        Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
    }
    /// <summary>
    /// reference picks layer 30 over 29 to match the wolf or boat model it rides; a rowing rider
    /// takes its heading from the boat and faces 180 degrees.
    /// </summary>
    TravelRiderPose CreateRider(bool reference, Transform seat, bool rowing) {
        var rider = Instantiate(controls.classicPrefab);
        Layer(rider.transform, reference ? 30 : 29);
        rider.SetEquipment(controls.armor, false, false);
        var equipment = rider.GetComponent<NewVikingEquipment>();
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

    /// <summary>
    /// Applies the current armor and belt to every rider and companion copy, skipping missing
    /// groups and destroyed entries.
    /// </summary>
    public void RefreshEquipment() {
        foreach (var group in new[] { riders, companions })
            if (group != null) foreach (var rider in group)
                    if (rider) {
                        rider.subject.SetEquipment(controls.armor, false, false);
                        var equipment = rider.subject.GetComponent<NewVikingEquipment>();
                        equipment.beltEquipped = controls.belt;
                        equipment.Apply();
                    }
    }

    /// <summary>
    /// Cancels any cast, then dismounts or leaves the boat directly, without the landing search
    /// LeaveBoat performs, and re-enables the capsule.
    /// </summary>
    public void ExitForDeathOrRevive() {
        CancelCast("Boarding cancelled.");
        if (mode == Mode.Mounted) Dismount();
        if (mode == Mode.Rowing) {
            boat.Leave("local-player"); ClearRiders(); mode = Mode.OnFoot; capsule.enabled = true; ShowFoot();
        }
    }

    void BoardNow() {
        // Reach and TryBoard are checked again because a ten-second cast gives time for either to
        // change.
        if (!WithinReach() || !boat.TryBoard("local-player", Party, Raid, out _)) {
            CancelCast("Boarding is no longer available."); return;
        }
        mode = Mode.Rowing;
        castProgress = 0;
        // The capsule is disabled because, while rowing, Tick places the hero on the boat each
        // frame.
        capsule.enabled = false;
        HideFoot();
        controls.swimming = false; controls.submerged = false; controls.state = "Rowing";
        controls.breath.ResetAir();
        riders = new TravelRiderPose[2];
        for (int i = 0; i < 2; i++) {
            // The player's riders use seat station false and grip station 1; ToggleTestCompanion
            // uses seat true and grip 0 for the second station.
            riders[i] = CreateRider(i == 0, boat.Seat(false, i == 0), true);
            riders[i].leftGrip = boat.Grip(1, false, i == 0);
            riders[i].rightGrip = boat.Grip(1, true, i == 0);
        }
        controls.cameraControl.focusHeight = 1.15f;
        controls.cameraControl.yaw = boat.transform.eulerAngles.y;
        Notify("Aboard your skiff. Use Leave Boat to disembark.");
    }
    void HideFoot() { foreach (var subject in controls.subjects) subject.gameObject.SetActive(false); }
    void ShowFoot() {
        // Only subjects[0] is reactivated directly; SelectThird and Equipment then set up the rest
        // before active subjects are reset to Idle.
        controls.state = "Idle"; controls.subjects[0].gameObject.SetActive(true);
        controls.SelectThird(controls.third); controls.Equipment();
        foreach (var subject in controls.subjects) if (subject.gameObject.activeSelf) subject.SetState("Idle", 0, true);
        controls.cameraControl.focusHeight = 1.35f;
    }
    /// <summary>
    /// Destroys rider and companion poses only; Dismount removes the wolves separately.
    /// </summary>
    void ClearRiders() {
        if (riders != null) foreach (var pose in riders) if (pose) Destroy(pose.gameObject);
        riders = null;
        if (companions != null) foreach (var pose in companions) if (pose) Destroy(pose.gameObject);
        companions = null;
    }

    public void Dismount() {
        if (mode != Mode.Mounted) return;
        ClearRiders();
        if (wolves != null) foreach (var wolf in wolves) if (wolf) Destroy(wolf);
        wolves = null;
        mode = Mode.OnFoot;
        capsule.height = 1.84f; capsule.center = new Vector3(0, .93f, 0); capsule.radius = .28f;
        ShowFoot();
        controls.Teleport(controls.Hero.position);
        Notify("Dismounted.");
    }

    /// <summary>
    /// Tries spots 1.45 m out to local +x, then -x, at local z offsets 0, -1.7 and 1.7, starting 2
    /// m up and casting 25 m down against layer 29 only.
    /// </summary>
    public bool LeaveBoat() {
        if (mode != Mode.Rowing) return false;
        Vector3 position = default;
        bool found = false;
        foreach (float side in new[] { 1f, -1f })
            foreach (float fore in new[] { 0f, -1.7f, 1.7f }) {
                Vector3 origin = boat.transform.TransformPoint(new Vector3(side * 1.45f, 2, fore));
                // Ignore only the owned boat's own hull. Climbable docks or deck guards
                // may rise above the original Region water level while skipping terrain,
                // which would otherwise strand the hero over the disappearing boat.
                var landings = Physics.RaycastAll(origin, Vector3.down, 25f,
                        1 << 29, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(boat.transform))
                    .OrderBy(h => h.distance);
                var landing = landings.FirstOrDefault();
                // The landing height is the hit plus 0.06 m but never below waterLevel - 1: a dock
                // 0.4 m above water gives waterLevel + 0.46, while a seabed 3 m down or no hit
                // gives waterLevel - 1.
                origin.y = landing.collider ? Mathf.Max(landing.point.y + .06f, controls.waterLevel - 1f) : controls.waterLevel - 1f;
                // The spot is rejected if a 0.29 m radius capsule from 0.32 to 1.55 m up overlaps
                // layer 29 outside the hero's own hierarchy.
                var blockers = Physics.OverlapCapsule(origin + Vector3.up * .32f, origin + Vector3.up * 1.55f,
                    .29f, 1 << 29, QueryTriggerInteraction.Ignore).Where(c => !c.transform.IsChildOf(controls.Hero));
                if (blockers.Any()) continue;
                position = origin;
                found = true;
                break;
            }
        if (!found) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
        boat.Leave("local-player");
        ClearRiders();
        mode = Mode.OnFoot;
        controls.Teleport(position);
        ShowFoot();
        Notify("You left the skiff. Its position and cargo are saved.");
        return true;
    }

    public bool ToggleTestCompanion() {
        // Toggles a local second rower at the other station, only while the player is rowing.
        if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
        if (boat.Crewed) {
            boat.Leave(boat.Second);
            if (companions != null) foreach (var pose in companions) if (pose) Destroy(pose.gameObject);
            companions = null; Party.Remove("local-test-rower"); return true;
        }
        // The rower id is added to Party before TryBoard so the membership check can pass, and it
        // is removed again when the rower leaves.
        Party.Add("local-test-rower");
        if (!boat.TryBoard("local-test-rower", Party, Raid, out string reason)) { Notify(reason); return false; }
        companions = new TravelRiderPose[2];
        for (int i = 0; i < 2; i++) {
            var pose = CreateRider(i == 0, boat.Seat(true, i == 0), true);
            pose.leftGrip = boat.Grip(0, false, i == 0); pose.rightGrip = boat.Grip(0, true, i == 0);
            companions[i] = pose;
        }
        Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");
        return true;
    }

    public void OnDamage() {
        // Damage interrupts any cast or approach, and a mounted hero is dazed for dazeSeconds,
        // halving mount speed by default.
        if (Casting || mode == Mode.Approaching) CancelCast("Interaction interrupted by damage.");
        if (mode == Mode.Mounted) { dazedUntil = Time.time + dazeSeconds; Notify("Dazed — mount speed reduced."); }
    }

    /// <summary>
    /// Returns true when travel moved the hero this frame, while rowing or mounted, and false
    /// otherwise; the order is damage, keys, cast progress, boat tick, then rowing or mount motion.
    /// </summary>
    public bool Tick(TravelControls.InputFrame input, float dt) {
        if (!initialized) return false;
        float health = controls.world.player.Health;
        // Damage is any drop in health since the previous Tick, so healing never triggers it.
        if (health < lastHealth) OnDamage();
        lastHealth = health;

        // Keys are ignored during scripted test input or while the HUD has text focus.
        if (!controls.testInput && !TravelHud.Typing) {
            if (Input.GetKeyDown(KeyCode.Z)) BeginMount();
            if (Input.GetKeyDown(KeyCode.R)) SummonBoat();
            if (Input.GetKeyDown(KeyCode.Escape) && (Casting || mode == Mode.Approaching)) CancelCast("Boarding cancelled.");
        }

        var movement = TravelControls.Movement(input);
        if (Casting) {
            // A cast breaks when the hero drifts more than 0.25 m from castStart or, while
            // boarding, leaves reach.
            bool moved = Vector3.Distance(castStart, controls.Hero.position) > .25f || (mode == Mode.Boarding && !WithinReach());
            if (controls.dead || movement.sqrMagnitude > .001f || input.jump || moved)
                CancelCast("Interaction cancelled by movement.");
            else {
                castTime += dt;
                // With the default 1.5 s mount cast, 0.75 s gives progress 0.5 and reaching 1.5 s
                // calls MountNow; boarding uses 10 s instead.
                castProgress = Mathf.Clamp01(castTime / (mode == Mode.Boarding ? boardingSeconds : mountCastSeconds));
                if (castProgress >= 1) {
                    if (mode == Mode.Boarding) BoardNow(); else MountNow();
                }
            }
        }

        // The boat ticks every frame, with zero movement unless the player is rowing.
        if (boat) boat.Tick(mode == Mode.Rowing ? movement : Vector2.zero, controls.Hero.eulerAngles.y, controls.swimSpeed, dt);
        if (mode == Mode.Rowing) {
            // Jump leaves the boat, and suppressJumpUntilRelease keeps that press from also
            // jumping on foot; the frame counts as handled even when no landing is found.
            if (input.jump) { if (LeaveBoat()) controls.suppressJumpUntilRelease = true; return true; }
            controls.Hero.SetPositionAndRotation(boat.transform.position, boat.transform.rotation);
            controls.submerged = false; controls.swimming = false;
            return true;
        }
        if (mode != Mode.Mounted) return false;
        if (controls.dead) { ExitForDeathOrRevive(); controls.dead = true; return false; }

        // A grounded mount that is moving downward has its vertical speed reset to -2 instead of
        // letting it keep growing.
        if (capsule.isGrounded && mountVertical < 0) mountVertical = -2;
        if (input.jump && capsule.isGrounded) mountVertical = controls.jumpSpeed;
        mountVertical -= controls.gravity * dt;
        // With a run speed of 6, the mount moves at 9.6, at 4.8 while dazed, and backing up scales
        // either by 0.55, so 9.6 becomes 5.28.
        mountedSpeed = (input.walk ? controls.walkSpeed : controls.runSpeed) *
            mountSpeedMultiplier * (DazedFor > 0 ? dazeSpeedMultiplier : 1);
        if (movement.y < 0) mountedSpeed *= .55f;
        Vector3 motion = (controls.Hero.forward * movement.y + controls.Hero.right * movement.x) * mountedSpeed;
        capsule.Move((motion + Vector3.up * mountVertical) * dt);

        // Airborne maps to Jump or Fall by vertical sign, and on ground less than 0.1 input
        // magnitude is Idle; both animators cross-fade over 0.16 s only when the state changes.
        var nextState = !capsule.isGrounded ? (mountVertical > 0 ? "Jump" : "Fall") :
            movement.sqrMagnitude < .01f ? "Idle" : input.walk ? "Walk" : "Run";
        if (wolfState != nextState) {
            wolfState = nextState;
            foreach (var anim in wolfAnimators) anim.CrossFadeInFixedTime(nextState, .16f, 0);
        }
        // Sinking more than 0.8 m below waterLevel forces a dismount, unless a point 0.6 m above
        // the hero is dry inside a mine interior.
        if (controls.Hero.position.y < controls.waterLevel - .8f && !MineInteriorRegion.IsDry(controls.Hero.position + Vector3.up * .6f)) {
            Dismount();
            Notify("The wolf dismounts in deep water.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Searches inactive children too and returns the first name match, or null when none matches.
    /// </summary>
    public static Transform Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    /// <summary>
    /// Sets the layer on the root and every descendant, including inactive ones.
    /// </summary>
    public static void Layer(Transform root, int layer) {
        foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
    }
}
}
