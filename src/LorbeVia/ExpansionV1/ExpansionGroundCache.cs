using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    /// <summary>
    /// Runtime-only cache that draws the Westfall ground cover itself. World-space instance matrices
    /// are recomputed only when the cover's placement or a batch's instance count changes; otherwise
    /// the cached matrices are drawn as they are. Shadow casting and light probes stay off.
    /// </summary>
    [DefaultExecutionOrder(16000)]
    public sealed class ExpansionGroundCache : MonoBehaviour
    {
        /// <summary>
        /// This holds the placement each cover was last drawn with, so matrices are rebuilt only
        /// when the placement moves.
        /// </summary>
        private sealed class Entry
        {
            public WestfallGroundCover cover;
            public Matrix4x4 previous;
            public bool cached;
        }

        private readonly List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Covers are collected once here; a cover created later is not drawn. Disabling them stops
        /// each from also drawing itself, and OnDestroy turns them back on.
        /// </summary>
        private void Start()
        {
            // The original covers are disabled; only the cached layer draws them.
            foreach (WestfallGroundCover cover in FindObjectsByType<WestfallGroundCover>(FindObjectsSortMode.None))
            {
                entries.Add(new Entry { cover = cover });
                cover.enabled = false;
            }
        }

        private void LateUpdate()
        {
            foreach (Entry entry in entries)
            {
                WestfallGroundCover cover = entry.cover;
                if (!cover || !cover.visible || !cover.gameObject.activeInHierarchy) continue;
                Matrix4x4 placement = cover.transform.localToWorldMatrix;
                // The first frame for an entry, or any change to the cover's transform, rebuilds
                // every batch of that cover.
                bool refresh = !entry.cached || placement != entry.previous;
                foreach (WestfallGroundCover.Batch batch in cover.batches)
                {
                    if (!batch.mesh || !batch.material || batch.matrices == null || batch.matrices.Length == 0) continue;
                    // The world array is reallocated whenever the local instance count changes,
                    // and that also forces a rebuild.
                    bool changedCount = batch.world == null || batch.world.Length != batch.matrices.Length;
                    if (changedCount) batch.world = new Matrix4x4[batch.matrices.Length];
                    if (refresh || changedCount)
                    {
                        for (int i = 0; i < batch.matrices.Length; i++)
                            batch.world[i] = placement * batch.matrices[i];
                    }
                    // Unity draws at most 1023 instances in one DrawMeshInstanced call, so each
                    // batch must stay within that count.
                    Graphics.DrawMeshInstanced(batch.mesh, batch.submesh, batch.material, batch.world,
                        batch.world.Length, null, UnityEngine.Rendering.ShadowCastingMode.Off,
                        true, cover.gameObject.layer, null, UnityEngine.Rendering.LightProbeUsage.Off);
                }
                // The placement is stored only after every batch has been rebuilt with it.
                entry.previous = placement;
                entry.cached = true;
            }
        }

        private void OnDestroy()
        {
            foreach (Entry entry in entries)
                if (entry.cover) entry.cover.enabled = true;
        }
    }
}
