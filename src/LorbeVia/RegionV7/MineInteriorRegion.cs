/*
 * Keeps enabled mine interiors in a shared static set and reports whether a point lies inside any
 * of them by raycasting against each one's mesh shell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class MineInteriorRegion : MonoBehaviour
    {
        public MeshCollider shell;
        static readonly HashSet<MineInteriorRegion> regions = new HashSet<MineInteriorRegion>();

        void OnEnable() => regions.Add(this);
        void OnDisable() => regions.Remove(this);

        public bool Contains(Vector3 p)
        {
            if (!shell || !shell.enabled || !shell.bounds.Contains(p)) return false;
            // Inside means a floor-like face (normal y above 0.35) within 60 units below and any
            // shell face within 60 units above.
            return shell.Raycast(new Ray(p, Vector3.down), out RaycastHit floor, 60) &&
                   floor.normal.y > 0.35f &&
                   shell.Raycast(new Ray(p, Vector3.up), out _, 60);
        }

        public static bool IsDry(Vector3 p)
        {
            foreach (var r in regions) if (r && r.Contains(p)) return true;
            return false;
        }
    }
}
