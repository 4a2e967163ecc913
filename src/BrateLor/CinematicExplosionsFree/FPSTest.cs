/*
 * Draws a vertical column of immediate-mode GUI buttons, one per entry in fpsButtons, and clicking
 * a button sets Application.targetFrameRate to that entry's value; ExecuteAlways makes OnGUI run
 * in edit mode as well.
 */
using UnityEngine;

namespace BrateLor.CinematicExplosionsFree
{
    [ExecuteAlways]
    public class FPSTest : MonoBehaviour
    {
        public Vector2 size = new Vector2(128, 64);
        public Vector2 position = new Vector2(16, 64);

        [Space]
        public float spacing = 72;

        [Space]
        public int[] fpsButtons = new int[] { 0, 10, 30, 45, 60, 90, 120 };

        // Start is called before the first frame update
        void Start()
        {

        }

        void OnGUI()
        {
            float y = position.y;

            for (int i = 0; i < fpsButtons.Length; i++)
            {
                int fps = fpsButtons[i];

                if (GUI.Button(new Rect(position.x, y, size.x, size.y), string.Format("FPS: {0}", fps)))
                {
                    Application.targetFrameRate = fps;
                }

                // Each button sits spacing pixels below the previous one, so the defaults give y =
                // 64, 136, 208 and so on, with an 8-pixel gap under each 64-pixel-tall button.
                y += spacing;
            }
        }

        // Update is called once per frame
        void Update()
        {

        }
    }
}
