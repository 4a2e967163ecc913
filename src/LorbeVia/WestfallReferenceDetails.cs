/*
 * Draws detail batches with GPU instancing using one shared material and submesh 0. World matrices
 * are recomputed only when the transform changes or a buffer is reallocated.
 */
using System;using System.Collections.Generic;using UnityEngine;
namespace MeldeMex.LorbeVia{
 [ExecuteAlways] public sealed class WestfallReferenceDetails:MonoBehaviour{
  [Serializable] public class Batch{public Mesh mesh;public Matrix4x4[] matrices;public int[] placementIndices;[NonSerialized] public Matrix4x4[] world;}
  public Batch[] batches=Array.Empty<Batch>();public Material material;public int plants;
  Matrix4x4 previous;bool cached;
  /// <summary>
  /// Clearing cached forces every world matrix to be rebuilt on the next LateUpdate.
  /// </summary>
  void OnEnable(){cached=false;}void OnValidate(){cached=false;}
  /// <summary>
  /// changed compares the whole localToWorld matrix, so a move, rotation or scale each trigger a
  /// rebuild. A freshly allocated buffer is filled even when nothing moved.
  /// </summary>
  void LateUpdate(){if(!material)return;var current=transform.localToWorldMatrix;bool changed=!cached||previous!=current;foreach(var b in batches){if(!b.mesh||b.matrices==null||b.matrices.Length==0)continue;bool allocate=b.world==null||b.world.Length!=b.matrices.Length;if(allocate)b.world=new Matrix4x4[b.matrices.Length];if(changed||allocate)for(int i=0;i<b.matrices.Length;i++)b.world[i]=current*b.matrices[i];Graphics.DrawMeshInstanced(b.mesh,0,material,b.world,b.world.Length,null,UnityEngine.Rendering.ShadowCastingMode.Off,true,gameObject.layer,null,UnityEngine.Rendering.LightProbeUsage.Off);}previous=current;cached=true;}
 }
}
