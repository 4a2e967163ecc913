/*
 * Draws the region's baked foliage batches with GPU instancing every LateUpdate. It finds a camera
 * lazily and skips all drawing when the region bounds lie more than 340 units from that camera.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV5
{
    public sealed class RegionFoliage : MonoBehaviour
    {
        [System.Serializable] public class Batch { public Mesh mesh; public Material material; public int submesh; public Matrix4x4[] matrices; }
        public Batch[] batches; public int plants; public Bounds bounds; Camera view;
        void LateUpdate()
        {
            if (!view)
            {
                TravelControls c=FindAnyObjectByType<TravelControls>();
                // The camera is resolved lazily: it prefers the Camera on the TravelControls
                // camera rig, falls back to Camera.main, and retries each frame until one exists.
                view=c&&c.cameraControl?c.cameraControl.GetComponent<Camera>():Camera.main;
            }
            // The squared distance is compared with 340², avoiding a square root; SqrDistance is
            // zero when the camera is inside the bounds.
            if(batches==null||!view||bounds.SqrDistance(view.transform.position)>340f*340f)return;
            foreach(Batch b in batches){
                if(!b.mesh||!b.material||b.matrices.Length==0)continue;
                // Batches are drawn on layer 29 for this camera only, cast no shadows but receive
                // them.
                Graphics.DrawMeshInstanced(b.mesh,b.submesh,b.material,b.matrices,b.matrices.Length,null,ShadowCastingMode.Off,true,29,view,LightProbeUsage.Off);
            }
        }
    }
}
