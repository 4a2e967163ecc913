/*
 * Creates and flies a homing projectile: Fire builds a small sphere with a trail and attaches a
 * MagicBolt, and Update then steps it toward the target's aim point each frame. Each step is swept
 * with a linecast, so a wall or another mob ends the flight, and reaching the target goes through
 * Impact for damage, sound and effects.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>A glowing arcane bolt that homes on its target mob and
    /// damages it on impact.</summary>
    public sealed class MagicBolt : MonoBehaviour
    {
        static Material glow;

        public static Material GlowMaterial
        {
            get
            {
                // Built on first use and shared by every bolt and trail; Unity's null check also
                // rebuilds it if the material was destroyed.
                if (!glow) glow = new(Shader.Find("Universal Render Pipeline/Unlit"));
                return glow;
            }
        }

        ExplorationMob target;
        float damage;
        float expires;

        public static void Fire(Vector3 origin, ExplorationMob target, float damage)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Arcane bolt";
            go.transform.position = origin;
            go.transform.localScale = Vector3.one * 0.23f;
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to drop out of physics queries at once.
            go.GetComponent<Collider>().enabled = false;
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().sharedMaterial = GlowMaterial;
            var tint = new MaterialPropertyBlock();
            tint.SetColor("_BaseColor", new Color(0.2f, 0.8f, 1f));
            go.GetComponent<Renderer>().SetPropertyBlock(tint);
            var trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = GlowMaterial;
            trail.time = 0.22f;
            trail.startWidth = 0.2f;
            trail.endWidth = 0f;
            trail.startColor = new Color(0.3f, 0.8f, 1f);
            trail.endColor = new Color(0.3f, 0.8f, 1f, 0f);
            ArenaVfxLibrary.AttachPlayerBolt(go.transform);
            var bolt = go.AddComponent<MagicBolt>();
            bolt.target = target;
            bolt.damage = damage;
            bolt.expires = Time.time + 3f;
        }

        void Update()
        {
            // The bolt vanishes without effects if the target is destroyed or dead, or three
            // seconds after firing.
            if (!target || !target.IsAlive || Time.time > expires) { Destroy(gameObject); return; }
            Vector3 aim = target.AimPoint;
            // At 22 units per second, a 60 fps frame moves about 0.37 units, and MoveTowards never
            // steps past the aim point.
            Vector3 next = Vector3.MoveTowards(transform.position, aim, 22f * Time.deltaTime);
            if (Physics.Linecast(transform.position, next, out RaycastHit wall, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // Searches the parents, so a hit on any child collider of a mob counts as that
                // mob.
                var hitMob = wall.collider.GetComponentInParent<ExplorationMob>();
                if (hitMob == target) Impact();
                // Anything solid in the way stops the bolt; hitting another mob
                // does too, instead of passing through to the target.
                else Destroy(gameObject);
                return;
            }
            Vector3 dir = next - transform.position;
            // Skips turning on a near-zero step, where LookRotation would get no usable direction.
            if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir);
            transform.position = next;
            // Closing within 0.25 units counts as a hit even when the linecast found no collider.
            if (Vector3.Distance(next, aim) < 0.25f) Impact();
        }

        void Impact()
        {
            Vector3 hit = target.AimPoint;
            target.TakeDamage(damage);
            ArenaAudio.Play(ArenaSound.Impact);
            ArenaVfxLibrary.PlayerImpact(hit);
            ImpactFx.Spawn(hit, new Color(0.25f, 0.85f, 1f), 0.45f, 0.2f);
            Destroy(gameObject);
        }
    }
}
