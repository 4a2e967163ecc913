/*
 * Handles the end of a particle effect: the object either returns under a parent or is destroyed.
 */
using UnityEngine;

namespace Quaranix
{
    public class HS_CallBackParent: MonoBehaviour
    {
        [SerializeField] protected Transform parentObject;

        protected virtual void OnParticleSystemStopped()
        {
            if (parentObject != null)
            {
                // Zeroing local position and angles afterwards places it exactly at the parent's
                // origin.
                transform.parent = parentObject;
                transform.localPosition = Vector3.zero;
                transform.localEulerAngles = Vector3.zero;
            }
            else
            {
                Destroy(gameObject);
            }
            
        }
    }
}
