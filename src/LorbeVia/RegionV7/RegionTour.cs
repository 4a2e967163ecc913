/*
 * Shows a header banner once the world is ready, plus a destination menu opened with F8 or the
 * static Toggle. Choosing a destination name from RegionLayout asks the world to warp there and
 * closes the menu.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class RegionTour : MonoBehaviour
    {
        public RegionWorld world;
        /// <summary>
        /// Set to the most recently awakened instance, so Toggle can reach it without a reference.
        /// </summary>
        private static RegionTour current;
        private bool open;
        private void Awake() { current = this; }
        public static void Toggle() { if (current) current.open = !current.open; }
        /// <summary>
        /// F8 is ignored while the HUD reports typing.
        /// </summary>
        private void Update() { if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.F8)) open = !open; }
        private void OnGUI()
        {
            if (!world || !world.Ready) return;
            GUI.Box(new Rect(Screen.width / 2 - 280, 5, 560, 27),
                "SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");
            if (!open) return;
            GUILayout.BeginArea(new Rect(Screen.width / 2 - 160, 50, 320, 625), GUI.skin.box);
            GUILayout.Label("REGION REVIEW DESTINATIONS");
            // Buttons are greyed out while the world is streaming; Warp would ignore the request
            // then anyway.
            GUI.enabled = !world.busy;
            for (int i = 0; i < RegionLayout.Names.Length; i++)
            {
                int index = i;
                if (GUILayout.Button(RegionLayout.Names[i], GUILayout.Height(29))) { world.Warp(index); open = false; }
            }
            GUI.enabled = true;
            if (GUILayout.Button("Close")) open = false;
            GUILayout.EndArea();
        }
    }
}
