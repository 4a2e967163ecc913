/*
 * Keeps a static registry of enabled MineInteriorRegion components and tests whether a point lies
 * inside any registered region's mesh shell.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV5
{
 public sealed class MineInteriorRegion:MonoBehaviour
 {
  public MeshCollider shell;static readonly HashSet<MineInteriorRegion> regions=new();
  void OnEnable()=>regions.Add(this);void OnDisable()=>regions.Remove(this);
  /// <summary>
  /// A point counts as inside only if it is within the shell's bounds and two casts within 60 units
  /// hit this collider: one downward onto an upward-facing surface (normal y above 0.35) and one
  /// upward.
  /// </summary>
  public bool Contains(Vector3 p){if(!shell||!shell.enabled||!shell.bounds.Contains(p))return false;return shell.Raycast(new(p,Vector3.down),out var up,60)&&up.normal.y>.35f&&shell.Raycast(new(p,Vector3.up),out _,60);}
  public static bool IsDry(Vector3 p){foreach(var region in regions)if(region&&region.Contains(p))return true;return false;}
 }
}
