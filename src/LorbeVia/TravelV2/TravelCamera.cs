/*
 * Third-person orbit camera that takes over from ExplorerCamera and runs after scripts with a
 * lower execution order. Each frame it reads the mouse into a PointerFrame, or uses an injected
 * one in test mode, and Consume turns that frame into orbit, cursor capture, zoom and
 * boat-boarding clicks. LateUpdate then follows the target, pulls in against layer-29 geometry,
 * drives the reference camera and copies yaw, pitch and distance back to ExplorerCamera. Neither
 * method does anything until Initialize has run.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2
{
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour
    {
        public Transform target;
        public WestfallFoliageWorld world;
        public float yaw, pitch = 18, distance = 5.5f, sensitivity = 1.8f, focusHeight = 1.35f;

        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured => RightHeld || LeftOrbit;
        /// <summary>
        /// boatClick marks a pending right-click on a boat; leftValid and rightValid mark presses
        /// that began outside the UI.
        /// </summary>
        bool boatClick, leftValid, rightValid;
        float boatDrag;
        Vector3 press;
        Vector3 focus, lastTarget;
        bool initialized;
        public bool testInput;
        public PointerFrame injected;

        /// <summary>
        /// Inherits yaw from the old camera and disables it; focus starts at the target's head
        /// height rather than lerping in from elsewhere.
        /// </summary>
        public void Initialize(Transform hero, WestfallFoliageWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18; distance = 5.5f; old.enabled = false;
            focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position; initialized = true;
            Release();
        }

        /// <summary>
        /// Clears all capture state and frees the cursor; runs on disable, on focus loss, and on
        /// Escape or typing.
        /// </summary>
        void Release()
        {
            RightHeld = BothHeld = LeftOrbit = boatClick = false;
            rightValid = leftValid = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        void OnDisable() => Release();
        void OnApplicationFocus(bool active) { if (!active) Release(); }

        void Update()
        {
            if (!initialized) return;
            var frame = testInput ? injected : new PointerFrame
            {
                leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
                blocked = TravelHud.PointerBlocked(), release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y
            };
            Consume(frame);
        }

        public struct PointerFrame
        {
            public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
            public Vector3 position;
            public float dx, dy, scroll;
        }

        public void Consume(PointerFrame i)
        {
            if (i.release) { Release(); return; }
            var boats = FindAnyObjectByType<TravelVehicles>();
            // A right press over a boat, and not over the UI, starts a candidate boarding click
            // instead of an orbit.
            if (i.rightDown && !i.blocked && boats && boats.PointAtBoat(i.position, out _)) { boatClick = true; boatDrag = 0; }
            if (boatClick)
            {
                // One intentionally-bounded click boards. Motion becomes camera input and never steers the vessel.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
                // Moving the mouse more than 1.8 axis units or holding left cancels the click.
                // Releasing right first boards, and rightValid is cleared so the release doesn't
                // orbit.
                if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
                else if (!i.rightHeld) { boatClick = false; rightValid = false; boats.RequestBoarding(); }
            }
            if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            // Right-drag orbiting is held off while a boat click is pending.
            RightHeld = rightValid && i.rightHeld && !boatClick;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            // A left drag captures only after moving more than 6 pixels from the press, so short
            // left clicks stay clicks.
            if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36) LeftOrbit = true;
            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // Zoom steps grow with distance: at 10, one scroll notch gives 10 - (0.45 + 1.2) =
            // 8.35. The result is clamped to 1.6 to 24.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll * (.45f + distance * .12f), 1.6f, 24);
        }

        public void Orbit(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, -65, 80);
        }

        void LateUpdate()
        {
            if (!initialized) return;
            float translation = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
            lastTarget = target.position;
            // Turns behind the target only when it moved horizontally and the player isn't
            // orbiting; 1 - exp(-k·dt) keeps the smoothing independent of frame rate.
            if (!testInput && !Captured && translation > .002f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1 - Mathf.Exp(-2.6f * Time.deltaTime));
            focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1 - Mathf.Exp(-14 * Time.deltaTime));
            var rotation = Quaternion.Euler(pitch, yaw, 0);
            var back = rotation * Vector3.back;
            float allowed = distance;
            // Sphere-casts back from the focus and stops 0.12 short of any layer-29 hit, but never
            // closer than 0.25.
            if (Physics.SphereCast(focus, .18f, back, out var hit, distance, 1 << 29, QueryTriggerInteraction.Ignore))
                allowed = Mathf.Max(.25f, hit.distance - .12f);
            transform.SetPositionAndRotation(focus + back * allowed, rotation);
            var camera = GetComponent<Camera>();
            // The main camera never draws layer 30; the reference camera draws layer 30 instead of
            // 29, from the same pose and field of view.
            camera.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                world.referenceCamera.cullingMask = (camera.cullingMask & ~(1 << 29)) | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = camera.fieldOfView;
            }
            var r = GetComponent<ExplorerCamera>();
            // Keeps the disabled ExplorerCamera's values in step with this camera.
            r.yaw = yaw; r.pitch = pitch; r.distance = distance;
        }
    }
}
