/*
 * Streams a 40×40 grid of 100 m chunk scenes spanning -2000..2000 on x and z. Every 0.75 s it
 * additively loads the cells near the player, or near inspectionFocus when that is set, and
 * unloads the rest. Each loaded cell is marked in a global shader texture, and that cell's distant
 * prop and coarse collision objects are hidden. The busy flag serialises refreshes; PrepareAt and
 * Warp queue behind it.
 */
using System.Collections;
using System.Collections.Generic;
using DistantLands.Cozy;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
namespace MeldeMex.LorbeVia.RegionV6 {
public sealed class RegionWorld : MonoBehaviour {
 public TundraMapDefinition map; public ExplorerController player; public Vector3 spawn; public Camera referenceCamera; public bool split; public float loadRadius=320;
 readonly Dictionary<int,Scene> loaded=new Dictionary<int,Scene>(); Texture2D loadedCells; float next; Vector3 destination; bool warping;
 public Transform distantProps, terrainCollision; public bool Ready { get; private set; } public int loadedCount; public bool busy;
 public Transform inspectionFocus;
 /// <summary>
 /// The 1600 default colours clear every cell to unloaded before the texture is published.
 /// </summary>
 IEnumerator Start(){loadedCells=new Texture2D(40,40,TextureFormat.RGBA32,false,true){filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp}; loadedCells.SetPixels(new Color[1600]);loadedCells.Apply();Shader.SetGlobalTexture("_RegionLoadedCells",loadedCells);
  player.enabled=false;
  // SyncTransforms makes colliders from the freshly loaded scenes current before the player is
  // placed on them.
  destination=spawn;yield return RefreshAt(spawn);Physics.SyncTransforms();player.PlaceAt(spawn,30);
  referenceCamera=new GameObject("Inactive comparison camera").AddComponent<Camera>();referenceCamera.enabled=false;
  SetSplit(false);Ready=true;
 }
 /// <summary>
 /// Cell i maps to pixel (i%40, i/40), so cell 845 is pixel (5,21). Coarse collision is hidden
 /// while the detailed chunk is loaded and shown again after it unloads.
 /// </summary>
 void SetLoaded(int i,bool value){loadedCells.SetPixel(i%40,i/40,value?Color.white:Color.black);loadedCells.Apply(false);Transform c=terrainCollision?terrainCollision.Find("Cell_"+i):null;if(c)c.gameObject.SetActive(!value);} void OnDestroy(){Shader.SetGlobalTexture("_RegionLoadedCells",Texture2D.blackTexture);if(loadedCells)Destroy(loadedCells);}
 /// <summary>
 /// Whatever the argument, this leaves the main camera full-screen with layer 30 culled and the
 /// reference camera disabled.
 /// </summary>
 public void SetSplit(bool ignored){split=false;
  if(player&&player.cameraTransform){
   Camera main=player.cameraTransform.GetComponent<Camera>();main.rect=new Rect(0,0,1,1);main.cullingMask&=~(1<<30);
  } if(referenceCamera)referenceCamera.enabled=false;
 }
 void Update(){if(!Ready||busy||Time.time<next)return;
  next=Time.time+.75f;StartCoroutine(RefreshAt(inspectionFocus?inspectionFocus.position:player.transform.position));}
 /// <summary>
 /// Waits for any running refresh to finish before starting its own.
 /// </summary>
 public IEnumerator PrepareAt(Vector3 point){while(busy)yield return null;yield return RefreshAt(point);}
 public void Warp(int index){if(!busy&&!warping)StartCoroutine(WarpTo(RegionLayout.Spot(index)));}
 /// <summary>
 /// Input is blocked and vehicles are exited before loading, and the teleport lands 0.35 m above
 /// the spot.
 /// </summary>
 IEnumerator WarpTo(Vector3 p){warping=true;var controls=FindAnyObjectByType<TravelControls>();controls.testInput=true;controls.injected=default;controls.vehicles.ExitForDeathOrRevive();yield return RefreshAt(p);Physics.SyncTransforms();controls.Teleport(p+Vector3.up*.35f);controls.testInput=false;warping=false;}
 IEnumerator RefreshAt(Vector3 p){busy=true;
  // For example, p.x 150 gives cell x 21, since 2150/100 = 21.5 is floored. A loadRadius of 320
  // gives radius 4, a 9×9 block.
  HashSet<int> needed=new HashSet<int>();int cx=Mathf.FloorToInt((p.x+2000)/100),cz=Mathf.FloorToInt((p.z+2000)/100),radius=Mathf.CeilToInt(loadRadius/100);
  // Rings are walked outward by Chebyshev distance, so nearer cells load first and each cell is
  // visited once. Cells outside the grid are skipped.
  for(int r=0;r<=radius;r++)for(int z=cz-r;z<=cz+r;z++)for(int x=cx-r;x<=cx+r;x++)
   if(x>=0&&x<40&&z>=0&&z<40&&Mathf.Max(Mathf.Abs(x-cx),Mathf.Abs(z-cz))==r){int i=z*40+x;needed.Add(i);
    if(!loaded.ContainsKey(i)){string path=map.chunkScenes[i];Scene s=SceneManager.GetSceneByPath(path);if(!s.isLoaded)yield return SceneManager.LoadSceneAsync(path,LoadSceneMode.Additive);
    // The scene is looked up again after loading because the earlier handle may not refer to the
    // loaded scene.
    s=SceneManager.GetSceneByPath(path);loaded[i]=s;SetLoaded(i,true);Transform prop=distantProps?distantProps.Find("Cell_"+i):null;if(prop)prop.gameObject.SetActive(false);}}
  // Cells outside the new block are collected first because the dictionary cannot be changed while
  // it is enumerated.
  var remove=new List<int>();foreach(var kv in loaded)if(!needed.Contains(kv.Key))remove.Add(kv.Key);
  foreach(var i in remove){SetLoaded(i,false);Transform prop=distantProps?distantProps.Find("Cell_"+i):null;if(prop)prop.gameObject.SetActive(true);if(loaded[i].isLoaded)yield return SceneManager.UnloadSceneAsync(loaded[i]);loaded.Remove(i);}
loadedCount=loaded.Count;
  busy=false;}
 void OnGUI(){if(!Ready)GUI.Box(new Rect(Screen.width/2-190,20,380,32),"Loading Saltrock regional detail...");}
}
}
