using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Fixed-angle follow camera. Attach to the camera and assign a target; it
    /// smoothly moves to the target plus `offset` and looks at the target.
    /// `offset` is the camera-to-target translation (height / distance).
    /// </summary>
    public class OrbitCamera : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset = new Vector3(0f, 11f, -9f);   // height + distance behind/above
        public float followSpeed = 7f;         // re-centre speed

        void LateUpdate()
        {
            if (!target) return;
            Vector3 wanted = target.position + offset;
            // This depends on frame rate. Below 7 fps the factor exceeds 1, Lerp clamps it, and
            // the camera snaps straight to place.
            transform.position = Vector3.Lerp(transform.position, wanted, Time.deltaTime * followSpeed);
            // Aims 0.7 above the target's pivot, not at its feet.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation((target.position + Vector3.up * 0.7f) - transform.position),
                Time.deltaTime * followSpeed);
        }
    }
}
