// Stand-in for UnityEngine.Rigidbody and the fixed-step simulation (Unity engine): integration, pushes out of static colliders, trigger messages, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public Vector3 inertiaTensor = Vector3.one;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        // Forces gathered since the last step, as velocity changes per second and instant changes.
        [NonSerialized] private Vector3 m_Accel, m_DeltaV, m_AngAccel, m_DeltaW;
        [NonSerialized] private bool m_HasMove;
        [NonSerialized] private Vector3 m_MoveTo;

        public Rigidbody()
        {
            s_All.Add(this);
            PhysicsWorld.Hook();
        }

        // The body's pose is its transform's; setting it teleports.
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Carried out at the next fixed step, as Unity moves a body during the simulation.
        public void MovePosition(Vector3 position)
        {
            m_HasMove = true;
            m_MoveTo = position;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: m_Accel += force / m; break;
                case ForceMode.Acceleration: m_Accel += force; break;
                case ForceMode.Impulse: m_DeltaV += force / m; break;
                case ForceMode.VelocityChange: m_DeltaV += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque turns into spin through the inertia along each axis (taken in world axes).
            Vector3 inv = new Vector3(Inv(inertiaTensor.x), Inv(inertiaTensor.y), Inv(inertiaTensor.z));
            switch (mode)
            {
                case ForceMode.Force: m_AngAccel += Vector3.Scale(torque, inv); break;
                case ForceMode.Acceleration: m_AngAccel += torque; break;
                case ForceMode.Impulse: m_DeltaW += Vector3.Scale(torque, inv); break;
                case ForceMode.VelocityChange: m_DeltaW += torque; break;
            }
        }

        private static float Inv(float x) { return Math.Abs(x) > 1e-6f ? 1f / x : 0f; }

        /// <summary>
        /// Every active body that is not kinematic is integrated on every step. Bodies never fall
        /// asleep here, whereas Unity puts slow bodies to sleep until something wakes them.
        /// </summary>
        internal void Step(float dt)
        {
            Transform t = transform;
            if (m_HasMove)
            {
                m_HasMove = false;
                t.position = m_MoveTo;
            }
            if (isKinematic)
            {
                m_Accel = m_DeltaV = m_AngAccel = m_DeltaW = Vector3.zero;
                return;
            }
            Vector3 v = linearVelocity + m_DeltaV + (m_Accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= 1f / (1f + linearDamping * dt);
            Vector3 w = angularVelocity + m_DeltaW + m_AngAccel * dt;
            w *= 1f / (1f + angularDamping * dt);
            m_Accel = m_DeltaV = m_AngAccel = m_DeltaW = Vector3.zero;
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            t.position += v * dt;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-6f) t.rotation = Quaternion.AngleAxis(angle, w.normalized) * t.rotation;
            linearVelocity = v;
            angularVelocity = w;
            Collide();
        }

        // Pushes the body's solid colliders out of every other solid collider and drops the velocity into them (no bounce).
        private void Collide()
        {
            // Contacts resolved here send no messages, whereas Unity calls OnCollisionEnter,
            // OnCollisionStay and OnCollisionExit. Only the trigger pass sends messages.
            foreach (Collider mine in GetComponentsInChildren<Collider>())
            {
                if (!mine.Active || mine.isTrigger || mine.attachedRigidbody != this) continue;
                for (int pass = 0; pass < 4; pass++)
                {
                    if (!mine.AsSolidQuery(out QueryShape q)) break;
                    bool moved = false;
                    Bounds region = q.WorldBounds();
                    foreach (Collider other in Physics.Live(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (!other.WorldBounds().Intersects(region)) continue;
                        if (other.attachedRigidbody == this || !PhysicsWorld.Collides(mine, other)) continue;
                        if (!other.Penetration(q, out Vector3 n, out float depth, out _)) continue;
                        // Only this body is moved and slowed. A dynamic body on the other side
                        // keeps its pose and velocity from this contact, where Unity's solver acts
                        // on both bodies.
                        transform.position += n * depth;
                        q = q.Moved(n * depth);
                        float into = Vector3.Dot(linearVelocity, n);
                        if (into < 0f) linearVelocity -= n * into;
                        moved = true;
                    }
                    if (!moved) break;
                }
            }
        }
    }

    // The fixed step: bodies advance, then triggers are checked.
    internal static class PhysicsWorld
    {
        private static bool s_Hooked;
        private static HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            HostLoop.FixedStep += FixedStep;
        }

        // Layers either side has excluded don't touch.
        internal static bool Collides(Collider a, Collider b)
        {
            // Only the two colliders' excludeLayers are checked, unlike Unity, which also applies
            // the project's layer collision matrix.
            return (a.excludeLayers.value & (1 << b.gameObject.layer)) == 0 && (b.excludeLayers.value & (1 << a.gameObject.layer)) == 0;
        }

        private static void FixedStep()
        {
            float dt = HostLoop.FixedDeltaTime;
            List<Rigidbody> all = Rigidbody.s_All;
            all.RemoveAll(r => r.m_Destroyed);
            foreach (Rigidbody rb in all.ToArray())
            {
                if (rb.m_Destroyed || !rb.gameObject.activeInHierarchy) continue;
                rb.Step(dt);
            }
            UpdateTriggers(null, true);
        }

        // Colliders that move (those of bodies and character controllers) against triggers, or trigger movers against anything.
        // With one mover given, only its pairs are looked at (after a CharacterController.Move).
        internal static void UpdateTriggers(Collider only, bool stay)
        {
            var now = new HashSet<(Collider, Collider)>();
            var movers = new List<Collider>();
            if (only != null) movers.Add(only);
            else
            {
                foreach (Collider c in Collider.s_All)
                {
                    if (c is CharacterController && c.Active) movers.Add(c);
                }
                foreach (Rigidbody rb in Rigidbody.s_All)
                {
                    if (rb.m_Destroyed || !rb.gameObject.activeInHierarchy) continue;
                    foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                    {
                        if (c.attachedRigidbody == rb && !movers.Contains(c)) movers.Add(c);
                    }
                }
            }
            List<Collider> live = Physics.Live(Physics.AllLayers, QueryTriggerInteraction.Collide);
            foreach (Collider m in movers)
            {
                if (!m.Active || !m.AsQuery(out QueryShape q)) continue;
                Bounds region = q.WorldBounds();
                foreach (Collider other in live)
                {
                    // Only pairs with a trigger on one side count; solid against solid is not a trigger event.
                    if (other == m || (!other.isTrigger && !m.isTrigger)) continue;
                    if (!other.WorldBounds().Intersects(region) || other.Distance(q, out _, out _) > 0f) continue;
                    if (other.attachedRigidbody != null && other.attachedRigidbody == m.attachedRigidbody) continue;
                    now.Add(Key(m, other));
                }
            }
            foreach (var pair in now)
            {
                if (!s_Touching.Contains(pair)) Send(pair, "OnTriggerEnter");
                else if (stay) Send(pair, "OnTriggerStay");
            }
            foreach (var pair in new List<(Collider, Collider)>(s_Touching))
            {
                bool mine = only == null || pair.Item1 == only || pair.Item2 == only;
                if (!mine || now.Contains(pair)) continue;
                s_Touching.Remove(pair);
                // As in Unity, a side that was destroyed or switched off leaves without a message.
                if (pair.Item1.Active && pair.Item2.Active) Send(pair, "OnTriggerExit");
            }
            foreach (var pair in now) s_Touching.Add(pair);
        }

        private static (Collider, Collider) Key(Collider a, Collider b)
        {
            return a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
        }

        // Each side hears about the other, on its own object and on its body's.
        private static void Send((Collider, Collider) pair, string message)
        {
            Tell(pair.Item1, pair.Item2, message);
            Tell(pair.Item2, pair.Item1, message);
        }

        private static void Tell(Collider self, Collider other, string message)
        {
            if (self.m_Destroyed || self.m_GameObject == null || self.m_GameObject.m_Destroyed) return;
            GameObject go = self.gameObject;
            go.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go) rb.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
