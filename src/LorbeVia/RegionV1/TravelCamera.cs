/*
 * Drives an orbiting third-person camera around a target and turns mouse input into camera and
 * capture state. Each frame, Update builds a PointerFrame from live input, or uses an injected one
 * in test mode, and passes it to Consume. Consume decides whether the right button is a
 * boat-boarding click or a camera drag, tracks mouse capture, orbits and zooms. LateUpdate then
 * eases the focus and yaw, blends bird's-eye transitions, pulls the camera in front of obstacles,
 * mirrors its pose onto the world's reference camera and writes the view back to ExplorerCamera.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera : MonoBehaviour
    {
        /// <summary>
        /// One frame of pointer input; the Down flags are press edges, the Held flags are current
        /// state, and release drops all capture at once.
        /// </summary>
        public struct PointerFrame
        {
            public bool leftDown;
            public bool rightDown;
            public bool leftHeld;
            public bool rightHeld;
            public bool blocked;
            public bool release;
            public Vector3 position;
            public float dx;
            public float dy;
            public float scroll;
        }
        public Transform target;
        public RegionWorld world;
        public float yaw;
        public float pitch = 18f;
        public float distance = 5.5f;
        public float sensitivity = 1.8f;
        public float focusHeight = 1.35f;
        public KeyCode birdsEyeKey = KeyCode.V;
        public bool BirdsEye { get; private set; }
        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured { get { return RightHeld || LeftOrbit; } }
        /// <summary>
        /// Packs the pre-bird's-eye yaw, pitch and distance into x, y and z so leaving bird's-eye
        /// restores them.
        /// </summary>
        private Vector3 savedView;
        /// <summary>
        /// transition counts down from 0.45 s; while it is zero the blend factor is 1, so fromPitch
        /// and fromDistance have no effect.
        /// </summary>
        private float transition, fromPitch, fromDistance;
        /// <summary>
        /// Set by a right press over a boat; while it is set, RightHeld stays false so the press
        /// cannot orbit.
        /// </summary>
        private bool boatClick;
        private float boatDrag;
        private bool initialized, leftValid, rightValid;
        private Vector3 press, focus, lastTarget;
        public bool testInput; public PointerFrame injected;
        /// <summary>
        /// Takes the old camera's yaw, disables that camera and snaps the focus to head height, so
        /// the first LateUpdate starts with no easing jump.
        /// </summary>
        public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18f; distance = 5.5f;
            old.enabled = false; focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position; initialized = true; Release();
        }
        /// <summary>
        /// Clears every hold and orbit flag and frees the cursor; disable, focus loss, Escape and
        /// typing all come through here.
        /// </summary>
        void Release()
        {
            LeftOrbit = RightHeld = BothHeld = boatClick = leftValid = rightValid = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        void OnDisable() { Release(); }
        void OnApplicationFocus(bool active) { if (!active) Release(); }
        void Update()
        {
            if (!initialized) return;
            if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
            Consume(testInput ? injected : new PointerFrame {
                leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
                blocked = TravelHud.PointerBlocked(), release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"), scroll = Input.mouseScrollDelta.y
            });
        }
        /// <summary>
        /// The release path returns before zoom, so scroll is ignored on that frame.
        /// </summary>
        public void Consume(PointerFrame i)
        {
            if (i.release) { Release(); return; }
            var fleet = Object.FindAnyObjectByType<TravelVehicles>();
            if (i.rightDown && !i.blocked && fleet && fleet.PointAtBoat(i.position, out _))
            { boatClick = true; boatDrag = 0f; }
            if (boatClick)
            {
                // Mouse travel is summed only after the press frame; more than 1.8 axis units, or
                // a left hold, turns the click into an ordinary drag. Releasing the right button
                // while still under that limit boards the boat.
                if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
                if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
                else if (!i.rightHeld) { boatClick = false; rightValid = false; fleet.RequestBoarding(); }
            }
            // A left press that starts over blocked UI never becomes valid, so it cannot start an
            // orbit.
            if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            RightHeld = rightValid && i.rightHeld && !boatClick;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            // 36 is 6 squared, so left orbit starts once the pointer is more than 6 pixels from
            // the press point.
            if (leftValid && i.leftHeld && (i.position-press).sqrMagnitude>36f) LeftOrbit = true;
            if (Captured) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; Orbit(i.dx*sensitivity, -i.dy*sensitivity); }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The zoom step grows with distance: at 5.5 one scroll unit moves 0.45 + 0.66 = 1.11.
            // Limits are 1.6–24, or 45–160 in bird's-eye.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll*(0.45f+distance*0.12f), BirdsEye?45f:1.6f, BirdsEye?160:24);
        }
        public void ToggleBirdsEye()
        {
            // Starts a 0.45 s blend from the current pitch and distance and drops any capture
            // before switching modes.
            fromPitch = pitch; fromDistance = distance; transition = .45f; Release();
            if (!BirdsEye) { savedView = new Vector3(yaw,pitch,distance); BirdsEye=true; pitch=70f; distance=95f; }
            else { BirdsEye=false; yaw=savedView.x; pitch=savedView.y; distance=savedView.z; }
        }
        public void Orbit(float horizontal, float vertical)
        { yaw += horizontal; pitch = Mathf.Clamp(pitch + vertical, BirdsEye?50f:-65f, BirdsEye?85f:80f); }

        void LateUpdate()
        {
            if (!initialized) return;
            float heroTurn = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude; lastTarget = target.position;
            // Horizontal hero movement above 0.002 per frame, when the camera is not captured,
            // eases yaw toward the hero's heading at an exponential rate of 2.6/s, which does not
            // depend on frame rate.
            if (!testInput && !Captured && heroTurn>.002f) yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f-Mathf.Exp(-2.6f*Time.deltaTime));
            focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1f-Mathf.Exp(-14f*Time.deltaTime));
            transition = Mathf.Max(0f, transition - Time.deltaTime);
            // SmoothStep of elapsed progress: with 0.225 s left, progress is 0.5, so pitch and
            // distance sit halfway between the old and new values.
            float a = Mathf.SmoothStep(0f,1f,1f-transition/.45f), ActivePitch=Mathf.Lerp(fromPitch,pitch,a), ActiveDistance=Mathf.Lerp(fromDistance,distance,a);
            Quaternion rotation=Quaternion.Euler(ActivePitch,yaw,0f); Vector3 direction=rotation*Vector3.back; float allowed=ActiveDistance;
            // A 0.18-radius sphere cast against layer 29 pulls the camera to 0.12 short of the
            // hit, but no closer than 0.25.
            if (Physics.SphereCast(focus,.18f,direction,out RaycastHit hit,ActiveDistance,1<<29,QueryTriggerInteraction.Ignore)) allowed=Mathf.Max(.25f,hit.distance-.12f);
            transform.SetPositionAndRotation(focus+direction*allowed,rotation); Camera cam=GetComponent<Camera>(); cam.cullingMask&=~(1<<30);
            // The main camera hides layer 30. The reference camera copies its pose and field of
            // view, drops layer 29 and shows layer 30 instead.
            if (world.referenceCamera) { world.referenceCamera.cullingMask=(cam.cullingMask&~(1<<29))|(1<<30); world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation); world.referenceCamera.fieldOfView=cam.fieldOfView; }
            // Writes the target pitch, not the blended one, back to ExplorerCamera.
            ExplorerCamera old=GetComponent<ExplorerCamera>(); old.yaw=yaw; old.pitch=pitch; old.distance=distance;
        }
    }
}
