/*
 * Provides a free-flight camera mode that takes the follow camera away from the hero, lets the
 * player fly and look around, and can teleport the hero to a clicked point. Enter records and
 * switches off the camera controller, travel controls, HUD, tour and locomotion behaviours, and
 * freezes the hero's animators; Restore puts every recorded state back and returns the camera to
 * its saved pose. A teleport runs from TryTeleportAtScreen through TryTeleportRay, which checks
 * the hit point, into the TeleportToPoint coroutine. That coroutine loads terrain, finds a landing
 * spot, checks for clearance and, in shared sessions, waits for the server's confirmed position.
 * Initialize must run first, and Returning prevents transitions from overlapping.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using MeldeMex.LorbeVia.RegionV7.LightingV1;

namespace MeldeMex.LorbeVia.RegionV7 {
/// <summary>
/// Update runs after scripts with a lower execution order value, including those at the default of
/// zero.
/// </summary>
[DefaultExecutionOrder(125)]
public sealed class RegionGodMode : MonoBehaviour {
    /// <summary>
    /// Set by Initialize, and cleared in OnDestroy only while it still refers to this instance.
    /// </summary>
    public static RegionGodMode Current { get; private set; }
    public bool God { get; private set; }
    /// <summary>
    /// True while a return or teleport coroutine is running; toggling, moving and teleporting are
    /// all refused during that time.
    /// </summary>
    public bool Returning { get; private set; }
    /// <summary>
    /// Reset by each TryTeleportRay call that passes the readiness checks, and set only when
    /// TeleportToPoint completes.
    /// </summary>
    public bool LastTeleportSucceeded { get; private set; }
    public string TeleportMessage => teleportNotice;
    private string teleportNotice = "";
    /// <summary>
    /// Measured in unscaled time, so the notice still expires when the time scale is zero.
    /// </summary>
    private float teleportNoticeUntil;
    public Vector3 LastTeleportPoint { get; private set; }
    /// <summary>
    /// Flight speed in metres per second; SetSpeed keeps it between 20 and 1200.
    /// </summary>
    public float speed = 240f;
    /// <summary>
    /// When true, Update reads no input, so callers drive Toggle, Look and Move themselves.
    /// </summary>
    public bool testInput;
    public TravelControls Controls => controls; private TravelControls controls; private TravelCamera follow; private RegionTour tour;
    private bool hudShown, looking;
    /// <summary>
    /// The camera pose that Restore applies. A successful teleport replaces it with a pose behind
    /// the new landing point.
    /// </summary>
    private Vector3 priorPosition; private Quaternion priorRotation;
    private float yaw, pitch;
    /// <summary>
    /// Holds each suspended behaviour's original enabled flag; Restore writes these back and then
    /// clears the dictionary.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> enabledStates = new Dictionary<Behaviour, bool>();
    private readonly Dictionary<Animator, float> animationSpeeds = new Dictionary<Animator, float>();
    private void TeleportNotice(string message) { teleportNotice = message; teleportNoticeUntil = Time.unscaledTime + 4f; }
    /// <summary>
    /// Flips y from screen space (origin at bottom) to GUI space (origin at top). On a 1080-pixel
    /// screen, a mouse y of 1050 becomes 30, which falls inside the band from y 4 to 105 that the
    /// OnGUI boxes cover.
    /// </summary>
    public bool TeleportPointerBlocked(Vector2 screen) { var guiPoint = new Vector2(screen.x, Screen.height - screen.y); if ((new Rect(Screen.width / 2 - 330, 4, 660, 101)).Contains(guiPoint)) return true;
        // The lighting panel's rectangle scales with screen height, using 900 pixels as 1. A
        // 1080-pixel screen gives 1.2, and the clamp keeps the scale between 0.8 and 1.25.
        var lab = FindAnyObjectByType<LightingWeatherStudy>(); float pixelScale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.25f); if (lab && lab.showPanel && new Rect(16 * pixelScale, 126 * pixelScale, 345 * pixelScale, 386 * pixelScale).Contains(guiPoint)) return true;
        return TravelHud.PointerBlocked() || (EventSystem.current && EventSystem.current.IsPointerOverGameObject());
    }
    public bool TryTeleportAtScreen(Vector2 screen) { if (!God || Returning || TravelHud.Typing || TeleportPointerBlocked(screen)) return false; return TryTeleportRay(follow.GetComponent<Camera>().ScreenPointToRay(screen)); }
    public bool TryTeleportRay(Ray ray) {
        if (!God || Returning || !controls || !controls.Ready) return false; LastTeleportSucceeded = false;
        // In a shared entry, teleporting is allowed only when the connected shared world reports
        // this client as operator.
        var shared = SaltrockRealm.Shared; if (SaltrockRealm.SharedEntry && (!shared || !shared.SharedWorld || shared.Environment == null || !shared.Environment.@operator)) { TeleportNotice("Only a connected playtest operator can teleport online"); return false; }
        // RaycastAll returns hits in no fixed order, so they are sorted by distance; the hero's
        // own colliders and StudyUnit colliders are dropped first.
        var hits = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Where(Physics.RaycastAll(ray, 6000f, 536870912, QueryTriggerInteraction.Ignore),
                h=>!h.collider.transform.IsChildOf(controls.Hero)&&!h.collider.GetComponentInParent<StudyUnit>()), h=>h.distance));
        bool terrainHit = hits.Length > 0; var firstHit = terrainHit ? hits[0] : default;
        // Only rays pointing downward can reach the water plane. Water wins if it is nearer than
        // the first terrain hit: a plane hit at 40 m beats a seabed hit at 55 m.
        float water = 0f; bool waterView = ray.direction.y < -0.0001f && new Plane(Vector3.up,new Vector3(0,controls.waterLevel,0)).Raycast(ray,out water) && water<6000f && (!terrainHit || water<firstHit.distance);
        if (!terrainHit && !waterView) { TeleportNotice("Point at terrain or water inside the region"); return false; }
        var selected = waterView ? ray.GetPoint(water) : firstHit.point;
        if (Mathf.Abs(selected.x) > 1990 || Mathf.Abs(selected.z) > 1990) { TeleportNotice("That point is outside the playable region"); return false; }
        // A water selection skips this check. Land hits on a rigidbody, or steeper than the
        // CharacterController slope limit, are rejected.
        if (!waterView && (firstHit.collider.attachedRigidbody || Vector3.Angle(firstHit.normal,Vector3.up)>controls.Hero.GetComponent<CharacterController>().slopeLimit)) { TeleportNotice("Choose a stable surface with room to stand"); return false; }
        // Returning true means only that the coroutine started; LastTeleportSucceeded reports
        // whether it landed.
        StartCoroutine(TeleportToPoint(selected,waterView)); return true;
    }
    IEnumerator TeleportToPoint(Vector3 selected,bool water) {
        Returning=true; ReleaseMouse(); TeleportNotice("Loading the selected location…");
        // A temporary focus object makes the world load around the destination; the finally block
        // destroys it on every exit path, including each yield break.
        var focus=new GameObject("Teleport destination loading focus"); focus.transform.position=selected; controls.world.inspectionFocus=focus.transform;
        try {
            // SyncTransforms makes colliders that were just placed visible to the raycasts below.
            yield return controls.world.PrepareAt(selected); Physics.SyncTransforms();
            Vector3 target=controls.world.ResolveGroundPosition(selected);
            // Deep water puts the hero 1 m below the surface: with waterLevel 10 and resolved
            // ground at 5, target y becomes 9. Shallow water and land go through the support
            // search instead.
            if (water && target.y < controls.waterLevel - 1.35f) target = new Vector3(selected.x, controls.waterLevel - 1f, selected.z);
            else { var supports=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Physics.RaycastAll(selected+Vector3.up*2f,Vector3.down,8f,536870912,QueryTriggerInteraction.Ignore),h=>!h.collider.transform.IsChildOf(controls.Hero)&&!h.collider.GetComponentInParent<StudyUnit>()&&!h.collider.attachedRigidbody));
                if (supports.Length == 0) { TeleportNotice("No supported landing at that location"); yield break; }
                // Takes the support nearest in height to the selected point, not the highest one,
                // so an overhang above does not win.
                var support=System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(supports,h=>Mathf.Abs(h.point.y-selected.y)));
                if(Vector3.Angle(support.normal,Vector3.up)>controls.Hero.GetComponent<CharacterController>().slopeLimit){TeleportNotice("That slope is too steep to stand on");yield break;}
                target=support.point+Vector3.up*.2f;
            }
            // halfSegment is the distance from the capsule centre to each end sphere: height 2 and
            // radius 0.5 give 0.5. The radius is shrunk to 95% so that surfaces the capsule only
            // touches still leave room.
            var character=controls.Hero.GetComponent<CharacterController>(); Vector3 center=target+character.center; float halfSegment=Mathf.Max(0,character.height*.5f-character.radius);
            if (System.Linq.Enumerable.Any(Physics.OverlapCapsule(center+Vector3.up*halfSegment,center-Vector3.up*halfSegment,character.radius*.95f,-1,QueryTriggerInteraction.Ignore),c=>!c.transform.IsChildOf(controls.Hero))) { TeleportNotice("Not enough clear space for the character there"); yield break; }
            var teleportRealm=SaltrockRealm.Shared;
            if (SaltrockRealm.SharedEntry) {
                if(!teleportRealm||!teleportRealm.SharedWorld){TeleportNotice("Reconnect before teleporting online");yield break;}
                // The server receives the raw selected point rather than the locally resolved
                // target, and its reply replaces target.
                var request=teleportRealm.TeleportOperator(selected,follow.transform.eulerAngles.y,water);
                TeleportNotice("Waiting for the server to confirm the destination…");
                while(!request.IsCompleted)yield return null;
                if(request.IsFaulted||request.IsCanceled){TeleportNotice(request.Exception?.GetBaseException().Message??"Teleport canceled");yield break;}
                var accepted=request.Result; target=new Vector3(accepted.x,accepted.y,accepted.z);
            } else if (controls.vehicles) controls.vehicles.ExitForDeathOrRevive();
            // Ends any fight state and birds-eye view so the teleported hero starts idle behind a
            // normal follow camera.
            var combat=StudyCombat.Current; if(combat){combat.autoAttack=false;combat.CancelCast("Teleported");combat.Select(null);} if(follow.BirdsEye)follow.ToggleBirdsEye();
            follow.yaw=follow.transform.eulerAngles.y;follow.pitch=18;follow.distance=5.5f;controls.Teleport(target);controls.breath.ResetAir();
            // Places the restored camera 5.5 m behind and 18 degrees above the hero's focus point
            // at the new spot, rather than where God mode began.
            priorRotation=Quaternion.Euler(follow.pitch,follow.yaw,0); priorPosition=target+Vector3.up*follow.focusHeight+priorRotation*Vector3.back*follow.distance;
            // Restore ends God mode, so a successful teleport always returns control to the
            // player.
            LastTeleportPoint=target; LastTeleportSucceeded=true; Restore(); follow.SnapToTarget(); controls.hud.Notify(water?"Teleported to water":"Teleported to selected location"); TeleportNotice("Teleported to selected location");
        } finally { controls.world.inspectionFocus=God?follow.transform:null; Destroy(focus); Returning=false; }
    }
    public void Initialize(TravelControls owner) { controls = owner; follow = owner.cameraControl; tour=FindAnyObjectByType<RegionTour>(); Current=this; }
    /// <summary>
    /// G, Escape and the buttons all route here; nothing happens while a transition is running or
    /// before the controls are ready.
    /// </summary>
    public void Toggle() { if (Returning||!controls||!controls.Ready) return; if (God) StartCoroutine(ReturnToPlayer()); else Enter(); }
    private void Suspend(Behaviour b) {
        // Skips null behaviours and ones already recorded, so the first saved enabled state is
        // never overwritten.
        if (!b || enabledStates.ContainsKey(b)) return;
        enabledStates[b] = b.enabled; b.enabled = false;
    }
    public void Enter() {
        if (God || Returning || !controls || !controls.Ready) return;
        priorPosition = follow.transform.position; priorRotation = follow.transform.rotation;
        // DeltaAngle maps a 350 degree pitch to -10, which keeps Look's clamp of ±89 working.
        yaw = priorRotation.eulerAngles.y; pitch = Mathf.DeltaAngle(0f, priorRotation.eulerAngles.x);
        enabledStates.Clear();
        Suspend(follow); Suspend(controls); Suspend(controls.hud); Suspend(tour);
        foreach (var vehicle in Object.FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None)) Suspend(vehicle);
        hudShown = controls.hud && controls.hud.canvas && controls.hud.canvas.enabled;
        if (controls.hud && controls.hud.canvas) controls.hud.canvas.enabled = false;
        animationSpeeds.Clear();
        // Inactive children are included, so animators that become active later are frozen too.
        foreach (var animator in controls.Hero.GetComponentsInChildren<Animator>(true)) { animationSpeeds[animator] = animator.speed; animator.speed = 0f; }
        controls.world.inspectionFocus = follow.transform;
        God = true; ReleaseMouse();
    }
    public IEnumerator ReturnToPlayer() {
        if (!God || Returning) yield break;
        // Loads terrain around the hero before Restore gives control back.
        Returning = true; ReleaseMouse(); controls.world.inspectionFocus = null;
        yield return controls.world.PrepareAt(controls.Hero.position); Restore(); Returning = false;
    }
    private void Restore() {
        if (controls && controls.world) controls.world.inspectionFocus = null;
        if (follow) follow.transform.SetPositionAndRotation(priorPosition, priorRotation);
        // Entries whose objects were destroyed while in God mode are skipped.
        foreach (var saved in animationSpeeds) if (saved.Key) saved.Key.speed = saved.Value;
        animationSpeeds.Clear();
        foreach (var saved in enabledStates) if (saved.Key) saved.Key.enabled = saved.Value;
        enabledStates.Clear();
        if (controls && controls.hud && controls.hud.canvas) controls.hud.canvas.enabled = hudShown;
        God = false; ReleaseMouse();
    }
    private void ReleaseMouse() { looking = false; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    private void OnApplicationFocus(bool focused) { if (!focused) ReleaseMouse(); }
    /// <summary>
    /// Clears Returning because disabling the component stops its coroutines, then restores any
    /// suspended state.
    /// </summary>
    private void OnDisable() { Returning = false; if (God) Restore(); }
    private void OnDestroy() { if (Current==this) Current=null; }
    public void SetSpeed(float value) { speed = Mathf.Clamp(value, 20f, 1200f); }
    public void Look(float horizontal, float vertical) { yaw += horizontal; pitch = Mathf.Clamp(pitch + vertical, -89f, 89f); follow.transform.rotation = Quaternion.Euler(pitch, yaw, 0f); }
    public void Move(Vector3 local, float dt, bool boost) {
        if (!God || Returning) return;
        Transform t = follow.transform;
        Vector3 direction = t.right * local.x + Vector3.up * local.y + t.forward * local.z;
        // ClampMagnitude keeps diagonal input from going faster: W+D has length 1.41 and is
        // clamped to 1. At 240 m/s with boost that is 960 m/s; a negative dt moves nothing.
        Vector3 next = t.position + Vector3.ClampMagnitude(direction, 1f) * speed * (boost ? 4f : 1f) * Mathf.Max(0f, dt);
        next.x = Mathf.Clamp(next.x, -1990f, 1990f);
        next.z = Mathf.Clamp(next.z, -1990f, 1990f);
        // Horizontal movement stays within ±1990, the same limit TryTeleportRay enforces, and
        // height stays between -80 and 1500.
        next.y = Mathf.Clamp(next.y, -80f, 1500f);
        t.position = next;
    }
    private void Update() {
        // Returns 1, 0 or -1; holding both keys cancels to 0.
        float Axis(KeyCode plus, KeyCode minus) {
            return (Input.GetKey(plus)?1:0)-(Input.GetKey(minus)?1:0);
        }
        if (!controls || !controls.Ready || testInput) return;
        if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.G)) { Toggle(); return; }
        if (!God || Returning || TravelHud.Typing) return;
        var guiMouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
        bool mouseInPanel = (new Rect(Screen.width / 2 - 330, 4, 660, 101)).Contains(guiMouse);
        // Holding the right button suppresses teleporting, so a middle click while looking does
        // not move the hero.
        if (Input.GetMouseButtonDown(2) && !Input.GetMouseButton(1) && !mouseInPanel) { TryTeleportAtScreen(Input.mousePosition); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) { Toggle(); return; }
        // Emergency visible look: right mouse button only. Never capture on panel clicks, middle click, or Escape.
        if (Input.GetMouseButtonDown(1) && !mouseInPanel) looking = true;
        // Releasing the right button at any time ends look mode and frees the cursor.
        if (!Input.GetMouseButton(1)) ReleaseMouse();
        if (looking) {
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Look(Input.GetAxisRaw("Mouse X") * 1.8f, -Input.GetAxisRaw("Mouse Y") * 1.8f);
        }
        // Each scroll notch multiplies speed by 1.25: 240 becomes 300 going up and 192 going down.
        if (!mouseInPanel) SetSpeed(speed * Mathf.Pow(1.25f, Input.mouseScrollDelta.y));
        var vertical = Axis(KeyCode.E, KeyCode.Q);
        // Space/X and E/Q both add to vertical movement; holding both pairs gives 2, which Move's
        // clamp reduces.
        Move(new Vector3(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.Space, KeyCode.X) + vertical, Axis(KeyCode.W, KeyCode.S)), Time.unscaledDeltaTime, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
    }
    private void OnGUI() {
        if (!controls || !controls.Ready) return;
        float cx = Screen.width / 2;
        // A negative depth draws these controls above other OnGUI layers.
        GUI.depth = -100;
        GUI.Box(new Rect(cx - 190, 35, 380, 37), "");
        // The mode buttons are greyed out during a return or teleport.
        GUI.enabled = !Returning;
        var previousColor = GUI.backgroundColor;
        GUI.backgroundColor = God ? Color.white : new Color(.55f,.85f,1f);
        if (GUI.Button(new Rect(cx - 184, 40, 178, 27), "PLAYER") && God) Toggle();
        GUI.backgroundColor = God ? new Color(.55f,.85f,1f) : Color.white;
        if (GUI.Button(new Rect(cx + 6, 40, 178, 27), "GOD / FREE FLIGHT · G") && !God) Toggle();
        GUI.backgroundColor = previousColor;
        GUI.enabled = true;
        if (God && Time.unscaledTime < teleportNoticeUntil) GUI.Box(new Rect(cx - 270, 112, 540, 28), teleportNotice);
        if (God) {
            // These boxes fill the same top band that TeleportPointerBlocked and Update treat as
            // the panel.
            GUI.Box(new Rect(cx - 330, 4, 660, 29),
                Returning ? "Returning to player — loading nearby terrain" : $"GOD MODE · free flight · {speed:F0} m/s · Shift: 4× boost");
            GUI.Box(new Rect(cx - 330, 77, 660, 28), "WASD fly · Right-drag look · E/Q height · Wheel speed · Middle-click teleport · G return");
        }
    }
}
}
