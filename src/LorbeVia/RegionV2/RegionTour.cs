/*
 * Shows a title bar once the world is ready. When opened with F8 or the static Toggle, it also
 * lists destinations that warp the world to the chosen place.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV2 {
public sealed class RegionTour:MonoBehaviour { public RegionWorld world; static RegionTour current; bool open; void Awake(){current=this;} public static void Toggle(){if(current)current.open=!current.open;} void Update(){if(!TravelHud.Typing&&Input.GetKeyDown(KeyCode.F8))open=!open;}
/// <summary>
/// Warp takes the index into RegionLayout.Names, which lines up with Places, and choosing one
/// closes the list.
/// </summary>
void OnGUI(){if(!world||!world.Ready)return;GUI.Box(new Rect(Screen.width/2-280,5,560,27),"SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");if(!open)return;GUILayout.BeginArea(new Rect(Screen.width/2-160,50,320,415),GUI.skin.box);GUILayout.Label("REGION REVIEW DESTINATIONS");GUI.enabled=!world.busy;for(int i=0;i<RegionLayout.Names.Length;i++){int c=i;if(GUILayout.Button(RegionLayout.Names[i],GUILayout.Height(29))){world.Warp(c);open=false;}}GUI.enabled=true;if(GUILayout.Button("Close"))open=false;GUILayout.EndArea();}
}
}
