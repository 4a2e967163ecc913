/*
 * Shows a glider model above the traveling hero and pulls the arms of each subject toward its
 * grips while gliding. Initialize loads the model and parents it under the owner's hero. Each
 * LateUpdate then eases a blend value toward the owner's gliding state and uses it to drive the
 * canopy's visibility, scale and bank. It also runs a two-bone arm solver for both sides of every
 * active subject.
 */
using Colyseus;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV7
{
    public static class EffectsCatalogLauncher
    {
        public static void Request()
        {
        }
    }

    /// <summary>
    /// Execution order 320 makes this LateUpdate run after components with lower order, so it
    /// overwrites the arm poses they leave.
    /// </summary>
    [DefaultExecutionOrder(320)]
    public sealed class GliderPose : MonoBehaviour
    {
        private TravelControls owner;
        private Transform canopy;
        private float blend;
        private float bank;
        private float lastYaw;
        private bool initialized;
        public bool Available => canopy;
        public float Blend => blend;
        public Transform Canopy => canopy;
        public Vector3 GripLeft => canopy ? canopy.TransformPoint(new Vector3(-0.32f, 0f, 0f)) : Vector3.zero;
        public Vector3 GripRight => canopy ? canopy.TransformPoint(new Vector3(0.32f, 0f, 0f)) : Vector3.zero;

        public void Initialize(TravelControls w)
        {
            owner = w;
            GameObject glider = Resources.Load<GameObject>("Glider/v01/Ironwing");
            // When the resource is missing, initialized stays false and LateUpdate does nothing.
            if (!glider) return;
            canopy = Instantiate(glider, owner.Hero).transform;
            canopy.name = "Ironwing glider";
            // Includes inactive children, so every part of the model ends up on layer 29.
            foreach (var t in canopy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
            canopy.gameObject.SetActive(false);
            lastYaw = owner.Hero.eulerAngles.y;
            initialized = true;
        }

        private void LateUpdate()
        {
            if (!initialized || !owner.Ready || !owner.enabled) return;
            // Opening takes about 0.22 s at rate 4.5; closing takes about 0.15 s at rate 6.5.
            blend = Mathf.MoveTowards(blend, owner.Gliding ? 1f : 0f, Time.deltaTime * (owner.Gliding ? 4.5f : 6.5f));
            canopy.gameObject.SetActive(blend > 0f);
            // Keeps lastYaw current while hidden, so the first visible frame does not see turning
            // that built up meanwhile.
            if (blend <= 0f) { lastYaw = owner.Hero.eulerAngles.y; return; }
            // Turn rate in degrees per second; the Max guards against a zero frame time.
            float deltaYaw = Mathf.DeltaAngle(lastYaw, owner.Hero.eulerAngles.y) / Mathf.Max(.001f, Time.deltaTime);
            lastYaw = owner.Hero.eulerAngles.y;
            // A right turn of 90°/s gives a bank target of -9; 200°/s clamps to -12. The
            // exponential factor makes the smoothing independent of frame rate.
            bank = Mathf.Lerp(bank, Mathf.Clamp(-deltaYaw * .1f, -12f, 12f), 1f - Mathf.Exp(-5f * Time.deltaTime));
            float eased = Mathf.SmoothStep(0f, 1f, blend);
            canopy.localPosition = new Vector3(0f, 2.04f, 0.13f);
            canopy.localRotation = Quaternion.Euler(-5f + Mathf.Sin(Time.time * 1.4f) * .8f, 0f, bank);
            canopy.localScale = Vector3.one * Mathf.Lerp(.07f, 1f, eased);
            foreach (var subject in owner.subjects)
            {
                if (!subject || !subject.gameObject.activeInHierarchy) continue;
                var bones = subject.GetComponentsInChildren<Transform>();
                foreach (var right in new[] { false, true })
                {
                    string side = right ? "R" : "L";
                    // Bone names depend on which rig convention the subject uses.
                    Transform Pick(string classic, string nordic) => System.Linq.Enumerable.FirstOrDefault(bones, t => t.name == (subject.classicRig ? classic : nordic));
                    var upper = Pick("bone_Arm" + side, "upper_arm." + side);
                    var lower = Pick("bone_Forearm" + side, "forearm." + side);
                    var hand = Pick("bone_Hand" + side, "hand." + side);
                    if (!upper || !lower || !hand) continue;
                    Vector3 target = right ? GripRight : GripLeft;
                    Vector3 pole = owner.Hero.TransformPoint(new Vector3(right ? .75f : -.75f, 1.6f, .5f));
                    // As eased rises from 0 to 1, the hand target slides from the hand's own
                    // position onto the grip.
                    Solve(upper, lower, hand, Vector3.Lerp(hand.position, target, eased), pole);
                }
                subject.RefreshPose();
            }
        }

        private static void Solve(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
        {
            float a = Vector3.Distance(upper.position, lower.position), b = Vector3.Distance(lower.position, hand.position);
            if (a < .001f || b < .001f) return;
            var delta = target - upper.position;
            // Keeps the target reachable by the two bones. For example, with a=0.3, b=0.25 and a
            // target 1 m away, dist becomes 0.542.
            float dist = Mathf.Clamp(delta.magnitude, Mathf.Abs(a - b) + .001f, a + b - .008f);
            var axis = delta.normalized;
            var pv = Vector3.ProjectOnPlane(pole - upper.position, axis).normalized;
            // Falls back to another bend direction when the pole lies almost on the reach axis.
            if (pv.sqrMagnitude < .1f) pv = Vector3.Cross(axis, Vector3.forward).normalized;
            // Law of cosines gives the elbow's distance along the axis; the Sqrt term gives its
            // offset toward the pole.
            float along = (a * a + dist * dist - b * b) / (2f * dist);
            var elbow = upper.position + axis * along + pv * Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            // Rotates the upper bone first, because that moves the lower bone before the lower
            // bone is aimed at the target.
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, target - lower.position) * lower.rotation;
        }

        private void OnDestroy()
        {
            if (canopy) Destroy(canopy.gameObject);
        }
    }
}
