/*
 * After the foliage world is ready, collects every ground-cover batch on layer 29 whose material
 * appears in original, along with that material's index. Using the index, SetExtended can swap in
 * the matching extended material, starting with extended on. OnDestroy puts the originals back.
 */
using System.Collections;using System.Collections.Generic;using UnityEngine;
namespace MeldeMex.LorbeVia{
 public sealed class SaltrockGrassVisibility:MonoBehaviour{
  readonly List<(WestfallGroundCover.Batch batch,int index)> targets=new List<(WestfallGroundCover.Batch batch,int index)>();
  public Material[] original;public Material[] extended;public WestfallFoliageWorld world;public bool Ready{get;private set;}public bool Extended{get;private set;}public int AffectedBatches=>targets.Count;public int AffectedInstances{get;private set;}
  /// <summary>
  /// If world is missing, startup ends without setting Ready. extended is indexed with the same
  /// positions as original.
  /// </summary>
  IEnumerator Start(){while(world&&!world.Ready)yield return null;if(!world)yield break;foreach(var cover in FindObjectsByType<WestfallGroundCover>(FindObjectsSortMode.None))if(cover.gameObject.layer==29)foreach(var batch in cover.batches){int index=System.Array.IndexOf(original,batch.material);if(index>=0){targets.Add((batch,index));AffectedInstances+=batch.matrices.Length;}}SetExtended(true);Ready=true;}
  public void SetExtended(bool value){foreach(var target in targets)target.batch.material=value?extended[target.index]:original[target.index];Extended=value;}
  /// <summary>
  /// Batches are owned by their ground-cover components, so the original materials are written back
  /// when this component goes away.
  /// </summary>
  void OnDestroy(){foreach(var target in targets)target.batch.material=original[target.index];}
 }
}
