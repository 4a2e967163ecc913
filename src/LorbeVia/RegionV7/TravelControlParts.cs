/*
 * Travel components that support TravelControls. TravelBreath drains air while underwater and then
 * removes health in fixed steps. TravelCamera orbits the hero from mouse input, treats a right
 * click on a boat as a boarding request, and pulls in against obstructions.
 * TravelDirectionalLocomotion twists character hip and spine bones toward the direction of
 * grounded movement after animation has run. TravelDockGlyph draws small line icons as mesh quads.
 * Both the camera and the locomotion component read input either from the real devices or from an
 * injected frame used for testing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using Unity.Cinemachine;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;

namespace MeldeMex.LorbeVia.RegionV7 {
public sealed class TravelBreath : MonoBehaviour {
    public float capacity = 60f, remaining = 60f, refillPerSecond = 15f;
    public float damageInterval = 2f, damageFraction = .1f;
    public int damageTicks;
    TravelControls owner; float damageClock;
    /// <summary>
    /// Drowning requires no air left and an owner that is submerged and not dead.
    /// </summary>
    public bool IsDrowning => remaining <= 0f && owner && owner.submerged && !owner.dead;
    /// <summary>
    /// The divisor is floored at 0.1 so that a zero capacity cannot divide by zero.
    /// </summary>
    public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity));
    public void Initialize(TravelControls controls) { owner = controls; ResetAir(); }
    public void ResetAir() { remaining = capacity; damageClock = 0f; }
    public void Tick(bool underwater, float dt) {
        if (!owner || owner.dead || dt <= 0f) return;
        // Out of water, air refills at refillPerSecond up to capacity, and any partial damage
        // interval is discarded.
        if (!underwater) { remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt); damageClock = 0f; return; }
        // Air drops one unit per second. Only the part of dt left after air runs out counts toward
        // damage: with 0.5 air left and dt = 1, spent is 0.5 and 0.5 goes to damageClock.
        float spent = Mathf.Min(remaining, dt);
        remaining -= spent;
        float air = dt - spent;
        if (remaining > 0f) return;
        damageClock += air;
        // Several intervals can elapse in one long frame; the loop stops early if a tick kills the
        // owner.
        while (damageClock >= damageInterval && !owner.dead) {
            damageClock -= damageInterval;
            ExplorerController h = owner.world.player;
            // Each tick removes damageFraction of maximum health (10% by default) and keeps mana,
            // level and maximum health unchanged.
            h.ApplyServerVitals(Mathf.Max(0f, h.Health - h.MaxHealth * damageFraction),
                h.Mana, h.Level, h.MaxHealth);
            damageTicks++;
            if (h.Health <= 0f) owner.Die();
        }
    }
}
/// <summary>
/// Order 140 puts LateUpdate after default-order scripts have moved the hero.
/// </summary>
[DefaultExecutionOrder(140)]
public sealed class TravelCamera : MonoBehaviour {
    public Transform target;
    public RegionWorld world;
    public KeyCode birdsEyeKey = KeyCode.V;
    public float yaw, pitch = 18f, distance = 5.5f, sensitivity = 1.8f, focusHeight = 1.35f;
    public bool BirdsEye { get; private set; }
    public bool RightHeld { get; private set; }
    public bool BothHeld { get; private set; }
    public bool LeftOrbit { get; private set; }

    Vector3 savedView, focus, lastTarget, press;
    float transition, fromPitch, fromDistance;
    bool leftValid, rightValid, initialized, boatClick;
    float boatDrag;
    /// <summary>
    /// True while the camera is taking the mouse, either through a right-button hold or a left-drag
    /// orbit.
    /// </summary>
    public bool Captured => RightHeld || LeftOrbit;

    /// <summary>
    /// Takes over the yaw of the older camera, resets pitch and distance, and disables that camera;
    /// LateUpdate then copies state back into it each frame.
    /// </summary>
    public void Initialize(Transform hero, RegionWorld w, ExplorerCamera old) {
        target = hero; world = w; yaw = old.yaw; pitch = 18f; distance = 5.5f;
        old.enabled = false;
        focus = hero.position + Vector3.up * 1.35f; lastTarget = hero.position;
        initialized = true; Release();
    }

    void Release() {
        RightHeld = BothHeld = LeftOrbit = boatClick = leftValid = rightValid = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    public void SnapToTarget() {
        if (!target) return;
        focus = target.position + Vector3.up * focusHeight;
        lastTarget = target.position;
    }
    public string Obstruction { get; private set; }
    public float ActualDistance { get; private set; }

    // The isolated test replaces only the physical pointer with a fixed frame.
    public bool testInput;
    public PointerFrame injected;
    public struct PointerFrame {
        public bool leftDown, rightDown, leftHeld, rightHeld, blocked, release;
        public Vector3 position;
        public float dx, dy, scroll;
    }

    void OnDisable() => Release();
    /// <summary>
    /// Losing application focus unlocks the cursor and drops all held-button state.
    /// </summary>
    void OnApplicationFocus(bool active) { if (!active) Release(); }

    void Update() {
        if (!initialized) return;
        if (!testInput && !TravelHud.Typing && Input.GetKeyDown(birdsEyeKey)) ToggleBirdsEye();
        Consume(testInput ? injected : new PointerFrame {
            leftDown = Input.GetMouseButtonDown(0), rightDown = Input.GetMouseButtonDown(1),
            leftHeld = Input.GetMouseButton(0), rightHeld = Input.GetMouseButton(1),
            blocked = TravelHud.PointerBlocked(), release = TravelHud.Typing || Input.GetKeyDown(KeyCode.Escape),
            position = Input.mousePosition, dx = Input.GetAxisRaw("Mouse X"),
            dy = Input.GetAxisRaw("Mouse Y"), scroll = Input.mouseScrollDelta.y
        });
    }

    /// <summary>
    /// Processes one pointer frame from either the real mouse or a test frame. The order matters:
    /// boat handling runs first so that a boat click can suppress RightHeld in the same frame.
    /// </summary>
    public void Consume(PointerFrame i) {
        if (i.release) { Release(); return; }
        TravelVehicles vehicles = UnityEngine.Object.FindAnyObjectByType<TravelVehicles>();
        // A right press over a boat starts a possible boarding click instead of a camera drag.
        if (i.rightDown && !i.blocked && vehicles &&
            vehicles.PointAtBoat(i.position, out Ray boatRay)) {
            boatClick = true; boatDrag = 0f;
        }
        if (boatClick) {
            // Movement is counted only after the press frame; more than 1.8 units of total mouse
            // travel, or holding the left button, cancels the click.
            if (!i.rightDown) boatDrag += Mathf.Abs(i.dx) + Mathf.Abs(i.dy);
            if (boatDrag > 1.8f || i.leftHeld) boatClick = false;
            else if (!i.rightHeld) {
                boatClick = false; rightValid = false;
                vehicles.RequestBoarding();
            }
        }
        // A press over UI is marked invalid, so a drag that starts on the HUD never turns the
        // camera.
        if (i.leftDown) { leftValid = !i.blocked; press = i.position; LeftOrbit = false; }
        if (i.rightDown) rightValid = !i.blocked;
        if (!i.leftHeld) { leftValid = false; LeftOrbit = false; }
        if (!i.rightHeld) rightValid = false;
        RightHeld = rightValid && i.rightHeld && !boatClick;
        BothHeld = RightHeld && leftValid && i.leftHeld;
        // Left-drag orbit starts only after the pointer moves more than 6 pixels (36 squared) from
        // where it was pressed, so plain clicks don't move the camera.
        if (leftValid && i.leftHeld && (i.position - press).sqrMagnitude > 36f) LeftOrbit = true;
        if (Captured) {
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Orbit(i.dx * sensitivity, -i.dy * sensitivity);
        } else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        // The zoom step grows with distance: at 10 units, one scroll notch gives 10 − (0.45 + 1.2)
        // = 8.35. Limits are 1.6–24 normally and 45–160 in bird's-eye view.
        if (!i.blocked) { float limit = BirdsEye ? 160f : 24f; distance = Mathf.Clamp(distance - i.scroll * (.45f + distance * .12f), BirdsEye ? 45f : 1.6f, limit); }
    }

    public void ToggleBirdsEye() {
        // Stores the current pitch and distance as the start of a 0.45-second blend that
        // LateUpdate eases toward the new values.
        fromPitch = pitch; fromDistance = distance; transition = .45f;
        Release();
        if (!BirdsEye) {
            // The ground view is packed into a Vector3 (yaw, pitch, distance) so that leaving
            // bird's-eye view restores it exactly.
            savedView = new Vector3(yaw, pitch, distance);
            BirdsEye = true; pitch = 70f; distance = 95f;
        } else {
            BirdsEye = false; yaw = savedView.x; pitch = savedView.y; distance = savedView.z;
        }
    }

    public void Orbit(float horizontal, float vertical) {
        yaw += horizontal;
        // Pitch range is −65..80 degrees on the ground and 50..85 in bird's-eye view.
        pitch = Mathf.Clamp(pitch + vertical, BirdsEye ? 50f : -65f, BirdsEye ? 85f : 80f);
    }

    void LateUpdate() {
        if (!initialized) return;
        float speed = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude;
        lastTarget = target.position;
        // While the hero moves and the mouse isn't captured, yaw eases toward the hero's heading.
        // The exponential factor keeps the easing rate independent of frame rate.
        if (!testInput && !Captured && speed > .002f)
            yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-2.6f * Time.deltaTime));
        focus = Vector3.Lerp(focus, target.position + Vector3.up * focusHeight, 1f - Mathf.Exp(-14f * Time.deltaTime));
        transition = Mathf.Max(0f, transition - Time.deltaTime);
        // t rises from 0 to 1 as the transition counts down, blending pitch and distance smoothly
        // from the values saved at the toggle.
        float t = Mathf.SmoothStep(0f, 1f, 1f - transition / .45f);
        float p = Mathf.Lerp(fromPitch, pitch, t), d = Mathf.Lerp(fromDistance, distance, t);
        Quaternion rotation = Quaternion.Euler(p, yaw, 0f);
        Vector3 direction = rotation * Vector3.back;
        float length = d; Obstruction = "";
        // Only colliders on layer 29 can block the camera. On a hit, the boom is shortened to 0.12
        // units short of the hit point, but never below 0.25.
        if (Physics.SphereCast(focus, .18f, direction, out RaycastHit hit, d, 1 << 29,
                QueryTriggerInteraction.Ignore)) {
            length = Mathf.Max(.25f, hit.distance - .12f);
            Obstruction = hit.collider.name;
        }
        ActualDistance = length;
        transform.SetPositionAndRotation(focus + direction * length, rotation);
        Camera camera = GetComponent<Camera>();
        // Layer 30 is hidden from this camera, and the reference camera renders it in place of
        // layer 29. The reference camera follows this camera's pose and field of view.
        camera.cullingMask &= ~(1 << 30);
        if (world.referenceCamera) {
            world.referenceCamera.cullingMask = camera.cullingMask & ~(1 << 29) | (1 << 30);
            world.referenceCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
            world.referenceCamera.fieldOfView = camera.fieldOfView;
        }
        ExplorerCamera normal = GetComponent<ExplorerCamera>();
        // The disabled older camera is kept in sync, so its yaw, pitch and distance stay current
        // for other code.
        normal.yaw = yaw; normal.pitch = pitch; normal.distance = distance;
    }
}

/// <summary>
/// Order 180 runs after TravelCamera (140), so the camera's button state for the current frame is
/// already set when it is read here.
/// </summary>
[DefaultExecutionOrder(180)]
public sealed class TravelDirectionalLocomotion : MonoBehaviour {
    public TravelControls controls;
    public float response = 12f;
    public float strideYaw, lowerRotation, upperRotation;
    public bool treatment = true;
    public Vector2 localTravel;
    class Pose {
        public NewVikingSubject subject; public Transform hips, spine;
        public Quaternion hipsBefore, spineBefore; public bool applied;
    }
    readonly List<Pose> poses = new List<Pose>();
    Vector3 previous;
    bool ready;

    void Update() => Restore();
    void OnDisable() => Restore();
    /// <summary>
    /// Called in Update and OnDisable to put back last frame's bone offsets, so that twists never
    /// stack across frames.
    /// </summary>
    void Restore() {
        foreach (Pose p in poses) if (p.applied && p.hips && p.spine) {
            p.hips.localRotation = p.hipsBefore; p.spine.localRotation = p.spineBefore;
            p.applied = false;
        }
    }

    void LateUpdate() {
        if (!controls || !controls.Ready) return;
        // Bones are looked up once, on the first frame the controls are Ready. Subjects missing a
        // hips or spine bone are skipped.
        if (!ready) {
            foreach (NewVikingSubject s in controls.subjects) {
                Transform Find(string name) => s.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == name);
                // Humanoid rigs use the avatar mapping; other rigs are searched by name, and
                // bone_SpineUp is tried when bone_SpineLow is missing.
                Transform hips = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                Transform spine = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                if (!spine) spine = Find("bone_SpineUp");
                if (hips && spine) poses.Add(new Pose { subject = s, hips = hips, spine = spine });
            }
            previous = controls.Hero.position; ready = true;
        }
        Vector3 displacement = controls.Hero.position - previous;
        previous = controls.Hero.position;
        // Velocity is converted to the hero's local frame: x is sideways speed and z is forward
        // speed.
        Vector3 local = controls.Hero.InverseTransformDirection(displacement / Mathf.Max(1e-4f, Time.deltaTime));
        localTravel = new Vector2(local.x, local.z);
        // Reads the injected test frame, an empty frame while typing, or keys and the camera's
        // mouse state.
        TravelControls.InputFrame input = controls.testInput ? controls.injected : TravelHud.Typing ? default : new TravelControls.InputFrame {
            forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
            turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
            strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
            rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld
        };
        Vector2 m = TravelControls.Movement(input);
        bool grounded = controls.state == "Walk" || controls.state == "Run";
        float target = 0f;
        // The twist applies only to grounded, non-backward movement. Forward plus strafe right, m
        // = (1,1), gives atan2(1,1) = 45°, and the result is clamped to ±90°.
        if (treatment && grounded && m.sqrMagnitude > .01f && m.y >= 0f)
            target = Mathf.Clamp(Mathf.Atan2(m.x, m.y) * Mathf.Rad2Deg, -90f, 90f);
        strideYaw = Mathf.LerpAngle(strideYaw, target, 1f - Mathf.Exp(-response * Time.deltaTime));
        // Leaving Walk/Run resets the twist at once instead of easing it out.
        if (!grounded) strideYaw = 0f;
        foreach (Pose p in poses) {
            if (!p.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < .01f) continue;
            // The local rotations are saved before changing the bones, so Restore can undo exactly
            // this frame's edit.
            p.hipsBefore = p.hips.localRotation; p.spineBefore = p.spine.localRotation;
            p.applied = true;
            Quaternion pelvisBefore = p.hips.rotation, spineBefore = p.spine.rotation;
            p.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * p.hips.rotation;
            // The spine's world rotation is set from its value before the hip turn plus only the
            // part beyond ±65°: at 90° the spine gets 25°, and at 40° it gets 0.
            float upper = strideYaw - Mathf.Clamp(strideYaw, -65f, 65f);
            p.spine.rotation = Quaternion.AngleAxis(upper, controls.Hero.up) * spineBefore;
            // These values record the angles applied to the last pose processed, which is handy
            // for inspection.
            lowerRotation = Quaternion.Angle(pelvisBefore, p.hips.rotation);
            upperRotation = Quaternion.Angle(spineBefore, p.spine.rotation);
        }
    }
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class TravelDockGlyph : MaskableGraphic {
    public int kind;
    /// <summary>
    /// Coordinates are in units of the rect's smaller side, measured from the rect's local origin,
    /// and every stroke is a quad.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper v) {
        v.Clear(); float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
        void Line(Vector2 a, Vector2 b) {
            // Offsetting ±0.85 along the perpendicular gives each stroke a fixed width of 1.7
            // units, whatever the icon size.
            a *= size; b *= size; Vector2 n = Vector2.Perpendicular((b - a).normalized) * .85f;
            int i = v.currentVertCount;
            v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
            v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
        void Circle(Vector2 c, float radius) {
            // The circle is approximated by 16 straight segments of 22.5° each.
            for (int i = 0; i < 16; i++) Line(c + new Vector2(Mathf.Cos(i * Mathf.PI / 8), Mathf.Sin(i * Mathf.PI / 8)) * radius,
                c + new Vector2(Mathf.Cos((i + 1) * Mathf.PI / 8), Mathf.Sin((i + 1) * Mathf.PI / 8)) * radius);
        }
        // kind 0 draws a mirrored outline around a vertical centre line, kind 1 a rectangle with
        // three inner strokes, and any other value a circle above a closed polygon.
        if (kind == 0) {
            Line(new Vector2(0, -.36f), new Vector2(0, .35f));
            for (int s = -1; s <= 1; s += 2) {
                Line(new Vector2(0, .3f), new Vector2(s * .4f, .4f));
                Line(new Vector2(s * .4f, .4f), new Vector2(s * .4f, -.28f));
                Line(new Vector2(s * .4f, -.28f), new Vector2(0, -.36f));
                Line(new Vector2(s * .08f, .1f), new Vector2(s * .3f, .16f));
                Line(new Vector2(s * .08f, -.08f), new Vector2(s * .3f, -.02f));
            }
        } else if (kind == 1) {
            Line(new Vector2(-.3f, -.38f), new Vector2(-.3f, .4f));
            Line(new Vector2(-.3f, .4f), new Vector2(.3f, .4f));
            Line(new Vector2(.3f, .4f), new Vector2(.3f, -.38f));
            Line(new Vector2(.3f, -.38f), new Vector2(-.3f, -.38f));
            Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f));
            Line(new Vector2(-.18f, 0), new Vector2(.18f, 0));
            Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
        } else {
            Circle(new Vector2(0, .23f), .17f);
            Line(new Vector2(-.28f, -.35f), new Vector2(-.25f, -.06f));
            Line(new Vector2(-.25f, -.06f), new Vector2(0, .01f));
            Line(new Vector2(0, .01f), new Vector2(.25f, -.06f));
            Line(new Vector2(.25f, -.06f), new Vector2(.28f, -.35f));
            Line(new Vector2(-.28f, -.35f), new Vector2(.28f, -.35f));
        }
    }
}
}
