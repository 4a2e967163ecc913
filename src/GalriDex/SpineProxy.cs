/*
 * Makes a separate spine transform follow this object's rotation, keeping the relative rotation
 * the two had when Awake ran.
 */
using UnityEngine;

namespace GalriDex
{
    public class SpineProxy : MonoBehaviour
    {
        [SerializeField] private Transform originalSpine;
        private Quaternion rotationOffset = Quaternion.identity;

        private void Awake()
        {
            if (originalSpine != null)
            {
                // The offset is taken once, so the spine's starting rotation relative to this
                // transform is preserved, not snapped to it.
                rotationOffset = Quaternion.Inverse(transform.rotation) * originalSpine.rotation;
            }
        }

        private void LateUpdate()
        {
            if (originalSpine == null) return;
            // LateUpdate runs after Update and animation, so this overrides other rotation written
            // to the spine that frame.
            originalSpine.rotation = transform.rotation * rotationOffset;
        }
    }
}
