using UnityEngine;

namespace MeldeMex
{
    /// <summary>Slow, eased camera drift behind the login panel: a shallow sway
    /// combined with an ease-in-out push forward and back.</summary>
    public sealed class LoginCameraDrift : MonoBehaviour
    {
        public Vector3 focus=new(0f,18f,104f);
        private Vector3 start;
        private float born;

        private void Start(){start=transform.position;born=Time.time;}

        private void LateUpdate()
        {
            float t=Time.time-born;
            float ease=0.5f-0.5f*Mathf.Cos(t*0.035f);           // 0→1→0 over ~3 min
            // The position is rebuilt from start every frame, so no error builds up. The push
            // peaks at 14 units forward.
            Vector3 target=start+new Vector3(Mathf.Sin(t*0.05f)*9f,Mathf.Sin(t*0.07f)*0.6f+ease*1.5f,ease*14f);
            transform.position=target;
            // The camera aims 8 units below the focus point.
            Vector3 look=focus-transform.position;look.y-=8f;
            // Rotation eases toward the target instead of snapping, so the first frames turn from
            // the scene's starting rotation.
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(look),
                1f-Mathf.Exp(-2f*Time.deltaTime));
        }
    }
}
