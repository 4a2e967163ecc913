/*
 * Each frame, draws every complete batch with GPU instancing, multiplying its stored local
 * matrices by the object's transform into a reused world buffer. The draw casts no shadows, uses
 * no light probes and goes on the object's layer.
 */
using System;using UnityEngine;
namespace MeldeMex.LorbeVia{
 [ExecuteAlways] public sealed class WestfallGroundCover:MonoBehaviour{
  [Serializable] public class Batch{public Mesh mesh;public Material material;public int submesh;public Matrix4x4[] matrices;[NonSerialized] public Matrix4x4[] world;}
  public Batch[] batches=Array.Empty<Batch>();public int plants;public bool visible=true;
  /// <summary>
  /// The world buffer is reallocated only when the matrix count changes.
  /// </summary>
  void LateUpdate(){if(!visible)return;foreach(var b in batches)if(b.mesh&&b.material&&b.matrices!=null&&b.matrices.Length>0){if(b.world==null||b.world.Length!=b.matrices.Length)b.world=new Matrix4x4[b.matrices.Length];for(int i=0;i<b.matrices.Length;i++)b.world[i]=transform.localToWorldMatrix*b.matrices[i];Graphics.DrawMeshInstanced(b.mesh,b.submesh,b.material,b.world,b.world.Length,null,UnityEngine.Rendering.ShadowCastingMode.Off,true,gameObject.layer,null,UnityEngine.Rendering.LightProbeUsage.Off);}}
 }
}
