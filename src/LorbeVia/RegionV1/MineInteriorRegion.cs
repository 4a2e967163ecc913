/*
 * Keeps a static set of every enabled mine shell and answers whether a point is inside one: within
 * its bounds, above a walkable floor and below a ceiling of the same mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    /// <summary>Interior/floor collider for a mine entrance.
    /// Water is ignored only while travel is inside this mesh.</summary>
    public sealed class MineInteriorRegion : MonoBehaviour
    {
        static readonly HashSet<MineInteriorRegion> regions = new HashSet<MineInteriorRegion>();
        public MeshCollider shell;
        void OnEnable() { regions.Add(this); }
        void OnDisable() { regions.Remove(this); }
        public bool Contains(Vector3 p)
        {
            if (!shell || !shell.enabled || !shell.bounds.Contains(p)) return false;
            // Both rays test only this collider: the floor normal must point mostly up (y above
            // 0.35, slopes up to about 69 degrees), and a hit overhead within 60 units shows the
            // point is enclosed.
            return shell.Raycast(new Ray(p, Vector3.down), out RaycastHit floor, 60) && floor.normal.y > 0.35f
                && shell.Raycast(new Ray(p, Vector3.up), out _, 60);
        }
        public static bool IsDry(Vector3 p)
        {
            foreach (MineInteriorRegion region in regions) if (region && region.Contains(p)) return true;
            return false;
        }
    }
}
