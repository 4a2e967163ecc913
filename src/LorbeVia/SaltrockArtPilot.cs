/*
 * Switches the chunk scenes between refined and previous art once the environment comparison
 * reports ready. It runs late in each frame and offers an on-screen button to flip between the
 * two.
 */
using System.Collections;using DistantLands.Cozy;using UnityEngine;using UnityEngine.SceneManagement;
namespace MeldeMex.LorbeVia{
 [DefaultExecutionOrder(12000)] public sealed class SaltrockArtPilot:MonoBehaviour{
  public WestfallEnvironmentComparison environment;public Material ground,baselineGround;public bool Ready{get;private set;}public bool Enabled{get;private set;}=true;
  IEnumerator Start(){while(environment&&!environment.Ready)yield return null;Ready=true;SetArt(true);Debug.Log("SALTROCK_ART_PILOT_READY");}
  /// <summary>
  /// Only loaded scenes whose path contains the v09 chunk folder are touched. In each, the chunk
  /// terrain gets the refined or the baseline ground material.
  /// </summary>
  public void SetArt(bool value){Enabled=value;for(int s=0;s<SceneManager.sceneCount;s++){var scene=SceneManager.GetSceneAt(s);if(scene.path.Contains("ClassicWestfall/v09/Chunks/"))foreach(var root in scene.GetRootGameObjects()){
    var chunk=root.GetComponent<TundraChunk>();if(chunk)chunk.terrain.GetComponent<MeshRenderer>().sharedMaterial=value?ground:baselineGround;
    // For each "Art v09 - " node, every mesh renderer under the node's parent is set: those inside
    // the node follow value, and the rest take the opposite. This way exactly one set of art
    // shows.
    foreach(var t in root.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("Art v09 - ")){foreach(var r in t.parent.GetComponentsInChildren<MeshRenderer>(true))r.enabled=r.transform.IsChildOf(t)?value:!value;}}}}
  void OnGUI(){if(!Ready)return;if(GUI.Button(new Rect(Screen.width-282,136,270,29),Enabled?"Art pilot: refined — show previous":"Art pilot: previous — show refined"))SetArt(!Enabled);}
 }
}
