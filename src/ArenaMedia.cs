using UnityEngine;

namespace MeldeMex
{
    /// <summary>Cursor textures, cursor hotspots and audio clips assigned in the inspector.</summary>
    public sealed class ArenaMedia : MonoBehaviour
    {
        public Texture2D cursorBasic;
        public Texture2D cursorAttack;
        public AudioClip gameMusic;
        public AudioClip loginMusic;
        public AudioClip windLoop, windGust, cloakOn, cloakOff;
        /// <summary>
        /// Pixel in the cursor texture that acts as the click point.
        /// </summary>
        public Vector2 basicHotspot = new Vector2(16f, 4f);
        public Vector2 attackHotspot = new Vector2(14f, 3f);
    }
}
