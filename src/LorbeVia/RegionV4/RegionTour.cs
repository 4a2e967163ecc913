/*
 * Draws a banner and an F8-toggled list of RegionLayout destinations while the world is ready.
 * Choosing a destination calls world.Warp with that index and closes the list. Awake stores the
 * instance in a static field, so the static Toggle acts on the most recently awakened tour and
 * does nothing when there is none.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4
{
    public sealed class RegionTour : MonoBehaviour
    {
        public RegionWorld world;
        static RegionTour current;
        bool open;

        void Awake() { current = this; }

        public static void Toggle() { if (current) current.open = !current.open; }

        /// <summary>
        /// F8 is ignored while the HUD is taking typed text.
        /// </summary>
        void Update() { if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.F8)) open = !open; }

        void OnGUI()
        {
            if (!world || !world.Ready)
            {
                return;
            }
            GUI.Box(new Rect(Screen.width / 2 - 280, 5, 560, 27), "SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");
            if (!open)
            {
                return;
            }
            GUILayout.BeginArea(new Rect(Screen.width / 2 - 160, 50, 320, 510), GUI.skin.box);
            GUILayout.Label("REGION REVIEW DESTINATIONS");
            // Destination buttons are greyed out while the world is busy; Close stays usable.
            GUI.enabled = !world.busy;
            for (int i = 0; i < RegionLayout.Names.Length; i++)
            {
                int index = i;
                if (GUILayout.Button(RegionLayout.Names[i], GUILayout.Height(29f)))
                {
                    world.Warp(index);
                    open = false;
                }
            }
            GUI.enabled = true;
            if (GUILayout.Button("Close"))
            {
                open = false;
            }
            GUILayout.EndArea();
        }
    }
}
