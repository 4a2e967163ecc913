/*
 * Draws three procedural UI shapes and holds HUD survival values. Runs a breath meter that drains
 * underwater and then deals periodic damage, and an orbit camera driven by mouse input. Each shape
 * rebuilds its mesh from fractions of its RectTransform size. The breath meter does nothing until
 * Initialize gives it a VoyageControls owner. The camera does nothing until Initialize, then reads
 * pointer input in Update and places itself in LateUpdate, copying its pose onto
 * world.referenceCamera and its angles onto the ExplorerCamera on the same object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DivingMapPointer : MaskableGraphic
    {
        /// <summary>
        /// Builds a notched arrowhead from a tip, two back corners and a notch, as two triangles
        /// that share the tip and the notch.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            Vector2[] p = { new Vector2(0,.5f), new Vector2(-.38f,-.42f), new Vector2(0,-.2f), new Vector2(.38f,-.42f) };
            // Points are scaled about the local origin, which is the pivot, not the rect centre; a
            // 20x30 rect puts the tip at (0,15) and the left corner at (-7.6,-12.6).
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0,1,2); v.AddTriangle(0,2,3);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DivingShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] p = { new Vector2(-.4f,.4f), new Vector2(.4f,.4f), new Vector2(.35f,-.1f), new Vector2(0,-.5f), new Vector2(-.35f,-.1f) };
            var r = rectTransform.rect;
            // Vertex 0 is the centre of a triangle fan; the five outline points become vertices 1
            // to 5.
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            // The modulo wraps the last triangle to (0,5,1), which closes the outline.
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, (i + 1) % 5 + 1);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DivingSurvivalGlyph : MaskableGraphic
    {
        /// <summary>
        /// Selects which set of strokes is drawn: a fork-like pronged shape with a flagged stroke,
        /// or the six-armed branched star below.
        /// </summary>
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Uses the smaller side so the glyph stays square and fits inside any rect.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            // Draws each stroke as a quad around the segment. Thickness is added after scaling, so
            // strokes stay 1.5 local units wide whatever the size. A zero-length segment
            // normalizes to zero and collapses to nothing.
            void Seg(Vector2 a, Vector2 b, float thickness = 1.5f)
            {
                a *= size; b *= size;
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness * .5f;
                // Records the count before adding so the triangle indices point at this stroke's
                // own four vertices.
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            if (food)
            {
                Seg(new Vector2(-.2f,-.42f), new Vector2(-.2f,.42f));
                Seg(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f));
                Seg(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f));
                Seg(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f));
                Seg(new Vector2(.25f,-.42f), new Vector2(.25f,.42f));
                Seg(new Vector2(.25f,.42f), new Vector2(.38f,0));
                Seg(new Vector2(.38f,0), new Vector2(.25f,0));
                return;
            }
            for (int i = 0; i < 6; i++)
            {
                // Each step turns the arm by 60 degrees, giving six arms.
                float a = i * Mathf.PI / 3f;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var s = Vector2.Perpendicular(d);
                Seg(Vector2.zero, d * .44f);
                // Each arm gets two side branches from 0.26 along it to 0.37, offset 0.12 to
                // either side.
                Seg(d * .26f, d * .37f + s * .12f);
                Seg(d * .26f, d * .37f - s * .12f);
            }
        }
    }

    public sealed class DivingSurvivalReadout : MonoBehaviour
    {
        public bool HasData;
        public bool MockData = true;
        [Range(0,1)] public float ColdExposure;
        public string ColdStage = "";
        [Range(0,1)] public float FoodRemaining;
        public string HungerStage = "";
        public string TemperatureTrend = "";
        public float ProtectionPoints;
        public string Factors = "";
        public bool ColdDanger;
        public bool HungerDanger;
        /// <summary>
        /// Clears only the presence and danger flags; the values and MockData stay as they were.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        /// <summary>
        /// Fills fixed sample values; danger flips them, for example cold exposure 0.22 to 0.78 and
        /// food 0.76 to 0.12.
        /// </summary>
        public void SetPreview(bool danger = false)
        {
            HasData = true; MockData = true;
            ColdExposure = danger ? .78f : .22f;
            FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }

    public sealed class VoyageBreath : MonoBehaviour
    {
        /// <summary>
        /// Air drains one unit per second of dt, so 60 units last 60 seconds; at 15 per second,
        /// refill from empty takes 4 seconds.
        /// </summary>
        public float capacity = 60, remaining = 60, refillPerSecond = 15;
        public float damageInterval = 2, damageFraction = .1f;
        public int damageTicks;
        private VoyageControls owner;
        private float damageClock;
        public bool IsDrowning => remaining <= 0 && owner && owner.submerged && !owner.dead;
        /// <summary>
        /// The 0.1 floor keeps a zero capacity from dividing by zero.
        /// </summary>
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity));
        public void Initialize(VoyageControls controls) { owner = controls; ResetAir(); }
        public void ResetAir() { remaining = capacity; damageClock = 0; }
        public void Tick(bool underwater, float dt)
        {
            // Does nothing before Initialize, after death, or for a zero or negative step.
            if (!owner || owner.dead || dt <= 0f) return;
            if (!underwater)
            {
                remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt);
                damageClock = 0; return;
            }
            // Only the part of dt that air can't cover counts toward damage. With 0.5 air left and
            // dt 1, 0.5 is spent and 0.5 goes to the damage clock.
            float pre = Mathf.Min(remaining, dt); remaining -= pre;
            float overflow = dt - pre;
            if (remaining > 0f) return;
            damageClock += overflow;
            // A long step can apply several hits in one call. With MaxHealth 100 and fraction 0.1,
            // every 2 accumulated seconds removes 10 health. The loop rechecks owner.dead before
            // each hit.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval;
                var p = owner.world.player;
                // Mana, level and max health pass through unchanged; health is floored at zero.
                p.ApplyServerVitals(Mathf.Max(0, p.Health - p.MaxHealth * damageFraction), p.Mana, p.Level, p.MaxHealth);
                damageTicks++;
                if (p.Health <= 0f) owner.Die();
            }
        }
    }

    /// <summary>
    /// A higher execution order makes this LateUpdate run after scripts with the default order, so
    /// it sees their final target position.
    /// </summary>
    [DefaultExecutionOrder(140)]
    public sealed class VoyageCamera : MonoBehaviour
    {
        public Transform target;
        public WestfallFoliageWorld world;
        public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f;
        private bool leftValid, rightValid, initialized;
        private Vector3 press, focus, lastTarget;
        public bool RightHeld { get; private set; }
        public bool BothHeld { get; private set; }
        public bool LeftOrbit { get; private set; }
        public bool Captured => RightHeld || LeftOrbit;
        public bool testInput;
        /// <summary>
        /// Holds one frame of pointer input. When testInput is set, Update feeds in injected
        /// instead of live Input.
        /// </summary>
        public struct PointerFrame { public bool leftDown,rightDown,leftHeld,rightHeld,blocked,release; public Vector3 position; public float dx,dy,scroll; }
        public PointerFrame injected;

        /// <summary>
        /// Takes the yaw from the old camera so the view doesn't jump, then disables that camera
        /// and resets pitch and distance.
        /// </summary>
        public void Initialize(Transform hero, WestfallFoliageWorld w, ExplorerCamera old)
        {
            target = hero; world = w; yaw = old.yaw; pitch = 18; distance = 5.5f; old.enabled = false;
            focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position; initialized = true; Release();
        }
        /// <summary>
        /// Drops every capture flag and frees the cursor. It runs on disable and on focus loss so
        /// the cursor is never left locked.
        /// </summary>
        private void Release() { RightHeld = BothHeld = LeftOrbit = leftValid = rightValid = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        private void OnDisable() => Release();
        private void OnApplicationFocus(bool active) { if (!active) Release(); }
        private void Update()
        {
            if (!initialized) return;
            Consume(testInput ? injected : new PointerFrame { leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
                leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1), blocked = VoyageHud.PointerBlocked(),
                release = VoyageHud.Typing || Input.GetKeyDown(KeyCode.Escape),
                position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"), dy = Input.GetAxisRaw("Mouse Y"),
                scroll = Input.mouseScrollDelta.y });
        }
        /// <summary>
        /// Validity is decided at button-down, so a press that starts over blocking UI never
        /// captures, even if the pointer later leaves it.
        /// </summary>
        public void Consume(PointerFrame i)
        {
            if (i.release) { Release(); return; }
            if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
            if (i.rightDown) rightValid = !i.blocked;
            if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
            if (!i.rightHeld) rightValid = false;
            RightHeld = rightValid && i.rightHeld;
            BothHeld = RightHeld && leftValid && i.leftHeld;
            // 36 is 6 squared: a left drag becomes an orbit only after the pointer moves more than
            // 6 pixels from the press point.
            if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;
            if (Captured)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Vertical mouse motion is inverted, so moving up lowers the pitch.
                Orbit(i.dx * sensitivity, -i.dy * sensitivity);
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The zoom step grows with distance; at distance 10, a scroll of 1 moves 1.65 units.
            // The result is clamped to 1.6..24.
            if (!i.blocked) distance = Mathf.Clamp(distance - i.scroll * (.45f + distance * .12f), 1.6f, 24f);
        }
        public void Orbit(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, -65f, 80f);
        }
        private void LateUpdate()
        {
            // Only horizontal movement counts, so jumping or falling doesn't swing the yaw.
            if (!initialized) return; float moved = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
            lastTarget = target.position;
            // Movement reasserts the locomotion heading; bare mouse must never realign it.
            if (!Captured && moved > .002f) yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1 - Mathf.Exp(-2.6f * Time.deltaTime));
            // The exponent form makes the smoothing independent of frame rate; the focus sits 1.35
            // above the target.
            focus = Vector3.Lerp(focus, target.position + Vector3.up * 1.35f, 1 - Mathf.Exp(-14 * Time.deltaTime));
            var rot = Quaternion.Euler(pitch, yaw, 0);
            var back = rot * Vector3.back;
            float clear = distance;
            // A sphere cast against layer 29 pulls the camera in to 0.12 short of the hit, but
            // never closer than 0.25.
            if (Physics.SphereCast(focus, .18f, back, out var hit, distance, 1 << 29, QueryTriggerInteraction.Ignore))
                clear = Mathf.Max(.25f, hit.distance - .12f);
            transform.SetPositionAndRotation(focus + back * clear, rot);
            // The main camera always drops layer 30. The reference camera renders layer 30 without
            // layer 29, from the same pose and field of view.
            var ri = GetComponent<Camera>(); ri.cullingMask &= ~(1 << 30);
            if (world.referenceCamera)
            {
                world.referenceCamera.cullingMask = (ri.cullingMask & ~(1 << 29)) | (1 << 30);
                world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
                world.referenceCamera.fieldOfView = ri.fieldOfView;
            }
            var ex = GetComponent<ExplorerCamera>();
            // Copies the angles back so the ExplorerCamera stays in step; this needs one on the
            // same object.
            ex.yaw = yaw; ex.pitch = pitch; ex.distance = distance;
        }
    }
}
