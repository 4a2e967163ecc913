/*
 * Shows a banner once the region world is ready and, while toggled open, a panel with one warp
 * button per RegionLayout name that calls world.Warp and closes the panel.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV6 {
public sealed class RegionTour : MonoBehaviour {
 public RegionWorld world;
 /// <summary>
 /// The static Toggle reaches only the instance that most recently ran Awake, and F8 is ignored
 /// while TravelHud reports typing.
 /// </summary>
 bool open; static RegionTour current; void Awake(){current=this;} public static void Toggle(){if(current)current.open=!current.open;} void Update(){if(!TravelHud.Typing&&Input.GetKeyDown(KeyCode.F8))open=!open;}
 /// <summary>
 /// Buttons are disabled while world.busy, so no warp can be requested during a cell refresh.
 /// </summary>
 void OnGUI(){ if(!world||!world.Ready)return; GUI.Box(new Rect(Screen.width/2-280,5,560,27),"SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations"); if(!open)return; GUILayout.BeginArea(new Rect(Screen.width/2-160,50,320,625),GUI.skin.box);GUILayout.Label("REGION REVIEW DESTINATIONS");GUI.enabled=!world.busy;for(int i=0;i<RegionLayout.Names.Length;i++){int j=i;if(GUILayout.Button(RegionLayout.Names[j],GUILayout.Height(29))){world.Warp(j);open=false;}} GUI.enabled=true;if(GUILayout.Button("Close")){open=false;}GUILayout.EndArea(); }
}
}
