/*
 * Runs a free-flight camera mode. Enter stores the follow camera's pose, disables the follow
 * camera, controls, HUD, tour and any directional locomotion components, hides the HUD canvas and
 * freezes the hero's animators. It then points the world's inspectionFocus at the camera.
 * ReturnToPlayer clears that focus, waits on world.PrepareAt at the hero's position, then calls
 * Restore to undo each change. Initialize must run before any other call, because every path reads
 * controls and follow. Update and OnGUI supply the keyboard, mouse and on-screen toolbar input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3
{
    [DefaultExecutionOrder(125)]
    public sealed class RegionGodMode : MonoBehaviour
    {
        public static RegionGodMode Current { get; private set; }
        public bool testInput;
        public bool God { get; private set; }
        public bool Returning { get; private set; }
        public float speed = 240f;
        public TravelControls Controls => controls;
        TravelControls controls;
        TravelCamera follow;
        RegionTour tour;
        /// <summary>
        /// Records each suspended component's enabled flag from before Enter, so Restore puts back
        /// its prior value rather than forcing it on.
        /// </summary>
        readonly Dictionary<Behaviour, bool> enabledStates = new();
        readonly Dictionary<Animator, float> animationSpeeds = new();
        bool hudShown, looking;
        Vector3 priorPosition;
        Quaternion priorRotation;
        float yaw, pitch;

        public void Initialize(TravelControls owner)
        {
            controls = owner;
            follow = owner.cameraControl;
            tour = FindAnyObjectByType<RegionTour>();
            Current = this;
        }

        public void Toggle()
        {
            if (Returning || !controls || !controls.Ready) return;
            if (God) StartCoroutine(ReturnToPlayer());
            else Enter();
        }

        /// <summary>
        /// Skips components that are already recorded, so a second Suspend cannot overwrite the
        /// saved state with the already-false value.
        /// </summary>
        void Suspend(Behaviour b)
        {
            if (!b || enabledStates.ContainsKey(b)) return;
            enabledStates[b] = b.enabled;
            b.enabled = false;
        }

        public void Enter()
        {
            if (God || Returning || !controls || !controls.Ready) return;
            priorPosition = follow.transform.position;
            priorRotation = follow.transform.rotation;
            yaw = priorRotation.eulerAngles.y;
            // eulerAngles.x lies in 0..360. DeltaAngle maps it to -180..180, so a camera tilted up
            // reading 350 becomes -10 and the ±89 clamp in Look works.
            pitch = Mathf.DeltaAngle(0, priorRotation.eulerAngles.x);

            enabledStates.Clear();
            Suspend(follow);
            Suspend(controls);
            Suspend(controls.hud);
            Suspend(tour);
            foreach (var mode in FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None))
                Suspend(mode);

            // The canvas visibility is saved before it is hidden, so Restore shows it again only
            // if it was visible on entry.
            hudShown = controls.hud && controls.hud.canvas && controls.hud.canvas.enabled;
            if (controls.hud && controls.hud.canvas) controls.hud.canvas.enabled = false;

            animationSpeeds.Clear();
            // Setting speed to 0 freezes the hero's animators, including inactive children. Their
            // old speeds are kept for Restore.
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
        /// Returning blocks Toggle, Enter, Move and the toolbar buttons until PrepareAt finishes.
        /// The camera stays in god mode until Restore runs.
        /// </summary>
        public IEnumerator ReturnToPlayer()
        {
            if (!God || Returning) yield break;
            Returning = true;
            ReleaseMouse();
            controls.world.inspectionFocus = null;
            yield return controls.world.PrepareAt(controls.Hero.position);
            Restore();
            Returning = false;
        }

        /// <summary>
        /// The camera goes back to where god mode was entered, not to the hero. Destroyed animators
        /// and components fail the Unity null check and are skipped.
        /// </summary>
        void Restore()
        {
            if (controls && controls.world) controls.world.inspectionFocus = null;
            if (follow) follow.transform.SetPositionAndRotation(priorPosition, priorRotation);
            foreach (var entry in animationSpeeds)
                if (entry.Key) entry.Key.speed = entry.Value;
            animationSpeeds.Clear();

            foreach (var entry in enabledStates)
            {
                if (entry.Key) entry.Key.enabled = entry.Value;
            }
            enabledStates.Clear();

            if (controls && controls.hud && controls.hud.canvas)
                controls.hud.canvas.enabled = hudShown;
            God = false;
            ReleaseMouse();
        }

        void ReleaseMouse()
        {
            looking = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void OnApplicationFocus(bool focused)
        {
            if (!focused) ReleaseMouse();
        }

        /// <summary>
        /// Disabling this component mid-return clears Returning and undoes god mode at once, so no
        /// suspended components are left off.
        /// </summary>
        void OnDisable()
        {
            Returning = false;
            if (God) Restore();
        }

        void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Keeps speed between 20 and 1200.
        /// </summary>
        public void SetSpeed(float value) =>
            speed = Mathf.Clamp(value, 20f, 1200f);

        /// <summary>
        /// Yaw is unbounded. Pitch stops at ±89 so the view never flips over the vertical.
        /// </summary>
        public void Look(float horizontal, float vertical)
        {
            yaw += horizontal;
            pitch = Mathf.Clamp(pitch + vertical, -89f, 89f);
            follow.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// Input is clamped to length 1, so diagonal and vertical keys combined never go faster
        /// than speed. For example, D+W+Space+E gives (1,2,1), about 2.45, which is scaled down to
        /// 1. With Shift held, 240 becomes 960 per second.
        /// </summary>
        public void Move(Vector3 local, float dt, bool boost)
        {
            if (!God || Returning) return;
            var t = follow.transform;
            Vector3 direction = t.right * local.x +
                                Vector3.up * local.y +
                                t.forward * local.z;
            Vector3 position = t.position + Vector3.ClampMagnitude(direction, 1f)
                             * speed * (boost ? 4f : 1f) * Mathf.Max(0f, dt);
            // b = 4000/2 - 10 = 1990. The camera stays within ±1990 on x and z, and between -80
            // and 1500 in height.
            const float b = RegionLayout.Size / 2f - 10f;
            position.x = Mathf.Clamp(position.x, -b, b);
            position.z = Mathf.Clamp(position.z, -b, b);
            position.y = Mathf.Clamp(position.y, -80f, 1500f);
            t.position = position;
        }

        void Update()
        {
            // Returns -1, 0 or 1, and 0 when both keys are held.
            float Axis(KeyCode plus, KeyCode minus) =>
                (Input.GetKey(plus) ? 1 : 0) - (Input.GetKey(minus) ? 1 : 0);

            if (!controls || !controls.Ready) return;
            // When testInput is set, no keys or mouse are read, so Toggle, Look and Move are left
            // to other callers.
            if (testInput) return;
            if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.G))
            {
                Toggle();
                return;
            }
            if (!God || Returning || TravelHud.Typing) return;

            // The y axis is flipped into GUI coordinates. The rect spans y 4..105, which covers
            // the boxes OnGUI draws at the top of the screen.
            Vector2 mouse = new(Input.mousePosition.x,
                                Screen.height - Input.mousePosition.y);
            bool overToolbar = new Rect(Screen.width / 2 - 330, 4, 660, 101)
                .Contains(mouse);

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Toggle();
                return;
            }

            if (Input.GetMouseButtonDown(1) && !overToolbar) looking = true;
            // Looking ends as soon as the right button is up. A drag that starts over the toolbar
            // never turns looking on.
            if (!Input.GetMouseButton(1)) ReleaseMouse();
            if (looking)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                Look(Input.GetAxisRaw("Mouse X") * 1.8f,
                     -Input.GetAxisRaw("Mouse Y") * 1.8f);
            }
            // Each scroll notch multiplies speed by 1.25, so 240 becomes 300.
            if (!overToolbar) SetSpeed(speed * Mathf.Pow(1.25f,
                                                         Input.mouseScrollDelta.y));

            // The two vertical key pairs add up to a range of -2..2, which Move's clamp limits.
            // Unscaled time keeps flight speed independent of Time.timeScale.
            Move(new Vector3(Axis(KeyCode.D, KeyCode.A),
                             Axis(KeyCode.Space, KeyCode.X) +
                             Axis(KeyCode.E, KeyCode.Q),
                             Axis(KeyCode.W, KeyCode.S)),
                 Time.unscaledDeltaTime,
                 Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        }

        /// <summary>
        /// Each button calls Toggle only in the opposite mode, so clicking the highlighted mode
        /// does nothing.
        /// </summary>
        void OnGUI()
        {
            if (!controls || !controls.Ready) return;
            float center = Screen.width / 2;
            GUI.depth = -100;
            GUI.Box(new Rect(center - 190, 35, 380, 37), "");
            GUI.enabled = !Returning;
            Color oldColor = GUI.backgroundColor;
            GUI.backgroundColor = God ? Color.white : new Color(.55f,.85f,1f);
            if (GUI.Button(new Rect(center - 184, 40, 178, 27), "PLAYER") && God)
                Toggle();
            GUI.backgroundColor = God ? new Color(.55f,.85f,1f) : Color.white;
            if (GUI.Button(new Rect(center + 6, 40, 178, 27),
                           "GOD / FREE FLIGHT · G") && !God)
                Toggle();
            GUI.backgroundColor = oldColor;
            GUI.enabled = true;

            if (God)
            {
                GUI.Box(new Rect(center - 330, 4, 660, 29),
                        Returning ? "Returning to player — loading nearby terrain"
                        : "GOD MODE · free flight · " + speed.ToString("F0") +
                          " m/s · Shift: 4× boost");
                GUI.Box(new Rect(center - 330, 77, 660, 28),
                        "WASD fly · Right-drag look · Space/E up · X/Q down · Wheel speed · G/Esc return");
            }
        }
    }
}
