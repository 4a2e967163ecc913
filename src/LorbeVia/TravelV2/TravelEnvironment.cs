/*
 * Gives two cameras an underwater look by placing a fog quad just past each camera's near plane
 * and feeding its material, every frame, how far that camera sits below the owner's water level.
 * Once an environment comparison object reports ready, each water surface gets an offset copy of
 * its meshes on one camera's layer. The original surface renderers are hidden only while a
 * registered camera renders from below the water. Nothing happens until Initialize runs, and every
 * material and object created here is destroyed along with this component.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;
namespace MeldeMex.LorbeVia.TravelV2 {
[DefaultExecutionOrder(12050)] public sealed class TravelEnvironment : MonoBehaviour {
 sealed class View { public Camera camera; public GameObject quad; public Material material; public float blend; }
 /// <summary>
 /// hiddenTravels stores each renderer's previous forceRenderingOff value, so restoring puts back
 /// that exact value.
 /// </summary>
 readonly List<View> views = new List<View>(); readonly List<Object> owned = new List<Object>(); readonly List<Renderer> upperTravels = new List<Renderer>(); readonly Dictionary<Renderer,bool> hiddenTravels = new Dictionary<Renderer,bool>();
 TravelControls owner; bool surfaces;
 void OnEnable() { RenderPipelineManager.beginCameraRendering += BeginCamera; RenderPipelineManager.endCameraRendering += EndCamera; }
 void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; RestoreTravels(); }
 void BeginCamera(ScriptableRenderContext context, Camera camera) {
  // Restoring first clears any hiding left over from an earlier camera before this camera is
  // judged.
  RestoreTravels();
  // Surfaces stay visible for unregistered cameras and for cameras at or above 0.02 below the
  // water level.
  if(!owner || camera.transform.position.y >= owner.waterLevel - .02f || !views.Exists(v=>v.camera == camera)) return;
  foreach(Renderer travel in upperTravels) if(travel) { hiddenTravels[travel]=travel.forceRenderingOff; travel.forceRenderingOff=true; }
 }
 void EndCamera(ScriptableRenderContext context, Camera camera) { RestoreTravels(); }
 void RestoreTravels() { foreach(KeyValuePair<Renderer,bool> hidden in hiddenTravels) if(hidden.Key) hidden.Key.forceRenderingOff=hidden.Value; hiddenTravels.Clear(); }
 /// <summary>
 /// The first view is the camera from cameraControl, because Initialize adds it first.
 /// </summary>
 public bool CameraUnderwater => views.Count > 0 && views[0].blend > .5f;
 public void Initialize(TravelControls controls) {
  // Layer 29 pairs with the saltrock underside and layer 30 with the source underside in
  // LateUpdate.
  owner=controls; Add(controls.cameraControl.GetComponent<Camera>(),29); Add(controls.world.referenceCamera,30);
 }
 void Add(Camera camera,int layer) {
  Material m=new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog")); owned.Add(m);
  GameObject q=GameObject.CreatePrimitive(PrimitiveType.Quad); q.name="Underwater camera medium"; Destroy(q.GetComponent<Collider>()); q.layer=layer;
  // The quad sits 0.02 beyond the near clip plane so it is not clipped away.
  q.transform.SetParent(camera.transform,false); q.transform.localPosition=new Vector3(0,0,camera.nearClipPlane+.02f); q.transform.localScale=Vector3.one*2;
  MeshRenderer r=q.GetComponent<MeshRenderer>(); r.sharedMaterial=m; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=false; q.SetActive(false); owned.Add(q);
  UniversalAdditionalCameraData data=camera.GetUniversalAdditionalCameraData(); data.requiresDepthTexture=true;
  views.Add(new View{camera=camera,quad=q,material=m});
 }
 void LateUpdate() {
  if(!owner || !owner.Ready) return;
  // The search repeats each frame until the comparison is found and ready, then the undersides are
  // built once.
  if(!surfaces) { WestfallEnvironmentComparison e=FindAnyObjectByType<WestfallEnvironmentComparison>(); if(e && e.Ready) { Underside(e.saltrockWater,29); Underside(e.sourceWater,30); surfaces=true; } }
  foreach(View v in views) {
   // For example, depth 0.1 gives InverseLerp (0.1+0.02)/0.24 = 0.5, and SmoothStep keeps that at
   // 0.5; a depth of -0.02 or less gives 0, and 0.22 or more gives 1.
   float depth=owner.waterLevel-v.camera.transform.position.y, target=Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.02f,.22f,depth));
   // blend changes by at most 6 per second, so a full fade takes about a sixth of a second.
   v.blend=Mathf.MoveTowards(v.blend,target,6*Time.deltaTime); v.quad.SetActive(v.camera.enabled && v.blend>.001f);
   v.material.SetFloat("_Amount",v.blend); v.material.SetFloat("_CameraDepth",Mathf.Max(0,depth)); v.material.SetFloat("_WaterLevel",owner.waterLevel);
   v.material.SetVector("_OwnerCamera",v.camera.transform.position); Rect r=v.camera.rect; v.material.SetVector("_ViewRect",new Vector4(r.x,r.y,r.width,r.height));
  }
 }
 void Underside(GameObject original,int layer) {
  upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
  Material m=new Material(Shader.Find("RUNEWARD/Study/WaterUnderside")); owned.Add(m);
  foreach(MeshFilter filter in original.GetComponentsInChildren<MeshFilter>(true)) {
   // Each copy sits 0.012 below its source mesh in that mesh's local space.
   GameObject under=new GameObject("Water underside"); under.layer=layer; under.transform.SetParent(filter.transform,false); under.transform.localPosition=Vector3.down*.012f;
   under.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh; MeshRenderer r=under.AddComponent<MeshRenderer>(); r.sharedMaterial=m; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=false; owned.Add(under);
  }
 }
 void OnDestroy() { foreach(Object o in owned) if(o) Destroy(o); }
}}
