/*
 * Adds an underwater look for the travel cameras and a visible underside for the water surface.
 * Initialize gives each of the two cameras a fog quad with its own material. Each LateUpdate
 * blends the fog in or out from the camera's depth below the water level. Once the region
 * environment is ready, every water mesh is copied once, just below itself, with an underside
 * material. During rendering, the original water renderers are hidden only for a tracked camera
 * that is under the water, and they are restored afterward.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace MeldeMex.LorbeVia.RegionV4 {
    /// <summary>Travel-only underwater camera medium and water underside sheet.</summary>
    [DefaultExecutionOrder(12050)]
    public sealed class TravelEnvironment:MonoBehaviour {
        private sealed class View {public Camera camera; public GameObject quad; public Material material; public float blend;}
        readonly List<View> views=new(); readonly List<Object> owned=new(); readonly List<Renderer> upperTravels=new(); readonly Dictionary<Renderer,bool> hiddenTravels=new(); TravelControls owner; bool surfaces;
        void OnEnable() { RenderPipelineManager.beginCameraRendering += BeginCamera; RenderPipelineManager.endCameraRendering += EndCamera; }
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; RestoreTravels(); }
        void BeginCamera(ScriptableRenderContext context,Camera camera) {
            // Clearing first undoes any hiding left by an earlier camera whose end callback did
            // not run.
            RestoreTravels();
            if (!owner || camera.transform.position.y >= owner.waterLevel - .02f || !views.Exists(v=>v.camera==camera)) return;
            // Storing each renderer's own forceRenderingOff lets the restore put back a value that
            // was already set.
            foreach (var renderer in upperTravels) if (renderer) { hiddenTravels[renderer]=renderer.forceRenderingOff; renderer.forceRenderingOff=true; }
        }
        void EndCamera(ScriptableRenderContext context,Camera camera) { RestoreTravels(); }
        void RestoreTravels() { foreach(var item in hiddenTravels) if(item.Key) item.Key.forceRenderingOff=item.Value; hiddenTravels.Clear(); }
        /// <summary>
        /// Reports the first added view, the control camera.
        /// </summary>
        public bool CameraUnderwater => views.Count>0 && views[0].blend > .5f;
        /// <summary>
        /// LateUpdate does nothing until this sets owner. The control camera's quad uses layer 29
        /// and the reference camera's uses layer 30.
        /// </summary>
        public void Initialize(TravelControls controls) {owner=controls;Add(controls.cameraControl.GetComponent<Camera>(),29);Add(controls.world.referenceCamera,30);}
        void Add(Camera camera,int layer) {
            var material=new Material(Shader.Find("RUNEWARD/Region/HabitatUnderwaterFog")); owned.Add(material);
            // CreatePrimitive adds a collider, which is removed so the quad has no physics
            // presence.
            var quad=GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name="Underwater camera medium"; Destroy(quad.GetComponent<Collider>()); quad.layer=layer;
            // Placing it 0.02 past the near clip plane keeps it from being clipped.
            quad.transform.SetParent(camera.transform,false);quad.transform.localPosition=new Vector3(0,0,camera.nearClipPlane+.02f);quad.transform.localScale=Vector3.one*2;
            var rendererComponent=quad.GetComponent<MeshRenderer>(); rendererComponent.sharedMaterial=material; rendererComponent.shadowCastingMode=ShadowCastingMode.Off; rendererComponent.receiveShadows=false;
            quad.SetActive(false); owned.Add(quad); camera.GetUniversalAdditionalCameraData().requiresDepthTexture=true; views.Add(new View{camera=camera,quad=quad,material=material});
        }
        void LateUpdate() {
            if(!owner||!owner.Ready)return;
            // Retried every frame until a ready RegionEnvironment exists, then never again.
            if(!surfaces){var env=FindAnyObjectByType<RegionEnvironment>();if(env&&env.Ready){Underside(env.saltrockWater,29);surfaces=true;}}
            foreach(var v in views){
                float depth=owner.waterLevel-v.camera.transform.position.y;
                // Positive depth means below the water. Depth 0.1 gives InverseLerp 0.5, then
                // smoothstep 0.5. Dry mine interiors force 0.
                float target=MineInteriorRegion.IsDry(v.camera.transform.position)?0f:Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.02f,.22f,depth));
                // At 6 per second, a full change from 0 to 1 takes about a sixth of a second.
                v.blend=Mathf.MoveTowards(v.blend,target,6*Time.deltaTime);
                v.quad.SetActive(v.camera.enabled&&v.blend>.001f);
                v.material.SetFloat("_Amount",v.blend);v.material.SetFloat("_CameraDepth",Mathf.Max(0,depth));v.material.SetFloat("_WaterLevel",owner.waterLevel);v.material.SetVector("_OwnerCamera",v.camera.transform.position);
                var p=v.camera.transform.position;
                // This is the elliptical distance of camera xz from (-640, -440), with radii 400
                // and 260. The point (-240, -440) gives 1.
                float overhang = new Vector2((p.x+640)/400,(p.z+440)/260).magnitude;
                // Map is 1 inside 0.8 and 0 beyond 1.15. At 1, InverseLerp is about 0.571 and map
                // is about 0.394.
                float map=1 - Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,1.15f,overhang));
                // Density drops to 0.52 inside the ellipse. At overhang 1 it is about 0.81.
                v.material.SetFloat("_DensityScale", Mathf.Lerp(1,.52f,map));
                var rect=v.camera.rect;v.material.SetVector("_ViewRect",new Vector4(rect.x,rect.y,rect.width,rect.height));
            }
        }
        void Underside(GameObject original,int layer){
            // These include inactive renderers and are the set BeginCamera hides.
            upperTravels.AddRange(original.GetComponentsInChildren<MeshRenderer>(true));
            var material=new Material(Shader.Find("RUNEWARD/Study/WaterUnderside")); owned.Add(material);
            foreach(var source in original.GetComponentsInChildren<MeshFilter>(true)){
                // The copy sits 0.012 below its source, in the source's local space, and shares
                // its mesh.
                var surface=new GameObject("Water underside");surface.layer=layer;surface.transform.SetParent(source.transform,false);surface.transform.localPosition=Vector3.down*.012f;
                surface.AddComponent<MeshFilter>().sharedMesh=source.sharedMesh;var renderer=surface.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;owned.Add(surface);
            }
        }
        /// <summary>
        /// Destroys every material and object created here, skipping any that are already gone.
        /// </summary>
        void OnDestroy(){foreach(var item in owned)if(item)Destroy(item);}}
}
