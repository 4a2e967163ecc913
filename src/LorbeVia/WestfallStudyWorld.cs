/*
 * Keeps the player disabled until every scene the map lists is already loaded. It then places the
 * player at the spawn point, re-enables control and sets Ready, while a fixed banner stays drawn
 * over the view.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia
{
    public sealed class WestfallStudyWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public bool Ready { get; private set; }

        void OnGUI()
        {
            GUI.Box(new Rect(Screen.width / 2f - 215f, 12f, 430f, 48f),
                "CLASSIC WESTFALL — LOCAL COAST STUDY\n500 × 500 m • 25 chunks • terrain only");
        }

        IEnumerator Start()
        {
            // If any scene is missing, the coroutine stops here, so the player stays disabled and
            // Ready stays false.
            player.enabled = false;
            foreach (string path in map.AllScenes)
                if (!SceneManager.GetSceneByPath(path).isLoaded)
                {
                    Debug.LogError("Classic Westfall study is local to the Editor.");
                    yield break;
                }

            Physics.SyncTransforms();
            player.PlaceAt(spawn, 20f);
            player.enabled = true;
            Ready = true;
            Debug.Log("WESTFALL_STUDY_READY: 25 separate terrain chunks, original player controls, local experiment.");
        }
    }
}
