/*
 * Every frame, in the editor and in play, points the MeshCollider at the MeshFilter's mesh as a
 * solid non-convex collider. The collider is enabled only while a mesh exists and any renderer on
 * the object is enabled.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia{
 [ExecuteAlways,RequireComponent(typeof(MeshFilter),typeof(MeshCollider))] public sealed class ModelBoundCollision:MonoBehaviour{
  MeshFilter visual;MeshCollider shape;Renderer artwork;
  void OnEnable(){Bind();}void OnValidate(){Bind();}void Update(){Bind();}
  void Bind(){if(!visual)visual=GetComponent<MeshFilter>();if(!shape)shape=GetComponent<MeshCollider>();if(!artwork)artwork=GetComponent<Renderer>();if(!visual||!shape)return;if(shape.sharedMesh!=visual.sharedMesh)shape.sharedMesh=visual.sharedMesh;shape.convex=false;shape.isTrigger=false;shape.enabled=visual.sharedMesh&&(!artwork||artwork.enabled);}
 }
}
