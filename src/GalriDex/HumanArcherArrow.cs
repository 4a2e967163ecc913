/*
 * Moves the arrow along its own forward axis at a fixed speed each frame and destroys its
 * GameObject two seconds after enabling.
 */
using UnityEngine;

namespace GalriDex
{
    public class HumanArcherArrow : MonoBehaviour
    {
        private float arrowSpeed = 30;
        private float arrowLifetime = 2;

        void OnEnable()
        {
            Destroy(gameObject, arrowLifetime);
        }

        void Update()
        {
            transform.Translate(transform.forward * arrowSpeed * Time.deltaTime, Space.World);
        }
    }
}
