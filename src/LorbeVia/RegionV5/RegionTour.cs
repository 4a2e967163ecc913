/*
 * Draws a banner once the world is ready and, while open, a list of buttons built from
 * RegionLayout.Names. Pressing a button calls world.Warp with that index and closes the list; F8
 * or the static Toggle opens and closes it.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV5
{
    public sealed class RegionTour:MonoBehaviour
    {
        public RegionWorld world;
        /// <summary>
        /// Set by the most recent Awake; Toggle does nothing until an instance has woken.
        /// </summary>
        static RegionTour current;
        bool open;
        void Awake()
        {
            current=this;
        }
        public static void Toggle()
        {
            if(current)current.open=!current.open;
        }
        void Update()
        {
            // Skipped while TravelHud reports typing, so pressing F8 in a text field does not
            // toggle the list.
            if(!TravelHud.Typing&&Input.GetKeyDown(KeyCode.F8))open=!open;
        }
        void OnGUI()
        {
            if(!world||!world.Ready)return;
            GUI.Box(new Rect(Screen.width/2-280,5,560,27),"SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");
            if(!open)return;
            GUILayout.BeginArea(new Rect(Screen.width/2-160,50,320,625),GUI.skin.box);
            GUILayout.Label("REGION REVIEW DESTINATIONS");
            // Destination buttons are disabled while the world is busy. enabled is reset
            // afterwards so Close stays usable.
            GUI.enabled=!world.busy;
            for(int i=0;i<RegionLayout.Names.Length;i++)
            {
                int ii=i;
                if(GUILayout.Button(RegionLayout.Names[i],GUILayout.Height(29)))
                {
                    world.Warp(ii);open=false;
                }
            }
            GUI.enabled=true;
            if(GUILayout.Button("Close"))open=false;
            GUILayout.EndArea();
        }
    }
}
