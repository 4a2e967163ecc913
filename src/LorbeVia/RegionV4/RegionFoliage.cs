/*
 * Draws this region's foliage with GPU instancing every frame, as one instanced call per batch of
 * the same mesh, material and submesh. It draws only for the travel camera, or for the main camera
 * when there is none. Nothing is drawn once that camera is more than 340 units from the foliage
 * bounds.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV4
{
    public sealed class RegionFoliage : MonoBehaviour
    {
        [System.Serializable]
        public class Batch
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
            // The camera is looked up lazily and searched for again each frame until one is found.
            if (!view)
            {
                var controls = FindAnyObjectByType<TravelControls>();
                view = controls && controls.cameraControl ? controls.cameraControl.GetComponent<Camera>() : Camera.main;
            }
            if (batches == null || !view)
            {
                return;
            }
            // 115600 is 340 squared, so this compares squared distances without taking a square
            // root.
            if (bounds.SqrDistance(view.transform.position) > 115600f)
            {
                return;
            }
            for (int i = 0; i < batches.Length; i++)
            {
                var batch = batches[i];
                if (batch.mesh && batch.material && batch.matrices.Length > 0)
                {
                    // The foliage casts no shadows but receives them, draws on layer 29 without
                    // light probes, and is submitted to this one camera only.
                    Graphics.DrawMeshInstanced(batch.mesh, batch.submesh, batch.material,
                        batch.matrices, batch.matrices.Length, null, ShadowCastingMode.Off,
                        true, 29, view, LightProbeUsage.Off);
                }
            }
        }
    }
}
