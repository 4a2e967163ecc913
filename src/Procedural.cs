using UnityEngine;

namespace MeldeMex
{
    /// <summary>Rotates the object about a world-space axis at a constant speed.</summary>
    public sealed class SpinAround : MonoBehaviour
    {
        public Vector3 axis = Vector3.forward;
        public float degreesPerSecond = 15f;

        /// <summary>
        /// Space.World keeps the axis fixed in world space while the object itself turns.
        /// </summary>
        void Update() => transform.Rotate(axis, degreesPerSecond * Time.deltaTime, Space.World);
    }

    public sealed class ArenaObstacle : MonoBehaviour {}
}
