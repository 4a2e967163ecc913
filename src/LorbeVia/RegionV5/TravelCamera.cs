/*
 * Runs an orbiting follow camera around a target transform, driven by mouse input each frame or by
 * an injected frame when testInput is set. Update builds a PointerFrame and passes it to Consume.
 * Consume tracks which button holds began outside blocked UI, turns a short right-click on a boat
 * into a boarding request, and applies orbit, cursor lock and zoom. LateUpdate then smooths the
 * focus, blends pitch and distance during a bird's-eye switch, and pulls the camera in front of
 * layer-29 geometry. It also mirrors the final pose onto the world's reference camera and the
 * ExplorerCamera on the same object. Initialize must run first; until then both updates return
 * immediately.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV5 {
[DefaultExecutionOrder(140)]
public sealed class TravelCamera : MonoBehaviour {
    /// <summary>
    /// The Down flags mark the frame a button was pressed and the Held flags its current state.
    /// blocked means the pointer is over HUD, and release forces every hold to be dropped.
    /// </summary>
    public struct PointerFrame {
        public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
        public Vector3 position;
        public float dx, dy, scroll;
    }
    public Transform target;
    public RegionWorld world;
    public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f, focusHeight = 1.35f;
    public KeyCode birdsEyeKey = KeyCode.V;
    public bool testInput;
    public PointerFrame injected;
    /// <summary>
    /// Holds yaw, pitch and distance in x, y and z, to restore them when leaving bird's eye.
    /// </summary>
    private Vector3 savedView;
    /// <summary>
    /// transition counts down from 0.45 seconds, and fromPitch and fromDistance are where the
    /// LateUpdate blend starts.
    /// </summary>
    private float transition, fromPitch, fromDistance;
    /// <summary>
    /// Set while a right press that landed on a boat might still become a click; boatDrag sums
    /// mouse motion since that press.
    /// </summary>
    private bool boatClick;
    private float boatDrag;
    /// <summary>
    /// A valid flag means the current hold of that button started while the pointer was not
    /// blocked.
    /// </summary>
    private bool leftValid, rightValid, initialized;
    /// <summary>
    /// press is the screen position of the last left press, used for the drag threshold.
    /// </summary>
    private Vector3 press, focus, lastTarget;
    public bool BirdsEye { get; private set; }
    public bool RightHeld { get; private set; }
    public bool BothHeld { get; private set; }
    public bool LeftOrbit { get; private set; }
    public bool Captured => RightHeld || LeftOrbit;
    /// <summary>
    /// Takes yaw from the old camera and disables it, then snaps focus and lastTarget to the hero
    /// so the first LateUpdate does not lerp in from the origin.
    /// </summary>
    public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old) {
        target = hero;
        world = w;
        yaw = old.yaw;
        pitch = 18f;
        distance = 5.5f;
        old.enabled = false;
        focus = hero.position + Vector3.up * 1.35f;
        lastTarget = hero.position;
        initialized = true;
        Release();
    }
    /// <summary>
    /// Clears every hold and pending boat click and frees the cursor. It is called on disable, on
    /// losing focus, and on Escape or typing.
    /// </summary>
    private void Release() {
        LeftOrbit = BothHeld = RightHeld = rightValid = leftValid = boatClick = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    private void OnDisable() => Release();
    private void OnApplicationFocus(bool active) {
        if (!active) Release();
    }
    private void Update() {
        if (!initialized) return;
        if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
        // In test mode the same injected frame is consumed every frame until it is replaced.
        Consume(testInput ? injected : new PointerFrame {
            leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
            leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
            blocked = TravelHud.PointerBlocked(), release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
            position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"),
            scroll = Input.mouseScrollDelta.y
        });
    }
    public void Consume(PointerFrame i) {
        if (i.release) { Release(); return; }
        var vehicles = Object.FindAnyObjectByType<TravelVehicles>();
        // A right press on a boat starts a click candidate instead of an orbit.
        if (i.rightDown && !i.blocked && vehicles && vehicles.PointAtBoat(i.position, out _)) { boatClick = true; boatDrag = 0f; }
        if (boatClick) {
            // Sums absolute raw deltas after the press frame. For example, deltas of 0.5, 0.7 and
            // 0.8 total 2.0, which passes 1.8 and turns the click into an orbit drag.
            if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
            // Letting go of right before the threshold, with left not held, requests boarding.
            // rightValid is cleared so the release frame cannot orbit.
            if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
            else if (!i.rightHeld) { boatClick = false; rightValid = false; vehicles.RequestBoarding(); }
        }
        if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
        if (i.rightDown) rightValid = !i.blocked;
        if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
        if (!i.rightHeld) rightValid = false;
        // RightHeld stays false while a boat click is pending, so a boat click does not turn the
        // view.
        RightHeld = rightValid && i.rightHeld && !boatClick;
        BothHeld = RightHeld && leftValid && i.leftHeld;
        // 36 is 6 pixels squared, so a left drag of more than 6 pixels from the press starts
        // orbiting until left is released.
        if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;
        if (Captured) {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Orbit(i.dx * sensitivity, -i.dy * sensitivity);
        } else {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        // The zoom step grows with distance: at 5.5, one scroll notch moves 0.45 + 0.66 = 1.11.
        // The range is 1.6 to 24, or 45 to 160 in bird's eye.
        if (!i.blocked)
            distance = Mathf.Clamp(distance - i.scroll * (0.45f + distance * 0.12f),
                BirdsEye ? 45f : 1.6f, BirdsEye ? 160f : 24f);
    }
    /// <summary>
    /// Records the current pitch and distance as the blend start, which LateUpdate eases over 0.45
    /// seconds; yaw is not blended.
    /// </summary>
    public void ToggleBirdsEye() {
        fromPitch = pitch;
        fromDistance = distance;
        transition = 0.45f;
        Release();
        if (!BirdsEye) {
            savedView = new Vector3(yaw, pitch, distance);
            BirdsEye = true;
            pitch = 70f;
            distance = 95f;
        } else {
            BirdsEye = false;
            yaw = savedView.x;
            pitch = savedView.y;
            distance = savedView.z;
        }
    }
    public void Orbit(float horizontal, float vertical) {
        yaw += horizontal;
        // Pitch is limited to 50 to 85 degrees in bird's eye and -65 to 80 otherwise.
        pitch = Mathf.Clamp(pitch + vertical, BirdsEye ? 50f : -65f, BirdsEye ? 85f : 80f);
    }
    private void LateUpdate() {
        if (!initialized) return;
        var movement = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
        lastTarget = target.position;
        // While the target moves and the mouse is not captured, yaw eases toward the target's
        // heading. The frame-rate independent factor is about 0.042 at 60 fps.
        if (!testInput && !Captured && movement > 0.002f)
            yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-2.6f * Time.deltaTime));
        focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1f - Mathf.Exp(-14f * Time.deltaTime));
        transition = Mathf.Max(0f, transition - Time.deltaTime);
        // amount rises from 0 to 1 as transition reaches zero. Once the blend is done, pitchNow
        // and distanceNow equal pitch and distance.
        var amount = Mathf.SmoothStep(0f, 1f, 1f - transition / 0.45f);
        float pitchNow = Mathf.Lerp(fromPitch, pitch, amount), distanceNow = Mathf.Lerp(fromDistance, distance, amount);
        var rotation = Quaternion.Euler(pitchNow, yaw, 0f);
        var outward = rotation * Vector3.back;
        var distanceAdjusted = distanceNow;
        // On a hit the camera sits 0.12 in front of it, but never closer than 0.25 to the focus.
        if (Physics.SphereCast(focus, 0.18f, outward, out var hit, distanceNow,
            1 << 29, QueryTriggerInteraction.Ignore)) {
            distanceAdjusted = Mathf.Max(0.25f, hit.distance - 0.12f);
        }
        transform.SetPositionAndRotation(focus + outward * distanceAdjusted, rotation);
        var hdrCamera = GetComponent<Camera>();
        // The main camera hides layer 30, and the reference camera draws the same layers with 29
        // swapped for 30.
        hdrCamera.cullingMask &= ~(1 << 30);
        if (world.referenceCamera) {
            world.referenceCamera.cullingMask =
                hdrCamera.cullingMask & ~(1 << 29) | 1 << 30;
            world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
            world.referenceCamera.fieldOfView = hdrCamera.fieldOfView;
        }
        // Writes back the target values, not the blended ones, so the disabled ExplorerCamera
        // holds the current view.
        var explorer = GetComponent<ExplorerCamera>();
        explorer.yaw = yaw;
        explorer.pitch = pitch;
        explorer.distance = distance;
    }
}
}
