/*
 * Shows an on-screen list of the RegionLayout destinations once the world reports Ready. F8 or the
 * static Toggle opens the list, and clicking a name calls world.Warp with that name's index.
 * Toggle acts on the instance that ran Awake most recently.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3
{
    public sealed class RegionTour : MonoBehaviour
    {
        public RegionWorld world;
        static RegionTour current;
        bool open;

        void Awake() { current = this; }

        public static void Toggle() { if (current) current.open = !current.open; }

        void Update()
        {
            if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.F8)) open = !open;
        }

        void OnGUI()
        {
            if (!world || !world.Ready) return;
            GUI.Box(new Rect(Screen.width/2-280,5,560,27),
                "SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");
            if (!open) return;
            GUILayout.BeginArea(new Rect(Screen.width/2-160,50,320,415), GUI.skin.box);
            GUILayout.Label("REGION REVIEW DESTINATIONS");
            // Buttons are greyed out while world.busy is set. A click also closes the list.
            GUI.enabled = !world.busy;
            for (int i=0;i<RegionLayout.Names.Length;i++)
            {
                int destinationIndex=i;
                if (GUILayout.Button(RegionLayout.Names[i], GUILayout.Height(29)))
                {
                    world.Warp(destinationIndex); open=false;
                }
            }
            GUI.enabled = true;
            if (GUILayout.Button("Close")) open=false;
            GUILayout.EndArea();
        }
    }
}
