/*
 * Chooses the hardware cursor each frame: the basic texture by default, or the attack texture when
 * the player picks a mob under the mouse outside the HUD. Textures and hotspots come from an
 * ArenaMedia found at Start, and Apply calls SetCursor only when the texture changes.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Hardware cursor for the arena.
    /// Shows the basic cursor and switches to the attack cursor while hovering over an enemy.
    /// </summary>
    public sealed class ArenaCursor : MonoBehaviour
    {
        public bool detectEnemies = true;

        private ArenaMedia media;
        private Texture2D current;
        private ExplorerController player;

        private void Start()
        {
            media = GetComponent<ArenaMedia>();
            if (!media) media = FindAnyObjectByType<ArenaMedia>();
            Apply(media ? media.cursorBasic : null, media ? media.basicHotspot : Vector2.zero);
        }

        private void Update()
        {
            // While the cursor is locked or no media exists, the last texture stays.
            if (!media || Cursor.lockState == CursorLockMode.Locked) return;

            var enemyTarget = false;
            if (detectEnemies && !ArenaHud.PointerOverHud())
            {
                // Looked up lazily, and searched again each frame while none is found.
                if (!player) player = FindAnyObjectByType<ExplorerController>();
                enemyTarget = player && player.PickMob(Input.mousePosition) != null;
            }

            // Without an attack texture, hovering an enemy keeps the basic cursor.
            if (enemyTarget && media.cursorAttack) Apply(media.cursorAttack, media.attackHotspot);
            else Apply(media.cursorBasic, media.basicHotspot);
        }

        private void Apply(Texture2D texture, Vector2 hotspot)
        {
            if (texture == current) return;
            current = texture;
            Cursor.SetCursor(texture, hotspot, CursorMode.Auto);
        }

        private void OnDestroy()
        {
            // A null texture restores the system default cursor.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
