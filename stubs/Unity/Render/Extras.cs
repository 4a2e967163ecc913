// Stand-in for UnityEngine.VFX and Unity.Cinemachine (Unity packages): what src names and calls.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.VFX
{
    // src only imports this namespace; the visual effect graph component is not used.
    internal static class VfxNamespace
    {
    }
}

namespace Unity.Cinemachine
{
    // An impulse is a one-off camera shake signal; the raised impulses are kept so listeners (none here) could read them.
    public partial class CinemachineImpulseSource : MonoBehaviour
    {
        internal static readonly List<(Vector3 position, Vector3 velocity, float time)> Raised = new List<(Vector3, Vector3, float)>();
        public Vector3 DefaultVelocity = Vector3.down;

        public void GenerateImpulse() => GenerateImpulseWithVelocity(DefaultVelocity);

        public void GenerateImpulseWithVelocity(Vector3 velocity)
        {
            Raised.Add((transform.position, velocity, Time.time));
            // Old impulses have long faded; only the recent ones are kept.
            if (Raised.Count > 64) Raised.RemoveAt(0);
        }
    }
}
