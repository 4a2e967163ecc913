using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateLor.CinematicExplosionsFree
{
    public class CustomImpulse : MonoBehaviour
    {
        CinemachineImpulseSource source;
        // Start is called before the first frame update
        void Start()
        {

        } // void
  
        /// <summary>
        /// Fires on every enable, not just once, so re-enabling the object shakes the camera again.
        /// A CinemachineImpulseSource is expected on the same object.
        /// </summary>
        void OnEnable()
        {
            if (!source) source = GetComponent<CinemachineImpulseSource>();
            source.GenerateImpulse();
        } // void

        // Update is called once per frame
        void Update()
        {

        } // void
    } // class
} // namespace
