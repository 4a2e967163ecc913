/*
 * Runs the player's travel states on top of TravelControls: calling a wolf mount, summoning and
 * boarding a rowed skiff, walking to the skiff automatically, and leaving either one. The single
 * mode field is the shared state. Request methods such as BeginMount, RequestBoarding and
 * SummonBoat move it into a cast or approach state, and Tick advances casts each frame, calling
 * MountNow or BoardNow when progress reaches 1. Initialize must run first, because Tick and
 * BeginMount both check the initialized flag. While mounted or rowing, the on-foot subjects are
 * hidden and rider copies are spawned on seats; ClearRiders and ShowFoot undo this.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2
{
/// <summary>Right-click and keyboard mounts plus two-station rowed skiffs.</summary>
public sealed class TravelVehicles : MonoBehaviour
{
    /// <summary>
    /// MountCasting and Boarding are timed casts (Casting), Mounted and Rowing are active travel
    /// (Active), and Approaching is the automatic walk toward the skiff that comes before a
    /// boarding cast.
    /// </summary>
    public enum Mode { OnFoot, MountCasting, Mounted, Boarding, Rowing, Approaching }

    public TravelControls controls;
    public GameObject nordicWolfPrefab, classicWolfPrefab, boatPrefab;
    public RuntimeAnimatorController ridingController;
    public Mode mode = Mode.OnFoot;
    /// <summary>
    /// Durations are in seconds. interactionRange is measured from a point 0.65 above the hero to
    /// the nearest point of the hull renderer's bounds.
    /// </summary>
    public float mountCastSeconds = 1.5f, boardingSeconds = 10.0f, interactionRange = 3.0f;
    public float mountSpeedMultiplier = 1.6f, dazeSeconds = 4.0f, dazeSpeedMultiplier = 0.5f;
    public TravelBoat boat;
    public float castProgress, mountedSpeed;
    public string message = "";
    /// <summary>
    /// These sets are passed to MayBoard and TryBoard. Party starts with the local player, and
    /// ToggleTestCompanion adds and removes the test rower id.
    /// </summary>
    public readonly HashSet<string> Party = new() { "local-player" }, Raid = new();

    /// <summary>
    /// Each array has two elements. Index 0 uses the classic prefab and layer 30; index 1 uses the
    /// nordic prefab and layer 29.
    /// </summary>
    GameObject[] wolves;
    Animator[] wolfAnimators;
    TravelRiderPose[] riders, companions;
    CharacterController capsule;
    /// <summary>
    /// castTime accumulates seconds during a cast. lastHealth is compared each Tick to detect
    /// damage. mountVertical is the mount's vertical speed, integrated under gravity.
    /// </summary>
    float castTime, lastHealth, dazedUntil, mountVertical;
    Vector3 castStart;
    bool initialized;
    string wolfState = "";
    /// <summary>
    /// approachProgress is the last point from which the hero moved more than 0.15 horizontally;
    /// stuckTime restarts whenever that anchor moves.
    /// </summary>
    float approachTime, stuckTime;
    Vector3 approachProgress;

    public bool Active => mode is Mode.Mounted or Mode.Rowing;
    public bool Casting => mode is Mode.MountCasting or Mode.Boarding;
    public string CastLabel => mode == Mode.Boarding ? "Boarding skiff" : "Calling wolf";
    public bool CompanionTest => boat && boat.Crewed;
    public float DazedFor => Mathf.Max(0, dazedUntil - Time.time);
    /// <summary>
    /// Returns the subject of rider index 1, or null when there are fewer than two riders or that
    /// rider has been destroyed.
    /// </summary>
    public NewVikingSubject VisibleRider => riders != null && riders.Length > 1 && riders[1] ? riders[1].subject : null;
    public TravelRiderPose[] Riders => riders;
    public TravelRiderPose[] Companions => companions;
    public GameObject[] Wolves => wolves;

    public bool RequestBoarding()
    {
        if (!boat || controls.dead || (mode != Mode.OnFoot && mode != Mode.Approaching))
        { Notify("Return on foot before boarding."); return false; }
        // A repeated request while approaching first drops back to OnFoot, so that BeginBoarding's
        // OnFoot check can pass.
        if (mode == Mode.Approaching) mode = Mode.OnFoot;
        if (WithinReach()) return BeginBoarding();
        // When out of reach, the walk starts with both timers zeroed and the progress anchor set
        // at the current position.
        mode = Mode.Approaching; approachTime = stuckTime = 0; approachProgress = controls.Hero.position;
        Notify("Approaching skiff. Movement or Escape cancels.");
        return true;
    }

    /// <summary>
    /// While approaching, this replaces the frame's input with a forward press, so the ordinary
    /// controller walks the hero. Any real movement, turn, vertical, jump or right-mouse input
    /// cancels the walk.
    /// </summary>
    public void Approach(ref TravelControls.InputFrame input, float dt)
    {
        if (mode != Mode.Approaching) return;
        if (!boat || controls.dead || TravelControls.Movement(input).sqrMagnitude > .001f || Mathf.Abs(input.turn) > .001f || Mathf.Abs(input.vertical) > .001f || input.jump || input.rightMouse)
        { CancelCast("Approach cancelled."); return; }
        // On arrival the input is cleared, so the forward press does not trip the cast's movement
        // cancel.
        if (WithinReach()) { mode = Mode.OnFoot; BeginBoarding(); input = default; return; }
        approachTime += dt; stuckTime += dt;
        Vector3 traveled = Vector3.ProjectOnPlane(controls.Hero.position - approachProgress, Vector3.up);
        // Example: steps of 0.1 leave the anchor in place until the total exceeds 0.15; then the
        // anchor moves and stuckTime resets.
        if (traveled.magnitude > .15f) { approachProgress = controls.Hero.position; stuckTime = 0; }
        // The walk gives up after 2.5 seconds without that progress, or after 60 seconds in total.
        if (stuckTime > 2.5f || approachTime > 60) { CancelCast("The route to the skiff is blocked. Move around the obstacle and try again."); return; }
        Renderer hullRenderer = Find(boat.hull, "Hull").GetComponent<Renderer>();
        Bounds b = hullRenderer.bounds;
        // The hero steers toward the same raised point that WithinReach tests, turning at up to
        // 300 degrees per second.
        Vector3 p = b.ClosestPoint(controls.Hero.position + Vector3.up * .65f);
        Vector3 d = Vector3.ProjectOnPlane(p - controls.Hero.position, Vector3.up);
        if (d.sqrMagnitude > .01f) controls.Hero.rotation = Quaternion.RotateTowards(controls.Hero.rotation, Quaternion.LookRotation(d), 300 * dt);
        input = new TravelControls.InputFrame { forward = 1, walk = controls.walking };
        // When the hero is swimming more than 1.12 below the water level, half vertical input is
        // added to push the hero upward.
        if (controls.swimming && controls.Hero.position.y < controls.waterLevel - 1.12f) input.vertical = .5f;
    }

    /// <summary>
    /// Health is captured here so that the first Tick does not count the starting value as damage.
    /// </summary>
    public void Initialize(TravelControls c) { controls = c; capsule = c.Hero.GetComponent<CharacterController>(); lastHealth = c.world.player.Health; initialized = true; }
    public void Notify(string s) { message = s; if (controls.hud) controls.hud.Notify(s); }
    public bool BeginMount()
    {
        // The mount key toggles: pressing it while mounted dismounts instead.
        if (mode == Mode.Mounted) { Dismount(); return true; }
        if (!initialized || controls.dead || controls.swimming || mode != Mode.OnFoot || !controls.Grounded)
        { Notify("Stand on clear land to call your wolf."); return false; }
        // castStart anchors the cast; Tick cancels if the hero drifts more than 0.25 from it.
        mode = Mode.MountCasting; castTime = 0; castStart = controls.Hero.position; castProgress = 0; return true;
    }

    public bool BeginBoarding()
    {
        if (!boat || controls.dead || mode != Mode.OnFoot)
        { Notify("Return on foot before boarding."); return false; }
        if (!WithinReach()) { Notify("Move closer to your skiff."); return false; }
        // Ownership is checked before the cast begins, and checked again by TryBoard in BoardNow
        // when the cast completes.
        if (!TravelBoat.MayBoard(boat.Owner, "local-player", Party, Raid))
        { Notify("You must belong to the owner's party or raid."); return false; }
        mode = Mode.Boarding; castTime = 0; castProgress = 0; castStart = controls.Hero.position;
        Notify("Boarding skiff — stay still for ten seconds.");
        return true;
    }
    public bool WithinReach()
    {
        if (!boat) return false;
        var d = Find(boat.hull, "Hull").GetComponent<Renderer>();
        Vector3 p = controls.Hero.position + Vector3.up * .65f;
        return Vector3.Distance(d.bounds.ClosestPoint(p), p) <= interactionRange;
    }

    public bool PointAtBoat(Vector2 screenPoint, out Ray ray)
    {
        var cam = controls.cameraControl.GetComponent<Camera>();
        // In split screen, points on the left half of the screen use the world's reference camera.
        // The ray is produced even when no boat exists.
        if (controls.world.split && screenPoint.x < Screen.width * .5f) cam = controls.world.referenceCamera;
        ray = cam.ScreenPointToRay(screenPoint);
        if (!boat) return false;
        // Every hit, triggers included, is kept except character controllers, so the hero's
        // capsule never hides the hull. Hits are sorted nearest first. With no hits, the default
        // hit has no transform and the method returns false.
        var hits = Physics.RaycastAll(ray, 100, ~0, QueryTriggerInteraction.Collide)
            .Where(h => h.collider && !h.collider.GetComponent<CharacterController>()).OrderBy(h => h.distance);
        return hits.FirstOrDefault().transform is { } t && t.IsChildOf(boat.transform);
    }

    public void CancelCast(string reason = "Boarding cancelled.")
    { if (!Casting && mode != Mode.Approaching) return; mode = Mode.OnFoot; castTime = castProgress = 0; Notify(reason); }
    public void SummonBoat()
    {
        if (controls.dead || Active || Casting || mode == Mode.Approaching)
        { Notify("Leave your current travel state first."); return; }
        if (!boat) CreateBoat();
        if (boat.Piloted) { Notify("The skiff is occupied."); return; }
        bool found = false; Vector3 previous = boat.transform.position;
        // Searches 14 rings from 3 to 42 in steps of 3, each with 12 directions 30 degrees apart,
        // starting at the hero's facing. That is at most 168 water-level candidates; the first
        // navigable one is taken.
        for (float distance = 3; distance <= 42 && !found; distance += 3)
            for (int i = 0; i < 12 && !found; i++)
            {
                float radians = (controls.Hero.eulerAngles.y + i * 30) * Mathf.Deg2Rad;
                Vector3 p = controls.Hero.position + new Vector3(Mathf.Sin(radians), 0, Mathf.Cos(radians)) * distance;
                p.y = controls.waterLevel;
                // The skiff always takes the hero's yaw, whichever direction the candidate lies
                // in.
                Quaternion rotation = Quaternion.Euler(0, controls.Hero.eulerAngles.y, 0);
                if (boat.Navigable(p, rotation)) { boat.transform.SetPositionAndRotation(p, rotation); boat.gameObject.SetActive(true); found = true; }
            }
        if (!found) { boat.transform.position = previous; Notify("Reach a coast with enough water for the skiff."); return; }
        boat.Save(); Notify("Your skiff is nearby. Right-click its hull to board.");
    }

    void CreateBoat()
    {
        // Builds two copies of the boat prefab under one root, each inside a wrapper rotated 180
        // degrees. A kinematic, gravity-free rigidbody is added.
        GameObject root = new("Owned Crimson Skiff");
        Transform Model(string name)
        {
            var n = new GameObject(name).transform; n.SetParent(root.transform, false);
            var fix = new GameObject("Forward axis").transform; fix.SetParent(n, false); fix.localRotation = Quaternion.Euler(0, 180, 0);
            Instantiate(boatPrefab, fix); return n;
        }
        boat = root.AddComponent<TravelBoat>();
        var kinematicBody = root.AddComponent<Rigidbody>(); kinematicBody.isKinematic = true; kinematicBody.useGravity = false;
        var saltrock = Model("Saltrock skiff"); var westfall = Model("Westfall skiff");
        Layer(saltrock, 29); Layer(westfall, 30);
        boat.Initialize(saltrock, westfall, controls.waterLevel);
        foreach (var model in new[] { saltrock, westfall })
        {
            var hull = Find(model, "Hull"); var collider = hull.gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh; collider.convex = false;
            // The second model's hull collider excludes every layer from contacts.
            if (model == westfall) collider.excludeLayers = ~0;
        }
        // The fixed default position is set before Load runs.
        root.transform.position = new Vector3(-165, controls.waterLevel, -190);
        if (boat.Load()) Notify("Your saved skiff and cargo are restored.");
    }

    public void RestoreSavedBoat()
    {
        // A boat is created at startup only when the save file exists.
        string path = Path.Combine(Application.dataPath, "../AssetsRaw/TravelStudy/v01/LocalSave/owned-skiff.json");
        if (File.Exists(path)) CreateBoat();
    }
    void MountNow()
    {
        // Spawns two wolves parented to the hero, each carrying a rider on its RiderSeat. Mode,
        // the vertical speed, the cached animator state and the daze timer are all reset.
        mode = Mode.Mounted; castProgress = 0; mountVertical = 0; wolfState = ""; dazedUntil = 0;
        wolves = new GameObject[2]; wolfAnimators = new Animator[2]; riders = new TravelRiderPose[2];
        for (int i = 0; i < 2; i++)
        {
            wolves[i] = new GameObject(i == 0 ? "Black wolf mount" : "Nordic wolf mount");
            wolves[i].transform.SetParent(controls.Hero, false);
            // The dog prefabs face -Z. Rotate the mount in one wrapper instead of scaling
            // its rider seat below zero, which reverses the rider's footedness.
            wolves[i].transform.localRotation = Quaternion.Euler(0, 180, 0);
            Instantiate(i == 0 ? classicWolfPrefab : nordicWolfPrefab, wolves[i].transform);
            Layer(wolves[i].transform, i == 0 ? 30 : 29);
            wolfAnimators[i] = wolves[i].GetComponentInChildren<Animator>();
            riders[i] = CreateRider(i == 0, Find(wolves[i].transform, "RiderSeat"), false);
        }
        // The capsule is enlarged for the mount; Dismount restores height 1.84, centre 0.93 and
        // radius 0.28.
        HideFoot(); capsule.height = 2.4f; capsule.center = new Vector3(0, 1.22f, 0); capsule.radius = .45f;
        controls.state = "Mounted"; controls.cameraControl.focusHeight = 2.1f;
        Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
    }

    TravelRiderPose CreateRider(bool reference, Transform seat, bool rowing)
    {
        // The rider copies the current armor and belt. Rowing riders take their heading from the
        // boat and face 180 degrees; mounted riders follow the hero.
        var s = Instantiate(controls.classicPrefab); Layer(s.transform, reference ? 30 : 29);
        s.SetEquipment(controls.armor, false, false); var proxy = s.GetComponent<NewVikingEquipment>(); proxy.beltEquipped = controls.belt; proxy.Apply();
        var pose = s.gameObject.AddComponent<TravelRiderPose>(); pose.Initialize(s, ridingController);
        pose.seat = seat; pose.heading = rowing ? boat.transform : controls.Hero; pose.rowing = rowing;
        pose.facing = rowing ? 180 : 0; return pose;
    }
    public void RefreshEquipment()
    {
        foreach (var set in new[] { riders, companions }) if (set != null) foreach (var pose in set) if (pose)
        { pose.subject.SetEquipment(controls.armor, false, false); var p = pose.subject.GetComponent<NewVikingEquipment>(); p.beltEquipped = controls.belt; p.Apply(); }
    }
    public void ExitForDeathOrRevive()
    { CancelCast("Boarding cancelled."); if (mode == Mode.Mounted) Dismount(); if (mode == Mode.Rowing) { boat.Leave("local-player"); ClearRiders(); mode = Mode.OnFoot; capsule.enabled = true; ShowFoot(); } }
    void BoardNow()
    {
        string reason;
        // Reach and boarding rights are checked again, because either may have changed during the
        // ten-second cast.
        if (!WithinReach() || !boat.TryBoard("local-player", Party, Raid, out reason))
        { CancelCast("Boarding is no longer available."); return; }
        // The capsule is disabled so that Tick can pin the hero to the boat transform every frame.
        // Swimming state and breath are cleared as well.
        mode = Mode.Rowing; castProgress = 0; capsule.enabled = false; HideFoot();
        controls.swimming = controls.submerged = false; controls.state = "Rowing"; controls.breath.ResetAir();
        riders = new TravelRiderPose[2];
        // The player's riders use the seats selected by false and grip index 1; the test companion
        // uses true and index 0.
        for (int i = 0; i < 2; i++) { riders[i] = CreateRider(i == 0, boat.Seat(false, i == 0), true); riders[i].leftGrip = boat.Grip(1, false, i == 0); riders[i].rightGrip = boat.Grip(1, true, i == 0); }
        controls.cameraControl.focusHeight = 1.15f; controls.cameraControl.yaw = boat.transform.eulerAngles.y;
        Notify("Aboard your skiff. Use Leave Boat to disembark.");
    }
    /// <summary>
    /// All on-foot subjects are hidden. ShowFoot reactivates only the first one, then lets
    /// SelectThird and Equipment restore the rest.
    /// </summary>
    void HideFoot() { foreach (var s in controls.subjects) s.gameObject.SetActive(false); }
    void ShowFoot()
    {
        controls.state = "Idle";
        controls.subjects[0].gameObject.SetActive(true);
        controls.SelectThird(controls.third);
        controls.Equipment();
        foreach (var subject in controls.subjects)
            if (subject.gameObject.activeSelf) subject.SetState("Idle", 0, true);
        controls.cameraControl.focusHeight = 1.35f;
    }
    void ClearRiders()
    { if (riders != null) foreach (var s in riders) if (s) Destroy(s.gameObject); riders = null; if (companions != null) foreach (var s in companions) if (s) Destroy(s.gameObject); companions = null; }
    public void Dismount()
    {
        if (mode != Mode.Mounted) return;
        // Riders and both wolves are destroyed before the capsule is restored.
        ClearRiders(); if (wolves != null) foreach (var w in wolves) if (w) Destroy(w); wolves = null;
        mode = Mode.OnFoot; capsule.height = 1.84f; capsule.center = new Vector3(0, .93f, 0); capsule.radius = .28f;
        ShowFoot(); controls.Teleport(controls.Hero.position); Notify("Dismounted.");
    }
    /// <summary>Step off the skiff, choosing an unobstructed side rather than trusting origin placement.</summary>
    public bool LeaveBoat()
    {
        if (mode != Mode.Rowing) return false;
        Vector3 destination = default; bool found = false;
        // Candidate spots lie 1.45 to either side of the hull, at bow, mid and stern offsets of 0,
        // -1.7 and 1.7. Each starts 2 above the boat and is dropped by a 25-unit layer-29 ray that
        // ignores the boat.
        foreach (float side in new[] { 1f, -1f })
            foreach (float z in new[] { 0f, -1.7f, 1.7f })
            {
                Vector3 candidate = boat.transform.TransformPoint(new Vector3(side * 1.45f, 2f, z));
                var terrain = Physics.RaycastAll(candidate, Vector3.down, 25, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(boat.transform)).OrderBy(h => h.distance).FirstOrDefault();
                // The spot sits 0.06 above the ground, but never below waterLevel - 1. Example:
                // ground hit at waterLevel - 3 gives y = waterLevel - 1.
                candidate.y = terrain.collider ? Mathf.Max(terrain.point.y + .06f, controls.waterLevel - 1) : controls.waterLevel - 1;
                // A radius-0.29 capsule from 0.32 to 1.55 above the spot must overlap nothing on
                // layer 29 except the hero's own hierarchy.
                bool blocked = Physics.OverlapCapsule(candidate + Vector3.up * .32f, candidate + Vector3.up * 1.55f, .29f, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Any(c => !c.transform.IsChildOf(controls.Hero));
                if (!blocked) { destination = candidate; found = true; break; }
            }
        if (!found) { Notify("No clear place to disembark. Move the skiff away from obstacles."); return false; }
        boat.Leave("local-player"); ClearRiders(); mode = Mode.OnFoot; controls.Teleport(destination); ShowFoot(); Notify("You left the skiff. Its position and cargo are saved.");
        return true;
    }

    public bool ToggleTestCompanion()
    {
        if (mode != Mode.Rowing) { Notify("Board first to test the second rowing station."); return false; }
        const string id = "local-test-rower";
        if (boat.Crewed)
        {
            // Boarding again while crewed removes the second station's occupant, its riders and
            // the test id from Party.
            boat.Leave(boat.Second);
            if (companions != null) foreach (var s in companions) if (s) Destroy(s.gameObject);
            companions = null; Party.Remove(id); return true;
        }
        // The test id joins Party before TryBoard, so the party check can pass.
        Party.Add(id); string reason;
        if (!boat.TryBoard(id, Party, Raid, out reason)) { Notify(reason); return false; }
        companions = new TravelRiderPose[2];
        for (int i = 0; i < 2; i++)
        { var p = CreateRider(i == 0, boat.Seat(true, i == 0), true); p.leftGrip = boat.Grip(0, false, i == 0); p.rightGrip = boat.Grip(0, true, i == 0); companions[i] = p; }
        Notify("Local crew preview: the second station is rowing. This is not online multiplayer."); return true;
    }
    public void OnDamage()
    {
        if (Casting || mode == Mode.Approaching) CancelCast("Interaction interrupted by damage.");
        // Damage while mounted sets a daze window that halves the mount speed in Tick.
        if (mode == Mode.Mounted) { dazedUntil = Time.time + dazeSeconds; Notify("Dazed — mount speed reduced."); }
    }

    /// <summary>
    /// Returns true only while rowing, or while still mounted after this step; it returns false
    /// when dead, on foot, or dismounted by deep water.
    /// </summary>
    public bool Tick(TravelControls.InputFrame input, float dt)
    {
        if (!initialized) return false;
        float health = controls.world.player.Health;
        if (health < lastHealth) OnDamage();
        lastHealth = health;
        // Hotkeys are ignored during test input or while the HUD is capturing typing.
        if (!controls.testInput && !TravelHud.Typing)
        {
            if (Input.GetKeyDown(KeyCode.Z)) BeginMount();
            if (Input.GetKeyDown(KeyCode.R)) SummonBoat();
            if (Input.GetKeyDown(KeyCode.Escape) && (Casting || mode == Mode.Approaching)) CancelCast("Boarding cancelled.");
        }
        var move = TravelControls.Movement(input);
        if (Casting)
        {
            // Example: boarding takes 10 seconds, so after 2.5 seconds castProgress is 0.25. Any
            // movement, a jump, drifting 0.25, or losing reach cancels the cast.
            if (controls.dead || move.sqrMagnitude > .001f || input.jump || Vector3.Distance(castStart, controls.Hero.position) > .25f || (mode == Mode.Boarding && !WithinReach())) CancelCast("Interaction cancelled by movement.");
            else { castTime += dt; castProgress = Mathf.Clamp01(castTime / (mode == Mode.Boarding ? boardingSeconds : mountCastSeconds)); if (castProgress >= 1) { if (mode == Mode.Boarding) BoardNow(); else MountNow(); } }
        }
        // The boat ticks every frame, receiving zero input unless the player is rowing.
        if (boat) boat.Tick(mode == Mode.Rowing ? move : Vector2.zero, controls.Hero.eulerAngles.y, controls.swimSpeed, dt);
        if (mode == Mode.Rowing)
        {
            // Jump leaves the boat. The jump is held until release only when leaving succeeded.
            if (input.jump) { if (LeaveBoat()) controls.suppressJumpUntilRelease = true; return true; }
            controls.Hero.SetPositionAndRotation(boat.transform.position, boat.transform.rotation); controls.submerged = false; controls.swimming = false; return true;
        }
        if (mode != Mode.Mounted) return false;
        // After the exit, dead is set back to true.
        if (controls.dead) { ExitForDeathOrRevive(); controls.dead = true; return false; }
        // While grounded, a small downward speed keeps the capsule pressed to the ground.
        if (capsule.isGrounded && mountVertical < 0) mountVertical = -2;
        if (input.jump && capsule.isGrounded) mountVertical = controls.jumpSpeed;
        mountVertical -= controls.gravity * dt;
        // Example: a run speed of 6 gives 6 × 1.6 = 9.6, or 4.8 while dazed; moving backward
        // scales that to 4.8 × 0.55 = 2.64.
        mountedSpeed = (input.walk ? controls.walkSpeed : controls.runSpeed) * mountSpeedMultiplier * (DazedFor > 0 ? dazeSpeedMultiplier : 1);
        if (move.y < 0) mountedSpeed *= .55f;
        Vector3 velocity = (controls.Hero.forward * move.y + controls.Hero.right * move.x) * mountedSpeed;
        capsule.Move((velocity + Vector3.up * mountVertical) * dt);
        // The animator state comes from ground contact, vertical speed and input. The crossfade
        // runs only when the state changes, so a running animation is not restarted.
        string state = !capsule.isGrounded ? mountVertical > 0 ? "Jump" : "Fall" : move.sqrMagnitude < .01f ? "Idle" : input.walk ? "Walk" : "Run";
        if (wolfState != state)
        {
            wolfState = state; foreach (var a in wolfAnimators) a.CrossFadeInFixedTime(state, .16f, 0, 0);
        }
        // Falling more than 0.8 below the water level forces a dismount.
        if (controls.Hero.position.y < controls.waterLevel - .8f) { Dismount(); Notify("The wolf dismounts in deep water."); return false; }
        return true;
    }
    /// <summary>
    /// Searches the hierarchy, inactive children included, and returns the first match by name, or
    /// null if there is none. Layer likewise sets every node, inactive ones included.
    /// </summary>
    public static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    public static void Layer(Transform root, int layer) { foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer; }
}
}
