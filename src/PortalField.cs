/*
 * Runs a timed trap zone: Create places the field and at once traps every living mob inside its
 * radius, and Update then pulses every 0.7 seconds, trapping newcomers and damaging each mob
 * inside once per pulse until the field destroys itself at its end time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// A lingering arcane field that traps living mobs inside its radius and
    /// damages them on each pulse until it expires.
    /// </summary>
    public sealed class PortalField : MonoBehaviour
    {
        float damage, radius, expires, nextPulse;

        public static PortalField Create(Vector3 position, float damage, float radius, float duration)
        {
            var go = new GameObject("Arcane portal field")
            {
                transform = { position = position + Vector3.up * 0.08f }
            };
            ArenaVfxLibrary.AttachPortal(go.transform);
            var portal = go.AddComponent<PortalField>();
            portal.damage = damage;
            portal.radius = radius;
            portal.expires = Time.time + duration;
            // The first pulse comes 0.35 s in; a 3 s field pulses at 0.35, 1.05, 1.75 and 2.45 s.
            portal.nextPulse = Time.time + 0.35f;
            portal.Hold();
            return portal;
        }

        void Hold()
        {
            foreach (var c in Physics.OverlapSphere(transform.position, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var mob = c.GetComponentInParent<ExplorationMob>();
                // Each trap is given the field's own end time rather than a duration.
                if (mob && mob.IsAlive) mob.Trap(expires);
            }
        }

        void Update()
        {
            if (Time.time >= expires) { Destroy(gameObject); return; }
            if (Time.time < nextPulse) return;
            nextPulse = Time.time + 0.7f;
            Hold();
            // The set keeps a mob with several colliders from taking damage more than once per
            // pulse.
            var hit = new HashSet<ExplorationMob>();
            foreach (var c in Physics.OverlapSphere(transform.position, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var mob = c.GetComponentInParent<ExplorationMob>();
                if (mob && mob.IsAlive && hit.Add(mob)) mob.TakeDamage(damage);
            }
            // Spark burst at the field's centre.
            ImpactFx.Spawn(transform.position + Vector3.up * 0.12f, new Color(0.35f, 0.45f, 1f),
                radius * 0.16f, 0.28f);
        }

        /// <summary>
        /// Editor outline of the radius, drawn while the object is selected.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.5f, 1f, 0.35f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
