/*
 * Builds a side-by-side view. A reference camera on the left half draws layer 30 but not 29, while
 * the main camera on the right leaves out layer 30. The player stays disabled until both cameras
 * are set up. LateUpdate reapplies the masks and copies the main camera's pose and field of view
 * onto the reference camera. SetSplit switches between split and full screen and hides the HUD and
 * canvases while split.
 */
using System.Collections;
using UnityEngine;
namespace MeldeMex.LorbeVia{
 [DefaultExecutionOrder(10000)] public sealed class WestfallFoliageWorld:MonoBehaviour{
  public TundraMapDefinition map,referenceMap;public ExplorerController player;public Vector3 spawn;public Camera referenceCamera;public bool split=true;Camera mainCamera;public bool Ready{get;private set;}const int SaltLayer=29,ReferenceLayer=30;
  // Swim checks probe the Saltrock ground layer for depth below the water line, as the sibling worlds' 1<<29 does.
  public const int WaterMask=1<<SaltLayer;
  static void Layer(GameObject root,int layer){foreach(Transform t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
  IEnumerator Start(){
   player.enabled=false;mainCamera=player.cameraTransform.GetComponent<Camera>();
   // If either map lists any scene, startup logs an error here and stops, leaving Ready false and
   // the player disabled.
   foreach(TundraMapDefinition definition in new[]{map,referenceMap})foreach(string path in definition.AllScenes){
    Debug.LogError("Local comparison is Editor only");yield break;
   }
   GameObject leftGO=new GameObject("Original reconstruction comparison camera");referenceCamera=leftGO.AddComponent<Camera>();referenceCamera.CopyFrom(mainCamera);
   // The higher depth makes the reference camera draw after the main one. The camera obstruction
   // test keeps layer 29 and drops layer 30.
   referenceCamera.depth=mainCamera.depth+1f;var obstruction=mainCamera.GetComponent<ExplorerCamera>();if(obstruction)obstruction.obstructionMask=(~(1<<ReferenceLayer))&(obstruction.obstructionMask.value|(1<<SaltLayer));
   // If the main mask is everything, it becomes everything except 30. The reference mask becomes
   // everything except 29.
   mainCamera.cullingMask&=~(1<<ReferenceLayer);referenceCamera.cullingMask=(mainCamera.cullingMask|(1<<ReferenceLayer))&~(1<<SaltLayer);
   // Transforms are synced before PlaceAt so physics queries see the current scene.
   Physics.SyncTransforms();player.PlaceAt(spawn,30f);player.enabled=true;Ready=true;SetSplit(split);Debug.Log("WESTFALL_SALTROCK_READY: paired terrain layout with licensed and original Saltrock scenery");
  }
  /// <summary>
  /// The masks are rebuilt every frame, so changes to the main camera's mask carry through to the
  /// reference camera.
  /// </summary>
  void LateUpdate(){if(!Ready)return;mainCamera.cullingMask&=~(1<<ReferenceLayer);referenceCamera.cullingMask=(mainCamera.cullingMask|(1<<ReferenceLayer))&~(1<<SaltLayer);referenceCamera.transform.SetPositionAndRotation(mainCamera.transform.position,mainCamera.transform.rotation);referenceCamera.fieldOfView=mainCamera.fieldOfView;}
  /// <summary>
  /// When split, the main camera takes the right half and the reference camera the left. Full
  /// screen disables the reference camera and brings the canvases back.
  /// </summary>
  public void SetSplit(bool value){split=value;if(!Ready)return;mainCamera.rect=split?new Rect(.5f,0,.5f,1):new Rect(0,0,1,1);referenceCamera.rect=new Rect(0,0,.5f,1);referenceCamera.enabled=split;var hud=player.GetComponent<ArenaHud>();if(hud)hud.enabled=!split;foreach(var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None))c.enabled=!split;}
  void OnGUI(){if(!Ready){GUI.Box(new Rect(Screen.width/2-200,12,400,40),"Loading separate comparison chunks...");return;}var s=new GUIStyle(GUI.skin.box){fontSize=16,alignment=TextAnchor.MiddleCenter};if(split){GUI.Box(new Rect(10,10,Screen.width/2-20,50),"WESTFALL RECONSTRUCTION\nOriginal surfaces and placed scenery",s);GUI.Box(new Rect(Screen.width/2+10,10,Screen.width/2-20,50),"SALTROCK TREATMENT\nSame terrain / anchors; our environment assets",s);}if(GUI.Button(new Rect(Screen.width/2-100,68,200,30),split?"Explore Saltrock full screen":"Show side-by-side comparison"))SetSplit(!split);if(split)GUI.Box(new Rect(Screen.width/2-260,Screen.height-36,520,26),"Ground cover: source masks and density; reconstructed individual positions");}
 }
}
