/*
 * Orbits a camera around a hero transform, turning each frame's mouse state into yaw, pitch and
 * distance and placing the camera in LateUpdate. Update builds a PointerFrame from live input, or
 * takes the injected one when testInput is set, and passes it to Consume. Consume decides whether
 * a right or left drag is orbiting, turns a short right click on a boat into a boarding request,
 * and applies scroll zoom. ToggleBirdsEye swaps to a high overhead view with its own limits,
 * saving the normal view and blending over 0.45 seconds. LateUpdate eases the focus toward the
 * hero, sphere-casts to pull the camera in front of obstacles, and copies the pose to the world's
 * reference camera and back to the replaced ExplorerCamera.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV6
{
    /// <summary>
    /// Order 140 is lower than TravelControls' 150, so Consume has set RightHeld and BothHeld
    /// before TravelControls reads them in the same frame.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour
    {
        public Transform target;
        public RegionWorld world;
        public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f, focusHeight = 1.35f;
        public KeyCode birdsEyeKey = KeyCode.V;
        public bool BirdsEye { get; private set; }
        /// <summary>
        /// Holds yaw, pitch and distance in x, y and z, taken on entering bird's-eye and restored
        /// on leaving it.
        /// </summary>
        Vector3 savedView;
        /// <summary>
        /// Counts down from 0.45 seconds; LateUpdate blends from fromPitch and fromDistance toward
        /// pitch and distance as it reaches zero.
        /// </summary>
        float transition;
        float fromPitch, fromDistance;
        /// <summary>
        /// Set when a right press lands on a boat; boatDrag sums the mouse motion since, so a drag
        /// becomes an orbit instead of a boarding request.
        /// </summary>
        bool boatClick;
        float boatDrag;
        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        /// <summary>
        /// While true the cursor is locked and LateUpdate stops turning yaw toward the hero's
        /// heading.
        /// </summary>
        public bool Captured => RightHeld || LeftOrbit;
        /// <summary>
        /// True only while the button is held and its press began off the HUD.
        /// </summary>
        bool leftValid, rightValid;
        Vector3 press, focus, lastTarget;
        bool initialized;
        public bool testInput;
        public PointerFrame injected;
        public struct PointerFrame
        {
            public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
            public Vector3 position;
            public float dx, dy, scroll;
        }
        /// <summary>
        /// Takes yaw from the old camera so the view does not jump, disables that camera and snaps
        /// focus to the hero so smoothing starts there; Update and LateUpdate do nothing until this
        /// has run.
        /// </summary>
        public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw;
            pitch = 18f; distance = 5.5f;
            old.enabled = false;
            focus = hero.position + Vector3.up * 1.35f;
            lastTarget = hero.position;
            initialized = true; Release();
        }
        /// <summary>
        /// Clears every orbit and boat-click flag and frees the cursor, so a button released while
        /// unfocused, disabled or typing cannot leave the camera captured.
        /// </summary>
        void Release()
        {
            LeftOrbit = boatClick = false;
            BothHeld = RightHeld = rightValid = leftValid = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        void OnDisable() { Release(); }
        void OnApplicationFocus(bool active) { if (!active) Release(); }
        void Update()
        {
            if (!initialized) return;
            if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
            // The release flag is set while HUD typing or on Escape, so Consume frees the cursor
            // before handling anything else.
            Consume(testInput ? injected : new PointerFrame
            {
                leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
                blocked = TravelHud.PointerBlocked(), release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"), scroll = Input.mouseScrollDelta.y
            });
        }
        public void Consume(PointerFrame i)
        {
            // Returning early skips boat clicks, orbit and zoom for the whole frame.
            if (i.release) { Release(); return; }
            var boats = FindAnyObjectByType<TravelVehicles>();
            // Without a TravelVehicles object in the scene no boat click can start.
            if (i.rightDown && !i.blocked && boats && boats.PointAtBoat(i.position, out _)) { boatClick = true; boatDrag = 0; }
            if (boatClick)
            {
                // Motion on the press frame itself is not counted.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
                // Moving dx 1.0 then dy 1.0 gives 2.0, over 1.8, so the click is dropped and
                // right-drag orbit can take over; releasing right before that clears rightValid
                // and requests boarding instead of orbiting.
                if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
                else if (!i.rightHeld) { boatClick = false; rightValid = false; boats.RequestBoarding(); }
            }
            if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            // RightHeld stays false while a boat click is pending, so the camera does not turn
            // during a possible boarding click.
            RightHeld = rightValid && i.rightHeld && !boatClick; BothHeld = RightHeld && leftValid && i.leftHeld;
            // 36 is a squared distance: left drag starts orbiting only after the pointer moves
            // more than 6 pixels from the press point.
            if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;
            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // Each scroll step grows with distance: at 5.5 one notch subtracts 0.45 + 0.66 = 1.11,
            // giving 4.39; the range is 1.6 to 24 normally and 45 to 160 in bird's-eye.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll * (0.45f + distance * 0.12f),
                BirdsEye ? 45f : 1.6f, BirdsEye ? 160f : 24f);
        }
        /// <summary>
        /// Captures the current pitch and distance as the blend start before changing them; yaw
        /// switches instantly and is not blended.
        /// </summary>
        public void ToggleBirdsEye()
        {
            fromPitch = pitch; fromDistance = distance; transition = 0.45f;
            Release();
            if (!BirdsEye)
            {
                savedView = new Vector3(yaw, pitch, distance);
                BirdsEye = true; pitch = 70f; distance = 95f;
            }
            else
            {
                BirdsEye = false; yaw = savedView.x;
                pitch = savedView.y; distance = savedView.z;
            }
        }
        public void Orbit(float horizontal, float vertical)
        {
            // Yaw is unbounded; pitch is limited to -65..80 normally and 50..85 in bird's-eye.
            yaw += horizontal; pitch = Mathf.Clamp(pitch + vertical, BirdsEye ? 50f : -65f, BirdsEye ? 85f : 80f);
        }
        void LateUpdate()
        {
            if (!initialized) return;
            // Only horizontal movement counts, so jumping or falling straight down does not
            // trigger the heading follow.
            float moved = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
            lastTarget = target.position;
            // Frame-rate independent easing: at 60 fps each frame closes about 4.2% of the yaw
            // gap.
            if (!testInput && !Captured && moved > .002f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-2.6f * Time.deltaTime));
            focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1f - Mathf.Exp(-14f * Time.deltaTime));
            transition = Mathf.Max(0f, transition - Time.deltaTime);
            // At transition 0.45 blend is 0 and the from values are used; once it reaches 0 blend
            // is 1 and Orbit and zoom changes apply directly.
            float blend = Mathf.SmoothStep(0f, 1f, 1f - transition / 0.45f);
            float pitchNow = Mathf.Lerp(fromPitch, pitch, blend);
            float distanceNow = Mathf.Lerp(fromDistance, distance, blend);
            var rotation = Quaternion.Euler(pitchNow, yaw, 0f);
            var dir = rotation * Vector3.back;
            float length = distanceNow;
            // Casts a 0.18 sphere back from the focus against layer 29 only; a hit at 3.0 puts the
            // camera at 2.88, never closer than 0.25.
            if (Physics.SphereCast(focus, .18f, dir, out var hit, distanceNow,
                1 << 29, QueryTriggerInteraction.Ignore))
                length = Mathf.Max(.25f, hit.distance - .12f);
            transform.SetPositionAndRotation(focus + dir * length, rotation);
            var camera = GetComponent<Camera>();
            // Subjects[0] is put on layer 30; this camera hides that layer while the reference
            // camera shows it and hides layer 29, rendering from the same pose and field of view.
            camera.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                world.referenceCamera.cullingMask = camera.cullingMask
                    & ~(1 << 29) | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = camera.fieldOfView;
            }
            var third = GetComponent<ExplorerCamera>();
            // Writes the target pitch and distance, not the blended ones, back to the disabled
            // ExplorerCamera.
            third.yaw = yaw; third.pitch = pitch; third.distance = distance;
        }
    }
}
