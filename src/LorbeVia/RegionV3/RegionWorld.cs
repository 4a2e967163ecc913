/*
 * Streams a 40 by 40 grid of chunk scenes, loaded additively around a focus point, with each cell
 * 100 units wide over world X and Z from -2000 to 2000. Every 0.75 seconds Update starts RefreshAt
 * on the inspection focus or the player. RefreshAt loads missing cells ring by ring outward from
 * the focus cell, then unloads cells outside the radius. Each cell's state is mirrored in a global
 * texture and in matching terrain-collision and distant-prop children, which are active only while
 * the cell's scene is absent. The busy flag keeps refreshes from overlapping, and warps wait for a
 * refresh before teleporting.
 */
using System.Collections;
using System.Collections.Generic;
using DistantLands.Cozy;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV3 {
public sealed class RegionWorld : MonoBehaviour {
 public TundraMapDefinition map; public ExplorerController player; public Vector3 spawn; public float loadRadius=320f;
 public Camera referenceCamera; public bool split; public Transform distantProps; public Transform terrainCollision; public int loadedCount; public bool busy;
 public Transform inspectionFocus;
 Dictionary<int, Scene> loaded=new Dictionary<int, Scene>(); float next; Vector3 destination; bool warping; Texture2D loadedCells;
 public bool Ready { get; private set; }
 IEnumerator Start(){
  // One pixel per cell, point-filtered and clamped so shaders read exact per-cell values, and
  // created linear so white and black are stored unconverted.
  loadedCells=new Texture2D(40,40, TextureFormat.RGBA32,false,true){filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
  loadedCells.SetPixels(new Color[1600]); loadedCells.Apply(); Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
  // SyncTransforms brings the freshly loaded colliders up to date before PlaceAt sets the player
  // down.
  player.enabled=false; destination=spawn; yield return RefreshAt(spawn); Physics.SyncTransforms(); player.PlaceAt(spawn,30f);
  GameObject c=new GameObject("Inactive comparison camera"); referenceCamera=c.AddComponent<Camera>(); referenceCamera.enabled=false;
  SetSplit(false); Ready=true;
 }
 /// <summary>
 /// Cell i maps to pixel (i%40, i/40); for example, cell 815 is pixel (15, 20).
 /// </summary>
 void SetLoaded(int i,bool value){loadedCells.SetPixel(i%40,i/40,value?Color.white:Color.black);loadedCells.Apply(false);Transform c=terrainCollision?terrainCollision.Find("Cell_"+i):null;if(c)c.gameObject.SetActive(!value);}
 void OnDestroy(){Shader.SetGlobalTexture("_RegionLoadedCells",Texture2D.blackTexture);if(loadedCells)Destroy(loadedCells);}
 public void SetSplit(bool ignored) {
  split=false;
  if(player&&player.cameraTransform){Camera camera=player.cameraTransform.GetComponent<Camera>();camera.rect=new Rect(0,0,1,1);camera.cullingMask&=~(1<<30);}
  if(referenceCamera)referenceCamera.enabled=false;
 }
 void Update() { if (!Ready || busy || Time.time < next) return; next=Time.time+.75f; StartCoroutine(RefreshAt(inspectionFocus?inspectionFocus.position:player.transform.position)); }
 /// <summary>
 /// Waiting on busy means two refreshes never edit the loaded map at the same time.
 /// </summary>
 public IEnumerator PrepareAt(Vector3 point){while(busy)yield return null;yield return RefreshAt(point);}
 public void Warp(int index){if(!busy&&!warping)StartCoroutine(WarpTo(RegionLayout.Spot(index)));}
 IEnumerator WarpTo(Vector3 p){
  // While warping, the controls get a blank injected input frame and any vehicle is left before
  // the destination cells load.
  warping=true;TravelControls c=Object.FindAnyObjectByType<TravelControls>();c.testInput=true;c.injected=new TravelControls.InputFrame();
  c.vehicles.ExitForDeathOrRevive();yield return RefreshAt(p);Physics.SyncTransforms();c.Teleport(p+Vector3.up*.35f);c.testInput=false;warping=false;
 }
 IEnumerator RefreshAt(Vector3 p) {
  busy=true; HashSet<int> needed=new HashSet<int>();
  // Example: p.x = -150 gives floor(1850/100) = 18, and loadRadius 320 gives radius 4, so up to a
  // 9 by 9 block of cells.
  int cx=Mathf.FloorToInt((p.x+2000f)/100f), cz=Mathf.FloorToInt((p.z+2000f)/100f), radius=Mathf.CeilToInt(loadRadius/100f);
  for(int r=0;r<=radius;r++) for(int z=cz-r;z<=cz+r;z++) for(int x=cx-r;x<=cx+r;x++) {
   // Only cells at Chebyshev distance r belong to ring r, so nearer cells load first; the index is
   // row-major, z*40 + x.
   if(x<0||x>=40||z<0||z>=40||Mathf.Max(Mathf.Abs(x-cx),Mathf.Abs(z-cz))!=r)continue; int i=z*40+x; needed.Add(i); if(loaded.ContainsKey(i))continue;
   string path=map.chunkScenes[i]; Scene scene=SceneManager.GetSceneByPath(path); if(!scene.isLoaded) yield return SceneManager.LoadSceneAsync(path,LoadSceneMode.Additive);
   scene=SceneManager.GetSceneByPath(path);loaded[i]=scene;SetLoaded(i,true);Transform distant=distantProps?distantProps.Find("Cell_"+i):null;if(distant)distant.gameObject.SetActive(false);
  }
  // Keys are collected first because the dictionary can't change while it is being enumerated.
  List<int> remove=new List<int>(); foreach(KeyValuePair<int,Scene> pair in loaded) if(!needed.Contains(pair.Key)) remove.Add(pair.Key);
  // The cell is marked unloaded and its distant props are restored before the unload is awaited;
  // scenes already unloaded elsewhere are just dropped from the map.
  foreach(int i in remove) { SetLoaded(i,false);Transform distant=distantProps?distantProps.Find("Cell_"+i):null;if(distant)distant.gameObject.SetActive(true);if(loaded[i].isLoaded)yield return SceneManager.UnloadSceneAsync(loaded[i]);loaded.Remove(i); }
  loadedCount=loaded.Count; busy=false;
 }
 void OnGUI() { if(!Ready) GUI.Box(new Rect(Screen.width/2-190,20,380,32),"Loading Saltrock regional detail..."); }
}
}
