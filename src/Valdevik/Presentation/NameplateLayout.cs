/*
 * Lays out labels inside a rectangle without overlaps, placing them by ascending priority and then
 * ordinal id. Each label is clamped into bounds and tried at vertical offsets alternating up and
 * down in 50-unit steps, each with horizontal offsets 0, -174 and +174, until it clears earlier
 * placements and visible obstacles. Labels that never fit, or have bad coordinates or sizes, are
 * returned hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdevik.Presentation { public static class NameplateLayout {
 public struct Item { public string id; public float x, y, width, height; public int priority; }
 public struct Placement { public string id; public float x, y, width, height; public bool visible; }
 static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
 static float Clamp(float v,float lo,float hi)=>Math.Max(lo,Math.Min(hi,v));
 /// <summary>
 /// Positions are centres; two boxes collide when both centre distances are under half their summed
 /// sizes plus gap, and a hidden box never collides.
 /// </summary>
 public static bool Overlap(Placement a,Placement b,float gap=4f)=>a.visible&&b.visible&&Math.Abs(a.x-b.x)<(a.width+b.width)*.5f+gap&&Math.Abs(a.y-b.y)<(a.height+b.height)*.5f+gap;
 public static List<Placement> Arrange(IEnumerable<Item> items,float left,float bottom,float right,float top,IEnumerable<Placement> obstacles=null){
  var output=new List<Placement>();var seen=new HashSet<string>(StringComparer.Ordinal);var blockers=(obstacles??Array.Empty<Placement>()).Where(x=>x.visible).ToArray();
  if(!(Finite(left)&&Finite(right)&&Finite(bottom)&&Finite(top))||right<=left||top<=bottom)return output;
  foreach(var item in items.OrderBy(x=>x.priority).ThenBy(x=>x.id,StringComparer.Ordinal)){
   // Empty ids are dropped; for a repeated id, only the first in sort order is placed.
   if(string.IsNullOrEmpty(item.id)||!seen.Add(item.id))continue;var p=new Placement{id=item.id,width=item.width,height=item.height};
   // Invalid or oversized items are returned hidden at position zero.
   if(!Finite(item.x)||!Finite(item.y)||!Finite(item.width)||!Finite(item.height)||item.width<=0||item.height<=0||item.width>right-left||item.height>top-bottom){output.Add(p);continue;}
   p.x=Clamp(item.x,left+item.width*.5f,right-item.width*.5f);float baseY=Clamp(item.y,bottom+item.height*.5f,top-item.height*.5f);float baseX=p.x;
   // Offsets run band 1 → +50, 2 → -50, 3 → +100, 4 → -100, up to band 12 → -300; near an edge,
   // clamping can make offsets coincide.
   for(int band=0;band<=12;band++){float yo=band==0?0:((band+1)/2*50)*(band%2==1?1:-1);p.y=Clamp(baseY+yo,bottom+item.height*.5f,top-item.height*.5f);
    foreach(float xo in new[]{0f,-174f,174f}){p.x=Clamp(baseX+xo,left+item.width*.5f,right-item.width*.5f);p.visible=true;if(output.Any(other=>Overlap(p,other))||blockers.Any(other=>Overlap(p,other)))p.visible=false;else break;}
    // After all 39 tries fail, the item stays hidden, and hidden entries never block later items.
    if(p.visible)break;
   }
   output.Add(p);
  }
  return output;
 }
}}
