/*
 * Gives two cameras an underwater look. Initialize puts a fog quad just past each camera's near
 * plane, and LateUpdate fades its material in as the camera sinks below the owner's water level.
 * Once the RegionEnvironment is ready, it also adds underside copies of the saltrock water meshes.
 * While a registered camera renders from underwater, the original water renderers are hidden with
 * forceRenderingOff and restored after that camera. Every object and material it creates is
 * destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace MeldeMex.LorbeVia.RegionV2
{
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment:MonoBehaviour
    {
        class View{public Camera camera; public GameObject quad; public Material material; public float blend;}
        /// <summary>
        /// hiddenTravels maps each hidden renderer to its earlier forceRenderingOff value.
        /// </summary>
        TravelControls owner; readonly List<View> views=new(); readonly List<UnityEngine.Object> owned=new(); readonly List<Renderer> upperTravels=new(); readonly Dictionary<Renderer,bool> hiddenTravels=new();
        /// <summary>
        /// Makes sure the underside copies are built only once.
        /// </summary>
        bool surfaces;
        void OnEnable(){RenderPipelineManager.beginCameraRendering+=BeginCamera;RenderPipelineManager.endCameraRendering+=EndCamera;}
        void OnDisable(){RenderPipelineManager.beginCameraRendering-=BeginCamera;RenderPipelineManager.endCameraRendering-=EndCamera;RestoreTravels();}
        /// <summary>
        /// Restores first, in case an earlier camera left renderers hidden. Only registered cameras
        /// below the water level minus 0.02 hide the water.
        /// </summary>
        void BeginCamera(ScriptableRenderContext context,Camera camera)
        {RestoreTravels();if(!owner||camera.transform.position.y>=owner.waterLevel-.02f||!views.Exists(v=>v.camera==camera))return;
        // Saves each renderer's earlier flag so restoring brings back that value rather than
        // false.
        foreach(var travel in upperTravels)if(travel){hiddenTravels[travel]=travel.forceRenderingOff;travel.forceRenderingOff=true;}}
        void EndCamera(ScriptableRenderContext context,Camera camera)=>RestoreTravels();
        void RestoreTravels(){foreach(var item in hiddenTravels)if(item.Key)item.Key.forceRenderingOff=item.Value;hiddenTravels.Clear();}
        /// <summary>
        /// Reads only the first view, the camera-control camera, and treats it as underwater past
        /// half blend.
        /// </summary>
        public bool CameraUnderwater=>views.Count>0&&views[0].blend>.5f;
        /// <summary>
        /// The camera-control camera gets layer 29, the reference camera 30.
        /// </summary>
        public void Initialize(TravelControls controls){owner=controls;Add(controls.cameraControl.GetComponent<Camera>(),29);Add(controls.world.referenceCamera,30);}
        /// <summary>
        /// The quad sits 0.02 past the near plane so it isn't clipped. It stays inactive until
        /// blend rises. The camera's depth texture is turned on.
        /// </summary>
        void Add(Camera camera,int layer)
        {var fog=new Material(Shader.Find("RUNEWARD/Study/UnderwaterFog"));owned.Add(fog);var q=GameObject.CreatePrimitive(PrimitiveType.Quad);q.name="Underwater camera medium";Destroy(q.GetComponent<Collider>());q.layer=layer;q.transform.SetParent(camera.transform,false);q.transform.localPosition=new Vector3(0,0,camera.nearClipPlane+.02f);q.transform.localScale=Vector3.one*2;var renderer=q.GetComponent<MeshRenderer>();renderer.sharedMaterial=fog;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;q.SetActive(false);owned.Add(q);UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(camera).requiresDepthTexture=true;views.Add(new View{camera=camera,quad=q,material=fog});}
        void LateUpdate()
        {if(!owner||!owner.Ready)return;if(!surfaces){var environment=FindAnyObjectByType<RegionEnvironment>();if(environment&&environment.Ready){Underside(environment.saltrockWater,29);surfaces=true;}}
         // depth is positive below the water. For example depth 0.1 gives InverseLerp 0.5 and
         // smoothstep 0.5, while dry mine areas give 0. blend moves at most 6 per second, about a
         // sixth of a second for a full fade.
         foreach(var view in views){float depth=owner.waterLevel-view.camera.transform.position.y;float target=MineInteriorRegion.IsDry(view.camera.transform.position)?0:Mathf.SmoothStep(0,1f,Mathf.InverseLerp(-.02f,.22f,depth));view.blend=Mathf.MoveTowards(view.blend,target,6*Time.deltaTime);view.quad.SetActive(view.camera.enabled&&view.blend>.001f);view.material.SetFloat("_Amount",view.blend);view.material.SetFloat("_CameraDepth",Mathf.Max(0,depth));view.material.SetFloat("_WaterLevel",owner.waterLevel);view.material.SetVector("_OwnerCamera",view.camera.transform.position);var rect=view.camera.rect;view.material.SetVector("_ViewRect",new Vector4(rect.x,rect.y,rect.width,rect.height));}
        }
        /// <summary>
        /// Each copy shares its source mesh, sits 0.012 below it in local space and uses layer 29.
        /// </summary>
        void Underside(GameObject original,int layer)
        {upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));var mat=new Material(Shader.Find("RUNEWARD/Study/WaterUnderside"));owned.Add(mat);
         foreach(var filter in original.GetComponentsInChildren<MeshFilter>(true))
         {var go=new GameObject("Water underside");go.layer=layer;go.transform.SetParent(filter.transform,false);go.transform.localPosition=Vector3.down*.012f;go.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=mat;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;owned.Add(go);}}
        void OnDestroy(){foreach(var item in owned)if(item)Destroy(item);}
    }
}
