/*
 * Draws procedural glow contours for a spell and fades them, along with any attached particle
 * effects, toward the end of seconds. Once the caller has set kind, radius and the other public
 * fields, Build creates the shapes for that kind: line rings, a rod with three charges, or a
 * trail. Update animates each line by kind and fades the colours recorded by PrepareFade. It also
 * follows a transform or slides a cone forward, and ends early when a bound unit's status lapses.
 * OnDestroy frees every texture and material this component created.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
// Bounded art presentation. Procedural contours are intentionally simple;
// authored particle/skinned assets may be attached to preserve their own motion.
public sealed class SpellVisualMotion : MonoBehaviour {
 public string id,kind; public StudyUnit unit; public Transform follow; public Vector3 offset; public ParticleSystem[] particles; bool ending;
 readonly List<LineRenderer> lines=new List<LineRenderer>(); readonly List<GameObject> charges=new List<GameObject>();
 public float seconds=1; public float radius=3; float born; Vector3 origin; Material glow,solid;
 Texture2D softLine; Material dustMaterial; Texture2D dustTexture;
 // Ground dust is two screen-facing floor puffs whose point sprite contains a
 // sheet with hard square sheet edges. Replace only the clones owned by this
 // projectile with a radial particle mask and simple expansion/fade.
 public void SoftenLandingDust(ParticleSystem p){
  dustTexture = SpellSoftSurface.Texture(true);
  dustMaterial = SpellSoftSurface.Material(dustTexture);
  // A OneMinusSrcAlpha destination blend makes the puffs blend by alpha, and the sheet animation
  // is disabled so the whole radial mask shows.
  dustMaterial.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
  var mr=p.GetComponent<ParticleSystemRenderer>(); mr.sharedMaterial=dustMaterial;
  mr.renderMode=ParticleSystemRenderMode.Billboard;
  var frames=p.textureSheetAnimation; frames.enabled=false;
  var main=p.main; main.startColor=new Color(.43f,.40f,.34f,.4f);
  main.startSize=new ParticleSystem.MinMaxCurve(1.2f,2.2f);
  main.startLifetime=new ParticleSystem.MinMaxCurve(.35f,.7f);
 }
 public void SoftenStormSmoke(ParticleSystem p){
  // Reuses the dust material if SoftenLandingDust already made one, so both share it and OnDestroy
  // frees it once.
  if(!dustTexture){ dustTexture=SpellSoftSurface.Texture(true); dustMaterial=SpellSoftSurface.Material(dustTexture); dustMaterial.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);}
  var mr=p.GetComponent<ParticleSystemRenderer>(); mr.sharedMaterial=dustMaterial;
  mr.renderMode=ParticleSystemRenderMode.Billboard;
  var frames=p.textureSheetAnimation; frames.enabled=false;
  var main=p.main; main.startColor=new Color(.24f,.30f,.37f,.5f);
  main.startSize=new ParticleSystem.MinMaxCurve(1.5f,2.5f);
 }
 // Colour properties of attached particle materials, faded per renderer slot.
 readonly List<(Renderer r,int slot,MaterialPropertyBlock block,string property,Color initial)> fades=new List<(Renderer r,int slot,MaterialPropertyBlock block,string property,Color initial)>();
 /// <summary>
 /// For each slot of every particle renderer under the effect, including inactive ones, records the
 /// first colour property found and its starting colour; Update scales that alpha through a
 /// property block, leaving shared materials unchanged.
 /// </summary>
 public void PrepareFade(GameObject effect){
  foreach(var r in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
   for(int i=0;i<r.sharedMaterials.Length;i++){var m=r.sharedMaterials[i]; if(!m) continue;
    string p=new[]{"_TintColor","_BaseColor","_Color"}.FirstOrDefault(m.HasProperty); if(p==null) continue;
    var b=new MaterialPropertyBlock(); r.GetPropertyBlock(b,i); fades.Add((r,i,b,p,m.GetColor(p)));
   }
 }
 /// <summary>
 /// Shows the first count charges and hides the rest; e.g. 2 hides only the third. Charges exist
 /// only for the rod kind.
 /// </summary>
 public void SetCharges(int count){ for(int i=0;i<charges.Count;i++) if(charges[i]) charges[i].SetActive(i<count); }
 public void Build(){
  born=Time.time; origin=transform.position;
  // Use the game's soft glow shader for all procedural strokes.
  softLine=SpellSoftSurface.Texture(false);
  glow=SpellSoftSurface.Material(softLine);
  if(kind=="clap") Ring(64,.09f);
  if(kind=="swing"){ Line(72,.16f); for(int i=0;i<7;i++) Line(8,.028f); }
  if(kind=="cloud"||kind=="eye"||kind=="storm") Ring(72,.018f);
  if(kind=="belt"){ Ring(40,.045f); Ring(40,.035f); }
  if(kind=="rod"){
   solid=new Material(Shader.Find("Universal Render Pipeline/Lit")); solid.color=new Color(.1f,.14f,.19f); solid.SetFloat("_Metallic",.8f);
   var pole=GameObject.CreatePrimitive(PrimitiveType.Cylinder); pole.name="Grounding rod"; pole.transform.SetParent(transform,false); pole.transform.localPosition=Vector3.up; pole.transform.localScale=new Vector3(.12f,1,.12f);
   // Colliders are disabled so the rod and charges take no part in physics, including layer-29
   // floor raycasts.
   pole.layer=29;
   pole.GetComponent<Collider>().enabled=false; pole.GetComponent<Renderer>().sharedMaterial=solid;
   for(int i=0;i<3;i++){
    var charge=GameObject.CreatePrimitive(PrimitiveType.Sphere); charge.name="Absorption charge "+(i+1); charge.layer=29;
    charge.GetComponent<Collider>().enabled=false; charge.GetComponent<Renderer>().sharedMaterial=glow;
    charge.transform.SetParent(transform,false); charge.transform.localScale=Vector3.one*.12f;
    charges.Add(charge);
   } Ring(48,.045f);
  }
  if(kind=="trail"){
   var trail=gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial=glow; trail.time=1.5f; trail.minVertexDistance=.15f;
   trail.startWidth=.24f; trail.endWidth=.015f; trail.startColor=new Color(.35f,.8f,1,.9f); trail.endColor=new Color(.1f,.3f,.8f,0);
  }
 }
 LineRenderer Line(int count,float width){
  var go=new GameObject("Spell energy contour"); go.layer=29; go.transform.SetParent(transform,false);
  var lr=go.AddComponent<LineRenderer>(); lr.sharedMaterial=glow; lr.useWorldSpace=false; lr.positionCount=count; lr.widthMultiplier=width; lr.numCapVertices=5; lr.numCornerVertices=4; lr.startColor=lr.endColor=new Color(.45f,.78f,1,.7f);
  lines.Add(lr); return lr;
 }
 void Ring(int count,float width){ Line(count,width).loop=true; }
 void Update(){
  float age=Time.time-born;
  // Unit-bound spells also end when their target/status ends.
  if(!ending && unit && (!unit.Alive||(id=="guard"&&Time.time>=unit.guardUntil)||(id=="ward-of-the-ancestors"&&unit.shield<=0)||(id=="second-wind"&&unit.InCombat))){ ending=true; seconds=age+.25f; if(particles!=null) foreach(var p in particles) if(p) p.Stop(false,ParticleSystemStopBehavior.StopEmitting); Destroy(gameObject,.25f); }
  // Fades in over .045s and out over the last min(.35, 40% of seconds); with seconds=1 at age .8,
  // .2/.35=.57 gives about .6. SmoothStep clamps out-of-range input.
  float fade=Mathf.SmoothStep(0,1,Mathf.Min(age/.045f,(seconds-age)/Mathf.Min(.35f,seconds*.4f))) * (kind=="swing"?.65f:1);
  foreach(var f in fades){ if(!f.r)continue; var c=f.initial; c.a*=fade; f.block.SetColor(f.property,c); f.r.SetPropertyBlock(f.block,f.slot); }
  if(kind=="cone") transform.position=origin+transform.forward*Mathf.SmoothStep(0,8,age/1.25f);
  // Followed spells stay beside their owner. Trails follow only for roughly the
  // first half-second, then remain stationary and gently fade.
  if(follow&&(kind!="trail"||age<.48f)){ transform.position=follow.position+offset; if(kind!="trail") transform.rotation=follow.rotation; }
  for(int i=0;i<lines.Count;i++){
   var line=lines[i];
   // Clap rings fade over .75s and the main swing arc over .8s; other lines hold .6 until half a
   // second remains, e.g. .25s left gives .3.
   float alpha=kind=="clap"?1-Mathf.Clamp01(age/.75f):kind=="swing"&&i==0?1-Mathf.Clamp01(age/.8f):Mathf.Min(1,(seconds-age)*2)*.6f;
   var color=kind=="belt"?new Color(1,.7f,.25f,alpha):new Color(.34f,.73f,1,alpha); line.startColor=line.endColor=color;
   if(kind=="swing"&&i>0){ // high-spin afterimages: mostly dark intervals with
    // short bursts.
    float a=(i-1)*Mathf.PI*2/7+i*.11f; float burst=Mathf.Pow(Mathf.Max(0,Mathf.Sin(age*13+i*2.7f)),5)*alpha;
    line.startColor=line.endColor=new Color(.34f,.73f,1,burst);
    for(int q=0;q<line.positionCount;q++){float reach=radius*(.42f+i*.045f)*q/(line.positionCount-1f); float z=Mathf.Sin(q*17+i*4)*.35f; line.SetPosition(q,new Vector3(Mathf.Cos(a)*reach+z,.06f,Mathf.Sin(a)*reach-z));}
    continue;
   }
   // Clap rings grow from zero to radius over .55s, while belt and rod rings keep fixed radii of
   // .38 and 1.5.
   float r=kind=="clap"?radius*Mathf.SmoothStep(0,1,age/.55f):kind=="belt"?.38f:kind=="rod"?1.5f:radius;
   if(kind=="swing") r*=Mathf.SmoothStep(.15f,.85f,age/.45f);
   for(int n=0;n<line.positionCount;n++){
    // Swing contours span 1.15π of arc and spin at 9 rad/s, and the two belt rings turn in
    // opposite directions.
    float a=n*Mathf.PI*(kind=="swing"?1.15f:2)/line.positionCount+(kind=="swing"?age*9:kind=="belt"?age*(i==0?2:-2):0);
    float y=kind=="belt"?.85f+Mathf.Sin(a*2+i)*.1f:kind=="swing"&&i==0?.5f:.08f;
    line.SetPosition(n,new Vector3(Mathf.Cos(a)*r,y,Mathf.Sin(a)*r));
   }
  }
  for(int i=0;i<charges.Count;i++){float a=age*1.3f+i*Mathf.PI*2/3;charges[i].transform.localPosition=new Vector3(Mathf.Cos(a)*.35f,1.85f,Mathf.Sin(a)*.35f);}
  // Keep attached effects available for sustained casting: finished non-looping
  // effects are replayed until shortly before the end.
  if(!ending&&seconds>=4&&kind!="swing"&&age<seconds-.5f&&particles!=null) foreach(var p in particles) if(p){
   if(!p.main.loop&&!p.IsAlive(true)) p.Play(); }
 }
 void OnDestroy(){ if(glow)Destroy(glow); if(solid)Destroy(solid); if(softLine)Destroy(softLine); if(dustMaterial)Destroy(dustMaterial); if(dustTexture)Destroy(dustTexture); }
}
}
