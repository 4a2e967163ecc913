using System;
using UnityEngine;
using UnityEngine.Events;

namespace Quaranix
{
    /// <summary>
    /// Raised by a laser once per hit target per emitting frame with the target and that frame's
    /// damage; serializable so it can be wired in the inspector.
    /// </summary>
    [Serializable]
    public class HS_LaserHitEvent : UnityEvent<GameObject, float>
    {
    }
}
