/*
 * Keeps a rigidbody floating on the ocean surface each physics step by sampling the water height
 * under four hull probes. Their average gives a target level, and a spring-damper acceleration
 * pulls the body toward it. The slope between the probes gives a surface normal, and a torque
 * tilts the hull toward it. Horizontal position and yaw come from the body itself, from the
 * followed boat, or from an elliptical patrol path, which overrides following. Running peaks of
 * heave and tilt, plus the last level, velocity and force, are kept in public fields.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1 {
    public sealed class StudyBuoyancy : MonoBehaviour {
        public StudyOcean ocean; public Rigidbody body; public TravelBoat follow;
        public bool patrol; public Vector3 patrolCenter; public float maxHeave, maxTilt;
        private float initialHeight, previousWaterLevel; private bool haveWaterLevel;
        private void OnEnable() { haveWaterLevel = false; }
        static readonly Vector3[] probes = { new Vector3(-.5f, 0, -1.65f), new Vector3(.5f, 0, -1.65f), new Vector3(-.5f, 0, 1.65f), new Vector3(.5f, 0, 1.65f) };
        public void Initialize(StudyOcean water, TravelBoat target) {
            // Creates the rigidbody at runtime, so FixedUpdate does nothing until this has run;
            // the frozen Y rotation leaves yaw to be set directly each step.
            ocean = water; follow = target; body = gameObject.AddComponent<Rigidbody>(); body.mass = 250f; body.useGravity = true; body.linearDamping = .6f; body.angularDamping = 2f;
            body.inertiaTensor = new Vector3(300,500,100); body.interpolation = RigidbodyInterpolation.Interpolate; body.constraints = RigidbodyConstraints.FreezeRotationY;
            initialHeight = transform.position.y;
        }
        private void FixedUpdate() {
            if (!ocean || !body) return;
            Vector3 p = body.position; float yaw = body.rotation.eulerAngles.y;
            if (follow) { p.x = follow.transform.position.x; p.z = follow.transform.position.z; yaw = follow.transform.eulerAngles.y; }
            if (patrol) {
                // At 0.045 rad/s one lap of the 38 by 24 ellipse takes about 140 seconds, and yaw
                // is taken from the path's derivative so the hull faces along its direction of
                // travel.
                float clock = Time.time * 0.045f;
                p.x = patrolCenter.x + Mathf.Sin(clock)*38f; p.z = patrolCenter.z + Mathf.Cos(clock)*24f;
                yaw = Mathf.Atan2(Mathf.Cos(clock)*38f,-Mathf.Sin(clock)*24f)*Mathf.Rad2Deg;
            }
            body.position = p;
            // Keeps the body's current tilt (its up axis) but replaces its heading with the chosen
            // yaw.
            body.rotation = Quaternion.FromToRotation(Vector3.up, body.rotation*Vector3.up) * Quaternion.Euler(0, yaw, 0);
            var rotation = Quaternion.Euler(0, yaw, 0); var samples = new Vector3[4]; float level=0f;
            for (int i=0;i<4;i++){ samples[i]=p+rotation*probes[i]; samples[i].y=ocean.Height(samples[i]); level += samples[i].y*.25f; }
            // These are half-differences across the probe rectangle, one spanning its width and
            // one its length; their cross product points up for a level sea.
            Vector3 sternPort=(samples[1]+samples[3]-samples[0]-samples[2])*.5f, beam=(samples[2]+samples[3]-samples[0]-samples[1])*.5f;
            // The normal is clamped to 30 degrees from vertical, so steep local slopes cannot roll
            // the hull further.
            Vector3 normal=Vector3.Cross(beam,sternPort).normalized; normal=Vector3.RotateTowards(Vector3.up,normal,30f*Mathf.Deg2Rad,0);
            // The first step after enabling has no previous level, so velocity is zero rather than
            // a jump from a stale value.
            float velocity = haveWaterLevel ? (level-previousWaterLevel)/Time.fixedDeltaTime : 0f;
            previousWaterLevel = level; haveWaterLevel = true;
            sampledLevel=level; sampledVelocity=velocity; sampledTime=Time.time;
            // 9.81 cancels gravity, so the hull rests 0.12 above the mean level; sitting 0.5 low
            // adds 0.5*40 = 20 m/s² upward.
            float verticalForce = 9.81f + (level + .12f - p.y) * 40f + (velocity - body.linearVelocity.y) * 9f;
            sampledForce = verticalForce; body.AddForce(Vector3.up * verticalForce, ForceMode.Acceleration);
            body.AddTorque(Vector3.Cross(transform.up,normal)*18f-body.angularVelocity*6f,ForceMode.Acceleration);
            maxHeave=Mathf.Max(maxHeave,Mathf.Abs(p.y-initialHeight)); maxTilt=Mathf.Max(maxTilt,Vector3.Angle(Vector3.up,transform.up));
        }
        public float sampledLevel, sampledVelocity, sampledForce, sampledTime;
    }
}
