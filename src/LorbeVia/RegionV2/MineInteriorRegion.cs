/*
 * Answers whether a point lies inside any enabled mine interior; enabled regions register in one
 * shared static set that IsDry scans.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV2 { public sealed class MineInteriorRegion:MonoBehaviour{public MeshCollider shell;static readonly HashSet<MineInteriorRegion> regions=new();
void OnEnable()=>regions.Add(this);void OnDisable()=>regions.Remove(this);
/// <summary>
/// A point counts only with a floor below whose normal.y is above .35 and a ceiling above, each
/// within 60 units.
/// </summary>
public bool Contains(Vector3 p){if(!shell||!shell.enabled||!shell.bounds.Contains(p))return false;RaycastHit floor,ceiling;return shell.Raycast(new Ray(p,Vector3.down),out floor,60)&&floor.normal.y>.35f&&shell.Raycast(new Ray(p,Vector3.up),out ceiling,60);}
public static bool IsDry(Vector3 p){foreach(var r in regions)if(r&&r.Contains(p))return true;return false;}}
}
