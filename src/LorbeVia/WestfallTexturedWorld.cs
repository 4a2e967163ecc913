/*
 * Uses the same start-up gate as the terrain-only study. The player is disabled, each scene in the
 * map must already be loaded, and only then is the player placed at spawn, re-enabled and Ready
 * set true.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia
{
    public sealed class WestfallTexturedWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public bool Ready { get; private set; }

        void OnGUI()
        {
            GUI.Box(new Rect(Screen.width / 2f - 240f, 12f, 480f, 48f),
                "CLASSIC WESTFALL - LOCAL COAST STUDY\n500 x 500 m | 25 chunks | original textures + static scenery");
        }

        IEnumerator Start()
        {
            player.enabled = false;
            foreach (string path in map.AllScenes)
                if (!SceneManager.GetSceneByPath(path).isLoaded)
                {
                    Debug.LogError("Classic Westfall study is local to the Editor.");
                    yield break;
                }

            // Pushes pending transform changes to physics before the player is placed, so
            // placement sees up-to-date colliders.
            Physics.SyncTransforms();
            player.PlaceAt(spawn, 20f);
            player.enabled = true;
            Ready = true;
            Debug.Log("WESTFALL_TEXTURED_READY: 25 separate terrain chunks, original player controls, local experiment.");
        }
    }
}
