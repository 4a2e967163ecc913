/*
 * Switches between following the player and a free-flight camera. Entering saves the follow
 * camera's pose and turns off the follow camera, the controls, the HUD, the tour and every
 * directional locomotion component. It also hides the HUD canvas and sets the hero's animators to
 * speed zero. Returning runs as a coroutine that waits for the world to prepare around the hero,
 * then Restore puts back each saved state. Initialize must run first, because Toggle, Enter and
 * Update do nothing until controls is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4
{
    /// <summary>
    /// Order 125 makes this component's callbacks run after scripts with a lower execution order,
    /// such as the default of 0.
    /// </summary>
    [DefaultExecutionOrder(125)]
    public sealed class RegionGodMode : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize, and cleared only when the same instance is destroyed.
        /// </summary>
        public static RegionGodMode Current { get; private set; }
        public bool God { get; private set; }
        public bool Returning { get; private set; }
        public TravelControls Controls { get { return controls; } }

        TravelControls controls;
        TravelCamera follow;
        RegionTour tour;
        /// <summary>
        /// Holds each suspended behaviour's enabled flag from the moment it was suspended; Restore
        /// writes these back.
        /// </summary>
        readonly Dictionary<Behaviour, bool> enabledStates = new Dictionary<Behaviour, bool>();
        readonly Dictionary<Animator, float> animationSpeeds = new Dictionary<Animator, float>();
        bool hudShown;
        bool looking;
        Vector3 priorPosition;
        Quaternion priorRotation;
        public float speed = 240f;
        public bool testInput;
        float yaw, pitch;

        /// <summary>
        /// Takes the follow camera from owner.cameraControl, so Enter, Look and Move rely on that
        /// field being set.
        /// </summary>
        public void Initialize(TravelControls owner)
        {
            controls = owner;
            follow = owner.cameraControl;
            tour = FindAnyObjectByType<RegionTour>();
            Current = this;
        }

        public void Toggle()
        {
            if (Returning || !controls || !controls.Ready)
            {
                return;
            }
            if (God) StartCoroutine(ReturnToPlayer()); else Enter();
        }

        /// <summary>
        /// Only the first state seen for a behaviour is recorded, so suspending it a second time
        /// cannot overwrite its original true with false; null behaviours are skipped.
        /// </summary>
        void Suspend(Behaviour b)
        {
            if (!b || enabledStates.ContainsKey(b))
            {
                return;
            }
            enabledStates[b] = b.enabled;
            b.enabled = false;
        }

        public void Enter()
        {
            if (God || Returning || !controls || !controls.Ready)
            {
                return;
            }
            priorPosition = follow.transform.position;
            priorRotation = follow.transform.rotation;
            // DeltaAngle maps eulerAngles.x from 0–360 into -180–180 (for example 350 becomes
            // -10), so Look's ±89 pitch clamp works on that value.
            yaw = priorRotation.eulerAngles.y; pitch = Mathf.DeltaAngle(0,priorRotation.eulerAngles.x);
            enabledStates.Clear();
            Suspend(follow); Suspend(controls); Suspend(controls.hud); Suspend(tour);
            foreach (var character in FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None))
            {
                Suspend(character);
            }
            // Remembers whether the canvas was visible before hiding it, so Restore returns it to
            // that state and not simply to on.
            hudShown = controls.hud && controls.hud.canvas && controls.hud.canvas.enabled;
            if (controls.hud && controls.hud.canvas) controls.hud.canvas.enabled = false;
            animationSpeeds.Clear();
            // Includes inactive children. Each animator's own speed is stored so Restore can give
            // a nonstandard speed back exactly.
            foreach (var animator in controls.Hero.GetComponentsInChildren<Animator>(true))
            {
                animationSpeeds[animator] = animator.speed;
                animator.speed = 0f;
            }
            controls.world.inspectionFocus = follow.transform;
            God = true;
            ReleaseMouse();
        }

        /// <summary>
        /// Returning stays true while PrepareAt runs at the hero's position, which blocks input,
        /// movement and further toggles. The camera pose and the suspended behaviours are restored
        /// only after that wait ends.
        /// </summary>
        public IEnumerator ReturnToPlayer()
        {
            if (!God || Returning)
            {
                yield break;
            }
            Returning = true;
            ReleaseMouse();
            controls.world.inspectionFocus = null;
            yield return controls.world.PrepareAt(controls.Hero.position);
            Restore();
            Returning = false;
        }

        /// <summary>
        /// Every reference is null-checked because this also runs from OnDisable. Destroyed
        /// animators or behaviours test false and are skipped, and both dictionaries are emptied
        /// afterwards.
        /// </summary>
        void Restore()
        {
            if (controls && controls.world) controls.world.inspectionFocus = null;
            if (follow) follow.transform.SetPositionAndRotation(priorPosition, priorRotation);
            foreach (var pair in animationSpeeds) if (pair.Key) pair.Key.speed = pair.Value;
            animationSpeeds.Clear();
            foreach (var pair in enabledStates) if (pair.Key) pair.Key.enabled = pair.Value;
            enabledStates.Clear();
            if (controls && controls.hud && controls.hud.canvas) controls.hud.canvas.enabled = hudShown;
            God = false;
            ReleaseMouse();
        }

        void ReleaseMouse()
        {
            looking = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void OnApplicationFocus(bool focused) { if (!focused) ReleaseMouse(); }

        /// <summary>
        /// If god mode is still active, this restores at once, so disabling the component does not
        /// leave the player's behaviours off or the hero frozen.
        /// </summary>
        void OnDisable()
        {
            Returning = false;
            if (God) Restore();
        }

        void OnDestroy() { if (Current == this) Current = null; }

        /// <summary>
        /// Speed stays within 20–1200; for example, 1100 × 1.25 = 1375 becomes 1200.
        /// </summary>
        public void SetSpeed(float value) { speed = Mathf.Clamp(value, 20f, 1200f); }

        public void Look(float horizontal, float vertical)
        {
            yaw += horizontal;
            // Yaw is left unbounded, but pitch stops at ±89 so the view cannot flip over straight
            // up or straight down.
            pitch = Mathf.Clamp(pitch + vertical, -89f, 89f);
            follow.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        public void Move(Vector3 local, float dt, bool boost)
        {
            if (!God || Returning)
            {
                return;
            }
            var t = follow.transform;
            // Left/right and forward/back follow the camera's facing, while vertical input always
            // uses world up.
            var direction = t.right * local.x + Vector3.up * local.y + t.forward * local.z;
            // ClampMagnitude keeps diagonal input from being faster than straight input. At speed
            // 240 with boost and dt 0.02, the step is 240 × 4 × 0.02 = 19.2 units. A negative dt
            // moves nothing.
            var target = t.position + Vector3.ClampMagnitude(direction, 1f) * speed * (boost ? 4f : 1f) * Mathf.Max(0f, dt);
            // The camera is kept within ±1990 on x and z and between -80 and 1500 in height.
            target.x = Mathf.Clamp(target.x, -1990f, 1990f);
            target.z = Mathf.Clamp(target.z, -1990f, 1990f);
            target.y = Mathf.Clamp(target.y, -80f, 1500f);
            t.position = target;
        }

        void Update()
        {
            // Returns 1, 0 or -1; when both keys are held they cancel out.
            float Axis(KeyCode plus, KeyCode minus) { return (Input.GetKey(plus) ? 1 : 0) - (Input.GetKey(minus) ? 1 : 0); }
            // With testInput set, all keyboard and mouse handling is skipped, so Look and Move can
            // be driven by a caller instead.
            if (!controls || !controls.Ready || testInput)
            {
                return;
            }
            if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.G))
            {
                Toggle();
                return;
            }
            if (!God || Returning || TravelHud.Typing)
            {
                return;
            }
            // The y value is flipped into GUI coordinates, whose origin is the top left. The rect
            // spans y 4–105, which covers the boxes and buttons drawn in OnGUI.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool overPanel = new Rect(Screen.width / 2 - 330, 4f, 660f, 101f).Contains(mouse);
            if (Input.GetKeyDown(KeyCode.Escape)) { Toggle(); return; }
            if (Input.GetMouseButtonDown(1) && !overPanel) looking = true;
            // Letting go of the right button ends looking. Looking only starts when the button is
            // pressed outside the panel.
            if (!Input.GetMouseButton(1)) ReleaseMouse();
            if (looking)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                Look(Input.GetAxisRaw("Mouse X") * 1.8f, -Input.GetAxisRaw("Mouse Y") * 1.8f);
            }
            // Each wheel notch multiplies speed by 1.25; for example, one notch up from 240 gives
            // 300, and one notch down gives 192.
            if (!overPanel) { SetSpeed(speed * Mathf.Pow(1.25f, Input.mouseScrollDelta.y)); }
            // Space/E and X/Q add together into a vertical value of up to ±2, which Move clamps.
            // Unscaled time keeps flight working when timeScale is 0.
            Move(new Vector3(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.Space, KeyCode.X) + Axis(KeyCode.E, KeyCode.Q), Axis(KeyCode.W, KeyCode.S)),
                Time.unscaledDeltaTime, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        }

        void OnGUI()
        {
            if (!controls || !controls.Ready)
            {
                return;
            }
            float center = Screen.width / 2;
            // A depth of -100 draws this GUI in front of OnGUI output that has a higher depth.
            GUI.depth = -100;
            var panel = new Rect(center - 190f, 35f, 380f, 37f);
            GUI.Box(panel, "");
            GUI.enabled = !Returning;
            var old = GUI.backgroundColor;
            GUI.backgroundColor = !God ? new Color(0.55f, 0.85f, 1f) : Color.white;
            // Each button calls Toggle only when it would change the mode, so clicking the button
            // for the mode already active does nothing.
            if (GUI.Button(new Rect(center - 184f, 40f, 178f, 27f), "PLAYER") && God) Toggle();
            GUI.backgroundColor = God ? new Color(0.55f, 0.85f, 1f) : Color.white;
            if (GUI.Button(new Rect(center + 6f, 40f, 178f, 27f), "GOD / FREE FLIGHT · G") && !God) Toggle();
            GUI.backgroundColor = old;
            GUI.enabled = true;
            if (God)
            {
                GUI.Box(new Rect(center - 330f, 4f, 660f, 29f), Returning ? "Returning to player — loading nearby terrain" :
                    "GOD MODE · free flight · " + speed.ToString("F0") + " m/s · Shift: 4× boost");
                GUI.Box(new Rect(center - 330f, 77f, 660f, 28f), "WASD fly · Right-drag look · Space/E up · X/Q down · Wheel speed · G/Esc return");
            }
        }
    }
}
