/*
 * Gives two cameras an underwater look when they drop below the water level. Initialize gives each
 * camera a hidden fog quad just past its near plane. LateUpdate eases a per-camera blend from the
 * camera's depth, feeds it to the quad's material, and, once the comparison scene is ready, adds
 * copies of the two water meshes placed just below the originals. While a submerged registered
 * camera renders, the original water renderers are switched off and then restored afterwards.
 * Every material and object created here is destroyed along with the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace MeldeMex.LorbeVia{[DefaultExecutionOrder(12050)]public sealed class TravelEnvironment:MonoBehaviour{TravelControls owner;class View{public Camera camera;public GameObject quad;public Material material;public float blend;}readonly List<View>views=new();readonly List<Object>owned=new();bool surfaces;
readonly List<Renderer>upperTravels=new();readonly Dictionary<Renderer,bool>hiddenTravels=new();
/// <summary>
/// Reflects only the first view, which Initialize registers as the controls' own camera.
/// </summary>
public bool CameraUnderwater=>views.Count>0&&views[0].blend>.5f;
public void Initialize(TravelControls controls){owner=controls;Add(controls.cameraControl.GetComponent<Camera>(),29);Add(controls.world.referenceCamera,30);}
/// <summary>
/// The quad is scaled by 2 and placed 0.02 beyond the near clip plane. The camera is set to require
/// a depth texture.
/// </summary>
void Add(Camera camera,int layer){Material material=new(Shader.Find("RUNEWARD/Study/UnderwaterFog"));owned.Add(material);GameObject quad=GameObject.CreatePrimitive(PrimitiveType.Quad);quad.name="Underwater camera medium";Destroy(quad.GetComponent<Collider>());quad.layer=layer;quad.transform.SetParent(camera.transform,false);quad.transform.localPosition=new(0,0,camera.nearClipPlane+.02f);quad.transform.localScale=Vector3.one*2;MeshRenderer renderer=quad.GetComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;quad.SetActive(false);owned.Add(quad);camera.GetUniversalAdditionalCameraData().requiresDepthTexture=true;views.Add(new(){camera=camera,quad=quad,material=material});}
/// <summary>
/// Depth is positive below waterLevel. The target blend ramps over a depth of -0.02 to 0.22 along a
/// smooth curve, so a depth of 0.1 gives 0.5. The blend moves at 6 per second, so a full change
/// takes at least a sixth of a second.
/// </summary>
void LateUpdate(){if(!owner||!owner.Ready)return;if(!surfaces){WestfallEnvironmentComparison westfall=FindAnyObjectByType<WestfallEnvironmentComparison>();if(westfall&&westfall.Ready){Underside(westfall.saltrockWater,29);Underside(westfall.sourceWater,30);surfaces=true;}}foreach(View view in views){float depth=owner.waterLevel-view.camera.transform.position.y;float target=Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.02f,.22f,depth));view.blend=Mathf.MoveTowards(view.blend,target,6*Time.deltaTime);view.quad.SetActive(view.camera.enabled&&view.blend>.001f);view.material.SetFloat("_Amount",view.blend);view.material.SetFloat("_CameraDepth",Mathf.Max(0,depth));view.material.SetFloat("_WaterLevel",owner.waterLevel);view.material.SetVector("_OwnerCamera",view.camera.transform.position);Rect viewRect=view.camera.rect;view.material.SetVector("_ViewRect",new(viewRect.x,viewRect.y,viewRect.width,viewRect.height));}}
/// <summary>
/// Each underside is a child of its source mesh, shares that mesh, sits 0.012 lower in local space,
/// and uses one material shared by all.
/// </summary>
void Underside(GameObject original,int layer){upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));Material material=new(Shader.Find("RUNEWARD/Study/WaterUnderside"));owned.Add(material);foreach(MeshFilter source in original.GetComponentsInChildren<MeshFilter>(true)){GameObject surface=new("Water underside");surface.layer=layer;surface.transform.SetParent(source.transform,false);surface.transform.localPosition=Vector3.down*.012f;surface.AddComponent<MeshFilter>().sharedMesh=source.sharedMesh;MeshRenderer renderer=surface.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;owned.Add(surface);}}
void OnEnable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering+=BeginCamera;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering+=EndCamera;}
/// <summary>
/// Restoring here stops a disable that falls between the begin and end callbacks from leaving
/// renderers hidden.
/// </summary>
void OnDisable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering-=BeginCamera;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering-=EndCamera;RestoreTravels();}
/// <summary>
/// Restoring first clears anything left over from a previous camera. Each renderer's original flag
/// is saved so EndCamera can put back renderers that were already off.
/// </summary>
void BeginCamera(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera){RestoreTravels();if(!owner||camera.transform.position.y>=owner.waterLevel-.02f||!views.Exists(v=>v.camera==camera))return;foreach(Renderer renderer in upperTravels)if(renderer){hiddenTravels[renderer]=renderer.forceRenderingOff;renderer.forceRenderingOff=true;}}
void EndCamera(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera)=>RestoreTravels();
void RestoreTravels(){foreach(var item in hiddenTravels)if(item.Key)item.Key.forceRenderingOff=item.Value;hiddenTravels.Clear();}
/// <summary>
/// owned holds the materials, quads and underside objects; ones already destroyed are skipped by
/// the null check.
/// </summary>
void OnDestroy(){foreach(var item in owned)if(item)Destroy(item);}
}}
