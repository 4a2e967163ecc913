/*
 * Each LateUpdate, draws every serialized batch with GPU instancing at its stored matrices, with
 * shadow casting off but shadows received.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV2 {
public sealed class RegionFoliage : MonoBehaviour {
    [System.Serializable] public class Batch { public Mesh mesh; public Material material; public int submesh; public Matrix4x4[] matrices; }
    public Batch[] batches;
    void LateUpdate() {
        if (batches == null) return;
        foreach (var b in batches) {
            // A batch missing its mesh or material, or with no matrices, is skipped.
            if (!b.mesh || !b.material || b.matrices.Length == 0) continue;
            Graphics.DrawMeshInstanced(b.mesh, b.submesh, b.material, b.matrices, b.matrices.Length, null, ShadowCastingMode.Off, true, 29);
        }
    }
}
}
