/*
 * Draws baked foliage batches with GPU instancing for one camera on every frame. The draw is
 * skipped while that camera is more than 340 units from the stored bounds. The camera is looked up
 * lazily on the first frame and again whenever it has gone missing.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV3
{
    public sealed class RegionFoliage : MonoBehaviour
    {
        /// <summary>
        /// One instanced draw: every matrix in the array places one copy of the mesh's given
        /// submesh with this material.
        /// </summary>
        [System.Serializable] public class Batch
        {
            public Mesh mesh;
            public Material material;
            public int submesh;
            public Matrix4x4[] matrices;
        }

        public Batch[] batches;
        public int plants;
        public Bounds bounds;
        Camera view;

        void LateUpdate()
        {
            // If a TravelControls is found but its cameraControl has no Camera, view stays null
            // and the lookup is retried on the next frame.
            if (!view)
            {
                var level = FindAnyObjectByType<TravelControls>();
                view = level && level.cameraControl
                    ? level.cameraControl.GetComponent<Camera>()
                    : Camera.main;
            }

            // SqrDistance is zero when the camera is inside the bounds. Comparing squared values
            // means 340 units is the cull radius.
            if (batches == null || !view ||
                bounds.SqrDistance(view.transform.position) > 340f * 340f) return;

            foreach (var batch in batches)
            {
                if (!batch.mesh || !batch.material ||
                    batch.matrices.Length == 0) continue;

                // The layer argument is 29. Shadow casting is off, but the instances still receive
                // shadows.
                Graphics.DrawMeshInstanced(
                    batch.mesh, batch.submesh, batch.material,
                    batch.matrices, batch.matrices.Length,
                    null, ShadowCastingMode.Off, true, 29, view,
                    LightProbeUsage.Off);
            }
        }
    }
}
