using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.ExpansionV2
{
    /// <summary>Draws already-prepared world-space instance matrices without
    /// re-running foliage placement. World matrices are rebuilt only when the
    /// cover's transform moves or a batch's matrix count changes.</summary>
    [DefaultExecutionOrder(16000)]
    public sealed class ExpansionGroundCache : MonoBehaviour
    {
        sealed class Entry
        {
            public WestfallGroundCover cover;
            public Matrix4x4 previous;
            public bool cached;
        }
        readonly List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Only covers present at Start are taken over; any created later keep drawing themselves.
        /// </summary>
        void Start()
        {
            foreach (var c in FindObjectsByType<WestfallGroundCover>(FindObjectsSortMode.None))
            {
                entries.Add(new Entry { cover = c });
                c.enabled = false;   // ExpansionGroundCache is now the sole drawer
            }
        }

        void LateUpdate()
        {
            foreach (var e in entries)
            {
                var c = e.cover;
                if (!c || !c.visible || !c.gameObject.activeInHierarchy) continue;
                var m = c.transform.localToWorldMatrix;
                // The first drawn frame always builds the world matrices.
                bool changed = !e.cached || m != e.previous;
                foreach (var b in c.batches)
                {
                    if (!b.mesh || !b.material || b.matrices == null || b.matrices.Length == 0) continue;
                    bool resized = b.world == null || b.world.Length != b.matrices.Length;
                    if (resized)
                        b.world = new Matrix4x4[b.matrices.Length];
                    // The cover transform is applied after each instance's own matrix, so instance
                    // matrices are relative to the cover.
                    if (changed || resized) for (int i = 0; i < b.matrices.Length; i++) b.world[i] = m * b.matrices[i];
                    // DrawMeshInstanced renders for the current frame only, so it must be issued
                    // every LateUpdate even when nothing changed.
                    Graphics.DrawMeshInstanced(b.mesh, b.submesh, b.material, b.world, b.world.Length,
                        null, ShadowCastingMode.Off, true, c.gameObject.layer, null, LightProbeUsage.Off);
                }
                // This is stored after all batches, so every batch of a cover sees the same
                // changed flag.
                e.previous = m; e.cached = true;
            }
        }

        void OnDestroy()
        {
            foreach (var e in entries) if (e.cover) e.cover.enabled = true;
        }
    }

    /// <summary>Dry mine-interior regions. Registered while enabled; membership
    /// is a shell-bounds test plus a downward/upward hit on the shell's own
    /// collider (never scene-wide physics, so no bleed past the walls).
    /// </summary>
    public sealed class MineInteriorRegion : MonoBehaviour
    {
        /// <summary>
        /// The set is shared by all regions; membership follows the enabled state.
        /// </summary>
        static readonly HashSet<MineInteriorRegion> regions = new HashSet<MineInteriorRegion>();
        /// <summary>The owning chamber's collider; the region spans the
        /// chamber's whole collider bounds.</summary>
        public MeshCollider shell;

        void OnEnable() { regions.Add(this); }
        void OnDisable() { regions.Remove(this); }

        public bool Contains(Vector3 p)
        {
            if (!shell || !shell.enabled || !shell.bounds.Contains(p)) return false;
            var down = new Ray(p, Vector3.down);
            var up = new Ray(p, Vector3.up);
            // MeshCollider.Raycast tests only this shell. It needs a floor below that faces mostly
            // upward (normal.y above 0.35) and any shell surface above, both within 60 units.
            return shell.Raycast(down, out var hit, 60f) && hit.normal.y > .35f
                && shell.Raycast(up, out _, 60f);
        }

        public static bool IsDry(Vector3 p)
        {
            foreach (var r in regions) if (r && r.Contains(p)) return true;
            return false;
        }
    }
}
