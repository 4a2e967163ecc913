/*
 * Creates and moves enemy projectiles. Fire builds a glowing sphere with a trail, colored by
 * style: 1 gives a larger purple bolt, and any other value an orange one. It also caches the first
 * ExplorerController found. A damaging bolt moves in a straight line and checks each frame's step
 * with a Linecast. It damages the explorer when the hit collider belongs to one, or when the next
 * position comes within 0.55 m of the explorer's chest. On any other hit it plays a miss effect. A
 * visual-only bolt glides to a fixed point and only plays the miss effect there. Every bolt
 * removes itself after 5 s.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>Visible enemy fireball; it damages only this client's explorer.</summary>
    public sealed class EnemyMagicBolt : MonoBehaviour
    {
        private Vector3 velocity;
        private Vector3 target;
        private bool visualOnly;
        private float damage;
        private float expires;
        /// <summary>
        /// 1 selects the purple variant. Every other value uses the orange look.
        /// </summary>
        private int style;
        private ExplorerController player;

        public static EnemyMagicBolt Fire(Vector3 origin, Vector3 destination, float damage, float speed,
            int style = 0)
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = "Enemy fireball";
            visual.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(destination - origin));
            visual.transform.localScale = Vector3.one * 0.26f;
            // Destroy only takes effect later in the frame, so the collider is also disabled to
            // remove its physics presence at once.
            visual.GetComponent<Collider>().enabled = false;
            Destroy(visual.GetComponent<Collider>());
            visual.GetComponent<Renderer>().sharedMaterial = MagicBolt.GlowMaterial;
            // The per-renderer property block tints this bolt without changing the shared
            // GlowMaterial.
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", style == 1 ? new Color(0.75f, 0.2f, 1f) : new Color(1f, 0.28f, 0.08f));
            visual.GetComponent<Renderer>().SetPropertyBlock(block);
            var trail = visual.AddComponent<TrailRenderer>();
            trail.sharedMaterial = MagicBolt.GlowMaterial;
            trail.time = 0.28f;
            trail.startWidth = 0.18f;
            trail.endWidth = 0f;
            trail.startColor = new Color(1f, 0.25f, 0.05f);
            trail.endColor = new Color(1f, 0.1f, 0f, 0f);
            if (style == 1)
            {
                visual.transform.localScale = Vector3.one * 0.42f;
                trail.startColor = new Color(0.8f, 0.3f, 1f);
                trail.endColor = new Color(0.5f, 0.1f, 1f, 0f);
                trail.startWidth = 0.34f;
            }
            ArenaVfxLibrary.AttachProjectile(visual.transform, 0.2f, style);
            var bolt = visual.AddComponent<EnemyMagicBolt>();
            bolt.velocity = (destination - origin).normalized * speed;
            bolt.damage = damage;
            bolt.style = style;
            bolt.expires = Time.time + 5f;
            // The explorer is looked up once, when the bolt is fired, and every later hit is
            // applied to that explorer.
            bolt.player = FindAnyObjectByType<ExplorerController>();
            return bolt;
        }

        public static void FireVisual(Vector3 origin, Vector3 destination, int style = 0)
        {
            // Fire still sets velocity here, and only its magnitude of 15 is used later. At 60 fps
            // that is a step of 0.25 m per frame.
            var bolt = Fire(origin, destination, 0f, 15f, style);
            bolt.visualOnly = true;
            bolt.target = destination;
        }

        private void Update()
        {
            // This branch runs before the explorer check, so visual bolts keep flying even with no
            // living explorer.
            if (visualOnly)
            {
                transform.position = Vector3.MoveTowards(transform.position, target, velocity.magnitude * Time.deltaTime);
                // The bolt counts as arrived within 0.2 m of the target (0.04 is 0.2 squared).
                if ((transform.position - target).sqrMagnitude < 0.04f || Time.time > expires)
                {
                    ArenaVfxLibrary.EnemyMiss(target, Vector3.up, style);
                    Destroy(gameObject);
                }
                return;
            }
            if (!player || !player.IsAlive || Time.time > expires)
            {
                Destroy(gameObject);
                return;
            }
            var next = transform.position + velocity * Time.deltaTime;
            // Trigger colliders are ignored. The segment covers exactly this frame's travel, so
            // fast bolts don't pass through thin walls.
            if (Physics.Linecast(transform.position, next, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<ExplorerController>())
                {
                    player.TakeDamage(damage);
                    ArenaVfxLibrary.EnemyHitPlayer(player.transform.position + Vector3.up, style);
                }
                else
                {
                    ArenaVfxLibrary.EnemyMiss(hit.point, hit.normal, style);
                }
                Destroy(gameObject);
                return;
            }
            // This catches bolts that pass close to the explorer's chest, one meter above the
            // feet, without touching a collider.
            if (Vector3.Distance(next, player.transform.position + Vector3.up) < 0.55f)
            {
                player.TakeDamage(damage);
                ArenaVfxLibrary.EnemyHitPlayer(next, style);
                Destroy(gameObject);
                return;
            }
            transform.position = next;
        }
    }
}
