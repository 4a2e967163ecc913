/*
 * Tracks a diver's air and steers a third-person orbit camera. DivingBreath.Tick drains air
 * underwater and refills it above water. Once the air is gone, submerged time turns into periodic
 * health loss on the world's player, and Die is called at zero health. DivingCamera takes over
 * from an ExplorerCamera in Initialize. Consume turns each frame's mouse state into cursor
 * capture, orbit and zoom, and LateUpdate places the camera and mirrors it to a reference camera.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    public sealed class DivingBreath : MonoBehaviour
    {
        public float capacity = 60f, remaining = 60f, refillPerSecond = 15f;
        public float damageInterval = 2f, damageFraction = .1f;
        public int damageTicks;
        DivingControls owner;
        float damageClock;
        public bool IsDrowning { get { return remaining <= 0f && owner && owner.submerged && !owner.dead; } }
        /// <summary>
        /// Capacity is floored at .1 so a zero capacity cannot divide by zero, and the result is
        /// clamped to 0..1.
        /// </summary>
        public float Fraction { get { return Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity)); } }
        public void Initialize(DivingControls controls) { owner = controls; ResetAir(); }
        public void ResetAir() { remaining = capacity; damageClock = 0; }
        public void Tick(bool underwater, float dt)
        {
            if (!owner || owner.dead || dt <= 0f) return;
            if (!underwater) { remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt); damageClock = 0; return; }
            // Air is spent at one unit per second of dt, and only the part of dt that found no air
            // counts toward drowning. Example: remaining .5 and dt 1 give used .5, drowning .5 and
            // remaining 0.
            float used = Mathf.Min(remaining, dt); remaining -= used;
            float drowning = dt - used; if (remaining > 0) return;
            damageClock += drowning;
            // The clock keeps its leftover, so short frames add up and one long frame can deal
            // several hits. Example: a clock of 1.9 plus .3 is 2.2, which gives one hit at
            // interval 2 and leaves .2. Each hit removes damageFraction of MaxHealth, 10 of 100
            // with the defaults, and health is floored at 0.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval; var hero = owner.world.player;
                hero.ApplyServerVitals(Mathf.Max(0f, hero.Health - hero.MaxHealth * damageFraction), hero.Mana, hero.Level, hero.MaxHealth);
                damageTicks++; if (hero.Health <= 0f) owner.Die();
            }
        }
    }

    [DefaultExecutionOrder(140)]
    public sealed class DivingCamera : MonoBehaviour
    {
        /// <summary>
        /// One frame's mouse snapshot. Update fills it from Input, or consumes the injected frame
        /// instead when testInput is set.
        /// </summary>
        public struct PointerFrame
        {
            public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
            public Vector3 position;
            public float dx, dy, scroll;
        }

        public Transform target;
        public WestfallFoliageWorld world;
        public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f;
        public bool testInput;
        public PointerFrame injected;
        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured { get { return RightHeld || LeftOrbit; } }
        bool leftValid, rightValid; Vector3 press, focus, lastTarget; bool initialized;
        /// <summary>
        /// The old camera's yaw is copied so the view does not jump, and that camera is then
        /// disabled.
        /// </summary>
        public void Initialize(Transform hero, WestfallFoliageWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18f; distance = 5.5f;
            old.enabled = false; focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position; initialized = true; Release();
        }
        void Release()
        {
            leftValid = rightValid = RightHeld = BothHeld = LeftOrbit = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        void OnDisable() { Release(); } void OnApplicationFocus(bool active) { if (!active) Release(); }
        void Update()
        {
            if (!initialized) return;
            Consume(testInput ? injected : new PointerFrame
            {
                leftDown = Input.GetMouseButtonDown(0),
                rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0),
                rightHeld = Input.GetMouseButton(1),
                blocked = DivingHud.PointerBlocked(),
                release = DivingHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition,
                dx = Input.GetAxisRaw("Mouse X"),
                dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y
            });
        }
        public void Consume(PointerFrame input)
        {
            if (input.release) { Release(); return; }
            // A press counts only if it did not start over blocking UI. The right button captures
            // at once, but the left only after a drag of more than 6 pixels (36 is 6 squared), so
            // plain left clicks stay clicks.
            if (input.leftDown) { leftValid = !input.blocked; press = input.position; LeftOrbit = false; }
            if (input.rightDown) rightValid = !input.blocked;
            if (!input.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!input.rightHeld) rightValid = false;
            RightHeld = rightValid && input.rightHeld;
            BothHeld = RightHeld && leftValid && input.leftHeld;
            if (leftValid && input.leftHeld && (input.position - press).sqrMagnitude > 36f) LeftOrbit = true;
            if (Captured) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; Orbit(input.dx * sensitivity, -input.dy * sensitivity); }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The zoom step grows with distance. At 5.5, one scroll notch moves .45 + .66 = 1.11
            // units, and the result is clamped to 1.6..24.
            if (!input.blocked) distance = Mathf.Clamp(distance - input.scroll * (.45f + distance * .12f), 1.6f, 24f);
        }
        public void Orbit(float horizontal, float vertical) { yaw += horizontal; pitch = Mathf.Clamp(pitch + vertical, -65f, 80f); }
        void LateUpdate()
        {
            if (!initialized) return;
            var moved = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude; lastTarget = target.position;
            // While the player is not steering and the target moves, yaw eases toward the target's
            // heading. Using 1 - exp(-k*dt) keeps the easing rate independent of frame rate.
            if (!Captured && moved > .002f) yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1 - Mathf.Exp(-2.6f * Time.deltaTime));
            focus = Vector3.Lerp(focus, target.position + Vector3.up * 1.35f, 1 - Mathf.Exp(-14 * Time.deltaTime));
            var rotation = Quaternion.Euler(pitch, yaw, 0f); var back = rotation * Vector3.back; float actual = distance;
            // A sphere cast of radius .18 against layer 29 pulls the camera in front of whatever
            // it hits, stopping .12 short and never closer than .25.
            if (Physics.SphereCast(focus, .18f, back, out var blocker, distance, 1 << 29, QueryTriggerInteraction.Ignore)) actual = Mathf.Max(.25f, blocker.distance - .12f);
            transform.SetPositionAndRotation(focus + back * actual, rotation);
            var camera = GetComponent<Camera>(); camera.cullingMask &= ~(1 << 30);
            // The reference camera gets this camera's mask without layer 29 and with layer 30,
            // plus the same pose and field of view.
            if (world.referenceCamera) { world.referenceCamera.cullingMask = (camera.cullingMask & ~(1 << 29)) | (1 << 30); world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation); world.referenceCamera.fieldOfView = camera.fieldOfView; }
            // Writing the values back keeps the disabled ExplorerCamera on this object matching
            // the current view.
            var explorer = GetComponent<ExplorerCamera>(); explorer.yaw = yaw; explorer.pitch = pitch; explorer.distance = distance;
        }
    }
}
