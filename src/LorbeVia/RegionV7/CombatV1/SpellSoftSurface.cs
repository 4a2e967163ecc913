/*
 * Generates white textures whose alpha falls off softly and wraps them in the soft spell shader.
 * SoftSpellLink fades a line's tint in and out over its lifetime and frees the material and
 * texture it is given.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
// Soft spell emission with no hard stipple pattern or texture-end silhouette.
public static class SpellSoftSurface {
 public static Texture2D Texture(bool radial){
  int w=radial?64:8,h=64; var t=new Texture2D(w,h,TextureFormat.RGBA32,false); t.wrapMode=TextureWrapMode.Clamp; t.filterMode=FilterMode.Bilinear;
  for(int y=0;y<h;y++) for(int x=0;x<w;x++){
   float u=x/(float)(w-1)*2-1,v=y/(float)(h-1)*2-1;
   float d=radial?Mathf.Sqrt(u*u+v*v):Mathf.Abs(v);
   // Coordinates map to -1..1, and alpha is (1-d)^2, so the centre is opaque and the edge clear;
   // e.g. d=.5 gives .25.
   float a=Mathf.Pow(Mathf.Clamp01(1-d),2);
   t.SetPixel(x,y,new Color(1,1,1,a));
  }
  t.Apply(); return t;
 }
 public static Material Material(Texture texture){ var m=new Material(Shader.Find("Hidden/RUNEWARD/Soft spell")); m.SetTexture("_MainTex",texture); return m; }
}
public sealed class SoftSpellLink : MonoBehaviour { public LineRenderer line; public float lifetime; public Color tint; float born;
 public Material material; public Texture2D texture;
 void Awake(){born=Time.time;}void Update(){float p=Mathf.Clamp01((Time.time-born)/lifetime);float a=Mathf.SmoothStep(0,1,Mathf.Min(p*8,(1-p)*4));Color c=tint;c.a*=a;line.startColor=line.endColor=c;}
 void OnDestroy(){if(material)Destroy(material);if(texture)Destroy(texture);} }
}
