/*
 * Spawns a cosmetic projectile that moves each frame toward a point one metre above the target. On
 * arrival it plays an ice or impact burst and removes itself.
 */
using UnityEngine;

namespace MeldeMex.Net
{
    // A purely visual projectile for another player's cast: it flies to the target and bursts there.
    public sealed class VisualBolt : MonoBehaviour
    {
        Vector3 target;
        bool ice;
        float speed;

        public static void Fire(Vector3 from, Vector3 to, bool ice)
        {
            // Endpoints closer than 0.1 m are pushed one metre forward so LookRotation gets a
            // non-zero direction.
            if ((to - from).sqrMagnitude < 0.01f)
                to = from + Vector3.forward;

            GameObject go = new GameObject(ice ? "Remote ice orb" : "Remote bolt");
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(to - from));
            if (ice)
                ArenaVfxLibrary.AttachIce(go.transform);
            else
                ArenaVfxLibrary.AttachPlayerBolt(go.transform);
            VisualBolt bolt = go.AddComponent<VisualBolt>();
            bolt.target = to + Vector3.up;
            bolt.ice = ice;
            bolt.speed = ice ? 6f : 22f;
            // The bolt is removed after 8 s even if it never arrives; an ice orb at 6 m/s covers
            // only 48 m in that time and vanishes with no burst.
            Destroy(go, 8f);
        }

        void Update()
        {
            transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            if ((transform.position - target).sqrMagnitude < 0.09f)
            {
                if (ice)
                    ArenaVfxLibrary.IceBlast(target);
                else
                    ArenaVfxLibrary.PlayerImpact(target);
                Destroy(gameObject);
            }
        }
    }
}
