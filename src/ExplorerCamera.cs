/*
 * Moves an orbiting third-person camera around a target: it reads mouse, arrow and scroll input,
 * then places the camera with smoothing, obstacle pull-in and shake. LateUpdate turns input into
 * pitch, yaw and distance according to the global control mode, sometimes easing yaw behind the
 * hero or toward its targeted mob. UpdateCamera then derives the focus point and final pose from
 * those values. Cursor capture is switched on while dragging to orbit and released on button
 * release, Escape, focus loss or disable. The static shake value and Orbited flag are shared
 * across all instances.
 */
using UnityEngine;

namespace MeldeMex
{
public sealed class ExplorerCamera : MonoBehaviour
{
    public Transform target;
    public float pitch = 58f, yaw, distance = 18f, minDistance;
    public LayerMask obstructionMask = 1;

    /// <summary>
    /// Set when the current left press has become a drag. It resets on every new left press,
    /// letting other code tell a plain click from an orbit.
    /// </summary>
    public static bool Orbited { get; private set; }

    /// <summary>
    /// Below 0.8 m the camera sits on the focus point, and layer 2 is hidden from it.
    /// </summary>
    public bool FirstPerson => distance < 0.8f;

    public void SetCapture(bool capture)
    {
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }

    void Start()
    {
        view = GetComponent<Camera>();
        focus = target.position + Vector3.up * 0.75f;
        lastTarget = target.position;
        SetCapture(false);
        // A delta of 1 s makes the focus smoothing factor 1 − e^-10, so the first frame
        // effectively snaps into place.
        UpdateCamera(1f);
    }

    void OnDisable() { SetCapture(false); }
    void OnApplicationFocus(bool focused) { if (!focused) SetCapture(false); }

    /// <summary>Impact shake, in metres of camera wobble; decays on its own.</summary>
    static float shake;
    /// <summary>
    /// Takes the stronger of the current and new shake rather than adding them.
    /// </summary>
    public static void Shake(float strength) { shake = Mathf.Max(shake, strength); }

    void LateUpdate()
    {
        if (!target) return;
        bool typing = ArenaHud.Typing;

        ControlMode style = ControlStyle.Mode;

        // Click-drag-hold orbits only after real movement. Priston ties the
        // camera to the hero, so it has no click orbit: a click is just a click.
        if (Input.GetMouseButtonDown(0))
        {
            Orbited = false;
            pressPosition = Input.mousePosition;
            // A press that starts over the HUD can never become an orbit.
            pressValid = !ArenaHud.PointerOverHud();
        }
        // The drag turns into an orbit once the pointer travels 6 px on either axis.
        if (style != ControlMode.Priston && Input.GetMouseButton(0) && pressValid && !Orbited
            && (Input.mousePosition - pressPosition).sqrMagnitude > 36f)
            Orbited = true;


        if (Input.GetMouseButtonDown(1) && !ArenaHud.PointerOverHud()) SetCapture(true);
        bool right = Input.GetMouseButton(1) && Cursor.lockState == CursorLockMode.Locked;
        bool left = Input.GetMouseButton(0) && Orbited;

        if (left && Cursor.lockState != CursorLockMode.Locked) SetCapture(true);
        // Releases the cursor as soon as neither an orbit drag nor the right button is held.
        if ((!Input.GetMouseButton(0) || !Orbited) && !Input.GetMouseButton(1) && Cursor.lockState == CursorLockMode.Locked) SetCapture(false);
        if (Input.GetKeyDown(KeyCode.Escape)) SetCapture(false);

        if (!typing && (right || left))
        {
            yaw += Input.GetAxisRaw("Mouse X") * 1.8f;
            pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * 1.3f, -70f, 85f);
        }

        // Classic camera control: the arrow keys orbit it.
        if (style == ControlMode.Priston && !typing)
        {
            yaw += ((Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0)) * 100f * Time.deltaTime;
            // Arrow-key pitch is limited to 20–85°, narrower than the mouse range of -70–85°.
            pitch = Mathf.Clamp(pitch + ((Input.GetKey(KeyCode.DownArrow) ? 1 : 0) - (Input.GetKey(KeyCode.UpArrow) ? 1 : 0)) * 50f * Time.deltaTime, 20f, 85f);
        }

        // Horizontal target speed in m/s, with a floor on the delta to avoid dividing by zero.
        float movement = Vector3.ProjectOnPlane(target.position - lastTarget, Vector3.up).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
        lastTarget = target.position;

        // Zelda style: the camera swings in behind the fight, between the hero
        // and the mob it has targeted.
        if (!hero) hero = target.GetComponent<ExplorerController>();
        ExplorationMob locked = style == ControlMode.Zelda && hero ? hero.Target : null;
        if (!(right || left))
        {
            if (locked)
            {
                Vector3 toMob = Vector3.ProjectOnPlane(locked.transform.position - target.position, Vector3.up);
                // Eases yaw toward the locked mob once it is more than 0.5 m away horizontally.
                if (toMob.sqrMagnitude > 0.25f) yaw = Mathf.LerpAngle(yaw, Quaternion.LookRotation(toMob).eulerAngles.y, 1f - Mathf.Exp(-6 * Time.deltaTime));
            }
            else if (style == ControlMode.MapleStory && movement > 0.6f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-followRate * Time.deltaTime));
            else if (style == ControlMode.Zelda && movement > 0.6f
                     && Mathf.Abs(Mathf.DeltaAngle(yaw, target.eulerAngles.y)) < 100f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-0.9f * Time.deltaTime));
        }

        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f && !ArenaHud.PointerOverHud())
            distance = Mathf.Clamp(distance - scroll * (.5f + distance * .12f), minDistance, maxDistance);

        UpdateCamera(Time.deltaTime);
    }

    public float maxDistance = 28f;
    public float followRate = 2.6f;

    public void UpdateCamera(float deltaTime)
    {
        // Focus height runs from 1.55 m at zero distance to 0.75 m at 4 m and beyond. At 2 m it is
        // 1.15 m.
        float chestHeight = Mathf.Lerp(1.55f, 0.75f, Mathf.InverseLerp(0f, 4f, distance));
        focus = Vector3.Lerp(focus, target.position + Vector3.up * chestHeight, 1f - Mathf.Exp(-10f * deltaTime));
        if (view) view.cullingMask = FirstPerson ? ~(1 << 2) : ~0;
        Quaternion direction = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 axis = direction * Vector3.back;
        float travel = distance;
        // A 0.22 m sphere cast from the focus pulls the camera in to 0.12 m short of any blocker,
        // but never closer than 0.15 m.
        if (distance > 0.05f && Physics.SphereCast(focus, 0.22f, axis, out RaycastHit hit,
            distance, obstructionMask, QueryTriggerInteraction.Ignore))
            travel = Mathf.Max(0.15f, hit.distance - 0.12f);
        Vector3 wobble = shake > 0.001f ? Random.insideUnitSphere * shake : Vector3.zero;
        // Shake fades by 1.6 m per second, so a 0.28 shake dies out in about 0.18 s.
        shake = Mathf.MoveTowards(shake, 0f, deltaTime * 1.6f);
        transform.SetPositionAndRotation(focus + axis * (FirstPerson ? 0f : travel) + wobble, direction);
    }

    private Vector3 focus;
    private Camera view;
    private Vector3 pressPosition;
    private Vector3 lastTarget;
    private bool pressValid;
    private ExplorerController hero;
}
}
